using UnityEngine;

public class MushroomID : ItemID
{
    // Enums for Mushroom Items
    // The values must match the mushroom entries in ItemID.ID
    public enum Mushroom
    {
        /// <summary>
        /// Conversion is a cast, so these numbers must equal ID.Boletus and ID.Russula.
        /// </summary>
        Boletus = 20,
        Russula = 21
    }
    
    [SerializeField]
    private Mushroom _id;

    public override ID GetID()
    {
        return GetIDFromMushroom(_id);
    }
    
    public static ID GetIDFromMushroom(Mushroom id)
    {
        return (ID)id;
    }

    /// <summary>
    /// An id outside 20 to 21 yields a Mushroom value with no named member.
    /// </summary>
    public static Mushroom GetMushroomFromID(ID id)
    {
        return (Mushroom)id;
    }

}
