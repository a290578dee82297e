/*
 * Tests the grocery store's basket minigame, the checklist and the store's Yarn commands on an
 * ItemsStage built fresh for each test, since xUnit creates a new instance per test. Yarn nodes
 * open a basket for a grocery in hand, naming the basket object and the grocery. The player drags
 * the hand item onto a slot, which crosses off that grocery's row. A separate checklist is fed by
 * clicking shelf groceries and raises its finished event once every amount is met. Results are
 * read from row texts, where a "<s>" prefix marks a crossed-off row, and from slot sprites and
 * colours, played SFX counts and the game state.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using static GameStateMachine;

// The grocery store: the basket drag-and-drop (GroceryDragNDrop), the checklist, the store's Yarn events.
public class GroceryStoreTests : System.IDisposable
{
    /// <summary>
    /// Runs after each test, so any exception the engine caught during that test fails it.
    /// </summary>
    public void Dispose() => Assert.Empty(Engine.Exceptions);

    /// <summary>
    /// Eggs opens the basket only inside the store and otherwise speaks a line; the Take nodes name
    /// a basket object and a grocery; ListDone is the finished-list dialogue; CloseBasket closes
    /// through a command.
    /// </summary>
    const string Yarn = @"
title: Eggs
---
<<if hasPlayerEnteredStore()>>
<<set $heldItem to 1>>
<<openBasket>>
<<else>>
Vanessa: I should go into the store first.
<<endif>>
===
title: TakeEggs
---
<<OpenGroceryBasket GroceryBasket Eggs>>
===
title: TakeButter
---
<<OpenGroceryBasket GroceryBasket Butter>>
===
title: TakeMilk
---
<<OpenGroceryBasket MilkBasket Milk>>
===
title: ListDone
---
Vanessa: Everything's in the basket.
===
title: CloseBasket
---
<<closeBasket>>
===
";

    readonly ItemsStage _s;
    /// <summary>
    /// Registered as the asset at "Sprites/Groceries/Eggs"; tests compare by reference to show that
    /// the hand and the slot took that asset.
    /// </summary>
    readonly Sprite _eggs;

    /// <summary>
    /// The romaName is the text that the list rows show.
    /// </summary>
    static ChecklistEntry Entry(Groceries id, int amount, string romaName) => new(id) { amount = amount, romaName = romaName };

    /// <summary>
    /// The mesh child is what gets hidden when the grocery is taken, which tests check with Shown.
    /// </summary>
    static ItemOld ShelfGrocery(ItemsStage s, string name, Groceries id)
    {
        var go = s.Add(new GameObject(name));
        s.Add(new GameObject(name + " Mesh")).transform.SetParent(go.transform, false);
        var grocery = go.AddComponent<Grocery>();
        Engine.Set(grocery, "_groceryId", id);
        Engine.Set(grocery, "_gameObjectsToHide", new[] { s[name + " Mesh"] });
        go.AddComponent<Interactable>();
        return grocery;
    }

    /// <summary>The store: the basket minigame opened by Yarn for the grocery in hand (slots for eggs and butter, the
    /// shopping list in hand, a close button), the shelf's groceries, an older checklist of milk and cheese fed from
    /// its own shelf, the store events with the store's variables and the entrance trigger.</summary>
    public GroceryStoreTests()
    {
        _s = new ItemsStage(Yarn, s =>
        {
            // The StoreVariables component is the runner's Yarn storage and is also handed to the
            // store events, so both share the same values.
            var variables = s.Runner.gameObject.AddComponent<StoreVariables>();
            StandIn.Yarn.Storage(s.Runner, variables);

            // The slots come first in the scene (they awake before GroceryDragNDrop, whose Awake colours them).
            var eggsSlot = s.Panel("Eggs Slot", s.Canvas.transform, new Vector2(700, 500), new Vector2(100, 100));
            var butterSlot = s.Panel("Butter Slot", s.Canvas.transform, new Vector2(1000, 500), new Vector2(100, 100));
            var basket = s.Panel("GroceryBasket", s.Canvas.transform, new Vector2(960, 500), new Vector2(1000, 600));
            // SetParent keeps world position by default, so the slots keep their screen centres of
            // 700,500 and 1000,500 inside the basket.
            eggsSlot.transform.SetParent(basket.transform);
            butterSlot.transform.SetParent(basket.transform);
            Engine.Set(eggsSlot.AddComponent<GrocerySlot>(), "_groceryId", Groceries.Eggs);
            Engine.Set(butterSlot.AddComponent<GrocerySlot>(), "_groceryId", Groceries.Butter);
            basket.AddComponent<CanvasGroup>();
            Engine.Set(basket.AddComponent<RaycastChecker>(), "_useTag", false);
            // The hand item starts at 80 by 80; after TakeEggs it measures 100 by 100, the eggs
            // slot's size.
            var hand = s.Panel("Grocery In Hand", basket.transform, new Vector2(1300, 300), new Vector2(80, 80)).AddComponent<DraggableItem>();
            s.Add(Engine.UIObject("Hand List", basket.transform)).transform.position = new Vector3(1300, 700);
            var game = basket.AddComponent<GroceryDragNDrop>();
            Engine.Set(game, "_itemToAssign", hand);
            // One egg and one butter; their two rows appear under Hand List.
            Engine.Set(game, "_checklist", new[] { Entry(Groceries.Eggs, 1, "jandro"), Entry(Groceries.Butter, 1, "čhil") });
            // Runs ListDone when the basket is closed with both slots filled.
            Engine.Set(game, "_onFinishedList", s.Dialogue("List Done", "ListDone", basket.transform));
            Engine.Set(game, "_list", s["Hand List"].transform);
            Engine.Set(game, "_itemUIPrefab", ItemsStage.RowPrefab());
            Engine.Set(game, "_maxStartingNervosity", 30f);
            // The slot under a held item that matches it turns green; the first test checks this
            // while the item is held.
            Engine.Set(game, "_correctlySelectedSlot", Color.green);
            Engine.Set(game, "_nearSlot", Color.yellow);
            Engine.Set(game, "_unselectedSlot", Color.white);
            Engine.Set(game, "_dropSound", ItemsStage.Sound(basket.transform, Enums.SFXType.Drop));
            // After the first close, the tests expect one drop sound and two paper sounds.
            Engine.Set(game, "_paperSound", ItemsStage.Sound(basket.transform, Enums.SFXType.Paper));
            var close = s.Panel("Close", s.Canvas.transform, new Vector2(1800, 1000), new Vector2(80, 80)).AddComponent<Button>();
            // The close button triggers the same close the Yarn node would.
            Engine.AddPersistentListener(close.onClick, (UnityAction)game.CloseGroceryBasket);

            // Only the eggs on the shelf start the Eggs node when clicked; the butter has no
            // dialogue.
            s.DialogueOn(ShelfGrocery(s, "Eggs", Groceries.Eggs).gameObject, "Eggs");
            ShelfGrocery(s, "Butter", Groceries.Butter);

            var checklist = s.Panel("Checklist", s.Canvas.transform, new Vector2(200, 200), new Vector2(300, 300));
            var list = checklist.AddComponent<Checklist>();
            var rows = s.Add(Engine.UIObject("Checklist Rows", checklist.transform));
            // Milk needs two, so two milk objects are placed below.
            Engine.Set(list, "_checklistConstructor", new[] { Entry(Groceries.Milk, 2, "thud"), Entry(Groceries.Cheese, 1, "siros") });
            Engine.Set(list, "_canvasGroup", checklist.AddComponent<CanvasGroup>());
            Engine.Set(list, "_vertLayoutGroup", rows.transform);
            Engine.Set(list, "_itemUIPrefab", ItemsStage.RowPrefab());
            Engine.Set(list, "_dropSound", ItemsStage.Sound(checklist.transform, Enums.SFXType.Drop));
            Engine.AddPersistentListener(Engine.Get<UnityEvent>(list, "_onFinished"), (UnityAction)(() => s.Events.Add("checklist finished")));
            foreach (var (name, id) in new[] { ("Milk 1", Groceries.Milk), ("Milk 2", Groceries.Milk), ("Cheese", Groceries.Cheese) })
            {
                var grocery = ShelfGrocery(s, name, id);
                Engine.Set(grocery, "_inventory", checklist);
                // A single click adds the grocery to its Checklist inventory.
                Engine.AddPersistentListener(Engine.Get<ExtendedUnityEvent>(grocery.GetComponent<Interactable>(), "_onSingleClick"),
                    (UnityAction)(() => grocery.AddItemToInventory(null)));
            }

            var entrance = s.Add(new GameObject("Store Entrance"));
            // The player is not inside the trigger at the start; the last test sends
            // OnTriggerEnter directly, and the door's collider is then switched off.
            entrance.transform.position = new Vector3(0, 0, 10);
            var door = entrance.AddComponent<BoxCollider>();
            door.isTrigger = true;
            Engine.AddPersistentListener(Engine.Get<UnityEvent>(entrance.AddComponent<TriggerInteraction>(), "_triggerEvent"),
                (UnityAction)(() => door.enabled = false));
            var events = new GameObject("Store Events").AddComponent<GroceryStoreEvents>();
            Engine.Set(events, "_variables", variables);
            // The events' basket is a CanvasSwitch on the Checklist panel; the last test reads its
            // alpha going from 0 to 1 and back to 0.
            Engine.Set(events, "_basket", checklist.AddComponent<CanvasSwitch>());
            Engine.Set(events, "_storeEntrance", door);
            var take = s.Panel("Take", checklist.transform, new Vector2(200, 100), new Vector2(80, 40)).AddComponent<Button>();
            // Take picks up the held grocery, which hides the eggs' mesh.
            Engine.AddPersistentListener(take.onClick, (UnityAction)events.PickUpItem);
        });
        // Sprites are registered after the build, so they are in place before any Yarn node loads
        // one.
        _eggs = ItemsStage.Sprite("Sprites/Groceries/Eggs");
        ItemsStage.Sprite("Sprites/Groceries/Butter");
    }

    GameObject Hand => _s["Grocery In Hand"];
    /// <summary>
    /// Looked up on every read, since only the current state is wanted.
    /// </summary>
    GameState State => Object.FindAnyObjectByType<GameStateMachine>().CheckGameState();
    Image Slot(string name) => _s.Get<Image>(name);

    void CloseBasket()
    {
        UI.Click(_s["Close"]);
        // 0.2 seconds lets the close finish before state and sounds are checked.
        Engine.RunSeconds(0.2f);
    }

    [Fact]
    public void TheBasketOpenedForAGroceryTakesItOnItsSlotAndClosingItWithNoSlotsLeftRunsTheFinishedDialogue()
    {
        // The hand holds the eggs sprite at the slot's size, control is locked and no row is
        // crossed off yet.
        _s.RunNode("TakeEggs");
        Assert.True(Hand.activeInHierarchy);
        Assert.Same(_eggs, Hand.GetComponent<Image>().sprite);
        Assert.Equal(new Vector2(100, 100), ((RectTransform)Hand.transform).sizeDelta);
        Assert.Equal(GameState.DisabledControl, State);
        Assert.Equal(new[] { "jandro", "čhil" }, _s.Rows("Hand List"));

        // The colour is compared with alpha forced to 1, so only the hue shows that the slot is
        // the right one.
        ItemsStage.DragAndDrop(Hand, UI.CenterOf(_s["Eggs Slot"]), () => Assert.Equal(Color.green, Slot("Eggs Slot").color with { a = 1f }));
        Assert.Same(_eggs, Slot("Eggs Slot").sprite);
        Assert.Equal(new[] { "<s>jandro", "čhil" }, _s.Rows("Hand List"));
        Assert.False(_s.Shown("Eggs Mesh"));
        Assert.False(Hand.activeInHierarchy);
        Assert.Equal(1, ItemsStage.Played(Enums.SFXType.Drop));

        CloseBasket();
        Assert.Equal(GameState.Default, State);
        Assert.Equal(2, ItemsStage.Played(Enums.SFXType.Paper));
        // The butter slot is still empty, so closing runs no dialogue.
        Assert.Empty(_s.Log.Lines);

        _s.RunNode("TakeButter");
        ItemsStage.DragAndDrop(Hand, UI.CenterOf(_s["Butter Slot"]));
        Assert.Equal(new[] { "<s>jandro", "<s>čhil" }, _s.Rows("Hand List"));
        CloseBasket();
        // With both slots filled, closing starts ListDone; the line can take a few frames to
        // appear.
        Assert.True(Engine.RunUntil(() => _s.Log.Lines.Count > 0, 120));
        Assert.Equal(new[] { "Vanessa: Everything's in the basket." }, _s.Log.Lines);
    }

    [Fact]
    public void AGroceryDroppedOnAnotherGroceriesSlotGoesBackToTheHand()
    {
        _s.RunNode("TakeEggs");
        var start = UI.CenterOf(Hand);

        // Eggs over the butter slot: the slot keeps its sprite, no row is crossed off, the mesh
        // stays, the hand returns to its start and no drop sound plays.
        ItemsStage.DragAndDrop(Hand, UI.CenterOf(_s["Butter Slot"]));
        Assert.NotSame(_eggs, Slot("Butter Slot").sprite);
        Assert.Equal(new[] { "jandro", "čhil" }, _s.Rows("Hand List"));
        Assert.True(_s.Shown("Eggs Mesh"));
        Assert.True(Hand.activeInHierarchy);
        Assert.Equal(start, UI.CenterOf(Hand));
        Assert.Equal(0, ItemsStage.Played(Enums.SFXType.Drop));
    }

    [Fact]
    public void TheChecklistCountsEachGroceryAddedCrossesOutWhatIsMetAndFinishesWhenAllAre()
    {
        // Rows show in constructor order, none crossed off yet.
        Assert.Equal(new[] { "thud", "siros" }, _s.Rows("Checklist Rows"));
        _s.Get<Interactable>("Milk 1").StartInteraction(_s.Player.gameObject);
        Assert.False(_s.Shown("Milk 1 Mesh"));
        // One milk of two: the mesh hides but the row stays unstruck.
        Assert.Equal(new[] { "thud", "siros" }, _s.Rows("Checklist Rows"));

        _s.Get<Interactable>("Cheese").StartInteraction(_s.Player.gameObject);
        Assert.Equal(new[] { "thud", "<s>siros" }, _s.Rows("Checklist Rows"));
        Assert.Empty(_s.Events);

        _s.Get<Interactable>("Milk 2").StartInteraction(_s.Player.gameObject);
        Assert.Equal(new[] { "<s>thud", "<s>siros" }, _s.Rows("Checklist Rows"));
        // The second milk meets the last amount, so the finished event fires exactly once.
        Assert.Equal(new[] { "checklist finished" }, _s.Events);
        // One drop sound for each grocery added.
        Assert.Equal(3, ItemsStage.Played(Enums.SFXType.Drop));
    }

    [Fact]
    public void AChecklistStartsClosedAndOneWithoutRowsStillCountsItsGroceries()
    {
        // This checklist has no rows container, prefab or sound.
        Engine.Build(() =>
        {
            var panel = _s.Panel("Notes", _s.Canvas.transform, new Vector2(600, 200), new Vector2(300, 300));
            var notes = panel.AddComponent<Checklist>();
            Engine.Set(notes, "_checklistConstructor", new[] { Entry(Groceries.Milk, 1, "thud") });
            Engine.Set(notes, "_canvasGroup", panel.AddComponent<CanvasGroup>());
            Engine.AddPersistentListener(Engine.Get<UnityEvent>(notes, "_onFinished"), (UnityAction)(() => _s.Events.Add("notes finished")));
        });
        Engine.RunFrames(1);
        var group = _s.Get<CanvasGroup>("Notes");
        // A checklist starts hidden, not interactable and not blocking raycasts.
        Assert.Equal((0f, false, false), (group.alpha, group.interactable, group.blocksRaycasts));

        // The grocery is passed as its int id, and the checklist is found by its object name.
        Object.FindAnyObjectByType<GroceryStoreEvents>().AddItemToChecklist((int)Groceries.Milk, "Notes");
        Assert.Equal(new[] { "notes finished" }, _s.Events);
    }

    [Fact]
    public void ABasketWhoseSizeReferencesListItsSlotsGroceryStillSetsUpItsListAndHand()
    {
        ItemsStage.Sprite("Sprites/Groceries/Milk");
        Engine.Build(() =>
        {
            var slot = _s.Panel("Milk Slot", _s.Canvas.transform, new Vector2(700, 500), new Vector2(90, 90));
            var basket = _s.Panel("MilkBasket", _s.Canvas.transform, new Vector2(960, 500), new Vector2(1000, 600));
            slot.transform.SetParent(basket.transform);
            basket.AddComponent<CanvasGroup>();
            Engine.Set(slot.AddComponent<GrocerySlot>(), "_groceryId", Groceries.Milk);
            var game = basket.AddComponent<GroceryDragNDrop>();
            Engine.Set(game, "_itemToAssign", _s.Panel("Milk Hand", basket.transform, new Vector2(1300, 300), new Vector2(80, 80)).AddComponent<DraggableItem>());
            // The size table lists milk at 40 by 40, yet the hand below ends at the slot's 90 by
            // 90.
            Engine.Set(game, "_spriteSizesRef", new[] { new GroceryDragNDrop.GrocerySpriteSize { id = Groceries.Milk, size = new Vector2(40, 40) } });
            Engine.Set(game, "_checklist", new[] { Entry(Groceries.Milk, 1, "thud") });
            Engine.Set(game, "_list", _s.Add(Engine.UIObject("Milk List", basket.transform)).transform);
            Engine.Set(game, "_itemUIPrefab", ItemsStage.RowPrefab());
        });
        // The list rows exist right after the build, before any Yarn node has run.
        Assert.Equal(new[] { "thud" }, _s.Rows("Milk List"));
        _s.RunNode("TakeMilk");
        Assert.True(_s.Shown("Milk Hand"));
        Assert.Equal(new Vector2(90, 90), ((RectTransform)_s["Milk Hand"].transform).sizeDelta);
    }

    [Fact]
    public void InsideTheStoreAShelfGroceryBecomesTheHeldItemAndTheBasketOpensToTakeIt()
    {
        var basket = _s.Get<CanvasGroup>("Checklist");
        _s.Get<Interactable>("Eggs").StartInteraction(_s.Player.gameObject);
        Assert.True(Engine.RunUntil(() => !_s.Runner.IsDialogueRunning));
        // Outside the store, Eggs only speaks its line and the basket stays hidden.
        Assert.Equal(new[] { "Vanessa: I should go into the store first." }, _s.Log.Lines);
        Assert.Equal(0f, basket.alpha);

        Engine.Send(_s["Store Entrance"], "OnTriggerEnter", _s.Player.GetComponent<Collider>());
        // After the entrance trigger, hasPlayerEnteredStore holds and Eggs takes the open-basket
        // branch.
        Engine.RunSeconds(1f);
        _s.Get<Interactable>("Eggs").StartInteraction(_s.Player.gameObject);
        Assert.True(Engine.RunUntil(() => !_s.Runner.IsDialogueRunning));
        Engine.RunSeconds(0.5f);
        // The basket fades in and control stays locked until it is closed.
        Assert.Equal(1f, basket.alpha);
        Assert.Equal(GameState.DisabledControl, State);

        UI.Click(_s["Take"]);
        Assert.False(_s.Shown("Eggs Mesh"));
        _s.RunNode("CloseBasket");
        Engine.RunSeconds(0.5f);
        Assert.Equal(0f, basket.alpha);
        // Closing through Yarn hides the basket and returns control.
        Assert.Equal(GameState.Default, State);
    }
}
