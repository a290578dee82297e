/*
 * Builds a Cutscene scene with three frames, each a background and a foreground CanvasFader, held
 * by a CutsceneAnimator that also shakes the shared background. Two shard Animators, a runner
 * loaded with six command nodes, and a CutsceneManager that points at the shards, the runner and
 * the next scene "After" complete it, and CutsceneEvents links the manager to the animator. The
 * facts run nodes and then read alphas, positions, animator tags, elapsed time and the active
 * scene.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;
using Yarn.Unity;
using static MediaStage;

// Illustrated cutscene.
public class CutsceneTests : System.IDisposable
{
    /// <summary>
    /// The message lists every logged exception.
    /// </summary>
    public void Dispose() => Assert.True(Engine.Exceptions.Count == 0, string.Join("\n", Engine.Exceptions));

    CutsceneAnimator _animator;
    CutsceneManager _manager;
    DialogueRunner _runner;
    /// <summary>
    /// Index i - 1 holds frame i's group, so frame 1 is index 0.
    /// </summary>
    readonly List<CanvasGroup> _bg = new(), _fg = new();
    readonly List<Animator> _shards = new();

    public CutsceneTests()
    {
        Engine.Reset();
        Engine.AddScene("Cutscene", () =>
        {
            var canvas = UI.ScreenCanvas();
            var background = Engine.UIObject("Background", canvas.transform).transform;
            var frames = new List<CutsceneAnimator.CutsceneFrame>();
            for (int i = 1; i <= 3; i++)
            {
                var bg = Engine.UIObject($"BG{i}", background).AddComponent<CanvasFader>();
                var fg = Engine.UIObject($"FG{i}", canvas.transform).AddComponent<CanvasFader>();
                _bg.Add(bg.GetComponent<CanvasGroup>());
                _fg.Add(fg.GetComponent<CanvasGroup>());
                // Set returns the object it set, so both fields are filled in one expression.
                frames.Add(Engine.Set(Engine.Set(new CutsceneAnimator.CutsceneFrame(), "_background", bg), "_foreground", fg));
            }
            _animator = new GameObject("CutsceneAnimator").AddComponent<CutsceneAnimator>();
            Engine.Set(_animator, "_frames", frames);
            Engine.Set(_animator, "_background", background);
            Engine.Set(_animator, "_bgShakeSettings", new ShakeSettings());

            // fadeIn and fadeOut last 1 s and wave 2 s; the shard fact checks that ShardIn takes
            // between 1 and 1.2 s.
            var controller = Animators.Controller("Shard").OnTrigger("fadeIn", "FadeIn", 1f).OnTrigger("fadeOut", "FadeOut", 1f).OnTrigger("wave", "Wave", 2f);
            for (int i = 1; i <= 2; i++)
            {
                var shard = new GameObject($"Shard{i}").AddComponent<Animator>();
                shard.runtimeAnimatorController = controller;
                _shards.Add(shard);
            }
            // The commands number shards from 1, so "playAnimation 1" drives _shards[0], and 7
            // matches no shard.
            _runner = Runner(Nodes(
                ("Frame2", "<<switchToFrame 2>>"),
                ("Rapid", "<<switchToFrame 3>>\n<<switchToFrame 1>>"),
                ("ShardIn", "<<playAnimation 1 fadeIn>>"),
                ("ShardOut", "<<playAnimation 1 fadeOut>>"),
                ("Wave", "<<playAnimation 2 wave false>>\n<<playAnimation 7 fadeIn>>"),
                ("Intro", "Vanessa: It was late.")));
            _manager = new GameObject("CutsceneManager").AddComponent<CutsceneManager>();
            Engine.Set(_manager, "_shardAnimators", _shards.ToList());
            Engine.Set(_manager, "_dialogue", _runner);
            // "After" is registered below as an empty scene, so loading it can be checked by name.
            Engine.Set(_manager, "_nextScene", "After");
            var events = new GameObject("CutsceneEvents").AddComponent<CutsceneEvents>();
            Engine.Set(events, "_cutsceneManager", _manager);
            Engine.Set(events, "_cutsceneAnimator", _animator);
        });
        Engine.AddScene("After", () => { });
        SceneManager.LoadScene("Cutscene");
        Engine.RunFrames(2);
    }

    float[] Alphas(List<CanvasGroup> groups) => groups.Select(g => g.alpha).ToArray();

    [Fact]
    public void SwitchToFrameCrossFadesTheFramesWithTheForegroundLateWhileTheBackgroundShakes()
    {
        // Frame 1 is shown at the start, and the other frames are hidden.
        Assert.Equal(new[] { 1f, 0f, 0f }, Alphas(_bg));
        Assert.Equal(new[] { 1f, 0f, 0f }, Alphas(_fg));
        var background = GameObject.Find("Background").transform;
        var rest = background.localPosition;
        Engine.RunSeconds(0.5f);
        // Half a second in, the shake has already moved the background from its rest position.
        Assert.NotEqual(rest, background.localPosition);
        Engine.RunSeconds(1f);                                  // the shake starts again after its loop
        Assert.NotEqual(rest, background.localPosition);

        Run(_runner, "Frame2");
        Engine.RunSeconds(0.15f);
        // At 0.15 s the outgoing and incoming backgrounds are both mid-fade.
        Assert.InRange(_bg[0].alpha, 0.05f, 0.95f);
        Assert.InRange(_bg[1].alpha, 0.05f, 0.95f);
        Assert.Equal(0f, _fg[1].alpha);                           // the foreground waits 0.2 s, then fades 0.5 s
        Engine.RunSeconds(0.4f);
        // At 0.55 s the backgrounds are done while the foreground, which needs 0.7 s in all, is
        // still fading.
        Assert.Equal(new[] { 0f, 1f, 0f }, Alphas(_bg));
        Assert.True(_fg[1].alpha < 1f);
        Engine.RunSeconds(0.3f);
        Assert.Equal(new[] { 0f, 1f, 0f }, Alphas(_fg));
        // Only the shown frame's foreground accepts input.
        Assert.True(_fg[1].interactable);
        Assert.False(_fg[0].interactable);
    }

    [Fact]
    public void ASwitchQueuedBehindARunningOneCancelsItAndTheLastFrameStays()
    {
        Run(_runner, "Rapid");                  // 1 -> 3 is cut short by the queued 3 -> 1
        Engine.RunFrames(3);
        // Three frames later, frame 1 is back in full.
        Assert.Equal(new[] { 1f, 0f, 0f }, Alphas(_bg));
        Assert.Equal(new[] { 1f, 0f, 0f }, Alphas(_fg));

        Run(_runner, "Frame2");                 // the queue is free again: a full cross-fade
        Engine.RunSeconds(0.25f);
        Assert.InRange(_bg[1].alpha, 0.05f, 0.95f);
        Engine.RunSeconds(0.6f);
        Assert.Equal(new[] { 0f, 1f, 0f }, Alphas(_fg));
    }

    [Fact]
    public void PlayAnimationShowsAShardWaitsForItsAnimationToEndAndHidesItOnFadeOut()
    {
        Assert.False(_shards[0].gameObject.activeSelf);       // hidden at start

        float start = Time.time;
        Run(_runner, "ShardIn");
        Assert.InRange(Time.time - start, 1f, 1.2f);           // waited for the clip
        Assert.True(_shards[0].gameObject.activeSelf);
        // After fadeIn the shard is back in its Idle-tagged state.
        Assert.True(_shards[0].GetCurrentAnimatorStateInfo(0).IsTag("Idle"));

        Run(_runner, "ShardOut");
        Assert.False(_shards[0].gameObject.activeSelf);

        start = Time.time;
        // Shard 2 is switched on here because playAnimation false does not show it.
        _shards[1].gameObject.SetActive(true);
        Run(_runner, "Wave");                                   // not waited for; a shard that isn't there is skipped
        Assert.True(Time.time - start < 0.1f);
        Assert.True(_shards[1].GetCurrentAnimatorStateInfo(0).IsTag("Wave"));
    }

    [Fact]
    public void TheManagersSceneCallsPlayASoundStartAndAdvanceTheDialogueAndLoadTheNextScene()
    {
        // The probe holds each line until the runner's next-line token is cancelled, so only
        // RequestNextLine moves the dialogue on.
        var presenter = new GameObject("Presenter").AddComponent<LinePresenterProbe>();
        StandIn.Yarn.Presenters(_runner, presenter);
        Engine.Build(() =>
        {
            // Built into the current scene, with the paper source named "paper" so PlaySound can
            // find it.
            Audio(new[] { Sfx(Enums.SFXType.Paper, "event:/Paper") });
            var paper = Source("PaperSound", Vector3.zero, Enums.SoundType.SFX, (int)Enums.SFXType.Paper, Enums.SoundPlayType.OneShot);
            Engine.Set(_manager, "_sounds", new List<CutsceneManager.SoundName> { new() { source = paper, name = "paper" } });
        });
        var timeline = new UnityEvent();                       // a timeline's signals, as the scene wires them
        Engine.AddPersistentListener(timeline, (UnityAction)(() => _manager.PlaySound("paper")));
        Engine.AddPersistentListener(timeline, (UnityAction)(() => _manager.StartDialogue("Intro")));
        var next = new UnityEvent();
        // The request for the next line comes before the scene load on the same event.
        Engine.AddPersistentListener(next, (UnityAction)_manager.RequestNextLine);
        Engine.AddPersistentListener(next, (UnityAction)_manager.LoadNextScene);

        timeline.Invoke();
        Engine.RunFrames(2);
        // Exactly one Paper event was started.
        Assert.Single(Fmod.Of("event:/Paper"));
        Assert.Equal("It was late.", presenter.Shown);
        Assert.True(_runner.IsDialogueRunning);

        next.Invoke();
        Engine.RunFrames(3);
        Assert.Equal("After", SceneManager.GetActiveScene().name);
    }

    /// <summary>A presenter that shows each line until the runner is asked for the next one.</summary>
    class LinePresenterProbe : DialoguePresenterBase
    {
        /// <summary>
        /// Text of the last line shown, without the speaker's name.
        /// </summary>
        public string Shown;
        public override YarnTask OnDialogueStartedAsync() => YarnTask.CompletedTask;
        public override YarnTask OnDialogueCompleteAsync() => YarnTask.CompletedTask;
        public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
        {
            Shown = line.TextWithoutCharacterName.Text;
            // Holds the line until the runner is asked for the next one.
            await YarnTask.WaitUntilCanceled(token.NextLineToken);
        }
    }
}
