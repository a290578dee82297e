using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Uses list of groceries with Groceries ENUM to setup the inventory as the shopping list
/// </summary>
public class GroceryListSetup : InventorySetup
{
    [Header("Grocery settings")]
    [SerializeField]
    private List<GroceryID.Grocery> _list;

    // On tryibng to get grocery with no basket.
    [SerializeField]
    private DialogueInteraction _onTryingToPickUpWithoutBasket;

    // On filled list
    [SerializeField]
    private Interaction _onFilledList;

    // Mini game
    [SerializeField]
    private InventoryMiniGame _miniGame;
    [SerializeField]
    private GameObject _containerObj;


    /// <summary>
    /// Falls back to a scene search only when no mini game was assigned in the inspector. If
    /// several exist, any one of them may be returned. If none exists, _miniGame stays null.
    /// </summary>
    void Awake() 
    {
        // Get mini game
        if(_miniGame == null)
        {
            _miniGame = FindAnyObjectByType<InventoryMiniGame>();
        }
    }

    /// <summary>
    /// Converts the shopping list to a set up inventory shopping basket using _list
    /// </summary>
    /// <param name="inventory"></param>
    internal override void SetUp(Inventory inventory)
    {
        // Convert each grocery id into id..
        List<ItemID.ID> itemIds = GroceryListToIDs();
        // We add a container (basket)
        inventory.SetUpInventory(
            Inventory.InventoryID.GroceryBasket,
            itemIds,
            ItemID.ID.Basket,
            _onTryingToPickUpWithoutBasket,
            _onFilledList,
            _miniGame,
            true, _containerObj
        );
    }

    /// <summary>
    /// Unlike SetUp, the container is added only when _containerReset is set. No container object
    /// is passed here.
    /// </summary>
    internal override void ResetInventory(Inventory inventory)
    {
        // If we're going to have a container, we should reset or add it!
        ItemID.ID container = _containerReset ?
            ItemID.ID.Basket :
            ItemID.ID.None;

        // Convert each grocery id into id..
        List<ItemID.ID> itemIds = GroceryListToIDs();
        // We add a container (basket)
        inventory.SetUpInventory(
            Inventory.InventoryID.GroceryBasket,
            itemIds,
            container,
            _onTryingToPickUpWithoutBasket,
            _onFilledList,
            _miniGame,
            true
        );
    }

    /// <summary>
    /// Keeps the order and duplicates of _list, and an empty _list gives an empty list. Each entry
    /// is converted by a plain cast, so Grocery values must line up with ItemID.ID.
    /// </summary>
    private List<ItemID.ID> GroceryListToIDs()
    {
        List<ItemID.ID> itemIds = new List<ItemID.ID>();
        foreach (GroceryID.Grocery item in _list)
        {
            itemIds.Add(GroceryID.GetIDFromGrocery(item));
        }

        return itemIds;
    }

}
