/*
 * Stores one sprite size per item id and returns it by id or picks one at random. Awake creates
 * the empty map that AddItemSize fills, skipping None ids. Lookups on an empty map or an unknown
 * id log and return Vector2.zero. The nested ClothingSpriteSize struct is not used by these
 * methods.
 */
using System.Collections.Generic;
using Yarn.Saliency;
using UnityEngine;

public class ClothingSizeReference : ItemSpriteSizeReference
{
    [System.Serializable]
    public struct ClothingSpriteSize
    {
        public ClothingID.ClothingType typeID;
        public Vector2 size;
    }

    Dictionary<ItemID.ID, Vector2> _spriteSizes;

    private void Awake()
    {
        _spriteSizes = new Dictionary<ItemID.ID, Vector2>();
    }

    public override void AddItemSize(ItemID.ID id, Vector2 size)
    {
        if (id == ItemID.ID.None)
        {
            return;
        }
        // Dictionary.Add throws on a repeated id, so each id can be registered only once.
        _spriteSizes.Add(id, size);
    }

    public override Vector2 GetItemSize(ItemID.ID id)
    {
        if (_spriteSizes == null || _spriteSizes.Count <= 0)
        {
            ConDebug.LogError("ClothingSizeRef has no sprite sizes.");
            return Vector2.zero;
        }
        else if (!_spriteSizes.ContainsKey(id))
        {
            ConDebug.LogWarning("No assigned size reference for clothing type " + id.ToString());
            return Vector2.zero;
        }

        return _spriteSizes[id];
    }

    public override Vector2 GetRandomItemSize()
    {
        if (_spriteSizes == null || _spriteSizes.Count <= 0)
        {
            ConDebug.LogError("ClothingSizeRef has no sprite sizes.");
            return Vector2.zero;
        }

        return _spriteSizes.RandomElement<KeyValuePair<ItemID.ID, Vector2>>().Value;
    }
}
