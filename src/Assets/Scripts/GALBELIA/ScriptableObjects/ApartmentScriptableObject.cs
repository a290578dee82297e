/*
 * Asset holding an apartment's description, as plain text and an optional localized string, plus
 * its sprite; ExpandableApartmentButton reads these to fill its images and description.
 */
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "ApartmentScriptableObject", menuName = "ScriptableObjects/GALBELIA/ApartmentScriptableObject")]
public class ApartmentScriptableObject : ScriptableObject
{
    [TextArea]
    [Tooltip("Plain text fallback when no Localized String is assigned.")]
    public string text;

    [Tooltip("Localized text. Takes priority over the plain text field in the ExpandableApartmentButton.cs.")]
    public LocalizedString localizedText;

    [Tooltip("Apartment image shown on the expanded button")]
    public Sprite image;
}
