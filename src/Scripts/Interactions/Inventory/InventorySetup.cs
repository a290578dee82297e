using UnityEngine;
using Yarn.Unity;

/// <summary>
/// Component to use when setting up an inventory. The point is to not have a special case
/// for all inventories setups in the existing game.
/// </summary>
[RequireComponent(typeof(Inventory))]
public abstract class InventorySetup : MonoBehaviour, IResettable
{
    [SerializeField, Header("Reset"), Tooltip("Should this setup be called on reset")]
    private bool _reset = true;
    /// <summary>
    /// Only read by subclasses.
    /// </summary>
    [SerializeField]
    internal bool _containerReset;

    private Inventory _inventory;
    
    /// <summary>
    /// Runs from Start, after Inventory.Awake has created its list. Subclasses are expected to
    /// configure the inventory through SetUpInventory.
    /// </summary>
    internal abstract void SetUp(Inventory inventory);
    internal abstract void ResetInventory(Inventory inventory);
    
    private void Start()
    {
        _inventory = GetComponent<Inventory>();
        SetUp(_inventory);
    }
    
    #region IResettable

    public ResetPriority GetPriority()
    {
        return ResetPriority.Low;
    }

    public YarnTask ResetObject()
    {
        // When _reset is false, a reset leaves the inventory as it is.
        if (_reset)
        {
            ResetInventory(_inventory);
        }
        
        return YarnTask.CompletedTask;
    }

    #endregion
    
}
