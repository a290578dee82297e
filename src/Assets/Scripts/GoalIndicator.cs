/*
 * Moves a holder to a world position and shows its marker, or hides the marker and returns the
 * holder to the origin. If no marker is assigned, the first child is used.
 */
using UnityEngine;

public class GoalIndicator : MonoBehaviour
{
    [SerializeField] private GameObject _indicator;

    private void Awake()
    {
        // With no children there is nothing to fall back on, so _indicator stays as assigned.
        if (transform.childCount < 1)
        {
            ConDebug.LogError(
                $"Goal indicator is missing markers in children, {transform.childCount} should be 3");
            return;
        }

        if (_indicator == null)
        {
            _indicator = transform.GetChild(0).gameObject;
        }
    }

    public void ShowIndicator(Vector3 position)
    {
        if (_indicator == null)
        {
            return;
        }

        transform.position = position;
        _indicator.SetActive(true);
    }

    public void HideIndicator()
    {
        if (_indicator == null)
        {
            return;
        }

        transform.position = Vector3.zero;
        _indicator.SetActive(false);
    }
}
