// Stand-in for Cinemachine 3 (Unity.Cinemachine): cameras, lens and target settings, the brain and the camera
// components the game reads. Holds what is set; the brain's live camera is the enabled, active camera with the
// highest priority (the most recently enabled one among equals). Nothing is rendered or moved.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public interface ICinemachineCamera
    {
        string Name { get; }
        bool IsValid { get; }
    }

    [System.Serializable]
    public struct PhysicalSettings
    {
        public Vector2 SensorSize;
    }

    [System.Serializable]
    public struct LensSettings
    {
        public enum OverrideModes { None, Orthographic, Perspective, Physical }

        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public OverrideModes ModeOverride;
        public PhysicalSettings PhysicalProperties;

        public bool Orthographic => ModeOverride == OverrideModes.Orthographic;
        public bool IsPhysicalCamera => ModeOverride == OverrideModes.Physical;

        public static LensSettings Default => new LensSettings
        {
            FieldOfView = 40f, OrthographicSize = 10f, NearClipPlane = 0.1f, FarClipPlane = 5000f,
            PhysicalProperties = new PhysicalSettings { SensorSize = new Vector2(21.946f, 16.002f) },
        };
    }

    [System.Serializable]
    public struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    public class CinemachineCamera : MonoBehaviour, ICinemachineCamera
    {
        internal static readonly List<CinemachineCamera> Enabled = new();

        public int Priority;
        public LensSettings Lens = LensSettings.Default;
        public CameraTarget Target;

        public string Name => name;
        public bool IsValid => this != null;
        public bool IsLive => CinemachineBrain.Live == this;
        /// <summary>Cuts are instant here: no camera is ever blending.</summary>
        public bool IsParticipatingInBlend() => false;

        public Transform Follow { get => Target.TrackingTarget; set => Target.TrackingTarget = value; }
        public Transform LookAt
        {
            get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget;
            set { Target.CustomLookAtTarget = value != null; Target.LookAtTarget = value; }
        }

        void OnEnable() { Enabled.Remove(this); Enabled.Add(this); }
        void OnDisable() => Enabled.Remove(this);
    }

    /// <summary>Sits on the Unity camera and follows the live CinemachineCamera.</summary>
    public class CinemachineBrain : MonoBehaviour
    {
        /// <summary>
        /// Read fresh each time, so a change of priority or enablement cuts at once; Cinemachine's
        /// brain blends over its default blend unless told to cut.
        /// </summary>
        internal static CinemachineCamera Live
        {
            get
            {
                CinemachineCamera best = null;
                foreach (var c in CinemachineCamera.Enabled)
                    if (c != null && c.isActiveAndEnabled && (best == null || c.Priority >= best.Priority)) best = c;
                return best;
            }
        }

        public ICinemachineCamera ActiveVirtualCamera => Live;
    }

    public class CinemachineCameraOffset : MonoBehaviour
    {
        public Vector3 Offset;
    }

    /// <summary>
    /// No settings and no effect here; Cinemachine's rotation composer aims the camera at its
    /// look-at target using composition and damping settings.
    /// </summary>
    public class CinemachineRotationComposer : MonoBehaviour { }

    public class CinemachineOrbitalFollow : MonoBehaviour
    {
        public TrackerSettings TrackerSettings = new TrackerSettings { PositionDamping = Vector3.one };
    }

    [System.Serializable]
    public struct TrackerSettings
    {
        public Vector3 PositionDamping;
    }
}
