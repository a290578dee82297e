/*
 * Builds the scene that every dialogue test runs in and exposes its parts for asserts. The
 * constructor resets the engine and registers Marie's character asset, her English and Czech names
 * and her portraits as loadable assets. Then, inside one Engine.Build, it creates the camera rig,
 * Marie, the dialogue canvas and the runner with its presenters and markup handlers. After one
 * frame has let the components start, it starts the requested node. The helpers read what the line
 * field currently shows, run frames until a line appears or is fully typed, and press Continue or
 * Enter the way a player does.
 */
using System;
using System.Linq;
using StandIn;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.UI;
using Yarn.Unity;

/// <summary>A scene with the game's main dialogue, as its scene file holds it: a "Dialogue"-tagged runner with
/// HorizontalLinePresenter (its handlers: the continue button handler, the portrait and talking processors) and
/// HorizontalOptionsPresenter, StageEvents, the UI canvas, the Cinemachine camera on the player, the CharacterTracker
/// and Marie (Character + AgentController + Animator), whose CharacterScriptableObject and portraits are in Resources.</summary>
sealed class DialogueStage
{
    /// <summary>
    /// These colours are distinct, so a test can tell which source set the name's colour: the
    /// character, the storyteller or a colour tag.
    /// </summary>
    public static readonly Color MarieColor = new(1f, 0.5f, 0f), MarieStoryteller = new(0.2f, 0.4f, 1f), Thought = new(0.5f, 0.5f, 0.5f);
    /// <summary>
    /// Typing speed given to the line presenter; tests derive expected times from it, for example
    /// 11 characters take 0.55 s.
    /// </summary>
    public const int CharsPerSecond = 20;
    /// <summary>
    /// Offset that the camera target keeps from the speaker, checked against the target's position.
    /// </summary>
    public static readonly Vector3 CameraOffset = new(0, 1, 0);

    public DialogueRunner Runner;
    public TMP_Text Name, Line;
    public Button Continue;
    public CanvasGroup Box, PortraitGroup;
    public Image Portrait;
    public RectTransform NameTag;
    public Transform OptionList, Player, Marker;
    public CinemachineCamera Camera;
    public Character Marie;
    public Animator MarieAnimator;
    public Sprite Default, Happy;

