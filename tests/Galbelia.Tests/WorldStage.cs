using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using StandIn;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Yarn.Unity;

/// <summary>A point-and-click scene as the game's world scenes hold it: a top-down main camera with a Cinemachine
/// brain and camera, walkable ground, the game state machine, a "Dialogue" runner, the InputHandler with its goal
/// indicator, radial hold fill, interaction indicator and click sound, a highlight spawner, and the player agent.</summary>
sealed class World
{
    public Camera Camera;
    public CinemachineCamera CinCamera;
    public GameStateMachine States;
    public DialogueRunner Runner;
    public HeldLines Lines;
    public InputHandler Handler;
    public AgentController Player;
    public Character PlayerCharacter;
    public Image RadialImage, Indicator;
    public Canvas Canvas;
    public readonly List<string> Started = new();

    public const string ClickSound = "event:/SFX/Click";

    /// <summary>Resets the engine and builds the scene (`more` adds the test's own objects in the same build), or
    /// registers it as the named scene for the Director to load.</summary>
    public World(string yarn = "title: Start\n---\n===\n", System.Action<World> more = null, string scene = null)
    {
        // With a scene name, nothing is reset or built now. Population happens when that scene
        // loads.
        if (scene != null) { Engine.AddScene(scene, () => Populate(yarn, more)); return; }
        Engine.Reset();
        Engine.Build(() => Populate(yarn, more));
        Engine.RunSeconds(0.2f); // InputHandler takes input 0.1 s after its Start
    }

    void Populate(string yarn, System.Action<World> more)
    {
        // Placed 20 units up and pitched 90°, the camera looks straight down, so screen points map
        // onto the ground plane.
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.position = new Vector3(0, 20, 0);
        cam.transform.rotation = Quaternion.Euler(90, 0, 0);
        Camera = cam.AddComponent<Camera>();
        cam.AddComponent<CinemachineBrain>();
        CinCamera = new GameObject("CinemachineCamera").AddComponent<CinemachineCamera>();

        // The 1-unit box centred at y -0.5 puts the walkable surface at y 0, 60 by 60 units.
        var ground = new GameObject("Ground") { tag = "Walkable" };
        ground.transform.position = new Vector3(0, -0.5f, 0);
        ground.AddComponent<BoxCollider>().size = new Vector3(60, 1, 60);

        new GameObject("EventSystem").AddComponent<EventSystem>();
        Canvas = UI.ScreenCanvas();

        var runnerGo = new GameObject("Dialogue Runner") { tag = "Dialogue" };
        Runner = runnerGo.AddComponent<DialogueRunner>();
        Runner.SetProject(StandIn.Yarn.Project(yarn));
        Lines = runnerGo.AddComponent<HeldLines>();
        StandIn.Yarn.Presenters(Runner, Lines);
        // Records the node name of each dialogue start, in order.
        Runner.onDialogueStart.AddListener(() => Started.Add(Runner.Dialogue.CurrentNode));
        States = new GameObject("GameStateMachine").AddComponent<GameStateMachine>();

        var audio = new GameObject("AudioManager").AddComponent<AudioManager>();
        // The click SFX is registered under ClickSound's path, so ClickSounds counts its plays.
        var click = new SFX();
        Engine.Set(click, "type", Enums.SFXType.Click);
        Engine.Set(click, "soundReference", new EventReference { Path = ClickSound });
        Engine.Set(audio, "_sfx", new[] { click });
        var clickSource = new GameObject("ClickSound").AddComponent<SoundSource>();
        clickSource.sfxType = Enums.SFXType.Click;
        clickSource.startOn = Enums.StartOn.FromCode;

        var spawner = new GameObject("Highlights").AddComponent<HighlightSpawner>();
        Engine.Set(spawner, "_container", Canvas.transform);
        Engine.Set(spawner, "_highlightPrefab", Engine.Prefab("Highlight", go =>
        {
            go.AddComponent<CanvasGroup>();
            var h = go.AddComponent<ColorSpriteHighlight>();
            Engine.Set(h, "_image", go.AddComponent<Image>());
            Engine.Set(h, "_highlightedColor", Color.yellow);
            Engine.Set(h, "_baseColor", Color.white);
            Engine.Set(h, "_interactedColor", Color.black);
        }));

        var indicator = Engine.UIObject("InteractionIndicator", Canvas.transform);
        Indicator = indicator.AddComponent<Image>();
        // With raycastTarget off, the UI raycaster ignores this image and clicks pass through it.
        Indicator.raycastTarget = false;
        Engine.Set(indicator.AddComponent<InteractionIndicator>(), "_selection", new InteractionIndicator.IndicatorSetup { color = Color.green });
        Engine.Set(indicator.GetComponent<InteractionIndicator>(), "_illegalMove", new InteractionIndicator.IndicatorSetup { color = Color.red });

        var radial = Engine.UIObject("RadialFill", Canvas.transform);
        RadialImage = radial.AddComponent<Image>();
        // Off for the same reason as the indicator, so the fill never swallows clicks.
        RadialImage.raycastTarget = false;
        Engine.Set(radial.AddComponent<RadialFill>(), "_image", RadialImage);

        (Player, PlayerCharacter) = Agent("Player", Vector3.zero);
        Player.gameObject.tag = "Player";

        var goal = Engine.Prefab("GoalIndicator", go =>
        {
            new GameObject("Marker").transform.SetParent(go.transform);
            go.AddComponent<GoalIndicator>();
        });
        Handler = new GameObject("InputHandler").AddComponent<InputHandler>();
        Engine.Set(Handler, "_mainCinCamera", CinCamera);
        Engine.Set(Handler, "_startAgent", Player);
        Engine.Set(Handler, "_playerStoppingDistance", 0.2f);
        Engine.Set(Handler, "_navMask", (LayerMask)Physics.DefaultRaycastLayers);
        Engine.Set(Handler, "_goalIndicatorPrefab", goal.GetComponent<GoalIndicator>());
        Engine.Set(Handler, "_holdInteractionUI", radial.GetComponent<RadialFill>());
        Engine.Set(Handler, "_clickSource", clickSource);

        // The test's own objects come last and can reference everything built above.
        more?.Invoke(this);
    }

