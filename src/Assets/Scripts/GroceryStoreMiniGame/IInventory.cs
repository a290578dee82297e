/// <summary>
/// Something that items can be added to.
/// </summary>
public interface IInventory
{
    /// <summary>
    /// Returns whether the item was accepted.
    /// </summary>
    bool AddItem(ItemOld item);
}
