using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

/// <summary>A dialogue presenter that records each line and holds it a second, as a reader would.</summary>
sealed class LineLog : DialoguePresenterBase
{
    public readonly List<string> Lines = new();

    /// <summary>
    /// The line is recorded as soon as it is shown. The one-second hold ends early if the next-line
    /// token is cancelled.
    /// </summary>
    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        Lines.Add(line.Text.Text);
        await YarnTask.Delay(TimeSpan.FromSeconds(1), token.NextLineToken);
    }
}

/// <summary>A level with a player who picks items up and the drag-and-drop minigames, built as the game's scene
/// files hold them: a dialogue runner (with the game's StageEvents), the game state machine, an event system, the
/// input handler controlling Vanessa, whose Animator plays "PickingUp"/"PuttingDown" for half a second.</summary>
class ItemsStage
{
    public DialogueRunner Runner;
    public LineLog Log;
    public AgentController Player;
    public Animator Animator;
    public Canvas Canvas;
    public readonly Dictionary<string, GameObject> Objects = new();
    public readonly List<string> Events = new();

    public ItemsStage(string yarn, Action<ItemsStage> build)
    {
        Engine.Reset();
        Engine.Build(() =>
        {
            var dialogue = new GameObject("Dialogue Runner") { tag = "Dialogue" };
            Runner = dialogue.AddComponent<DialogueRunner>();
            Runner.SetProject(StandIn.Yarn.Project(yarn));
            Log = dialogue.AddComponent<LineLog>();
            StandIn.Yarn.Presenters(Runner, Log);
            new GameObject("Game State").AddComponent<GameStateMachine>();
            new GameObject("Stage Events").AddComponent<StageEvents>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            Canvas = UI.ScreenCanvas();

            Player = new GameObject("Vanessa") { tag = "Player" }.AddComponent<AgentController>();
            Player.gameObject.AddComponent<CapsuleCollider>();
            var model = new GameObject("Model");
            model.transform.SetParent(Player.transform, false);
            Animator = model.AddComponent<Animator>();
            // Each pick-up or put-down trigger enters a half-second state tagged for PickUp's
            // waits, then returns to Idle.
            Animator.runtimeAnimatorController = Animators.Controller("Vanessa", "Idle", "Base Layer", "Basket Layer")
                .OnTrigger("PickUp", "PickingUp", 0.5f).OnTrigger("PickUpBasket", "PickingUp", 0.5f)
                .OnTrigger("PutDown", "PuttingDown", 0.5f).OnTrigger("PutDownBasket", "PuttingDown", 0.5f);
            Engine.Set(new GameObject("Input Handler").AddComponent<InputHandler>(), "_startAgent", Player);

            // Drop and Paper are bound here so that Played can count them; any other SFX type
            // counts zero.
            Audio(null, new[] { Enums.SFXType.Drop, Enums.SFXType.Paper });
            build(this);
        });
        // Half a second after building lets every component start before a test acts.
        Engine.RunSeconds(0.5f);
    }

    public GameObject this[string name] => Objects[name];
    public T Get<T>(string name) => Objects[name].GetComponent<T>();

    /// <summary>An AudioManager binding each SFX to "event:/SFX/Name" and each OST to "event:/OST/Name".</summary>
    public static AudioManager Audio(Transform parent, Enums.SFXType[] sfx, params Enums.OSTType[] ost)
    {
        var go = new GameObject("Audio Manager");
        go.transform.SetParent(parent, false);
        var audio = go.AddComponent<AudioManager>();
        Engine.Set(audio, "_sfx", sfx.Select(t => Bind(new SFX(), t, "SFX")).ToArray());
        Engine.Set(audio, "_ost", ost.Select(t => Bind(new OST(), t, "OST")).ToArray());
        return audio;
    }

    /// <summary>
    /// For example, SFX Drop gets the path "event:/SFX/Drop", the same path Played counts.
    /// </summary>
    static T Bind<T>(T sound, object type, string bus) where T : Sound =>
        Engine.Set(Engine.Set(sound, "type", type), "soundReference", new FMODUnity.EventReference { Path = $"event:/{bus}/{type}" });

