// Stand-in for UnityEngine.Video: a VideoClip is a length and a frame rate (made by the host with
// StandIn.Media.Video); the VideoPlayer prepares over a frame, advances its time with the loop (unscaled, times
// playbackSpeed) and raises prepareCompleted, started, frameReady, seekCompleted, loopPointReached. Nothing is shown.
using System;
using System.Linq;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public sealed class VideoClip : Object
    {
        public double length { get; internal set; }
        public double frameRate { get; internal set; } = 30;
        public ulong frameCount => (ulong)Math.Round(length * frameRate);
        /// <summary>
        /// Fixed at 1920 by 1080 unless the host sets it, whereas a Unity VideoClip reports the
        /// imported video's own size.
        /// </summary>
        public uint width { get; internal set; } = 1920;
        public uint height { get; internal set; } = 1080;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted, started, loopPointReached, seekCompleted;
        public event FrameReadyEventHandler frameReady;
        public event ErrorEventHandler errorReceived;

        VideoClip _clip;
        double _time;
        long _lastFrame = -1;
        bool _preparing, _playWhenPrepared, _seeked;

        public VideoClip clip { get => _clip; set { if (_clip != value) Stop(); _clip = value; } }
        public string url { get; set; } = "";
        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool sendFrameReadyEvents { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public double length => _clip != null ? _clip.length : 0;
        public float frameRate => _clip != null ? (float)_clip.frameRate : 0;
        public ulong frameCount => _clip != null ? _clip.frameCount : 0;
        /// <summary>
        /// Read-only here, while Unity's VideoPlayer.frame can also be set to seek.
        /// </summary>
        public long frame => (long)Math.Floor(_time * frameRate);
        public double time
        {
            get => _time;
            set { _time = Math.Clamp(value, 0, Math.Max(0, length)); _lastFrame = -1; _seeked = true; }
        }

        public void Prepare()
        {
            if (isPrepared || _preparing) return;
            _preparing = true;
        }
        public void Play()
        {
            isPaused = false;
            if (isPrepared) { Begin(); return; }
            _playWhenPrepared = true;
            Prepare();
        }
        public void Pause()
        {
            if (!isPrepared) return;
            isPlaying = false;
            isPaused = true;
        }
        public void Stop()
        {
            isPlaying = isPaused = isPrepared = _preparing = _playWhenPrepared = false;
            _time = 0;
            _lastFrame = -1;
        }

        void Begin()
        {
            if (isPlaying) return;
            isPlaying = true;
            started?.Invoke(this);
        }

        void Start()
        {
            if (playOnAwake && (_clip != null || !string.IsNullOrEmpty(url))) Play();
        }
        void OnDisable() => Stop();

        internal void Step(double dt)
        {
            if (_preparing)
            {
                _preparing = false;
                // Preparing always ends on the next Step, and any non-empty url counts as prepared
                // without opening media; Unity prepares asynchronously and reports a URL it cannot
                // open through errorReceived.
                if (_clip == null && string.IsNullOrEmpty(url))
                {
                    _playWhenPrepared = false;
                    errorReceived?.Invoke(this, "VideoPlayer cannot play: no clip or URL set.");
                    return;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (_playWhenPrepared) { _playWhenPrepared = false; Begin(); }
                return;
            }
            if (_seeked) { _seeked = false; seekCompleted?.Invoke(this); }
            if (!isPlaying) return;
            _time += dt * playbackSpeed;
            if (_time >= length)
            {
                if (sendFrameReadyEvents && frameCount > 0) frameReady?.Invoke(this, (long)frameCount - 1);
                if (isLooping) { _time = length > 0 ? _time % length : 0; _lastFrame = -1; }
                else { _time = length; isPlaying = false; }
                loopPointReached?.Invoke(this);
                return;
            }
            if (sendFrameReadyEvents && frame != _lastFrame) frameReady?.Invoke(this, frame);
            _lastFrame = frame;
        }

        internal static void Frame()
        {
            foreach (var p in FindAll<VideoPlayer>(false).ToArray())
                if (p.isActiveAndEnabled) p.Step(Time.unscaledDeltaTime);
        }
    }
}

namespace UnityEngine
{
    internal static partial class Modules
    {
        static partial void VideoFrame() => Video.VideoPlayer.Frame();
    }
}
