// Stand-in for UnityEngine's built-in audio (the game's sound goes through FMOD): AudioClip is a name and a length,
// AudioSource holds its settings and records what it was asked to play. No sound device: nothing is heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        public float length { get; internal set; }
        public int frequency { get; internal set; } = 44100;
        public int channels { get; internal set; } = 2;
        public int samples => (int)(length * frequency);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0 };
    }

    public class AudioSource : Behaviour
    {
        internal static readonly List<(AudioClip clip, Vector3 position, float volume)> PlayedAtPoint = new();
        internal readonly List<AudioClip> _oneShots = new();
        double _startTime = -1;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => _startTime >= 0 && clip != null && (loop || Time.timeAsDouble - _startTime < clip.length);
        public float time => isPlaying ? (float)(Time.timeAsDouble - _startTime) % Mathf.Max(clip.length, 1e-4f) : 0f;

        public void Play() => _startTime = Time.timeAsDouble;
        public void Stop() => _startTime = -1;
        /// <summary>
        /// Pause clears the start time just as Stop does, so isPlaying and time drop to their
        /// stopped values, whereas Unity keeps a paused source's position.
        /// </summary>
        public void Pause() => _startTime = -1;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { if (clip != null) _oneShots.Add(clip); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip != null) PlayedAtPoint.Add((clip, position, volume));
        }
        void Start() { if (playOnAwake && clip != null) Play(); }
    }
}
