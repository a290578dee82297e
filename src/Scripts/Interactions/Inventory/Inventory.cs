/*
 * Counts how many of each item ID one inventory has collected, and runs each pick-up from start to
 * end. An Item hands itself to TryToPickUpItem, which plays the active agent's pick-up animation
 * and hides the item. It then decides which of the item's IDs are accepted: the container itself,
 * a dialogue when the container is still missing, a mini-game verdict, the checklist, or all of
 * them. Accepted IDs are counted and passed to onPickedUpItems, and the fill condition is checked;
 * rejected items are put back. SetUpInventory must run after Awake, and ResetObject cancels a
 * pick-up in progress through the token they share.
 */
using Unity.VisualScripting;
using UnityEngine;
using Yarn.Unity;
using System.Threading;
using System;

/// <summary>
/// Holds the items that the player picks up for one inventory, such as a basket or a bag.
/// </summary>
public class Inventory : MonoBehaviour, IResettable
{
    /// <summary>
    /// One entry per item ID; SetUpInventory seeds required IDs with collected 0, so 0 means
    /// "listed but not yet collected".
    /// </summary>
    public class ItemInInventory
    {
        public ItemID.ID id;
        public int collected;

        public ItemInInventory( ItemID.ID ID, int amount){
            id = ID;
            collected = amount;
        }
    }

    /// <summary>
    /// Item matches itself to an inventory through this value; None is what Item treats as
    /// unassigned.
    /// </summary>
    public enum InventoryID
    {
        None,
        GroceryBasket,
        MushroomBasket,
        ClothesBag
    }
    
    
    /// <summary>
    /// Raised with only the accepted IDs, after they are counted and before ConfirmPickUp;
    /// InventoryListView subscribes to it when it has no mini-game.
    /// </summary>
    public delegate void OnPickedUpItems(System.Collections.Generic.List<ItemID.ID> items);
    public OnPickedUpItems onPickedUpItems;
    
    /// <summary>
    /// Holds the required list from SetUpInventory plus any unlisted IDs accepted later, which are
    /// added with a count of 1.
    /// </summary>
    private System.Collections.Generic.List<ItemInInventory> _items;
    /// <summary>
    /// When true, an ID is accepted only if it is listed and still at 0, and the inventory counts
    /// as filled once every entry is above 0.
    /// </summary>
    private bool _onlyOnList;
    /// <summary>
    /// Total count target; the default -1 turns the count check off, and it is only read when
    /// _onlyOnList is false.
    /// </summary>
    private int _noRequiredItems = -1;

    private bool _requireContainer;
    private ItemID.ID _container;
    private GameObject _containerObj;
    /// <summary>
    /// Starts false when a container is configured and turns true when the container item is picked
    /// up; until then, other items are refused.
    /// </summary>
    private bool _hasContainer;
    private DialogueInteraction _onTryingToPickUpWithoutContainer;
    private InventoryMiniGame _miniGame;

    private InventoryID _id;
    public InventoryID ID => _id;

    private bool _setUpFinished;
    public bool SetUpFinished => _setUpFinished;

    private Interaction _onInventoryFilled;

    private InputHandler _inputHandler;

    /// <summary>
    /// Created anew by each pick-up, cancelled by ResetObject and set back to null when a pick-up
    /// finishes.
    /// </summary>
    private CancellationTokenSource _pickingUpItemToken = null;

    void Awake()
    {
        _items = new System.Collections.Generic.List<ItemInInventory>();
        
        //get active agent from input handler
        _inputHandler = FindAnyObjectByType<InputHandler>();
        if (_inputHandler == null)
        {
            ConDebug.LogError("Inventory " + this.name + " couldn't find input handler in scene, is there one?");
            return;
        }
    }
    
