// The start: plays the engine's part as Unity would. It registers the scenes it plays, loads the first scene,
// MainMenu, selects chapter 1 as the menu's button would, runs frames and prints what the game did.
using System;
using FMODUnity;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;

Engine.Reset();

FadeToBlack BlackScreen(string name, Transform parent, float alpha)
{
    var go = new GameObject(name);
    go.transform.SetParent(parent);
    var screen = go.AddComponent<FadeToBlack>();
    go.GetComponent<CanvasGroup>().alpha = alpha;
    return screen;
}

FadeToBlack blackScreen = null;
Engine.AddScene("MainMenu", () =>
{
    var go = new GameObject("Director");
    var director = go.AddComponent<Director>();
    blackScreen = BlackScreen("BlackScreen", go.transform, 1f);
    Engine.Set(director, "_blackScreen", blackScreen);
    Engine.Set(director, "dialogueBlackScreen", BlackScreen("DialogueBlackScreen", go.transform, 0f));

    var bank = new GameObject("Chapter1Bank").AddComponent<StudioBankLoader>();
    bank.Banks.Add("Chapter1");
    var chapters = new GameObject("ChapterManager").AddComponent<ChapterManager>();
    Engine.Set(chapters, "_chapters", new[] { new Chapter { intro = "Ch1_Intro", main = "Ch1_Trail", ending = "Ch1_Campfire", bank = bank.gameObject } });
});
Engine.AddScene("Ch1_Intro", () =>
{
    var setup = new GameObject("SceneSetup").AddComponent<SceneSetup>();
    setup.startEvents.AddListener(() => Console.WriteLine($"[{Time.time:0.00}s] Ch1_Intro started"));
});

SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine($"[{Time.time:0.00}s] scene loaded: {scene.name}");
SceneManager.LoadScene("MainMenu");
Engine.RunSeconds(1f);

Console.WriteLine($"[{Time.time:0.00}s] menu button: chapter 1");
UnityEngine.Object.FindFirstObjectByType<ChapterManager>().SelectChapter(1);
Engine.RunFrames(1);
Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Ch1_Intro");
Engine.RunUntil(() => blackScreen.CheckScreenOff());
Console.WriteLine($"[{Time.time:0.00}s] black screen off in {SceneManager.GetActiveScene().name}; bank Chapter1 loaded: {Fmod.BankLoaded("Chapter1")}");
foreach (var e in Engine.Exceptions) Console.WriteLine($"exception: {e}");
