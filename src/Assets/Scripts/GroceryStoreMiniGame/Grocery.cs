using UnityEngine;

/// <summary>
/// For a checklist for a not-yet-defined purpose.
/// </summary>
public class Grocery : ItemOld
{
    [SerializeField] Groceries _groceryId;

    private void Awake()
    {
        _id = _groceryId.GetBackingValue();
        DialogueInteraction dialogue = GetComponent<DialogueInteraction>();
        if (dialogue != null)
        {
            // The enum member's name is used as the dialogue node name, so the two must match.
            dialogue.SetNode(_groceryId.ToString());
        }
    }
}
