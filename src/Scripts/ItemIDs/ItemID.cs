/*
 * Base component that gives each item a shared ID, an optional sub ID and an owning inventory;
 * subclasses override these getters.
 */
using UnityEngine;

public abstract class ItemID : MonoBehaviour
{
    /// <summary>
    /// Groceries follow None in declaration order (Flour 0 to Cheese 18), while other categories
    /// take fixed numbers so subclass enums can cast straight across.
    /// </summary>
    public enum ID
    {
        None = -1,
        Flour, Eggs, Potatoes, Butter,
        Cabbage, Onion, Pepper, Donut,
        Roll, Tomato, Melon, Apple, Toast,
        Salt, Meat, Milk, Juice, Basket,
        Cheese,
        
        //"number gaps" for the next Item categories
        Boletus = 20,
        Russula = 21,
        Head = 25,
        Top = 26,
        Bottom = 27,
        Shoes = 28
    }

    /// <summary>
    /// Styles number from 1, so clothing style enums cast directly.
    /// </summary>
    public enum SubID
    {
        None = -1,
        Pajamas = 1,
        Hike,
        Traditional,
        SmartCasual,
        EGirl,
        BrandClothes
    }

    public virtual ID GetID()
    {
        return ID.None;
    }

    public virtual SubID GetSubID()
    {
        return SubID.None;
    }


    /// <summary>
    /// Returns the inventory id that the item belongs to
    /// </summary>
    /// <returns></returns>
    public virtual Inventory.InventoryID GetInventoryID()
    {
        return Inventory.InventoryID.None;
    }
    
    /// <summary>
    /// Only some groceries have a name here; any other ID, including None, returns an empty string.
    /// </summary>
    public static string GetRomaName(ID id)
    {
        switch (id)
        {
            case ID.Flour: return "polohr. aro";
            case ID.Eggs: return "jandro";
            case ID.Potatoes: return "phuvale";
            case ID.Butter: return "čhil";
            case ID.Cabbage: return "šutľi armin";
            case ID.Cheese: return "siros";
            case ID.Onion: return "purum";
            case ID.Pepper: return "pepros";
            default: return "";
        }
    }
}
