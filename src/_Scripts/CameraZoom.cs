/*
 * Smoothly zooms one camera in response to player input or to Set* calls. It moves a target value
 * and eases the lens toward it with Mathf.SmoothDamp each frame. Awake picks the mode
 * (orthographic size, field of view or focal length) from the Camera and decides whether writes go
 * to the Cinemachine lens or to the Camera itself. Update merges all inputs into one signed delta
 * and shifts the matching target within its limits. Once the lens is within 0.001 of the target it
 * stops working until new input arrives or a setter clears the settled flag.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Camera zoom controller with smooth damping.
/// Supports:
///  - orthographic size zoom
///  - perspective Field of View (FOV) zoom
///  - perspective physical-camera focal length zoom (physical camera mode)
/// Inputs handled: mouse scroll wheel, right gamepad stick up/down, touchscreen pinch.
/// Cinemachine: if a CinemachineCamera is attached, use it's lens properties instead of the camera itself.
/// </summary>
public class CameraZoom : MonoBehaviour
{
    [Header("Orthographic limits")]
    [SerializeField] float minZoom = 1.5f;   // orthographic size
    [SerializeField] float maxZoom = 3.5f;   // orthographic size

    [Header("Perspective limits (degrees)")]
    [Tooltip("Minimum FOV (zoomed in). Default: 7.5")]
    [SerializeField] float minFov = 7.5f;
    [SerializeField] float maxFov = 60f;

    [Header("Physical Camera limits (mm)")]
    [Tooltip("Minimum focal length (zoomed out).")]
    [SerializeField] float minFocalLength = 10f;
    [Tooltip("Maximum focal length (zoomed in).")]
    [SerializeField] float maxFocalLength = 200f;

    [Header("Speeds / sensitivity")]
    [SerializeField] float mouseWheelSensitivity = 0.25f;
    [SerializeField] float pinchSensitivity = 0.005f;
    [SerializeField] float stickSensitivity = 1.5f;
    [SerializeField] float smoothTime = 0.18f;

    [Header("Perspective tuning")]
    [Tooltip("Scale applied to accumulated delta when modifying FOV (higher => faster FOV change).")]
    [SerializeField] float fovSensitivity = 10f;
    [Tooltip("Scale applied to accumulated delta when modifying focal length (higher => faster focal length change).")]
    [SerializeField] float focalLengthSensitivity = 50f;

    [Header("Behavior")]
    [SerializeField] bool useUnscaledTime = true;

    /// <summary>
    /// When false, Update does nothing, so input is ignored and any unfinished smoothing halts
    /// where it is; setters called with immediate still write the lens.
    /// </summary>
    public bool ThisCameraIsActive = true;
    
    Camera _camera;
    CinemachineCamera _cinCamera;

    bool _isOrthographic;
    bool _isPhysicalCamera;
    /// <summary>
    /// Cached once in Awake and used for every focal-length conversion on the plain Camera path;
    /// the Cinemachine path reads the lens sensor height instead.
    /// </summary>
    float _sensorSizeY; // in mm; from camera.sensorSize.y

    // internal damping helpers
    float targetSize;
    /// <summary>
    /// The targets hold where the lens is heading; each velocity is SmoothDamp's state for its
    /// target, must persist across frames, and is zeroed whenever the value settles or is set
    /// immediately.
    /// </summary>
    float sizeVelocity;
    float targetFov;
    float fovVelocity;
    float targetFocalLength;
    float focalLengthVelocity;

    // touch pinch tracking
    float prevPinchDistance;
    bool hadPinchLastFrame;

    /// <summary>
    /// True once the lens has reached its target; Update then returns early until input arrives or
    /// a setter resets it.
    /// </summary>
    bool _isSettled;

    /// <summary>
    /// Set when the Camera and the CinemachineCamera share this object; every write then goes to
    /// the Camera instead of the Cinemachine lens.
    /// </summary>
    bool _brokenCinCam = false;

    void Awake()
    {
        _camera = GetComponent<Camera>();
        _cinCamera = GetComponent<CinemachineCamera>();
        
        if (_camera != null && _cinCamera != null)
        {
            _brokenCinCam = true;
        }
        
        // Without a Camera on this object the main camera is used, so the component can sit on a
        // Cinemachine camera object.
        if (_camera == null)
            _camera = Camera.main;

        if (_camera == null)
        {
            ConDebug.LogWarning("Couldnt find camera??");
            // Leaving _camera null makes Update and every setter return immediately.
            return;
        }

        // Mode flags are read only here, so switching the camera between orthographic, perspective
        // or physical later is not picked up, except that the Cinemachine path rereads
        // IsPhysicalCamera from the lens.
        _isOrthographic = _camera.orthographic;
        _isPhysicalCamera = _camera.usePhysicalProperties;
        _sensorSizeY = _camera.sensorSize.y;

        if (_isOrthographic)
        {
            targetSize = _camera.orthographicSize;
        }
        else
        {
            // Targets start from the current lens so the first update does not jump; for example,
            // a 60° FOV with a 24 mm sensor height converts to about 20.8 mm before clamping to
            // 10–200 mm. Orthographic cameras seed only targetSize, and perspective ones only the
            // FOV and focal targets.
            targetFov = Mathf.Clamp(_camera.fieldOfView, minFov, maxFov);
            targetFocalLength = Mathf.Clamp(Camera.FieldOfViewToFocalLength(_camera.fieldOfView, _sensorSizeY), minFocalLength, maxFocalLength);
        }
    }

    void OnEnable()
    {
        // Clearing pinch state stops a distance recorded before the component was disabled from
        // causing a jump on the first pinch frame, and clearing _isSettled lets one smoothing pass
        // run.
        prevPinchDistance = 0f;
        hadPinchLastFrame = false;
        _isSettled = false;
    }

    void Update()
    {
        if (_camera == null || !ThisCameraIsActive) return;

        // With unscaled time, zoom and smoothing keep working when Time.timeScale is 0.
        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        float deltaInput = GatherInputDelta(dt);

        if (deltaInput != 0f) _isSettled = false; // input cancels settled state
        // The settled check comes after input gathering so that pinch tracking stays current even
        // while the camera is at rest.
        if (_isSettled) return;

        if (_isOrthographic) UpdateOrthographic(deltaInput, dt);
        else UpdatePerspective(deltaInput, dt);
    }

    /// <summary>
    /// Gathers inputs from mouse wheel, gamepad right stick and touchscreen pinch and returns a single delta value.
    /// Positive delta => zoom out (increase orthographic size / fov, decrease focal length).
    /// </summary>
    float GatherInputDelta(float dt)
    {
        float inputDelta = 0f;
        Mouse mouse = Mouse.current;
        Gamepad gamepad = Gamepad.current;
        Touchscreen touchscreen = Touchscreen.current;

        // Mouse scroll (vertical)
        if (mouse != null)
        {
            float scrollY = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scrollY) > Mathf.Epsilon)
            {
                // Scroll is a per-frame amount and is not scaled by dt; scrolling up by 1 gives
                // -0.25, which shrinks the orthographic size by 0.25 and zooms in.
                inputDelta -= scrollY * mouseWheelSensitivity;
            }
        }

        // Gamepad right stick vertical
        if (gamepad != null)
        {
            float stickY = gamepad.rightStick.ReadValue().y;
            // Stick values within 0.05 of centre are ignored.
            if (Mathf.Abs(stickY) > 0.05f)
            {
                // The stick acts as a rate, so it is multiplied by dt: full up (1) at dt 0.02 adds
                // -1.5 × 0.02 = -0.03 per frame.
                inputDelta -= stickY * stickSensitivity * dt;
            }
        }

        // Touchscreen pinch (two touches)
        if (touchscreen != null)
        {
            // Count touch controls:
            int touchCount = touchscreen.touches.Count;

            if (touchCount >= 2)
            {
                var t0 = touchscreen.touches[0];
                var t1 = touchscreen.touches[1];

                // Ensure both touches are pressed/active
                if (t0 != null && t1 != null && t0.press.isPressed && t1.press.isPressed)
                {
                    Vector2 p0 = t0.position.ReadValue();
                    Vector2 p1 = t1.position.ReadValue();
                    float dist = Vector2.Distance(p0, p1);
                    
                    // The first frame of a pinch only records the distance, so no delta is
                    // produced until a previous distance exists.
                    if (hadPinchLastFrame)
                    {
                        float deltaDistPx = prevPinchDistance - dist; // positive when fingers get closer (zoom out)
                        // Example: fingers moving from 300 px to 290 px apart give 10 × 0.005 =
                        // 0.05, a small zoom out.
                        inputDelta += deltaDistPx * pinchSensitivity;
                    }
                    
                    prevPinchDistance = dist;
                    hadPinchLastFrame = true;
                }
                else
                {
                    hadPinchLastFrame = false; // a lifted finger ends the pinch; the touch array is always full
                }
            }
            else
            {
                hadPinchLastFrame = false;
                prevPinchDistance = 0f;
            }
        }

        return inputDelta;
    }

    void UpdateOrthographic(float delta, float dt)
    {
        // update target
        if (delta != 0f)
        {
            // Deltas accumulate into the target, so several quick scroll steps add up before the
            // lens catches up; clamping here keeps the target inside minZoom..maxZoom.
            targetSize = Mathf.Clamp(targetSize + delta, minZoom, maxZoom);
        }

        // Apply smoothing: if cinemachine attached, write to lens.orthographicSize
        if (_cinCamera != null && !_brokenCinCam)
        {
            float current = _cinCamera.Lens.OrthographicSize;
            // SmoothDamp receives dt explicitly so the chosen time base drives the easing;
            // smoothTime is roughly the time taken to reach the target.
            float newVal = Mathf.SmoothDamp(current, targetSize, ref sizeVelocity, smoothTime, Mathf.Infinity, dt);
            _cinCamera.Lens.OrthographicSize = newVal;
            
            // Within 0.001 the velocity is dropped and the controller settles; the value is left
            // where SmoothDamp put it rather than snapped to the target.
            if (Mathf.Abs(newVal - targetSize) < 0.001f)
            {
                sizeVelocity = 0f;
                _isSettled = true;
            }
        }
        else
        {
            float current = _camera.orthographicSize;
            float newVal = Mathf.SmoothDamp(current, targetSize, ref sizeVelocity, smoothTime, Mathf.Infinity, dt);
            _camera.orthographicSize = newVal;
            
            if (Mathf.Abs(newVal - targetSize) < 0.001f)
            {
                sizeVelocity = 0f;
                _isSettled = true;
            }
        }
    }

    void UpdatePerspective(float delta, float dt)
    {
        if (_cinCamera != null && !_brokenCinCam)
        {
            // Use Cinemachine's lens properties.
            var cam = _cinCamera;
            // Physical mode is read from the Cinemachine lens every frame, not from the flag
            // cached in Awake.
            bool cinPhysical = cam != null ? cam.Lens.IsPhysicalCamera : _isPhysicalCamera;

            // Update target based on delta
            if (delta != 0f)
            {
                if (cinPhysical)
                {
                    // Focal length moves opposite to delta because a longer lens zooms in: delta
                    // 0.25 lowers this target by 0.25 × 50 = 12.5 mm, while the FOV branch would
                    // raise its target by 2.5°.
                    targetFocalLength = Mathf.Clamp(targetFocalLength - (delta * focalLengthSensitivity), minFocalLength, maxFocalLength);
                }
                else
                {
                    targetFov = Mathf.Clamp(targetFov + (delta * fovSensitivity), minFov, maxFov);
                }
            }

            if (cam != null)
            {
                if (cinPhysical)
                {
                    // Only FieldOfView is written, so the focal length is derived from it each
                    // frame, eased in millimetres and converted back using the lens sensor height.
                    float sensor = cam.Lens.PhysicalProperties.SensorSize.y;
                    float currentFocal = Camera.FieldOfViewToFocalLength(cam.Lens.FieldOfView, sensor);
                    float newFocal = Mathf.SmoothDamp(currentFocal, targetFocalLength, ref focalLengthVelocity, smoothTime, Mathf.Infinity, dt);
                    cam.Lens.FieldOfView = Camera.FocalLengthToFieldOfView(newFocal, sensor);
                    
                    // Settling compares focal lengths, so the 0.001 threshold is in millimetres
                    // rather than degrees.
                    if (Mathf.Abs(newFocal - targetFocalLength) < 0.001f)
                    {
                        focalLengthVelocity = 0f;
                        _isSettled = true;
                    }
                }
                else
                {
                    float currentFov = cam.Lens.FieldOfView;
                    float newFov = Mathf.SmoothDamp(currentFov, targetFov, ref fovVelocity, smoothTime, Mathf.Infinity, dt);
                    cam.Lens.FieldOfView = newFov;
                    
                    if (Mathf.Abs(newFov - targetFov) < 0.001f)
                    {
                        fovVelocity = 0f;
                        _isSettled = true;
                    }
                }
            }
        }
        else
        {
            // No Cinemachine: operate on the Camera component directly.
            // Update target
            if (delta != 0f)
            {
                if (_isPhysicalCamera)
                {
                    targetFocalLength = Mathf.Clamp(targetFocalLength - (delta * focalLengthSensitivity), minFocalLength, maxFocalLength);
                }
                else
                {
                    targetFov = Mathf.Clamp(targetFov + (delta * fovSensitivity), minFov, maxFov);
                }
            }

            // This path uses the mode flags and sensor height cached in Awake.
            if (_isPhysicalCamera)
            {
                // compute current focal length from current fov
                ApplyFocalLengthToCamera(dt);
            }
            else
            {
                ApplyFovToCamera(dt);
            }
        }
    }

    void ApplyFovToCamera(float dt)
    {
        float current = _camera.fieldOfView;
        float newVal = Mathf.SmoothDamp(current, targetFov, ref fovVelocity, smoothTime, Mathf.Infinity, dt);
        _camera.fieldOfView = newVal;
        
        if (Mathf.Abs(newVal - targetFov) < 0.001f)
        {
            fovVelocity = 0f;
            _isSettled = true;
        }
    }

    void ApplyFocalLengthToCamera(float dt)
    {
        // Convert current FOV -> focal length using this camera's sensor size and target focal length toward it.
        float currentFocal = Camera.FieldOfViewToFocalLength(_camera.fieldOfView, _sensorSizeY);
        float newFocal = Mathf.SmoothDamp(currentFocal, targetFocalLength, ref focalLengthVelocity, smoothTime, Mathf.Infinity, dt);
        // Easing happens on focal length and only the resulting FOV is stored, so the camera's own
        // focal length setting is never written directly.
        float newFov = Camera.FocalLengthToFieldOfView(newFocal, _sensorSizeY);
        _camera.fieldOfView = newFov;
        
        if (Mathf.Abs(newFocal - targetFocalLength) < 0.001f)
        {
            focalLengthVelocity = 0f;
            _isSettled = true;
        }
    }

    /// <summary>
    /// Directly set zoom. If cinemachine present (not on the Camera's own object), sets lens properties.
    /// - For orthographic cameras: size -> orthographicSize (clamped to minZoom..maxZoom)
    /// - For perspective + cinemachine physical: size -> focalLength (clamped to minFocalLength..maxFocalLength)
    /// - For perspective + cinemachine non-physical: size -> fieldOfView (clamped to minFov..maxFov)
    /// - For perspective non-cin physical camera: size -> focalLength (clamped)
    /// - For perspective non-cin non-physical camera: size -> fieldOfView (clamped)
    /// </summary>
    public void SetZoom(float size, bool immediate = false)
    {
        // Setting a target clears the settled flag so that Update eases toward it; with immediate,
        // the lens is written at once, the velocity is cleared and the flag is set again so that
        // Update leaves it alone.
        if (_camera == null) return;

        if (_isOrthographic)
        {
            targetSize = Mathf.Clamp(size, minZoom, maxZoom);
            _isSettled = false;
            
            if (immediate)
            {
                sizeVelocity = 0f;
                if (_cinCamera != null && !_brokenCinCam)
                {
                    _cinCamera.Lens.OrthographicSize = targetSize;
                }
                else
                {
                    _camera.orthographicSize = targetSize;
                }
                _isSettled = true;
            }
        }
        else
        {
            // Physical mode comes from the Cinemachine lens when writes go there and from the
            // Awake flag otherwise; size is read in millimetres for physical lenses and in degrees
            // otherwise.
            bool cinPhysical = _cinCamera != null && !_brokenCinCam ? _cinCamera.Lens.IsPhysicalCamera : _isPhysicalCamera;
            _isSettled = false;

            if (cinPhysical)
            {
                targetFocalLength = Mathf.Clamp(size, minFocalLength, maxFocalLength);
                if (immediate)
                {
                    focalLengthVelocity = 0f;
                    if (_cinCamera != null && !_brokenCinCam)
                    {
                        _cinCamera.Lens.FieldOfView = Camera.FocalLengthToFieldOfView(targetFocalLength, _cinCamera.Lens.PhysicalProperties.SensorSize.y);
                    }
                    else
                    {
                        _camera.fieldOfView = Camera.FocalLengthToFieldOfView(targetFocalLength, _sensorSizeY);
                    }
                    _isSettled = true;
                }
            }
            else
            {
                targetFov = Mathf.Clamp(size, minFov, maxFov);
                if (immediate)
                {
                    fovVelocity = 0f;
                    if (_cinCamera != null && !_brokenCinCam)
                    {
                        _cinCamera.Lens.FieldOfView = targetFov;
                    }
                    else
                    {
                        _camera.fieldOfView = targetFov;
                    }
                    _isSettled = true;
                }
            }
        }
    }

    /// <summary>
    /// Directly set perspective FOV. Does nothing for orthographic cameras.
    /// </summary>
    public void SetFov(float fov, bool immediate = false)
    {
        if (_camera == null) return;

        // The target is stored and the settled flag cleared even for orthographic cameras; there
        // only the immediate write is skipped, and Update runs UpdateOrthographic until it settles
        // again.
        targetFov = Mathf.Clamp(fov, minFov, maxFov);
        _isSettled = false;
        
        if (immediate && !_isOrthographic)
        {
            fovVelocity = 0f;
            if (_cinCamera != null && !_brokenCinCam) _cinCamera.Lens.FieldOfView = targetFov;
            else _camera.fieldOfView = targetFov;
            _isSettled = true;
        }
    }

    /// <summary>
    /// Directly set perspective focal length (mm). Does nothing for orthographic cameras.
    /// </summary>
    public void SetFocalLength(float focalLength, bool immediate = false)
    {
        if (_camera == null) return;

        // The immediate write converts the focal length to FOV with the lens or cached sensor
        // height, whether or not the lens is in physical mode.
        targetFocalLength = Mathf.Clamp(focalLength, minFocalLength, maxFocalLength);
        _isSettled = false;
        
        if (immediate && !_isOrthographic)
        {
            focalLengthVelocity = 0f;
            if (_cinCamera != null && !_brokenCinCam)
            {
                _cinCamera.Lens.FieldOfView = Camera.FocalLengthToFieldOfView(targetFocalLength, _cinCamera.Lens.PhysicalProperties.SensorSize.y);
            }
            else
            {
                _camera.fieldOfView = Camera.FocalLengthToFieldOfView(targetFocalLength, _sensorSizeY);
            }
            _isSettled = true;
        }
    }

    /// <summary>
    /// Directly set orthographic size. Does nothing for perspective cameras.
    /// </summary>
    public void SetOrthographicSize(float size, bool immediate = false)
    {
        if (_camera == null) return;

        // On a perspective camera the target is stored but not applied, because Update eases size
        // only in orthographic mode.
        targetSize = Mathf.Clamp(size, minZoom, maxZoom);
        _isSettled = false;
        
        if (immediate && _isOrthographic)
        {
            sizeVelocity = 0f;
            if (_cinCamera != null && !_brokenCinCam) _cinCamera.Lens.OrthographicSize = targetSize;
            else _camera.orthographicSize = targetSize;
            _isSettled = true;
        }
    }
}