    /// <summary>Builds the scene with the node source, lets every Start run, then starts the node as the scene's
    /// start event would.</summary>
    public DialogueStage(string yarn, string node = "Start", Action<HorizontalLinePresenter> presenter = null, string locale = "en")
    {
        Engine.Reset();
        // Marie's display name per locale; the Czech entry is what lets a line spoken by Mařenka
        // resolve to her.
        Localization.AddString("en", "Characters", "Marie", "Marie");
        Localization.AddString("cs", "Characters", "Marie", "Mařenka");
        Localization.SelectLocale(locale);
        // Marie's asset is built in memory and carries every colour the tests compare against.
        var charRef = ScriptableObject.CreateInstance<CharacterScriptableObject>();
        charRef.id = CharacterID.ID.Marie;
        charRef.dialogueColor = MarieColor;
        charRef.storytellerColor = MarieStoryteller;
        charRef.localizedName = new LocalizedString("Characters", "Marie");
        Engine.Asset("CharacterRef/Marie", charRef);
        Default = Portraits("default");
        Happy = Portraits("happy");

        // The camera target is a prefab handed to the line presenter, so a test can later find an
        // instance of it as the Cinemachine camera's tracking target.
        var cameraTarget = Engine.Prefab("DialogueCameraTarget", p => p.AddComponent<DialogueCameraTarget>());
        // The option prefab wraps the OptionItem one level down with its label beneath it, and the
        // presenter receives the OptionItem rather than the root.
        var optionPrefab = Engine.Prefab("OptionPrefab", p =>
        {
            var item = Engine.UIObject("Option", p.transform);
            item.AddComponent<OptionItem>();
            Engine.UIObject("Label", item.transform).AddComponent<TextMeshProUGUI>();
        }).GetComponentInChildren<OptionItem>(true);

        Engine.Build(() =>
        {
            // Tagged MainCamera so that Camera.main finds it, with a CinemachineBrain so the
            // Cinemachine camera drives it; the speaker test uses it for WorldToScreenPoint.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<UnityEngine.Camera>();
            cam.AddComponent<CinemachineBrain>();
            cam.transform.position = new Vector3(0, 0, -10);
            Player = new GameObject("Player").transform;
            Camera = new GameObject("CinemachineCamera").AddComponent<CinemachineCamera>();
            // The camera follows the player until the dialogue switches it to the speaker's
            // target.
            Camera.Target.TrackingTarget = Player;
            new GameObject("EventSystem").AddComponent<EventSystem>();

            var marie = new GameObject("Marie");
            marie.transform.position = new Vector3(3, 0, 0);
            MarieAnimator = marie.AddComponent<Animator>();
            // The talk trigger leads to the Talking state on layer 1, the Talking Layer, whose
            // weight tests read through TalkingWeight.
            MarieAnimator.runtimeAnimatorController = Animators.Controller("Marie", "Idle", "Base Layer", "Talking Layer")
                .OnTrigger("talk", "Talking", 0.5f, layer: 1);
            // The id ties this character object to the Marie asset registered above.
            Marie = Engine.Set(marie.AddComponent<Character>(), "_id", CharacterID.ID.Marie);
            marie.AddComponent<AgentController>();
            new GameObject("CharacterTracker").AddComponent<CharacterTracker>();

            var canvas = UI.ScreenCanvas().transform;
            var box = Engine.UIObject("DialogueBox", canvas);
            var boxFader = box.AddComponent<CanvasFader>();
            // The box's alpha is read from this CanvasGroup, the one the fader is expected to
            // drive.
            Box = box.GetComponent<CanvasGroup>();
            NameTag = (RectTransform)Engine.UIObject("NameTag", box.transform).transform;
            NameTag.sizeDelta = new Vector2(600, 60);
            // Sets a floor for the name tag's width; the speaker test asserts the width that
            // results for Marie's name.
            Engine.Set(NameTag.gameObject.AddComponent<UseSizeOfText>(), "minimumWidth", 40f);
            Name = Engine.UIObject("Name", NameTag).AddComponent<TextMeshProUGUI>();
            Line = Engine.UIObject("Line", box.transform).AddComponent<TextMeshProUGUI>();
            var skip = Engine.UIObject("Continue", box.transform);
            // Tagged SkipButton and given a 100x50 rect so the pointer can land on it; the Image
            // gives the button a graphic for UI raycasts to hit.
            skip.tag = "SkipButton";
            ((RectTransform)skip.transform).sizeDelta = new Vector2(100, 50);
            Continue = skip.AddComponent<Button>();
            Continue.gameObject.AddComponent<Image>();
            Portrait = Engine.UIObject("Portrait", canvas).AddComponent<Image>();
            Portrait.gameObject.AddComponent<CanvasFader>();
            PortraitGroup = Portrait.GetComponent<CanvasGroup>();
            Marker = Engine.UIObject("SpeakerMarker", canvas).transform;
            // The marker follows Marie's world position on screen.
            Marker.gameObject.AddComponent<UIPositionFromObjectInScene>().objectInWorld = marie.transform;
            var options = Engine.UIObject("Options", canvas);
            var optionsFader = options.AddComponent<CanvasFader>();
            OptionList = options.AddComponent<VerticalLayoutGroup>().transform;

            var go = new GameObject("Dialogue Runner") { tag = "Dialogue" };
            Runner = go.AddComponent<DialogueRunner>();
            Runner.SetProject(StandIn.Yarn.Project(yarn));
            var buttons = go.AddComponent<HorizontalPresenterButtonHandler>();
            Engine.Set(buttons, "_continueButton", Continue);
            Engine.Set(buttons, "_dialogueRunner", Runner);
            // The button handler also listens to the UI/Submit action bound to Enter, which
            // PressEnter taps.
            Engine.Set(buttons, "_skipAction", StandIn.Input.ProjectAction("UI/Submit", "<Keyboard>/enter"));
            var sprites = go.AddComponent<DialogueSpriteProcessor>();
            Engine.Set(sprites, "_image", Portrait);
            Engine.Set(sprites, "_fadeTime", 0.2f);
            var talking = go.AddComponent<DialogueAnimationProcessor>();
            var lines = go.AddComponent<HorizontalLinePresenter>();
            Engine.Set(lines, "_typewriterSpeed", CharsPerSecond);
            // All three handlers receive the line's markup: the button handler, the portrait
            // processor and the talking processor.
            Engine.Set(lines, "eventHandlers", new System.Collections.Generic.List<ActionMarkupHandler> { buttons, sprites, talking });
            Engine.Set(lines, "_canvasFader", boxFader);
            Engine.Set(lines, "_nameText", Name);
            Engine.Set(lines, "_lineText", Line);
            Engine.Set(lines, "_dialogueCameraTargetPrefab", cameraTarget);
            Engine.Set(lines, "_dialogueCameraOffset", CameraOffset);
            // The hook runs after the defaults are set and before any component starts, so a
            // test's overrides win; the colour test uses it for character colours and colour tags.
            presenter?.Invoke(lines);
            var choices = go.AddComponent<HorizontalOptionsPresenter>();
            Engine.Set(choices, "_canvasFader", optionsFader);
            Engine.Set(choices, "_verticalLayoutGroup", OptionList.GetComponent<VerticalLayoutGroup>());
            Engine.Set(choices, "_optionViewPrefab", optionPrefab);
            StandIn.Yarn.Presenters(Runner, lines, choices);
            new GameObject("StageEvents").AddComponent<StageEvents>();
        });
        // One frame lets every Start run, so the node begins only once all components are set up.
        Engine.RunFrames(1);
        Runner.StartDialogue(node);
    }

