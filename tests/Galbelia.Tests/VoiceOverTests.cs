/*
 * Plays a dialogue through a runner wired to a voice-over presenter and checks the FMOD event
 * instances it leaves behind. Scene resets the stage, registers the voice event and builds the
 * runner with the presenter. Next advances the dialogue and waits for the matching instance.
 * Instances are read in creation order, so the voice of the n-th line is instance n. The tests
 * check the programmer-sound key, when each instance is released and the global "phone"
 * parameter's value while each line plays.
 */
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using StandIn;
using UnityEngine;
using Xunit;
using Yarn.Unity;

// Voice-over of dialogue lines.
public class VoiceOverTests
{
    const string Voice = "event:/VO/Dialogue";
    DialogueRunner _runner;

    /// <summary>The main "Dialogue" runner with the VoiceOverDialoguePresenter (its default phone speakers and markers);
    /// the voice event has a programmer instrument.</summary>
    void Scene(string yarn)
    {
        ChatStage.Reset();
        // The voice path is registered with a programmer instrument before the build, so the
        // presenter's instances can carry a per-line sound key.
        Fmod.Describe(Voice, programmerSound: true);
        ChatStage.Build(() =>
        {
            var voice = new GameObject("Voice Over").AddComponent<VoiceOverDialoguePresenter>();
            Engine.Set(voice, "_voEvent", new EventReference { Path = Voice });
            _runner = ChatStage.Runner("Dialogue Runner", "Dialogue", yarn, voice);
        });
    }

    /// <summary>Runs until the line's voice plays; returns it with the "phone" parameter's value then.</summary>
    (FmodEvent voice, float phone) Next(int index)
    {
        // Index 0 is the line that StartDialogue shows, so only later lines need a request.
        // Requesting on index 0 would skip the first line.
        if (index > 0) _runner.RequestNextLine();
        // Count must exceed index before ElementAt is read; otherwise ElementAt would throw while
        // the instance is not yet created.
        ChatStage.Until(() => Fmod.Of(Voice).Count() > index && Fmod.Of(Voice).ElementAt(index).State == PLAYBACK_STATE.PLAYING, $"voice {index}");
        return (Fmod.Of(Voice).ElementAt(index), Fmod.GlobalParameters["phone"]);
    }

    [Fact]
    public void EachLinePlaysItsRecordingUntilTheNextLineIsRequested()
    {
        Scene(@"title: Intro
---
Vanessa: Morning! #line:Intro_01
Táta: Hello, it's dad. #line:Intro_02
===");
        _runner.StartDialogue("Intro");
        var (first, phone) = Next(0);
        Assert.Equal(("Intro_01", 0f), (first.ProgrammerSound, phone));
        Engine.RunSeconds(1f);
        Assert.Equal(PLAYBACK_STATE.PLAYING, first.State);

        // The first voice kept playing through a second of engine time and is destroyed only once
        // the next line is requested.
        var (second, phoneNow) = Next(1);
        Assert.True(first.Destroyed, "the first line's voice is stopped and released");
        Assert.Equal(("Intro_02", 1f), (second.ProgrammerSound, phoneNow));

        _runner.RequestNextLine();
        // Requesting past the last line ends the dialogue. Two more frames pass before checking
        // that no voice is left playing and that "phone" is back to 0.
        ChatStage.Until(() => !_runner.IsDialogueRunning, "the end");
        Engine.RunFrames(2);
        Assert.Empty(Fmod.Playing);
        Assert.Equal(0f, Fmod.GlobalParameters["phone"]);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void InACallLineOnlyTheLiveSpeakerIsOffThePhone()
    {
        Scene(@"title: Call
---
Vanessa: Hello? #line:Flat1_TEL_01
Marie: Is it the landlord? #line:Flat1_TEL_02
Kancelář: Good morning, the flat is free. #line:Flat1_03
===");
        _runner.StartDialogue("Call");
        // Select is lazy, so Assert.Equal enumerates it and calls Next(0), Next(1), Next(2) in
        // order. Each call advances one line, giving phone values 1, 0, 1.
        Assert.Equal(new[] { 1f, 0f, 1f }, Enumerable.Range(0, 3).Select(i => Next(i).phone));
    }
}
