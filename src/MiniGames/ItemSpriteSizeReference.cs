/*
 * Abstract lookup of item display sizes by item ID, filled and queried by InventoryMiniGame.
 */
using UnityEngine;
using Yarn.Saliency;

public abstract class ItemSpriteSizeReference : MonoBehaviour
{
    public abstract Vector2 GetItemSize(ItemID.ID id);

    public abstract Vector2 GetRandomItemSize();

    public abstract void AddItemSize(ItemID.ID id, Vector2 size);
}
