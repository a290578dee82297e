/*
 * Runs the wardrobe screen. Clothing draggables are gathered from the listed parents, activated
 * and hooked to double-click equipping, and the screen opens once a closet starts it. An item is
 * equipped either by dropping it close enough to a slot of its type or by double-clicking it. Both
 * paths need the closet to report that the garment exists. On success the slot takes the item,
 * onCorrectlyAssigned receives its id and the closet updates the worn clothes. A failed drop
 * flashes the slot's wrong-selection icon and sends the item home. Leaving is allowed only when
 * the closet's requirements are met.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Yarn.Unity;

public class ClothingMiniGame : InventoryMiniGame
{
    /// <summary>
    /// To assign to _itemsToAssign, at least one must be non null.
    /// </summary>
    [SerializeField, Tooltip("Used to assign itemslots to _itemsToAssign.")]
    List<Transform> _inventoryDraggables;

    /// <summary>
    /// Set by StartClosetMiniGame. The double-click and exit handlers use it without a null check,
    /// so that call must come first.
    /// </summary>
    Closet _closet;

    internal override void SetUpMiniGame()
    {
        ConDebug.Log("Setup mini game called.");

        if (_inventoryDraggables != null && _inventoryDraggables.Count > 0)
        {
            foreach (Transform t in _inventoryDraggables)
            {
                // GetComponentsInChildren skips inactive objects by default, so only draggables
                // already active are gathered before they are activated below.
                DraggableItem[] draggables = t.GetComponentsInChildren<DraggableItem>();
                _itemsToAssign.AddRange(draggables);
            }
        }

        base.SetUpMiniGame();

        if (_itemsToAssign != null)
        {
            foreach (DraggableItem d in _itemsToAssign)
            {
                d.gameObject.SetActive(true);
                ClothingDraggableItem draggable = d as ClothingDraggableItem;
                if (draggable != null)
                {
                    draggable.onDoubleClick += OnDoubleClickedItem;
                }
                else
                {
                    ConDebug.LogError(name + ", ClothingMiniGame: Clothing draggable " + d.name + " doesnt have the ClothingDraggableItem script!");
                }
            }
        }
    }

    public async void StartClosetMiniGame(Dictionary<ClothingID.ClothingType, ClothingID.ClothingStyle> equipped, Closet closet)
    {
        _closet = closet;
        // Waits until this component's Start has run before switching the canvas on. Because the
        // method is async void, callers cannot await it.
        await YarnTask.WaitUntil(() => didStart, default(CancellationToken));

        _canvasSwitch.SwitchOn();
    }

    public override void CloseContainer()
    {
        // Only clears the open flag; the base method is not called.
        _open = false;
    }

    private ClothingDraggableItem GetClothingDraggableItem(ClothingID.ClothingType type, ClothingID.ClothingStyle style)
    {
        foreach (DraggableItem d in _itemsToAssign)
        {
            // Assumes every assigned item is a ClothingDraggableItem; setup logs an error for any
            // that is not.
            ClothingDraggableItem c = d as ClothingDraggableItem;
            if (c.ClothingStyle == style && c.ClothingType == type)
            {
                return c;
            }
        }
        return null;
    }

    private ClothingInventorySlot GetEquipSlot(ClothingID.ClothingType type)
    {
        foreach (InventorySlot i in _slotsByID)
        {
            ClothingInventorySlot clothingSlot = i as ClothingInventorySlot;
            // Assumes every slot is a ClothingInventorySlot and returns the first one whose type
            // matches.
            if (clothingSlot.SlotType == type)
            {
                return clothingSlot;
            }
        }
        return null;
    }

    public void TryToExitClothingMiniGame()
    {
        if (_closet.CheckRequirements())
        {
            _canvasSwitch.SwitchOff();
        } 
        else
        {
            _closet.PlayErrorDialogue();
        }
    }

    public void OnDoubleClickedItem(ClothingDraggableItem item)
    {
        ClothingInventorySlot targetEquip = GetEquipSlot(item.ClothingType);
        bool didEquip = false;
        // A double click skips the distance check used for drops. If the garment is unavailable or
        // the slot rejects it, nothing happens and no wrong-selection animation plays.
        if (_closet.CheckGarmentExistence(item.ClothingType, item.ClothingStyle))
        {
            didEquip = targetEquip.AssignGarment(item);
        }
        if (didEquip)
        {
            if (onCorrectlyAssigned != null)
            {
                onCorrectlyAssigned(item.CurrentItemID);
            }

            _closet.ChangeClothes(item);
            item.ChangeImageOpacity(1f);
        }
    }

    internal override void CalculateResultAndCleanUp()
    {
        ConDebug.Log("Calculating result.");

        ClothingDraggableItem selectedItem = _selectedItem as ClothingDraggableItem;
        ClothingInventorySlot currentSlot = _currentSlot as ClothingInventorySlot;

        bool didValidate = false;

        if (currentSlot != null)
        {
            ConDebug.Log("Current slot is not null, we need to see if its good.");
            // A drop counts only with a matching slot type and the cursor within _errorMargin of
            // the slot.
            if (selectedItem != null && _closet != null && currentSlot.CanAssignGarment(selectedItem.ClothingType) 
                && GetDistanceBetweenMouseAndSlot(currentSlot) <= _errorMargin)
            {
                if (_closet.CheckGarmentExistence(selectedItem.ClothingType, selectedItem.ClothingStyle))
                {
                    didValidate = currentSlot.AssignGarment(selectedItem);
                }
                if (didValidate)
                {
                    if (onCorrectlyAssigned != null)
                    {
                        onCorrectlyAssigned(_selectedItem.CurrentItemID);
                    }

                    _closet.ChangeClothes(selectedItem);
                    selectedItem.ChangeImageOpacity(1f);
                }
            }

            // The slot colour is reset whether or not the assignment succeeded.
            _currentSlot.UpdateSlotColor(_unselectedSlot);
            if (!didValidate)
            {
                currentSlot.PlayIncorrectAssignmentAnimation();
            }
            _currentSlot = null;
        }

        // This also covers drops over no slot: the item returns to its inventory slot.
        if (!didValidate && selectedItem != null)
        {
            selectedItem.ResetItem();
        }

        if (_selectedItem != null)
        {
            _selectedItem = null;
        }

        if (_raycaster != null)
        {
            _raycaster.ToggleRaycaster(false);
        }
    }

    internal override void ResetDraggingItemAndListCanvas()
    {
        ConDebug.Log("Resetting...");

        if (_selectedItem != null)
        {
            _selectedItem.ResetItem();
        }

        base.ResetDraggingItemAndListCanvas();
    }

    /// <summary>
    /// Only recolours the slots instantly; equipped garments stay where they are.
    /// </summary>
    public override YarnTask ResetObject()
    {
        foreach (InventorySlot s in _slotsByID)
        {
            s.UpdateColorInstant(_unselectedSlot);
        }
        return YarnTask.CompletedTask;
    }

    public override ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }
}
