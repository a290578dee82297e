using UnityEngine;
using DG.Tweening;

/// <summary>
/// This script expands on the inventory slot to work with the ClothingDraggable 
/// script while also assuring the valid calculations are done correctly.
/// </summary>
public class ClothingInventorySlot : InventorySlot
{
    [SerializeField] ClothingDraggableItem _currentlyEquipped;

    ClothingID _slotClothingID;

    [Header("Clothing specific")]

    [SerializeField, Tooltip("Index to use when assigning a clothing draggable to this slot, leave as < 0 to auto assign (right below the wrong selection icon).")]
    int _draggableChildIdx = -1;

    #region Wrong selection animation
    [Header("Wrong selection animation settings")]
    [SerializeField] CanvasGroup _wrongSelectionIcon;

    [SerializeField] float _animFadeInTime = 0.1f;
    [SerializeField] float _animFadeOutTime = 0.5f;
    [SerializeField] Ease _easeType = Ease.InCubic;
    #endregion

    #region Properties
    /// <summary>
    /// The clothing currently assigned to this slot as the default (or replaced, if the garment is considered an outfit set).
    /// </summary>
    public ClothingID.ClothingStyle DefaultClothing
    {
        get
        {
            return _slotClothingID.GetClothingStyle();
        }
    }

    /// <summary>
    /// The clothing currently equipped to this slot, if none is equipped return the default clothing.
    /// </summary>
    public ClothingID.ClothingStyle EquippedClothing 
    { 
        get
        {
            if (_currentlyEquipped == null)
            {
                return DefaultClothing;
            }

            return _currentlyEquipped.ClothingStyle;
        }
    }

    /// <summary>
    /// The type of this equip slot, matches with what the player character should have assigned in their ClothingID script.
    /// </summary>
    public ClothingID.ClothingType SlotType
    {
        get { return _slotClothingID.GetClothingType(); }
    }
    #endregion

    /// <summary>
    /// Only overriden to get the clothing ID and check that it exists with an error.
    /// </summary>
    internal override void SetUpSlot()
    {
        base.SetUpSlot();

        _slotClothingID = GetComponent<ClothingID>();
        if (_slotClothingID == null)
        {
            ConDebug.LogError("Equip slot " + name + " is missing a clothing id!");
        }
    }

    /// <summary>
    /// Getter for the appropriate child index to use when adding a new clothing child.
    /// </summary>
    private int GetDraggableChildIdx()
    {
        // An explicit index of 0 or above wins. Otherwise the garment takes the icon's index,
        // which pushes the icon after it so the icon is drawn over the garment.
        if (_draggableChildIdx > -1)
        {
            return _draggableChildIdx;
        }

        if (_wrongSelectionIcon != null && _wrongSelectionIcon.transform.parent == transform)
        {
            return _wrongSelectionIcon.transform.GetSiblingIndex();
        }

        // The item is parented here before this is called, so childCount already includes it and
        // this index is the last position.
        return transform.childCount - 1;
    }

    /// <summary>
    /// Equip a piece of clothing to this slot.
    /// If the item given is null, default or otherwise of the wrong type 
    /// the method early outs.
    /// </summary>
    public bool AssignGarment(ClothingDraggableItem item)
    {
        if (item == null)
        {
            ConDebug.LogError("Trying to assign null garment to slot " + name + ".");
            return false;
        }

        if (!CanAssignGarment(item.ClothingType))
        {
            ConDebug.LogError(string.Format("Trying to assign garment with the wrong type {0} to slot {1}.", item.ClothingType, name));
            return false;
        }

        // The flag must be cleared before ResetItem, because ResetItem returns early on an
        // equipped item.
        if (_currentlyEquipped != null)
        {
            _currentlyEquipped.ToggleEquipped(false);
            _currentlyEquipped.ResetItem();
        }

        _currentlyEquipped = item;

        item.transform.SetParent(transform, true);
        // Finishing any running tween first keeps it from moving the item after it has been zeroed
        // here.
        item.transform.DOComplete();
        item.transform.localPosition = Vector3.zero;
        item.transform.SetSiblingIndex(GetDraggableChildIdx());

        // From here on, drag and reset calls on the item are ignored until this slot or a
        // replacement unequips it.
        item.ToggleEquipped(true);

        _currentlyEquipped.transform.localPosition = Vector3.zero;

        return true;
    }

    /// <summary>
    /// Matches this slot type with the provided type, 
    /// we assume we know the type we want to assign as we filter that before calling this.
    /// </summary>
    public bool CanAssignGarment(ClothingID.ClothingType type)
    {
        // This requires SetUpSlot to have found a ClothingID; otherwise _slotClothingID is null
        // here.
        return type == _slotClothingID.GetClothingType();
    }

    /// <summary>
    /// Plays a flash-in and fade-out animation for the _wrongSelectionIcon CanvasGroup.
    /// </summary>
    public void PlayIncorrectAssignmentAnimation()
    {
        ConDebug.LogError("Incorectly assigned slot!");
        // This requires _wrongSelectionIcon to be assigned. The tween fades in, and the fade-out
        // is chained to start only once the fade-in completes.
        _wrongSelectionIcon.DOComplete();
        _wrongSelectionIcon
            .DOFade(1f, _animFadeInTime)
            .SetEase(_easeType)
            .OnComplete(() => _wrongSelectionIcon.DOFade(0f, _animFadeOutTime).SetEase(_easeType));
    }

    public override void UpdateSlotColor(Color color)
    {
        // Any slot color change hides the icon at once. Callers that want the flash must play it
        // after this, as CalculateResultAndCleanUp does.
        _wrongSelectionIcon.DOComplete();
        _wrongSelectionIcon.alpha = 0f;
        base.UpdateSlotColor(color);
    }

    public override ResetPriority GetPriority()
    {
        return ResetPriority.High;
    }
}
