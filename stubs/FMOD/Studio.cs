// Stand-in for FMOD Studio's API (namespace FMOD.Studio): event instances as handles, valid from CreateInstance until
// released and stopped, keeping their parameters, volume, pause, 3D position, playback state and timeline position
// (advancing while playing, stopping at the event's length when the host gave one). Callbacks fire as FMOD fires them:
// STARTED, CREATE_PROGRAMMER_SOUND (events the host described as having a programmer instrument),
// DESTROY_PROGRAMMER_SOUND, STOPPED, DESTROYED. Global parameters live in the Studio system. Nothing is heard.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using StandIn;
using UnityEngine;

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }

    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    [Flags]
    public enum EVENT_CALLBACK_TYPE : uint
    {
        DESTROYED = 1, STARTED = 2, STOPPED = 4, CREATE_PROGRAMMER_SOUND = 8, DESTROY_PROGRAMMER_SOUND = 16,
        ALL = 0xFFFFFFFF,
    }

    public delegate RESULT EVENT_CALLBACK(EVENT_CALLBACK_TYPE type, IntPtr _event, IntPtr parameters);

    [StructLayout(LayoutKind.Sequential)]
    public struct PROGRAMMER_SOUND_PROPERTIES
    {
        public IntPtr name;
        public IntPtr sound;
        public int subsoundIndex;
    }

    public struct SOUND_INFO
    {
        public string name_or_data;
        public MODE mode;
        public CREATESOUNDEXINFO exinfo;
        public int subsoundindex;
    }

    public struct EventInstance
    {
        public IntPtr handle;
        public EventInstance(IntPtr ptr) { handle = ptr; }

        FmodEvent Event => Events.Live.TryGetValue(handle, out var e) ? e : null;

        public bool isValid() => Event != null;
        public void clearHandle() => handle = IntPtr.Zero;

        public RESULT start() => Do(e =>
        {
            if (e.State != PLAYBACK_STATE.STOPPED) Events.Stopped(e);
            e.State = PLAYBACK_STATE.STARTING;
            e.TimelinePosition = 0;
            e.StartCount++;
        });

        public RESULT stop(STOP_MODE mode) => Do(e =>
        {
            if (e.State == PLAYBACK_STATE.STOPPED) return;
            if (mode == STOP_MODE.IMMEDIATE || e.State == PLAYBACK_STATE.STARTING) Events.Stopped(e);
            else e.State = PLAYBACK_STATE.STOPPING;
        });

        public RESULT release() => Do(e => e.Released = true);

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            var e = Event;
            state = e?.State ?? PLAYBACK_STATE.STOPPED;
            return e == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        /// <summary>
        /// Any name is accepted and kept here; FMOD returns ERR_EVENT_NOTFOUND for a parameter the
        /// event does not define.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false) =>
            Do(e => e.Parameters[name] = value);

        public RESULT getParameterByName(string name, out float value) => getParameterByName(name, out value, out _);

        public RESULT getParameterByName(string name, out float value, out float finalvalue)
        {
            var e = Event;
            value = finalvalue = 0f;
            if (e == null) return RESULT.ERR_INVALID_HANDLE;
            // An unset name reads 0 with OK, and the final value equals the set one; FMOD returns
            // ERR_EVENT_NOTFOUND for an unknown name and includes modulation and automation in
            // finalvalue.
            e.Parameters.TryGetValue(name, out value);
            finalvalue = value;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume) => Do(e => e.Volume = volume);

        public RESULT getVolume(out float volume)
        {
            var e = Event;
            volume = e?.Volume ?? 0f;
            return e == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT setPaused(bool paused) => Do(e => e.Paused = paused);



        public RESULT getTimelinePosition(out int position)
        {
            var e = Event;
            position = e?.TimelinePosition ?? 0;
            return e == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        /// <summary>
        /// Only the position is kept here; FMOD also keeps velocity, forward and up for panning and
        /// Doppler.
        /// </summary>
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) =>
            Do(e => e.Position = new Vector3(attributes.position.x, attributes.position.y, attributes.position.z));

        public RESULT setCallback(EVENT_CALLBACK callback, EVENT_CALLBACK_TYPE callbackmask = EVENT_CALLBACK_TYPE.ALL) =>
            Do(e => { e.Callback = callback; e.CallbackMask = callbackmask; });

        public RESULT setUserData(IntPtr userdata) => Do(e => e.UserData = userdata);

        public RESULT getUserData(out IntPtr userdata)
        {
            var e = Event;
            userdata = e?.UserData ?? IntPtr.Zero;
            return e == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        RESULT Do(Action<FmodEvent> action)
        {
            var e = Event;
            if (e == null) return RESULT.ERR_INVALID_HANDLE;
            action(e);
            return RESULT.OK;
        }
    }

    /// <summary>The Studio system: global parameters and the audio tables' entries (every key is found).</summary>
    public struct System
    {
        public IntPtr handle;

        /// <summary>
        /// Any name is stored here; FMOD returns ERR_EVENT_NOTFOUND for a global parameter that is
        /// not in the loaded banks.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            Events.Globals[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value) => getParameterByName(name, out value, out _);

        public RESULT getParameterByName(string name, out float value, out float finalvalue)
        {
            Events.Globals.TryGetValue(name, out value);
            finalvalue = value;
            return RESULT.OK;
        }

        public RESULT getSoundInfo(string key, out SOUND_INFO info)
        {
            info = new SOUND_INFO { name_or_data = key };
            return string.IsNullOrEmpty(key) ? RESULT.ERR_EVENT_NOTFOUND : RESULT.OK;
        }
    }

    /// <summary>The stand-in's instances: creation, the per-frame step and the callbacks.</summary>
    internal static class Events
    {
        internal static readonly Dictionary<IntPtr, FmodEvent> Live = new();
        internal static readonly List<FmodEvent> All = new();
        internal static readonly Dictionary<string, float> Globals = new();
        internal static readonly Dictionary<string, (float length, bool programmerSound)> Descriptions = new();
        static long _next;

        internal static EventInstance Create(string path)
        {
            var e = new FmodEvent { Handle = (IntPtr)(++_next), Path = path };
            if (Descriptions.TryGetValue(path, out var d)) { e.Length = d.length; e.HasProgrammerSound = d.programmerSound; }
            Live[e.Handle] = e;
            All.Add(e);
            return new EventInstance(e.Handle);
        }

        internal static void Frame()
        {
            int step = Mathf.RoundToInt(Time.unscaledDeltaTime * 1000f);
            foreach (var e in new List<FmodEvent>(Live.Values))
            {
                if (e.State == PLAYBACK_STATE.STARTING)
                {
                    e.State = PLAYBACK_STATE.PLAYING;
                    Fire(e, EVENT_CALLBACK_TYPE.STARTED, IntPtr.Zero);
                    if (e.HasProgrammerSound) CreateProgrammerSound(e);
                }
                else if (e.State == PLAYBACK_STATE.PLAYING && !e.Paused)
                {
                    e.TimelinePosition += step;
                    if (e.Length > 0f && e.TimelinePosition >= e.Length * 1000f)
                    {
                        e.TimelinePosition = Mathf.RoundToInt(e.Length * 1000f);
                        Stopped(e);
                    }
                }
                else if (e.State == PLAYBACK_STATE.STOPPING) Stopped(e);

                if (e.Released && e.State == PLAYBACK_STATE.STOPPED)
                {
                    Fire(e, EVENT_CALLBACK_TYPE.DESTROYED, IntPtr.Zero);
                    Live.Remove(e.Handle);
                    e.Destroyed = true;
                }
            }
        }

        internal static void Stopped(FmodEvent e)
        {
            e.State = PLAYBACK_STATE.STOPPED;
            if (e.ProgrammerSoundProperties != IntPtr.Zero)
            {
                Fire(e, EVENT_CALLBACK_TYPE.DESTROY_PROGRAMMER_SOUND, e.ProgrammerSoundProperties);
                Marshal.FreeHGlobal(e.ProgrammerSoundProperties);
                e.ProgrammerSoundProperties = IntPtr.Zero;
            }
            Fire(e, EVENT_CALLBACK_TYPE.STOPPED, IntPtr.Zero);
        }

        static void CreateProgrammerSound(FmodEvent e)
        {
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<PROGRAMMER_SOUND_PROPERTIES>());
            // name stays zero here; FMOD passes the name set on the programmer instrument.
            Marshal.StructureToPtr(new PROGRAMMER_SOUND_PROPERTIES(), ptr, false);
            e.ProgrammerSoundProperties = ptr;
            Fire(e, EVENT_CALLBACK_TYPE.CREATE_PROGRAMMER_SOUND, ptr);
            var props = Marshal.PtrToStructure<PROGRAMMER_SOUND_PROPERTIES>(ptr);
            if (Sound.Names.TryGetValue(props.sound, out var name)) e.ProgrammerSound = name;
        }

        static void Fire(FmodEvent e, EVENT_CALLBACK_TYPE type, IntPtr parameters)
        {
            if (e.Callback == null || (e.CallbackMask & type) == 0) return;
            try { e.Callback(type, e.Handle, parameters); }
            catch (Exception ex) { Loop.Report(ex); }
        }

        internal static void Reset()
        {
            foreach (var e in Live.Values)
                if (e.ProgrammerSoundProperties != IntPtr.Zero) Marshal.FreeHGlobal(e.ProgrammerSoundProperties);
            Live.Clear();
            All.Clear();
            Globals.Clear();
            Descriptions.Clear();
            Sound.Names.Clear();
        }
    }
}

namespace UnityEngine
{
    internal static partial class Modules
    {
        static partial void AudioFrame() => FMOD.Studio.Events.Frame();
        static partial void ResetAudio() => FMOD.Studio.Events.Reset();
    }
}
