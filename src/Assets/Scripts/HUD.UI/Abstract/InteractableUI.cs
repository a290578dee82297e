/*
 * Sets the contract for interaction UI objects. Subclasses must implement setup, visibility and
 * alpha easing, highlighting, positioning, sprite changes and reset. DeleteUI is the only
 * behaviour written here.
 */
using UnityEngine;

public abstract class InteractableUI : MonoBehaviour
{
    public abstract void SetUp(Transform position);
    public abstract void SetUp(Transform position, Interactable inter);
    public abstract Interactable Interactable();
    public abstract void SetUpAlpha(float alpha, int easeExponent);
    public abstract void SetUpVisibilityChange(float duration);
    public abstract void Interact();
    public abstract void Click();
    public abstract void ToggleHighlight(bool toggle);
    public abstract void ToggleVisibility(bool toggle);
    public abstract bool UpdatePosition();
    public abstract void UpdateInteractable();
    public abstract void UpdateVisibility(float visibility);
    public abstract void ChangeSprite(Sprite sprite);
    public abstract float LowestAlpha();

    public abstract int EasePow();

    public abstract void ResetUI();

    /// <summary>
    /// Destroys the whole GameObject, not only this component; Unity carries out the destruction
    /// after the current update loop.
    /// </summary>
    public void DeleteUI()
    {
        Destroy(gameObject);
    }
}
