/*
 * Drives the main dialogue through DialogueStage with small Yarn scripts and checks what a player
 * sees. DialogueBoxTests cover typing speed with pauses, Continue and Enter, choosing an option
 * and where the speaker name's colour comes from. DialogueSpeakerTests cover the portrait, Marie's
 * talking layer, the camera target and speaker marker, the Czech locale and the NoCameraSwitching
 * node tag. Each test builds a new stage, then runs frames until the UI reaches an expected state,
 * with frame limits so a stuck presenter fails the test instead of hanging it.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

// The main dialogue box (HorizontalLinePresenter, Typewriter, HorizontalPresenterButtonHandler, HorizontalOptionsPresenter).
public class DialogueBoxTests
{
    /// <summary>
    /// The pause markup is stripped from the text but holds the typing for half a second after
    /// "Hello"; the command between the lines fades the box background out.
    /// </summary>
    const string TwoLines = @"title: Start
---
Marie: Hello[pause=500/] there!
<<fadeOutBackground>>
Marie: Bye.
===";

    [Fact]
    public void ANodeShowsSpeakerAndLineTypedAtTheSetSpeedAndTheContinueButtonMovesOn()
    {
        var stage = new DialogueStage(TwoLines);
        // The first character appears once the box is up, and the elapsed time is measured from
        // here.
        Assert.True(Engine.RunUntil(() => stage.Shown.Length == 1, 120));
        Assert.Equal("Marie", stage.Name.text);
        // The field holds the whole line without markup from the start; typing only raises the
        // visible count.
        Assert.Equal("Hello there!", stage.Line.text);
        Assert.Equal(1f, stage.Box.alpha);
        float started = Time.time;

        Assert.True(Engine.RunUntil(() => stage.Shown == "Hello", 60));
        // 0.4 s is shorter than the 500 ms pause, so nothing more may have appeared yet.
        Engine.RunSeconds(0.4f);
        Assert.Equal("Hello", stage.Shown);
        Assert.True(stage.RunUntilShown("Hello there!"));
        // 11 more characters at 20 per second, and the half-second pause
        Assert.InRange(Time.time - started, 0.55f + 0.5f - 0.05f, 0.55f + 0.5f + 0.15f);
        Engine.RunSeconds(1f);
        // A fully typed line stays up until Continue is pressed.
        Assert.Equal("Hello there!", stage.Shown);

        stage.ClickContinue();
        Engine.RunFrames(1);
        // <<fadeOutBackground>> took the box's background away; the next line fades it back in, then types
        Assert.True(stage.Box.alpha < 0.1f);
        Assert.Equal("Bye.", stage.Line.text);
        Assert.True(Engine.RunUntil(() => stage.Box.alpha == 1f && stage.Shown == "B", 120));
        Assert.True(stage.RunUntilShown("Bye."));

        stage.ClickContinue();
        // After the last line the runner stops, and the box is faded out fully.
        Assert.True(Engine.RunUntil(() => !stage.Runner.IsDialogueRunning, 120));
        Assert.Equal(0f, stage.Box.alpha);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void ContinueHurriesATypingLineAndAsksForTheNextOnceTypedUnlessEnterIsOnTheSkipButton()
    {
        var stage = new DialogueStage(@"title: Start
---
Marie: A line that takes a while to type.
Marie: Now a second line to type.
Marie: Last.
===");
        // Continue while the line is typing reveals the rest at once but does not move on, even a
        // second later.
        Assert.True(Engine.RunUntil(() => stage.Shown == "A" && stage.Box.alpha == 1f, 120));
        stage.ClickContinue();
        Engine.RunFrames(1);
        Assert.Equal("A line that takes a while to type.", stage.Shown);
        Engine.RunSeconds(1f);
        Assert.Equal("A line that takes a while to type.", stage.Line.text);

        stage.PressEnter();
        // Once the line is typed, Enter moves to the next line, which starts typing from its first
        // character within a few frames.
        Assert.True(Engine.RunUntil(() => stage.Shown == "N", 10));
        stage.PressEnter();
        // Enter on a typing line completes it, as Continue does.
        Assert.Equal("Now a second line to type.", stage.Shown);

        // With the pointer resting on the Continue button, Enter is ignored and the line stays; a
        // click still moves on.
        StandIn.Input.SetPointer(UI.CenterOf(stage.Continue.gameObject));
        stage.PressEnter();
        Engine.RunSeconds(0.5f);
        Assert.Equal("Now a second line to type.", stage.Line.text);
        stage.ClickContinue();
        Assert.True(Engine.RunUntil(() => stage.Shown == "L", 10));
    }

    [Fact]
    public void TheClickedOptionContinuesItsBranch()
    {
        var stage = new DialogueStage(@"title: Start
---
Marie: Where to?
-> The lake
    Marie: The lake it is.
-> Home
    Marie: Home, then.
Marie: Off we go.
===");
        Assert.True(Engine.RunUntil(() => stage.Box.alpha == 1f && stage.Shown == "Where to?", 120));
        stage.ClickContinue();
        // Continue after the question brings up one item per option, in script order.
        Assert.True(Engine.RunUntil(() => stage.Options.Length == 2, 10));
        Assert.Equal(new[] { "The lake", "Home" }, stage.OptionLabels);

        // Clicking the second option runs the Home branch; the options are cleared, and the line
        // after both branches follows.
        UI.Click(stage.Options[1].gameObject);
        Assert.True(Engine.RunUntil(() => stage.Line.text == "Home, then.", 10));
        Assert.Empty(stage.Options);
        Assert.True(stage.RunUntilShown("Home, then."));
        stage.ClickContinue();
        Assert.True(Engine.RunUntil(() => stage.Line.text == "Off we go.", 10));
    }

    [Fact]
    public void TheSpeakersColourComesFromStorytellerThenAColorTagThenTheCharacter()
    {
        var stage = new DialogueStage(@"title: Start
---
Marie: [storyteller/]That summer was long.
Marie: [thought]Was it?[/thought]
Marie: It was.
===", presenter: lines =>
        {
            // Switches on character colours and adds a thought colour tag before the components
            // start.
            Engine.Set(lines, "_useCharacterColors", true);
            Engine.Set(lines, "_colorTags", new List<ColorTag> { new ColorTag { tag = "thought", color = DialogueStage.Thought } });
        });
        var colours = new List<Color>();
        foreach (var line in new[] { "That summer was long.", "Was it?", "It was." })
        {
            // RunUntilLine does not wait for the typing, so the first click may only complete the
            // line and the second moves on; a frame between them lets each click land.
            Assert.True(stage.RunUntilLine(line));
            colours.Add(stage.Name.color);
            Engine.RunFrames(1);
            stage.ClickContinue();
            Engine.RunFrames(1);
            stage.ClickContinue();
        }
        // Storyteller markup wins first, then a known colour tag, then Marie's own dialogue
        // colour.
        Assert.Equal(new[] { DialogueStage.MarieStoryteller, DialogueStage.Thought, DialogueStage.MarieColor }, colours);
    }
}

// J7: the speaker's portrait, talking animation and camera (DialogueSpriteProcessor, DialogueAnimationProcessor,
// DialogueCameraTarget, Character, CharacterTracker, CharacterScriptableObject, UseSizeOfText, UIPositionFromObjectInScene).
public class DialogueSpeakerTests
{
    [Fact]
    public void TheSpeakersPortraitTalkingAndCameraFollowTheLine()
    {
        var stage = new DialogueStage(@"title: Start
---
Marie: [emotion=happy/]What a lovely day.
Marie: [notalk/]Hm.
===");
        Assert.True(stage.RunUntilLine("What a lovely day."));
        // The emotion markup picks the happy portrait loaded from Marie's portrait path.
        Assert.Same(stage.Happy, stage.Portrait.sprite);
        Assert.True(Engine.RunUntil(() => stage.PortraitGroup.alpha == 1f, 60));
        Assert.Equal("Marie", stage.Name.text);
        // 95 is the width UseSizeOfText settles on for the name, above its floor of 40.
        Assert.Equal(95f, stage.NameTag.GetComponent<UseSizeOfText>().minWidth);
        Assert.Equal(1, stage.MarieAnimator.GetLayerIndex("Talking Layer"));
        Assert.True(stage.MarieAnimator.GetCurrentAnimatorStateInfo(1).IsTag("Talking"));
        // The talk trigger puts Marie in the Talking state on layer 1, whose weight climbs to 1
        // within 90 frames.
        Assert.True(Engine.RunUntil(() => stage.TalkingWeight == 1f, 90));

        // While Marie speaks, the camera tracks a DialogueCameraTarget instance instead of the
        // player.
        var target = stage.Camera.Target.TrackingTarget;
        Assert.NotNull(target.GetComponent<DialogueCameraTarget>());
        stage.Marie.transform.position = new Vector3(5, 0, 2);
        Engine.RunFrames(1);
        // One frame after Marie moves to (5,0,2), the target sits at (5,1,2), her position plus
        // the offset, and the marker sits at her screen point.
        Assert.Equal(new Vector3(5, 0, 2) + DialogueStage.CameraOffset, target.position);
        Assert.Equal(UnityEngine.Camera.main.WorldToScreenPoint(new Vector3(5, 0, 2)), stage.Marker.position);

        stage.ClickContinue();
        Engine.RunFrames(1);
        stage.ClickContinue();
        Assert.True(stage.RunUntilLine("Hm."));
        // The notalk markup brings the talking weight down to 0 and keeps it there; the talk
        // trigger stays unset and the Talking state is left.
        Assert.True(Engine.RunUntil(() => stage.TalkingWeight == 0f, 60));
        Engine.RunSeconds(1f);
        Assert.Equal(0f, stage.TalkingWeight);
        Assert.False(Animators.TriggerSet(stage.MarieAnimator, "talk"));
        Assert.False(stage.MarieAnimator.GetCurrentAnimatorStateInfo(1).IsTag("Talking"));

        stage.ClickContinue();
        Engine.RunFrames(1);
        stage.ClickContinue();
        Assert.True(Engine.RunUntil(() => !stage.Runner.IsDialogueRunning, 120));
        // Ending the dialogue hands the camera back to the player.
        Assert.Same(stage.Player, stage.Camera.Target.TrackingTarget);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void InCzechTheSpeakerIsFoundByItsCzechNameAndAnUnknownEmotionFallsBackToTheDefaultPortrait()
    {
        var stage = new DialogueStage(@"title: Start
---
Mařenka: [emotion=furious/]Co?
===", locale: "cs");
        Assert.True(stage.RunUntilLine("Co?"));
        Assert.Equal("Mařenka", stage.Name.text);
        // No portrait is registered for furious, so the default one is shown; the Czech name
        // resolves to Marie, so she still talks.
        Assert.Same(stage.Default, stage.Portrait.sprite);
        Assert.True(Engine.RunUntil(() => stage.PortraitGroup.alpha == 1f, 60));
        Assert.True(Engine.RunUntil(() => stage.TalkingWeight == 1f, 90));
    }

    [Fact]
    public void ANodeTaggedNoCameraSwitchingLeavesTheCameraOnItsTargetAndTheNextNodeSwitchesAgain()
    {
        var stage = new DialogueStage(@"title: Start
tags: Quiet NoCameraSwitching
---
Marie: Psst.
===
title: Next
---
Marie: Now look at me.
===");
        Assert.True(stage.RunUntilLine("Psst."));
        Engine.RunSeconds(0.5f);
        // The tag keeps the camera on the player for the whole node; the next node has no such tag
        // and switches to the speaker's target again.
        Assert.Same(stage.Player, stage.Camera.Target.TrackingTarget);
        stage.ClickContinue();
        Engine.RunFrames(1);
        stage.ClickContinue();
        Assert.True(Engine.RunUntil(() => !stage.Runner.IsDialogueRunning, 120));

        stage.Runner.StartDialogue("Next");
        Assert.True(stage.RunUntilLine("Now look at me."));
        Assert.NotNull(stage.Camera.Target.TrackingTarget.GetComponent<DialogueCameraTarget>());
    }
}
