/*
 * Maps a serialized grocery choice to the shared item ID and places every grocery in the basket
 * inventory.
 */
using UnityEngine;

public class GroceryID : ItemID
{ 
    /// <summary>
    /// Order must match the first entries of ItemID.ID, because conversion is a plain cast: Cheese
    /// is 18 in both.
    /// </summary>
    public enum Grocery
    {
        Flour, Eggs, Potatoes, Butter,
        Cabbage, Onion, Pepper, Donut,
        Roll, Tomato, Melon, Apple, Toast,
        Salt, Meat, Milk, Juice, Basket,
        Cheese
    }

    [SerializeField]
    private Grocery _id;

    public override ID GetID()
    {
        return GetIDFromGrocery(_id);
    }

    public override Inventory.InventoryID GetInventoryID()
    {
        return Inventory.InventoryID.GroceryBasket;
    }
    
    public static ID GetIDFromGrocery(Grocery ID)
    {
        return (ID)ID;
    }

    public static Grocery GetGroceryFromID(ID ID)
    {
        return (Grocery)ID;
    }

}
