using UnityEngine;

/// <summary>
/// Helper class containing data about how to approach camera during the dialogue, as well as switching on/off if the camera should bee tracking something or not.
/// </summary>
public class DialogueCameraTarget : MonoBehaviour {
    /// <summary>
    /// Optional offset from camera target to be set. Useful with setting different character to be focused.
    /// </summary>
    [SerializeField] private Vector3 _offset;
    /// <summary>
    /// Holds reference to what to track with camera.
    /// </summary>
    [SerializeField] private Transform _cameraTarget;
    /// <summary>
    /// Indicator wether to track the target or not.
    /// </summary>
    [SerializeField] private bool _trackTarget;

    /// <summary>
    /// Function wich sets new offset that should be applied each frame when tracking camera target.
    /// </summary>
    /// <param name="offset"></param>
    public void SetOffset(Vector3 offset) {
        // The offset is added in world space and is not rotated with the target.
        _offset = offset;
    }

    /// <summary>
    /// Function which resets the camera target.
    /// </summary>
    /// <param name="cameraTarget"></param>
    public void SetCameraTarget(Transform cameraTarget) {
        string parent = (cameraTarget == null) ? "null" : cameraTarget.name + ", " + (cameraTarget.parent == null ? "null" : cameraTarget.parent.name);
        ConDebug.Log("Setting camera target to " + parent);
        _cameraTarget = cameraTarget;
    }

    /// <summary>
    /// Function which switches on and off the tracking behaviour (but updates anyway).
    /// </summary>
    /// <param name="toggle"></param>
    public void ToggleTracking(bool toggle) {
        _trackTarget = toggle;
        // Updating right away places the object in the same frame as the toggle, not one frame
        // later. Turning tracking off leaves the object where it last was.
        UpdatePosition();
    }

    private void Update() {
        UpdatePosition();
    }

    /// <summary>
    /// Function which tracks the target and applies new position accordingly.
    /// </summary>
    private void UpdatePosition() {
        if (_trackTarget && _cameraTarget != null) {
            transform.position = _cameraTarget.position + _offset;
        }
    }
}
