/*
 * Points an extra raycast hit area at the InventorySlot it stands for.
 */
using UnityEngine;

public class InventorySlotExtraRaycastTarget : MonoBehaviour
{
    [SerializeField] private InventorySlot _slot;

    public InventorySlot Slot
    {
        get
        {
            return _slot;
        }
    }
}
