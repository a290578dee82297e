using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using Yarn.Unity;

/// <summary>What the phone, story-log, voice-over and bark scenes share, built as their scene files hold it.</summary>
static class ChatStage
{
    /// <summary>Play mode afresh with the English locale selected (character names come from its "Characters" table).</summary>
    public static void Reset()
    {
        Engine.Reset();
        // The name strings are added for "en" only, so they resolve only while that locale is
        // selected.
        StandIn.Localization.SelectLocale("en");
    }

    /// <summary>Builds the scene's objects as its file holds them and runs its first frame (Start), as before the game
    /// starts any dialogue in it.</summary>
    public static void Build(System.Action build)
    {
        Engine.Build(build);
        // The single frame runs Start on what was built, before any dialogue begins.
        Engine.RunFrames(1);
    }

    /// <summary>The main camera above the stage, looking down at the origin; an EventSystem for the UI.</summary>
    public static Camera Camera()
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        // Ten up and ten back, turned towards the origin, so objects near the origin are in view.
        go.transform.position = new Vector3(0, 10, -10);
        go.transform.LookAt(Vector3.zero);
        // UI clicks need an EventSystem in the scene.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        return go.AddComponent<Camera>();
    }

    /// <summary>A character with its CharacterScriptableObject: localized name, dialogue and storyteller colours.</summary>
    public static Character Person(string name, CharacterID.ID id, Color color, Color storyteller = default, string tag = "Untagged")
    {
        var data = ScriptableObject.CreateInstance<CharacterScriptableObject>();
        data.id = id;
        data.dialogueColor = color;
        data.storytellerColor = storyteller;
        // The key is the ID's enum name in the "Characters" table. The same key is registered just
        // below, so the two must stay in step.
        data.localizedName = new LocalizedString("Characters", id.ToString());
        StandIn.Localization.AddString("en", "Characters", id.ToString(), name);
        var character = new GameObject(name) { tag = tag }.AddComponent<Character>();
        // Private serialized fields are written the way the scene file would hold them.
        Engine.Set(character, "_id", id);
        Engine.Set(character, "_charRef", data);
        return character;
    }

    /// <summary>A DialogueRunner with its Yarn project and presenters, in order.</summary>
    public static DialogueRunner Runner(string name, string tag, string yarn, params DialoguePresenterBase[] presenters)
    {
        var runner = new GameObject(name) { tag = tag }.AddComponent<DialogueRunner>();
        Engine.Set(runner, "yarnProject", StandIn.Yarn.Project(yarn));
        // Presenters are attached in the order given.
        return StandIn.Yarn.Presenters(runner, presenters);
    }

    public static TMP_Text Text(string name, Transform parent) => Engine.UIObject(name, parent).AddComponent<TextMeshProUGUI>();

    /// <summary>Runs frames until the condition holds, failing the test when it never does.</summary>
    public static void Until(System.Func<bool> condition, string what, int maxFrames = 1200) =>
        Xunit.Assert.True(Engine.RunUntil(condition, maxFrames), "never: " + what);
}
