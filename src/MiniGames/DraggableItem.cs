using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The base for an item that can be dragged and dropped on other objects
/// </summary>
[RequireComponent(typeof(Image))]
public class DraggableItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    // Delegate when dragging started, used in some components
    public delegate void OnBeginDragEvent();
    // Delegate when dragging started but can be cancelled
    public delegate bool OnBeginDragging(DraggableItem draggableItem); 
    // Delegate when dragging stopped, used in some cmponents
    public delegate void OnEndDragging(DraggableItem draggableItem);
    // The position this item starts in
    [SerializeField]
    private Vector2 _startingPosition;
    // The image component of the object
    internal Image _image;
    // Whether this object is currently being dragging
    private bool _isDragging;
    public bool IsDragging { get { return _isDragging; } private set { _isDragging = value; } }
    // The event to be invoked when the object starts being dragged
    public OnBeginDragEvent onBeginDragEvent;
    // Reference to the rect transform to control setting the startPosition
    private RectTransform _rectTrans;
    // ID this item represents
    private ItemID.ID _currentItemID;
    public ItemID.ID CurrentItemID { get { return _currentItemID; } set { _currentItemID = value; } }
    // Event to check if this item can be dragged
    public OnBeginDragging onStartedDraggingItem;
    // Event for dragging has been completed
    public OnEndDragging onEndDraggingItem;

    /// <summary>
    /// Invoked when this object is <b>first</b> dragged by the player.
    /// </summary>
    /// <param name="eventData"></param>
    public virtual void OnBeginDrag(PointerEventData eventData)
    {
        ConDebug.Log("Begin dragging.");
        bool canStartDrag = false;
        // With no handler, every drag is allowed. A handler returning false leaves IsDragging
        // false, so OnDrag and OnEndDrag ignore the rest of that gesture.
        if(onStartedDraggingItem != null)
        {
            canStartDrag = onStartedDraggingItem(this);
        }
        else
        {
            canStartDrag = true;
        }

        if(canStartDrag)
        {
            ConDebug.Log($"We can start dragging this item!");
            // Since we're being dragged, we don't want to be raycasted, so we can see potential drop zones underneath
            _image.raycastTarget = false;
            IsDragging = true;
            // Invoke the event
            if (onBeginDragEvent != null)
            {
                onBeginDragEvent();
            }
        }
    }

    /// <summary>
    /// Invoked when this object is dragged by the player.
    /// </summary>
    /// <param name="eventData"></param>
    public virtual void OnDrag(PointerEventData eventData)
    {
        // Make sure we're actually dragging
        if(IsDragging)
        {
            // Update our position with the mouse/finger position
            transform.DOMove(eventData.position, 0.1f);
        }
    }

    /// <summary>
    /// Invoked when this object has finished being dragged by the player.
    /// </summary>
    /// <param name="eventData"></param>
    public virtual void OnEndDrag(PointerEventData eventData)
    {
        // Make sure we're actually dragging
        if(IsDragging)
        {
            ConDebug.Log("Ended dragging.");
            // Reset our position
            ResetItem();
            // Invoke the event
            if(onEndDraggingItem != null)
                onEndDraggingItem(this);
        }
    }

    /// <summary>
    /// <b>Snaps</b> the draggable back to its starting position.
    /// </summary>
    public virtual void ResetItem()
    {
        // Finishes any running move or fade tween first. Otherwise a pending move tween would
        // overwrite the snapped position afterwards.
        transform.DOComplete();
        
        // Must use the same space that SetUpDraggable used to store _startingPosition.
        if(_rectTrans != null)
        {
            _rectTrans.anchoredPosition = _startingPosition;
        }
        else
        {
            transform.position = _startingPosition;
        }
        _image.raycastTarget = true;
        IsDragging = false;
        // Any partial alpha is restored to opaque white, which also drops any tint.
        if(_image.color.a < 1)
            _image.color = Color.white;
        
        ConDebug.Log("Reset item in draggable item: " + name);
    }

    void Awake()
    {
        SetUpDraggable();
    }

    /// <summary>
    /// Overwrites the serialized _startingPosition with the current position. If the item is moved
    /// after Awake, this must run again or resets snap to the old spot.
    /// </summary>
    internal virtual void SetUpDraggable()
    {
        _rectTrans = this.transform as RectTransform;

        if(_rectTrans != null)
        {
            _startingPosition = _rectTrans.anchoredPosition;
        }
        else
        {
            _startingPosition = transform.position;
        }
        _image = GetComponent<Image>();
    }

    public void ChangeImageOpacity(float alpha)
    {
        // A ResetItem during this 0.1 second fade jumps it straight to the target alpha.
        _image.DOFade(alpha, 0.1f);
    }

    public void ChangeImage(Sprite sprite)
    {
        _image.sprite = sprite;
    }
}
