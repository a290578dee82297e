/*
 * Tests the mushroom basket minigame, which opens when a mushroom is picked up. The constructor
 * builds a canvas with the basket panel, two slots, the hand holding the draggable mushroom and a
 * close button, and wires InventoryMiniGame, MushroomSetup and the BasketFull dialogue together
 * through private fields. Each test picks up the Boletus, drags it from the hand onto a slot, and
 * checks slot tints, sprites, the assigned IDs and the drop sound. Closing the basket then either
 * confirms the mushroom and plays the dialogue, or puts the mushroom back in the forest.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using M = MushroomID.Mushroom;

// The mushroom basket's drag-and-drop minigame (InventoryMiniGame), opened by picking a mushroom up.
public class MushroomBasketTests : System.IDisposable
{
    /// <summary>
    /// Runs after every test, so any exception the engine logged fails that test.
    /// </summary>
    public void Dispose() => Assert.Empty(Engine.Exceptions);

    /// <summary>
    /// These are the colours the minigame tints a slot with while the mushroom hovers near it, sits
    /// correctly or wrongly on it, or is away from it.
    /// </summary>
    static readonly Color Near = Color.yellow, Correct = Color.green, Wrong = Color.red, Unselected = Color.white;

    readonly ItemsStage _s;
    /// <summary>
    /// Records every ID the minigame reports through onCorrectlyAssigned.
    /// </summary>
    readonly List<ItemID.ID> _assigned = new();
    Sprite _boletus;
    /// <summary>
    /// Both slot images start with this one material; the last test checks that it is left
    /// untouched.
    /// </summary>
    readonly Material _ripple = new(Shader.Find("UI/Ripple"));

    /// <summary>A forest with a boletus and the mushroom basket: the minigame's canvas holds the basket panel (a
    /// Russula slot and an open slot, both distorted through the one ripple material), Vanessa's hand with the draggable mushroom, and a close button.</summary>
    public MushroomBasketTests()
    {
        _s = new ItemsStage(@"
title: BasketFull
---
Vanessa: The basket is full.
===
", s =>
        {
            var canvas = Engine.UIObject("Mushroom MiniGame", s.Canvas.transform);
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
            // The canvas is 1920×1080 with its centre at half of that, so the panels' positions
            // are laid out across the whole canvas.
            canvas.transform.position = new Vector3(960, 540);
            var canvasSwitch = canvas.AddComponent<CanvasSwitch>();

            var basket = s.Panel("Basket", canvas.transform, new Vector2(960, 400), new Vector2(800, 400));
            Engine.Set(basket.AddComponent<RaycastChecker>(), "_useTag", false);
            var sizes = basket.AddComponent<MushroomSpriteSizeReference>();
            // Boletus is listed at 80×60, the size the hand is expected to take once the mushroom
            // is picked up.
            Engine.Set(sizes, "_spriteSizesRef", new[] { new MushroomSpriteSizeReference.MushroomSpriteSize { id = M.Boletus, size = new Vector2(80, 60) } });
            var game = basket.AddComponent<InventoryMiniGame>();
            var russula = s.Panel("Russula Slot", basket.transform, new Vector2(760, 400), new Vector2(100, 100));
            // Only the Russula slot has an ID, so dropping a Boletus there is wrong, while the
            // slot without an ID accepts it.
            Engine.Set(russula.AddComponent<MushroomID>(), "_id", M.Russula);
            var open = s.Panel("Open Slot", basket.transform, new Vector2(1160, 400), new Vector2(100, 100));
            foreach (var slot in new[] { russula, open })
            {
                slot.GetComponent<Image>().material = _ripple;
                Engine.Set(slot.AddComponent<InventorySlot>(), "_shaderDistortion", true);
            }

            var hand = s.Panel("Hand", canvas.transform, new Vector2(960, 900), new Vector2(300, 200));
            var item = s.Panel("Mushroom In Hand", hand.transform, new Vector2(960, 900), new Vector2(50, 50)).AddComponent<DraggableItem>();
            var close = s.Panel("Close", canvas.transform, new Vector2(1800, 1000), new Vector2(80, 80)).AddComponent<Button>();
            // Closing the basket switches the minigame's canvas off.
            Engine.AddPersistentListener(close.onClick, (UnityAction)canvasSwitch.SwitchOff);

            Engine.Set(game, "_canvasSwitch", canvasSwitch);
            Engine.Set(game, "_listCanvas", hand.AddComponent<CanvasGroup>());
            Engine.Set(game, "_itemsToAssign", new List<DraggableItem> { item });
            Engine.Set(game, "_resourcePath", "Sprites/Mushrooms/");
            Engine.Set(game, "_maxStartingNervosity", 30f);
            Engine.Set(game, "_dropSound", ItemsStage.Sound(basket.transform, Enums.SFXType.Drop));
            Engine.Set(game, "_nearSlot", Near);
            Engine.Set(game, "_correctlySelectedSlot", Correct);
            Engine.Set(game, "_wronglySelectedSlot", Wrong);
            Engine.Set(game, "_unselectedSlot", Unselected);
            game.onCorrectlyAssigned += _assigned.Add;
            // The sprite is loaded from _resourcePath plus the mushroom's name, so the tests can
            // check that the same sprite object ends up in the hand and in the slot.
            _boletus = ItemsStage.Sprite("Sprites/Mushrooms/Boletus");

            var inventory = new GameObject("Mushroom Basket");
            inventory.AddComponent<Inventory>();
            var setup = inventory.AddComponent<MushroomSetup>();
            Engine.Set(setup, "_miniGame", game);
            Engine.Set(setup, "_onFinishedMushroomPicking", s.Dialogue("Basket Full", "BasketFull", inventory.transform));
            // One assigned mushroom fills the basket, which queues the "Basket Full" dialogue.
            Engine.Set(setup, "_requiredNoMushrooms", 1);
            s.Mushroom(M.Boletus, "Boletus");
        });
    }

    Image Slot(string name) => _s.Get<Image>(name);
    // The slot's colour without its alpha, which fades as the nervosity depletes.
    Color Tint(string slot) => Slot(slot).color with { a = 1f };
    GameObject Hand => _s["Mushroom In Hand"];

    void CloseBasket()
    {
        // Clicks the close button, then gives the canvas 0.2 s to switch off.
        UI.Click(_s["Close"]);
        Engine.RunSeconds(0.2f);
    }

    [Fact]
    public void PickingAMushroomOpensTheBasketAndDroppingItOnAnOpenSlotAssignsItAndFillsTheBasket()
    {
        _s.PickUp("Boletus");
        Assert.False(_s.Shown("Boletus Mesh"));
        Assert.True(Hand.activeInHierarchy);
        Assert.Same(_boletus, Hand.GetComponent<Image>().sprite);
        Assert.Equal(new Vector2(80, 60), ((RectTransform)Hand.transform).sizeDelta);

        // The callback checks the Correct tint on the open slot while DragAndDrop is under way.
        ItemsStage.DragAndDrop(Hand, UI.CenterOf(_s["Open Slot"]), () => Assert.Equal(Correct, Tint("Open Slot")));
        Assert.Same(_boletus, Slot("Open Slot").sprite);
        Assert.Equal(new[] { ItemID.ID.Boletus }, _assigned);
        Assert.Equal(1, ItemsStage.Played(Enums.SFXType.Drop));
        Assert.False(Hand.activeInHierarchy);
        // Nothing is confirmed until the basket is closed; closing confirms the Boletus and then
        // plays the basket-full line.
        Assert.Empty(_s.Events);

        CloseBasket();
        Assert.Equal(new[] { "Boletus confirmed" }, _s.Events);
        Assert.True(Engine.RunUntil(() => _s.Log.Lines.Count > 0, 120));
        Assert.Equal(new[] { "Vanessa: The basket is full." }, _s.Log.Lines);
    }

    [Fact]
    public void AMushroomDroppedOnAnotherMushroomsSlotGoesBackToTheHandAndOnClosingBackToTheForest()
    {
        _s.PickUp("Boletus");
        var start = UI.CenterOf(Hand);

        ItemsStage.DragAndDrop(Hand, UI.CenterOf(_s["Russula Slot"]), () => Assert.Equal(Wrong, Tint("Russula Slot")));
        // A wrong drop sends the mushroom back to where it started, with no assignment and no drop
        // sound.
        Assert.Equal(start, UI.CenterOf(Hand));
        Assert.True(Hand.activeInHierarchy);
        Assert.NotSame(_boletus, Slot("Russula Slot").sprite);
        Assert.Empty(_assigned);
        Assert.Equal(0, ItemsStage.Played(Enums.SFXType.Drop));

        CloseBasket();
        // Closing with the mushroom still in hand plays the player's PuttingDown animation, then
        // Idle, and the mesh reappears in the forest without any confirmation.
        Assert.True(Engine.RunUntil(() => _s.Player.CheckAnimatorStateTag("PuttingDown"), 60));
        Assert.True(Engine.RunUntil(() => _s.Player.CheckAnimatorStateTag("Idle"), 60));
        Engine.RunFrames(2);
        Assert.True(_s.Shown("Boletus Mesh"));
        Assert.Empty(_s.Events);
    }

    [Fact]
    public void EachSlotRipplesItsOwnCopyOfTheSharedMaterial()
    {
        _s.PickUp("Boletus");
        ItemsStage.DragAndDrop(Hand, UI.CenterOf(_s["Open Slot"]));
        // Five seconds after the drop, the filled slot's ripple is 0 while the other slot's is
        // above 1. Because the shared material also reads 0, each slot must be changing its own
        // copy of it.
        Engine.RunSeconds(5f);
        float Ripple(string slot) => Slot(slot).material.GetFloat("_RippleStrength");
        Assert.Equal(0f, Ripple("Open Slot"));
        Assert.True(Ripple("Russula Slot") > 1f);
        Assert.Equal(0f, _ripple.GetFloat("_RippleStrength"));
        CloseBasket();
    }
}
