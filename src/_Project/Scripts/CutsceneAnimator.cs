using System;
using System.Collections.Generic;
using System.Threading;
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;

/// <summary>
/// Shows a cutscene as numbered frames, either cross-fading each frame's CanvasFaders (Slideshow)
/// or moving a shards container to each frame's shard position (Shards). Frame numbers are 1-based
/// everywhere, so frame N is _frames[N - 1].
/// </summary>
public class CutsceneAnimator : MonoBehaviour
{
    public enum CutsceneStyle { Slideshow, Shards }

    [SerializeField] private CutsceneStyle _cutsceneStyle = CutsceneStyle.Slideshow;

    [SerializeField, Tooltip("Their order will be used to identify them, starting with 1.")]
    private List<CutsceneFrame> _frames;

    /// <summary>
    /// The inspector caps this at 10, but the real limit is _frames.Count. PrepareStartingFrame
    /// rejects anything outside 1.._frames.Count.
    /// </summary>
    [SerializeField, Range(1, 10)] private int _startingFrame = 1;

    /// <summary>
    /// Same 1-based numbering as _startingFrame. It changes only after a switch has finished, so
    /// during a switch it still names the frame being left.
    /// </summary>
    private int _currentFrame;

    [Header("Switching animation settings"), Header("Canvas Fader")]
    [SerializeField] private float _fadeDuration = 0.5f;
    [SerializeField] private Ease _fadeEase = Ease.InOutCubic;
    [SerializeField] private float _foregroundDelayInSeconds = 0.2f;

    [SerializeField] private bool _startIdleOnStart = true;

    [Header("BG and FG animation setup")]
    [SerializeField] private Transform _background;
    [SerializeField] private Transform _foreground;

    [SerializeField] private ShakeSettings _bgShakeSettings;

    [Header("Shards")]
    [SerializeField, Tooltip("If true, shards pan through 3D world-space positions (Shards3D/ShardPosition3D) instead of 2D canvas positions (Shards/ShardPosition).")]
    private bool _use3DShards;

    [SerializeField, Tooltip("Canvas-space shards container. Used when Use3DShards is false.")]
    private RectTransform _shards;

    [SerializeField, Tooltip("World-space shards container. Used when Use3DShards is true.")]
    private Transform _shards3D;

    [SerializeField, Tooltip("3D only. If true, each frame's shard is moved onto the camera's view axis (centered on screen), regardless of where the starting shard is placed. If false, frames are aligned to wherever the starting shard was at Start.")]
    private bool _centerOnCamera;

    [SerializeField, Tooltip("Camera used by CenterOnCamera. Falls back to Camera.main when empty.")]
    private Camera _focusCamera;

    [SerializeField, Tooltip("Applied to every frame on top of each frame's own CameraOffset. X = camera right, Y = camera up, Z = towards the camera.")]
    private Vector3 _globalCameraOffset;

    // The container's own position at Start. Used as a fixed pivot so offsets stay predictable,
    // no matter where the whole system was moved in the scene.
    private Vector3 _shards3DOrigin;

    // The shard position transform's local position at Start, relative to the container.
    private Vector3 _shards3DStartLocalPosition;

    [Header("Debug")]
    [SerializeField] private bool _debugFrames;

    /// <summary>
    /// Can be null for the selected track, so every caller checks it before use.
    /// </summary>
    private Transform ShardsContainer => _use3DShards ? _shards3D : _shards;

    // Camera centering and camera-space offsets are defined in world space, so they only work on
    // the 3D track - 2D shards live on a canvas, where the camera is always a fixed screen-space projection.
    private bool UseCameraCentering => _use3DShards && _centerOnCamera;

    private Camera FocusCamera => _focusCamera != null ? _focusCamera : Camera.main;

    /// <summary>
    /// Returns false only when no camera is found, and then containerPosition is just the
    /// container's current position. Example: with the camera at (0,0,-10) looking along +Z and the
    /// shard at (2,1,0), toShard is (-2,-1,-10). Dropping its forward part leaves (-2,-1,0), so the
    /// container moves 2 left and 1 down and keeps its depth.
    /// </summary>
    private bool TryGetCameraCenteredPosition(CutsceneFrame frame, out Vector3 containerPosition)
    {
        Transform shard = frame.ShardPosition3D;

        // Default: keep the container's own depth and height, just snap its XY center onto the camera axis.
        containerPosition = ShardsContainer.position;

        Camera cam = FocusCamera;
        if (cam == null)
        {
            ConDebug.LogError("CenterOnCamera is enabled, but no focus camera was found.");
            return false;
        }

        Transform camT = cam.transform;

        // Projects the shard's current position onto the camera's screen plane, then moves the
        // container by exactly that much, so that the shard lands on the projection (screen center).
        Vector3 toShard = camT.position - shard.position;
        Vector3 forward = camT.forward;
        containerPosition += toShard - forward * Vector3.Dot(toShard, forward);

        // Each frame's own offset, plus the global one, in camera space rather than world space,
        // so "right/up/forward" always mean the camera's right/up/forward, regardless of rotation.
        Vector3 offset = _globalCameraOffset + frame.CameraOffset;
        // Z is subtracted because positive Z means towards the camera, the opposite of
        // camT.forward. An offset of (0,0,2) moves the container 2 units closer.
        containerPosition += camT.right * offset.x + camT.up * offset.y - forward * offset.z;

        return true;
    }

