/*
 * Tests the player's resources in a scene that the constructor builds fresh for each test. It has
 * a ResourceTracker parent holding an Endurance of 100 and a TimeResource of 300, a StageEvents
 * object for the Yarn commands, a HUD with percent text, a Volume, an Animator, a hit screen, and
 * a looping Camp music source. Tests run Yarn nodes by name, advance time, and read values back
 * from the resources and from the objects they drive. Percent events and the depleted event write
 * into _log, so their order and count can be checked.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

// The player's resources (Resource, Endurance, TimeResource, ResourceTracker, IntroTimeManager, HitScreen) and
// their Yarn commands on StageEvents.
public class ResourceTests
{
    /// <summary>
    /// NegativeHit has the same rgba values as Color.red but is kept as a separate value for the
    /// hit screen's negative flash.
    /// </summary>
    static readonly Color Low = Color.red, Calm = Color.white, NegativeHit = new(1f, 0f, 0f, 1f);
    /// <summary>
    /// Fmod.Of finds the music's instances by this path, so their playback state and the stres
    /// parameter can be read.
    /// </summary>
    const string Music = "event:/OST/Camp";

    /// <summary>
    /// Gets "25%", "50%" or "75%" from the percent events and "depleted" from the endurance's
    /// depleted event, in the order they fire.
    /// </summary>
    readonly List<string> _log = new();
    readonly DialogueRunner _runner;
    readonly Endurance _endurance;
    readonly TimeResource _time;
    readonly IntroTimeManager _intro;
    TMP_Text _percentText;
    Volume _volume;
    Animator _animator;
    Image _hit;
    Button _continue;

    /// <summary>
    /// Each node is a small group of resource commands; Bad uses a name that matches no resource
    /// and is followed by one valid Time update.
    /// </summary>
    const string Yarn = @"title: Start
---
<<startDepleting Endurance 20>>
<<startDepletingDefault Time>>
===
title: Restart
---
<<stopDepleting Endurance>>
<<startDepleting Endurance 10>>
===
title: StopOne
---
<<stopDepleting Endurance>>
===
title: StopAll
---
<<stopDepletingAll>>
===
title: Update
---
<<updateResource Time -100>>
<<resetResource Endurance>>
<<changeWatchedDepletionRateOfEndurance 30>>
===
title: Hit
---
<<updateResource Endurance -85>>
===
title: Heal
---
<<updateResource Endurance 500>>
===
title: Drain
---
<<startDepleting Endurance 100>>
===
title: Again
---
<<updateResource Endurance -90>>
===
title: Talk
---
Ana: Wait a moment.
===
title: Bad
---
<<startDepleting Stamina 5>>
<<updateResource Stamina -10>>
<<resetResource Stamina>>
<<stopDepleting Stamina>>
<<updateResource Time -1>>
===
";

    /// <summary>
    /// xUnit creates a new instance for each test, so Engine.Reset and this build run before every
    /// test.
    /// </summary>
    public ResourceTests()
    {
        Engine.Reset();
        DialogueRunner runner = null;
        Endurance endurance = null;
        TimeResource time = null;
        IntroTimeManager intro = null;
        Engine.Build(() =>
        {
            runner = CommandStage.Runner(Yarn);
            new GameObject("StageEvents").AddComponent<StageEvents>();
            // The continue button is kept so a test can end the Talk node with a click.
            _continue = CommandStage.DialogueBox(runner).continueButton;

            var audio = new GameObject("Audio").AddComponent<AudioManager>();
            // The audio manager maps the Camp OST type to the music path, and the looping
            // SoundSource of that type then plays it, as the endurance test checks.
            var ost = new OST();
            Engine.Set(ost, "soundReference", new FMODUnity.EventReference { Path = Music });
            Engine.Set(ost, "type", Enums.OSTType.Camp);
            Engine.Set(audio, "_ost", new[] { ost });
            var loop = new GameObject("Music").AddComponent<SoundSource>();
            loop.soundType = Enums.SoundType.OST;
            loop.ostType = Enums.OSTType.Camp;
            loop.playType = Enums.SoundPlayType.Loop;

            var tracker = new GameObject("Resources").AddComponent<ResourceTracker>();
            intro = tracker.gameObject.AddComponent<IntroTimeManager>();
            var canvas = UI.ScreenCanvas("HUD");
            endurance = Engine.UIObject("Endurance", tracker.transform).AddComponent<Endurance>();
            endurance.resourceType = ResourceType.Endurance;
            // 100 is the starting value and also the value that reset and healing return to in
            // these tests.
            endurance.initialValue = 100f;
            Engine.Set(endurance, "_resetOnLevelReset", true);
            Engine.Set(endurance, "_depletionRateWhenWatched", 5f);
            Engine.Set(endurance, "_text", _percentText = Engine.UIObject("Percent", canvas.transform).AddComponent<TextMeshProUGUI>());
            Engine.Set(endurance, "_lowEnduranceTextColor", Low);
            Engine.Set(endurance, "_volume", _volume = new GameObject("Stress Volume").AddComponent<Volume>());
            Engine.Set(endurance, "_enduranceAnimator", _animator = new GameObject("Vignette").AddComponent<Animator>());
            _hit = Engine.UIObject("HitScreen", canvas.transform).AddComponent<Image>();
            var hitScreen = _hit.gameObject.AddComponent<HitScreen>();
            Engine.Set(hitScreen, "_negativeHit", NegativeHit);
            Engine.Set(hitScreen, "_positiveHit", Color.green);
            Engine.Set(endurance, "_enduranceHitScreen", hitScreen);
            var events = new List<Resource.ResourceAtPercentEvent>();
            // Three percent events at 25, 50 and 75 percent, each logging its percentage times
            // 100.
            foreach (var percent in new[] { 0.25f, 0.5f, 0.75f })
            {
                var atPercent = new Resource.ResourceAtPercentEvent();
                var unityEvent = new UnityEvent();
                Engine.AddPersistentListener(unityEvent, (UnityAction)(() => _log.Add($"{percent * 100}%")));
                Engine.Set(atPercent, "_triggerPercentage", percent);
                Engine.Set(atPercent, "_onResourceAtPercentage", unityEvent);
                events.Add(atPercent);
            }
            Engine.Set(endurance, "_onPercentEvents", events);
            Engine.AddPersistentListener(endurance.onResourceDepleted, (UnityAction)(() => _log.Add("depleted")));

            time = new GameObject("Time").AddComponent<TimeResource>();
            time.transform.SetParent(tracker.transform);
            time.resourceType = ResourceType.Time;
            time.initialValue = 300f;
            // Time pauses while a dialogue runs; Endurance has no such setting here.
            Engine.Set(time, "_shouldPauseDepletionWhenInDialogue", true);
        });
        (_runner, _endurance, _time, _intro) = (runner, endurance, time, intro);
        // One frame runs so the components have started before the test begins.
        Engine.RunFrames(1);
    }

    /// <summary>
    /// Fails the test if CommandStage.Run reports that the node did not run.
    /// </summary>
    void Run(string node) => Assert.True(CommandStage.Run(_runner, node));

    [Fact]
    public void YarnCommandsDepleteStopUpdateAndResetTheResourcesTheTrackerFindsByType()
    {
        // Endurance drops 20 a second and Time uses its default rate, so after 1 second Endurance
        // reads about 80 and Time 299, which makes the default 1 a second.
        Run("Start");
        Engine.RunSeconds(1f);
        Assert.Equal(80f, _endurance.GetResourceValue(), 0.5f);
        Assert.Equal(299f, _time.GetResourceValue(), 0.05f);

        Run("Restart");
        Engine.RunSeconds(1f);
        Assert.Equal(70f, _endurance.GetResourceValue(), 0.5f); // the restarted loop alone, at its new rate

        // Endurance is stopped and holds 70, while Time was never stopped and reaches 297 after
        // three seconds at 1 a second.
        Run("StopOne");
        Engine.RunSeconds(1f);
        Assert.Equal(70f, _endurance.GetResourceValue(), 0.5f);
        Assert.Equal(297f, _time.GetResourceValue(), 0.05f);

        Run("StopAll");
        float stopped = _time.GetResourceValue();
        Engine.RunSeconds(1f);
        Assert.Equal(stopped, _time.GetResourceValue());

        // With the player marked as watched, the test expects the rate set by
        // changeWatchedDepletionRateOfEndurance to become the current depletionRate of 30.
        _endurance.OnPlayerStartedBeingWatched();
        Run("Update");
        // updateResource takes 100 off Time, and resetResource puts Endurance back at its initial
        // 100.
        Assert.Equal(stopped - 100f, _time.GetResourceValue(), 0.01f);
        Assert.Equal(100f, _endurance.GetResourceValue());
        Assert.Equal(30f, _endurance.depletionRate);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void EnduranceShowsItsPercentInItsColourBandAndDrivesVolumeAnimatorHitScreenAndStress()
    {
        Assert.Contains(Fmod.Of(Music), e => e.State == FMOD.Studio.PLAYBACK_STATE.PLAYING);

        // A hit of 85 leaves 15 of 100, which shows as the text 15%, the low colour, a Volume
        // weight and stres of 0.85 (1 minus 0.15), and an Animator Endurance float of 0.15; three
        // frames let all of these update.
        Run("Hit");
        Engine.RunFrames(3);

        Assert.Equal("15%", _percentText.text);
        Assert.Equal(Low, _percentText.color);
        Assert.Equal(0.85f, _volume.weight, 0.001f);
        Assert.Equal(0.15f, _animator.GetFloat("Endurance"), 0.001f);
        Assert.Equal(0.85f, Fmod.Of(Music).Single().Parameters["stres"], 0.001f);
        // The flash shows the negative colour at a visible alpha and has faded out completely half
        // a second later.
        Assert.True(_hit.color.a > 0f);
        Assert.Equal((1f, 0f, 0f), (_hit.color.r, _hit.color.g, _hit.color.b));
        Engine.RunSeconds(0.5f);
        Assert.Equal(0f, _hit.color.a);

        // A heal of 500 is clamped to the initial 100; at full Endurance the text turns back to
        // white and stres drops to 0.
        Run("Heal");
        Assert.Equal(100f, _endurance.GetResourceValue());
        Assert.Equal("100%", _percentText.text);
        Assert.Equal(Calm, _percentText.color);
        Assert.Equal(0f, Fmod.Of(Music).Single().Parameters["stres"]);
    }

    [Fact]
    public void ASecondHitEndsTheRunningFlashAndFlashesAfreshFromClear()
    {
        Run("Hit");
        // The second hit, one frame later, must start over at the same alpha the first hit began
        // with instead of adding to the fading flash.
        float first = _hit.color.a;
        Engine.RunFrames(1);
        Run("Hit");
        Assert.Equal(first, _hit.color.a, 0.001f);
        Engine.RunSeconds(0.5f);
        Assert.Equal(0f, _hit.color.a);
    }

    [Fact]
    public void PercentEventsFireOnceEachInOrderAndDepletedFiresAtZero()
    {
        // Draining 100 a second from 100 crosses 75, 50 and 25 and reaches 0 within 1.5 seconds,
        // firing each event once in falling order and then depleted.
        Run("Drain");
        Engine.RunSeconds(1.5f);
        Assert.Equal(new[] { "75%", "50%", "25%", "depleted" }, _log);

        // Healing to 100 and dropping to 10 crosses all three thresholds again, but the log stays
        // at four entries, so no percent event fires a second time and depleted does not fire
        // above 0.
        Run("Heal");
        Run("Again");
        Engine.RunSeconds(0.5f);
        Assert.Equal(10f, _endurance.GetResourceValue());
        Assert.Equal(4, _log.Count);
    }

    [Fact]
    public void DepletionPausesWhileADialogueRunsAndResumesAfter()
    {
        // StartTicking starts Time falling at 1 a second; after a doubled start, one second still
        // costs only 1.
        _intro.StartTicking();
        _intro.StartTicking(); // a second start replaces the running loop
        Engine.RunSeconds(1f);
        Assert.Equal(299f, _time.GetResourceValue(), 0.05f);

        // Time stays at 299 for the two seconds Talk is running.
        _runner.StartDialogue("Talk");
        Engine.RunSeconds(2f);
        Assert.Equal(299f, _time.GetResourceValue(), 0.05f);
        // Clicking continue ends the single-line node, and one more second takes Time to 298.
        UI.Click(_continue.gameObject);
        Assert.True(Engine.RunUntil(() => !_runner.IsDialogueRunning, 60));
        Engine.RunSeconds(1f);

        Assert.Equal(298f, _time.GetResourceValue(), 0.1f);
    }

    [Fact]
    public void ABadResourceNameFromYarnLeavesEveryResourceAsItWas()
    {
        // Stamina matches no resource, so the four Stamina commands change nothing and throw
        // nothing, and the final Time command still runs, leaving Time at 299.
        Run("Bad");
        Engine.RunSeconds(0.5f);

        Assert.Equal(100f, _endurance.GetResourceValue());
        Assert.Equal(299f, _time.GetResourceValue());
        Assert.Empty(Engine.Exceptions);
    }
}