    /// <summary>How many times an SFX has been played.</summary>
    public static int Played(Enums.SFXType type) => Fmod.Of("event:/SFX/" + type).Count();

    /// <summary>A SoundSource playing an SFX one-shot when the game asks.</summary>
    public static SoundSource Sound(Transform parent, Enums.SFXType type)
    {
        var go = new GameObject(type + " Sound");
        go.transform.SetParent(parent, false);
        var sound = go.AddComponent<SoundSource>();
        sound.sfxType = type;
        sound.startOn = Enums.StartOn.FromCode;
        return sound;
    }

    /// <summary>A SoundSource looping a soundtrack when the game asks.</summary>
    public static SoundSource Music(Transform parent, Enums.OSTType type)
    {
        // Starts as an SFX source with the default SFX type. The name, sound type and OST type
        // make it a looping soundtrack.
        var sound = Sound(parent, default);
        sound.name = type + " Music";
        sound.soundType = Enums.SoundType.OST;
        sound.ostType = type;
        sound.playType = Enums.SoundPlayType.Loop;
        return sound;
    }

    /// <summary>
    /// Objects are keyed by name, so a later object with the same name replaces the earlier entry.
    /// </summary>
    public GameObject Add(GameObject go) => Objects[go.name] = go;

    /// <summary>An item in the world: its id, a mesh hidden when picked up, an Interactable whose single click
    /// notifies the item's inventory, and a confirmed-pick-up event the scene logs.</summary>
    public Item WorldItem<TId>(string name, Action<TId> setId, Inventory.InventoryID inventory = Inventory.InventoryID.None) where TId : ItemID
    {
        var go = Add(new GameObject(name));
        Add(new GameObject(name + " Mesh")).transform.SetParent(go.transform, false);
        setId(go.AddComponent<TId>());
        var item = go.AddComponent<Item>();
        Engine.Set(item, "_gameObjectsToHide", new[] { this[name + " Mesh"] });
        // Left at the component's own inventory ID unless one is given.
        if (inventory != Inventory.InventoryID.None) Engine.Set(item, "_inventoryID", inventory);
        Engine.AddPersistentListener(Engine.Get<UnityEvent>(item, "_onConfirmedPickUp"), (UnityAction)(() => Events.Add(name + " confirmed")));
        var interactable = go.AddComponent<Interactable>();
        Engine.AddPersistentListener(Engine.Get<ExtendedUnityEvent>(interactable, "_onSingleClick"), (UnityAction)item.NotifyInventory);
        return item;
    }

    /// <summary>
    /// The object is named after the grocery's enum value, which is how tests look it up.
    /// </summary>
    public Item Grocery(GroceryID.Grocery grocery) => WorldItem<GroceryID>(grocery.ToString(), id => Engine.Set(id, "_id", grocery));

    public Item Mushroom(MushroomID.Mushroom mushroom, string name) =>
        WorldItem<MushroomID>(name, id => Engine.Set(id, "_id", mushroom), Inventory.InventoryID.MushroomBasket);

    /// <summary>A DialogueInteraction running a node on the dialogue runner, on its own object or on a given one.</summary>
    public DialogueInteraction Dialogue(string name, string node, Transform parent)
    {
        var go = Add(new GameObject(name));
        go.transform.SetParent(parent, false);
        return DialogueOn(go, node);
    }

    public DialogueInteraction DialogueOn(GameObject go, string node)
    {
        var interaction = go.AddComponent<DialogueInteraction>();
        Engine.Set(interaction, "_dialogue", new DialogueReference(Runner.YarnProject, node));
        Engine.Set(interaction, "_waitForCamera", false);
        return interaction;
    }

    /// <summary>A UI object under a parent, centred at a screen point, with a raycast-target Image.</summary>
    public GameObject Panel(string name, Transform parent, Vector2 center, Vector2 size) => Add(UIPanel(name, parent, center, size));

