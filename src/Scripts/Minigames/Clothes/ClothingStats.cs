using System.Collections.Generic;
using System.Text;

/// <summary>
/// Class used to hold the stats of the currently equipped set of clothes on the player.
/// </summary>
public class ClothingStats
{
    /// <summary>
    /// Each style's value is the sum of the main and off stats of the equipped garments that carry
    /// that style.
    /// </summary>
    Dictionary<ClothingID.ClothingStyle, int> _attributeStats;
    Dictionary<ClothingID.ClothingType, ClothingID> _equippedClothes;

    public ClothingStats()
    {
        _attributeStats = new Dictionary<ClothingID.ClothingStyle, int>();
        _equippedClothes = new Dictionary<ClothingID.ClothingType, ClothingID>();
    }

    /// <summary>
    /// Get the highest stat attributes associated with the currently equipped attributes (could be more than one), 
    /// or null if no clothing has been equipped yet.
    /// </summary>
    public List<ClothingID.ClothingStyle> GetHighestAttributes()
    {
        List<ClothingID.ClothingStyle> clothingStyles = null;

        if (_attributeStats != null && _attributeStats.Count > 0)
        {
            clothingStyles = new List<ClothingID.ClothingStyle>();

            // The maximum starts at 0, so totals of 0 or below never raise it. For {A: 0, B: -1}
            // this returns [A]; for {A: -2} it returns an empty list, not null.
            int highestStat = 0;

            foreach(KeyValuePair<ClothingID.ClothingStyle, int> c in _attributeStats)
            {
                if (c.Value > highestStat)
                {
                    highestStat = c.Value;
                }
            }

            foreach (KeyValuePair<ClothingID.ClothingStyle, int> c in _attributeStats)
            {
                if (c.Value == highestStat)
                {
                    clothingStyles.Add(c.Key);
                }
            }
        }

        return clothingStyles;
    }

    /// <summary>
    /// Get all the current relevant attribute stats.
    /// </summary>
    public Dictionary<ClothingID.ClothingStyle, int> GetCurrentStats()
    {
        // This returns the live dictionary, so any change a caller makes alters these stats.
        return _attributeStats;
    }

    /// <summary>
    /// Equip a new piece of clothing, either replacing an existing one in its type slot or adding to the slot.
    /// </summary>
    public void EquipClothing(ClothingID garment)
    {
        // Each type holds one garment, and equipping a type again replaces the garment rather than
        // adding to it.
        ClothingID.ClothingType clothingSlot = garment.GetClothingType();
        if (_equippedClothes.ContainsKey(clothingSlot))
        {
            /* 
             * Remove the old clothing, especially necessary in the case of outfit sets
             * where the second attribute counts as a main attribute.
             */
            ClothingID previousGarment = _equippedClothes[clothingSlot];
            // The old stats are subtracted, but the entries stay. Swapping A(3) for B(3) leaves
            // {A: 0, B: 3}, and A still counts in ties at 0.
            ClothingID.ClothingStyle mainAttributeA = previousGarment.GetClothingStyle();
            ClothingID.ClothingStyle offAttributeA = previousGarment.GetOffClothingStyle();
            if (_attributeStats.ContainsKey(mainAttributeA))
            {
                _attributeStats[mainAttributeA] -= previousGarment.GetMainStat();
            }
            else
            {
                ConDebug.LogError(string.Format(
                    "Somehow, clothingStats had {0} of type {1} equipped without having this attribute be calculated.",
                    mainAttributeA, clothingSlot));
            }

            if (_attributeStats.ContainsKey(offAttributeA))
            {
                _attributeStats[offAttributeA] -= previousGarment.GetOffStat();
            }
            else
            {
                ConDebug.LogError(string.Format(
                    "Somehow, clothingStats had {0} of type {1} equipped without having its off attribute {2} calculated.",
                    mainAttributeA, clothingSlot, offAttributeA));
            }
        }
        // The removal above reads the previous garment's stats from this stored copy, not from the
        // object passed in.
        _equippedClothes[clothingSlot] = garment.ShallowCopy();


        // If the main and off styles are equal, both stats land in one entry: main 2 plus off 1
        // gives +3.
        ClothingID.ClothingStyle mainAttribute = garment.GetClothingStyle();
        ClothingID.ClothingStyle offAttribute = garment.GetOffClothingStyle();

        // Save new attribute stats for the main attribute.
        if (_attributeStats.ContainsKey(mainAttribute))
        {
            _attributeStats[mainAttribute] += garment.GetMainStat();
        } 
        else
        {
            _attributeStats[mainAttribute] = garment.GetMainStat();
        }

        // Save new attribute stats for the off attribute.
        if (_attributeStats.ContainsKey(offAttribute))
        {
            _attributeStats[offAttribute] += garment.GetOffStat();
        }
        else
        {
            _attributeStats[offAttribute] = garment.GetOffStat();
        }
    }

    /// <summary>
    /// Prints all the clothes.
    /// </summary>
    public string DebugPrintCurrentStats()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.AppendLine("____");
        stringBuilder.AppendLine("Currently equipped:");
        foreach (KeyValuePair<ClothingID.ClothingType, ClothingID> e in _equippedClothes)
        {
            stringBuilder.AppendLine(string.Format("Slot {0}: {1}", e.Key, e.Value.GetClothingStyle()));
        }
        stringBuilder.AppendLine("Stats of the current equip:");
        foreach (KeyValuePair<ClothingID.ClothingStyle, int> e in _attributeStats)
        {
            stringBuilder.AppendLine(string.Format("{0}: {1}", e.Key, e.Value));
        }
        stringBuilder.AppendLine("____");

        return stringBuilder.ToString();
    }
}
