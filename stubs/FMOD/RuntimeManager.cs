// Stand-in for FMOD for Unity's runtime (FMODUnity): RuntimeManager's instances and one-shots, event references,
// the StudioEventEmitter and StudioListener components. No sound device: nothing is heard.
using System;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    [Serializable]
    public struct EventReference
    {
        public GUID Guid;
        public string Path;

        public bool IsNull => Guid.IsNull && string.IsNullOrEmpty(Path);
        internal string Key => string.IsNullOrEmpty(Path) ? Guid.ToString() : Path;
        public override string ToString() => Key;
    }

    public static partial class RuntimeManager
    {
        public static FMOD.Studio.System StudioSystem => default;
        public static FMOD.System CoreSystem => default;

        public static EventInstance CreateInstance(EventReference eventReference) => Create(eventReference);
        public static EventInstance CreateInstance(GUID guid) => Create(new EventReference { Guid = guid });

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default) => OneShot(eventReference, position);
        public static void PlayOneShot(GUID guid, Vector3 position = default) => OneShot(new EventReference { Guid = guid }, position);

        static EventInstance Create(EventReference eventReference)
        {
            // Only an empty reference throws here; any other path or GUID gives an instance,
            // whereas FMOD for Unity throws EventNotFoundException for an event missing from the
            // loaded banks.
            if (eventReference.IsNull) throw new EventNotFoundException(eventReference);
            return Events.Create(eventReference.Key);
        }

        static void OneShot(EventReference eventReference, Vector3 position)
        {
            if (eventReference.IsNull) { UnityEngine.Debug.LogWarning("[FMOD] Event not found: " + eventReference); return; }
            var instance = Create(eventReference);
            Events.Live[instance.handle].OneShot = true;
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            instance.release();
        }
    }

    public class EventNotFoundException : Exception
    {
        public EventNotFoundException(EventReference eventReference) : base("[FMOD] Event not found: " + eventReference) { }
    }

    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 vec) => new VECTOR { x = vec.x, y = vec.y, z = vec.z };

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos) => new ATTRIBUTES_3D
        {
            position = pos.ToFMODVector(), forward = Vector3.forward.ToFMODVector(), up = Vector3.up.ToFMODVector(),
        };
    }

    /// <summary>Plays its event at its object's place, following it while playing; stops when destroyed.</summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        public bool AllowFadeout = true;
        EventInstance _instance;

        public EventInstance EventInstance => _instance;

        public void Play()
        {
            if (EventReference.IsNull) return;
            if (!_instance.isValid()) _instance = RuntimeManager.CreateInstance(EventReference);
            _instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            _instance.start();
        }

        public void Stop()
        {
            if (!_instance.isValid()) return;
            _instance.stop(AllowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            _instance.release();
            _instance.clearHandle();
        }

        public bool IsPlaying()
        {
            if (!_instance.isValid()) return false;
            _instance.getPlaybackState(out var state);
            return state != PLAYBACK_STATE.STOPPED;
        }

        public void SetParameter(string name, float value, bool ignoreseekspeed = false) =>
            _instance.setParameterByName(name, value, ignoreseekspeed);

        void Update()
        {
            if (_instance.isValid()) _instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
        }

        void OnDestroy() => Stop();
    }

    /// <summary>The listener on the camera; attenuation may be measured from another object.</summary>
    public class StudioListener : MonoBehaviour
    {
        public GameObject AttenuationObject;
    }
}
