/*
 * Tests the vertical history presenter, which writes each Yarn line as a text entry in a scrolling
 * log with speaker colours, a typewriter, a continue button and option items. Scene rebuilds the
 * stage for each test and sets every private field by name. This lets each test choose the
 * typewriter, history length, fade step and whether history is kept. Tests start node "Log", wait
 * on ChatStage.Until conditions read from the history's TMP_Text children, click the button or an
 * option, and then check texts, colours and alphas.
 */
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

// Story-log dialogue with history.
public class StoryLogTests
{
    /// <summary>
    /// Narrator becomes the presenter's storyteller colour; MarieTelling is Marie's second colour,
    /// the one her #storyteller line is expected in, while Vanessa gets only one colour.
    /// </summary>
    static readonly Color Narrator = new(1f, 0.9f, 0.5f), VanessaColor = new(0.9f, 0.3f, 0.3f),
        MarieColor = new(0.2f, 0.4f, 0.9f), MarieTelling = new(0.5f, 0.7f, 1f);

    DialogueRunner _runner;
    VerticalHistoryDialoguePresenter _log;
    Transform _history, _options;
    Button _continue;

    /// <summary>The story log on a screen canvas: history and options inside a scroll view, a continue button with
    /// its VerticalPresenterButtonHandler, and the "Dialogue" runner presenting through it.</summary>
    void Scene(string yarn, bool typewriter = true, int entries = 10, float fadeStep = 0.15f, bool history = true)
    {
        // Resetting before Build makes each test's stage start empty.
        ChatStage.Reset();
        ChatStage.Build(() =>
        {
            ChatStage.Camera();
            ChatStage.Person("Vanessa", CharacterID.ID.Vanessa, VanessaColor);
            ChatStage.Person("Marie", CharacterID.ID.Marie, MarieColor, MarieTelling);

            var canvas = UI.ScreenCanvas();
            var panel = Engine.UIObject("StoryLog", canvas.transform);
            var scroll = Engine.UIObject("Scroll View", panel.transform);
            var content = Engine.UIObject("Content", scroll.transform);
            _history = Engine.UIObject("History", content.transform).transform;
            _options = Engine.UIObject("Options", content.transform).transform;
            var button = Engine.UIObject("Continue", panel.transform);
            _continue = button.AddComponent<Button>();
            var handler = Engine.UIObject("ContinueHandler", panel.transform).AddComponent<VerticalPresenterButtonHandler>();
            Engine.Set(handler, "_continueButton", _continue);
            Engine.Set(handler, "_layoutElement", button.AddComponent<LayoutElement>());

            _log = panel.AddComponent<VerticalHistoryDialoguePresenter>();
            Engine.Set(_log, "_canvasGroup", panel.AddComponent<CanvasGroup>());
            Engine.Set(_log, "_scrollRect", scroll.AddComponent<ScrollRect>());
            Engine.Set(_log, "_scrollView", content.AddComponent<VerticalLayoutGroup>());
            Engine.Set(_log, "_history", _history.gameObject.AddComponent<VerticalLayoutGroup>());
            Engine.Set(_log, "_options", _options.gameObject.AddComponent<VerticalLayoutGroup>());
            Engine.Set(_log, "_linePrefab", Engine.Prefab("Line", go => ChatStage.Text("Text", go.transform)));
            Engine.Set(_log, "_optionPrefab", Engine.Prefab("Option", go =>
            {
                ChatStage.Text("Label", go.transform);
                go.AddComponent<OptionItem>();
            }));
            Engine.Set(_log, "_basicStorytellerColor", Narrator);
            Engine.Set(_log, "_useTypewriterEffect", typewriter);
            Engine.Set(_log, "_numHistoryEntries", entries);
            Engine.Set(_log, "_useHistory", history);
            Engine.Set(_log, "_historyEntryOpacityLowerPercentage", fadeStep);
            // The continue handler is the presenter's only action markup handler.
            Engine.Set(_log, "eventHandlers", new System.Collections.Generic.List<ActionMarkupHandler> { handler });
            _runner = ChatStage.Runner("Dialogue Runner", "Dialogue", yarn, _log);
            // The runner is made after the presenter it presents through, then written back into
            // both the handler and the presenter.
            Engine.Set(handler, "_dialogueRunner", _runner);
            Engine.Set(_log, "_dialogueRunner", _runner);
        });
    }

    /// <summary>
    /// Entries come in hierarchy order, oldest first, so Last is the newest line, or null when
    /// there are none.
    /// </summary>
    TMP_Text[] Entries => _history.GetComponentsInChildren<TMP_Text>();
    TMP_Text Last => Entries.LastOrDefault();
    /// <summary>
    /// True once the typewriter has revealed every character of the entry.
    /// </summary>
    static bool Typed(TMP_Text entry) => entry.maxVisibleCharacters == entry.textInfo.characterCount;

