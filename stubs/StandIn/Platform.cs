// Host-only hooks of the engine's platform stand-ins: the screen, the platform, URLs the game opened, what OnGUI
// drew, profiler statistics, clips played through AudioSource, video clips and navigation build sources.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Video;

namespace StandIn
{
    public static partial class Platform
    {

        /// <summary>Application.platform and Application.isMobilePlatform.</summary>
        public static void Set(RuntimePlatform platform, bool mobile = false) { Application.platform = platform; Application.isMobilePlatform = mobile; }

        /// <summary>Every URL passed to Application.OpenURL since the last reset.</summary>
        public static IReadOnlyList<string> OpenedUrls => Application.OpenedUrls;

        /// <summary>The text GUI.Label drew in the last frame's OnGUI.</summary>
        public static IReadOnlyList<string> GuiLabels => GUI.Labels.Select(l => l.text).ToList();

        /// <summary>The value a ProfilerRecorder of that statistic reads ("Main Thread" in nanoseconds, ...).</summary>
        public static void ProfilerStat(string statName, long value) => Unity.Profiling.ProfilerRecorder.Values[statName] = value;


        /// <summary>A video clip of the given length and frame rate; an audio clip of the given length.</summary>
        public static VideoClip Video(string name, double seconds, double frameRate = 30) => new VideoClip { name = name, length = seconds, frameRate = frameRate };
        public static AudioClip Audio(string name, float seconds) => new AudioClip { name = name, length = seconds };

        /// <summary>The objects the last build of a NavMeshData used (colliders or meshes), and how many builds it had.</summary>
        public static IReadOnlyList<Object> NavMeshSources(NavMeshData data) => data._sources.Select(s => (Object)s.component).ToList();
        public static int NavMeshBuilds(NavMeshData data) => data._builds;
    }
}