    public void OnValidate()
    {
    }

    /// <summary>"Hides" all frames that aren't the one assigned to "startingFrame",
    /// and makes the shards get into their starting position.</summary>
    private void PrepareStartingFrame()
    {
        if (_frames == null) return;
        // Valid starting frames are 1.._frames.Count. When this check fails, no frame is shown or
        // hidden.
        if (_startingFrame > _frames.Count || _startingFrame <= 0) { ConDebug.LogError($"Starting frame can't be {_startingFrame}. There is only {_frames.Count} frames."); return; }
        ConDebug.Log("Going through the frames.");
        switch (_cutsceneStyle)
        {
            case CutsceneStyle.Slideshow:
                for (int i = 0; i < _frames.Count; i++)
                {
                    // Other frames are hidden first and the starting frame is shown last. A fader
                    // shared with another frame therefore ends up visible.
                    if (i != (_startingFrame - 1)) _frames[i].ToggleInstant(false);
                }
                _frames[(_startingFrame - 1)].ToggleInstant(true);
                break;
            case CutsceneStyle.Shards:
                Transform shardPosition = _frames[_startingFrame - 1].GetShardPositionTransform(_use3DShards);
                if (shardPosition == null)
                {
                    ConDebug.LogError($"Shard style, but the cutscene frame {_startingFrame} is missing its {(_use3DShards ? "3D" : "2D")} shard position.");
                    break;
                }
                if (ShardsContainer == null)
                {
                    ConDebug.LogError("Cutscene style is shards, but missing " + (_use3DShards ? "3D" : "2D") + " shards container.");
                    break;
                }

                // Camera centering records no pivot, because every switch recomputes the position
                // from the camera.
                if (UseCameraCentering)
                {
                    if (TryGetCameraCenteredPosition(_frames[_startingFrame - 1], out Vector3 centeredPos))
                        ShardsContainer.position = centeredPos;
                }
                else
                {
                    if (_use3DShards)
                    {
                        // Remembered once, here: the container's own origin (a fixed pivot) and the
                        // shard's starting offset from that pivot. SwitchFrameInternal reuses both,
                        // so framing works even after the whole system was moved in the scene.
                        _shards3DOrigin = ShardsContainer.position;
                        _shards3DStartLocalPosition = shardPosition.localPosition;
                    }
                    else
                    {
                        ShardsContainer.position = shardPosition.position;
                    }
                }
                break;
        }
    }

    /// <summary>Calls SetUp on all cutscene frames, so that they are ready for the animation to play out.</summary>
    private void PrepareAllFrames()
    {
        if (_frames == null) return;
        foreach (CutsceneFrame frame in _frames)
        {
            // Frames with their own override keep their inspector values (see
            // CutsceneFrame.SetUp).
            frame.SetUp(_fadeDuration, _fadeEase, _foregroundDelayInSeconds);
        }
    }

    private void Start()
    {
        // With no frames there is nothing to number, so the component turns itself off.
        if (_frames == null || _frames.Count <= 0)
        {
            ConDebug.LogError("Frames have not been assigned!!");
            enabled = false; 
            return;
        }

        // SetUp runs first, so every fader has its duration and ease before any frame is toggled.
        PrepareAllFrames();
        PrepareStartingFrame();

        // This is set even when PrepareStartingFrame rejected _startingFrame. In that case every
        // later switch fails the current-frame check.
        _currentFrame = _startingFrame; // To identify as current must be starting frame.
        if (_startIdleOnStart) RunShakeAnimationOnBackground();
    }

