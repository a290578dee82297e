/*
 * Asset describing one clothing item: its type, a main and an off style, and a stat for each.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ClothingIDScriptable", menuName = "ScriptableObjects/GALBELIA/ClothingIDScriptable")]
public class ClothingIDScriptable : ScriptableObject
{
    public ClothingID.ClothingStyle mainStyle;
    public ClothingID.ClothingStyle offStyle;
    public ClothingID.ClothingType type;
    public int mainStat;
    public int offStat;
}
