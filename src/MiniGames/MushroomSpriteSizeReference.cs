using System.Collections.Generic;
using UnityEngine;
using Yarn.Saliency;

// Root container for all mushrooms the player can pick from.
// Needed for size reference for all potential starting items that can be picked.
public class MushroomSpriteSizeReference : ItemSpriteSizeReference
{
    [System.Serializable]
    public struct MushroomSpriteSize
    {
        public MushroomID.Mushroom id;
        public Vector2 size;
    }

    [SerializeField, Tooltip("Size references for objects that aren't in the basket")] 
    private MushroomSpriteSize[] _spriteSizesRef;
    private Dictionary<ItemID.ID, Vector2> _spriteSizes;

    private void Awake()
    {
        if (_spriteSizes == null)
        {
            _spriteSizes = new Dictionary<ItemID.ID, Vector2>();
        }
        foreach (MushroomSpriteSize mushroom in _spriteSizesRef)
        {
            // The cast relies on each MushroomID value matching the ItemID value of the same
            // mushroom. Dictionary.Add throws if the array lists an ID twice.
            _spriteSizes.Add((ItemID.ID)mushroom.id, mushroom.size);
        }
    }

    /// <summary>
    /// InventoryMiniGame.Start calls this for every slot. None is ignored; any other ID logs a
    /// warning and is still added, and an ID already present throws.
    /// </summary>
    public override void AddItemSize(ItemID.ID id, Vector2 size)
    {
        if (id == ItemID.ID.None)
        {
            return;
        }
        ConDebug.LogWarning("Unexpected behaviour in MushroomSpriteSizeReference. Should not be receiveng any valid sizes from the InventoryMiniGame." +
            "Trying to add " + id.ToString() + " of size " + size + ".");
        if (_spriteSizes == null) 
        {
            _spriteSizes = new Dictionary<ItemID.ID, Vector2>();
        }
        _spriteSizes.Add(id, size);
    }

    public override Vector2 GetItemSize(ItemID.ID id)
    {
        // Returns Vector2.zero when the ID is missing, which callers read as no size.
        if (_spriteSizes != null && _spriteSizes.Count > 0)
        {
            if (_spriteSizes.ContainsKey(id))
            {
                return _spriteSizes[id];
            }
            else
            {
                ConDebug.LogWarning("No assigned size reference in component MushroomSizeRef for mushroom " + id.ToString() + ".");
                return Vector2.zero;
            }
        }
        else
        {
            ConDebug.LogError("MushroomSizeRef has no sprite sizes setup, this error shouldnt happen, check code.");
            return Vector2.zero;
        }
    }

    // This is used in case we're sureee that there's gonna be a drag item there. It's a simple solution but it may come bite me in the butt later.
    public override Vector2 GetRandomItemSize()
    {
        // Any one stored size, used as a fallback when an item's own size is missing.
        if (_spriteSizes != null && _spriteSizes.Count > 0)
        {
            return _spriteSizes.RandomElement().Value;
        }
        else
        {
            ConDebug.LogError("MushroomSizeRef has no sprite sizes setup, this error shouldnt happen, check code.");
            return Vector2.zero;
        }
    }
}
