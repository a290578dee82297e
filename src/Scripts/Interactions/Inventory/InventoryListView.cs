/*
 * Shows an inventory's required items as a list of text rows and crosses them out as they are
 * collected. Start waits until the inventory has finished setup, then builds one row per entry
 * from the prefab. It subscribes to exactly one source of updates: the mini-game's correct
 * assignments if a mini-game is set, otherwise the inventory's pick-up event. On reset, it
 * rebuilds every row's text from the current counts one frame later.
 */
using System;
using System.Collections.Generic;
using Yarn.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
///  Component to add to the shopping list UI.
/// </summary>
public class InventoryListView : MonoBehaviour, IResettable
{
    [SerializeField, Tooltip("Inventory that this list view should portray")]
    private Inventory _inventory;
    
    [SerializeField, Tooltip("If it needs to be reliant on the minigame, put it here")]
    private InventoryMiniGame _miniGame;
    
    [SerializeField]
    private GameObject _itemUIPrefab;
    
    /// <summary>
    /// Prefixed to a row's text to cross it out, and also used with StartsWith to detect rows
    /// already crossed out; the default is TextMeshPro's strikethrough tag.
    /// </summary>
    [SerializeField]
    private string _crossedOutMark = "<s>";
    
    [SerializeField]
    private VerticalLayoutGroup _verticalLayoutGroup;

    /// <summary>
    /// Maps each item ID to its row text; stays null until InitializeListView runs.
    /// </summary>
    private Dictionary<ItemID.ID, TMP_Text> _items;

    private async void Start()
    {

        if (_inventory == null)
        {
            ConDebug.LogError("ListView has no inventory to view!!");
            Destroy(gameObject);
            return;
        }

        if (_verticalLayoutGroup == null)
        {
            _verticalLayoutGroup = GetComponentInChildren<VerticalLayoutGroup>();
            if (_verticalLayoutGroup == null)
            {
                ConDebug.LogError("ListView has no vertical layout group!!");
                Destroy(gameObject);
                return;
            }
        }

        ConDebug.Log("Waiting on inventory...");
        // Waits for SetUpInventory so that the required list exists before the rows are built.
        await YarnTask.WaitUntil(() => _inventory.SetUpFinished);
        InitializeListView();
        
        if (_miniGame != null)
        {
            _miniGame.onCorrectlyAssigned += CrossOutItem;
        }
        else
        {
            _inventory.onPickedUpItems += UpdateListViewWithPickedUpItems;
        }
        
    }

    private void InitializeListView()
    {
        if (_itemUIPrefab == null)
        {
            ConDebug.LogError("InventoryListView " + this.name + " is missing item UI prefab.");
            return;
        }
        
        // Rows are made only for the entries present now; IDs added to the inventory later get no
        // row, and updates for them are ignored.
        List<Inventory.ItemInInventory> inventory = _inventory.GetAllItems();
        _items = new Dictionary<ItemID.ID, TMP_Text>();

        foreach (Inventory.ItemInInventory itemInInventory in inventory)
        {
            GameObject itemListUI = Instantiate(_itemUIPrefab);
            itemListUI.transform.SetParent(_verticalLayoutGroup.transform, false);
            itemListUI.transform.SetAsLastSibling();
            TMP_Text itemText = itemListUI.GetComponent<TMP_Text>();
            // An entry that is already collected starts out crossed out.
            string crossedOut = itemInInventory.collected > 0 ? _crossedOutMark : "";
            if (itemText != null)
            {
                itemText.text = crossedOut + ItemID.GetRomaName(itemInInventory.id);
            }

            itemListUI.name = ItemID.GetRomaName(itemInInventory.id);

            //random rotation
            itemListUI.transform.localRotation = Quaternion.Euler(0, 0, Random.Range(-3f, 3f));
            
            _items.Add(itemInInventory.id, itemText);
        }

        //rebuild layout
        GeneralUtils.Relayout(_verticalLayoutGroup);
    }

    public void UpdateListViewWithPickedUpItems(List<ItemID.ID> items)
    {
        foreach (ItemID.ID id in items)
        {
            // Skips IDs without a row and rows already marked, so the mark is never doubled.
            if (_items.ContainsKey(id) && !_items[id].text.StartsWith(_crossedOutMark))
            { //cross out items that were picked up
                _items[id].text = _crossedOutMark + _items[id].text;
            }
        }
    }
    
    public void CrossOutItem(ItemID.ID item)
    {
        if(!_items.ContainsKey(item) || _items[item].text.StartsWith(_crossedOutMark))
        { //skip items that are missing or already crossed out
            return;
        }
        
        _items[item].text = _crossedOutMark + _items[item].text;
    }
    
    #region IResettable

    public ResetPriority GetPriority()
    {
        return ResetPriority.Low;
    }

    /// <summary>
    /// Waits until the frame count has advanced, so the texts are rebuilt on a later frame than the
    /// reset call. Each row is then set from the current count, which can remove or add the mark.
    /// </summary>
    public async YarnTask ResetObject()
    {
        int frame = Time.frameCount;
        await YarnTask.WaitUntil(()=> Time.frameCount > frame);
        // Covers a Start that bailed out or has not yet built the rows.
        if(_items == null || _inventory == null)
        {
            return;
        }
        
        List<Inventory.ItemInInventory> inventory = _inventory.GetAllItems();
        foreach (var item in _items)
        {
            //find matching item
            Inventory.ItemInInventory itemInInventory = inventory.Find(i => i.id == item.Key);
            if (itemInInventory != null)
            {
                string crossedOut = itemInInventory.collected > 0 ? _crossedOutMark : "";
                item.Value.text = crossedOut + ItemID.GetRomaName(item.Key);
            }
        }
    }

    #endregion
    
}