    /// <summary>
    /// Try to add item to inventory. Will check if this is possible
    /// and notify other objects about it.
    /// </summary>
    /// <param name="item">Item to be added</param>
    public async void TryToPickUpItem(Item item)
    {
        _pickingUpItemToken = new CancellationTokenSource ();
        
        // The first ID is the one compared with the container ID throughout the pick-up.
        ConDebug.Log("trying to pick up item " + item.GetIDs()[0]);
        //add item to inventory by making player pick it up
        AgentController player = _inputHandler.GetActiveAgent();
        // Without an active agent, no animation plays and the item is taken at once.
        if (player != null)
        {
            //play animation of picking up item
            if(item.GetIDs()[0] == _container){
                player.SetAnimationTrigger("PickUpBasket");
            }else{
                player.SetAnimationTrigger("PickUp");
            }
            
            // The first wait lasts until the animator enters a state tagged PickingUp, and the
            // second until it is back in Idle, so the item disappears when the animation ends; a
            // cancellation ends either wait early.
            await YarnTask.WaitUntil (() => player.CheckAnimatorStateTag("PickingUp") || _pickingUpItemToken.IsCancellationRequested);
            await YarnTask.WaitUntil (() => player.CheckAnimatorStateTag("Idle") || _pickingUpItemToken.IsCancellationRequested);

            // Cancelled during the animation: the item has not been hidden yet, so there is
            // nothing to undo.
            if (_pickingUpItemToken.IsCancellationRequested) {
                _pickingUpItemToken = null;
                return;
            }
        }
        
        // The item is hidden and made non-interactable before the decision; every path that
        // rejects it later calls ReturnItem to undo this.
        item.PickUpItem();
        
        //collect item
        System.Collections.Generic.List<ItemID.ID> itemIDs = new System.Collections.Generic.List<ItemID.ID>();
        
        //pick up container if the player just picked up the container
        if(_requireContainer && !_hasContainer){
            // Picking up the container fills no slot: it is neither counted in _items nor reported
            // to onPickedUpItems.
            if(item.GetIDs()[0] == _container){
                _hasContainer = true;
                // Looks up the object tagged Player rather than using the active agent, and gives
                // the basket animation layer full weight so the carrying pose shows.
                GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
                if (playerObj != null)
                {
                    AgentController agent = playerObj.GetComponent<AgentController>();
                    if (agent != null)
                    {
                        agent.SetAnimationLayerWeight("Basket Layer", 1f);
                        if (_containerObj != null)
                        {
                            _containerObj.SetActive(true);
                        }
                    }
                }

                // SetUpInventory hid the mini-game UI while the container was missing; it is shown
                // again here.
                if (_miniGame != null)
                {
                    CanvasGroup canvasGroup = _miniGame.GetComponent<CanvasGroup>();
                    if (canvasGroup != null)
                    {
                        canvasGroup.alpha = 1f;
                        canvasGroup.interactable = true;
                        canvasGroup.blocksRaycasts = true;
                    }
                }
                
                item.ConfirmPickUp();
                return; //can't have anything in the container if we just picked it up
            }else{
                // Without the container, itemIDs stays empty, so after the optional dialogue the
                // code falls through to the put-back branch below.
                if(_onTryingToPickUpWithoutContainer != null){
                    _onTryingToPickUpWithoutContainer.Interact();

                    await _onTryingToPickUpWithoutContainer.WaitForDialogueToStart();
                    await _onTryingToPickUpWithoutContainer.WaitForDialogueToFinish();

                    // If the dialogue is cancelled by a reset, the item is returned at once,
                    // without the put-down animation.
                    if (_pickingUpItemToken.IsCancellationRequested) {
                        item.ReturnItem();
                        _pickingUpItemToken = null;
                        return;
                    }
                }
            }
        }else if(_requireContainer && _hasContainer && item.GetIDs()[0] == _container){
            //dont add container to its own minigame
        }else if(_miniGame != null){
            ConDebug.Log("Play minigame.");
            
            // The mini-game decides for all of the item's IDs together: true accepts them all, and
            // false leaves the list empty, so the item is returned.
            bool containerContent = await _miniGame.StartMiniGame(item.GetIDs());
            if(containerContent){
                itemIDs = item.GetIDs();
            }
        }else{
            // Example: an item with IDs [A, B], where A is listed at 0 and B is listed at 1, gives
            // itemIDs = [A]; an unlisted ID is skipped.
            if (_onlyOnList)
            {
                foreach (ItemID.ID id in item.GetIDs())
                {
                    Inventory.ItemInInventory itemInInventory = _items.Find(ri => ri.id == id);
                    if(itemInInventory != null){ //pick up only items listed in inventory
                        if(itemInInventory.collected <= 0){
                            itemIDs.Add(id);   
                        }
                    }
                }
            }else{ //pick up all items
                // Unlisted IDs are accepted too; the loop below creates entries for them.
                itemIDs = item.GetIDs();
            }
        }
        
        ConDebug.Log(string.Format("Player picked up {0} items.", itemIDs.Count));

        //No items can be added because they're not on the list or they're already in inventory
        if (itemIDs.Count <= 0) 
        {
            //return item to where it came from
            ConDebug.Log("Return item.");
            
            // The reverse animation waits for PuttingDown and then Idle; unlike the pick-up, a
            // cancellation here does not skip ReturnItem.
            if (player != null)
            {
                //play animation of returning item
                if(item.GetIDs()[0] == _container)
                {
                    player.SetAnimationTrigger("PutDownBasket");
                }else{
                    player.SetAnimationTrigger("PutDown");
                }
                
                await YarnTask.WaitUntil (() => player.CheckAnimatorStateTag("PuttingDown") || _pickingUpItemToken.IsCancellationRequested);
                await YarnTask.WaitUntil (() => player.CheckAnimatorStateTag("Idle") || _pickingUpItemToken.IsCancellationRequested);
            }
            item.ReturnItem();
        }else{ //Add everything on the list to player's inventory
            
            // An existing entry is incremented, and a new one is added at 1; an ID that appears
            // twice in itemIDs is counted twice.
            foreach(ItemID.ID id in itemIDs){
                ItemInInventory currItem = _items.Find(ri => ri.id == id);
                if(currItem != null){
                    currItem.collected++;
                }
                else{
                    ItemInInventory newItem = new ItemInInventory(id, 1);
                    _items.Add(newItem);
                }
            }
            
            if (onPickedUpItems != null)
            {
                onPickedUpItems(itemIDs);
            }
            
            item.ConfirmPickUp();

            // Checked only when a fill interaction was configured.
            if (_onInventoryFilled != null)
            {
                ConDebug.Log("Checking win condition.");
                // In checklist mode, only listed IDs are ever added, so this checks the required
                // list itself. Once every entry is above 0, each later item is rejected above, and
                // the interaction does not fire again from this path.
                if (_onlyOnList)
                {
                    ConDebug.Log("Checking items on list.");
                    bool allCollected = true;
                    foreach (ItemInInventory inventoryItem in _items)
                    {
                        if (inventoryItem.collected <= 0)
                        {
                            ConDebug.Log("Item " + inventoryItem.id + " not on list.");
                            allCollected = false;
                            break;
                        }
                    }

                    if (allCollected)
                    {
                        _onInventoryFilled.Interact();
                    }
                }
                else if (_noRequiredItems > 0)
                {
                    ConDebug.Log("Checking amount of collected items.");
                    int collected = 0;
                    foreach (ItemInInventory inventoryItem in _items)
                    {
                        collected += inventoryItem.collected;
                    }

                    ConDebug.Log(String.Format("Required {0} items. Collected {1} items.", _noRequiredItems, collected));

                    if (collected >= _noRequiredItems)
                    {
                        _onInventoryFilled.Interact();
                        ConDebug.Log("Filled basket!");
                    }
                }
            }

            // Cleared only on the success path shown here.
            _pickingUpItemToken = null;
            
            ConDebug.Log("Item " + itemIDs + " has been added! The current state of inventory " + this.name + " is:");
            foreach (ItemInInventory i in _items)
            {
                string amount = i.collected.ToString();
                ConDebug.Log("Item " + i.id + ": " + amount);
            }
        }
    }

