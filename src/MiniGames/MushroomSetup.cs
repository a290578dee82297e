/*
 * Sets up an inventory as the mushroom basket, passing it the mini-game, the dialogue for finished
 * picking and the required mushroom count, four unless changed in the Inspector; resetting the
 * inventory does nothing.
 */
using UnityEngine;

public class MushroomSetup : InventorySetup
{
    [SerializeField] private InventoryMiniGame _miniGame;

    [SerializeField] private DialogueInteraction _onFinishedMushroomPicking;

    [SerializeField] private int _requiredNoMushrooms = 4;

    internal override void ResetInventory(Inventory inventory) { }

    internal override void SetUp(Inventory inventory)
    {
        inventory.SetUpInventory(
            Inventory.InventoryID.MushroomBasket, 
            null, 
            ItemID.ID.None, 
            null, 
            _onFinishedMushroomPicking, 
            _miniGame, 
            false, 
            null, 
            _requiredNoMushrooms);
    }
}
