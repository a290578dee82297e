/*
 * Provides two helpers: an extension that rebuilds a LayoutGroup immediately, and a formatter that
 * joins clothing styles into one string.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class GeneralUtils
{   

    public static void Relayout(this LayoutGroup layout)
    {
        // The immediate rebuild runs twice in a row on the same RectTransform.
        LayoutRebuilder.ForceRebuildLayoutImmediate(layout.GetComponent<RectTransform>());
        LayoutRebuilder.ForceRebuildLayoutImmediate(layout.GetComponent<RectTransform>());
    }

    /// <summary>
    /// Example: a list of two styles A and B gives "A, B". A null or empty list logs an error and
    /// returns "".
    /// </summary>
    public static string PrintStyles(List<ClothingID.ClothingStyle> list)
    {
        string result = "";
        if (list != null && list.Count > 0)
        {
            for (int i = 0; i < list.Count; i++)
            {
                result += list[i].ToString();
                // Every element except the last is followed by a separator.
                if (i != list.Count - 1)
                {
                    result += ", ";
                }
            }
        }
        else
        {
            ConDebug.LogError("Trying to print an empty/non existing list of styles!");
        }

        return result;
    }
}