    /// <summary>
    /// Can be called again: the required list is replaced only when a non-empty list is given, and
    /// a later call passing container None keeps the earlier container settings.
    /// </summary>
    public void SetUpInventory(InventoryID id, System.Collections.Generic.List<ItemID.ID> requiredItems = null, ItemID.ID container = ItemID.ID.None, DialogueInteraction containerEvent = null, Interaction onInventoryFilled = null, InventoryMiniGame miniGame = null, bool checklist = false, GameObject containerObj = null, int noRequiredItems = -1)
    {
        _id = id;
        _onlyOnList = checklist;
        _miniGame = miniGame;
        _noRequiredItems = noRequiredItems;

        if (requiredItems != null && requiredItems.Count > 0)
        {
            // Replacing the list discards the earlier counts; this needs _items created in Awake.
            _items.Clear();
            foreach(ItemID.ID i in requiredItems){
                ItemInInventory item = new ItemInInventory( i, 0);
                _items.Add(item);
            }
        }

        if(container != ItemID.ID.None){ //if container is specified, set it up
            _requireContainer = true;
            _container = container;
            _hasContainer = false;
            
            _onTryingToPickUpWithoutContainer = containerEvent;

            // The mini-game UI stays hidden and ignores input until the container is picked up.
            if (_miniGame != null)
            {
                CanvasGroup canvasGroup = _miniGame.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 0f;
                    canvasGroup.interactable = false;
                    canvasGroup.blocksRaycasts = false;
                }
            }
        }
        
