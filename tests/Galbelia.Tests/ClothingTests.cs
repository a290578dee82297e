/*
 * Builds the clothing chapter as four registered scenes and drives it through Yarn nodes, UI
 * clicks and frame advances. Bedroom's builder makes the chapter root (manager, Vanessa, closet,
 * closet canvas) and the resources, and every scene's builder adds its own runner, camera, spawn
 * points and Leave button. Objects made through Add are kept in _o by name, so Drag, DoubleClick
 * and Worn find garments, slots and model pieces from "style kind" strings. The constructor
 * returns only after Vanessa has walked in, and Dispose fails the fact when the Engine logged any
 * exception.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;
using static ClothingChapterManager;
using Style = ClothingID.ClothingStyle;
using Kind = ClothingID.ClothingType;

// The clothing chapter: the closet minigame opened by Yarn, the hater scenes and their endings.
public class ClothingTests : System.IDisposable
{
    /// <summary>
    /// xunit disposes the instance after each fact, so an exception logged anywhere during the fact
    /// fails it even when every assertion held.
    /// </summary>
    public void Dispose() => Assert.Empty(Engine.Exceptions);

    /// <summary>
    /// Bedroom and Dress open the closet with changeClothes, naming Grandma or MC, the node the
    /// facts see on a refused exit and the node that runs after a successful one. Ask reads the
    /// outfit through the checkRequirements and isClothingEquipped functions.
    /// </summary>
    const string Yarn = @"
title: Bedroom
---
<<changeClothes false Grandma GrandmaError AfterCloset>>
===
title: GrandmaError
---
Grandma: You can't go out like this!
===
title: GrandmaWarning
---
Grandma: That top again?
===
title: TraditionalTop
---
Vanessa: Grandma's blouse.
===
title: AfterCloset
---
Vanessa: Ready.
===
title: Dress
---
<<changeClothes false MC GrandmaError AfterCloset>>
===
title: Leave
---
<<leaveScene>>
===
title: Ask
---
<<if checkRequirements(""Grandma"")>>
Vanessa: Grandma would let me go.
<<else>>
Vanessa: Grandma would stop me.
<<endif>>
<<if isClothingEquipped(""Traditional"", ""Top"")>>
Vanessa: I'm wearing the blouse.
<<endif>>
===
";

    /// <summary>
    /// Each pair becomes a child of Vanessa's model named "style kind", and Worn reads that child's
    /// activeSelf. The pajama Head, Bottom and Shoes exist only here, with no wardrobe button.
    /// </summary>
    static readonly (Kind kind, Style style)[] Clothes =
    {
        (Kind.Head, Style.Pajamas), (Kind.Top, Style.Pajamas), (Kind.Top, Style.Traditional), (Kind.Top, Style.EGirl),
        (Kind.Bottom, Style.Pajamas), (Kind.Bottom, Style.SmartCasual), (Kind.Shoes, Style.Pajamas), (Kind.Shoes, Style.EGirl), (Kind.Head, Style.EGirl),
    };

    /// <summary>
    /// One project is shared by every scene's runner and every DialogueReference, so a node name
    /// resolves the same in all of them.
    /// </summary>
    readonly YarnProject _project = StandIn.Yarn.Project(Yarn);
    /// <summary>
    /// Filled by Add under the GameObject's name; a later object with the same name replaces the
    /// entry, so "Spawn", "WalkTo" and "Leave" point at the most recently built scene's copies.
    /// </summary>
    readonly Dictionary<string, GameObject> _o = new();
    /// <summary>
    /// Each entry is "scene: noticed" or "scene: passed", written by the hater trigger's two
    /// immediate events.
    /// </summary>
    readonly List<string> _events = new();
    ClothingChapterManager _manager;
    AgentController _vanessa;
    Animator _animator;

    /// <summary>Vanessa's bedroom, where the clothing chapter's manager is kept across scenes with Vanessa (her model
    /// wears a garment object per type and style), the closet (standing spot, camera, sounds, music), the closet
    /// minigame's canvas (equip slots per type, the wardrobe's garments in their buttons, the hater's portrait and bar,
    /// an exit button) and the Director; then the hater scenes for the old man and the worker, and the ending.</summary>
    public ClothingTests()
    {
        Engine.Reset();
        // Only Bedroom builds the chapter root and the resources; the other scenes build just
        // their room, and the leaving fact still finds the same _vanessa at each new scene's spawn
        // point.
        Engine.AddScene("Bedroom", () => { Chapter(); Room("Bedroom", false); Resources(); });
        Engine.AddScene("OldManStreet", () => Room("OldManStreet", true));
        Engine.AddScene("Office", () => Room("Office", true));
        Engine.AddScene("BadEnding", () => Room("BadEnding", false));
        SceneManager.LoadScene("Bedroom");
        Engine.RunFrames(1);
        // Waits up to 600 frames for the walk from Spawn (x 0) to WalkTo (x 3), then half a second
        // more, so no fact begins during the entrance.
        Assert.True(Engine.RunUntil(() => Near(_vanessa, "WalkTo"), 600));
        Engine.RunSeconds(0.5f);
    }

    /// <summary>
    /// Registers under go.name and hands back go, so creating and registering stay one expression.
    /// </summary>
    GameObject Add(GameObject go) => _o[go.name] = go;

    /// <summary>
    /// SetParent runs with worldPositionStays false and the world position is set afterwards, so
    /// position is in world space whatever the parent is; it defaults to the origin.
    /// </summary>
    GameObject Child(string name, Transform parent, Vector3 position = default)
    {
        var go = Add(new GameObject(name));
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go;
    }

    GameObject Panel(string name, Transform parent, float x, float y, float width, float height) =>
        Add(ItemsStage.UIPanel(name, parent, new Vector2(x, y), new Vector2(width, height)));

    /// <summary>
    /// The closet uses one of these for its refusal node and the manager one for its follow-up
    /// node.
    /// </summary>
    DialogueInteraction Dialogue(string name, string node, Transform parent)
    {
        var interaction = Child(name, parent).AddComponent<DialogueInteraction>();
        Engine.Set(interaction, "_dialogue", new DialogueReference(_project, node));
        Engine.Set(interaction, "_waitForCamera", false);
        return interaction;
    }

    static ClothingID Id(GameObject go, Kind kind, Style style, int stat = 0)
    {
        // Reuses an existing ClothingID, so configuring a slot or garment twice changes the one
        // component instead of adding another. _offStat is always 0, and mainStat is left at 0 for
        // model pieces and slots, so only wardrobe garments carry a stat.
        var id = go.GetComponent<ClothingID>() ?? go.AddComponent<ClothingID>();
        Engine.Set(id, "_clothingType", kind);
        Engine.Set(id, "_mainClothingStyle", style);
        Engine.Set(id, "_mainStat", stat);
        Engine.Set(id, "_offStat", 0);
        return id;
    }

    void Chapter()
    {
        // Both black screens start at alpha 0; the first fact sees the Director's screen reach 1
        // while the closet opens and return to 0 a second later.
        var director = new GameObject("Director").AddComponent<Director>();
        Engine.Set(director, "_blackScreen", Stage.BlackScreen("BlackScreen", director.transform, 0f));
        Engine.Set(director, "dialogueBlackScreen", Stage.BlackScreen("DialogueBlackScreen", director.transform, 0f));

        var root = Add(new GameObject("Clothing Chapter")).transform;
        _manager = root.gameObject.AddComponent<ClothingChapterManager>();
        Child("EventSystem", root).AddComponent<UnityEngine.EventSystems.EventSystem>();
        ItemsStage.Audio(root, new[] { Enums.SFXType.ChangingLong, Enums.SFXType.ChangingShort, Enums.SFXType.StepsPlatforms }, Enums.OSTType.Closet);

        _vanessa = Child("Vanessa", root).AddComponent<AgentController>();
        var model = Child("Model", _vanessa.transform);
        _animator = model.AddComponent<Animator>();
        // Layer 1, the Closet Layer, is what the first fact reads at weight 1 in the closet. Both
        // change triggers lead to a one-second "change" state that the fact looks for on layer 2,
        // the Change Layer.
        _animator.runtimeAnimatorController = Animators.Controller("Vanessa", "Idle", "Base Layer", "Closet Layer", "Change Layer")
            .OnTrigger("change1", "change", 1f, 2).OnTrigger("change2", "change", 1f, 2);
        foreach (var (kind, style) in Clothes) Id(Child($"{style} {kind}", model.transform), kind, style);
        // Only EGirl gets a step variant, so the first fact expects one StepsPlatforms play from a
        // PlaySound animation event after the EGirl shoes are equipped.
        var steps = model.AddComponent<VariableSteps>();
        steps.stepVariantsTemplate = new List<VariableSteps.StepVariant>
            { new() { stepType = Style.EGirl, soundSource = ItemsStage.Sound(model.transform, Enums.SFXType.StepsPlatforms) } };

        // The closet sits at x 20 and its spot at (22, 0, 1), far from Bedroom's spawn at x 0, so
        // both the move to the spot and the return to the recorded position can be seen.
        var closetObject = Child("Closet", root, new Vector3(20, 0, 0));
        var closet = closetObject.AddComponent<Closet>();
        Child("Closet Spot", closetObject.transform, new Vector3(22, 0, 1));
        // Starts inactive; the first fact expects it active only while the closet is open.
        Child("Closet Camera", closetObject.transform).AddComponent<CinemachineCamera>().gameObject.SetActive(false);
        var reactions = closetObject.AddComponent<ClothingChangeDialogueReaction>();
        // Plays TraditionalTop when a Traditional Top goes on with Grandma as the hater. With
        // playedOnce set, the second fact puts the blouse on twice and logs its line once.
        Engine.Set(reactions, "_dialogueReactions", new List<ClothingChangeDialogueReaction.DialogueReaction>
        {
            new() { dialogue = new DialogueReference(_project, "TraditionalTop"), haters = new() { HaterID.Grandma },
                types = new() { Kind.Top }, styles = new() { Style.Traditional }, playedOnce = true },
        });
        Engine.Set(closet, "_model", _vanessa);
        Engine.Set(closet, "_closetStandingSpot", _o["Closet Spot"].transform);
        Engine.Set(closet, "_closetCamera", _o["Closet Camera"].GetComponent<CinemachineCamera>());
        Engine.Set(closet, "_variableSteps", steps);
        Engine.Set(closet, "_passColor", Color.green);
        Engine.Set(closet, "_noPassColor", Color.red);
        Engine.Set(closet, "_dialogueRef", Dialogue("Closet Lines", "GrandmaError", closetObject.transform));
        // Grandma's warning node: the second fact equips the EGirl top twice and still logs "That
        // top again?" only once.
        Engine.Set(closet, "_haterAndWarningRefs", new List<Closet.HaterAndWarningRef>
            { new() { id = HaterID.Grandma, dialogueRef = new DialogueReference(_project, "GrandmaWarning") } });
        Engine.Set(closet, "_changingLong", ItemsStage.Sound(closetObject.transform, Enums.SFXType.ChangingLong));
        Engine.Set(closet, "_changingShort", ItemsStage.Sound(closetObject.transform, Enums.SFXType.ChangingShort));
        Engine.Set(closet, "_closetMusic", ItemsStage.Music(closetObject.transform, Enums.OSTType.Closet));

        var canvas = UI.ScreenCanvas("Closet Canvas");
        canvas.transform.SetParent(root);
        var ui = Add(Engine.UIObject("Closet UI", canvas.transform));
        ui.tag = "ClothingMiniGameCanvas";
        ((RectTransform)ui.transform).sizeDelta = new Vector2(1920, 1080);
        ui.transform.position = new Vector3(960, 540);
        var canvasSwitch = ui.AddComponent<CanvasSwitch>();
        var equip = Panel("Equip", ui.transform, 1000, 550, 500, 900);
        Engine.Set(equip.AddComponent<RaycastChecker>(), "_useTag", false);
        equip.AddComponent<ClothingSizeReference>();
        // Each slot starts as Pajamas and owns a CanvasGroup wrong-selection icon. At y 950, 750,
        // 450 and 200 they fall inside the Equip panel, which spans y 100 to 1000 around its
        // centre of 550.
        foreach (var (kind, y) in new[] { (Kind.Head, 950), (Kind.Top, 750), (Kind.Bottom, 450), (Kind.Shoes, 200) })
        {
            var slot = Panel($"{kind} Slot", equip.transform, 1000, y, 120, 120);
            Id(slot, kind, Style.Pajamas);
            Engine.Set(slot.AddComponent<ClothingInventorySlot>(), "_wrongSelectionIcon", Add(Engine.UIObject($"{kind} Wrong", slot.transform)).AddComponent<CanvasGroup>());
        }
        var game = equip.AddComponent<ClothingMiniGame>();
        var wardrobe = Panel("Wardrobe", ui.transform, 300, 540, 400, 1000);
        int row = 0;
        // Buttons stack down from y 900 in steps of 150 (900, 750, 600, 450, 300, 150), and each
        // garment is an 80x80 child centred on its 100x100 button. Tops and the Bottom carry 10,
        // the Shoes and Head carry 5.
        foreach (var (kind, style, stat) in new[] { (Kind.Top, Style.Pajamas, 10), (Kind.Top, Style.Traditional, 10), (Kind.Top, Style.EGirl, 10),
                     (Kind.Bottom, Style.SmartCasual, 10), (Kind.Shoes, Style.EGirl, 5), (Kind.Head, Style.EGirl, 5) })
        {
            var button = Panel($"{style} {kind} Button", wardrobe.transform, 300, 900 - 150 * row++, 100, 100).AddComponent<Button>();
            var garment = Panel($"{style} {kind} Garment", button.transform, button.transform.position.x, button.transform.position.y, 80, 80);
            Id(garment, kind, style, stat);
            Engine.Set(garment.AddComponent<ClothingDraggableItem>(), "_floatingParent", ui.transform);
        }
        var exit = Panel("Exit", ui.transform, 1800, 100, 100, 60).AddComponent<Button>();
        // The facts' Exit helper clicks this button, which routes to TryToExitClothingMiniGame.
        Engine.AddPersistentListener(exit.onClick, (UnityAction)game.TryToExitClothingMiniGame);
        var hater = Add(Engine.UIObject("Hater", ui.transform));
        Engine.Set(closet, "_haterSprite", Panel("Hater Portrait", hater.transform, 1600, 900, 200, 200).GetComponent<Image>());
        // The bar's colour is the facts' pass signal: red (_noPassColor) with the starting outfit
        // and green (_passColor) once the Traditional top is on.
        Engine.Set(closet, "_haterBar", Panel("Hater Bar", hater.transform, 1600, 750, 300, 30).GetComponent<Image>());
        Engine.Set(closet, "_closetMiniGame", game);
        Engine.Set(game, "_canvasSwitch", canvasSwitch);
        // The wardrobe panel, whose buttons hold the draggable garments.
        Engine.Set(game, "_inventoryDraggables", new List<Transform> { wardrobe.transform });

        // Pairs each hater scene with its hater; once both have been visited, leaving loads
        // BadEnding in the leaving fact.
        Engine.Set(_manager, "_triggerScenes", new List<TriggerScene>
            { new() { sceneName = "OldManStreet", haterID = HaterID.OldMan }, new() { sceneName = "Office", haterID = HaterID.Worker } });
        Engine.Set(_manager, "_endingScenes", new List<string> { "BadEnding" });
        // Triggers per hater: Grandma reacts to EGirl and StreetWear, OldMan to Traditional,
        // Worker to SmartCasual and EGirl, MC to nothing. That is why Dress, with MC, lets Vanessa
        // leave in any outfit.
        Engine.Set(_manager, "_haters", new List<HaterNPC>
        {
            new() { id = HaterID.Grandma, triggers = new() { Style.EGirl, Style.StreetWear } },
            new() { id = HaterID.OldMan, triggers = new() { Style.Traditional } },
            new() { id = HaterID.Worker, triggers = new() { Style.SmartCasual, Style.EGirl } },
            new() { id = HaterID.MC, triggers = new() },
        });
        Engine.Set(_manager, "_linearChapter", false);
        Engine.Set(_manager, "_vanessa", _vanessa);
        Engine.Set(_manager, "_closet", closet);
        Engine.Set(_manager, "_dialogueRef", Dialogue("After Closet", "AfterCloset", root));
    }

    /// <summary>A scene's own objects: the dialogue runner with the clothing events, the game state machine, the input
    /// handler, the main camera, Vanessa's spawn and walk-to points, a LeaveClothingScene button, and in a hater's
    /// scene the hater's trigger and the low-endurance trigger.</summary>
    void Room(string scene, bool hater)
    {
        var dialogue = new GameObject("Dialogue Runner") { tag = "Dialogue" };
        var runner = dialogue.AddComponent<DialogueRunner>();
        runner.SetProject(_project);
        StandIn.Yarn.Presenters(runner, dialogue.AddComponent<LineLog>());
        // ClothingEvents sits beside the runner; the facts depend on the changeClothes and
        // leaveScene commands and the two Yarn functions working in every scene.
        dialogue.AddComponent<ClothingEvents>();
        new GameObject("Game State").AddComponent<GameStateMachine>();
        new GameObject("Input Handler").AddComponent<InputHandler>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<CinemachineBrain>();
        // Scene index times 10 gives Bedroom x 0, OldManStreet 10, Office 20, BadEnding 30, with
        // WalkTo 3 units further on. A name missing from the list gets index -1, so x is -10.
        float x = 10 * new[] { "Bedroom", "OldManStreet", "Office", "BadEnding" }.ToList().IndexOf(scene);
        Add(new GameObject("Spawn") { tag = "VanessaSpawnPoint" }).transform.position = new Vector3(x, 0, 0);
        Add(new GameObject("WalkTo") { tag = "VanessaWalkToPoint" }).transform.position = new Vector3(x + 3, 0, 0);
        var leave = ItemsStage.UIPanel("Leave", UI.ScreenCanvas("Scene Canvas").transform, new Vector2(100, 1000), new Vector2(100, 60));
        // Each scene has its own Leave button on its own canvas; the leaving fact clicks it in
        // OldManStreet to reach the Office.
        Engine.AddPersistentListener(leave.AddComponent<Button>().onClick, (UnityAction)leave.AddComponent<LeaveClothingScene>().LeaveScene);
        Add(leave);
        if (!hater) return;
        // The labels are from the hater's side: a passed condition means the hater noticed
        // Vanessa, and a failed one means she got by.
        var trigger = new GameObject("Hater Trigger") { tag = "HaterTrigger" }.AddComponent<ConditionalInteraction>();
        Engine.AddPersistentListener(Engine.Get<UnityEvent>(trigger, "_onConditionPassedImmediate"), (UnityAction)(() => _events.Add(scene + ": noticed")));
        Engine.AddPersistentListener(Engine.Get<UnityEvent>(trigger, "_onConditionNotPassedImmediate"), (UnityAction)(() => _events.Add(scene + ": passed")));
        // Registered but unwired; only its tag lets it be found.
        Add(new GameObject("Endurance Trigger") { tag = "EnduranceTrigger" }).AddComponent<ConditionalInteraction>();
    }

    void Resources()
    {
        // Endurance starts at 100; the first fact expects 99 after its three changes.
        var tracker = new GameObject("Resources").AddComponent<ResourceTracker>();
        var endurance = Child("Endurance", tracker.transform).AddComponent<Endurance>();
        endurance.resourceType = ResourceType.Endurance;
        endurance.initialValue = 100;
        var time = Child("Chapter Time", tracker.transform).AddComponent<TimeResource>();
        time.resourceType = ResourceType.ChapterTime;
        time.initialValue = 600;
    }

    static bool Near(Component c, string point, float distance = 0.5f) =>
        Vector3.Distance(c.transform.position, GameObject.Find(point).transform.position) <= distance;

    /// <summary>
    /// These look the object up on each read, because a scene load replaces the runner, state
    /// machine and log.
    /// </summary>
    static GameStateMachine.GameState State => Object.FindAnyObjectByType<GameStateMachine>().CheckGameState();
    static LineLog Log => Object.FindAnyObjectByType<LineLog>();
    static DialogueRunner Runner => Object.FindAnyObjectByType<DialogueRunner>();
    bool Worn(Style style, Kind kind) => _o[$"{style} {kind}"].activeSelf;
    float Endurance => Object.FindAnyObjectByType<ResourceTracker>().GetResourceValue(ResourceType.Endurance);

    /// <summary>
    /// The node's name is the assertion message, so a dialogue still running after 1200 frames
    /// reports which node hung.
    /// </summary>
    void RunNode(string node)
    {
        Runner.StartDialogue(node);
        Assert.True(Engine.RunUntil(() => !Runner.IsDialogueRunning, 1200), node);
    }

    /// <summary>
    /// The extra second covers the fade back from black, which the first fact sees finish within
    /// that time.
    /// </summary>
    void OpenCloset(string node = "Bedroom")
    {
        RunNode(node);
        Assert.True(Engine.RunUntil(_manager.IsClosetSceneActive, 300));
        Engine.RunSeconds(1f);
    }

    /// <summary>
    /// Drops the garment on the centre of the slot of its own kind.
    /// </summary>
    void Drag(Style style, Kind kind) => ItemsStage.DragAndDrop(_o[$"{style} {kind} Garment"], UI.CenterOf(_o[$"{kind} Slot"]));

    /// <summary>
    /// Two clicks ten frames apart equip without dragging; the first fact shows this path plays
    /// ChangingShort where a drag plays ChangingLong.
    /// </summary>
    void DoubleClick(Style style, Kind kind)
    {
        UI.Click(_o[$"{style} {kind} Garment"]);
        Engine.RunFrames(10);
        UI.Click(_o[$"{style} {kind} Garment"]);
        Engine.RunFrames(2);
    }

    void Exit()
    {
        UI.Click(_o["Exit"]);
        // Three seconds covers the fade-out and Vanessa's return, which the first fact checks
        // straight after.
        Engine.RunSeconds(3f);
    }

    [Fact]
    public void ChangeClothesOpensTheClosetWhereGarmentsAreWornAndLeavingItRestoresVanessaAndRunsTheNextNode()
    {
        var position = _vanessa.transform.position;
        RunNode("Bedroom");
        Assert.True(Engine.RunUntil(() => _o["Closet Camera"].activeSelf, 180));
        Assert.Equal(1f, Stage.DirectorScreen.CheckAlpha()); // the closet opens behind the black screen
        Assert.True(Engine.RunUntil(_manager.IsClosetSceneActive, 60));
        Engine.RunSeconds(1f);
        Assert.Equal(0f, Stage.DirectorScreen.CheckAlpha());
        Assert.Same(_o["Closet Spot"].transform, _vanessa.transform.parent);
        Assert.Equal(_o["Closet Spot"].transform.position, _vanessa.transform.position);
        Assert.True(_o["Closet Camera"].activeSelf);
        Assert.Equal(1f, _animator.GetLayerWeight(1));
        Assert.Contains(Fmod.Playing, e => e.Path == "event:/OST/Closet");
        Assert.Equal(1f, _o["Closet UI"].GetComponent<CanvasGroup>().alpha);
        Assert.Equal(Color.red, _o["Hater Bar"].GetComponent<Image>().color);

        Drag(Style.Pajamas, Kind.Top);
        Assert.True(Worn(Style.Pajamas, Kind.Top));
        // Each change runs a one-second animation, so the facts wait 1.5 s before the next one.
        Engine.RunSeconds(1.5f);

        Drag(Style.Traditional, Kind.Top);
        Assert.True(Worn(Style.Traditional, Kind.Top));
        Assert.False(Worn(Style.Pajamas, Kind.Top));
        Assert.True(_vanessa.CheckAnimatorStateTag("change", 2));
        // Two plays, one for each of the two drags.
        Assert.Equal(2, ItemsStage.Played(Enums.SFXType.ChangingLong));
        Engine.RunSeconds(1.5f);
        Assert.Equal(Color.green, _o["Hater Bar"].GetComponent<Image>().color);
        // The blouse reaction is the only line logged so far.
        Assert.Equal(new[] { "Vanessa: Grandma's blouse." }, Log.Lines);

        DoubleClick(Style.EGirl, Kind.Shoes);
        Assert.True(Worn(Style.EGirl, Kind.Shoes));
        Assert.Equal(1, ItemsStage.Played(Enums.SFXType.ChangingShort));
        Assert.Equal(99f, Endurance);
        Animators.Event(_animator, "PlaySound");
        Assert.Equal(1, ItemsStage.Played(Enums.SFXType.StepsPlatforms));

        Exit();
        Assert.False(_manager.IsClosetSceneActive());
        Assert.Same(_o["Clothing Chapter"].transform, _vanessa.transform.parent);
        Assert.Equal(position, _vanessa.transform.position);
        Assert.False(_o["Closet Camera"].activeSelf);
        Assert.DoesNotContain(Fmod.Playing, e => e.Path == "event:/OST/Closet");
        // After a successful exit the manager's follow-up runs AfterCloset, after the blouse line.
        Assert.True(Engine.RunUntil(() => Log.Lines.Count > 1, 300));
        Assert.Equal("Vanessa: Ready.", Log.Lines[1]);
    }

    [Fact]
    public void ExitIsRefusedWithTheErrorNodeWhileTheOutfitFailsTheHaterWhoWarnsOnce()
    {
        OpenCloset();
        // Ends in the EGirl top, one of Grandma's triggers, so the bar is red. The blouse line and
        // the warning each appear once despite two passes.
        foreach (var style in new[] { Style.Traditional, Style.EGirl, Style.Traditional, Style.EGirl })
        {
            DoubleClick(style, Kind.Top);
            Engine.RunSeconds(1.5f);
        }
        Assert.Equal(Color.red, _o["Hater Bar"].GetComponent<Image>().color);

        Exit();
        Assert.True(_manager.IsClosetSceneActive());
        Assert.Equal(1f, _o["Closet UI"].GetComponent<CanvasGroup>().alpha);
        // The refused exit keeps the closet open and plays the error node after the two earlier
        // lines.
        Assert.Equal(new[] { "Vanessa: Grandma's blouse.", "Grandma: That top again?", "Grandma: You can't go out like this!" }, Log.Lines);
    }

    [Fact]
    public void LeavingLoadsTheUnvisitedHaterSceneOfTheHighestEquippedStyleThenTheNextAndThenTheEnding()
    {
        OpenCloset();
        // Traditional top, SmartCasual bottom, EGirl shoes: OldMan is triggered by the top, and
        // Worker by both the bottom and the shoes.
        DoubleClick(Style.Traditional, Kind.Top);
        DoubleClick(Style.SmartCasual, Kind.Bottom);
        DoubleClick(Style.EGirl, Kind.Shoes);
        Exit();

        RunNode("Leave");
        Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "OldManStreet", 600));
        Assert.True(Engine.RunUntil(() => Near(_vanessa, "Spawn"), 60));
        // Control stays disabled while she walks from Spawn to WalkTo, and returns to Default once
        // she arrives.
        Assert.Equal(GameStateMachine.GameState.DisabledControl, State);
        Assert.True(Engine.RunUntil(() => Near(_vanessa, "WalkTo"), 600));
        Engine.RunSeconds(0.5f);
        Assert.Same(_vanessa, Object.FindAnyObjectByType<InputHandler>().GetActiveAgent());
        Assert.Equal(GameStateMachine.GameState.Default, State);
        // OldMan's trigger reports "passed" here.
        Assert.Equal(new[] { "OldManStreet: passed" }, _events);
        Assert.True(Runner.VariableStorage.TryGetValue("$ch2_oldman_bark", out bool bark) && bark);

        UI.Click(GameObject.Find("Leave"));
        Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Office", 600));
        Engine.RunSeconds(2f);
        Assert.Equal(new[] { "OldManStreet: passed", "Office: noticed" }, _events);
        // The Worker noticed her, and no bark variable was set for him.
        Assert.False(Runner.VariableStorage.TryGetValue("$ch2_worker_bark", out bool _));

        // Both trigger scenes have been visited, so the ending list supplies the next scene.
        RunNode("Leave");
        Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "BadEnding", 600));
    }

    [Fact]
    public void CheckRequirementsAndIsClothingEquippedAsYarnSeesThem()
    {
        RunNode("Ask");
        // In the starting outfit, Grandma's requirements fail.
        Assert.Equal(new[] { "Vanessa: Grandma would stop me." }, Log.Lines);

        OpenCloset();
        DoubleClick(Style.Traditional, Kind.Top);
        Exit();
        // Cleared because the blouse reaction line was logged while dressing.
        Log.Lines.Clear();
        RunNode("Ask");
        Assert.Equal(new[] { "Vanessa: Grandma would let me go.", "Vanessa: I'm wearing the blouse." }, Log.Lines);
    }

    [Fact]
    public void VanessaDressedForHerselfLeavesTheReopenedClosetWithoutChanging()
    {
        // With MC as the hater there are no triggers, so an outfit Grandma would reject still lets
        // her out.
        OpenCloset("Dress");
        foreach (var (style, kind) in new[] { (Style.EGirl, Kind.Head), (Style.Traditional, Kind.Top), (Style.SmartCasual, Kind.Bottom), (Style.EGirl, Kind.Shoes) })
            DoubleClick(style, kind);
        Exit();
        Assert.False(_manager.IsClosetSceneActive());

        // Reopening and leaving without any change must not play the error node either.
        OpenCloset("Dress");
        Exit();
        Assert.False(_manager.IsClosetSceneActive());
        Assert.DoesNotContain("Grandma: You can't go out like this!", Log.Lines);
    }

    [Fact]
    public void WithTextInsteadOfImagesAndNoPortraitTheRefusedExitPlaysTheErrorNode()
    {
        var closet = _o["Closet"].GetComponent<Closet>();
        var approval = Engine.UIObject("Approval", _o["Closet UI"].transform);
        // Text fields take the place of the portrait and bar images, and _haterSprite is cleared,
        // before the closet opens.
        Engine.Set(closet, "_npcTextField", Engine.UIObject("Hater Name", approval.transform).AddComponent<TMPro.TextMeshProUGUI>());
        Engine.Set(closet, "_npcApprovalTextField", Engine.UIObject("Approval Value", approval.transform).AddComponent<TMPro.TextMeshProUGUI>());
        Engine.Set(closet, "_useImages", false);
        Engine.Set(closet, "_haterSprite", null);
        OpenCloset();
        Exit();
        Assert.True(_manager.IsClosetSceneActive());
        Assert.Equal(new[] { "Grandma: You can't go out like this!" }, Log.Lines);
        // Checked here as well as in Dispose, so a failure points at this fact's null-portrait
        // path.
        Assert.Empty(Engine.Exceptions);
    }
}
