/*
 * Base for interactions; Interactable's Start attaches each Interact to the event matching its
 * click type.
 */
using UnityEngine;

public abstract class Interaction : MonoBehaviour
{
    [SerializeField] protected Enums.ClickType _interactionType = Enums.ClickType.SingleClick;

    public Enums.ClickType InteractionType => _interactionType;
    
    public abstract void Interact();
}
