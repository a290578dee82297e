/*
 * Checks the Yarn dice commands: rollDie shows a die's roll on its DiceRoller UI with threshold
 * and increment, plays sounds and colours the result, getDieResult reports the result to the
 * script, and hideDie fades the die away. The constructor, which xUnit runs for each test, builds
 * a command runner with the Yarn nodes and one D12 roller wired to its texts, fader and colours.
 * It also adds a DiceEvents that maps die type 12 to that roller. Sounds are checked through
 * Fmod.Of with the keys held in Roll, Win and Fail, and outcomes are checked through the runner's
 * variable storage.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

// The dice check from Yarn (DiceEvents, DiceRoller).
public class DiceTests
{
    const string Roll = "{dca5b061-fbb1-46da-9c1e-4994bb8e907c}", Win = "{e8629362-25e4-4766-896d-5a6430cdcf85}",
        Fail = "{79138bb9-6f08-43b3-8ab3-d3f944031934}";
    static readonly Color Success = Color.green, Failure = Color.red, Plus = new(0f, 0f, 1f, 1f);

    readonly DialogueRunner _runner;
    readonly TMP_Text _die, _threshold, _increment;
    readonly CanvasGroup _canvas;

    /// <summary>
    /// rollDie 12 3 2 rolls the D12 against a threshold of 3 with a +2 increment, matching the
    /// texts asserted below; Check reads the result twice, and Rigged passes a fourth argument for
    /// a roll that always fails.
    /// </summary>
    const string Yarn = @"title: Check
---
<<rollDie 12 3 2>>
<<if getDieResult(12)>>
<<set $passed to true>>
<<endif>>
<<set $again to getDieResult(12)>>
<<test>>
===
title: Hide
---
<<hideDie 12>>
===
title: Rigged
---
<<rollDie 12 8 2 true>>
<<set $passed to getDieResult(12)>>
===
";

    public DiceTests()
    {
        Engine.Reset();
        DialogueRunner runner = null;
        TMP_Text die = null, threshold = null, increment = null;
        CanvasGroup canvas = null;
        // The parts are captured into locals because a lambda may not assign readonly fields; they
        // are copied over once Build returns.
        Engine.Build(() =>
        {
            runner = CommandStage.Runner(Yarn);
            var ui = UI.ScreenCanvas("Dice Canvas");
            var fader = ui.gameObject.AddComponent<CanvasFader>();
            canvas = ui.GetComponent<CanvasGroup>();
            var roller = Engine.UIObject("D12", ui.transform).AddComponent<DiceRoller>();
            Engine.Set(roller, "_dieText", die = Engine.UIObject("Die", roller.transform).AddComponent<TextMeshProUGUI>());
            Engine.Set(roller, "_thresholdText", threshold = Engine.UIObject("Threshold", roller.transform).AddComponent<TextMeshProUGUI>());
            Engine.Set(roller, "_incrementText", increment = Engine.UIObject("Increment", roller.transform).AddComponent<TextMeshProUGUI>());
            Engine.Set(roller, "_dieTransform", (RectTransform)die.transform);
            Engine.Set(roller, "_canvasFader", fader);
            Engine.Set(roller, "_background", Engine.UIObject("Background", roller.transform).AddComponent<Image>());
            Engine.Set(roller, "_successColor", Success);
            Engine.Set(roller, "_failColor", Failure);
            Engine.Set(roller, "_positiveIncrement", Plus);
            var events = new GameObject("DiceEvents").AddComponent<DiceEvents>();
            // DiceEvents finds the roller for die type 12 through this list.
            Engine.Set(events, "_dice", new List<DiceEvents.DieClass>
                { new() { diceRoller = roller, dieType = DiceRoller.Die.D12 } });
        });
        (_runner, _die, _threshold, _increment, _canvas) = (runner, die, threshold, increment, canvas);
        // One frame lets every Start run before a test starts a node.
        Engine.RunFrames(1);
    }

    /// <summary>
    /// Returns false both when the variable is unset and when it holds false.
    /// </summary>
    bool Variable(string name) => _runner.VariableStorage.TryGetValue(name, out bool value) && value;

    [Fact]
    public void RollDieShowsTheRollAndTheIncrementColoursAndSoundsTheResultWhichGetDieResultGivesOnce()
    {
        _runner.StartDialogue("Check");
        // Mid-roll, the canvas is fading in, and the threshold and the positive increment are
        // shown, the increment in its own colour.
        Engine.RunSeconds(0.3f);
        Assert.True(_runner.IsDialogueRunning);
        Assert.True(_canvas.alpha > 0f);
        Assert.Equal("3", _threshold.text);
        Assert.Equal(("+2", Plus), (_increment.text, _increment.color));
        Engine.RunSeconds(0.4f);
        // The roll sound plays while the die is rolling.
        Assert.Contains(Fmod.Of(Roll), e => e.State == FMOD.Studio.PLAYBACK_STATE.PLAYING);

        var shown = new List<string>();
        Assert.True(Engine.RunUntil(() =>
        {
            // Records each distinct value the die text shows, in order, until the node ends.
            if (shown.LastOrDefault() != _die.text) shown.Add(_die.text);
            return !_runner.IsDialogueRunning;
        }, 300));
        Assert.Equal(1f, _canvas.alpha);
        int total = int.Parse(_die.text);
        // A D12 roll of 1 to 12 plus 2 gives 3 to 14; even the lowest total, 3, meets the
        // threshold of 3, so this roll always succeeds.
        Assert.InRange(total, 3, 14);
        // The value before the final one is the bare roll; for example, a roll of 7 shows 7, then
        // 9 once the increment is added.
        Assert.Equal((total - 2).ToString(), shown[^2]);
        Assert.Equal(Success, _die.color);
        Assert.True(Variable("$passed"));
        // The result counts only once: the second getDieResult call in the same node returns
        // false.
        Assert.False(Variable("$again"));
        Assert.Single(Fmod.Of(Win));
        Assert.Empty(Fmod.Of(Fail));
        // Win plays once, Fail never plays, and the roll sound has stopped.
        Assert.DoesNotContain(Fmod.Of(Roll), e => e.State == FMOD.Studio.PLAYBACK_STATE.PLAYING);

        // hideDie fades the die's canvas out without logging errors.
        Assert.True(CommandStage.Run(_runner, "Hide", 120));
        Assert.Equal(0f, _canvas.alpha);
        Assert.DoesNotContain(Engine.Logs, l => l.type == LogType.Error);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AnAlwaysFailRollNeverPasses()
    {
        for (int i = 0; i < 8; i++)
        {
            Assert.True(CommandStage.Run(_runner, "Rigged", 300));
            Assert.False(Variable("$passed"));
            Assert.Equal(Failure, _die.color);
            // Forced fails stay below the threshold of 8, at least 1 + 2 = 3 and at most 7.
            Assert.InRange(int.Parse(_die.text), 3, 7);
        }
        // Each rigged roll plays one fail sound.
        Assert.Equal(8, Fmod.Of(Fail).Count());
    }
}
