/*
 * Exercises the developer tools against the StandIn engine: the on-screen log that mirrors Debug
 * output, the performance analyzer's HUD and written reports, the dialogue colour tester and the
 * mouse-position readout. Each test wires components by setting their serialized fields through
 * Engine.Set, then drives frames, key taps and profiler stats, and asserts on UI text and on
 * logged messages. xUnit builds a fresh instance for each test, so the constructor's Engine.Reset
 * gives every test a clean engine. Report reads back a file the analyzer announced in the log and
 * deletes it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PerfTools;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static MediaStage;

// Developer tools.
public class DevToolTests : System.IDisposable
{
    /// <summary>
    /// Runs after each test; the joined exception texts become the failure message, so a test that
    /// passes its own asserts still fails if anything was recorded in Engine.Exceptions.
    /// </summary>
    public void Dispose() => Assert.True(Engine.Exceptions.Count == 0, string.Join("\n", Engine.Exceptions));

    public DevToolTests() => Engine.Reset();

    [Fact]
    public void TheOnScreenLogShowsColouredLinesWithStackTracesAcrossScenesAndTogglesWithItsButton()
    {
        GameObject screen = null;
        Button toggle = null;
        TMP_Text label = null;
        VerticalLayoutGroup content = null;
        // The log and its UI are built inside the MainMenu scene; the log screen starts hidden, so
        // the first button click has to show it.
        Stage.MainMenu(() =>
        {
            var canvas = UI.ScreenCanvas("DebugCanvas");
            screen = Engine.UIObject("LogScreen", canvas.transform);
            content = Engine.UIObject("Content", screen.transform).AddComponent<VerticalLayoutGroup>();
            toggle = Engine.UIObject("LogButton", canvas.transform).AddComponent<Button>();
            label = Engine.UIObject("Label", toggle.transform).AddComponent<TextMeshProUGUI>();
            var logs = Engine.UIObject("Logs", canvas.transform).AddComponent<ShowDebugLogsOnScreen>();
            Engine.Set(logs, "_logLinePrefab", Engine.Prefab("LogLine", go => go.AddComponent<TextMeshProUGUI>().fontSize = 24));
            Engine.Set(logs, "_debugContent", content);
            Engine.Set(logs, "_logScreen", screen);
            Engine.Set(logs, "_buttonText", label);
            Engine.Set(logs, "_stackTrace", true);
            Engine.Set(logs, "_maxLogsOnScreen", 6);
            // _dontDestroy is set so the log object is expected to carry over when Intro replaces
            // MainMenu, which is what lets the Intro entries appear below.
            Engine.Set(logs, "_dontDestroy", true);
            Engine.Set(logs, "_warning", Color.yellow);
            Engine.Set(logs, "_error", Color.red);
            Engine.AddPersistentListener(toggle.onClick, (UnityAction)logs.HandleButtonClick);
            screen.SetActive(false);
        });
        var log = new List<string>();
        Stage.SetupScene("Intro", log);
        SceneManager.LoadScene("MainMenu");
        Engine.RunFrames(2);

        Director.instance.LoadScene("Intro");                          // SceneSetup logs its steps through ConDebug
        Engine.RunUntil(() => log.Contains("Intro start"));
        Debug.LogWarning("The character with Unicode value \\u2192 was not found");   // glyph spam: skipped
        Debug.LogWarning("Battery low");
        Engine.RunFrames(2);

        // Inactive children are included because the content sits under the log screen, which is
        // still hidden at this point.
        var lines = content.GetComponentsInChildren<TMP_Text>(true).ToList();
        Assert.Equal(6, lines.Count);                                   // 4 logs with their stack traces, recycled at 6
        // Entries use the prefab's font size 24, which tells them apart from the size-10
        // stack-trace lines; with the cap of 6, only the newest three entries remain, each
        // followed by its trace.
        Assert.Equal(new[] { "setting up scene...Intro", "Starting scene...Intro", "Battery low" },
                     lines.Where(l => l.fontSize == 24).Select(l => l.text));
        var warning = lines.Single(l => l.text == "Battery low");
        Assert.Equal(Color.yellow, warning.color);
        // Each trace line directly follows its entry, and it names this test method because the
        // warning was logged from here.
        var trace = lines[lines.IndexOf(warning) + 1];
        Assert.Equal(10, trace.fontSize);
        Assert.Contains(nameof(TheOnScreenLogShowsColouredLinesWithStackTracesAcrossScenesAndTogglesWithItsButton), trace.text);

        // Each click flips the screen and the button label: "Hide logs" while the screen is shown,
        // "Show logs" while it is hidden.
        UI.Click(toggle.gameObject);
        Assert.True(screen.activeSelf);
        Assert.Equal("Hide logs", label.text);
        UI.Click(toggle.gameObject);
        Assert.False(screen.activeSelf);
        Assert.Equal("Show logs", label.text);
    }

    static string Report()
    {
        // Last throws if no report was announced, which fails the test; the path is everything
        // after the fixed prefix.
        var written = Engine.Logs.Last(l => l.message.StartsWith("[PerformanceAnalyzer] Report written: ")).message;
        var path = written["[PerformanceAnalyzer] Report written: ".Length..];
        var text = File.ReadAllText(path);
        // Deleting the file keeps reports from piling up across tests.
        File.Delete(path);
        return text;
    }

    [Fact]
    public void ThePerformanceAnalyzerShowsItsHudOnF7AndWritesItsReportOnF8FromTheFramesItSampled()
    {
        // A sampleWindow of 100 makes the averages below cover only the latest 100 frames.
        Engine.Build(() => Engine.Set(new GameObject("PerformanceAnalyzer").AddComponent<PerformanceAnalyzer>(), "sampleWindow", 100));
        // The stat is set in nanoseconds, so 10 ms becomes 10,000,000, and it keeps that value for
        // all count frames.
        void Frames(float ms, int count) { Platform.ProfilerStat("Main Thread", (long)(ms * 1_000_000)); Engine.RunFrames(count); }
        // 203 frames in all, so the 100-frame window ends up as 97 frames of 10 ms, two of 50 ms
        // and one of 100 ms.
        Frames(10, 200);
        Frames(50, 2);
        Frames(100, 1);
        Platform.ProfilerStat("Draw Calls Count", 250);

        StandIn.Input.Tap(Key.F7);
        Frames(10, 2);
        // 11.7 ms is 970 + 100 + 100 = 1170 ms over 100 frames; the two 10 ms frames run after F7
        // push out two older 10 ms frames, so the average is unchanged.
        Assert.Contains(Platform.GuiLabels, l => l.StartsWith("CPU main  11.7ms") && l.Contains("Draw 250"));

        StandIn.Input.Tap(Key.F8);                                       // the last 100 frames: 97 x 10 ms, 2 x 50 ms, 1 x 100 ms
        Frames(10, 1);
        var report = Report();
        Assert.Contains("- Trigger: manual", report);
        // The single 100 ms frame is the max, while p99 lands on the 50 ms frames.
        Assert.Contains("- Main thread:   avg 11.70ms | p99 50.00ms | max 100.00ms", report);
        Assert.Contains("Draw calls: 250", report);
    }

    [Fact]
    public void SustainedMemoryGrowthWritesOneReportNotOneEverySample()
    {
        Engine.Build(() => new GameObject("PerformanceAnalyzer").AddComponent<PerformanceAnalyzer>());
        // Reserved memory climbs 3 MB a second from 200 MB (the shift by 20 turns MB into bytes)
        // and reaches 332 MB on the last of 45 one-second samples; growth that lasts this long has
        // to produce exactly one report, not one per sample.
        for (int s = 0; s < 45; s++) { Platform.ProfilerStat("Total Reserved Memory", (200 + 3L * s) << 20); Engine.RunSeconds(1f); }
        Assert.Single(Engine.Logs, l => l.message.StartsWith("[PerformanceAnalyzer] Report written: "));
        Assert.Contains("- Trigger: memory-growth", Report());
    }

    [Fact]
    public void TheColourTesterListsEveryCharactersColourAndTheMouseDebugShowsThePointer()
    {
        TMP_Text first = null, mouse = null;
        // Two character assets are built in memory, listed Marie then Vanessa, each with its own
        // dialogue colour.
        var marie = ScriptableObject.CreateInstance<CharacterScriptableObject>();
        marie.id = CharacterID.ID.Marie;
        marie.dialogueColor = Color.red;
        var vanessa = ScriptableObject.CreateInstance<CharacterScriptableObject>();
        vanessa.id = CharacterID.ID.Vanessa;
        vanessa.dialogueColor = Color.green;
        Engine.Build(() =>
        {
            var list = Engine.UIObject("List", UI.ScreenCanvas().transform);
            first = Engine.UIObject("Line", list.transform).AddComponent<TextMeshProUGUI>();
            var tester = list.AddComponent<DialogueColorTester>();
            Engine.Set(tester, "_textField", first);
            Engine.Set(tester, "_chars", new List<CharacterScriptableObject> { marie, vanessa });
            // The mouse label hangs off the canvas rather than the list, so it is not counted
            // among the colour lines collected from the list below.
            mouse = Engine.UIObject("Mouse", list.transform.parent).AddComponent<TextMeshProUGUI>();
            mouse.gameObject.AddComponent<MousePositionDebug>();
        });
        StandIn.Input.SetPointer(new Vector2(640, 360));
        Engine.RunFrames(2);

        // The tester fills the list starting from the given text field, one line per character in
        // list order.
        var lines = first.transform.parent.GetComponentsInChildren<TMP_Text>();
        Assert.Equal(new[] { ("Marie - Some default text to see how it will look.", Color.red), ("Vanessa - Some default text to see how it will look.", Color.green) },
                     lines.Select(l => (l.text, l.color)));
        // The text embeds Vector2's own string form, so the expectation formats the same vector
        // instead of spelling it out.
        Assert.Equal($"Mouse pos: {new Vector2(640, 360)}", mouse.text);
    }
}
