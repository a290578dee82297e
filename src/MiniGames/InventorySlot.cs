/*
 * A drop target for InventoryMiniGame that reads its ID from an optional ItemID component, or None
 * without one. It forwards drops to the mini game on its parent, tweens highlight colours and
 * shows nervosity as a shader ripple or as transparency. Once AssignItem shows an item sprite,
 * colour and distortion updates are ignored until ResetObject restores the outline sprite, colour
 * and name.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;
using TMPro;
using Yarn.Unity;

[RequireComponent(typeof(Image))]
public class InventorySlot : MonoBehaviour, IDropHandler, IPointerEnterHandler, IResettable
{
    [SerializeField] private float _colorChangeDuration = 0.1f;

    private ItemID.ID _slotID;
    private Image _image;
    [SerializeField] private bool _hasNameTxt = true;
    private TMP_Text _nameTMP;

    /// <summary>
    /// Must be on the direct parent; without it drops are only logged.
    /// </summary>
    private InventoryMiniGame _miniGame;

    [Header("Distortion settings")]
    [SerializeField] private bool _shaderDistortion;
    [SerializeField] private Material _material;
    [SerializeField] private string _shaderReference = "_RippleStrength";
    [SerializeField] private float _maxDistortionVal = 15;

    internal bool _assigned;

    // Because this can be changed we need to hold a reference to reset the sprite back to its original sprite.
    private Sprite _originalOutlineSprite;

    public ItemID.ID SlotID
    {
        get
        {
            return _slotID;
        }
    }

    public bool CanBeAssigned
    {
        get
        {
            return !_assigned;
        }
    }


    private void Awake()
    {
        SetUpSlot();
    }

    internal virtual void SetUpSlot()
    {
        _image = GetComponent<Image>();
        _miniGame = transform.parent.GetComponent<InventoryMiniGame>();
        ItemID id = GetComponent<ItemID>();
        if (id != null)
        {
            _slotID = id.GetID();
        }
        else
        {
            _slotID = ItemID.ID.None;
        }
        if (_miniGame == null)
        {
            ConDebug.LogError("Parent of InventorySlot " + gameObject.name + " is missing a InventoryMiniGame component!");
        }
        // Distortion
        if (_shaderDistortion)
        {
            // Copies the material so setting the ripple on one slot leaves other images sharing it
            // untouched; this replaces any serialized _material.
            _material = _image.material = new Material(_image.material);
        }
        // Name tag
        if (_hasNameTxt)
        {
            _nameTMP = GetComponentInChildren<TMP_Text>();
            if (_nameTMP == null)
            {
                ConDebug.LogWarning("InventorySlot " + gameObject.name + " is missing a TMP_Text component in children for name tag.");
            }
            if (_slotID != ItemID.ID.None)
            {
                SetNameText(ItemID.GetRomaName(_slotID));
            }
        }

        _originalOutlineSprite = _image.sprite;
    }

    public void OnDrop(PointerEventData eventData)
    {
        ConDebug.Log("Dropped something on " + gameObject.name);
        if (_miniGame != null)
        {
            _miniGame.DroppedOnSlot();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        ConDebug.Log("Entered " + gameObject.name);
    }

    /// <summary>
    /// Kills any running tween so an older colour cannot overwrite the new one; alpha is kept so
    /// the transparency used for nervosity survives recolouring.
    /// </summary>
    public virtual void UpdateSlotColor(Color color)
    {
        if (_assigned)
        {
            return;
        }
        _image.DOKill();
        color.a = _image.color.a;
        _image.DOColor(color, _colorChangeDuration);
    }

    public void UpdateColorInstant(Color color)
    {
        if (_assigned)
        {
            return;
        }
        color.a = _image.color.a;
        _image.color = color;
    }


    /// <summary>
    /// Stops tweens and sets full white so the item sprite shows unmodified, and zeroes the ripple;
    /// later colour and distortion calls then return early.
    /// </summary>
    public void AssignItem(Sprite sprite)
    {
        _image.DOKill();
        _image.sprite = sprite;
        _image.color = Color.white;
        _assigned = true;

        if (_shaderDistortion && _material != null)
        {
            _material.SetFloat(Shader.PropertyToID(_shaderReference), 0);
        }
    }


    /// <summary>
    /// Values outside 0..1 are clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0. With shader
    /// distortion, 1 - val goes to MathUtils.MapZero with 1 and _maxDistortionVal and the result is
    /// written to the shader property; otherwise val becomes the image's transparency.
    /// </summary>
    public void UpdateDistortion(float val)
    {
        if (_assigned)
        {
            return;
        }
        // Clamp
        if (val > 1)
        {
            val = 1;
        }
        else if (val < 0)
        {
            val = 0;
        }

        if (_shaderDistortion && _material != null)
        {
            // Map
            val = MathUtils.MapZero(1 - val, 1, _maxDistortionVal);
            _material.SetFloat(Shader.PropertyToID(_shaderReference), val);
        }
        else
        {
            // I.e. fade it out.
            _image.SetTransparency(val);
        }
    }

    public void SetNameText(string name)
    {
        if (_hasNameTxt && _nameTMP != null)
        {
            _nameTMP.text = name;
        }
    }

    /// <summary>
    /// Prefixes a TextMeshPro strike-through tag with no closing tag, striking the whole name; each
    /// call adds another prefix until SetNameText replaces the text.
    /// </summary>
    public void CrossOutText()
    {
        if (_hasNameTxt && _nameTMP != null)
        {
            _nameTMP.text = "<s>" + _nameTMP.text;
        }
    }

    /// <summary>
    /// Resets the object to its natural state.
    /// </summary>
    public YarnTask ResetObject()
    {
        _image.DOKill();
        _image.sprite = _originalOutlineSprite;
        _image.color = Color.white;
        _assigned = false;

        if (_shaderDistortion && _material != null)
        {
            _material.SetFloat(Shader.PropertyToID(_shaderReference), 0);
        }
        SetNameText(ItemID.GetRomaName(SlotID));

        return YarnTask.CompletedTask;
    }


    public virtual ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }
}
