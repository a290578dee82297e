/*
 * Asset describing one character: its ID, the colors used for its dialogue and storyteller text,
 * and a localized display name.
 */
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
[CreateAssetMenu(fileName = "CharacterScriptableObject", menuName = "ScriptableObjects/GALBELIA/CharacterScriptableObject")]
public class CharacterScriptableObject : ScriptableObject {
    public CharacterID.ID id;

    [Tooltip("What color should their dialogue have?")]
    public Color dialogueColor;

    [Tooltip("Mostly only used by main characters")]
    public Color storytellerColor;
    
    public LocalizedString localizedName;
}
