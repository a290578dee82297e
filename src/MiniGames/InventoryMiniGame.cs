/*
 * Runs a drag-and-drop UI mini game. Each prepared DraggableItem carries an item ID and a sprite,
 * and it counts only when dropped near the centre of a slot with the same ID or with ID None.
 * StartMiniGame prepares the items, switches the canvas on, awaits the close and returns whether
 * any item was assigned correctly. During a drag over this object, RaycastChecker feeds
 * OnRaycastHit, which keeps the nearest assignable slot in _currentSlot and colours it. Drops here
 * or on a slot end in CalculateResultAndCleanUp, and OnEndDrag waits for that to clear
 * _currentSlot before releasing _selectedItem, while nervosity counts down to drive slot
 * distortion.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using DG.Tweening;
using Yarn.Unity;

public class InventoryMiniGame : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IDropHandler, IResettable
{
    /// <summary>
    /// Raised with the dropped item's ID each time an item is placed in a matching slot.
    /// </summary>
    public delegate void OnCorrectlyAssigned(ItemID.ID id);

    [SerializeField] internal CanvasSwitch _canvasSwitch;
    [SerializeField] private CanvasGroup _listCanvas;

    /// <summary>
    /// Compared against GetDistanceBetweenMouseAndSlot, pointer to slot pivot; e.g. with 10, a
    /// pointer 6 units off a matching slot shows the correct colour and can be assigned, while 15
    /// units off only shows the near colour.
    /// </summary>
    [SerializeField, Tooltip("How much off center can the player be for the assignment to count.")]
    internal float _errorMargin = 10f;
    /// <summary>
    /// Items are filled by index in StartMiniGame, so the list's Count caps how many IDs one round
    /// can take; unused items stay inactive.
    /// </summary>
    [SerializeField, Tooltip("Item that the player has to drag into the correct slot.")]
    internal List<DraggableItem> _itemsToAssign;
    /// <summary>
    /// Item currently being dragged; set by OnBeginDrag and cleared by
    /// ResetDraggingItemAndListCanvas.
    /// </summary>
    internal DraggableItem _selectedItem;

    /// <summary>
    /// The near colour marks a hovered slot beyond _errorMargin, correct and wrong apply within it,
    /// and unselected is the idle colour.
    /// </summary>
    [Header("Colors")]
    [SerializeField] internal Color _nearSlot;
    [SerializeField] internal Color _correctlySelectedSlot;
    [SerializeField] internal Color _wronglySelectedSlot;
    [SerializeField] internal Color _unselectedSlot;

    /// <summary>
    /// _currentNervosity is refilled to _maxStartingNervosity each round and drops by
    /// _depletionRate per second while open; e.g. from 10 at rate 1 it is 6 after four seconds.
    /// </summary>
    [Header("Nervosity settings")]
    [SerializeField] private bool _depleteNervosity = true;
    [SerializeField] private float _depletionRate = 1f;
    [SerializeField] private float _maxStartingNervosity = 0;
    [SerializeField] private float _currentNervosity = 0;

    [Header("Sprites for items")]
    [SerializeField] private string _resourcePath = "Sprites/Groceries/";
    /// <summary>
    /// Sprites loaded from Resources, keyed by item ID, used both for the item images and for the
    /// slots they get assigned to.
    /// </summary>
    private Dictionary<ItemID.ID, Sprite> _sprites;

    [Header("Sounds")]
    [SerializeField] private SoundSource _dropSound;


    internal RaycastChecker _raycaster;
    /// <summary>
    /// Slot chosen by OnRaycastHit under the dragged item; CalculateResultAndCleanUp reads and
    /// clears it, and OnEndDrag waits for it to become null.
    /// </summary>
    internal InventorySlot _currentSlot;
    /// <summary>
    /// All child slots found in Start, in hierarchy order.
    /// </summary>
    internal List<InventorySlot> _slotsByID;
    private ItemSpriteSizeReference _spriteSizeReference;

    /// <summary>
    /// True from a round's setup with depletion enabled until CloseContainer; gates the countdown
    /// in Update.
    /// </summary>
    private bool _depleting;

    /// <summary>
    /// Set by OpenContainer and cleared by CloseContainer; StartMiniGame waits on it and refuses to
    /// start while it is true.
    /// </summary>
    internal bool _open;
    /// <summary>
    /// Becomes true on any correct assignment during a round and is reset when the next round
    /// starts.
    /// </summary>
    private bool _correctlyAssigned;
    public OnCorrectlyAssigned onCorrectlyAssigned;

    /// <summary>
    /// Setup runs in Awake so the size reference is found before Start registers slot sizes in it,
    /// and item callbacks are wired before anything can be dragged.
    /// </summary>
    private void Awake()
    {
        SetUpMiniGame();
    }

    /// <summary>
    /// Deactivates every item and hooks its drag start and end callbacks to this object, subscribes
    /// OnRaycastHit to the sibling RaycastChecker and finds the size reference; missing components
    /// only log an error here.
    /// </summary>
    internal virtual void SetUpMiniGame()
    {
        // Go through items to set up and manage
        if (_canvasSwitch == null)
        {
            ConDebug.LogError("No canvas switch assigned to InventoryMiniGame " + gameObject.name);
        }
        if (_itemsToAssign == null)
        {
            DraggableItem[] findings = GetComponentsInChildren<DraggableItem>();
            if (findings == null)
            {
                ConDebug.LogError("Couldn't find a DraggableItem under InventoryMiniGame! Name: " + gameObject.name);
            }
            else
            {
                foreach (DraggableItem item in findings)
                {
                    _itemsToAssign.Add(item);
                }
            }
        }
        if (_itemsToAssign != null)
        {
            foreach (DraggableItem item in _itemsToAssign)
            {
                item.gameObject.SetActive(false);
                // Plain assignment replaces any callback the item already had, so each item
                // reports only to this mini game.
                item.onStartedDraggingItem = OnBeginDrag;
                item.onEndDraggingItem = OnEndDrag;
            }
        }
        _raycaster = GetComponent<RaycastChecker>();
        if (_raycaster == null)
        {
            ConDebug.LogError("InventoryMiniGame " + gameObject.name + " is missing a RaycastChecker component!");
        }
        else
        {
            _raycaster.onRaycastHit += OnRaycastHit;
        }
        _spriteSizeReference = GetComponent<ItemSpriteSizeReference>();
        if (_spriteSizeReference == null)
        {
            ConDebug.LogWarning("InventoryMiniGame " + gameObject.name + " is missing an item sprite size reference component!");
        }
        _sprites = new Dictionary<ItemID.ID, Sprite>();
    }

    /// <summary>
    /// Runs after every Awake, so each slot's SlotID has already been read from its ItemID
    /// component.
    /// </summary>
    private void Start()
    {
        // Loop and set up all grocery slots
        InventorySlot[] slots = GetComponentsInChildren<InventorySlot>();
        _slotsByID = new List<InventorySlot>();
        foreach (InventorySlot slot in slots)
        {
            // The instant colour avoids a start-up tween from the slot's authored colour.
            slot.UpdateColorInstant(_unselectedSlot);
            _slotsByID.Add(slot);
            RectTransform slotRect = slot.transform as RectTransform;
            if (slotRect != null && _spriteSizeReference != null)
            {
                // Registers each slot's rect width and height under its ID, so SetUpDraggableItem
                // can size an item for that ID like its slot.
                _spriteSizeReference.AddItemSize(slot.SlotID, new Vector2(slotRect.rect.width, slotRect.rect.height));
            }
        }
        if (_canvasSwitch != null)
        {
            // The canvas switch drives the open state: switching on opens the container, switching
            // off closes it and hides the items.
            _canvasSwitch.onSwitchOff += CloseContainer;
            _canvasSwitch.onSwitchOn += OpenContainer;
        }
    }

    /// <summary>
    /// Each frame while open and depleting, lowers nervosity and passes the MathUtils.MapZero
    /// result of current against starting nervosity to every unassigned slot; UpdateDistortion
    /// clamps it to 0..1.
    /// </summary>
    private void Update()
    {
        if (_open && _depleting)
        {
            _currentNervosity -= _depletionRate * Time.deltaTime;
            float normalized = MathUtils.MapZero(_currentNervosity, _maxStartingNervosity, 1);

            // Update all slots
            foreach (InventorySlot slot in _slotsByID)
            {
                if (slot.CanBeAssigned)
                {
                    slot.UpdateDistortion(normalized);
                }
            }
        }
    }

    /// <summary>
    /// Returns false without waiting if already open or if item setup fails. Otherwise clears the
    /// result flag, switches the canvas on and awaits until _open is false, which CloseContainer
    /// sets; the result is true if at least one item was assigned correctly meanwhile.
    /// </summary>
    public async YarnTask<bool> StartMiniGame(List<ItemID.ID> IDs)
    {
        if (!_open)
        {
            // Set up items
            if (SetUpDraggableItem(IDs))
            {
                _correctlyAssigned = false;
                _canvasSwitch.SwitchOn();
                ConDebug.Log("Waiting on mini game...");
                await YarnTask.WaitUntil(() => !_open);
                ConDebug.Log("Done waiting on minigame, returning result " + _correctlyAssigned + "...");
                return _correctlyAssigned;
            }
        }
        return false;
    }

    // Returns true if the setup went successfully
    private bool SetUpDraggableItem(List<ItemID.ID> IDs)
    {
        if (_itemsToAssign != null && IDs.Count <= _itemsToAssign.Count)
        {
            int i = 0;
            foreach (ItemID.ID id in IDs)
            {
                // Ensure we have a sprite for this
                if (!_sprites.ContainsKey(id))
                {
                    if (!TryLoadingSprite(id))
                    {
                        ConDebug.LogError("No sprite under the id " + id + " is saved in " + _resourcePath +
                            " and cannot be assigned to the Basket mini game.");
                        return false;
                    }
                }
                // Check for sizes
                if (_spriteSizeReference == null)
                {
                    ConDebug.LogError("InventoryMiniGame doesn't have a size ref component.");
                    return false;
                }
                Vector2 size = _spriteSizeReference.GetItemSize(id);
                // Vector2.zero is the size reference's value for an unknown ID.
                if (size == Vector2.zero)
                {
                    ConDebug.LogWarning("Item of id " + id + " doesn't have a set Vector2 size, check the " +
                        "setup of the size ref component to see if this item is missing.");
                    size = _spriteSizeReference.GetRandomItemSize();
                    if (size == Vector2.zero)
                    {
                        return false;
                    }
                }

                // Set it active
                DraggableItem item = _itemsToAssign[i];
                // An item still mid-drag from a previous round is reset before being reused.
                if (item.IsDragging)
                {
                    item.ResetItem();
                }
                item.gameObject.SetActive(true);
                item.ChangeImage(_sprites[id]);
                if (item.GetComponent<RectTransform>() != null)
                {
                    item.GetComponent<RectTransform>().sizeDelta = size;
                }
                item.CurrentItemID = id;
                i++;
            }
            // Reset selected item
            _selectedItem = null;
            if (_depleteNervosity)
            {
                _currentNervosity = _maxStartingNervosity;
                _depleting = true;
            }
            return true;
        }
        else
        {
            ConDebug.LogError("Not enough draggable items to assign!");
            return false;
        }
    }

    public void OpenContainer()
    {
        _open = true;
    }
    /// <summary>
    /// Closing ends StartMiniGame's wait. If depletion was running it stops and unassigned slots
    /// are set back to 1, the top of UpdateDistortion's range; then every item is released from
    /// dragging and hidden.
    /// </summary>
    public virtual void CloseContainer()
    {
        // Reset items
        _open = false;
        if (_depleting)
        {
            _depleting = false;
            foreach (InventorySlot slot in _slotsByID)
            {
                if (slot.CanBeAssigned)
                {
                    slot.UpdateDistortion(1);
                }
            }
        }
        foreach (DraggableItem item in _itemsToAssign)
        {
            if (item.IsDragging)
            {
                item.ResetItem();
            }
            if (item.gameObject.activeSelf)
            {
                item.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// A pointer entering this object during a drag half-fades the dragged item and starts
    /// raycasting for slots; leaving reverses both.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_selectedItem != null && _selectedItem.IsDragging)
        {
            _selectedItem.ChangeImageOpacity(0.5f);
            if (_raycaster != null)
            {
                _raycaster.ToggleRaycaster(true);
            }
        }
    }
    /// <summary>
    /// On exit the focused slot is also un-highlighted and forgotten, so a drop outside cannot
    /// assign to it.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (_selectedItem != null && _selectedItem.IsDragging)
        {
            _selectedItem.ChangeImageOpacity(1f);
            if (_raycaster != null)
            {
                _raycaster.ToggleRaycaster(false);
            }
            if (_currentSlot != null)
            {
                UpdateSlotColor(true, _currentSlot);
                _currentSlot = null;
            }
        }
    }

    /// <summary>
    /// Picks one assignable slot from RaycastChecker hits during a drag: hits resolve to slots
    /// directly or through an InventorySlotExtraRaycastTarget, and the candidate closest to the
    /// pointer wins. An empty hit list drops the current focus instead.
    /// </summary>
    public void OnRaycastHit(List<GameObject> hits)
    {
        if (_selectedItem != null)
        {
            if (hits == null || hits.Count == 0)
            {
                // If we lost sight of that slot, remove it from the focused slot and set it to dark
                if (_currentSlot != null)
                {
                    UpdateSlotColor(true, _currentSlot);
                    _currentSlot = null;
                }
                return;
            }

            InventorySlot currentSlot = _currentSlot;
            // The focused slot competes with its current distance, so a new hit must be strictly
            // closer to take over.
            float distance = currentSlot != null ? GetDistanceBetweenMouseAndSlot(currentSlot) : Mathf.Infinity;

            foreach (GameObject hit in hits)
            {
                InventorySlot grocerySlot = hit.GetComponent<InventorySlot>();
                var extraTarget = hit.GetComponent<InventorySlotExtraRaycastTarget>();
                if (grocerySlot == null && extraTarget != null)
                {
                    grocerySlot = extraTarget.Slot;
                }

                if (grocerySlot != null && grocerySlot.CanBeAssigned)
                {
                    if (currentSlot != null)
                    {
                        // A slot reached through an extra target counts as distance 0, so it beats
                        // any other slot and is coloured as within the margin; this holds only
                        // once a slot is focused, since the first hit uses its real distance.
                        float dst = GetDistanceBetweenMouseAndSlot(grocerySlot);

                        // Favor the slot, not the item
                        if (extraTarget != null)
                        {
                            dst = 0;
                        }
                        if (dst < distance)
                        {
                            currentSlot = grocerySlot;
                            distance = dst;
                        }
                    }
                    else
                    {
                        // First hit, no conditionals
                        currentSlot = grocerySlot;
                        distance = GetDistanceBetweenMouseAndSlot(grocerySlot);
                    }
                }
            }

            // Even when the winner is the slot already focused, it is reset and recoloured, so its
            // colour follows the pointer's distance.
            if (currentSlot != null)
            {
                if (_currentSlot != null)
                {
                    // Remove highlight
                    UpdateSlotColor(true, _currentSlot);
                }
                _currentSlot = currentSlot;
                // Highlight new slot
                bool correctSlotForItem = _selectedItem.CurrentItemID == _currentSlot.SlotID || _currentSlot.SlotID == ItemID.ID.None;
                UpdateSlotColor(false, _currentSlot, distance, correctSlotForItem);
            }
        }
    }

    /// <summary>
    /// With old set, returns the slot to the idle colour; otherwise chooses by distance and match.
    /// E.g. with margin 10, distance 12 gives near even for a matching item, and distance 4 gives
    /// correct if matched, else wrong. The defaults, Infinity and false, yield the near colour.
    /// </summary>
    internal void UpdateSlotColor(bool old, InventorySlot slot, float dst = Mathf.Infinity, bool correctSlotForItem = false)
    {
        if (old)
        {
            slot.UpdateSlotColor(_unselectedSlot);
        }
        else
        {
            if (dst <= _errorMargin)
            {
                if (correctSlotForItem)
                {
                    slot.UpdateSlotColor(_correctlySelectedSlot);
                }
                else
                {
                    slot.UpdateSlotColor(_wronglySelectedSlot);
                }
            }
            else
            {
                slot.UpdateSlotColor(_nearSlot);
            }
        }
    }

    /// <summary>
    /// Measures from the pointer's current position to the rect's transform position, its pivot,
    /// not its nearest edge; a slot without a RectTransform gives Infinity, which never passes
    /// _errorMargin.
    /// </summary>
    internal float GetDistanceBetweenMouseAndSlot(InventorySlot slot)
    {
        RectTransform slotRect = slot.transform as RectTransform;
        if (slotRect != null)
        {
            return Vector2.Distance(Pointer.current.position.ReadValue(), slotRect.position);
        }
        else
        {
            ConDebug.LogError("GrocerySlot " + slot.name + " does not have a Rect Transform!!");
            return Mathf.Infinity;
        }
    }

    /// <summary>
    /// Drops on this object and on any slot through DroppedOnSlot share one evaluation; if both
    /// fire for one drop, the second finds _currentSlot null and only switches the raycaster off.
    /// </summary>
    public void OnDrop(PointerEventData eventData)
    {
        CalculateResultAndCleanUp();
    }

    // AKA OnDrop from the slot.
    public void DroppedOnSlot()
    {
        CalculateResultAndCleanUp();
    }

    // Handles internal logic, give slot the item, reset states, play sounds and update colors
    internal virtual void CalculateResultAndCleanUp()
    {
        ConDebug.Log("Calculating result.");
        // Dropped on slot
        if (_currentSlot != null)
        {
            ConDebug.Log("Current slot is not null, we need to see if its good.");
            // Assign if correct
            if (_selectedItem.CurrentItemID == _currentSlot.SlotID || _currentSlot.SlotID == ItemID.ID.None)
            {
                if (GetDistanceBetweenMouseAndSlot(_currentSlot) <= _errorMargin && _currentSlot.CanBeAssigned)
                {
                    // Assigned!
                    _currentSlot.AssignItem(_sprites[_selectedItem.CurrentItemID]);
                    if (onCorrectlyAssigned != null)
                    {
                        onCorrectlyAssigned(_selectedItem.CurrentItemID);
                    }
                    _selectedItem.ResetItem();
                    _selectedItem.gameObject.SetActive(false);
                    ResetDraggingItemAndListCanvas();

                    PlayDropSound();

                    _correctlyAssigned = true;
                }
                else
                {
                    UpdateSlotColor(true, _currentSlot);
                }
            }
            else
            {
                UpdateSlotColor(true, _currentSlot);
            }
            _currentSlot = null;
        }
        if (_raycaster != null)
        {
            _raycaster.ToggleRaycaster(false);
        }
    }

    // Allows the container to remain flexible about containing many types of groceries
    private bool TryLoadingSprite(ItemID.ID id)
    {
        Sprite resource = Resources.Load<Sprite>(_resourcePath + id.ToString());
        if (resource != null)
        {
            _sprites.Add(id, resource);
            return true;
        }
        return false;
    }

    internal void PlayDropSound()
    {
        if (_dropSound != null)
        {
            _dropSound.PlaySound();
        }
    }

    // Called by draggable item
    public async void OnEndDrag(DraggableItem item)
    {
        if (_selectedItem != item)
        {
            ConDebug.LogError("End drag called by a different item than begin drag, this shouldn't happen! Caqched item " +
                (_selectedItem != null ? _selectedItem.name : "none") + ", called by item " + item.name);
        }
        if (_currentSlot != null)
        {
            ConDebug.Log("OnEndDrag called sooner than CalculateResultAndCleanUp, wait for it to finish.");
            await YarnTask.WaitUntil(() => _currentSlot == null);
        }
        ResetDraggingItemAndListCanvas();
    }

    /// <summary>
    /// Ends the drag state and makes the list canvas interactive and a raycast target again; runs
    /// after a correct drop and after every drag end.
    /// </summary>
    internal virtual void ResetDraggingItemAndListCanvas()
    {
        ConDebug.Log("Resetting internal.");
        _selectedItem = null;
        if (_listCanvas != null)
        {
            _listCanvas.blocksRaycasts = true;
            _listCanvas.interactable = true;
        }
    }

    // Called by draggable item
    public bool OnBeginDrag(DraggableItem item)
    {
        if (_selectedItem != null)
        {
            ConDebug.LogWarning("InventoryMiniGame " + gameObject.name + " is already dragging one draggableitem.");
        }
        ConDebug.Log("Registering drag on item " + item.name);
        // Set item to dragging
        _selectedItem = item;
        // Set stuff that is going to be dragging under
        if (_listCanvas != null)
        {
            _listCanvas.blocksRaycasts = false;
            _listCanvas.interactable = false;
        }
        return true;
    }

    /// <summary>
    /// Resets the object to its natural state.
    /// </summary>
    public virtual YarnTask ResetObject()
    {
        _canvasSwitch.SwitchOff();
        return YarnTask.CompletedTask;
    }

    public virtual ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }
}
