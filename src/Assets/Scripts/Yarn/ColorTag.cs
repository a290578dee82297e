using UnityEngine;

/// <summary>
/// A markup tag and the colour its speaker's name gets.
/// </summary>
[System.Serializable]
public class ColorTag
{
    /// <summary>
    /// Matched against the names of a line's markup attributes.
    /// </summary>
    public string tag;
    public Color color;
}