    [Fact]
    public void LinesAreTypedIntoTheHistoryHurriedOrContinuedByTheButtonAndTheChosenOptionRuns()
    {
        Scene(@"title: Log
---
The wind howls over the swamp. #storyteller
Vanessa: Where is the map?
-> Ask Marie
    Marie: It's in the boat. #storyteller #lastline
-> Keep quiet
===");
        _runner.StartDialogue("Log");
        // Four visible characters means typing has started but not finished, so the following
        // click tests hurrying.
        ChatStage.Until(() => Entries.Length == 1 && Last.maxVisibleCharacters == 4, "typing the first line");
        var narration = Last;
        // The #storyteller tag shows narration in the storyteller colour, with no speaker prefix.
        Assert.Equal(("The wind howls over the swamp.", Narrator), (narration.text, narration.color));
        Assert.Equal(1f, _log.GetComponent<CanvasGroup>().alpha);

        // The first click only finishes the typing; the line stays and no new entry is added.
        UI.Click(_continue.gameObject);
        Engine.RunFrames(2);
        Assert.True(Typed(narration), "the continue button hurries the typewriter");
        Assert.True(_runner.IsDialogueRunning);
        Assert.Single(Entries);

        UI.Click(_continue.gameObject);
        ChatStage.Until(() => Entries.Length == 2, "the next line");
        Engine.RunSeconds(0.25f);
        // 0.25 s at 40 characters a second is 10 characters; the range allows for frame rounding.
        Assert.InRange(Last.maxVisibleCharacters, 8, 12); // 40 characters a second
        Assert.Equal("Vanessa—Where is the map?", Last.text); // the divider stays while typing
        Assert.Equal(VanessaColor, Last.color);
        // Once the new line arrives, the older entry drops by one 0.15 step, from 1 to 0.85.
        Assert.Equal(0.85f, narration.alpha, 3);
        ChatStage.Until(() => Typed(Last), "the whole line typed");
        Assert.True(_continue.gameObject.activeSelf);
        UI.Click(_continue.gameObject);

        ChatStage.Until(() => _options.GetComponentsInChildren<OptionItem>().Length == 2, "the options");
        // The continue button is hidden while options are shown.
        Assert.False(_continue.gameObject.activeSelf);
        var options = _options.GetComponentsInChildren<OptionItem>();
        Assert.Equal(new[] { "Ask Marie", "Keep quiet" }, options.Select(o => o.GetComponentInChildren<TMP_Text>().text));
        UI.Click(options[0].gameObject);

        // The #lastline tag lets the line end the dialogue without a click.
        ChatStage.Until(() => !_runner.IsDialogueRunning, "the last line ends the dialogue without a click");
        Assert.Empty(_options.GetComponentsInChildren<OptionItem>());
        Assert.EndsWith("It's in the boat.", Last.text);
        Assert.Equal(MarieTelling, Last.color);
        Assert.True(Typed(Last));
        // The chosen option adds no entry: three lines remain, oldest first, at 1 − 2×0.15, 1 −
        // 0.15 and 1.
        Assert.Equal(new[] { 0.7f, 0.85f, 1f }, Entries.Select(e => (float)System.Math.Round(e.alpha, 3)));
        Engine.RunSeconds(0.5f);
        // Half a second after the end, the log's canvas group has faded out.
        Assert.Equal(0f, _log.GetComponent<CanvasGroup>().alpha);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TheHistoryKeepsTheLastEntriesFadedToTheFloorWithTheSpeakerBeforeTheDivider()
    {
        Scene(@"title: Log
---
Vanessa: One.
Marie: Two.
Vanessa: Three.
Marie: Four.
Vanessa: Five.
===", typewriter: false, entries: 3, fadeStep: 0.5f);
        _runner.StartDialogue("Log");
        foreach (var line in new[] { "One.", "Two.", "Three.", "Four.", "Five." })
        {
            // Waits for both the button and the newest line before clicking; with the typewriter
            // off, one click dismisses each line.
            ChatStage.Until(() => _continue.isActiveAndEnabled && Last?.text.EndsWith(line) == true, line);
            UI.Click(_continue.gameObject);
        }
        ChatStage.Until(() => !_runner.IsDialogueRunning, "the end");
        // Only the last three of five lines are kept, and the older ones are removed from the
        // hierarchy rather than hidden.
        Assert.Equal(new[] { "Vanessa—Three.", "Marie—Four.", "Vanessa—Five." }, Entries.Select(e => e.text));
        Assert.Equal(3, _history.childCount);
        // Steps of 0.5 would give 1, 0.5 and 0, but the oldest entry stays at 0.2, so the fade
        // stops at that floor.
        Assert.Equal(new[] { 0.2f, 0.5f, 1f }, Entries.Select(e => e.alpha));
    }

    [Fact]
    public void WithoutHistoryEachDismissedLineLeavesNoEntry()
    {
        Scene(@"title: Log
---
Vanessa: One.
Marie: Two.
===", typewriter: false, history: false);
        _runner.StartDialogue("Log");
        foreach (var line in new[] { "One.", "Two." })
        {
            ChatStage.Until(() => _continue.isActiveAndEnabled && Last?.text.EndsWith(line) == true, line);
            UI.Click(_continue.gameObject);
        }
        ChatStage.Until(() => !_runner.IsDialogueRunning, "the end");
        // Each line shows as an entry while it is current, since Last finds it, but none is left
        // once the lines are dismissed.
        Assert.Equal(0, _history.childCount);
    }
}
