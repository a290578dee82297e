/*
 * Tests LocalizedVideoPlayer: picking a clip by locale, timing SRT or string-table subtitles,
 * driving an FMOD event that the video follows, and a hold-to-skip action. It also tests SrtParser
 * directly. The constructor resets the engine, registers the "After" scene and selects the "cs"
 * locale. Scene builds MainMenu with the video, subtitle label and skip fill wired through private
 * fields, lets the test set its own fields, then loads the scene. _finished records both the C#
 * Finished event and the persistent onFinished UnityEvent, so tests can check that both fire and
 * in what order.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;
using static MediaStage;

// Video cutscene with subtitles.
public class VideoTests : System.IDisposable
{
    /// <summary>
    /// Fails the test afterwards if the engine logged any exception, with the exceptions as the
    /// message.
    /// </summary>
    public void Dispose() => Assert.True(Engine.Exceptions.Count == 0, string.Join("\n", Engine.Exceptions));

    /// <summary>
    /// Two cues: one line from 1 to 2.5 s, then two lines from 3 to 4 s.
    /// </summary>
    const string Srt = "1\n00:00:01,000 --> 00:00:02,500\nIt was late.\n\n2\n00:00:03,000 --> 00:00:04,000\nToo late\nfor the bus.\n";

    LocalizedVideoPlayer _video;
    VideoPlayer _player;
    TMP_Text _subtitles;
    Image _fill;
    readonly List<string> _finished = new();

    public VideoTests()
    {
        Engine.Reset();
        Engine.AddScene("After", () => { });
        Localization.AddLocale("en");
        // "cs" is the selected locale, so the tests expect the "cs" assets they add to be the ones
        // used.
        Localization.SelectLocale("cs");
    }

    /// <summary>MainMenu with the Director and the video: a VideoPlayer, its LocalizedVideoPlayer, subtitles and the hold-to-skip fill.</summary>
    void Scene(System.Action<LocalizedVideoPlayer> setup)
    {
        Stage.MainMenu(() =>
        {
            var canvas = UI.ScreenCanvas();
            var go = new GameObject("Video");
            _player = go.AddComponent<VideoPlayer>();
            _video = go.AddComponent<LocalizedVideoPlayer>();
            Engine.Set(_video, "_videoPlayer", _player);
            // The plain clip, which is the one played when no localized clip is set.
            Engine.Set(_video, "_clip", Platform.Video("Plain", 6));
            Engine.Set(_video, "_nextScene", "After");
            _subtitles = Engine.UIObject("Subtitles", canvas.transform).AddComponent<TextMeshProUGUI>();
            var display = _subtitles.gameObject.AddComponent<SubtitleDisplay>();
            Engine.Set(display, "_label", _subtitles);
            Engine.Set(_video, "_subtitleDisplay", display);
            var skip = Engine.UIObject("SkipFill", canvas.transform);
            _fill = skip.AddComponent<Image>();
            Engine.Set(skip.AddComponent<RadialFill>(), "_image", _fill);
            Engine.Set(_video, "_skipProgressDisplay", skip.GetComponent<RadialFill>());
            Engine.Set(_video, "_skipAction", StandIn.Input.ProjectAction("UI/Skip", "<Keyboard>/space"));
            var onFinished = new UnityEvent();
            Engine.AddPersistentListener(onFinished, (UnityAction)(() => _finished.Add("event")));
            Engine.Set(_video, "_onFinished", onFinished);
            setup(_video);
        });
        SceneManager.LoadScene("MainMenu");
        Engine.RunFrames(1);
        // Subscribed right after the scene loads, before the video can end.
        _video.Finished += () => _finished.Add("Finished");
    }

    [Fact]
    public void TheLocalesClipPlaysWithItsSrtSubtitlesAndTheNextSceneLoadsAtItsEnd()
    {
        Localization.AddAsset("cs", "Videos", "intro", Platform.Video("IntroCs", 5));
        Localization.AddAsset("en", "Videos", "intro", Platform.Video("IntroEn", 5));
        Localization.AddAsset("cs", "Subtitles", "intro", new TextAsset(Srt));
        Scene(video =>
        {
            Engine.Set(video, "_localizedClip", new LocalizedVideoClip { TableReference = "Videos", TableEntryReference = "intro" });
            Engine.Set(video, "_localizedSrtFile", new LocalizedSrtFile { TableReference = "Subtitles", TableEntryReference = "intro" });
            Engine.Set(video, "_subtitleSource", LocalizedVideoPlayer.SubtitleSource.Srt);
        });

        Engine.RunSeconds(0.5f);
        // The "cs" clip is chosen because "cs" is the selected locale.
        Assert.Equal("IntroCs", _player.clip.name);
        Assert.True(_player.isPlaying);
        // Traced against the cues: nothing at 0.5 s, the first cue at 2.0 s, the gap at 2.8 s, and
        // the second cue at 3.8 s with its line break kept.
        Assert.Equal("", _subtitles.text);
        Engine.RunSeconds(1.5f);
        Assert.Equal("It was late.", _subtitles.text);
        Engine.RunSeconds(0.8f);
        Assert.Equal("", _subtitles.text);
        Engine.RunSeconds(1f);
        Assert.Equal("Too late\nfor the bus.", _subtitles.text);

        Engine.RunSeconds(1.5f);
        // Finished fires before the UnityEvent, and the subtitle label is cleared at the end.
        Assert.Equal(new[] { "Finished", "event" }, _finished);
        Assert.Equal("", _subtitles.text);
        Engine.RunSeconds(5f);
        // The next scene loads only after the finish, within these 5 s.
        Assert.Equal("After", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void InFmodModeTheEventStartsWithTheFirstFrameTheVideoFollowsItAndTableSubtitlesShow()
    {
        Localization.AddString("cs", "Subtitles", "line1", "Bylo pozdě.");
        var track = ScriptableObject.CreateInstance<SubtitleTrack>();
        track.entries.Add(new SubtitleTrack.Entry { startTime = 1f, endTime = 2f, text = new LocalizedString("Subtitles", "line1") });
        Scene(video =>
        {
            Engine.Set(video, "_audioMode", LocalizedVideoPlayer.AudioMode.Fmod);
            Engine.Set(video, "_audioEvent", Ev("event:/Cutscene/Intro"));
            Engine.Set(video, "_videoLeadSeconds", 0.5f);          // the picture half a second later than the sound
            Engine.Set(video, "_subtitleSource", LocalizedVideoPlayer.SubtitleSource.AssetTable);
            Engine.Set(video, "_subtitleTrack", track);
        });

        Engine.RunFrames(3);
        Assert.Equal("Plain", _player.clip.name);                // no localized clip: the plain one
        // In FMOD mode the video's own audio output is turned off.
        Assert.Equal(VideoAudioOutputMode.None, _player.audioOutputMode);
        var audio = Fmod.Of("event:/Cutscene/Intro").Single();

        Engine.RunSeconds(1f);
        // The video time equals the FMOD timeline position (milliseconds ÷ 1000) plus the 0.5 s
        // lead, within 50 ms.
        Assert.InRange(_player.time - (audio.TimelinePosition / 1000.0 + 0.5), -0.05, 0.05);
        Assert.Equal("Bylo pozdě.", _subtitles.text);
        Engine.RunSeconds(1f);
        Assert.Equal("", _subtitles.text);

        Engine.RunSeconds(5f);
        Assert.Equal(new[] { "Finished", "event" }, _finished);
        // Finishing does not stop the event; it is released and keeps playing.
        Assert.Equal(FMOD.Studio.PLAYBACK_STATE.PLAYING, audio.State);   // the sound plays out
        Assert.True(audio.Released);
    }

    [Fact]
    public void HoldingSkipForItsTimeSkipsButAShorterHoldDoesNothing()
    {
        Scene(video => { });
        Engine.RunSeconds(0.5f);

        StandIn.Input.Press(Key.Space);
        Engine.RunSeconds(1f);
        Assert.InRange(_fill.fillAmount, 0.7f, 0.8f);            // half way through the 2 s hold (default OutQuad ease)
        Assert.True(_fill.enabled);
        StandIn.Input.Release(Key.Space);
        Engine.RunFrames(2);
        // Releasing early hides the fill; the video keeps playing and nothing finishes.
        Assert.False(_fill.enabled);
        Assert.True(_player.isPlaying);
        Assert.Empty(_finished);

        StandIn.Input.Press(Key.Space);
        // A full 2 s hold stops the video and fires both finish events, at a video time below 4 s.
        Engine.RunSeconds(2.1f);
        Assert.False(_player.isPlaying);
        Assert.Equal(new[] { "Finished", "event" }, _finished);
        Assert.True(_player.time < 4);
    }

    [Fact]
    public void SrtParserReadsTimesAndMultiLineTextAndSkipsAMalformedBlock()
    {
        // The first block uses CRLF, the second has malformed times and is skipped, and the third
        // uses LF, a '.' before the milliseconds and no trailing blank line.
        var cues = SrtParser.Parse("2\r\n00:00:03,000 --> 00:00:04,250\r\nSecond\r\nline two\r\n\r\n7\r\n00:00:0x --> nonsense\r\nBroken\r\n\r\n"
                                   + "1\n01:02:03.500 --> 01:02:05,000\nFirst");
        Assert.Equal(2, cues.Count);
        Assert.Equal((3f, 4.25f, "Second\nline two"), (cues[0].StartTime, cues[0].EndTime, cues[0].Text));
        // 01:02:03.500 is 3600 + 120 + 3 + 0.5 = 3723.5; cues come back in input order, not sorted
        // by their index numbers.
        Assert.Equal((3723.5f, 3725f, "First"), (cues[1].StartTime, cues[1].EndTime, cues[1].Text));
    }
}
