/*
 * Runs a drag-and-drop basket mini game. A Yarn command picks a grocery, loads its sprite from
 * Resources and shows it as the draggable item, then fades the basket in and disables player
 * control through the game state machine. During a drag, RaycastChecker hits feed OnRaycastHit,
 * which tracks and tints the slot nearest the pointer. Leaving the basket, OnDrop and
 * DroppedOnSlot all end in CalculateResultAndCleanUp, which fills the slot and strikes the
 * hand-list entry only on a matching id within the error margin. Nervosity counts down while open
 * and drives slot distortion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.InputSystem;
using Yarn.Saliency;

/// <summary>
/// Slots are keyed by grocery id in _slotsByID and removed once filled, so that dictionary's count
/// is the number of groceries still to place.
/// </summary>
public class GroceryDragNDrop : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IDropHandler, IResettable
{
    [SerializeField] private GameStateMachine _gsm;
    [SerializeField] private CanvasGroup _canvasGroup;

    [SerializeField] private float _alphaFadeDuration = 0.1f;

    [SerializeField, Tooltip("Item that the player has to drag into the correct slot.")]
    private DraggableItem _itemToAssign;

    [SerializeField, Tooltip("How much off center can the player be for the assignment to count.")]
    private float _errorMargin = 10f;

    [SerializeField] private float _depletionRate = 1f;

    private RaycastChecker _raycaster;
    /// <summary>
    /// Slot currently nearest the pointer during a drag, or null; every result calculation clears
    /// it.
    /// </summary>
    private GrocerySlot _currentSlot;
    private Dictionary<Groceries, GrocerySlot> _slotsByID;
    /// <summary>
    /// Set by SetUpGroceryInHand; it keeps its last value after a successful drop until the next
    /// setup.
    /// </summary>
    private Groceries _groceryInHand;

    [Header("Colors")]
    [SerializeField] private Color _nearSlot;
    [SerializeField] private Color _correctlySelectedSlot;
    [SerializeField] private Color _unselectedSlot;


    [Header("Nervosity settings")]
    [SerializeField] private float _maxStartingNervosity;
    [SerializeField] private float _currentNervosity;
    private bool _depleting;
    private bool _open;

    [Header("Reference for items on list")]
    [SerializeField] private ChecklistEntry[] _checklist;
    [SerializeField] private DialogueInteraction _onFinishedList;

    [Header("Sprites for items")]
    [SerializeField] private string _resourcePath = "Sprites/Groceries/";
    /// <summary>
    /// Prefixed to a list entry's text when its grocery is placed; in TextMeshPro rich text this
    /// tag opens strikethrough.
    /// </summary>
    [SerializeField] private string _pickedUpTag = "<s>";
    private Dictionary<Groceries, Sprite> _sprites;

    [SerializeField, Tooltip("Size references for objects that aren't in the basket")]
    private GrocerySpriteSize[] _spriteSizesRef;
    /// <summary>
    /// Filled from _spriteSizesRef and then overwritten by each slot's rect size, so a slot's own
    /// size wins for groceries that have one.
    /// </summary>
    private Dictionary<Groceries, Vector2> _spriteSizes;

    [Serializable]
    public struct GrocerySpriteSize
    {
        public Groceries id;
        public Vector2 size;
    }

    [Header("Sounds")]
    [SerializeField] private SoundSource _dropSound;
    [SerializeField] private SoundSource _paperSound;

    [Header("Hand")]
    [SerializeField] private Transform _list;
    [SerializeField] private CanvasGroup _handCanvasGroup;
    [SerializeField] private GameObject _itemUIPrefab;
    /// <summary>
    /// Grocery id to its text on the hand-held list; filled only when both _list and _itemUIPrefab
    /// are set.
    /// </summary>
    private Dictionary<Groceries, TMP_Text> _itemsUI;

    private void Awake() {
        if (_gsm == null) {
            _gsm = FindAnyObjectByType<GameStateMachine>();
            if (_gsm == null) {
                ConDebug.LogError("Couldn't find game state machine in scene.");
            }
        }
        if (_canvasGroup == null) {
            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null) {
                ConDebug.LogError("No canvas group assigned to GroceryDragNDrop " + name);
            }
        }
        if (_itemToAssign == null) {
            _itemToAssign = GetComponentInChildren<DraggableItem>();
            if (_itemToAssign == null) {
                ConDebug.LogError("Couldn't find a DraggableItem under GroceryDragNDrop! Name: " + name);
            }
        }

        // The draggable stays hidden until a grocery is set up, and its begin-drag callback
        // switches off this canvas's raycast blocking.
        if (_itemToAssign != null) {
            _itemToAssign.gameObject.SetActive(false);
            _itemToAssign.onBeginDragEvent = OnBeginDrag;
        }

        _raycaster = GetComponent<RaycastChecker>();
        if (_raycaster == null) {
            ConDebug.LogError("GroceryDragNDrop " + name + " is missing a RaycastChecker component!");
        } else {
            _raycaster.onRaycastHit += OnRaycastHit;
        }

        // workaround, we should assign it in the editor
        if (_onFinishedList == null) {
            _onFinishedList = GetComponent<DialogueInteraction>();
        }
        

        // Slots must be children of this object; each starts in the unselected color.
        GrocerySlot[] slots = GetComponentsInChildren<GrocerySlot>();
        _slotsByID = new Dictionary<Groceries, GrocerySlot>();
        _spriteSizes = new Dictionary<Groceries, Vector2>();

        foreach (GrocerySpriteSize size in _spriteSizesRef) {
            _spriteSizes.Add(size.id, size.size);
        }

        foreach (GrocerySlot slot in slots) {
            slot.UpdateColorInstant(_unselectedSlot);

            // With duplicate ids the first slot is kept, but the later duplicate still overwrites
            // the size entry below.
            if (_slotsByID.ContainsKey(slot.GroceryId)) {
                ConDebug.LogWarning("Trying to add another Grocery slot of the same ID " + slot.GroceryId + " to the GroceryDragNDrop slot dictionary!");
            } else {
                _slotsByID.Add(slot.GroceryId, slot);
            }

            if (slot.transform is RectTransform trans) {
                _spriteSizes[slot.GroceryId] = new Vector2(trans.rect.width, trans.rect.height);
            }
        }

        _itemsUI = new Dictionary<Groceries, TMP_Text>();
        // Each checklist entry labels its slot and, when the list UI exists, spawns one text entry
        // tilted randomly between -3 and 3 degrees; an entry without a slot still gets a list
        // entry.
        foreach (ChecklistEntry item in _checklist) {
            if (_slotsByID.ContainsKey(item.itemID)) {
                _slotsByID[item.itemID].SetNameText(item.romaName);
            } else {
                ConDebug.LogError("Missing grocery slot for " + item.itemID);
            }

            // This creates the items on the grocery to do list.
            // If you make any changes on the setup of these items you have to change TownController.CheckIfItemExistsInList.
            if (_list != null && _itemUIPrefab != null) {
                GameObject newItem = Instantiate(_itemUIPrefab);
                newItem.transform.SetParent(_list, false);
                newItem.transform.SetAsLastSibling();
                TMP_Text uiText = newItem.GetComponent<TMP_Text>();
                if (uiText != null) {
                    uiText.text = item.romaName ?? "";
                }
                newItem.name = item.romaName;
                newItem.transform.localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-3f, 3f));

                // Add throws if _checklist repeats an itemID.
                _itemsUI.Add(item.itemID, uiText);
            }
        }
        
        // Sprites load lazily, on first use in SetUpGroceryInHand.
        _sprites = new Dictionary<Groceries, Sprite>();
    }

    // Start is called before the first frame update
    void Start()
    {
        // Instant hide: alpha goes straight to 0 with no tween, input is blocked and _open stays
        // false.
        ToggleBasket(false, true);
    }

    // Update is called once per frame
    void Update()
    {
        if (_open && _depleting) {
            // With _depletionRate 1 and a starting value of 10, nervosity reaches 0 after ten
            // seconds open; the result of MathUtils.MapZero against the starting maximum goes to
            // every remaining slot's distortion.
            _currentNervosity -= _depletionRate * Time.deltaTime;
            float nervosity = MathUtils.MapZero(_currentNervosity, _maxStartingNervosity, 1);
            foreach (var slot in _slotsByID) {
                slot.Value.UpdateDistortion(nervosity);
            }
        }
    }

    /// <summary>
    /// You would normally want to call this one from dialogue, for control over the item you want to set up.
    /// </summary>
    [Yarn.Unity.YarnCommand]
    public void Test() {
        // Uses the first remaining slot's id; with no slots left, First throws
        // InvalidOperationException.
        OpenGroceryBasket(_slotsByID.First().Key);
    }

    [Yarn.Unity.YarnCommand]
    public void OpenGroceryBasket(Groceries id) {
        // Setup runs only while closed, so a call while open neither swaps the item nor resets
        // nervosity.
        if (!_open && SetUpGroceryInHand(id)) {
            OpenGroceryBasket();
        }
    }

    private bool SetUpGroceryInHand(Groceries id) {
        // A sprite not yet cached is loaded from Resources; if that fails, nothing is shown and
        // the basket stays closed.
        if (!_sprites.ContainsKey(id)) {
            if (!TryLoadingSprite(id)) {
                ConDebug.LogError($"No sprite under the id {id} is saved in {_resourcePath} and cannot be assigned to the Basket mini game.");
                return false;
            }
        }

        // verifying if we even have a references for grocery sizes
        if (_spriteSizes == null) {
            Debug.LogError("GroceryDragNDrop doesn't have a dictionary of grocery sizes set up.");
            return false;
        }
        Vector2 size;
        // An id without a size falls back to a random known size instead of failing.
        if (!_spriteSizes.ContainsKey(id)) {
            ConDebug.LogWarning("Grocery of id " + id + " doesn't have a set Vector2 size, check the setup of GroceryDragNDrop to see if this grocery is missing.");
            size = _spriteSizes.RandomElement().Value;
        } else {
            size = _spriteSizes[id];
        }

        _itemToAssign.gameObject.SetActive(true);

        _itemToAssign.ChangeImage(
            _sprites[id]
        );
        if (_itemToAssign.GetComponent<RectTransform>() != null) {
            _itemToAssign.GetComponent<RectTransform>().sizeDelta = size;
        }
        _groceryInHand = id;
        // Each new grocery restarts nervosity at the maximum and starts depletion.
        _currentNervosity = _maxStartingNervosity;
        _depleting = true;

        return true;
    }

    [Yarn.Unity.YarnCommand]
    public void OpenGroceryBasket() {
        // Control is disabled before the basket fades in; CloseGroceryBasket reverts that state
        // change.
        if (_open) { return; }
        if (_gsm != null) {
            _gsm.ChangeGameState(GameStateMachine.GameState.DisabledControl);
        }
        PlayPaperSound();
        ToggleBasket(true);
    }

    public void CloseGroceryBasket() {
        if (!_open) { return; }
        if (_gsm != null) {
            _gsm.RevertGameState();
        }
        ToggleBasket(false);
        PlayPaperSound();

        // When depletion stops, each remaining slot's distortion is set to 1.
        if(_depleting) {
            _depleting = false;
            foreach (var slot in _slotsByID) {
                slot.Value.UpdateDistortion(1);
            }
        }

        // Closing starts the finished-list dialogue only once every slot has been filled and
        // removed.
        if (_onFinishedList != null && _slotsByID.Count <= 0) {
            _onFinishedList.Interact();
        }
    }

    private void ToggleBasket(bool basket, bool instant = false) {
        if (_canvasGroup != null) {
            // DOComplete finishes any running fade first, so a new toggle starts from the end
            // state of the previous one.
            _canvasGroup.DOComplete();
            if (instant) {
                _canvasGroup.alpha = basket ? 1 : 0;
            }
            if (basket && !instant) {
                _canvasGroup.DOFade(1, _alphaFadeDuration);
            }
            // Raycast and interaction flags switch at once even while the fade runs, so a closing
            // basket stops taking input immediately.
            _canvasGroup.blocksRaycasts = basket;
            _canvasGroup.interactable = basket;
            if (!basket && !instant) {
                _canvasGroup.DOFade(0, _alphaFadeDuration);
            }
        } else {
            // Without a canvas group the whole object is shown or hidden, and while it is inactive
            // Unity does not run Update.
            gameObject.SetActive(basket);
        }
        _open = basket;
    }

    
    public void OnPointerEnter(PointerEventData eventData) {
        // Pointer events matter only while the item is being dragged.
        if (_itemToAssign == null || !_itemToAssign.IsDragging) {
            return;
        }
        // Over the basket the dragged item turns half transparent, and raycasting starts feeding
        // OnRaycastHit.
        _itemToAssign.ChangeImageOpacity(.5f);

        if (_raycaster != null) {
            _raycaster.ToggleRaycaster(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        if (_itemToAssign == null || !_itemToAssign.IsDragging) {
            return;
        }
        _itemToAssign.ChangeImageOpacity(1f);
        // Leaving the basket mid-drag resolves the attempt just like a drop.
        CalculateResultAndCleanUp();
    }

    public void OnRaycastHit(List<GameObject> hits) {
        // An empty hit list resets the highlighted slot to the unselected color.
        if (hits == null || hits.Count == 0) {
            if (_currentSlot != null) {
                UpdateSlotColor(true, _currentSlot);
                _currentSlot = null;
            }
        }

        // Starts from the current slot, so a hit must be strictly nearer to replace it: current at
        // 12 and hit at 8 switches; a hit at 12 keeps the current slot.
        GrocerySlot slot = _currentSlot;
        float dst = slot != null ? GetDistanceBetweenMouseAndSlot(slot) : float.PositiveInfinity;
        foreach(var hit in hits) {
            GrocerySlot value = hit.GetComponent<GrocerySlot>();
            if(value != null) {
                if(slot != null) {
                    float tempDst = GetDistanceBetweenMouseAndSlot(value);
                    if (tempDst < dst) {
                        slot = value;
                        dst = tempDst;
                    }
                } else {
                    slot = value;
                    dst = GetDistanceBetweenMouseAndSlot(value);
                }
            }
        }

        if (slot != null) {
            if (_currentSlot != null) {
                UpdateSlotColor(true, _currentSlot);
            }
            _currentSlot = slot;
            // With _errorMargin 10, a slot 6 units away gets the correct color and one 14 units
            // away gets the near color.
            UpdateSlotColor(false, _currentSlot, dst);

        }
    }

    private void UpdateSlotColor(bool old, GrocerySlot slot, float dst = float.PositiveInfinity) {
        if (old) {
            slot.UpdateSlotColor(_unselectedSlot);
        } else {
            if (dst <= _errorMargin) {
                slot.UpdateSlotColor(_correctlySelectedSlot);
            } else {
                slot.UpdateSlotColor(_nearSlot);
            }
        }
    }

    private float GetDistanceBetweenMouseAndSlot(GrocerySlot slot) {
        if (slot.transform is RectTransform rect) {
            // Distance from the pointer's screen position to the slot's transform position, the
            // measure _errorMargin is compared against.
            return Vector2.Distance(Pointer.current.position.ReadValue(), rect.position);
        } else {
            ConDebug.LogError("GrocerySlot " + slot.name + " does not have a Rect Transform!!");
            // Infinity means a slot without a RectTransform never counts as within the margin.
            return float.PositiveInfinity;
        }
    }

    public void OnDrop(PointerEventData eventData) {
        CalculateResultAndCleanUp();
    }

    public void DroppedOnSlot(GrocerySlot slot) {
        CalculateResultAndCleanUp();
    }

    private void CalculateResultAndCleanUp() {
        if (_currentSlot != null) {
            // Success needs the right id and the pointer still within the margin, measured again
            // at the moment of release.
            if (_groceryInHand == _currentSlot.GroceryId && GetDistanceBetweenMouseAndSlot(_currentSlot) <= _errorMargin) {
                _currentSlot.AssignGrocery(_sprites[_groceryInHand]);
                // Removing the slot stops its distortion updates and counts toward finishing the
                // list.
                _slotsByID.Remove(_groceryInHand);

                _itemToAssign.ResetItem();
                _itemToAssign.gameObject.SetActive(false);
                PlayDropSound();

                // The matching ItemOld, found by the grocery's backing value, is marked as picked
                // up.
                ItemOld pickedItem = ItemOld.FindItem(_groceryInHand.GetBackingValue());
                if (pickedItem != null) {
                    pickedItem.PickUpItem();
                }

                if (_list != null && _itemsUI != null && _itemsUI.ContainsKey(_groceryInHand)) {
                    _itemsUI[_groceryInHand].text = _pickedUpTag + _itemsUI[_groceryInHand].text;
                }

            } else {
                // A wrong or imprecise drop only clears the highlight; the item is not deactivated
                // here.
                UpdateSlotColor(true, _currentSlot);
            }
            _currentSlot = null;
        }
        if (_raycaster != null) {
            _raycaster.ToggleRaycaster(false);
        }
        // Restores the input blocking that OnBeginDrag switched off.
        if (_canvasGroup != null) {
            _canvasGroup.blocksRaycasts = true;
            _canvasGroup.interactable = true;
        }
    }

    public void SetNameText(Groceries ID, string name) {
        if (_slotsByID.ContainsKey(ID)) {
            _slotsByID[ID].SetNameText(name);
        } else {
            ConDebug.LogWarning("GroceryDragNDrop doesn't have a slot for the id " + ID + ", and cannot assign the name " + name + " to it");
        }
    }

    private bool TryLoadingSprite(Groceries id) {
        // The path is the folder prefix plus the enum name: for a value named Bread,
        // "Sprites/Groceries/Bread".
        string path = _resourcePath + id.ToString();
        Sprite sprite = Resources.Load<Sprite>(path);
        ConDebug.Log("Trying to load sprite from path " + path);
        if(sprite != null) {
            _sprites.Add(id, sprite);
            return true;
        } else {
            return false;
        }
    }

    private void PlayDropSound() {
        if (_dropSound != null) {
            _dropSound.PlaySound();
        }
    }

    private void PlayPaperSound() {
        if (_paperSound != null) {
            _paperSound.PlaySound();
        }
    }

    public void OnBeginDrag() {
        if (_canvasGroup != null) {
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;
        }
    }
    
    /// <summary>
    /// Closes the basket and restores every entry of the grocery list in hand to its unchecked text.
    /// </summary>
    public Yarn.Unity.YarnTask ResetObject() {
        // Restores control and hides instantly only if the basket was open.
        if (_open) {
            if (_gsm != null) {
                _gsm.RevertGameState();
            }
            ToggleBasket(false, true);
            _depleting = false;
        }

        for (int i = 0; i < _checklist.Length; i++) {
            if (_list != null && _itemUIPrefab != null) {
                // The indexer expects every checklist id to have been added to _itemsUI in Awake.
                TMP_Text item = _itemsUI[_checklist[i].itemID];
                if (item == null) {
                    ConDebug.LogError("Error during reset in GroceryDragNDrop, when trying to reset grocery list in hand. " +
                        $"Item {_checklist[i].itemID} doesn't have an existing item object in UI, that should be at index {i}.");
                    break;
                }
                // Rewriting the plain name drops any picked-up prefix.
                item.text = _checklist[i].romaName ?? "";
            }
        }

        return Yarn.Unity.YarnTask.CompletedTask;
    }

    public ResetPriority GetPriority() {
        return ResetPriority.Normal;
    }
}
