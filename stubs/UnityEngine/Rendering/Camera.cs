// Stand-in for UnityEngine.Camera and Screen: a plain pinhole (or orthographic) projection onto a screen of
// Screen.width x Screen.height pixels; Camera.main is the first enabled camera tagged "MainCamera". Nothing is drawn.
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        float _fov = 60f;
        public float fieldOfView { get => _fov; set => _fov = Mathf.Clamp(value, 1e-5f, 179f); }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; }
        public bool usePhysicalProperties { get; set; }
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public float focalLength
        {
            get => FieldOfViewToFocalLength(_fov, sensorSize.y);
            set => fieldOfView = FocalLengthToFieldOfView(value, sensorSize.y);
        }
        /// <summary>
        /// aspect is read-only here and is always the full Screen width over height; Unity's
        /// Camera.aspect can also be set, and otherwise follows the camera's own pixel rect.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main =>
            FindAll<Camera>(false).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        public static float FieldOfViewToFocalLength(float fieldOfView, float sensorSize) =>
            sensorSize * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public static float FocalLengthToFieldOfView(float focalLength, float sensorSize) =>
            2f * Mathf.Atan(sensorSize * 0.5f / focalLength) * Mathf.Rad2Deg;

        // Camera space: x right, y up, z forward, in world units from the camera.
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromCamera(Vector3 local) => transform.position + transform.rotation * local;
        float HalfHeightAt(float z) => orthographic ? orthographicSize : z * Mathf.Tan(_fov * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = ToCamera(position);
            float h = HalfHeightAt(p.z), w = h * aspect;
            if (!orthographic && Mathf.Abs(p.z) < 1e-6f) return new Vector3(0.5f, 0.5f, p.z);
            return new Vector3((p.x / w + 1f) * 0.5f, (p.y / h + 1f) * 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = HalfHeightAt(position.z), w = h * aspect;
            return FromCamera(new Vector3((position.x * 2f - 1f) * w, (position.y * 2f - 1f) * h, position.z));
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            var near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            if (orthographic) return new Ray(near, transform.forward);
            return new Ray(near, near - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 position) =>
            ViewportPointToRay(new Vector3(position.x / Screen.width, position.y / Screen.height, 0));
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static partial class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        /// <summary>
        /// The refresh rate is fixed at 60 Hz and the size copies Screen.width and Screen.height;
        /// Unity reports the display's actual mode, which in a window is the desktop's rather than
        /// the window's.
        /// </summary>
        public static Resolution currentResolution => new Resolution
        {
            width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };
        internal static void Reset() { width = 1920; height = 1080; }
    }
}