    static Sprite Portraits(string emotion)
    {
        // Each emotion's portrait is a blank 4x4 sprite named after it, loadable at Marie's club
        // portrait path; tests compare the instance, not the pixels.
        var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        sprite.name = emotion;
        Engine.Asset($"Sprites/Dialogue/Marie/Club/{emotion}", sprite);
        return sprite;
    }

    /// <summary>What the line field shows: its text up to the visible characters.</summary>
    public string Shown => Line.text[..Math.Min(Line.maxVisibleCharacters, Line.text.Length)];

    /// <summary>Runs until the line field shows the whole text; false when it never does.</summary>
    public bool RunUntilShown(string text, int maxFrames = 600) => Engine.RunUntil(() => Shown == text, maxFrames);

    /// <summary>
    /// The options currently in the list; this is an empty array once the presenter has cleared
    /// them.
    /// </summary>
    public OptionItem[] Options => OptionList.GetComponentsInChildren<OptionItem>();

    /// <summary>
    /// Each option's label text, in list order.
    /// </summary>
    public string[] OptionLabels => Options.Select(o => o.GetComponentInChildren<TMP_Text>().text).ToArray();

    /// <summary>Runs until the box is up with the line's text in it.</summary>
    public bool RunUntilLine(string text) => Engine.RunUntil(() => Line.text == text && Box.alpha == 1f, 120);

    /// <summary>
    /// The layer weight is 0 while Marie is silent and 1 while she talks; tests wait for those
    /// exact values.
    /// </summary>
    public float TalkingWeight => MarieAnimator.GetLayerWeight(MarieAnimator.GetLayerIndex("Talking Layer"));

    public void ClickContinue()
    {
        UI.Click(Continue.gameObject);
        UI.Move(Vector2.zero); // the player's pointer leaves the button again
    }

    /// <summary>Enter, as the player presses it: through the Input System's UI/Submit action.</summary>
    public void PressEnter()
    {
        StandIn.Input.Tap(Key.Enter);
        // Two frames let the tap reach the UI before the caller asserts.
        Engine.RunFrames(2);
    }
}
