using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Scenes as the game's scene files hold them, built for the engine stand-in.</summary>
static class Stage
{
    public static FadeToBlack BlackScreen(string name, Transform parent, float alpha)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        var screen = go.AddComponent<FadeToBlack>();
        // The FadeToBlack's CanvasGroup alpha is where the screen starts: 1 covered, 0 clear.
        go.GetComponent<CanvasGroup>().alpha = alpha;
        return screen;
    }

    /// <summary>MainMenu: the Director with its black screen (on at start) and its dialogue black screen.</summary>
    public static void MainMenu(System.Action more = null) => Engine.AddScene("MainMenu", () =>
    {
        var go = new GameObject("Director");
        var director = go.AddComponent<Director>();
        Engine.Set(director, "_blackScreen", BlackScreen("BlackScreen", go.transform, 1f));
        Engine.Set(director, "dialogueBlackScreen", BlackScreen("DialogueBlackScreen", go.transform, 0f));
        more?.Invoke();
    });

    public static FadeToBlack DirectorScreen => Engine.Get<FadeToBlack>(Director.instance, "_blackScreen");

    /// <summary>A scene with a SceneSetup that logs its steps (with the black screen's alpha when it loads).</summary>
    public static void SetupScene(string name, List<string> log) => Engine.AddScene(name, () =>
    {
        var setup = new GameObject("SceneSetup").AddComponent<SceneSetup>();
        // Logging the director screen's alpha at load shows whether the load happened behind a
        // fully black screen.
        setup.onLoadScene = () => { log.Add($"{name} load, black screen {DirectorScreen.CheckAlpha()}"); return YarnTask.CompletedTask; };
        setup.onSetupScene = () => { log.Add($"{name} setup"); return YarnTask.CompletedTask; };
        // A persistent listener, so it is invoked like one set in the scene file.
        Engine.AddPersistentListener(setup.startEvents, (UnityAction)(() => log.Add($"{name} start")));
    });
}