    private void RunShakeAnimationOnBackground()
    {
        // The shake restarts itself from OnComplete. The destroyed check and the DOTween.Kill in
        // OnDestroy end that chain.
        if (_background == null || _bgShakeSettings == null) return;
        if (Unity.VisualScripting.UnityObjectUtility.IsDestroyed(this)) return;

            // Restarting itself in OnComplete instead of using DOShakePosition's own looping
            // API (SetLoops).
            _background.DOShakePosition(
                _bgShakeSettings.LoopDuration,
                _bgShakeSettings.Strength,
                _bgShakeSettings.Vibrato,
                _bgShakeSettings.Randomness,
                _bgShakeSettings.Snapping,
                _bgShakeSettings.FadeOut,
                _bgShakeSettings.ShakeRandomnessMode
            ).OnComplete(RunShakeAnimationOnBackground);
    }

    /// <summary>
    /// Both frame numbers must be in 1.._frames.Count, and switching to the frame already shown
    /// does nothing. On a missing shard position, container or camera, _currentFrame stays
    /// unchanged.
    /// </summary>
    private async YarnTask SwitchFrameInternal(int frame, CancellationToken token = default)
    {
        if (_currentFrame < 1 || _currentFrame > _frames.Count) { ConDebug.LogError($"Invalid current frame: {_currentFrame}."); return; }
        if (frame < 1 || frame > _frames.Count) { ConDebug.LogError($"Invalid new frame: {frame}."); return; }
        if (frame == _currentFrame) { return; }

        switch (_cutsceneStyle)
        {
            case CutsceneStyle.Slideshow:
                await SwitchFramesSlideshow(frame, token);
                break;
            case CutsceneStyle.Shards:
                Transform shardPosition = _frames[frame - 1].GetShardPositionTransform(_use3DShards);
                if (shardPosition == null)
                {
                    ConDebug.LogError($"Cutscene style is shards, but frame {frame} has no {(_use3DShards ? "3D" : "2D")} shard position.");
                    break;
                }
                if (ShardsContainer == null)
                {
                    ConDebug.LogError("Cutscene style is shards, but missing " + (_use3DShards ? "3D" : "2D") + " shards container.");
                    break;
                }

                Vector3 pos;
                if (UseCameraCentering)
                {
                    if (!TryGetCameraCenteredPosition(_frames[frame - 1], out pos)) break;
                }
                else
                {
                    pos = _use3DShards
                        // Rebased onto the pivot remembered at Start: the container itself can be
                        // anywhere in the scene - what matters is the shard's offset relative to
                        // wherever the container started, preserved per frame.
                        ? _shards3DOrigin + ShardsContainer.TransformVector(_shards3DStartLocalPosition - shardPosition.localPosition)
                        : shardPosition.position;
                }

                bool animComplete = false;
                // OnComplete only sets a flag, and the await below polls that flag every frame.
                ShardsContainer.DOMove(pos, _fadeDuration).SetEase(_fadeEase).OnComplete(() =>
                {
                    animComplete = true;
                });

                await YarnTask.WaitUntil(() => animComplete);
                _currentFrame = frame;
                ConDebug.Log($"Done moving frame {frame}!");
                break;
        }
    }

    /// <summary>
    /// Each part fades only if it differs between the two frames. If both share a background and
    /// only the foreground differs, just the foregrounds cross-fade.
    /// </summary>
    private async YarnTask SwitchFramesSlideshow(int frame, CancellationToken token = default)
    {
        CutsceneFrame currentFrameObject = _frames[_currentFrame - 1];
        CutsceneFrame nextFrameObject = _frames[frame - 1];

        bool bgChanges = currentFrameObject.Background != nextFrameObject.Background;
        bool fgChanges = currentFrameObject.Foreground != nextFrameObject.Foreground;

        // Fade-out and fade-in run together, and the method waits for both before updating
        // _currentFrame.
        List<YarnTask> crossfades = new();
        crossfades.Add(ToggleFrame(currentFrameObject, false, bgChanges, fgChanges, token));
        crossfades.Add(ToggleFrame(nextFrameObject, true, bgChanges, fgChanges, token));
        await YarnTask.WhenAll(crossfades);
        _currentFrame = frame;
    }

    static async YarnTask ToggleFrame(CutsceneFrame frame, bool value, bool toggleBG, bool toggleFG, CancellationToken token) => await frame.Toggle(value, toggleBG, toggleFG, token);

    // Queue + CTS keep frame switching from colliding when triggered rapidly from several
    // places at once.
    private List<int> _frameQueue = new List<int>();

    /// <summary>
    /// Requests are queued in arrival order. Once a second request is waiting, the shared token is
    /// cancelled so the running fade can end early. Only one drain loop runs at a time.
    /// </summary>
    public void SwitchFrame(int newFrame)
    {
        if (_frameCTS == null) { _frameCTS = new CancellationTokenSource(); ConDebug.Log("Creating new frame cts."); }
        if (_frameQueue == null) _frameQueue = new List<int>();
        _frameQueue.Add(newFrame);
        if (_frameQueue.Count > 1) { _frameCTS.Cancel(); ConDebug.Log($"Cancellation requested by frame {newFrame}."); }
        if (!_switchingFrames) SwitchFramesFromQueue().Forget();
    }
    private CancellationTokenSource _frameCTS;
    private bool _switchingFrames;

