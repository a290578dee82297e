// Stand-in for Unity.Profiling's ProfilerRecorder: there is no profiler here; a recorder gives back the value the
// host set for its statistic (StandIn.ProfilerStats), 0 otherwise.
using System;
using System.Collections.Generic;

namespace Unity.Profiling
{
    [Flags]
    public enum ProfilerRecorderOptions
    {
        StartImmediately = 1, WrapAroundWhenCapacityReached = 2, SumAllSamplesInFrame = 4,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame | StartImmediately,
    }

    public readonly struct ProfilerCategory
    {
        readonly string _name;
        public ProfilerCategory(string categoryName) { _name = categoryName; }
        public string Name => _name ?? "";
        public static ProfilerCategory Render => new("Render");
        public static ProfilerCategory Memory => new("Memory");
        public static ProfilerCategory Internal => new("Internal");
        public override string ToString() => Name;
    }

    public struct ProfilerRecorder : IDisposable
    {
        internal static readonly Dictionary<string, long> Values = new();
        string _stat;
        bool _valid, _running;

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            _stat = statName;
            _valid = true;
            _running = (options & ProfilerRecorderOptions.StartImmediately) != 0;
            Capacity = capacity;
        }
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            var r = new ProfilerRecorder(category, statName, capacity, options);
            r._running = true;
            return r;
        }

        public bool Valid => _valid;
        public bool IsRunning => _valid && _running;
        public int Capacity { get; }
        /// <summary>
        /// At most one sample: Count is 1 while running, whereas Unity counts the samples
        /// collected, up to Capacity.
        /// </summary>
        public int Count => IsRunning ? 1 : 0;
        public long LastValue => IsRunning && Values.TryGetValue(_stat, out var v) ? v : 0;
        public void Start() => _running = _valid;
        public void Stop() => _running = false;
        /// <summary>
        /// Does nothing; Unity's Reset clears the collected samples.
        /// </summary>
        public void Reset() { }
        public void Dispose() { _valid = false; _running = false; }
    }
}
