/*
 * Keeps a screen-space UI element over a world object: each frame it projects the object's world
 * position through the main camera and moves this transform to that screen point.
 */
using UnityEngine;

public class UIPositionFromObjectInScene : MonoBehaviour
{
    public Transform objectInWorld;

    private Camera _camera;
    private Vector3 _cachedPos;

    private void Start()
    {
        _camera = Camera.main;

        if (objectInWorld == null)
        {
            ConDebug.LogError($"Object {name} is missing a reference to the object from which it should take its position.");
        }
    }

    private void Update()
    {
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        if (objectInWorld == null)
            return;

        // The camera is fetched again here, because Camera.main can still be null in Start; until
        // a main camera exists, the element does not move.
        if (_camera == null)
        {
            _camera = Camera.main;
            if (_camera == null)
                return;
        }

        var screenPos = _camera.WorldToScreenPoint(objectInWorld.position);

        // The assignment is skipped when the projected point has not changed since the last write.
        if (_cachedPos == screenPos)
            return;

        transform.position = screenPos;
        _cachedPos = screenPos;
    }
}