        // The held container object stays inactive until the container is picked up; a null
        // argument keeps the previous object.
        if (containerObj != null)
        {
            containerObj.SetActive(false);
            _containerObj = containerObj;
        }

        _onInventoryFilled = onInventoryFilled;

        // InventoryListView waits for this flag before it builds its rows.
        _setUpFinished = true;
    }

    /// <summary>
    /// Returns the IDs whose count is 0 or less, or an empty list when none are missing.
    /// </summary>
    public System.Collections.Generic.List<ItemID.ID> GetMissingItems()
    {
        System.Collections.Generic.List<ItemID.ID> missingItems = new System.Collections.Generic.List<ItemID.ID>();
        foreach(ItemInInventory i in _items){
            if(i.collected <= 0){
                missingItems.Add(i.id);
            }
        }

        if(missingItems.Count < 0){
            ConDebug.LogWarning("Inventory " + this.name + " doesn't have any missing required items.");
            return null;
        }

        return missingItems;
    }

    /// <summary>
    /// Returns the live list, not a copy, so the caller sees later count changes.
    /// </summary>
    public System.Collections.Generic.List<ItemInInventory> GetAllItems()
    {
        return _items;
    }

    public System.Collections.Generic.List<ItemID.ID> GetCollectedItems()
    {
        System.Collections.Generic.List<ItemID.ID> collectedItems = new System.Collections.Generic.List<ItemID.ID>();
        foreach(ItemInInventory i in _items){
            if(i.collected > 0){
                collectedItems.Add(i.id);
            }
        }
        
        if(collectedItems.Count < 0){
            ConDebug.LogWarning("Inventory " + this.name + " is empty.");
            return null;
        }
        
        return collectedItems;
    }
    
    /// <summary>
    /// Searches only active Inventory objects in no set order, so with duplicate names any match
    /// may be returned; returns null when there is no match.
    /// </summary>
    public static Inventory FindByName(string name)
    {
        Inventory[] allInventories = FindObjectsByType<Inventory>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (Inventory inventory in allInventories)
        {
            if (inventory.name == name)
            {
                return inventory;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Same search by InventoryID; Item.NotifyInventory uses this to find its target.
    /// </summary>
    public static Inventory FindByID(Inventory.InventoryID id)
    {
        Inventory[] allInventories = FindObjectsByType<Inventory>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (Inventory inventory in allInventories)
        {
            if (inventory.ID == id)
            {
                return inventory;
            }
        }
        
        return null;
    }

    #region IResettable

    public ResetPriority GetPriority()
    {
        return ResetPriority.High;
    }

    /// <summary>
    /// Only cancels a pending pick-up so that the awaiting TryToPickUpItem unwinds; counts and
    /// container state are left as they are.
    /// </summary>
    public YarnTask ResetObject()
    {
        if (_pickingUpItemToken != null)
        {
            ConDebug.LogWarning("Cancelling pick up in inventory");
            _pickingUpItemToken.Cancel();
        }
        
        return YarnTask.CompletedTask;
    }

    #endregion

}
