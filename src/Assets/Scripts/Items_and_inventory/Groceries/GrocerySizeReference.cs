/*
 * Supplies grocery display sizes by item id through the ItemSpriteSizeReference base type. Awake
 * fills a dictionary from the serialized list, casting each GroceryID.Grocery to ItemID.ID, and
 * AddItemSize can extend it. The getters return Vector2.zero when the dictionary is empty or lacks
 * the id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Saliency;

public class GrocerySizeReference : ItemSpriteSizeReference
{
    [Serializable]
    public struct GrocerySpriteSize
    {
        public GroceryID.Grocery id;
        public Vector2 size;
    }

    [SerializeField, Tooltip("Size references for objects that aren't in the basket")]
    private GrocerySpriteSize[] _spriteSizesRef;

    private Dictionary<ItemID.ID, Vector2> _spriteSizes;

    private void Awake() {
        // Entries added through AddItemSize before Awake are kept; a serialized id already present
        // then makes Add throw.
        if (_spriteSizes == null) {
            _spriteSizes = new Dictionary<ItemID.ID, Vector2>();
        }
        foreach (GrocerySpriteSize size in _spriteSizesRef) {
            _spriteSizes.Add((ItemID.ID)size.id, size.size);
        }
    }

    public override Vector2 GetItemSize(ItemID.ID id) {
        if (_spriteSizes == null || _spriteSizes.Count <= 0) {
            ConDebug.LogError("GrocerySizeRef has no sprite sizes setup, this error shouldnt happen, check code."); return Vector2.zero;
        }
        // An unknown id logs a warning and returns zero, with no fallback size.
        if (!_spriteSizes.ContainsKey(id)) {
            ConDebug.LogWarning("No assigned size reference in component GrocerySizeReference for grocery " + id.ToString() + ".");
            return Vector2.zero;
        } else {
            return _spriteSizes[id];
        }
    }

    public override void AddItemSize(ItemID.ID id, Vector2 size) {
        if (_spriteSizes == null) {
            _spriteSizes = new Dictionary<ItemID.ID, Vector2>();
        }
        // Add throws if the id already has a size.
        _spriteSizes.Add(id, size);
    }

    public override Vector2 GetRandomItemSize() {
        if (_spriteSizes == null || _spriteSizes.Count <= 0) {
            ConDebug.LogError("GrocerySizeRef has no sprite sizes setup, this error shouldnt happen, check code."); return Vector2.zero;
        }
        return _spriteSizes.RandomElement().Value;
    }
}
