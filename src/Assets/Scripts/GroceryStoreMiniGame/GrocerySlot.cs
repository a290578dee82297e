using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Yarn.Unity;

[RequireComponent(typeof(Image))]
/// <summary>
/// Game object that represents a slot that you can drag items onto, usually a grocery.
/// </summary>
public class GrocerySlot : MonoBehaviour, IDropHandler, IPointerEnterHandler, IResettable
{
    [Header("Grocery setting")]
    [SerializeField]
    // The ID of the grocery this grocery slot represent
    private Groceries _groceryId;
    [HideInInspector]
    public Groceries GroceryId { get { return _groceryId; } }

    // The drag controller script for groceries if one can be moved over us
    private GroceryDragNDrop _dragNdrop;
    // The image component of this slot
    private Image _image;

    [Header("Distortion settings")]
    [SerializeField]
    // Whether to use a shader to add distortion in this slot
    private bool _shaderDistortion;
    [SerializeField]
    private float _colorChangeDuration = 0.1f;
    [SerializeField]
    // The reference to this shader properties
    private string _shaderReference = "_RippleStrength";
    [SerializeField]
    // The max distortion we can depict
    private float _maxDistortionVal = 15;
    /// <summary>
    /// This slot's own copy of the original material + the sprite mat.
    /// </summary>
    /// <value></value>
    [SerializeField]
    private Material _material;

    /// <summary>
    /// Tmp text for the name of the slot
    /// </summary>
    /// <value></value>
    private TMP_Text _nameTMP;
    /// <summary>
    /// Whether someone put an item here.
    /// </summary>
    /// <value></value>
    private bool _assigned;
    /// <summary>
    /// Original sprite to set back to during minigame restart
    /// </summary>
    private Sprite _originalOutlineSprite;
    void Awake()
    {
        _image = GetComponent<Image>();
        // The drag controller must sit on the direct parent; without it drops are logged and
        // ignored.
        _dragNdrop = transform.parent.GetComponent<GroceryDragNDrop>();

        // Tell us this grocery slot is doing nothing if we dont find a drop script
        if(_dragNdrop == null)
        {
            ConDebug.LogError("Parent of GrocerySlot " + name + " is missing a GroceryDragNDrop component!");
        }

        if(_shaderDistortion)
        {
            // A private material copy keeps distortion changes on this slot only.
            _material = new Material(_image.material);
            _image.material = _material;
        }

        _nameTMP = GetComponentInChildren<TMP_Text>();
        if (_nameTMP == null)
        {
            ConDebug.LogWarning("Grocery slot " + name + " is missing a TMP_Text component in children for name tag.");
        }

        // Kept so ResetObject can restore the outline after AssignGrocery swaps the sprite.
        _originalOutlineSprite = _image.sprite;
    }

    // When we drop something on this grocery slot from the player
    public void OnDrop(PointerEventData eventData)
    {
        ConDebug.Log("Dropped something on " + name);
        if(_dragNdrop != null)
        {
            _dragNdrop.DroppedOnSlot(this);
        }
    }

    // When we enter with the player
    public void OnPointerEnter(PointerEventData eventData)
    {
        ConDebug.Log("Entered " + name);
    }

    /// <summary>
    /// Change the color of the sprite of the slot
    /// </summary>
    /// <param name="color"></param>
    public void UpdateSlotColor(Color color)
    {
        // Once a grocery is assigned the slot ignores color changes.
        if (_assigned)
            return;

        // dotween does not chain colors correctly, so we kill it here to make sure 
        // to not mess with the transparency (we are already using DO for this due to aesthetics)
        _image.DOKill();
        // Important for opacity
        color.a = _image.color.a; // Need to do this cause we are using dotween
        _image.DOColor(color, _colorChangeDuration);
    }

    /// <summary>
    /// Changes the color instantly
    /// </summary>
    /// <param name="color"></param>
    public void UpdateColorInstant(Color color)
    {
        if (_assigned)
            return;

        color.a = _image.color.a;
        _image.color = color;
    }

    public void AssignGrocery(Sprite sprite)
    {
        // Kills pending color tweens so an unfinished fade cannot tint the assigned sprite.
        _image.DOKill();
        _image.sprite = sprite;
        _image.color = Color.white;
        _assigned = true;

        // Update distortion back to normal
        if(_shaderDistortion && _material != null)
        {
            // Clears the ripple so the assigned sprite shows undistorted.
            _material.SetFloat(Shader.PropertyToID(_shaderReference), 0);
        }
    }

    /// <summary>
    /// Updates the value of distortion (shader).
    /// 1 - max transparency (opaque),
    /// 0 - no transparency (not opaque). (AND RIPPLE DISTORTION IF SHADERDISTORTION IS TRUE!)
    /// </summary>
    /// <param name="val"></param>
    public void UpdateDistortion(float val)
    {
        // Do not do this if item has been assigned.
        if (_assigned)
            return;

        // Clamps val to the range 0 to 1 before it is used for either distortion or transparency.
        if (val > 1)
        {
            val = 1;
        }
        else if (val < 0)
        {
            val = 0;
        }

        // No distortion if we are completely transparent
        if(_shaderDistortion && _material != null)
        {
            // Map to shader distortion val instead, invert it cause 1 means transparent
            // and that should mean no shader distortion.
            val = MathUtils.MapZero(1 - val, 1, _maxDistortionVal);
            _material.SetFloat(Shader.PropertyToID(_shaderReference), val);
        }
        else
        {
        // Change transparency instead.
            _image.SetTransparency(val);
        }
    }

    public void SetNameText(string name)
    {
        if(_nameTMP != null)
        {
            _nameTMP.text = name;
        }
    }

    /// <summary>
    /// Returns to the state after Awake: outline sprite, white tint, unassigned, no ripple. It
    /// completes synchronously.
    /// </summary>
    public YarnTask ResetObject()
    {
        _image.DOKill();
        _image.sprite = _originalOutlineSprite;
        _image.color = Color.white;
        _assigned = false;
        
    // Update distortion back to normal
        if(_shaderDistortion && _material != null)
        {
            _material.SetFloat(Shader.PropertyToID(_shaderReference), 0);
        }

        return YarnTask.CompletedTask;
    }

    public ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }
}
