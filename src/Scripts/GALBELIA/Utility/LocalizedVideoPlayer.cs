/*
 * Plays a cutscene video with optional per-locale clip, subtitles, hold-to-skip and a scene change
 * at the end. Play resolves the clip, loads subtitles and prepares the player. OnPrepareCompleted
 * starts the picture and, in Fmod mode, holds the FMOD event until the first frame is shown or a
 * timeout passes. While playing, Update makes the video follow the FMOD timeline, advances
 * subtitles and polls skip input. Natural end, skip, decode error, prepare timeout and missing
 * clip all end in Finish, which the _finished flag lets run once per Play.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.Video;

public class LocalizedVideoPlayer : MonoBehaviour
{
	public enum AudioMode
	{
		Baked,
		Fmod
	}

	public enum SubtitleSource
	{
		None,
		Srt,
		AssetTable
	}
	
	[Header("Video")]
	[SerializeField] private VideoPlayer _videoPlayer;
	[SerializeField, Tooltip("Used when the video is identical for every locale.")]
	private VideoClip _clip;
	[SerializeField, Tooltip("If set, overrides Clip above and picks a different video file per locale.")]
	private LocalizedVideoClip _localizedClip;

	[Header("Audio")]
	[SerializeField, Tooltip("Baked = play the video file's own embedded audio track through the VideoPlayer. " +
	                         "Fmod = mute the video's own audio and start an FMOD event alongside it instead " +
	                         "(e.g. video exported without audio, or audio needs FMOD mixing/localization).")]
	private AudioMode _audioMode = AudioMode.Baked;
	[SerializeField, Tooltip("FMOD event started alongside the video when Audio Mode = Fmod.")]
	private EventReference _audioEvent;
	[SerializeField, Tooltip("Fmod mode: extra fine-tuning of the audio start in milliseconds after the first " +
	                         "video frame. Positive = audio later, if the sound is still ahead of the picture.")]
	private float _audioStartOffsetMs = 0f;
	[SerializeField, Tooltip("Fmod mode: the audio starts when the first video frame is really shown (not when " +
	                         "Play() is called, the video needs a moment to start). This is a safety net in " +
	                         "seconds if that never happens.")]
	private float _firstFrameTimeout = 0.75f;
	[SerializeField, Tooltip("Fmod mode: while playing, the video follows the FMOD event (the audio is the " +
	                         "master clock). Small differences are fixed by slightly speeding up or slowing " +
	                         "down the video, big ones by a jump.")]
	private bool _followAudio = true;
	[SerializeField, Tooltip("Fmod mode: video ahead (+) or behind (-) of the audio, in seconds, that is " +
	                         "accepted without any correction.")]
	private float _syncTolerance = 0.04f;
	[SerializeField, Tooltip("Fmod mode: above this difference (seconds) the video jumps to the audio time.")]
	private float _syncJumpThreshold = 0.4f;
	[SerializeField, Tooltip("Fmod mode: constant shift in seconds between the video and the audio (positive = " +
	                         "the video is shown later than the audio). Use it when picture and sound are " +
	                         "always off by the same amount.")]
	private float _videoLeadSeconds = 0f;
	[SerializeField, Tooltip("Writes the video/audio difference to the Console every second, for finding the " +
	                         "right values.")]
	private bool _logSync = false;

	[Header("Subtitles")]
	[SerializeField] private SubtitleSource _subtitleSource = SubtitleSource.None;
	[SerializeField] private SubtitleDisplay _subtitleDisplay;
	[SerializeField, Tooltip("Localized .srt TextAsset, one per locale. Used when Subtitle Source = Srt.")]
	private LocalizedSrtFile _localizedSrtFile;
	[SerializeField, Tooltip("Cue list backed by a Localization String Table. Used when Subtitle Source = AssetTable.")]
	private SubtitleTrack _subtitleTrack;

	[Header("Scene flow")]
	[SerializeField] private bool _playOnStart = true;
	[SerializeField] private bool _autoLoadNextScene = true;
	[SerializeField, Tooltip("Scene name passed to Director.instance.LoadScene once the video finishes. " +
	                         "Leave empty to not auto-load a scene.")]
	private string _nextScene;
	[SerializeField, Tooltip("If the video fails to prepare (decoder error, or no response within this many " +
	                         "seconds), skip it and continue the scene flow instead of hanging. 0 = no timeout.")]
	private float _prepareTimeout = 10f;
	[SerializeField, Tooltip("Optional extra hook, e.g. to trigger a Yarn dialogue or StageEvents.LoadScene " +
	                         "from the Inspector instead of Next Scene above.")]
	private UnityEvent _onFinished;
	public event Action Finished;

	[Header("Skip")]
	[SerializeField] private bool _allowSkip = true;
	[SerializeField, Tooltip("Input action that skips the video when held down for Skip Hold Duration.")]
	private InputActionReference _skipAction;
	[SerializeField, Tooltip("Optional 'Hold to Skip' prompt, shown for the whole video while skipping is allowed.")]
	private GameObject _skipPromptRoot;
	[SerializeField, Tooltip("Radial fill (or other HoldInteractionUI) shown filling up while the skip input is held.")]
	private HoldInteractionUI _skipProgressDisplay;
	[SerializeField, Tooltip("CanvasFader on the hold-to-skip UI's root (icon + radial fill together). " +
	                         "Fades the whole thing in while held, and back out on release or finish - use " +
	                         "this for anything beyond the radial fill itself, e.g. an icon.")]
	private CanvasFader _skipHoldFader;
	[SerializeField] private float _skipHoldDuration = 2f;

	/// <summary>
	/// Handle to the running FMOD event; it is reset to default (invalid) once released, so isValid
	/// checks double as "is anything playing".
	/// </summary>
	private EventInstance _audioEventInstance;
	/// <summary>
	/// Set by Finish and cleared by Play; late callbacks (prepare, timeouts, delayed audio start)
	/// check it and bail out.
	/// </summary>
	private bool _finished;
	private bool _skipHeld;
	/// <summary>
	/// Scaled Time.time at which the current skip hold began.
	/// </summary>
	private float _skipHeldSince;
	private Vector3 _skipProgressHomePosition;
	private Coroutine _prepareTimeoutRoutine;
	/// <summary>
	/// Holds either the first-frame timeout or the delayed audio start, never both, because
	/// StartPendingAudio stops the timeout before starting the delay.
	/// </summary>
	private Coroutine _audioStartRoutine;
	/// <summary>
	/// True from prepare until the audio is started, so whichever of frameReady and the timeout
	/// comes first wins and the other does nothing.
	/// </summary>
	private bool _audioPending;
	private float _nextSyncLog;
	/// <summary>
	/// While a sync seek is pending, and until _syncResumeTime passes, SyncVideoToAudio makes no
	/// corrections, so a half-finished seek is not read as drift.
	/// </summary>
	private bool _seeking;
	private float _syncResumeTime;
	private const float SEEK_SETTLE_SECONDS = 0.5f;

	/// <summary>
	/// With playOnAwake off, the clip starts only from OnPrepareCompleted. The progress display's
	/// start position is stored for LateUpdate to restore.
	/// </summary>
	private void Awake()
	{
		if (_videoPlayer != null)
			_videoPlayer.playOnAwake = false;

		if (_skipProgressDisplay != null)
			_skipProgressHomePosition = _skipProgressDisplay.transform.position;
	}

	private void OnEnable()
	{
		if (_videoPlayer != null)
		{
			_videoPlayer.loopPointReached += OnLoopPointReached;
			_videoPlayer.errorReceived += OnErrorReceived;
			_videoPlayer.seekCompleted += OnSeekCompleted;
		}

		if (_allowSkip && _skipAction != null && _skipAction.action != null)
			_skipAction.action.Enable();
	}

	private void OnDisable()
	{
		if (_videoPlayer != null)
		{
			_videoPlayer.loopPointReached -= OnLoopPointReached;
			_videoPlayer.errorReceived -= OnErrorReceived;
			_videoPlayer.seekCompleted -= OnSeekCompleted;
			// prepareCompleted and frameReady are attached in Play and OnPrepareCompleted rather
			// than here, so they are removed here too in case disabling interrupts a start.
			_videoPlayer.prepareCompleted -= OnPrepareCompleted;
			_videoPlayer.frameReady -= OnFirstFrameReady;
		}

		if (_skipAction != null && _skipAction.action != null)
			_skipAction.action.Disable();

		// Disabling cuts FMOD audio immediately but does not call Finish, so no finish events or
		// scene load fire.
		StopAudioEvent();
	}

	private void Start()
	{
		if (_playOnStart)
			Play();
	}

	private void OnSeekCompleted(VideoPlayer source)
	{
		_seeking = false;
		// Sync corrections resume SEEK_SETTLE_SECONDS (0.5 s) of real time after the seek lands.
		_syncResumeTime = Time.unscaledTime + SEEK_SETTLE_SECONDS;
	}

	private void SetPlaybackSpeed(float speed)
	{
		// Skips the write when the speed already matches within float tolerance, since this runs
		// every frame.
		if (!Mathf.Approximately(_videoPlayer.playbackSpeed, speed))
			_videoPlayer.playbackSpeed = speed;
	}

	/// <summary>
	/// The FMOD timeline is the clock: diff is video time minus (audio time + lead). With tolerance
	/// 0.04 and jump 0.4, diff 0.1 slows the video to 0.97, diff -0.1 speeds it to 1.03, diff 0.5
	/// seeks to the audio time, and anything within ±0.04 returns speed to 1.
	/// </summary>
	private void SyncVideoToAudio()
	{
		if (!_followAudio || _audioMode != AudioMode.Fmod || _finished
		    || _videoPlayer == null || !_videoPlayer.isPlaying)
			return;

		if (_seeking || Time.unscaledTime < _syncResumeTime)
			return;

		// There is nothing to follow before the event exists or after it has been released.
		if (!_audioEventInstance.isValid())
			return;

		_audioEventInstance.getPlaybackState(out var state);
		if (state != PLAYBACK_STATE.PLAYING)
			return;

		_audioEventInstance.getTimelinePosition(out var audioMs);
		var audioSeconds = audioMs / 1000.0;
		var diff = _videoPlayer.time - (audioSeconds + _videoLeadSeconds);

		// Logs at most once per real-time second.
		if (_logSync && Time.unscaledTime >= _nextSyncLog)
		{
			_nextSyncLog = Time.unscaledTime + 1f;
			Debug.Log($"{name}: video {_videoPlayer.time:F3}s, audio {audioSeconds:F3}s, diff {diff:F3}s, " +
					  $"speed {_videoPlayer.playbackSpeed:F2}");
		}

		if (Math.Abs(diff) > _syncJumpThreshold)
		{
			var target = audioSeconds + _videoLeadSeconds;
			var length = _videoPlayer.length;
			// Targets in the last 0.25 s of a clip with known length are not sought to. Example:
			// length 30 s and target 29.9 s return here and leave the speed unchanged.
			if (length > 0 && target >= length - 0.25)
				return;

			SetPlaybackSpeed(1f);
			// Set before assigning time and cleared by OnSeekCompleted. A negative target, from a
			// negative lead, is clamped to 0.
			_seeking = true;
			_videoPlayer.time = Math.Max(0, target);
		}
		else if (diff > _syncTolerance)
		{
			SetPlaybackSpeed(0.97f);
		}
		else if (diff < -_syncTolerance)
		{
			SetPlaybackSpeed(1.03f);
		}
		else
		{
			SetPlaybackSpeed(1f);
		}
	}

	private void Update()
	{
		SyncVideoToAudio();

		// Subtitles follow video time, not audio time, so they stay with the picture during sync
		// corrections.
		if (_subtitleDisplay != null && _videoPlayer != null && _videoPlayer.isPlaying)
			_subtitleDisplay.Tick(_videoPlayer.time);

		if (!_finished && _videoPlayer != null && _videoPlayer.isPlaying)
			UpdateSkip();
	}

	private void LateUpdate()
	{
		if (_skipProgressDisplay == null)
			return;

		// Whenever skip is not held, the display is put back at the Awake position each frame,
		// after Update has run.
		if (!_skipHeld)
			_skipProgressDisplay.transform.position = _skipProgressHomePosition;
	}

	/// <summary>
	/// Hold-to-skip on scaled Time.time and only while the video plays. With a 2 s duration,
	/// pressing at t=5 skips on the first Update with t≥7. Releasing earlier fades the UI out, and
	/// the next press starts a fresh 2 s count.
	/// </summary>
	private void UpdateSkip()
	{
		if (!_allowSkip || _skipAction == null || _skipAction.action == null)
			return;

		var hold = _skipAction.action.IsPressed();

		if (hold && !_skipHeld)
		{
			_skipHeld = true;
			_skipHeldSince = Time.time;
			_skipProgressDisplay?.StartInteraction(_skipProgressHomePosition, _skipHoldDuration, 0);
			_skipHoldFader?.FadeCanvasGroup(true, false).Forget();
		}
		else if (!hold && _skipHeld)
		{
			_skipHeld = false;
			_skipProgressDisplay?.EndInteraction();
			_skipHoldFader?.FadeCanvasGroup(false, false).Forget();
		}

		if (hold && Time.time - _skipHeldSince >= _skipHoldDuration)
		{
			// Cleared before Skip so LateUpdate returns the progress display to its home position.
			_skipHeld = false;
			_skipProgressDisplay?.EndInteraction();
			Skip();
		}
	}

	/// <summary>
	/// Public so other scripts or UI can end the video. Finish is called without letAudioPlayOut,
	/// so FMOD audio stops immediately; it does nothing once finished.
	/// </summary>
	public void Skip()
	{
		if (_finished || _videoPlayer == null)
			return;

		_videoPlayer.Stop();
		Finish();
	}

	public void Play()
	{
		if (_videoPlayer == null)
		{
			ConDebug.LogWarning($"{name}: LocalizedVideoPlayer has no VideoPlayer assigned.");
			return;
		}

		// Per-run flags are reset so Play can start a new run after an earlier one finished.
		_finished = false;
		_skipHeld = false;
		_seeking = false;
		_syncResumeTime = 0f;

		var clip = ResolveClip();
		// Without a clip the run ends at once, so finish events and the next-scene load still
		// fire.
		if (clip == null)
		{
			ConDebug.LogWarning($"{name}: no video clip resolved for locale {LocalizationSettings.SelectedLocale?.Identifier.Code}.");
			Finish();
			return;
		}

		_videoPlayer.clip = clip;

		// Fmod mode silences the clip's own track; Baked mode leaves the output mode as configured
		// on the VideoPlayer.
		if (_audioMode == AudioMode.Fmod)
			_videoPlayer.audioOutputMode = VideoAudioOutputMode.None;

		LoadSubtitles();

		if (_skipPromptRoot != null)
			_skipPromptRoot.SetActive(_allowSkip && _skipAction != null);

		_skipHoldFader?.FadeCanvasGroup(false, true).Forget();

		// Subscribed for each Play; OnPrepareCompleted removes it on its first call.
		_videoPlayer.prepareCompleted += OnPrepareCompleted;
		_videoPlayer.Prepare();

		// A value of 0 or less turns off the prepare watchdog.
		if (_prepareTimeout > 0)
			_prepareTimeoutRoutine = StartCoroutine(PrepareTimeout());
	}

	/// <summary>
	/// Waits in real time, so timescale does not affect it. If the run has not finished and the
	/// player is still unprepared, it removes the prepare handler and skips, which lets the scene
	/// flow continue.
	/// </summary>
	private IEnumerator PrepareTimeout()
	{
		yield return new WaitForSecondsRealtime(_prepareTimeout);
		_prepareTimeoutRoutine = null;

		if (_finished || _videoPlayer.isPrepared)
			yield break;

		Debug.LogError($"{name}: video '{_videoPlayer.clip?.name}' did not prepare within {_prepareTimeout}s, skipping it.");
		_videoPlayer.prepareCompleted -= OnPrepareCompleted;
		Skip();
	}

	/// <summary>
	/// Any VideoPlayer error ends the run: it logs, drops the pending prepare handler and skips.
	/// </summary>
	private void OnErrorReceived(VideoPlayer source, string message)
	{
		Debug.LogError($"{name}: video '{source.clip?.name}' failed: {message}. Skipping it.");
		source.prepareCompleted -= OnPrepareCompleted;
		Skip();
	}

	/// <summary>
	/// A non-empty localized clip takes priority; otherwise _clip is returned, which may be null.
	/// </summary>
	private VideoClip ResolveClip()
	{
		if (_localizedClip != null && !_localizedClip.IsEmpty)
			return _localizedClip.LoadAsset();

		return _clip;
	}

	/// <summary>
	/// The display's cues are replaced on each run, so earlier subtitles never carry over. None
	/// passes null, which SubtitleDisplay turns into an empty list.
	/// </summary>
	private void LoadSubtitles()
	{
		if (_subtitleDisplay == null)
			return;

		switch (_subtitleSource)
		{
			case SubtitleSource.Srt:
				_subtitleDisplay.SetCues(LoadSrtCues());
				break;
			
			case SubtitleSource.AssetTable:
				_subtitleDisplay.SetCues(_subtitleTrack != null ? _subtitleTrack.ResolveCues() : new List<SubtitleCueData>());
				break;
			
			default:
				_subtitleDisplay.SetCues(null);
				break;
		}
	}

	/// <summary>
	/// Returns an empty list when no file is set, the reference is empty or loading fails, so the
	/// caller never gets null.
	/// </summary>
	private List<SubtitleCueData> LoadSrtCues()
	{
		if (_localizedSrtFile == null || _localizedSrtFile.IsEmpty)
			return new List<SubtitleCueData>();

		var textAsset = _localizedSrtFile.LoadAsset();
		if (textAsset == null)
		{
			ConDebug.LogWarning($"{name}: could not load localized .srt file.");
			return new List<SubtitleCueData>();
		}

		return SrtParser.Parse(textAsset.text);
	}

	private void OnPrepareCompleted(VideoPlayer source)
	{
		// Removes itself first, so one Prepare starts playback at most once. If the run already
		// finished through skip or timeout, the prepared video is not played.
		source.prepareCompleted -= OnPrepareCompleted;

		if (_finished)
			return;

		source.Play();

		if (_audioMode != AudioMode.Fmod)
			return;

		// Not PlayAudioEvent() right away: between prepareCompleted and the first decoded frame the picture
		// is still black, so the audio is held until a frame is really there.
		_audioPending = true;
		// Frame events stay on only for this first frame; whichever of OnFirstFrameReady or
		// AudioStartTimeout runs turns them off again.
		source.sendFrameReadyEvents = true;
		source.frameReady += OnFirstFrameReady;
		_audioStartRoutine = StartCoroutine(AudioStartTimeout());
	}

	private void OnFirstFrameReady(VideoPlayer source, long frameIdx)
	{
		source.frameReady -= OnFirstFrameReady;
		source.sendFrameReadyEvents = false;
		StartPendingAudio();
	}

	/// <summary>
	/// After _firstFrameTimeout real seconds it stops waiting and starts the audio anyway. If the
	/// frame arrived first, StartPendingAudio has already stopped this coroutine.
	/// </summary>
	private IEnumerator AudioStartTimeout()
	{
		yield return new WaitForSecondsRealtime(_firstFrameTimeout);
		_audioStartRoutine = null;

		if (_videoPlayer != null)
		{
			_videoPlayer.frameReady -= OnFirstFrameReady;
			_videoPlayer.sendFrameReadyEvents = false;
		}

		StartPendingAudio();
	}

	/// <summary>
	/// Example: an offset of 80 ms starts the audio 0.08 s after the first frame; zero or negative
	/// offsets start it at once.
	/// </summary>
	private void StartPendingAudio()
	{
		if (!_audioPending || _finished)
			return;

		_audioPending = false;

		if (_audioStartRoutine != null)
		{
			StopCoroutine(_audioStartRoutine);
			_audioStartRoutine = null;
		}

		if (_audioStartOffsetMs > 0f)
			_audioStartRoutine = StartCoroutine(DelayedAudioStart(_audioStartOffsetMs / 1000f));
		else
			PlayAudioEvent();
	}

	private IEnumerator DelayedAudioStart(float seconds)
	{
		yield return new WaitForSecondsRealtime(seconds);
		_audioStartRoutine = null;

		if (!_finished)
			PlayAudioEvent();
	}

	/// <summary>
	/// Does nothing for an unset event reference; otherwise it stops any running instance first, so
	/// two never overlap.
	/// </summary>
	private void PlayAudioEvent()
	{
		if (_audioEvent.IsNull)
			return;

		StopAudioEvent();
		_audioEventInstance = RuntimeManager.CreateInstance(_audioEvent);
		_audioEventInstance.start();
	}

	/// <summary>
	/// With letPlayOut, the instance is released without stopping, so FMOD lets it finish and then
	/// frees it. The handle is cleared either way.
	/// </summary>
	private void StopAudioEvent(bool letPlayOut = false)
	{
		if (!_audioEventInstance.isValid())
			return;

		if (!letPlayOut)
			_audioEventInstance.stop(STOP_MODE.IMMEDIATE);

		_audioEventInstance.release();
		_audioEventInstance = default;
	}

	private void OnLoopPointReached(VideoPlayer source)
	{
		// At the natural end of the clip, the FMOD audio plays out instead of being cut.
		Finish(true);
	}

	/// <summary>
	/// Flags and coroutines are cleared first, so callbacks fired during teardown see _finished.
	/// Then audio and UI are torn down. The C# event, the UnityEvent and the scene load run last,
	/// in that order.
	/// </summary>
	private void Finish(bool letAudioPlayOut = false)
	{
		if (_finished)
			return;

		_finished = true;
		_skipHeld = false;

		_audioPending = false;

		// Undoes any sync speed change so the next Play starts at normal speed.
		if (_videoPlayer != null)
			_videoPlayer.playbackSpeed = 1f;

		if (_audioStartRoutine != null)
		{
			StopCoroutine(_audioStartRoutine);
			_audioStartRoutine = null;
		}

		if (_prepareTimeoutRoutine != null)
		{
			StopCoroutine(_prepareTimeoutRoutine);
			_prepareTimeoutRoutine = null;
		}

		StopAudioEvent(letAudioPlayOut);

		_subtitleDisplay?.Clear();
		_skipProgressDisplay?.EndInteraction();
		_skipHoldFader?.FadeCanvasGroup(false, true).Forget();

		if (_skipPromptRoot != null)
			_skipPromptRoot.SetActive(false);

		Finished?.Invoke();
		_onFinished?.Invoke();

		// A scene loads only if the flag is set and a name is given; without a Director instance,
		// only a warning is logged.
		if (_autoLoadNextScene && !string.IsNullOrEmpty(_nextScene))
		{
			if (Director.instance != null)
				Director.instance.LoadScene(_nextScene);
			else
				ConDebug.LogWarning($"{name}: cannot load next scene '{_nextScene}', no Director instance found.");
		}
	}
}
