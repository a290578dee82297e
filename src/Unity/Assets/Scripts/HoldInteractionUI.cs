/*
 * Base for hold-interaction indicators that start, track a position and end.
 */
using UnityEngine;

public abstract class HoldInteractionUI : MonoBehaviour
{
    public abstract void StartInteraction(Vector3 positon, float duration, float delay = 0);

    public abstract void UpdateInteraction(Vector3 position);

    public abstract void EndInteraction();
}
