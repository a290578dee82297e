/*
 * Connects Yarn dialogue to the grocery store scene. Commands show or hide the basket canvas
 * through a CanvasSwitch. A function reports whether the player has gone in, judged from the state
 * of the entrance collider. Two more public methods add an item to a named checklist and pick up
 * the held item; both look items up through static finders.
 */
using UnityEngine;
using Yarn.Unity;

public class GroceryStoreEvents : YarnEvents
{
    [SerializeField] private StoreVariables _variables;
    [SerializeField] private CanvasSwitch _basket;
    [SerializeField] private BoxCollider _storeEntrance;

    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.AddCommandHandler("openBasket", OpenBasket);
            dr.AddCommandHandler("closeBasket", CloseBasket);
            dr.AddFunction<bool>("hasPlayerEnteredStore", HasPlayerEnteredStore);
        }
    }

    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.RemoveCommandHandler("openBasket");
            dr.RemoveCommandHandler("closeBasket");
            dr.RemoveFunction("hasPlayerEnteredStore");
        }
    }

    public bool HasPlayerEnteredStore()
    {
        // Entry is inferred from the entrance trigger having been disabled. With no collider
        // assigned, this always reports false.
        return _storeEntrance != null && !_storeEntrance.enabled;
    }

    public void AddItemToChecklist(int itemID, string inventory)
    {
        Checklist checklist = Checklist.FindInventory(inventory);
        ItemOld item = ItemOld.FindItem(itemID);

        // Either lookup failing logs which one was found and adds nothing.
        if (checklist == null || item == null)
        {
            ConDebug.LogError($"GroceryStoreEvents: Couldn't add item {itemID} to checklist {inventory}. Found checklist: {checklist != null}, found item: {item != null}.");
            return;
        }

        // The item receives the checklist's GameObject, not the Checklist component.
        item.AddItemToInventory(checklist.gameObject);
    }

    public void PickUpItem()
    {
        // The backing value of the store's held item is used as the item ID for the lookup.
        ItemOld item = ItemOld.FindItem(_variables.HeldItem.GetBackingValue());
        item.PickUpItem();
    }

    public void OpenBasket()
    {
        if (_basket != null)
        {
            _basket.SwitchOn();
        }
    }    
    
    public void CloseBasket()
    {
        if (_basket != null)
        {
            _basket.SwitchOff();
        }
    }
}