    public static GameObject UIPanel(string name, Transform parent, Vector2 center, Vector2 size)
    {
        var go = Engine.UIObject(name, parent);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = size;
        rt.position = center;
        go.AddComponent<Image>();
        return go;
    }

    public static Sprite Sprite(string path)
    {
        // A blank 64×64 sprite with a centred pivot. It is named by its path so a wrong sprite is
        // easy to spot.
        var sprite = UnityEngine.Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        sprite.name = path;
        Engine.Asset(path, sprite);
        return sprite;
    }

    /// <summary>A shopping-list view of an inventory: rows made from a text prefab under a vertical layout.</summary>
    public InventoryListView ListView(Inventory inventory, InventoryMiniGame miniGame = null)
    {
        var view = Panel("List", Canvas.transform, new Vector2(200, 900), new Vector2(300, 300)).AddComponent<InventoryListView>();
        Add(Engine.UIObject("Rows", view.transform)).AddComponent<VerticalLayoutGroup>();
        Engine.Set(view, "_inventory", inventory);
        Engine.Set(view, "_miniGame", miniGame);
        Engine.Set(view, "_itemUIPrefab", RowPrefab());
        return view;
    }

    /// <summary>
    /// Reads every text under the list in hierarchy order, crossed-out "&lt;s&gt;" prefixes
    /// included.
    /// </summary>
    public string[] Rows(string list = "Rows") => this[list].GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

    /// <summary>A row of a list: a text under a UI object, as the lists' prefabs are.</summary>
    public static GameObject RowPrefab() => Engine.Prefab("Row", go => go.AddComponent<TextMeshProUGUI>());

    /// <summary>
    /// Counts as hidden when the object or any parent is inactive.
    /// </summary>
    public bool Shown(string name) => this[name].activeInHierarchy;

    /// <summary>The player picks an item up as the input handler starts it (the item's Interactable is clicked with
    /// the player next to it); runs until she has been through the given animation tag and is idle again.</summary>
    public void PickUp(string name, string animationTag = "PickingUp")
    {
        Get<Interactable>(name).StartInteraction(Player.gameObject);
        // Fails if the animation never starts within 60; the idle wait that follows allows up to
        // 120.
        Assert.True(Engine.RunUntil(() => Player.CheckAnimatorStateTag(animationTag), 60), $"{name}: no {animationTag}");
        Assert.True(Engine.RunUntil(() => Player.CheckAnimatorStateTag("Idle"), 120));
        // Two more frames let the pick-up's effects settle after the animation ends.
        Engine.RunFrames(2);
    }

    /// <summary>Runs a node as a DialogueInteraction would and waits for it to end.</summary>
    public void RunNode(string node)
    {
        Runner.StartDialogue(node);
        // Allows up to 1200 so that nodes with held lines can finish.
        Assert.True(Engine.RunUntil(() => !Runner.IsDialogueRunning, 1200), $"{node} still running");
    }

    /// <summary>A player's drag: press on the item, move in steps onto the target, hold there a moment (then check
    /// what the hold shows), release.</summary>
    public static void DragAndDrop(GameObject item, Vector2 to, Action whileHeld = null)
    {
        var from = UI.CenterOf(item);
        UI.Move(from);
        UI.Down();
        Engine.RunFrames(1);
        // Ten steps of one frame each; from (1300, 300) to (700, 500), the first step lands on
        // (1240, 320).
        for (int i = 1; i <= 10; i++)
        {
            UI.Move(Vector2.Lerp(from, to, i / 10f));
            Engine.RunFrames(1);
        }
        // Holding half a second gives the slot time to show its hover colour before whileHeld
        // checks it.
        Engine.RunSeconds(0.5f);
        whileHeld?.Invoke();
        UI.Up();
        // Two frames let the drop be handled before the caller asserts.
        Engine.RunFrames(2);
    }
}
