using Yarn.Unity;

// The variable storage that Yarn Spinner generates from the store's Yarn declarations.

/// <summary>
/// The groceries of the store, backed by numbers (the items' ids).
/// </summary>
public enum Groceries
{
    Flour = 0,
    Eggs = 1,
    Potatoes = 2,
    Butter = 3,
    Cabbage = 4,
    Onion = 5,
    Pepper = 6,
    Donut = 7,
    Roll = 8,
    Tomato = 9,
    Melon = 10,
    Apple = 11,
    Toast = 12,
    Salt = 13,
    Meat = 14,
    Milk = 15,
    Juice = 16,
    /// <summary>
    /// No member has value 17, so a stored 17 casts to an unnamed Groceries value.
    /// </summary>
    Cheese = 18
}

public static class GroceriesYarnEnumExtensions
{
    public static int GetBackingValue(this Groceries enumValue)
    {
        return (int)enumValue;
    }
}

public class StoreVariables : InMemoryVariableStorage
{
    /// <summary>
    /// $heldItem: the grocery the player holds.
    /// </summary>
    public Groceries HeldItem
    {
        // Yarn stores numbers as floats. An unset variable gives default, Flour, and the cast
        // truncates fractions: 3.7 gives Butter.
        get => TryGetValue("$heldItem", out float value) ? (Groceries)(int)value : default;
        set => SetValue("$heldItem", (float)value.GetBackingValue());
    }
}
