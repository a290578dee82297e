using UnityEngine;
using Yarn.Unity;

/// <summary>
/// Item is a singular item that when detected will pick up and be inventory
/// </summary>
public class ItemOld : MonoBehaviour, IResettable
{
    // The type of item this is, given to inventory which then shows the image
    internal int _id;

    // The prefab to show for this item. NOT USED
    [SerializeField]
    private GameObject _itemPrefab;

    // The game object to hide when / if we collect this item.
    [SerializeField]
    private GameObject[] _gameObjectsToHide;
    // Toggle for HideOnPickup. If checked this item will hide on pickup and not destroy
    [SerializeField]
    private bool _hideOnPickup = true;

	// Toggle for checking if the item has been picked up
	private bool _collected;
    public bool Collected { get { return _collected; } }

    [SerializeField]
    private GameObject _inventory;
    
    /// <summary>
    /// Picks up the item
    /// </summary>
    public void AddItemToInventory(GameObject inventory) {
        // A null argument falls back to the serialized _inventory. If that is also null, nothing
        // is added and the item is not picked up.
        if(inventory == null)
        {
            inventory = _inventory;
        }

        if(inventory == null)
        {
            return;
        }

        // The item is added to the inventory before it is hidden or marked collected.
        inventory.GetComponent<IInventory>().AddItem(this);
        PickUpItem();
    }
    
    // Grabs the items prefab
    public GameObject GetItemPrefab(){
        return _itemPrefab;
    }
    
    // Grab the type from inventory. Do we use this for anything right now?
    public int GetItemID()
    {
        return _id;
    }

		/// <summary>
		/// Logic for picking up the next item.
		/// </summary>
		public void PickUpItem() {
			// Hiding and collecting are exclusive. A hidden item never sets _collected, so
			// Collected is true only when hiding is off or no hide list exists.
			if(_hideOnPickup && _gameObjectsToHide != null) {
				foreach (GameObject hide in _gameObjectsToHide)
				{
					if (hide != null)
					{
						hide.SetActive(false);
					}
				}	
			} else {
				_collected = true;
            }
        }

        public static ItemOld FindItem(int id)
        {
            // Inactive objects are skipped and the search order is unsorted. Returns the first
            // match, or null when no item has the id.
            ItemOld[] items = FindObjectsByType<ItemOld>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var item in items)
            {
                if (item.GetItemID() == id)
                {
                    return item;
                }
            }
            return null;
        }

    public YarnTask ResetObject()
    {
        // Uses the same condition as PickUpItem, so a reset undoes exactly what pickup did.
        if (_hideOnPickup && _gameObjectsToHide != null)
        {
            foreach (GameObject hide in _gameObjectsToHide)
            {
                if (hide != null)
                {
                    hide.SetActive(true);
                }
            }   
        }
        else
        {
            _collected = false;
        }

        // Reset finishes synchronously.
        return YarnTask.CompletedTask;
    }

    public ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }
}
