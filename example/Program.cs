// The start: plays the engine's part as Unity would. It registers the scenes it plays, loads the first scene,
// MainMenu, selects chapter 1 as the menu's button would, runs frames and prints what the game did: the intro's
// dialogue lines as the dialogue box shows them, Enter moving on as the player presses it.
using System;
using System.Collections.Generic;
using FMODUnity;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Yarn.Unity;

Engine.Reset();

// Makes a named child of parent holding a FadeToBlack and sets its starting opacity; GetComponent
// runs right after AddComponent, so adding FadeToBlack must also add a CanvasGroup.
FadeToBlack BlackScreen(string name, Transform parent, float alpha)
{
    var go = new GameObject(name);
    go.transform.SetParent(parent);
    var screen = go.AddComponent<FadeToBlack>();
    go.GetComponent<CanvasGroup>().alpha = alpha;
    return screen;
}

// Declared outside the scene builder so the run can poll the menu's black screen later; it stays
// null until MainMenu is built.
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
    // The only chapter; its intro must name the scene registered next, which is the scene the run
    // waits for after SelectChapter(1).
    Engine.Set(chapters, "_chapters", new[] { new Chapter { intro = "Ch1_Intro", main = "Ch1_Trail", ending = "Ch1_Campfire", bank = bank.gameObject } });
});
// Set when Ch1_Intro is built and read by the dialogue loop, so that loop may only run once the
// intro scene is active.
DialogueRunner runner = null;
TMP_Text nameText = null, lineText = null;
CanvasGroup box = null;
Engine.AddScene("Ch1_Intro", () =>
{
    new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
    new GameObject("EventSystem").AddComponent<EventSystem>();
    var boxObject = Engine.UIObject("DialogueBox", UI.ScreenCanvas().transform);
    var fader = boxObject.AddComponent<CanvasFader>();
    box = boxObject.GetComponent<CanvasGroup>();
    nameText = Engine.UIObject("Name", boxObject.transform).AddComponent<TextMeshProUGUI>();
    lineText = Engine.UIObject("Line", boxObject.transform).AddComponent<TextMeshProUGUI>();

    var go = new GameObject("Dialogue Runner") { tag = "Dialogue" };
    runner = go.AddComponent<DialogueRunner>();
    // The node title matches the name passed to StartDialogue below, and its two lines are what
    // the run prints.
    runner.SetProject(StandIn.Yarn.Project("title: Ch1_Intro\n---\nVanessa: So this is where the trail starts.\nVanessa: Let's go before it gets dark.\n==="));
    var skip = go.AddComponent<HorizontalPresenterButtonHandler>();
    Engine.Set(skip, "_dialogueRunner", runner);
    Engine.Set(skip, "_skipAction", StandIn.Input.ProjectAction("UI/Submit", "<Keyboard>/enter"));
    var presenter = go.AddComponent<HorizontalLinePresenter>();
    Engine.Set(presenter, "eventHandlers", new List<ActionMarkupHandler> { skip });
    Engine.Set(presenter, "_canvasFader", fader);
    Engine.Set(presenter, "_nameText", nameText);
    Engine.Set(presenter, "_lineText", lineText);
    StandIn.Yarn.Presenters(runner, presenter);

    var setup = new GameObject("SceneSetup").AddComponent<SceneSetup>();
    setup.startEvents.AddListener(() => Console.WriteLine($"[{Time.time:0.00}s] Ch1_Intro started"));
    // Added as a persistent listener, like one wired in the Inspector, while the AddListener call
    // above only logs; Forget leaves the returned task unawaited.
    Engine.AddPersistentListener(setup.startEvents, (UnityAction)(() => runner.StartDialogue("Ch1_Intro").Forget()));
});

SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine($"[{Time.time:0.00}s] scene loaded: {scene.name}");
SceneManager.LoadScene("MainMenu");
Engine.RunSeconds(1f);

Console.WriteLine($"[{Time.time:0.00}s] menu button: chapter 1");
UnityEngine.Object.FindFirstObjectByType<ChapterManager>().SelectChapter(1);
// One frame for the selection to act, then frames until the intro is the active scene.
Engine.RunFrames(1);
Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Ch1_Intro");
Engine.RunUntil(() => blackScreen.CheckScreenOff());
Console.WriteLine($"[{Time.time:0.00}s] black screen off in {SceneManager.GetActiveScene().name}; bank Chapter1 loaded: {Fmod.BankLoaded("Chapter1")}");

// Each line once the box is up and the line typed; Enter (UI/Submit) asks for the next one.
string shown = null;
// Waits until the box is at alpha 1, the line is fully typed and its text differs from the last
// one printed. After the first line is printed and Enter tapped, that same text no longer passes,
// so the next pass waits for the second line. Once the runner stops, the second test ends the
// loop.
while (Engine.RunUntil(() => !runner.IsDialogueRunning || (box.alpha == 1f && lineText.maxVisibleCharacters >= lineText.text.Length && lineText.text != shown)) && runner.IsDialogueRunning)
{
    shown = lineText.text;
    Console.WriteLine($"[{Time.time:0.00}s] {nameText.text}: {shown}");
    StandIn.Input.Tap(Key.Enter);
}
Console.WriteLine($"[{Time.time:0.00}s] dialogue complete");
foreach (var e in Engine.Exceptions) Console.WriteLine($"exception: {e}");