    private async YarnTask SwitchFramesFromQueue()
    {
        _switchingFrames = true;
        // An entry is removed only after its switch ends. Index 0 is always the switch in
        // progress, and Count > 1 means a newer request is waiting.
        while (_frameQueue != null && _frameQueue.Count > 0)
        {
            ConDebug.Log($"Switching to frame {_frameQueue[0]}.");
            if (_frameQueue.Count > 1)
            {
                ConDebug.Log("More than one frames in queue, cancel!");
                _frameCTS.Cancel();
            }
            await SwitchFrameInternal(_frameQueue[0], _frameCTS.Token);
            _frameQueue.RemoveAt(0);
        }
        // A cancelled CancellationTokenSource cannot be reset, so a new one is made once the queue
        // is empty.
        _frameCTS = new CancellationTokenSource();
        _switchingFrames = false;
    }

    /// <summary>
    /// Cancels queued fades and stops the self-restarting background shake.
    /// </summary>
    private void OnDestroy()
    {
        if (_frameCTS != null) _frameCTS.Cancel();
        if (_background != null) DOTween.Kill(_background);
    }

    /// <summary>
    /// Identified only by its 1-based position in _frames.
    /// </summary>
    [Serializable]
    public class CutsceneFrame
    {
        [SerializeField] private CanvasFader _background;
        [SerializeField] private CanvasFader _foreground;
        [SerializeField] private RectTransform _shardPosition;

        [SerializeField] private Transform _shardPosition3D;

        [SerializeField, Tooltip("3D + CenterOnCamera only. Shifts this shard relative to screen center, in world units: X = camera right, Y = camera up, Z = towards the camera (zoom in).")]
        private Vector3 _cameraOffset;

        [SerializeField] private bool _overrideAnimationSettings;

        [Header("Settings")]
        [SerializeField, Tooltip("Will be overriden from Cutscene animator, unless overrideAnimationSettings is set to true.")]
        private float _foregroundDelayInSeconds;

        public CanvasFader Background => _background;
        public CanvasFader Foreground => _foreground;
        public RectTransform ShardPosition => _shardPosition;
        public Transform ShardPosition3D => _shardPosition3D;
        public Transform GetShardPositionTransform(bool use3D) => use3D ? _shardPosition3D : _shardPosition;
        public Vector3 CameraOffset => _cameraOffset;

        /// <summary>
        /// With _overrideAnimationSettings set, both faders and the foreground delay keep their
        /// inspector values.
        /// </summary>
        public void SetUp(float fadeDuration, Ease fadeEase, float foregroundDelayInSeconds = 0)
        {
            if (!_overrideAnimationSettings)
            {
                if (_background != null) _background.SetUp(fadeDuration, fadeEase);
                if (_foreground != null) _foreground.SetUp(fadeDuration, fadeEase);
                _foregroundDelayInSeconds = foregroundDelayInSeconds;
            }
        }

        /// <summary>Instantly either shows up or hides BG and FG depending on value.</summary>
        public void ToggleInstant(bool value)
        {
            if (_background != null) _background.FadeCanvasGroup(value, true).Forget();
            if (_foreground != null) _foreground.FadeCanvasGroup(value, true).Forget();
        }

        /// <summary>Shows or Hides BG and FG depending on value.</summary>
        public async YarnTask Toggle(bool value, bool toggleBG = true, bool toggleFG = true, CancellationToken token = default)
        {
            List<YarnTask> tasks = new();

            if (_background != null && toggleBG) tasks.Add(FadeCanvasGroup(_background, value, 0, token));
            if (_foreground != null && toggleFG) tasks.Add(FadeCanvasGroup(_foreground, value, value ? _foregroundDelayInSeconds : 0, token)); // Only delay if we want to fade in.

            await YarnTask.WhenAll(tasks);
        }

        static async YarnTask FadeCanvasGroup(CanvasFader fader, bool value, float delayInSeconds = 0, CancellationToken token = default)
        {
            // A cancel during the delay is caught and only logged. The fade still runs and gets
            // the same token.
            if (delayInSeconds != 0f && !token.IsCancellationRequested)
            {
                try { await YarnTask.Delay(TimeSpan.FromSeconds(delayInSeconds), token); }
                catch { ConDebug.Log("Cancelled!"); }
            }
            await fader.FadeCanvasGroup(value, false, token);
        }
    }
}
