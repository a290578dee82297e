/*
 * Makes a clothing piece in the inventory that can be dragged out of its slot, or double-clicked
 * to equip. Setup records the home slot (the parent) and a floating parent to drag over. While the
 * piece is equipped, reset and drag calls do nothing, so it stays in its equip slot. The slot's
 * button is disabled while dragging and re-enabled on reset. A first pointer-down selects that
 * button, and a second one while it is still selected raises onDoubleClick.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(ClothingID))]
public class ClothingDraggableItem : DraggableItem, IPointerDownHandler
{
    /// <summary>
    /// The parent at setup time; ResetItem returns the item here.
    /// </summary>
    Transform _inventorySlot;

    [SerializeField, Tooltip("Parent of all inventory slots, leave empty to auto assign.")]
    Transform _floatingParent;

    [SerializeField, Tooltip("Button that controls the slot highlight.")]
    Button _button;

    ClothingID _clothingID;
    [SerializeField] bool _equipped = false;

    public delegate void OnDoubleClick(ClothingDraggableItem item);
    public OnDoubleClick onDoubleClick;

    #region Properties
    public ClothingID.ClothingStyle ClothingStyle
    {
        get
        {
            return _clothingID.GetClothingStyle();
        }
    }

    public ClothingID.ClothingType ClothingType
    {
        get
        {
            return _clothingID.GetClothingType();
        }
    }

    public ClothingID ClothingID
    {
        get { return _clothingID; }
    }
    #endregion

    internal override void SetUpDraggable()
    {
        base.SetUpDraggable();

        _inventorySlot = transform.parent;
        _clothingID = GetComponent<ClothingID>();

        if (_button == null)
        {
            _button = _inventorySlot.GetComponent<Button>();
            if (_button == null)
            {
                ConDebug.LogWarning("DraggableClothing " + name + " has not been assigned button and can't find it in its parent.");
            }
        }

        if (_floatingParent == null) 
        {
            // With no floating parent assigned, the ancestor four levels up is used, so the item
            // must sit at least that deep in the hierarchy.
            _floatingParent = transform.parent.parent.parent.parent;
        }

        // Taken from the ClothingID component that RequireComponent guarantees on this object.
        CurrentItemID = _clothingID.GetID();
    }

    public void ToggleEquipped(bool toggle)
    {
        _equipped = toggle;
    }

    /// <summary>
    /// Set the parent to the inventory slot, and call base function (which sets position to 0).
    /// </summary>
    public override void ResetItem()
    {
        // An equipped item stays in its equip slot. The slot calls ToggleEquipped(false) before
        // resetting a garment it replaces.
        if (_equipped)
        {
            return;
        }

        transform.SetParent(_inventorySlot, true);
        base.ResetItem();

        if (_button != null)
        {
            _button.interactable = true;
        }
    }

    public override void OnBeginDrag(PointerEventData eventData)
    {
        if (_equipped)
        {
            return;
        }

        if (_floatingParent != null)
        {
            // Reparenting while keeping the world position lifts the item out of the slot without
            // a visual jump.
            transform.SetParent(_floatingParent, true);
        }

        base.OnBeginDrag(eventData);

        if (_button != null)
        {
            _button.interactable = false;
        }
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        if (_equipped)
        {
            return;
        }
        // Unlike OnBeginDrag, the base OnEndDrag is not called here; only the end-of-drag callback
        // runs.
        if (IsDragging && onEndDraggingItem != null)
        {
            onEndDraggingItem(this);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // A press while this button is already the selected object counts as a double click.
        // Clearing the selection and disabling the button stops the next press from counting as
        // another double click.
        if (_button != null && _button.gameObject == EventSystem.current.currentSelectedGameObject)
        {
            ConDebug.Log("Double pointer down!");
            if (onDoubleClick != null)
            {
                onDoubleClick(this);
            }
            EventSystem.current.SetSelectedGameObject(null);
            _button.interactable = false;
        }
        else
        {
            ConDebug.Log("pointer down");
            if (_button != null)
            {
                _button.Select();
            }
        }
    }
}
