/*
 * Chapter loading from the main menu. The constructor builds MainMenu with one chapter (intro,
 * main and campfire scenes plus a loader for the "Chapter1" bank), sets each scene up to log into
 * _log, and loads MainMenu. SelectChapter(1) loads that chapter while 0 and 2 load nothing, and
 * Director.instance then moves it through its phases. Each load is given six seconds.
 */
using System.Collections.Generic;
using FMODUnity;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Chapters.
public class ChapterTests
{
    /// <summary>
    /// An IReloadable kept across loads; after ResetChapter it is expected to be destroyed through
    /// DestroyBeforeReload.
    /// </summary>
    class KeptAcrossScenes : MonoBehaviour, IReloadable
    {
        public void DestroyBeforeReload() => Destroy(gameObject);
    }

    readonly List<string> _log = new();
    ChapterManager _chapters;

    public ChapterTests()
    {
        Engine.Reset();
        Stage.MainMenu(() =>
        {
            var bank = new GameObject("Chapter1Bank").AddComponent<StudioBankLoader>();
            bank.Banks.Add("Chapter1");
            _chapters = new GameObject("Chapters").AddComponent<ChapterManager>();
            Engine.Set(_chapters, "_chapters", new[] { new Chapter { intro = "Ch1Intro", main = "Ch1Main", ending = "Ch1Campfire", bank = bank.gameObject } });
        });
        foreach (var scene in new[] { "Ch1Intro", "Ch1Main", "Ch1Campfire" }) Stage.SetupScene(scene, _log);
        SceneManager.LoadScene("MainMenu");
        Engine.RunSeconds(1f);
    }

    static string Active => SceneManager.GetActiveScene().name;

    [Fact]
    public void SelectChapterLoadsItsIntroThenMainAndCampfireAndResetReloadsTheCurrentPhase()
    {
        _chapters.SelectChapter(1);
        Engine.RunSeconds(6f);
        Assert.Equal("Ch1Intro", Active);
        Assert.True(Fmod.BankLoaded("Chapter1"));

        Director.instance.LoadChapterScene();
        Engine.RunSeconds(6f);
        Assert.Equal("Ch1Main", Active);

        Director.instance.LoadCampfireScene();
        Engine.RunSeconds(6f);
        Assert.Equal("Ch1Campfire", Active);

        var kept = new GameObject("Kept").AddComponent<KeptAcrossScenes>();
        Object.DontDestroyOnLoad(kept.gameObject);
        // Cleared before the reset, so its last entry shows that the campfire scene started again.
        _log.Clear();
        Director.instance.ResetChapter();
        Engine.RunSeconds(6f);
        Assert.Equal("Ch1Campfire", Active);
        Assert.Equal("Ch1Campfire start", _log[^1]);
        // Unity's overloaded == makes a destroyed object compare equal to null.
        Assert.True(kept == null);
    }

    [Fact]
    public void AChapterIndexOutOfRangeLoadsNothing()
    {
        _chapters.SelectChapter(0);
        _chapters.SelectChapter(2);
        Engine.RunSeconds(6f);
        Assert.Equal("MainMenu", Active);
        Assert.False(Fmod.BankLoaded("Chapter1"));
    }
}
