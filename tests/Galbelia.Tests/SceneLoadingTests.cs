/*
 * Checks scene loading through Director and SceneLoader. The constructor registers Intro and Other
 * scenes whose steps write lines into _log. Each test starts from the main menu, requests loads,
 * and then reads the log and the active scene.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Scene load behind a black screen.
public class SceneLoadingTests
{
    readonly List<string> _log = new();

    public SceneLoadingTests()
    {
        Engine.Reset();
        Stage.SetupScene("Intro", _log);
        Stage.SetupScene("Other", _log);
    }

    [Fact]
    public void SceneLoaderLoadsTheSceneBehindTheBlackScreenAndSetsItUp()
    {
        Stage.MainMenu(() =>
        {
            var loader = new GameObject("Loader").AddComponent<SceneLoader>();
            Engine.Set(loader, "_sceneName", "Intro");
            loader.loadAfterDelay = true;
            loader.delaySeconds = 1f;
        });
        SceneManager.LoadScene("MainMenu");

        Engine.RunSeconds(8f);

        // The log shows that Intro loaded while the black screen was up, and that setup ran before
        // start.
        Assert.Equal(new[] { "Intro load, black screen 1", "Intro setup", "Intro start" }, _log);
        Assert.Equal("Intro", SceneManager.GetActiveScene().name);
        Assert.Null(GameObject.Find("Loader"));
        // After the load the director's screen is off again.
        Assert.True(Stage.DirectorScreen.CheckScreenOff());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void LoadRefusesASceneNotInTheBuildAndASecondLoadWhileLoading()
    {
        Stage.MainMenu();
        SceneManager.LoadScene("MainMenu");
        Engine.RunSeconds(1f);

        // A scene that is not in the build is refused, and MainMenu stays active.
        Director.instance.LoadScene("NotInBuild");
        Engine.RunSeconds(5f);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);

        Director.instance.LoadScene("Intro");
        // Other is requested while Intro is still loading and is refused, so Intro ends up active
        // and nothing for Other reaches the log.
        Director.instance.LoadScene("Other");
        Engine.RunSeconds(6f);
        Assert.Equal("Intro", SceneManager.GetActiveScene().name);
        Assert.DoesNotContain(_log, line => line.StartsWith("Other"));
    }
}
