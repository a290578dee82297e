/*
 * Exercises UI widgets and timed displays: a canvas switch, an expandable encyclopedia entry, a
 * link button, the version label and analogue and digital clocks. The constructor resets the
 * engine, and Dispose fails the test if the engine logged any exception. Screen builds an
 * EventSystem and a screen canvas in the same build as the test's own objects. Ui makes sized and
 * positioned RectTransform objects, by default under that canvas. Basket builds on these: audio, a
 * state machine, a CanvasSwitch with open and close sounds, and two buttons. Tests drive it by
 * clicks and read back the switch events recorded in _switches.
 */
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static MediaStage;

// UI panels and widgets.
public class WidgetTests : System.IDisposable
{
    public void Dispose() => Assert.True(Engine.Exceptions.Count == 0, string.Join("\n", Engine.Exceptions));

    Canvas _canvas;

    public WidgetTests() => Engine.Reset();

    /// <summary>An EventSystem and a screen canvas, built with the scene's other objects.</summary>
    void Screen(System.Action more) => Engine.Build(() =>
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        _canvas = UI.ScreenCanvas();
        more();
    });

    GameObject Ui(string name, Transform parent, Vector2 size, Vector2 at)
    {
        // A null parent places the object under the canvas built by Screen, so Ui needs Screen to
        // have run first.
        var go = Engine.UIObject(name, parent ?? _canvas.transform);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = size;
        rt.position = at;
        return go;
    }

    Button ButtonCalling(string name, UnityAction call)
    {
        // Buttons sit at (100,1000), outside the basket panel, which spans x 560–1360 and y
        // 240–840, so clicks reach them even when the panel blocks raycasts.
        var button = Ui(name, null, new Vector2(200, 80), new Vector2(100, 1000)).AddComponent<Button>();
        button.gameObject.AddComponent<Image>();
        // A persistent listener behaves like one wired in the inspector, so the call runs through
        // the button's serialized onClick.
        Engine.AddPersistentListener(button.onClick, call);
        return button;
    }

    CanvasSwitch _basket;
    GameStateMachine _states;
    Button _open, _close;
    /// <summary>
    /// Records onSwitchOn and onSwitchOff in the order they fire, so duplicate events show up as
    /// extra entries.
    /// </summary>
    readonly List<string> _switches = new();

    void Basket() => Screen(() =>
    {
        Audio(new[] { Sfx(Enums.SFXType.Bell, "event:/UI/Open"), Sfx(Enums.SFXType.Paper, "event:/UI/Close") });
        _states = new GameObject("GameStateMachine").AddComponent<GameStateMachine>();
        _basket = Ui("Basket", null, new Vector2(800, 600), new Vector2(960, 540)).AddComponent<CanvasSwitch>();
        // Each switch sound is a one-shot source tied to an SFX type, and Audio maps that type to
        // the event path the tests count.
        Engine.Set(_basket, "_openSound", Source("OpenSound", Vector3.zero, Enums.SoundType.SFX, (int)Enums.SFXType.Bell, Enums.SoundPlayType.OneShot));
        Engine.Set(_basket, "_closeSound", Source("CloseSound", Vector3.zero, Enums.SoundType.SFX, (int)Enums.SFXType.Paper, Enums.SoundPlayType.OneShot));
        _basket.onSwitchOn += () => _switches.Add("on");
        _basket.onSwitchOff += () => _switches.Add("off");
        _open = ButtonCalling("OpenBasket", _basket.SwitchOn);
        _close = ButtonCalling("CloseBasket", _basket.SwitchOff);
    });

    [Fact]
    public void ACanvasSwitchFadesItsPanelInWithASoundAndLocksControl()
    {
        Basket();
        // Two frames let the switch start up, after which its panel is hidden and lets raycasts
        // through.
        Engine.RunFrames(2);
        var panel = _basket.GetComponent<CanvasGroup>();
        Assert.Equal(0f, panel.alpha);
        Assert.False(panel.blocksRaycasts);

        UI.Click(_open.gameObject);
        Engine.RunSeconds(0.05f);
        // At 0.05 s the panel is mid-fade. By 0.15 s it is fully shown and interactive.
        Assert.InRange(panel.alpha, 0.1f, 0.99f);
        Engine.RunSeconds(0.1f);
        Assert.Equal(1f, panel.alpha);
        Assert.True(panel.interactable && panel.blocksRaycasts);
        // Switching on puts the game into DisabledControl.
        Assert.Equal(GameStateMachine.GameState.DisabledControl, _states.CheckGameState());
        Assert.Single(Fmod.Of("event:/UI/Open"));
        Assert.Equal(new[] { "on" }, _switches);

        // A second open click while on plays no sound and raises no event.
        UI.Click(_open.gameObject);                                     // already on
        Assert.Single(Fmod.Of("event:/UI/Open"));
        Assert.Equal(new[] { "on" }, _switches);
    }

    [Fact]
    public void SwitchingACanvasOffRevertsItsLockOnce()
    {
        Basket();
        Engine.RunFrames(2);
        UI.Click(_open.gameObject);
        Engine.RunSeconds(0.2f);

        UI.Click(_close.gameObject);
        // Clicking close twice must still give a single close sound and a single "off" event, and
        // the game state returns to Default.
        UI.Click(_close.gameObject);
        Engine.RunSeconds(0.2f);
        Assert.Equal(GameStateMachine.GameState.Default, _states.CheckGameState());
        Assert.Equal(0f, _basket.GetComponent<CanvasGroup>().alpha);
        Assert.Single(Fmod.Of("event:/UI/Close"));
        Assert.Equal(new[] { "on", "off" }, _switches);
    }

    [Fact]
    public void AnEncyclopediaEntryShowsItsLocalizedTextExpandsOnHoverAndClickAndFoldsOnAClickOutside()
    {
        // Both strings are registered in the "Encyclopedia" table before the build, so the entry's
        // localized strings resolve when it starts.
        Localization.AddString("en", "Encyclopedia", "kroj", "Kroj");
        Localization.AddString("en", "Encyclopedia", "kroj.body", "A folk costume.");
        ExpandableEncyclopediaEntryButton entry = null;
        CanvasGroup folded = null, expanded = null;
        TMP_Text foldedTitle = null, expandedTitle = null, body = null;
        Image picture = null;
        Screen(() =>
        {
            var root = Ui("Entry", null, new Vector2(400, 300), new Vector2(960, 540));
            // Builds one full-size layout with an Image, a Button, a CanvasGroup and a title text.
            // The folded and expanded layouts share the same rect.
            GameObject Layout(string name, out CanvasGroup group, out TMP_Text title)
            {
                var layout = Ui(name, root.transform, new Vector2(400, 300), new Vector2(960, 540));
                layout.AddComponent<Image>();
                layout.AddComponent<Button>();
                group = layout.AddComponent<CanvasGroup>();
                title = Ui("Title", layout.transform, new Vector2(300, 50), new Vector2(960, 600)).AddComponent<TextMeshProUGUI>();
                return layout;
            }
            var foldedLayout = Layout("FoldedLayout", out folded, out foldedTitle);
            var expandedLayout = Layout("ExpandedLayout", out expanded, out expandedTitle);
            body = Ui("Body", expandedLayout.transform, new Vector2(300, 150), new Vector2(960, 500)).AddComponent<TextMeshProUGUI>();
            picture = Ui("Picture", expandedLayout.transform, new Vector2(100, 100), new Vector2(800, 500)).AddComponent<Image>();
            entry = root.AddComponent<ExpandableEncyclopediaEntryButton>();
            Engine.Set(entry, "_foldedButton", foldedLayout.GetComponent<Button>());
            Engine.Set(entry, "_expandedButton", expandedLayout.GetComponent<Button>());
            Engine.Set(entry, "_foldedCanvasGroup", folded);
            Engine.Set(entry, "_expandedCanvasGroup", expanded);
            Engine.Set(entry, "_foldedTitleText", foldedTitle);
            Engine.Set(entry, "_expandedTitleText", expandedTitle);
            Engine.Set(entry, "_bodyText", body);
            // The picture is given no sprite, and the test expects the entry to hide it.
            Engine.Set(entry, "_entryImages", new[] { picture });
            Engine.Set(entry, "_titleLocalizedString", new LocalizedString("Encyclopedia", "kroj"));
            Engine.Set(entry, "_bodyLocalizedString", new LocalizedString("Encyclopedia", "kroj.body"));
        });
        Engine.RunFrames(2);
        // Both titles show the same localized title, and the body shows the body string.
        Assert.Equal(("Kroj", "Kroj", "A folk costume."), (foldedTitle.text, expandedTitle.text, body.text));
        Assert.False(picture.gameObject.activeSelf);                    // no sprite: no picture
        Assert.False(expanded.gameObject.activeSelf);

        UI.Enter(entry.gameObject);
        Engine.RunSeconds(0.1f);
        // Hovering fades the expanded layout in: it is partway at 0.1 s, full by 0.25 s, and the
        // folded layout is then inactive.
        Assert.InRange(expanded.alpha, 0.05f, 0.95f);
        Engine.RunSeconds(0.15f);
        Assert.Equal(1f, expanded.alpha);
        Assert.False(folded.gameObject.activeSelf);
        // Leaving without a click folds the entry again within 0.25 s.
        UI.Exit();
        Engine.RunSeconds(0.25f);
        Assert.False(expanded.gameObject.activeSelf);

        UI.Enter(entry.gameObject);
        // A click while expanded pins the entry, so the following exit leaves it open at full
        // alpha.
        UI.Click(expanded.gameObject);                                  // a click keeps it open when the pointer leaves
        UI.Exit();
        Engine.RunSeconds(0.25f);
        Assert.True(entry.IsExpanded);
        Assert.Equal(1f, expanded.alpha);

        // (100,100) lies outside the entry, which spans x 760–1160 and y 390–690, so this click
        // lands elsewhere and folds it.
        StandIn.Input.Click(new Vector2(100, 100));                     // a click elsewhere folds it
        Engine.RunSeconds(0.3f);
        Assert.False(entry.IsExpanded);
        Assert.True(folded.gameObject.activeSelf);
        Assert.False(expanded.gameObject.activeSelf);
    }

    [Fact]
    public void TheLinkButtonOpensItsUrlWithHttpsAdded()
    {
        Button link = null;
        Screen(() =>
        {
            link = Ui("Web", null, new Vector2(200, 80), new Vector2(960, 100)).AddComponent<Button>();
            Engine.Set(link.gameObject.AddComponent<OpenURLButton>(), "url", "galbelia.cz/press");
        });
        UI.Click(link.gameObject);
        Assert.Equal(new[] { "https://galbelia.cz/press" }, Platform.OpenedUrls);
    }

    [Fact]
    public void TheGameVersionShowsOnceAcrossScenes()
    {
        // Each scene builds its own canvas with a version label, so loading both scenes creates
        // two labels.
        void Version() => Engine.UIObject("Version", UI.ScreenCanvas("VersionCanvas").transform)
            .AddComponent<TextMeshProUGUI>().gameObject.AddComponent<DisplayGameVersion>();
        Engine.AddScene("MainMenu", Version);
        Engine.AddScene("Options", Version);
        SceneManager.LoadScene("MainMenu");
        Engine.RunFrames(2);
        SceneManager.LoadScene("Options");
        Engine.RunFrames(2);

        var shown = Object.FindObjectsByType<DisplayGameVersion>(FindObjectsSortMode.None);
        // After both loads only one label exists, showing "v. " followed by Application.version.
        Assert.Single(shown);
        Assert.Equal("v. " + Application.version, shown[0].GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void AClockTurnsItsHandsFromItsStartTimeOverTheDurationAndCallsBackOnce()
    {
        Clock clock = null;
        Transform hour = null, minute = null;
        Engine.Build(() =>
        {
            clock = new GameObject("Clock").AddComponent<Clock>();
            Transform Hand(string name) { var t = new GameObject(name).transform; t.SetParent(clock.transform, false); return t; }
            hour = Hand("Hour");
            minute = Hand("Minute");
            Engine.Set(clock, "_hourHand", hour);
            Engine.Set(clock, "_minuteHand", minute);
            Engine.Set(clock, "_secondHand", Hand("Second"));
            Engine.Set(clock, "_showMinutes", true);
            Engine.Set(clock, "_handRotationAxis", Clock.Axis.Z);
        });
        Engine.RunFrames(1);
        int finished = 0;
        // Starts at 10:00 and runs 2:30 of clock time. With duration 1, the timings below show the
        // span takes about 60 s of engine time; at 30 s, half of it (1:15) has passed.
        clock.SetUpClock(new ClockTime { hours = 10 }, new BasicTime(2, 30, 0), 1f, true, () => finished++);
        clock.StartClock();
        // DeltaAngle compares angles across the 0/360 wrap, so 15° and 375° count as equal, within
        // 0.1°.
        static void At(float degrees, Transform hand) => Assert.InRange(Mathf.DeltaAngle(degrees, hand.localEulerAngles.z), -0.1f, 0.1f);

        // The hour hand moves 30° per hour, so 10:00 is 300°.
        At(300f, hour);                              // 10 o'clock
        Engine.RunSeconds(30f);                                          // 1:15 of the 2:30 passed
        // At 11:15 the hour hand is at 337.5° (300 + 1.25 × 30), and 15 minutes puts the minute
        // hand at 90°.
        At(337.5f, hour);
        At(90f, minute);
        Assert.Equal(0, finished);
        Engine.RunSeconds(31f);
        // 12:30 puts the hour hand at 375°, which wraps to 15°, and the minute hand at 180°. The
        // callback has fired once.
        At(15f, hour);                               // 12:30
        At(180f, minute);
        Assert.Equal(1, finished);

        Engine.Set(clock, "_showMinutes", false);
        clock.SetUpClock(new ClockTime { hours = 3 }, new BasicTime(0, 40, 0), 1f, true, () => finished++);
        clock.StartClock();
        Engine.RunSeconds(61f);
        // With minutes hidden the hour hand still moves smoothly: 3:40 is 90 + 40 × 0.5 = 110°.
        At(110f, hour);                              // 3:40
        Assert.Equal(2, finished);
    }

    [Fact]
    public void ADigitalClockScreenCountsFromItsStartTimeAndStaysAtItsEnd()
    {
        TextMeshPro screen = null, shortScreen = null;
        DigitalClockScreen Screen(string name, bool withSeconds, out TextMeshPro text)
        {
            text = new GameObject(name).AddComponent<TextMeshPro>();
            var digital = text.gameObject.AddComponent<DigitalClockScreen>();
            Engine.Set(digital, "digitalText", text);
            Engine.Set(digital, "showClock", withSeconds);
            // Counts from 21:50:05 over 30 minutes of clock time, so its end is 22:20:05.
            Engine.Set(digital, "_startTime", new ClockTime { hours = 21, minutes = 50, seconds = 5 });
            Engine.Set(digital, "_endTime", new BasicTime(0, 30, 0));
            Engine.Set(digital, "_duration", 1f);
            return digital;
        }
        Engine.Build(() => { Screen("Microwave", true, out screen); Screen("Oven", false, out shortScreen); });

        Engine.RunSeconds(30f);
        // Halfway, 15 minutes on, the time reads 22:05:05. The screen with showClock false drops
        // the seconds.
        Assert.Equal("22:05:05", screen.text);
        Assert.Equal("22:05", shortScreen.text);
        Engine.RunSeconds(32f);
        // After 62 s the run is over and the screen holds the end time.
        Assert.Equal("22:20:05", screen.text);
    }

    [Fact]
    public void APausedDigitalClockScreenHoldsItsTimeAndCallsBackWhenItsDurationHasRun()
    {
        TextMeshPro text = null;
        DigitalClockScreen digital = null;
        int finished = 0;
        Engine.Build(() =>
        {
            text = new GameObject("Microwave").AddComponent<TextMeshPro>();
            digital = text.gameObject.AddComponent<DigitalClockScreen>();
            Engine.Set(digital, "digitalText", text);
            // The clock is set up during the build and never given a StartClock call, yet its time
            // advances from the first frames.
            digital.SetUpClock(new ClockTime { hours = 21 }, new BasicTime(0, 30, 0), 1f, true, () => finished++);
        });
        Engine.RunSeconds(30f);
        digital.PauseClock();
        Engine.RunSeconds(20f);
        // Thirty running seconds cover half of the 30 minutes, and the 20 paused seconds add
        // nothing.
        Assert.Equal("21:15:00", text.text);
        digital.ResumeClock();
        Engine.RunSeconds(29f);
        Assert.Equal(0, finished);
        // The callback fires only once 61 running seconds have passed, which shows that paused
        // time does not count toward the duration.
        Engine.RunSeconds(2f);
        Assert.Equal(("21:30:00", 1), (text.text, finished));
    }
}
