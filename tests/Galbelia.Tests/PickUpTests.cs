/*
 * Tests picking up groceries through an ItemsStage. Aisle builds a basket holding an Inventory and
 * a GroceryListSetup, adds the groceries as pick-up objects, and adds a list view. Each test picks
 * items up by name and checks what is shown, the list rows, the confirmation events and the
 * dialogue lines. Without the basket a dialogue plays and the item is put back. Dispose runs after
 * each test and fails it if any exception was recorded.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;
using G = GroceryID.Grocery;

// Picking up items into an inventory (the grocery basket and its shopping list).
public class PickUpTests : System.IDisposable
{
    public void Dispose() => Assert.Empty(Engine.Exceptions);

    /// <summary>
    /// The first two nodes are the lines the list setup plays; Reset lets a test check that
    /// picked-up groceries come back.
    /// </summary>
    const string Yarn = @"
title: NoBasket
---
Vanessa: I need a basket first.
===
title: ListFilled
---
Vanessa: That's everything on the list.
===
title: Reset
---
<<resetLevel>>
<<waitForReset>>
===
";

    /// <summary>A grocery aisle: the basket, eggs, butter and a donut; the list asks for eggs and butter and the
    /// basket shows in Vanessa's hand once taken.</summary>
    static ItemsStage Aisle() => new(Yarn, s =>
    {
        var go = new GameObject("Grocery Basket");
        var inventory = go.AddComponent<Inventory>();
        var setup = go.AddComponent<GroceryListSetup>();
        Engine.Set(setup, "_list", new List<G> { G.Eggs, G.Butter });
        Engine.Set(setup, "_onTryingToPickUpWithoutBasket", s.Dialogue("No Basket", "NoBasket", go.transform));
        Engine.Set(setup, "_onFilledList", s.Dialogue("List Filled", "ListFilled", go.transform));
        // The in-hand basket is parented to the player and starts hidden; picking up the Basket
        // grocery shows it.
        var inHand = new GameObject("Basket In Hand");
        inHand.transform.SetParent(s.Player.transform, false);
        Engine.Set(setup, "_containerObj", inHand);
        s.Objects["Basket In Hand"] = inHand;
        foreach (var g in new[] { G.Basket, G.Eggs, G.Butter, G.Donut }) s.Grocery(g);
        s.ListView(inventory);
    });

    [Fact]
    public void TheBasketThenAListedGroceryIsPickedUpAndCrossedOutAndALevelResetReturnsIt()
    {
        var s = Aisle();
        // Rows are compared as rendered strings; a TextMeshPro <s> prefix marks a row struck
        // through once its grocery is taken.
        Assert.Equal(new[] { "jandro", "čhil" }, s.Rows());
        Assert.False(s.Shown("Basket In Hand"));

        s.PickUp("Basket");
        Assert.False(s.Shown("Basket Mesh"));
        Assert.True(s.Shown("Basket In Hand"));
        // Carrying the basket also sets the player's Basket Layer animator weight to 1.
        Assert.Equal(1f, s.Animator.GetLayerWeight(s.Animator.GetLayerIndex("Basket Layer")));

        s.PickUp("Eggs");
        Assert.False(s.Shown("Eggs Mesh"));
        Assert.False(s.Get<Interactable>("Eggs").enabled);
        Assert.Equal(new[] { "<s>jandro", "čhil" }, s.Rows());
        // Events records each confirmed pickup in order, and the basket's own pickup counts as
        // one.
        Assert.Equal(new[] { "Basket confirmed", "Eggs confirmed" }, s.Events);

        // After the reset the eggs are visible and interactable again and both rows are no longer
        // struck through.
        s.RunNode("Reset");
        Assert.True(s.Shown("Eggs Mesh"));
        Assert.True(s.Get<Interactable>("Eggs").enabled);
        Assert.Equal(new[] { "jandro", "čhil" }, s.Rows());
    }

    [Fact]
    public void TheListIsCompleteAfterTheLastListedGrocery()
    {
        var s = Aisle();
        s.PickUp("Basket");
        s.PickUp("Eggs");
        // With one of the two listed items taken, one second passes and the list-filled dialogue
        // must not have played.
        Engine.RunSeconds(1f);
        Assert.Empty(s.Log.Lines);

        s.PickUp("Butter");
        Assert.Equal(new[] { "<s>jandro", "<s>čhil" }, s.Rows());
        // Both rows are struck through at once, but the list-filled line may come a few frames
        // later, so the test waits for it.
        Assert.True(Engine.RunUntil(() => s.Log.Lines.Count > 0, 120));
        Assert.Equal(new[] { "Vanessa: That's everything on the list." }, s.Log.Lines);
    }

    [Fact]
    public void WithoutTheBasketTheNoBasketDialoguePlaysAndTheGroceryIsPutBack()
    {
        var s = Aisle();
        s.PickUp("Eggs");
        // The no-basket line plays at once; then the player goes through a put-down animation and
        // back to idle.
        Assert.Equal(new[] { "Vanessa: I need a basket first." }, s.Log.Lines);
        Assert.True(Engine.RunUntil(() => s.Player.CheckAnimatorStateTag("PuttingDown"), 180));
        Assert.True(Engine.RunUntil(() => s.Player.CheckAnimatorStateTag("Idle"), 60));
        Engine.RunFrames(2);
        Assert.True(s.Shown("Eggs Mesh"));
        Assert.True(s.Get<Interactable>("Eggs").enabled);
        Assert.Equal(new[] { "jandro", "čhil" }, s.Rows());
        // No pickup was confirmed, because the eggs went back.
        Assert.Empty(s.Events);
    }
}
