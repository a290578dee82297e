/*
 * Builds a scene with a dialogue runner, StageEvents and a ResourceTracker, then runs a Yarn node
 * that resets the level only when enoughSceneTimeForReset allows it. Listeners record their names
 * in _log as they fire, and the runner adds "node over" when the dialogue completes, so one list
 * shows both the order of the resets and whether waitForReset held the node until they were done.
 * Each test builds its level through Level, runs one frame so the components start, and only then
 * runs the node.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;
using Yarn.Unity;

// The level reset from Yarn (resetLevel, waitForReset, enoughSceneTimeForReset) and the Destroyer.
public class LevelResetTests
{
    /// <summary>
    /// Its reset task waits on a condition that is always false, so it never completes; it is used
    /// to keep a reset going past StageEvents' time limit.
    /// </summary>
    class NeverResets : MonoBehaviour, IResettable
    {
        public YarnTask ResetObject() => YarnTask.WaitUntil(() => false);
        public ResetPriority GetPriority() => ResetPriority.High;
    }

    /// <summary>
    /// Holds the names of reset listeners in the order they fire, followed by "node over" once the
    /// dialogue completes.
    /// </summary>
    readonly List<string> _log = new();
    DialogueRunner _runner;
    StageEvents _stage;
    Resource _endurance;

    /// <summary>
    /// xUnit creates a new instance for each test, so the engine starts clean every time.
    /// </summary>
    public LevelResetTests() => Engine.Reset();

    /// <summary>
    /// waitForReset is what keeps "node over" from reaching the log before the reset listeners have
    /// fired.
    /// </summary>
    const string Reset = "<<if enoughSceneTimeForReset()>>\n<<resetLevel>>\n<<waitForReset>>\n<<endif>>";

    void ResetEvent(string name, ResetPriority priority)
    {
        // Makes one ResetEvent at the given priority whose persistent onReset listener writes its
        // name to _log.
        var reset = new GameObject(name).AddComponent<ResetEvent>();
        reset.priority = priority;
        Engine.AddPersistentListener(reset.onReset, (UnityAction)(() => _log.Add(name)));
    }

    /// <summary>A scene with the runner, StageEvents, and a ResourceTracker with Endurance (reset with the level), Time and ChapterTime.</summary>
    void Level(float chapterTime, System.Action more = null) => Engine.Build(() =>
    {
        _runner = CommandStage.Runner(CommandStage.Nodes(("Reset", Reset)));
        _runner.onDialogueComplete.AddListener(() => _log.Add("node over"));
        _stage = new GameObject("StageEvents").AddComponent<StageEvents>();
        var tracker = new GameObject("Resources").AddComponent<ResourceTracker>();
        // Endurance starts at 100 and Time at 300, and ChapterTime comes from the caller: the
        // tests pass 600 where the reset happens and 200 where it does not.
        foreach (var (type, value) in new[] { (ResourceType.Endurance, 100f), (ResourceType.Time, 300f), (ResourceType.ChapterTime, chapterTime) })
        {
            var go = new GameObject(type.ToString());
            go.transform.SetParent(tracker.transform);
            Resource resource = type == ResourceType.Endurance ? go.AddComponent<Endurance>() : go.AddComponent<TimeResource>();
            resource.resourceType = type;
            resource.initialValue = value;
            // Only Endurance is flagged to reset with the level, and it is kept so a test can
            // drain it and then check that it was restored.
            if (type == ResourceType.Endurance) { Engine.Set(resource, "_resetOnLevelReset", true); _endurance = resource; }
        }
        // Extra objects are created inside the same build, so they belong to the level scene.
        more?.Invoke();
    });

    [Fact]
    public void ResetLevelResetsHighThenNormalThenLowAndWaitForResetHoldsTheNodeUntilDone()
    {
        Level(600f, () =>
        {
            // The listeners are added low, normal, high, so the expected high, normal, low order
            // can only come from their priorities and not from the order they were added.
            ResetEvent("low", ResetPriority.Low);
            ResetEvent("normal", ResetPriority.Normal);
            ResetEvent("high", ResetPriority.High);
        });
        Engine.RunFrames(1);
        // Draining 40 of 100 makes the restore to 100 visible after the reset.
        _endurance.UpdateResourceValue(-40f);

        Assert.True(CommandStage.Run(_runner, "Reset"));

        Assert.Equal(new[] { "high", "normal", "low", "node over" }, _log);
        Assert.Equal(100f, _endurance.GetResourceValue());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void WithoutEnoughChapterTimeNothingResets()
    {
        Level(200f, () => ResetEvent("normal", ResetPriority.Normal));
        Engine.RunFrames(1);

        Assert.True(CommandStage.Run(_runner, "Reset"));

        Assert.Equal(new[] { "node over" }, _log);
    }

    [Fact]
    public void AResetPastItsTimeOpensTheOnScreenLogAndTheNodeGoesOnAfterTheExtraWait()
    {
        GameObject logScreen = null;
        Level(600f, () =>
        {
            new GameObject("Stuck").AddComponent<NeverResets>();
            ResetEvent("low", ResetPriority.Low);
            var logs = new GameObject("Logs").AddComponent<ShowDebugLogsOnScreen>();
            logScreen = new GameObject("LogScreen");
            logScreen.transform.SetParent(logs.transform);
            logScreen.SetActive(false);
            Engine.Set(logs, "_logScreen", logScreen);
        });
        // The limit is set to 0.5 s after the build and before the first frame; the stuck
        // resettable then runs past it.
        Engine.Set(_stage, "_maxResetTimeInSeconds", 0.5f);
        Engine.RunFrames(1);

        _runner.StartDialogue("Reset");
        // At 0.4 s the log screen is still hidden, and at 0.6 s (past 0.5 s) it is shown while the
        // node is still running; the node then ends within 65 frames.
        Engine.RunSeconds(0.4f);
        Assert.False(logScreen.activeSelf);
        Engine.RunSeconds(0.2f);
        Assert.True(logScreen.activeSelf);
        Assert.True(_runner.IsDialogueRunning);
        Assert.True(Engine.RunUntil(() => !_runner.IsDialogueRunning, 65));

        // The low-priority listener never fires while the stuck high-priority reset holds the
        // reset.
        Assert.Equal(new[] { "node over" }, _log);
    }

    [Fact]
    public void TheDestroyerMarksSharedSoundsAtItsScenesStartSoTheyGoWithTheNextUnload()
    {
        // Each floor has an AudioManager and looping OST music on a SharedSoundSource, and only
        // Floor2 has a Destroyer.
        void Floor(string name, bool destroyer) => Engine.AddScene(name, () =>
        {
            new GameObject("Audio").AddComponent<AudioManager>();
            var music = new GameObject("Music").AddComponent<SharedSoundSource>();
            music.soundType = Enums.SoundType.OST;
            music.playType = Enums.SoundPlayType.Loop;
            if (destroyer) new GameObject("Destroyer").AddComponent<Destroyer>();
        });
        Floor("Floor1", false);
        Floor("Floor2", true);
        Engine.AddScene("Outside", () => { });

        SceneManager.LoadScene("Floor1");
        Engine.RunFrames(2);
        var music = GameObject.Find("Music");
        SceneManager.LoadScene("Floor2");
        Engine.RunFrames(2);
        // Unity's overloaded == reports a destroyed object as null, which plain Assert.NotNull
        // would not. The music survives the load of Floor2, and only the following unload removes
        // it.
        Assert.True(music != null);

        SceneManager.LoadScene("Outside");
        Engine.RunFrames(2);
        Assert.True(music == null);
        Assert.Null(GameObject.Find("Music"));
    }
}