    /// <summary>An agent as the game's character prefabs hold one: NavMeshAgent, Character, AgentController, a model with an Animator.</summary>
    public static (AgentController, Character) Agent(string name, Vector3 at, RuntimeAnimatorController controller = null)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NavMeshAgent>();
        var character = go.AddComponent<Character>();
        var agent = go.AddComponent<AgentController>();
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        // Without a controller, the agent gets the default from Animators.Controller().
        model.AddComponent<Animator>().runtimeAnimatorController = controller ?? Animators.Controller();
        return (agent, character);
    }

    /// <summary>An Interactable with a collider, a child spot to walk to (or none), and the given interactions on it.</summary>
    public static Interactable Interactable(string name, Vector3 at, Vector3? spot, params System.Type[] interactions)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        // The centre is raised 0.5, so the unit box sits on the ground, from y 0 to 1 when placed
        // at y 0.
        go.AddComponent<BoxCollider>().center = new Vector3(0, 0.5f, 0);
        var spotGo = new GameObject("Spot");
        spotGo.transform.SetParent(go.transform);
        // With no spot given, the child sits on the interactable itself and _interactSpot is left
        // unset.
        spotGo.transform.position = spot ?? at;
        var interactable = go.AddComponent<Interactable>();
        if (spot != null) Engine.Set(interactable, "_interactSpot", spotGo.transform);
        foreach (var type in interactions) go.AddComponent(type);
        return interactable;
    }

    /// <summary>Wires a click on the interactable to a call, as its inspector's On Single Click list would.</summary>
    public static void OnClick(Interactable interactable, UnityAction call)
    {
        Engine.Set(interactable, "_autoAppointInteractions", false);
        On(interactable, "_onSingleClick", call);
    }

    /// <summary>Adds a persistent listener to a component's serialized UnityEvent field.</summary>
    public static void On(object target, string field, UnityAction call) => Engine.AddPersistentListener(Engine.Get<UnityEventBase>(target, field), call);

    public static DialogueInteraction Talk(GameObject on, World world, string node)
    {
        // Reuses an existing DialogueInteraction, so a second call repoints it instead of adding
        // another.
        var talk = on.GetComponent<DialogueInteraction>() ?? on.AddComponent<DialogueInteraction>();
        Engine.Set(talk, "_dialogue", new DialogueReference(world.Runner.YarnProject, node));
        return talk;
    }

    public Vector2 ScreenPoint(Vector3 world) => Camera.WorldToScreenPoint(world);

    public void Click(Vector3 world) => Input.Click(ScreenPoint(world));

    public int ClickSounds => Fmod.Of(ClickSound).Count();

    public Vector3 PlayerAt => Player.transform.position;

    /// <summary>Runs frames until the dialogue box shows this line.</summary>
    public bool At(string line) => Engine.RunUntil(() => Lines.Shown.LastOrDefault() == line, 900);
}

/// <summary>Stands for the dialogue box: records each line and holds it until the runner is asked for the next line.</summary>
class HeldLines : DialoguePresenterBase
{
    public readonly List<string> Shown = new();
    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        Shown.Add(line.TextWithoutCharacterName.Text);
        // Holds the line until the runner cancels the next-line token.
        await YarnTask.WaitUntilCanceled(token.NextLineToken);
    }
}
