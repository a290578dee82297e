/*
 * Makes an object collectable for one inventory, with the IDs taken from its ItemID components.
 * NotifyInventory finds the inventory by InventoryID and hands the item to
 * Inventory.TryToPickUpItem. That method calls PickUpItem to hide the item, then ConfirmPickUp on
 * success or ReturnItem on rejection. A reset also calls ReturnItem.
 */
using System.Collections.Generic;
using Yarn.Unity;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Add to an object that is an item to be collected and added to some inventory.
/// </summary>
public class Item : MonoBehaviour, IResettable
{

    [SerializeField, Header("Reset settings")]private bool _shouldReset = true;
    [SerializeField] private GameObject[] _gameObjectsToHide;
    [SerializeField, Tooltip("ID of the inventory that this item should be added to.")] 
    private Inventory.InventoryID _inventoryID;
    /// <summary>
    /// Controls both hiding on pick-up and re-showing on return; the interactable is switched
    /// either way.
    /// </summary>
    [SerializeField] private bool _hideOnPickup = true;
    
    /// <summary>
    /// In the order the ItemID components are returned; the first one is the ID the inventory
    /// compares with its container.
    /// </summary>
    private List<ItemID.ID> _ids;
    private Inventory _inventory;
    private Interactable _interactable;
    
    [Header("Called when the item has been successfully picked up"),SerializeField] 
    private UnityEvent _onConfirmedPickUp;
    
    void Awake()
    {
        ItemID[] itemIDs = GetComponents<ItemID>();

        // The component is disabled and _ids stays null.
        if (itemIDs == null || itemIDs.Length == 0)
        {
            ConDebug.LogError("Item object " + this.name + " is missing an item id.");
            this.enabled = false;
            return;
        }

        _ids = new List<ItemID.ID>();
        foreach (ItemID id in itemIDs)
        {
            _ids.Add(id.GetID()); //get all ids attached to this item
        }

        // Falls back to the inventory ID of the first ItemID component when none is set in the
        // Inspector.
        if (_inventoryID == Inventory.InventoryID.None)
        {
            //get inventory id from item id
            _inventoryID = itemIDs[0].GetInventoryID();
        }
    }
    
    public void NotifyInventory(){
        
        if(_inventoryID == Inventory.InventoryID.None){
            ConDebug.LogError("Item " + this.name + " has no inventory ID assigned, therefore it cannot look for an inventory to be assigned to.");
            return;
        }
        
        // The found inventory is cached, so the lookup among active inventories runs only until
        // one is found.
        if(_inventory == null){
            _inventory = Inventory.FindByID(_inventoryID);
        }
        
        if(_inventory == null){
            ConDebug.LogError("Item " + this.name + " couldn't find an inventory with the id " + _inventoryID + ".");
            return;
        }
        
        // TryToPickUpItem is async void, so this returns before the pick-up has finished.
        _inventory.TryToPickUpItem(this);
    }

    public void ConfirmPickUp()
    {
        if (_onConfirmedPickUp != null)
        {
            _onConfirmedPickUp.Invoke();
        }
    }
    
    public void PickUpItem()
    {
        //disable all objects
        if (_hideOnPickup && _gameObjectsToHide != null && _gameObjectsToHide.Length > 0)
        {
            foreach (GameObject obj in _gameObjectsToHide)
            {
                if (obj != null)
                {
                    obj.SetActive(false);
                }
            }
        }

        if (_interactable == null)
        {
            // The Interactable is looked up lazily and reused by ReturnItem.
            _interactable = GetComponent<Interactable>();
        }

        if (_interactable != null)
        {
            _interactable.TurnOffInteractable();
        }
    }
    
    public void ReturnItem()
    {
        //enable all objects
        if (_hideOnPickup && _gameObjectsToHide != null && _gameObjectsToHide.Length > 0)
        {
            foreach (GameObject obj in _gameObjectsToHide)
            {
                if (obj != null)
                {
                    obj.SetActive(true);
                }
            }
        }
        
        if (_interactable == null)
        {
            _interactable = GetComponent<Interactable>();
        }

        if (_interactable != null)
        {
            _interactable.TurnOnInteractable();
        }
    }
    
    /// <summary>
    /// Returns the live list that the inventory reads and hands out.
    /// </summary>
    public List<ItemID.ID> GetIDs()
    {
        return _ids;
    }

    #region IResettable

    public ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }

    public YarnTask ResetObject()
    {
        // Re-shows the item and turns its interaction back on, whether or not it was picked up.
        if (_shouldReset)
        {
            ReturnItem();
        }

        return YarnTask.CompletedTask;
    }
    #endregion
}
