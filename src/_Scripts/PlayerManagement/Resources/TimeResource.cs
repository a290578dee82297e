/*
 * Keeps a Time resource counted in seconds. A positive minute count set in the editor becomes
 * initialValue, so 3 minutes gives 180.
 */
using TMPro;
using UnityEngine;

public class TimeResource : Resource
{
    [Header("Time")]
    public TMP_Text debugText;
    public float initialValueInMinutes;
    
    private void OnValidate()
    {
        if (initialValueInMinutes > 0)
        {
            initialValue = initialValueInMinutes * 60;
        }
    }

    public override void OnResourceChanged(float val)
    {
        base.OnResourceChanged(val);
        if (debugText != null) debugText.text = val.ToString();
    }
}
