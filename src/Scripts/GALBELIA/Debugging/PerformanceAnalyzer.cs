/*
 * Samples Unity profiler counters every frame. It keeps rolling frame-time and per-frame GC
 * statistics and a fixed ring of reserved-memory readings, and turns them into severity-ranked
 * findings written as a Markdown report. A single instance survives scene loads: Awake claims the
 * static slot, OnEnable starts the recorders and sizes the buffers, and OnDisable disposes the
 * recorders. Update feeds the statistics and fires reports on sustained stutter, memory growth or
 * the report hotkey, while ReportSceneTransition lets other code report a poor reclaim into the
 * surviving instance. WriteReport runs Analyze first, and OnGUI only draws text that Update has
 * cached.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Unity.Profiling;

namespace PerfTools
{
    /// <summary>
    /// Samples Unity ProfilerRecorders each frame and writes an analyst-style
    /// Markdown report to Application.persistentDataPath when a stutter or
    /// sustained memory growth is detected, a scene transition frees too little
    /// memory, or the hotkey is pressed.
    /// Tuned for low-end mobile budgets (iOS / Android, mid-range GPUs),
    /// but works on desktop too.
    ///
    /// Drop into any scene:
    ///   GameObject > Create Empty > name "PerformanceAnalyzer"
    ///   Add Component > PerformanceAnalyzer
    ///
    /// Runtime controls (defaults, remappable in inspector):
    ///   F7 -> toggle HUD
    ///   F8 -> dump report now
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class PerformanceAnalyzer : MonoBehaviour
    {
        /// <summary>
        /// This is only the starting state; Update flips it on the toggle hotkey and rebuilds the
        /// cached HUD text at once, so the first drawn frame has text.
        /// </summary>
        [Header("Output")]
        [Tooltip("HUD starts hidden. Toggle at runtime with the hotkey below.")]
        [SerializeField] private bool showHud = false;

        /// <summary>
        /// sampleWindow is handed to each RollingStat in OnEnable, so a runtime change only takes
        /// effect after the component is re-enabled; it also labels the frame-timing section of the
        /// report.
        /// </summary>
        [Header("Sampling")]
        [Tooltip("Window (in frames) used for rolling averages.")]
        [SerializeField] private int sampleWindow = 300;
        /// <summary>
        /// Measured in unscaled time, so the HUD keeps refreshing when Time.timeScale is zero.
        /// </summary>
        [Tooltip("How often (seconds) the on-screen HUD updates.")]
        [SerializeField] private float hudUpdateInterval = 0.5f;
        /// <summary>
        /// When on, a report fires once when the over-budget frame counter in Update reaches
        /// thirty.
        /// </summary>
        [Tooltip("Auto-write a report when sustained stutter is detected.")]
        [SerializeField] private bool autoReportOnStutter = true;

        /// <summary>
        /// Frame times above 1.5x this value count as stutter frames, which is 49.95 ms at the
        /// default 33.3; Analyze and the HUD compare average CPU and GPU times against it directly.
        /// </summary>
        [Header("Targets (low-end device budgets)")]
        [Tooltip("Target frame time in ms. 33.3 = 30 FPS, 16.6 = 60 FPS.")]
        [SerializeField] private float targetFrameTimeMs = 33.3f;
        /// <summary>
        /// Above this a draw-call finding is WARN, and above twice it (200 at the default) it
        /// becomes CRIT.
        /// </summary>
        [SerializeField] private float maxDrawCalls = 100;
        /// <summary>
        /// Exceeding this only ever produces a WARN finding.
        /// </summary>
        [SerializeField] private float maxSetPassCalls = 40;
        /// <summary>
        /// Compared against the last frame's triangle count, not an average.
        /// </summary>
        [SerializeField] private float maxTriangles = 100_000;
        /// <summary>
        /// Compared against the rolling average of per-frame GC allocation in KB; more than ten
        /// times this (10 KB at the default) is CRIT.
        /// </summary>
        [SerializeField] private float maxGcAllocPerFrameKb = 1f;
        /// <summary>
        /// Compared against total reserved memory in whole megabytes, which integer division
        /// truncates.
        /// </summary>
        [SerializeField] private long maxReservedMemoryMb = 512;

        /// <summary>
        /// Read in OnEnable to size the ring buffer, and also used as the time step when turning
        /// sample differences into MB per second.
        /// </summary>
        [Header("Memory growth detection (leak signature)")]
        [Tooltip("How often (seconds) to sample reserved memory for the growth-rate trend. Deliberately decoupled from per-frame stats — a 1s cadence smooths out normal frame-to-frame allocation noise so a genuine leak isn't lost in it.")]
        [SerializeField] private float memorySampleIntervalSeconds = 1f;
        /// <summary>
        /// Together with the sample interval this sets the ring capacity: 30 s at 1 s intervals
        /// gives 30 slots.
        /// </summary>
        [Tooltip("Rolling window (seconds) used to compute sustained memory growth.")]
        [SerializeField] private int memoryGrowthWindowSeconds = 30;
        /// <summary>
        /// Used both for the automatic report in PushMemorySample and for the CRIT finding in
        /// Analyze.
        /// </summary>
        [Tooltip("Sustained growth at or above this rate, held across the window, is flagged as a probable leak rather than a one-time load spike. Reference point: a real iOS jetsam kill on a 4GB-class device was preceded by ~5MB/s sustained growth for about two minutes.")]
        [SerializeField] private float sustainedGrowthMbPerSecCrit = 2f;
        /// <summary>
        /// Only gates the automatic report; the growth finding still appears in any report written
        /// for another reason.
        /// </summary>
        [SerializeField] private bool autoReportOnMemoryGrowth = true;

        /// <summary>
        /// Multiplied by SystemInfo.systemMemorySize (in MB) to get the danger threshold; a 4096 MB
        /// device at 0.55 gives 2252 MB after truncation.
        /// </summary>
        [Header("Device-relative memory ceiling")]
        [Tooltip("Fraction of this device's total RAM treated as the jetsam/OOM danger zone. Apple/Android don't expose a fixed per-app number — the real ceiling scales with total device RAM, so a footprint that's fine on a 6GB device can be fatal on a 4GB device running the identical build.")]
        [Range(0.3f, 0.8f)]
        [SerializeField] private float deviceDangerZoneFraction = 0.55f;

        /// <summary>
        /// Hotkeys go through KeyCodeToKey, which translates only F1-F12, letters, digits and a few
        /// named keys; any other choice maps to no key and never fires.
        /// </summary>
        [SerializeField] private KeyCode toggleHudHotkey = KeyCode.F7;
        [SerializeField] private KeyCode reportHotkey = KeyCode.F8;

        // ------------------------------------------------------------------

        private ProfilerRecorder _mainThreadTime;
        /// <summary>
        /// The three timing recorders are converted with NsToMs as nanoseconds; the render and
        /// memory counters below are only read through LastValue.
        /// </summary>
        private ProfilerRecorder _renderThreadTime;
        private ProfilerRecorder _gpuFrameTime;
        private ProfilerRecorder _drawCalls;
        private ProfilerRecorder _setPassCalls;
        private ProfilerRecorder _triangles;
        private ProfilerRecorder _vertices;
        private ProfilerRecorder _batches;
        /// <summary>
        /// Bytes allocated by GC this frame; Update divides by 1024 to feed the KB rolling stat.
        /// </summary>
        private ProfilerRecorder _gcAllocInFrame;
        private ProfilerRecorder _gcAllocCount;
        private ProfilerRecorder _gcReservedMemory;
        private ProfilerRecorder _systemUsedMemory;
        /// <summary>
        /// Total reserved memory drives the growth ring, the fixed budget check and the device
        /// danger-zone check.
        /// </summary>
        private ProfilerRecorder _totalReservedMemory;
        private ProfilerRecorder _gfxReservedMemory;
        private ProfilerRecorder _textureMemory;
        private ProfilerRecorder _meshMemory;

        /// <summary>
        /// Each window is sized by sampleWindow; Analyze, the report and the HUD read Average,
        /// Percentile99 and Max from them.
        /// </summary>
        private RollingStat _cpuMain;
        private RollingStat _cpuRender;
        private RollingStat _gpu;
        private RollingStat _gcPerFrame;
        /// <summary>
        /// Counts up by one on each over-budget frame and down by one on each good frame, never
        /// below zero.
        /// </summary>
        private int _stutterFrames;
        private float _hudTimer;
        /// <summary>
        /// OnGUI only draws this cache, so string building happens at most once per
        /// hudUpdateInterval rather than on every GUI event.
        /// </summary>
        private string _hudCache = "";
        private GUIStyle _hudStyle;

        // Memory growth trend: sampled on its own cadence (independent of the
        // per-frame ProfilerRecorder sampling), rolling window baked into a
        // fixed-size ring buffer sized at OnEnable from memoryGrowthWindowSeconds.
        private float _memSampleTimer;
        /// <summary>
        /// Ring buffer of reserved-memory samples in MB, allocated in OnEnable.
        /// </summary>
        private float[] _memSamplesMb;
        /// <summary>
        /// Next slot to write; once the buffer is full this is also the oldest sample.
        /// </summary>
        private int _memSampleHead;
        /// <summary>
        /// Number of valid samples, capped at the buffer length; growth is only computed once it
        /// reaches that length.
        /// </summary>
        private int _memSampleCount;
        /// <summary>
        /// True while the last computed growth was at or above the threshold, so each growth
        /// episode auto-reports once.
        /// </summary>
        private bool _memGrowthReported;

        // Last scene-transition reclaim, reported through ReportSceneTransition.
        // Null until the first transition.
        private struct SceneTransitionResult
        {
            public string SceneName;
            public long BeforeMb;
            public long AfterMb;
            /// <summary>
            /// These are whole megabytes from truncating division; FreedMb is negative when memory
            /// rose across the transition.
            /// </summary>
            public long FreedMb;
        }
        /// <summary>
        /// Only the most recent transition is kept; each call to ReportSceneTransition replaces it.
        /// </summary>
        private SceneTransitionResult? _lastSceneTransition;

        // Static reference so other scripts can report into the surviving
        // instance, which persists across scene loads (see Awake).
        private static PerformanceAnalyzer _instance;

        // ------------------------------------------------------------------

        private void Awake()
        {
            // A second analyzer, for example one placed in a scene loaded later, destroys its
            // whole GameObject at once, along with any other components on it.
            if (_instance != null && _instance != this)
            {
                // Another instance already survives across scenes — drop this duplicate.
                DestroyImmediate(gameObject);
                return;
            }
            // Claiming the static slot here, before OnEnable, lets OnEnable tell the survivor from
            // a duplicate.
            _instance = this;

            // DontDestroyOnLoad only works on root objects, so detach first.
            if (transform.parent != null)
                transform.SetParent(null, false);

            // Keeps the recorders, buffers and last transition result alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Clears the static slot only for the survivor, so destroying a duplicate does not leave
        /// ReportSceneTransition without a target.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Runs on every enable, so disabling and re-enabling replaces the rolling stats, empties
        /// the memory ring and restarts the recorders; the stutter counter and the growth flag
        /// carry over.
        /// </summary>
        private void OnEnable()
        {
            if (_instance != this)
            {
                // Not the surviving instance (see Awake) — this object is about
                // to be destroyed; don't spend the startup cost on a recorder
                // that's torn down again immediately.
                return;
            }

            _cpuMain = new RollingStat(sampleWindow);
            _cpuRender = new RollingStat(sampleWindow);
            _gpu = new RollingStat(sampleWindow);
            _gcPerFrame = new RollingStat(sampleWindow);

            // Capacity is the window divided by the interval, rounded up, with the interval
            // floored at 0.1 s and the result at least 2 so two halves exist: 30 s at 1 s gives 30
            // slots, and 30 s at 0.05 s is treated as 0.1 s and gives 300.
            int memSampleCapacity = Mathf.Max(2, Mathf.CeilToInt(memoryGrowthWindowSeconds / Mathf.Max(0.1f, memorySampleIntervalSeconds)));
            _memSamplesMb = new float[memSampleCapacity];
            _memSampleHead = 0;
            _memSampleCount = 0;
            _memSampleTimer = 0f;

            // The timing recorders keep 15 samples of capacity, while the counters keep 1 because
            // only LastValue is ever read from them.
            _mainThreadTime = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Main Thread", 15, ProfilerRecorderOptions.Default);
            _renderThreadTime = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Render Thread", 15, ProfilerRecorderOptions.Default);
            _gpuFrameTime = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "GPU Frame Time", 15, ProfilerRecorderOptions.Default);

            _drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
            _setPassCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default);
            _triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
            _vertices = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Vertices Count", 1, ProfilerRecorderOptions.Default);
            _batches = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default);

            // Memory counters are byte values; every consumer divides them down to KB or MB.
            _gcAllocInFrame = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default);
            _gcAllocCount = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocation In Frame Count", 1, ProfilerRecorderOptions.Default);
            _gcReservedMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Reserved Memory", 1, ProfilerRecorderOptions.Default);
            _systemUsedMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "System Used Memory", 1, ProfilerRecorderOptions.Default);
            _totalReservedMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Total Reserved Memory", 1, ProfilerRecorderOptions.Default);
            _gfxReservedMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Gfx Reserved Memory", 1, ProfilerRecorderOptions.Default);
            _textureMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Texture Memory", 1, ProfilerRecorderOptions.Default);
            _meshMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "Mesh Memory", 1, ProfilerRecorderOptions.Default);
        }

        private void OnDisable()
        {
            // Valid is false when OnEnable returned early for a duplicate, so there is nothing to
            // dispose; one recorder stands for all because they are started together.
            if (!_mainThreadTime.Valid)
                return;

            _mainThreadTime.Dispose();
            _renderThreadTime.Dispose();
            _gpuFrameTime.Dispose();
            _drawCalls.Dispose();
            _setPassCalls.Dispose();
            _triangles.Dispose();
            _vertices.Dispose();
            _batches.Dispose();
            _gcAllocInFrame.Dispose();
            _gcAllocCount.Dispose();
            _gcReservedMemory.Dispose();
            _systemUsedMemory.Dispose();
            _totalReservedMemory.Dispose();
            _gfxReservedMemory.Dispose();
            _textureMemory.Dispose();
            _meshMemory.Dispose();
        }

        /// <summary>
        /// Each frame this pushes the latest recorder values into the rolling stats, samples memory
        /// on its own timer, updates the stutter counter, handles both hotkeys and refreshes the
        /// HUD cache.
        /// </summary>
        private void Update()
        {
            float cpuMs = NsToMs(_mainThreadTime.LastValue);
            float renderMs = NsToMs(_renderThreadTime.LastValue);
            float gpuMs = NsToMs(_gpuFrameTime.LastValue);
            // Bytes to KB: 2048 bytes allocated this frame push 2.0 into the GC stat.
            float gcKB = _gcAllocInFrame.LastValue / 1024f;

            _cpuMain.Push(cpuMs);
            _cpuRender.Push(renderMs);
            _gpu.Push(gpuMs);
            _gcPerFrame.Push(gcKB);

            // Accumulates unscaled time, so sampling follows wall-clock time even while timeScale
            // pauses the game.
            _memSampleTimer += Time.unscaledDeltaTime;
            if (_memSampleTimer >= memorySampleIntervalSeconds)
            {
                // Reset to zero rather than reduced by the interval, so each sample lands at or
                // just after its interval and the leftover fraction is dropped.
                _memSampleTimer = 0f;
                // Bytes to MB as a float: 524288000 bytes becomes 500.0.
                PushMemorySample(_totalReservedMemory.LastValue / (1024f * 1024f));
            }

            // Sustained stutter heuristic: a long frame is OK; a sequence of them is the trigger.
            if (cpuMs > targetFrameTimeMs * 1.5f)
            {
                _stutterFrames++;
                // Firing only on the exact count of 30 gives one report per climb. Frames that
                // stay over budget push the counter past 30 without firing again, and it has to
                // fall back below 30 and climb again to fire.
                if (autoReportOnStutter && _stutterFrames == 30)
                    WriteReport("stutter");
            }
            else if (_stutterFrames > 0)
            {
                // Decay is one per good frame, so a pattern of two bad frames and then one good
                // frame still nets +1 every three frames and eventually reaches 30.
                _stutterFrames = Mathf.Max(0, _stutterFrames - 1);
            }

            if (WasKeyPressed(toggleHudHotkey))
            {
                showHud = !showHud;
                // Rebuilt at once on show so OnGUI has current text before the next interval tick.
                if (showHud)
                    _hudCache = BuildHudText();
            }
            // Manual reports run the same Analyze pass as automatic ones.
            if (WasKeyPressed(reportHotkey))
                WriteReport("manual");

            // The timer keeps counting while the HUD is hidden, so the first interval check after
            // showing may pass immediately.
            _hudTimer += Time.unscaledDeltaTime;
            if (showHud && _hudTimer >= hudUpdateInterval)
            {
                _hudTimer = 0f;
                _hudCache = BuildHudText();
            }
        }

        private void PushMemorySample(float mb)
        {
            _memSamplesMb[_memSampleHead] = mb;
            // With 30 slots the head wraps from 29 to 0, so the next write overwrites the oldest
            // sample.
            _memSampleHead = (_memSampleHead + 1) % _memSamplesMb.Length;
            if (_memSampleCount < _memSamplesMb.Length)
                _memSampleCount++;

            // Run sustained growth detection here, not just on stutter — a
            // leak steadily banked below the per-frame budget still counts as
            // the same failure mode once it's been held long enough. One report
            // per episode: growth has to drop below the threshold to report again.
            bool growing = _memSampleCount == _memSamplesMb.Length && ComputeSustainedGrowthMbPerSec() >= sustainedGrowthMbPerSecCrit;
            if (autoReportOnMemoryGrowth && growing && !_memGrowthReported)
                WriteReport("memory-growth");
            // Storing the current result rather than only setting true re-arms the report once
            // growth drops below the threshold.
            _memGrowthReported = growing;
        }

        // Compares the slopes of the two halves of the window (older half ->
        // newer half) rather than just first vs last sample, so one-off spikes
        // at either end of the window don't dominate the result.
        private float ComputeSustainedGrowthMbPerSec()
        {
            // count is the ring capacity, not the number of samples; the guard below returns 0
            // until every slot is filled.
            int count = _memSamplesMb.Length;
            if (_memSampleCount < count)
                return 0f;

            int oldestIndex = _memSampleHead; // _memSampleHead always points at the oldest slot once full.
            float oldest = _memSamplesMb[oldestIndex];
            // Middle is count/2 slots after the oldest; with 30 slots it is the 16th sample in
            // time order.
            float middle = _memSamplesMb[(oldestIndex + count / 2) % count];
            // Newest is the slot just before the head.
            float newest = _memSamplesMb[(oldestIndex + count - 1) % count];

            // Integer count/2 times the interval: 30 slots at 1 s gives 15 s; the 0.01 floor keeps
            // the divisor above zero for tiny intervals.
            float halfWindow = Mathf.Max(0.01f, (count / 2) * memorySampleIntervalSeconds);
            float firstHalfSlope = (middle - oldest) / halfWindow;
            float secondHalfSlope = (newest - middle) / halfWindow;

            // Both halves must agree growth is worsening/holding, not just
            // happen to land a bit higher at both ends (a load spike followed
            // by normal usage would trip the plain endpoint comparison alone).
            if (!(secondHalfSlope >= firstHalfSlope * 0.5f && secondHalfSlope > 0f))
                return 0f;

            // Example with 30 slots at 1 s: oldest 400, middle 430 and newest 460 give slopes of 2
            // and 2, the check passes, and the result is 60 / 30 = 2 MB/s, which meets the default
            // threshold. A load spike of 400, 500 and 505 gives slopes of 6.7 and then 0.3, fails
            // the check and returns 0.
            float totalWindow = Mathf.Max(0.01f, count * memorySampleIntervalSeconds);
            return (newest - oldest) / totalWindow;
        }

        /// <summary>
        /// Call from a scene-transition hook to record how much memory the
        /// transition reclaimed. A near-zero reclaim across a scene load is a
        /// clear sign a leak survived an unload — log it so the next report
        /// surfaces it as a finding, not just a raw number.
        /// </summary>
        public static void ReportSceneTransition(string sceneName, long beforeBytes, long afterBytes)
        {
            // Without a surviving instance the call is ignored and nothing is recorded.
            if (_instance == null)
                return;

            const long MinExpectedReclaimBytes = 5L * 1024 * 1024; // 5MB — well below any real scene's footprint, but above GC/bookkeeping noise.
            // The result is stored even when no report fires, so any later report still lists this
            // transition.
            _instance._lastSceneTransition = new SceneTransitionResult
            {
                SceneName = sceneName,
                BeforeMb = beforeBytes / 1048576,
                AfterMb = afterBytes / 1048576,
                FreedMb = (beforeBytes - afterBytes) / 1048576,
            };

            // afterBytes > beforeBytes - 5 MB means less than 5 MB was freed: 800 MB before and
            // 797 MB after triggers a report, while 800 MB to 790 MB does not. A transition that
            // raises memory always reports.
            if (afterBytes > beforeBytes - MinExpectedReclaimBytes)
                _instance.WriteReport("scene-transition-no-reclaim");
        }

        // ------------------------------------------------------------------

        private struct Finding
        {
            public string Severity;   // CRIT, WARN, INFO
            public string Category;   // CPU, GPU, Render, GC, Memory
            public string Message;
            public string Suggestion;
        }

        /// <summary>
        /// Builds the finding list from rolling averages, last-frame counters, the growth ring, the
        /// last scene transition and current quality and device settings; findings are appended in
        /// section order and sorted later by WriteReport.
        /// </summary>
        private List<Finding> Analyze()
        {
            var findings = new List<Finding>();

            float cpu = _cpuMain.Average;
            float render = _cpuRender.Average;
            float gpu = _gpu.Average;
            float cpuP99 = _cpuMain.Percentile99;

            // Render counters and memory sizes come from the last frame only, unlike the averaged
            // timings above.
            long dc = _drawCalls.LastValue;
            long sp = _setPassCalls.LastValue;
            long tris = _triangles.LastValue;
            long verts = _vertices.LastValue;
            float gcKB = _gcPerFrame.Average;
            // Integer division truncates to whole MB, so 511.9 MB reads as 511.
            long reservedMb = _totalReservedMemory.LastValue / (1024 * 1024);
            long gfxMb = _gfxReservedMemory.LastValue / (1024 * 1024);
            long texMb = _textureMemory.LastValue / (1024 * 1024);
            long meshMb = _meshMemory.LastValue / (1024 * 1024);

            // gpuBound needs the GPU slower than both threads, and cpuBound needs the main thread
            // more than 1 ms slower than the GPU. With main 40, render 10 and GPU 20 only cpuBound
            // holds; with main 30, render 25 and GPU 30.5 gpuBound holds and cpuBound does not.
            bool gpuBound = gpu > cpu && gpu > render;
            bool cpuBound = cpu > gpu + 1f;

            // ----- CPU -----
            if (cpu > targetFrameTimeMs)
            {
                findings.Add(new Finding {
                    Severity = "CRIT", Category = "CPU",
                    Message = $"Main thread avg {cpu:F1}ms exceeds target {targetFrameTimeMs:F1}ms.",
                    Suggestion = cpuBound
                        ? "CPU-bound. Investigate Update()/LateUpdate() loops, physics queries, and per-frame allocations. Move work to coroutines, Jobs, or run every N frames."
                        : "Mixed bottleneck. Capture a Profiler timeline at the spike and inspect the deepest sample."
                });
            }

            // Both conditions must hold: at a 33.3 ms target the p99 must exceed 66.6 ms and also
            // be more than twice the average, so a uniformly slow game is not also reported as
            // spiky.
            if (cpuP99 > targetFrameTimeMs * 2f && cpuP99 > cpu * 2f)
            {
                findings.Add(new Finding {
                    Severity = "WARN", Category = "CPU",
                    Message = $"99th-percentile main-thread spike: {cpuP99:F1}ms (avg {cpu:F1}ms).",
                    Suggestion = "Stutter pattern. Common causes: shader compilation (warm with ShaderVariantCollection), instantiation hitches (pool prefabs), GC.Collect, scene loading on main thread."
                });
            }

            // ----- GPU -----
            if (gpuBound && gpu > targetFrameTimeMs)
            {
                findings.Add(new Finding {
                    Severity = "CRIT", Category = "GPU",
                    Message = $"GPU-bound: {gpu:F1}ms vs main {cpu:F1}ms.",
                    Suggestion = "Reduce overdraw (transparent layers), lower shader complexity, drop render scale, disable post-processing on low-end tier, halve shadow resolution or distance."
                });
            }

            // ----- Render -----
            if (dc > maxDrawCalls)
            {
                findings.Add(new Finding {
                    Severity = dc > maxDrawCalls * 2 ? "CRIT" : "WARN",
                    Category = "Render",
                    Message = $"Draw calls: {dc} (budget {maxDrawCalls}).",
                    Suggestion = "Enable GPU Instancing on shared materials, use SRP Batcher (URP), bake static geometry with Static Batching, atlas textures so more renderers share materials."
                });
            }
            if (sp > maxSetPassCalls)
            {
                findings.Add(new Finding {
                    Severity = "WARN", Category = "Render",
                    Message = $"SetPass calls: {sp} (budget {maxSetPassCalls}).",
                    Suggestion = "Each SetPass = a material/shader state change. Consolidate materials, reduce shader variants, sort transparent renderers by material."
                });
            }
            if (tris > maxTriangles)
            {
                findings.Add(new Finding {
                    Severity = "WARN", Category = "Render",
                    Message = $"Triangles per frame: {tris:N0} (budget {maxTriangles:N0}).",
                    Suggestion = "Add LOD groups, reduce mesh density on distant objects, use impostors/billboards, cull aggressively (per-layer culling distances)."
                });
            }

            // The zero checks skip frames where a counter reads nothing; 350,000 vertices against
            // 100,000 triangles passes the 3x ratio.
            if (verts > 0 && tris > 0 && verts > tris * 3)
            {
                findings.Add(new Finding {
                    Severity = "INFO", Category = "Render",
                    Message = $"Vertex/triangle ratio is high ({verts:N0} verts vs {tris:N0} tris).",
                    Suggestion = "Vertex duplication from UV/normal seams. Check that imported meshes weld vertices where possible; avoid hard edges everywhere."
                });
            }

            // ----- GC -----
            if (gcKB > maxGcAllocPerFrameKb)
            {
                findings.Add(new Finding {
                    Severity = gcKB > maxGcAllocPerFrameKb * 10 ? "CRIT" : "WARN",
                    Category = "GC",
                    Message = $"Per-frame GC allocations avg {gcKB:F2} KB (budget {maxGcAllocPerFrameKb} KB).",
                    Suggestion = "Common culprits: foreach over IEnumerable, string concatenation, LINQ, new List<>/closure captures in hot paths, GetComponent in Update, Camera.main, Physics.OverlapSphere without NonAlloc variant. Use the Memory Profiler to find the call site."
                });
            }

            // ----- Memory -----
            if (reservedMb > maxReservedMemoryMb)
            {
                // The note depends only on the running platform; any player that is neither iOS
                // nor Android gets the desktop wording.
                string deviceNote = Application.platform == RuntimePlatform.IPhonePlayer
                    ? "iOS enforces a hard per-process memory ceiling and kills outright at that number — it doesn't degrade gracefully first."
                    : Application.platform == RuntimePlatform.Android
                        ? "Low-end Android can OOM-kill under memory pressure well before this."
                        : "Desktop has more headroom, but this still indicates asset bloat that will hit a hard wall on mobile.";

                findings.Add(new Finding {
                    Severity = "CRIT", Category = "Memory",
                    Message = $"Total reserved memory: {reservedMb} MB (budget {maxReservedMemoryMb} MB).",
                    Suggestion = deviceNote + " Use ASTC texture compression (mobile) / BC7-DXT5 (desktop), lower texture max-size per quality tier, stream audio (don't decompress on load), and unload unused assets between scenes."
                });
            }
            // Both the 40% share and the 50 MB floor must hold: 400 MB reserved with 170 MB of
            // textures passes (170 > 160) and shows as 43%; the Max(1, ...) in the message keeps
            // the divisor above zero.
            if (texMb > reservedMb * 0.4f && texMb > 50)
            {
                findings.Add(new Finding {
                    Severity = "WARN", Category = "Memory",
                    Message = $"Textures dominate memory: {texMb} MB ({texMb * 100f / Mathf.Max(1, reservedMb):F0}% of reserved).",
                    Suggestion = "Audit largest textures in Memory Profiler. Convert uncompressed RGBA32 to ASTC 6x6/8x8, disable mip maps on UI, lower max-size on low-quality tier."
                });
            }
            // This is a fixed 200 MB threshold, not an inspector budget.
            if (gfxMb > 200)
            {
                findings.Add(new Finding {
                    Severity = "INFO", Category = "Memory",
                    Message = $"GPU-side memory: {gfxMb} MB.",
                    Suggestion = "Render targets, framebuffer attachments, and shadow maps live here. Lower render scale and shadow resolution to reclaim."
                });
            }
            // This is a fixed 80 MB threshold, not an inspector budget.
            if (meshMb > 80)
            {
                findings.Add(new Finding {
                    Severity = "INFO", Category = "Memory",
                    Message = $"Mesh memory: {meshMb} MB.",
                    Suggestion = "Disable Read/Write on imported meshes you don't modify at runtime (halves mesh RAM). Use mesh compression on import."
                });
            }

            // Device-relative: jetsam/low-mem kills scale with the device's total
            // RAM, not a fixed number Unity exposes. A footprint that passes the
            // fixed budget above can still be past the real danger zone on a
            // lower-RAM model than the one used for the fixed budget tuning.
            long deviceDangerMb = (long)(SystemInfo.systemMemorySize * deviceDangerZoneFraction);
            // With 4096 MB and 0.55 the cast truncates 2252.8 to 2252, and reserved memory above
            // that is CRIT whether or not the fixed budget was exceeded.
            if (reservedMb > deviceDangerMb)
            {
                findings.Add(new Finding {
                    Severity = "CRIT", Category = "Memory",
                    Message = $"Reserved memory {reservedMb} MB is past {deviceDangerZoneFraction:P0} of this device's {SystemInfo.systemMemorySize} MB RAM (~{deviceDangerMb} MB).",
                    Suggestion = "This device is in the danger zone for an OS memory-pressure kill regardless of the fixed budget above. Reproduce and profile specifically on your lowest-RAM shipping target — a device with more RAM on the test bench can hide this completely."
                });
            }

            // Uses the same full-buffer rule as the automatic trigger, but this runs regardless of
            // autoReportOnMemoryGrowth and of whether the episode was already reported.
            if (_memSampleCount == _memSamplesMb.Length)
            {
                float growthMbPerSec = ComputeSustainedGrowthMbPerSec();
                if (growthMbPerSec >= sustainedGrowthMbPerSecCrit)
                {
                    findings.Add(new Finding {
                        Severity = "CRIT", Category = "Memory",
                        Message = $"Sustained memory growth: {growthMbPerSec:F1} MB/s held over the last {memoryGrowthWindowSeconds}s.",
                        Suggestion = "Leak signature, not a load spike — a legitimate asset load shows as a step that flattens, this doesn't. Check for Addressables handles (LoadAssetAsync/InstantiateAsync) never Released, runtime-created RenderTextures/Texture2Ds never Destroyed, and unbounded object pools or caches. Take two Memory Profiler snapshots ~1 minute apart during normal play and diff them."
                    });
                }
            }

            if (_lastSceneTransition.HasValue)
            {
                var transition = _lastSceneTransition.Value;
                // Re-checks the 5 MB rule on the truncated MB difference: freeing 5.5 MB gives
                // FreedMb 5 and is not flagged, which matches the byte-level trigger.
                if (transition.FreedMb < 5)
                {
                    findings.Add(new Finding {
                        Severity = "WARN", Category = "Memory",
                        Message = $"Scene transition into '{transition.SceneName}' freed only {transition.FreedMb} MB ({transition.BeforeMb} MB -> {transition.AfterMb} MB).",
                        Suggestion = "Resources.UnloadUnusedAssets() only frees assets with zero remaining references. A near-zero reclaim usually means something still holds one: a missing Addressables Release()/ReleaseInstance(), a static/DontDestroyOnLoad reference, or a lingering event subscription keeping the old scene's objects alive."
                    });
                }
            }

            // ----- Quality / config -----
            QualitySettings.GetQualityLevel();
            // Applies only on mobile platforms, with a fixed 30 m threshold.
            if (QualitySettings.shadowDistance > 30 && Application.isMobilePlatform)
            {
                findings.Add(new Finding {
                    Severity = "INFO", Category = "Render",
                    Message = $"Shadow distance {QualitySettings.shadowDistance:F0}m on mobile.",
                    Suggestion = "Drop to 15-25m on low tier; shadow rendering is one of the largest fixed costs."
                });
            }
            // Zero or negative means no explicit cap has been set.
            if (Application.targetFrameRate <= 0)
            {
                findings.Add(new Finding {
                    Severity = "INFO", Category = "CPU",
                    Message = "Application.targetFrameRate is unset (default).",
                    Suggestion = "On mobile, explicitly set to 30 or 60. Uncapped framerate drains battery and triggers thermal throttling that hurts sustained perf."
                });
            }
            // Below 3072 MB the device is flagged as the low-end tier, independent of any usage
            // figure.
            if (SystemInfo.systemMemorySize < 3072)
            {
                findings.Add(new Finding {
                    Severity = "INFO", Category = "Memory",
                    Message = $"Device has {SystemInfo.systemMemorySize} MB system memory.",
                    Suggestion = "Treat this as the low-end tier. Disable post-processing, halve texture sizes, use lowest QualitySettings level."
                });
            }

            return findings;
        }

        // ------------------------------------------------------------------

        private void WriteReport(string reason)
        {
            // Analysis runs first, in the same frame as the stats printed below; every trigger,
            // including ReportSceneTransition, ends up here.
            var findings = Analyze();
            var sb = new StringBuilder(8 * 1024);

            sb.AppendLine("# Unity Performance Report");
            sb.AppendLine($"- Generated: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"- Trigger: {reason}");
            sb.AppendLine($"- Unity: {Application.unityVersion}");
            sb.AppendLine($"- Platform: {Application.platform}");
            sb.AppendLine($"- Device: {SystemInfo.deviceModel} ({SystemInfo.deviceType})");
            sb.AppendLine($"- CPU: {SystemInfo.processorType} x{SystemInfo.processorCount} @ {SystemInfo.processorFrequency}MHz");
            sb.AppendLine($"- GPU: {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceType}, {SystemInfo.graphicsMemorySize}MB)");
            sb.AppendLine($"- RAM: {SystemInfo.systemMemorySize} MB (danger zone above ~{(long)(SystemInfo.systemMemorySize * deviceDangerZoneFraction)} MB at {deviceDangerZoneFraction:P0})");
            sb.AppendLine($"- Screen: {Screen.width}x{Screen.height} @ {Screen.currentResolution.refreshRateRatio.value:F0}Hz");
            // GetQualityLevel indexes the names array of the configured quality levels.
            sb.AppendLine($"- Quality level: {QualitySettings.names[QualitySettings.GetQualityLevel()]}");
            sb.AppendLine();
            sb.AppendLine("## Frame timing (rolling avg over " + sampleWindow + " frames)");
            sb.AppendLine($"- Main thread:   avg {_cpuMain.Average:F2}ms | p99 {_cpuMain.Percentile99:F2}ms | max {_cpuMain.Max:F2}ms");
            sb.AppendLine($"- Render thread: avg {_cpuRender.Average:F2}ms | p99 {_cpuRender.Percentile99:F2}ms");
            sb.AppendLine($"- GPU:           avg {_gpu.Average:F2}ms | p99 {_gpu.Percentile99:F2}ms");
            // Converts the target back to FPS: 1000 / 33.3 prints 30.
            sb.AppendLine($"- Target:        {targetFrameTimeMs:F2}ms ({1000f/targetFrameTimeMs:F0} FPS)");
            sb.AppendLine();
            sb.AppendLine("## Render stats (last frame)");
            sb.AppendLine($"- Draw calls:    {_drawCalls.LastValue}");
            sb.AppendLine($"- SetPass calls: {_setPassCalls.LastValue}");
            sb.AppendLine($"- Batches:       {_batches.LastValue}");
            sb.AppendLine($"- Triangles:     {_triangles.LastValue:N0}");
            sb.AppendLine($"- Vertices:      {_vertices.LastValue:N0}");
            sb.AppendLine();
            sb.AppendLine("## Memory");
            sb.AppendLine($"- Total reserved: {_totalReservedMemory.LastValue / 1048576} MB");
            sb.AppendLine($"- System used:    {_systemUsedMemory.LastValue / 1048576} MB");
            sb.AppendLine($"- GC reserved:    {_gcReservedMemory.LastValue / 1048576} MB");
            sb.AppendLine($"- GPU (Gfx):      {_gfxReservedMemory.LastValue / 1048576} MB");
            sb.AppendLine($"- Textures:       {_textureMemory.LastValue / 1048576} MB");
            sb.AppendLine($"- Meshes:         {_meshMemory.LastValue / 1048576} MB");
            sb.AppendLine($"- GC alloc/frame: avg {_gcPerFrame.Average:F2} KB | max {_gcPerFrame.Max:F2} KB");
            // The trend line only appears once the ring is full, since the growth computation
            // returns 0 before then.
            if (_memSampleCount == _memSamplesMb.Length)
                sb.AppendLine($"- Growth trend ({memoryGrowthWindowSeconds}s window): {ComputeSustainedGrowthMbPerSec():F2} MB/s sustained (0 if not sustained)");
            sb.AppendLine();

            // Printed whenever a transition was recorded, whether or not it was flagged.
            if (_lastSceneTransition.HasValue)
            {
                var transition = _lastSceneTransition.Value;
                sb.AppendLine("## Last scene transition");
                sb.AppendLine($"- Scene: {transition.SceneName}");
                sb.AppendLine($"- Before: {transition.BeforeMb} MB -> After: {transition.AfterMb} MB (freed {transition.FreedMb} MB)");
                sb.AppendLine();
            }

            sb.AppendLine("## Findings");
            if (findings.Count == 0)
            {
                sb.AppendLine("_No issues detected against current budgets._");
            }
            else
            {
                // Sorts descending by rank so CRIT comes first; List.Sort is not stable, so the
                // section order among findings of equal severity is not guaranteed to hold.
                findings.Sort((a, b) => SeverityRank(b.Severity).CompareTo(SeverityRank(a.Severity)));
                foreach (var f in findings)
                {
                    sb.AppendLine($"### [{f.Severity}] {f.Category}: {f.Message}");
                    sb.AppendLine($"  -> {f.Suggestion}");
                    sb.AppendLine();
                }
            }

            // The timestamp has one-second resolution, so two reports written within the same
            // second share a path and the later write replaces the earlier file.
            string path = Path.Combine(Application.persistentDataPath, $"perf-report-{System.DateTime.Now:yyyyMMdd-HHmmss}.md");
            // Write failures are logged rather than thrown, so a failed write does not propagate
            // into Update or into the caller of ReportSceneTransition.
            try
            {
                File.WriteAllText(path, sb.ToString());
                Debug.Log($"[PerformanceAnalyzer] Report written: {path}");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[PerformanceAnalyzer] Failed to write report: {e.Message}");
            }
        }

        /// <summary>
        /// Unknown severity strings rank 0 and sort after INFO.
        /// </summary>
        private static int SeverityRank(string s) => s switch
        {
            "CRIT" => 3,
            "WARN" => 2,
            "INFO" => 1,
            _ => 0
        };

        /// <summary>
        /// Four lines sized for the 460x80 box that OnGUI draws; called only from Update, once per
        /// hudUpdateInterval and once on toggle.
        /// </summary>
        private string BuildHudText()
        {
            return
                $"CPU main {_cpuMain.Average,5:F1}ms  render {_cpuRender.Average,5:F1}ms  GPU {_gpu.Average,5:F1}ms (target {targetFrameTimeMs:F1}ms)\n" +
                $"Draw {_drawCalls.LastValue}  SetPass {_setPassCalls.LastValue}  Tris {_triangles.LastValue:N0}\n" +
                $"GC/frame {_gcPerFrame.Average:F1}KB  Reserved {_totalReservedMemory.LastValue / 1048576}MB  Tex {_textureMemory.LastValue / 1048576}MB\n" +
                $"[{toggleHudHotkey}] hide HUD   [{reportHotkey}] dump report";
        }

        private void OnGUI()
        {
            // Skips drawing until Update has filled the cache at least once.
            if (!showHud || string.IsNullOrEmpty(_hudCache))
                return;

            // Created lazily because GUI.skin can only be read inside OnGUI; the style is then
            // reused on later calls.
            if (_hudStyle == null)
            {
                _hudStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    normal = { textColor = Color.white },
                    alignment = TextAnchor.UpperLeft
                };
            }

            // The background turns red when either the average main-thread time or the average GPU
            // time is over target; render-thread time does not affect it.
            Color bg = (_cpuMain.Average > targetFrameTimeMs || _gpu.Average > targetFrameTimeMs)
                ? new Color(0.6f, 0.0f, 0.0f, 0.6f)
                : new Color(0f, 0f, 0f, 0.5f);

            var rect = new Rect(10, 10, 460, 80);
            // GUI.color tints the white texture into the background colour and is then restored so
            // the label is not tinted.
            var prev = GUI.color;
            GUI.color = bg;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prev;

            GUI.Label(new Rect(rect.x + 6, rect.y + 4, rect.width - 12, rect.height - 8), _hudCache, _hudStyle);
        }

        // ------------------------------------------------------------------

        private static float NsToMs(long ns) => ns * 1e-6f;

        private static bool WasKeyPressed(KeyCode keyCode)
        {
            // Uses the new Input System; the legacy UnityEngine.Input class
            // throws instead of returning false when only the Input System
            // package is active.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when no keyboard device is present, so hotkeys simply never
            // fire there.
            if (keyboard == null)
                return false;

            var key = KeyCodeToKey(keyCode);
            if (key == UnityEngine.InputSystem.Key.None)
                return false;

            // wasPressedThisFrame is true only on the frame the key goes down, so holding a hotkey
            // toggles or reports once.
            return keyboard[key].wasPressedThisFrame;
        }

        /// <summary>
        /// Translates only key ranges whose order matches between the two enums, plus a short list
        /// of named keys.
        /// </summary>
        private static UnityEngine.InputSystem.Key KeyCodeToKey(KeyCode k)
        {
            // F8 is seven past F1 in KeyCode, giving Key.F1 + 7, which is Key.F8.
            if (k >= KeyCode.F1 && k <= KeyCode.F12)
                return UnityEngine.InputSystem.Key.F1 + (k - KeyCode.F1);

            if (k >= KeyCode.A && k <= KeyCode.Z)
                return UnityEngine.InputSystem.Key.A + (k - KeyCode.A);

            // Alpha0 is mapped on its own because the Input System places Digit0 after Digit9;
            // Alpha3 becomes Digit1 + 2, which is Digit3.
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
                return k == KeyCode.Alpha0 ? UnityEngine.InputSystem.Key.Digit0 : UnityEngine.InputSystem.Key.Digit1 + (k - KeyCode.Alpha1);

            // Any other key yields Key.None, which WasKeyPressed treats as never pressed.
            return k switch
            {
                KeyCode.Space => UnityEngine.InputSystem.Key.Space,
                KeyCode.Return => UnityEngine.InputSystem.Key.Enter,
                KeyCode.Escape => UnityEngine.InputSystem.Key.Escape,
                KeyCode.Tab => UnityEngine.InputSystem.Key.Tab,
                KeyCode.BackQuote => UnityEngine.InputSystem.Key.Backquote,
                KeyCode.LeftBracket => UnityEngine.InputSystem.Key.LeftBracket,
                KeyCode.RightBracket => UnityEngine.InputSystem.Key.RightBracket,
                _ => UnityEngine.InputSystem.Key.None
            };
        }
    }
}
