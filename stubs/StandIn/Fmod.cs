// Host-only view and setup of the FMOD stand-in, for the example and the tests: what was created and played,
// with what parameters, and the events' lengths and programmer instruments.
using System;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using UnityEngine;

namespace StandIn
{
    public static partial class Fmod
    {
        public static bool BankLoaded(string bank) => FMODUnity.RuntimeManager.LoadedBanks.Contains(bank);

        /// <summary>Describes an event by path (or "{guid}"): its length in seconds (0: plays until stopped) and whether
        /// it has a programmer instrument (its callback is asked for the sound when it starts).</summary>
        public static void Describe(string path, float length = 0f, bool programmerSound = false) =>
            Events.Descriptions[path] = (length, programmerSound);

        /// <summary>Every instance created since the reset, one-shots included, in order of creation.</summary>
        public static IReadOnlyList<FmodEvent> Instances => Events.All;

        /// <summary>Instances not yet destroyed that are starting, playing or stopping.</summary>
        public static IEnumerable<FmodEvent> Playing => Events.All.Where(e => !e.Destroyed && e.State != PLAYBACK_STATE.STOPPED);

        /// <summary>Instances of one event (path, or "{guid}" for events created from a GUID).</summary>
        public static IEnumerable<FmodEvent> Of(string path) => Events.All.Where(e => e.Path == path);

        /// <summary>Global parameters set on the Studio system.</summary>
        public static IReadOnlyDictionary<string, float> GlobalParameters => Events.Globals;
    }

    /// <summary>One event instance as the FMOD stand-in keeps it.</summary>
    public sealed class FmodEvent
    {
        public IntPtr Handle { get; internal set; }
        public string Path { get; internal set; }
        public PLAYBACK_STATE State { get; internal set; } = PLAYBACK_STATE.STOPPED;
        public int StartCount { get; internal set; }
        public Dictionary<string, float> Parameters { get; } = new();
        public float Volume { get; internal set; } = 1f;
        public bool Paused { get; internal set; }
        public int TimelinePosition { get; internal set; }
        public Vector3 Position { get; internal set; }
        public bool OneShot { get; internal set; }
        public bool Released { get; internal set; }
        public bool Destroyed { get; internal set; }
        /// <summary>Name of the programmer sound its callback gave (file path or audio table key).</summary>
        public string ProgrammerSound { get; internal set; }
        public override string ToString() => $"{Path} {State}";

        internal float Length;
        internal bool HasProgrammerSound;
        internal IntPtr UserData;
        internal EVENT_CALLBACK Callback;
        internal EVENT_CALLBACK_TYPE CallbackMask;
        internal IntPtr ProgrammerSoundProperties;
    }
}
