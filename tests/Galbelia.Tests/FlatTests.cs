/*
 * Drives the flat-hunting chapter from start to finish in a simulated engine. The constructor
 * registers four scenes: a main menu holding a FlatChapterManager with its time resource, a map
 * scene whose week panels hold the apartment buttons, one flat scene and a campfire scene. It then
 * asks the Director to set up the chapter. Tests confirm flats by clicking their buttons and run
 * Yarn nodes on whichever scene's runner is active. They read the results from Yarn variables,
 * panel alphas and the "weeks" FMOD global parameter. A last test builds a single apartment button
 * on its own to check hovering, clicking and localisation.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;
using static FlatID;

// Flat hunting (FlatChapterManager kept across scenes, the map menu, flat scenes, FlatEvents).
public class FlatTests
{
    /// <summary>
    /// Assigned when the main menu is built; the first test expects it to compare equal to null
    /// (Unity's check for a destroyed object) once the chapter is reset.
    /// </summary>
    FlatChapterManager _manager;
    TimeResource _time;
    /// <summary>
    /// Refilled every time the map scene is built, so Confirm always reaches the buttons of the map
    /// that is loaded now.
    /// </summary>
    readonly Dictionary<ID, ExpandableApartmentButton> _buttons = new();
    /// <summary>
    /// Each week's fader; tests read its CanvasGroup alpha, which is 1 for the week on show and 0
    /// for the others.
    /// </summary>
    readonly Dictionary<Week, CanvasFader> _panels = new();

    /// <summary>
    /// Each Map_ node writes its week into $map, which MapShown polls; WeekTwo records whether
    /// Flat1 was acquired, WeekFinal records the acquired count and the out-of-time flag, and Pick
    /// runs pickFlat for Flat1.
    /// </summary>
    const string MapYarn = @"title: Map_WeekOne
---
<<set $map to ""WeekOne"">>
===
title: Map_WeekTwo
---
<<set $map to ""WeekTwo"">>
<<if isFlatAcquired(""Flat1"")>>
<<set $has to true>>
<<endif>>
===
title: Map_WeekFinal
---
<<set $map to ""WeekFinal"">>
<<set $count to getNoAcquiredFlats()>>
<<set $late to outOfTime()>>
===
title: Pick
---
<<pickFlat Flat1>>
===
";

    /// <summary>
    /// After Visit the tests expect $count to be 1, so acquiring Flat1 a second time and acquiring
    /// Flat9 add nothing to the count; Stay drains Time from its 10, so it passes the half mark
    /// (TimeAlmostOut sets $warned) and then empties (TimeOut reloads the map).
    /// </summary>
    const string FlatYarn = @"title: Visit
---
<<acquireFlat Flat1>>
<<acquireFlat Flat1>>
<<acquireFlat Flat9>>
<<set $count to getNoAcquiredFlats()>>
===
title: Leave
---
<<advanceWeek>>
<<loadMap>>
===
title: Stay
---
<<startDepleting Time 20>>
===
title: TimeAlmostOut
---
<<set $warned to true>>
===
title: TimeOut
---
<<loadMap>>
===
";

    /// <summary>
    /// Each test starts from a reset engine; scenes are registered as factories, so every load
    /// builds fresh objects.
    /// </summary>
    public FlatTests()
    {
        Engine.Reset();
        Stage.MainMenu(ChapterManager);
        Engine.AddScene("FlatMap", MapScene);
        // The scene name is the manager's "Flat_" prefix plus the flat id, which is how confirming
        // Flat1 lands in "Flat_Flat1".
        Engine.AddScene("Flat_Flat1", () => FlatScene(FlatSceneIdentifier.ID.Flat, FlatYarn));
        // The campfire's Start node copies getPickedFlat into $picked, which the tests compare
        // with "Flat1".
        Engine.AddScene("Campfire", () => FlatScene(FlatSceneIdentifier.ID.Prep, "title: Start\n---\n<<set $picked to getPickedFlat()>>\n==="));
        SceneManager.LoadScene("MainMenu");
        // One second lets the main menu finish building the manager before the Director sets up
        // the chapter.
        Engine.RunSeconds(1f);
        Director.instance.SetUpChapter("FlatMap", "FlatMap", "Campfire", 4);
    }

    /// <summary>
    /// Looked up on every access because each scene load brings its own runner.
    /// </summary>
    static DialogueRunner SceneRunner => GameObject.FindWithTag("Dialogue").GetComponent<DialogueRunner>();
    static string Active => SceneManager.GetActiveScene().name;
    /// <summary>
    /// Gives default (null, 0 or false) when the variable is not set, so polls taken before a node
    /// has run simply read false.
    /// </summary>
    static T Variable<T>(string name) => SceneRunner != null && SceneRunner.VariableStorage.TryGetValue(name, out T value) ? value : default;

    /// <summary>In MainMenu: the FlatChapterManager with its time (a ResourceTracker's TimeResource whose half and end
    /// start the two time DialogueInteractions, and whose end runs the chapter out of time).</summary>
    void ChapterManager()
    {
        var go = new GameObject("FlatChapter");
        _manager = go.AddComponent<FlatChapterManager>();
        // The time resource sits under a ResourceTracker, which sits under the manager's object.
        var tracker = new GameObject("Resources").AddComponent<ResourceTracker>();
        tracker.transform.SetParent(go.transform);
        _time = new GameObject("Time").AddComponent<TimeResource>();
        _time.transform.SetParent(tracker.transform);
        _time.resourceType = ResourceType.Time;
        // Starting from 10, the half event fires at 5; the first test also expects the value back
        // at 10 after a flat is entered.
        _time.initialValue = 10f;
        DialogueInteraction Interaction(string name)
        {
            var interaction = new GameObject(name).AddComponent<DialogueInteraction>();
            interaction.transform.SetParent(go.transform);
            // With camera waiting off, Interact starts the dialogue at once.
            Engine.Set(interaction, "_waitForCamera", false);
            return interaction;
        }
        var almostOut = Interaction("TimeAlmostOut");
        var timeOut = Interaction("TimeOut");
        // A 0.5 trigger percentage, whose listener starts the TimeAlmostOut interaction.
        var half = new Resource.ResourceAtPercentEvent();
        var halfEvent = new UnityEvent();
        Engine.AddPersistentListener(halfEvent, (UnityAction)almostOut.Interact);
        Engine.Set(half, "_triggerPercentage", 0.5f);
        Engine.Set(half, "_onResourceAtPercentage", halfEvent);
        Engine.Set(_time, "_onPercentEvents", new List<Resource.ResourceAtPercentEvent> { half });
        // Persistent listeners run in the order added, so the manager learns that time ran out
        // before the TimeOut node starts.
        Engine.AddPersistentListener(_time.onResourceDepleted, (UnityAction)_manager.RunOutOfChapterTime);
        Engine.AddPersistentListener(_time.onResourceDepleted, (UnityAction)timeOut.Interact);

        // These names must match the scenes registered in the constructor.
        Engine.Set(_manager, "_flatScenePrefix", "Flat_");
        Engine.Set(_manager, "_mapMenuSceneName", "FlatMap");
        Engine.Set(_manager, "_time", _time);
        Engine.Set(_manager, "_almostDepletedTime", almostOut);
        Engine.Set(_manager, "_almostDepletedTimeNodeName", "TimeAlmostOut");
        Engine.Set(_manager, "_depletedTime", timeOut);
        Engine.Set(_manager, "_depletedTimeNodeName", "TimeOut");
        // Indexed by week: the tests expect 0 in week one, 1 in week two and 4 in the final week.
        Engine.Set(_manager, "_weeksParameterValues", new[] { 0f, 1f, 2f, 3f, 4f });
    }

    static DialogueRunner FlatScene(FlatSceneIdentifier.ID id, string yarn)
    {
        // The identifier tells the scene's kind (menu, flat or prep) through its private _id.
        Engine.Set(new GameObject("Identifier").AddComponent<FlatSceneIdentifier>(), "_id", id);
        var runner = CommandStage.Runner(yarn);
        new GameObject("FlatEvents").AddComponent<FlatEvents>();
        new GameObject("StageEvents").AddComponent<StageEvents>();
        return runner;
    }

    /// <summary>The map menu: a panel per week with its flats' buttons (Flat1, Flat2 in week one, Flat3 in week two...),
    /// the final week's empty panel, and FlatMapDialogue's interaction started by the SceneSetup.</summary>
    void MapScene()
    {
        // The map is itself a flat-chapter scene of kind Menu, running MapYarn.
        var runner = FlatScene(FlatSceneIdentifier.ID.Menu, MapYarn);
        var canvas = UI.ScreenCanvas();
        var weeks = new List<FlatsMapManager.Week>();
        // The final week has no flats of its own; the second test expects Flat1's acquired button
        // to end up under that week's panel.
        var flatsOf = new Dictionary<Week, ID[]> { [Week.WeekOne] = new[] { ID.Flat1, ID.Flat2 }, [Week.WeekTwo] = new[] { ID.Flat3 },
            [Week.WeekThree] = new[] { ID.Flat4 }, [Week.WeekFour] = new[] { ID.Flat5 }, [Week.WeekFinal] = new ID[0] };
        // Old buttons belong to the previous map load, so they are dropped before the new ones are
        // registered.
        _buttons.Clear();
        foreach (var (week, ids) in flatsOf)
        {
            var panel = _panels[week] = Engine.UIObject(week.ToString(), canvas.transform).AddComponent<CanvasFader>();
            var flats = ids.Select(id =>
            {
                var flat = new FlatsMapManager.Flat();
                Engine.Set(flat, "_ID", id);
                // Each flat's button is stored in _buttons as it is created, keyed by its id.
                Engine.Set(flat, "_flatButton", _buttons[id] = ApartmentButton(id.ToString(), panel.transform));
                return flat;
            }).ToList();
            var entry = new FlatsMapManager.Week();
            Engine.Set(entry, "_weekID", week);
            Engine.Set(entry, "_canvasFader", panel);
            Engine.Set(entry, "_flats", flats);
            weeks.Add(entry);
        }
        Engine.Set(new GameObject("FlatsMap").AddComponent<FlatsMapManager>(), "_weeks", weeks);

        var mapDialogue = new GameObject("MapDialogue").AddComponent<FlatMapDialogue>();
        var interaction = mapDialogue.gameObject.AddComponent<DialogueInteraction>();
        Engine.Set(interaction, "_waitForCamera", false);
        // No node is named here; the map tests still see each week's Map_ node set $map.
        Engine.Set(interaction, "_dialogue", new DialogueReference(runner.YarnProject, null));
        Engine.Set(mapDialogue, "_dialogueInteraction", interaction);
        var setup = new GameObject("SceneSetup").AddComponent<SceneSetup>();
        // The SceneSetup's start events start this interaction, so loading the map runs its
        // dialogue with no call from the test.
        Engine.AddPersistentListener(setup.startEvents, (UnityAction)interaction.Interact);
    }

    /// <summary>An apartment's button: a shrunk and an expanded button (with the photo, the description and the confirm button).</summary>
    public static ExpandableApartmentButton ApartmentButton(string name, Transform parent, ApartmentScriptableObject apartment = null)
    {
        // The root is given a 200 by 200 size.
        var root = Engine.UIObject(name, parent);
        ((RectTransform)root.transform).sizeDelta = new Vector2(200, 200);
        var shrunk = Engine.UIObject("Shrunk", root.transform).AddComponent<Button>();
        var expanded = Engine.UIObject("Expanded", root.transform).AddComponent<Button>();
        // Confirm sits under Expanded, so the button must be expanded before Confirm can click it.
        var confirm = Engine.UIObject("Confirm", expanded.transform).AddComponent<Button>();
        var button = root.AddComponent<ExpandableApartmentButton>();
        Engine.Set(button, "_apartment", apartment);
        Engine.Set(button, "_shrunkButton", shrunk);
        Engine.Set(button, "_expandedButton", expanded);
        Engine.Set(button, "_confirmButton", confirm);
        // One photo slot; the third test checks that it receives the apartment's sprite.
        Engine.Set(button, "_apartmentImages", new[] { Engine.UIObject("Photo", expanded.transform).AddComponent<Image>() });
        Engine.Set(button, "_descriptionText", Engine.UIObject("Description", expanded.transform).AddComponent<TextMeshProUGUI>());
        return button;
    }

    /// <summary>
    /// Transform.Find searches only direct children; a missing name ends in a
    /// NullReferenceException on .gameObject.
    /// </summary>
    static GameObject Child(Component button, string name) => button.transform.Find(name).gameObject;

    /// <summary>Expands the flat's button and clicks its confirm button, as the player does.</summary>
    void Confirm(ID flat)
    {
        // Clicking the shrunk button first expands it, which shows the confirm button nested under
        // Expanded.
        UI.Click(Child(_buttons[flat], "Shrunk"));
        UI.Click(_buttons[flat].ConfirmButton.gameObject);
    }

    static float Alpha(CanvasFader panel) => panel.GetComponent<CanvasGroup>().alpha;

    /// <summary>
    /// Waits up to RunUntil's limit of 900 for the map to be active with the given week's node
    /// having run.
    /// </summary>
    void MapShown(string week) => Assert.True(Engine.RunUntil(() => Active == "FlatMap" && Variable<string>("$map") == week, 900));

    [Fact]
    public void WeekByWeekTheMapOffersTheWeeksFlatsAFlatIsAcquiredAndYarnPicksOne()
    {
        // The intro scene leads to the map, whose setup runs Map_WeekOne.
        Director.instance.LoadIntroScene();
        MapShown("WeekOne");
        Assert.Equal(1f, Alpha(_panels[Week.WeekOne]));
        Assert.Equal(0f, Alpha(_panels[Week.WeekTwo]));
        Assert.Equal(0f, Fmod.GlobalParameters["weeks"]);

        // Time goes from 10 to 6, below the half mark; after the flat scene loads it reads 10
        // again, so entering a flat refills it.
        _time.UpdateResourceValue(-4f);
        Confirm(ID.Flat1);
        Assert.True(Engine.RunUntil(() => Active == "Flat_Flat1", 300));
        Engine.RunSeconds(1f);
        Assert.Equal(10f, _time.GetResourceValue());

        Assert.True(CommandStage.Run(SceneRunner, "Visit"));
        Assert.Equal(1f, Variable<float>("$count"));
        // Leave advances the week and reloads the map, so Map_WeekTwo runs and the week-two panel
        // is the one shown.
        Assert.True(CommandStage.Run(SceneRunner, "Leave"));
        MapShown("WeekTwo");
        Assert.True(Variable<bool>("$has"));
        Assert.Equal(1f, Alpha(_panels[Week.WeekTwo]));
        Assert.Equal(0f, Alpha(_panels[Week.WeekOne]));
        Assert.Equal(1f, Fmod.GlobalParameters["weeks"]);

        // pickFlat leads to the campfire, where getPickedFlat returns Flat1.
        Assert.True(CommandStage.Run(SceneRunner, "Pick"));
        Assert.True(Engine.RunUntil(() => Active == "Campfire", 300));
        Engine.RunSeconds(1f);
        Assert.True(CommandStage.Run(SceneRunner, "Start"));
        Assert.Equal("Flat1", Variable<string>("$picked"));

        Director.instance.ResetChapter();
        // One frame lets the chapter reset destroy the manager before the null check.
        Engine.RunFrames(1);
        Assert.True(_manager == null);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void RunningOutOfTimeInAFlatLeadsToTheFinalWeekWhoseConfirmPicksTheFlatAndLoadsTheCampfire()
    {
        Director.instance.LoadIntroScene();
        MapShown("WeekOne");
        Confirm(ID.Flat1);
        Assert.True(Engine.RunUntil(() => Active == "Flat_Flat1", 300));
        Engine.RunSeconds(1f);
        Assert.True(CommandStage.Run(SceneRunner, "Visit"));

        // Stay drains Time from 10: at 5 TimeAlmostOut sets $warned, and at 0 the manager runs out
        // of time and TimeOut reloads the map, which opens on the final week.
        SceneRunner.StartDialogue("Stay");
        Assert.True(Engine.RunUntil(() => Variable<bool>("$warned"), 30));
        MapShown("WeekFinal");
        Assert.Equal(1f, Variable<float>("$count"));
        Assert.True(Variable<bool>("$late"));
        // 4 is the last entry of _weeksParameterValues.
        Assert.Equal(4f, Fmod.GlobalParameters["weeks"]);
        Assert.Equal(1f, Alpha(_panels[Week.WeekFinal]));
        Assert.Equal(_panels[Week.WeekFinal].transform, _buttons[ID.Flat1].transform.parent);

        // In the final week, confirming picks the flat and goes straight to the campfire without
        // loading a flat scene.
        Confirm(ID.Flat1);
        Assert.True(Engine.RunUntil(() => Active == "Campfire", 300));
        Engine.RunSeconds(1f);
        Assert.True(CommandStage.Run(SceneRunner, "Start"));
        Assert.Equal("Flat1", Variable<string>("$picked"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AnApartmentButtonExpandsOnHoverOrClickCollapsesOnAClickElsewhereAndShowsItsApartment()
    {
        // Both locales hold the key, so switching the locale can be seen to change the
        // description.
        Localization.AddString("en", "Flats", "attic", "A sunny attic.");
        Localization.AddString("cs", "Flats", "attic", "Slunné podkroví.");
        Localization.SelectLocale("en");
        var apartment = ScriptableObject.CreateInstance<ApartmentScriptableObject>();
        apartment.localizedText = new UnityEngine.Localization.LocalizedString("Flats", "attic");
        apartment.image = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        ExpandableApartmentButton button = null;
        Engine.Build(() =>
        {
            // An EventSystem is needed for the simulated pointer enter, exit and click.
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            button = ApartmentButton("Attic", UI.ScreenCanvas().transform, apartment);
        });
        var (shrunk, expanded) = (Child(button, "Shrunk"), Child(button, "Expanded"));
        // One frame lets the button set itself up: it starts collapsed and fills in the photo and
        // text.
        Engine.RunFrames(1);
        Assert.True(shrunk.activeSelf);
        Assert.False(expanded.activeSelf);
        Assert.Same(apartment.image, expanded.transform.Find("Photo").GetComponent<Image>().sprite);
        Assert.Equal("A sunny attic.", expanded.transform.Find("Description").GetComponent<TMP_Text>().text);
        // The description follows the locale change without the button being rebuilt.
        Localization.SelectLocale("cs");
        Assert.Equal("Slunné podkroví.", expanded.transform.Find("Description").GetComponent<TMP_Text>().text);

        // Hovering expands the button and leaving collapses it.
        UI.Enter(shrunk);
        Assert.True(expanded.activeSelf);
        UI.Exit();
        Assert.False(expanded.activeSelf);

        // A click keeps the button expanded across frames, unlike a hover.
        UI.Click(shrunk);
        Assert.True(expanded.activeSelf);
        Engine.RunFrames(2);
        Assert.True(expanded.activeSelf);
        // A click at a point away from the button, sent both as a UI event and as raw input,
        // collapses it after two frames.
        UI.Click(new Vector2(10, 10));
        StandIn.Input.Click(new Vector2(10, 10));
        Engine.RunFrames(2);
        Assert.False(expanded.activeSelf);
        Assert.True(shrunk.activeSelf);
    }
}
