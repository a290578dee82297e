/*
 * Tests the Yarn commands that change scenes and drive black screens. Every scene built here gets
 * its commands from Commands, which adds a runner tagged "Dialogue" together with StageEvents and
 * CutsceneEvents. Each test registers scenes, loads one, starts a node and then steps the engine
 * clock until the expected scene or screen state appears. The load test records, through each
 * scene's SceneSetup hook, whether the Director's screen was fully black when that scene loaded.
 * The other tests read the dialogue screen's alpha while fades run or after a node has finished.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

// Stage commands from a "Dialogue" runner (StageEvents, CutsceneEvents).
public class StageCommandTests
{
    /// <summary>
    /// Filled by the SceneSetup load callbacks in the load test, one entry per scene, in load
    /// order.
    /// </summary>
    readonly List<string> _log = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so resetting here gives every test an engine with
    /// no scenes or objects left over.
    /// </summary>
    public StageCommandTests() => Engine.Reset();

    static string Active => SceneManager.GetActiveScene().name;
    /// <summary>
    /// Looked up again on each read, so after a scene load it finds the new scene's runner instead
    /// of the old one.
    /// </summary>
    static DialogueRunner SceneRunner => GameObject.FindWithTag("Dialogue").GetComponent<DialogueRunner>();
    static FadeToBlack DialogueScreen => Director.instance.dialogueBlackScreen;

    /// <summary>In the scene being built: a "Dialogue" runner with the nodes, and StageEvents and CutsceneEvents (next scene given).</summary>
    static void Commands(string body, string nextScene = null, params (string, string)[] more)
    {
        // The main node is always named "Start"; each extra (name, body) pair in more becomes
        // another node of the same runner.
        CommandStage.Runner(CommandStage.Nodes([("Start", body), .. more]));
        new GameObject("StageEvents").AddComponent<StageEvents>();
        var cutscene = new GameObject("CutsceneEvents").AddComponent<CutsceneEvents>();
        // Writes the private field directly, so the default null leaves the cutscene with no next
        // scene.
        Engine.Set(cutscene, "_nextScene", nextScene);
    }

    [Fact]
    public void LoadCommandsLoadThroughTheDirectorBehindItsBlackScreen()
    {
        // MainMenu's setup also calls Commands, so its Start node loads Ch1Intro.
        Stage.MainMenu(() => Commands("<<loadScene Ch1Intro>>"));
        // Each scene's Start node issues the command that should lead to the next scene in the
        // chain; Ch1Campfire's loadNextScene reaches Credits through the "Credits" next scene
        // passed to Commands.
        foreach (var (scene, body) in new[] { ("Ch1Intro", "<<loadMainScene>>"), ("Ch1Main", "<<loadEndingScene>>"),
                     ("Ch1Campfire", "<<loadNextScene>>"), ("Credits", "<<loadMainMenu>>") })
        {
            Engine.AddScene(scene, () =>
            {
                var setup = new GameObject("SceneSetup").AddComponent<SceneSetup>();
                // Returning a completed task lets the load go on at once; the logged alpha of 1
                // shows the Director's screen was fully black when the hook ran.
                setup.onLoadScene = () => { _log.Add($"{scene} load, black screen {Stage.DirectorScreen.CheckAlpha()}"); return YarnTask.CompletedTask; };
                Commands(body, "Credits");
            });
        }
        SceneManager.LoadScene("MainMenu");
        Engine.RunSeconds(1f);
        // This gives loadMainScene and loadEndingScene their targets, which the loop below expects
        // to be Ch1Main and Ch1Campfire.
        Director.instance.SetUpChapter("Ch1Intro", "Ch1Main", "Ch1Campfire", 1);

        // Each pass runs the current scene's Start node and waits up to 600 frames for the
        // expected scene; the 5 s after that let the transition finish before the next pass reads
        // SceneRunner.
        foreach (var next in new[] { "Ch1Intro", "Ch1Main", "Ch1Campfire", "Credits", "MainMenu" })
        {
            Assert.True(CommandStage.Run(SceneRunner, "Start"));
            Assert.True(Engine.RunUntil(() => Active == next, 600));
            Engine.RunSeconds(5f);
        }

        // Only the four scenes whose setup adds the logging SceneSetup appear, each once and in
        // load order.
        Assert.Equal(new[] { "Ch1Intro load, black screen 1", "Ch1Main load, black screen 1", "Ch1Campfire load, black screen 1",
            "Credits load, black screen 1" }, _log);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void LoadNextSceneWithoutADirectorLoadsThroughTheSceneManager()
    {
        // No Stage.MainMenu is built here, so there is no Director, and loadNextScene has to reach
        // "Next" some other way.
        Engine.AddScene("Cutscene", () => Commands("<<loadNextScene>>", "Next"));
        Engine.AddScene("Next", () => { });
        SceneManager.LoadScene("Cutscene");
        Engine.RunFrames(2);

        Assert.True(CommandStage.Run(SceneRunner, "Start"));
        // A single frame is enough, so this path changes scene without any fade.
        Engine.RunFrames(1);
        Assert.Equal("Next", Active);
    }

    [Fact]
    public void DialogueScreenCommandsMoveTheDirectorsDialogueScreenAndWaitWhenAsked()
    {
        // Start has an empty body; each of the three named nodes tests one use of the dialogue
        // screen commands.
        Stage.MainMenu(() => Commands("", null,
            ("FadeInWaiting", "<<fadeInDialogueScreen true>>\n<<fadeOutDialogueScreen false>>"),
            ("FadeInThenWait", "<<fadeInDialogueScreen false>>\n<<waitForDialogueScreen>>"),
            ("Activate", "<<activateDialogueScreen>>")));
        SceneManager.LoadScene("MainMenu");
        Engine.RunSeconds(1f);
        var runner = SceneRunner;

        // waiting on the fade-in (0.5 s), not on the fade-out that follows it
        runner.StartDialogue("FadeInWaiting");
        Engine.RunSeconds(0.25f);
        Assert.True(runner.IsDialogueRunning);
        // A quarter second into the fade the alpha is part way up, and the waiting fade-in still
        // holds the node.
        Assert.InRange(DialogueScreen.CheckAlpha(), 0.1f, 0.99f);
        Assert.True(Engine.RunUntil(() => !runner.IsDialogueRunning, 60));
        // The node ends when the fade-in completes, before the fade-out that was not waited for
        // has lowered the alpha; 0.6 s later that fade-out has brought it to 0.
        Assert.True(DialogueScreen.CheckAlpha() > 0.9f);
        Engine.RunSeconds(0.6f);
        Assert.Equal(0f, DialogueScreen.CheckAlpha());

        // a fade-in not waited for, then waitForDialogueScreen holds the node until the screen is black
        runner.StartDialogue("FadeInThenWait");
        Engine.RunSeconds(0.25f);
        Assert.True(runner.IsDialogueRunning);
        Assert.True(Engine.RunUntil(() => !runner.IsDialogueRunning, 60));
        // waitForDialogueScreen held the node until the alpha reached exactly 1.
        Assert.Equal(1f, DialogueScreen.CheckAlpha());

        // The screen is cleared first, so the alpha of 1 seen afterwards comes from
        // activateDialogueScreen.
        DialogueScreen.DeactivateBlackScreen();
        Assert.True(CommandStage.Run(runner, "Activate", 5));
        Assert.Equal(1f, DialogueScreen.CheckAlpha());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void FadeOutBackgroundFadesTheDialogueBoxBackgroundWhileTheNodeGoesOn()
    {
        // The spoken line comes first, so fadeOutBackground runs only after the continue click,
        // and the waiting fade-in keeps the node running after that.
        Stage.MainMenu(() => Commands("Ana: Hello.\n<<fadeOutBackground>>\n<<fadeInDialogueScreen true>>"));
        SceneManager.LoadScene("MainMenu");
        Engine.RunFrames(1);
        CanvasFader background = null;
        Button continueButton = null;
        Engine.Build(() => (background, continueButton) = CommandStage.DialogueBox(SceneRunner));
        // A 0.2 s fade finishes within the 0.45 s checked below, while the 0.5 s dialogue screen
        // fade-in still holds the node.
        Engine.Set(background, "_fadeDuration", 0.2f);
        Engine.RunSeconds(1f);

        SceneRunner.StartDialogue("Start");
        Engine.RunSeconds(1f);
        Assert.True(background.CanvasOn);
        UI.Click(continueButton.gameObject);
        Engine.RunSeconds(0.45f);

        Assert.True(SceneRunner.IsDialogueRunning);
        Assert.False(background.CanvasOn);
        Assert.Equal(0f, background.GetComponent<CanvasGroup>().alpha);
        Assert.Empty(Engine.Exceptions);
    }
}
