using System.Collections;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Collider))]
public class InteractableObject : MonoBehaviour
{
    [Header("Interaction Settings")]
    public float interactionDistance = 2f; // Distance from the player to interact

    public GameObject selectionDecalPrefab; // Decal prefab to instantiate when selected
    [Header("Selection Decal Fade")]
    public float selectionDecalFadeDuration = 1f; // Duration to destroy the decal after deselection

    public UnityEvent onInteract; // Event to which scripts can subscribe
    private GameObject selectionDecalInstance;
    /// <summary>
    /// Shared by all instances, so only one object is recorded as selected at a time. Select
    /// overwrites it without deselecting the previous one.
    /// </summary>
    private static InteractableObject currentSelected;

    public void Select()
    {
        currentSelected = this;
        // Repeated Select calls keep the existing decal instead of stacking new ones.
        if (selectionDecalPrefab != null && selectionDecalInstance == null)
        {
            selectionDecalInstance = Instantiate(selectionDecalPrefab, transform.position, Quaternion.identity, transform);
        }
    }

    public void Deselect()
    {
        if (selectionDecalInstance != null)
        {
            Animator animator = selectionDecalInstance.GetComponent<Animator>();
            if (animator != null)
            {
                animator.SetTrigger("FadeOut");
            }
            // an inactive object (deselected from OnDisable) can't run the coroutine, so the decal goes at once
            if (gameObject.activeInHierarchy) StartCoroutine(DestroyAfterDelay(selectionDecalInstance, selectionDecalFadeDuration));
            else Destroy(selectionDecalInstance);
            // Cleared at once, so a Select during the fade spawns a fresh decal while the old one
            // fades out.
            selectionDecalInstance = null;
        }
        if (currentSelected == this)
        {
            currentSelected = null;
        }
    }

    private IEnumerator DestroyAfterDelay(GameObject obj, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The decal may already be gone, for example destroyed together with its parent.
        if (obj != null)
        {
            Destroy(obj);
        }
    }

    public void Interact()
    {
        // Invokes all subscribed event-handlers.
        onInteract?.Invoke();
        Debug.Log($"Interacted with {gameObject.name}");
    }

    private void OnDisable()
    {
        Deselect();
    }
}
