using FMODUnity;
using StandIn;
using UnityEngine;
using Yarn.Unity;

/// <summary>Sound, camera, cutscene and UI scaffolding: objects as the scene files hold them.</summary>
static class MediaStage
{
    public static EventReference Ev(string path) => new EventReference { Path = path };

    /// <summary>
    /// Engine.Set returns the object it set, so the nested calls set both fields and return the
    /// sound.
    /// </summary>
    public static SFX Sfx(Enums.SFXType type, string path) => Engine.Set(Engine.Set(new SFX(), "soundReference", Ev(path)), "type", type);
    public static OST Ost(Enums.OSTType type, string path) => Engine.Set(Engine.Set(new OST(), "soundReference", Ev(path)), "type", type);
    public static Ambience Amb(Enums.AmbienceType type, string path) => Engine.Set(Engine.Set(new Ambience(), "soundReference", Ev(path)), "type", type);

    /// <summary>The scene's AudioManager with its sound table.</summary>
    public static AudioManager Audio(SFX[] sfx = null, OST[] ost = null, Ambience[] ambience = null)
    {
        var manager = new GameObject("AudioManager").AddComponent<AudioManager>();
        // Empty arrays replace nulls, so the manager's sound tables are never null.
        Engine.Set(manager, "_sfx", sfx ?? new SFX[0]);
        Engine.Set(manager, "_ost", ost ?? new OST[0]);
        Engine.Set(manager, "_ambience", ambience ?? new Ambience[0]);
        return manager;
    }

    /// <summary>A SoundSource as the inspector sets it (type, index, start and play mode, spatial).</summary>
    public static T Source<T>(string name, Vector3 position, Enums.SoundType type, int index, Enums.SoundPlayType play,
        Enums.StartOn startOn = Enums.StartOn.FromCode, bool spatial = false) where T : SoundSource
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var source = go.AddComponent<T>();
        source.soundType = type;
        // The same index goes into all three type fields, so a caller passes one number whatever
        // the sound type.
        source.sfxType = (Enums.SFXType)index;
        source.ostType = (Enums.OSTType)index;
        source.ambienceType = (Enums.AmbienceType)index;
        source.playType = play;
        source.startOn = startOn;
        Engine.Set(source, "_spatial", spatial);
        return source;
    }

    public static SoundSource Source(string name, Vector3 position, Enums.SoundType type, int index, Enums.SoundPlayType play,
        Enums.StartOn startOn = Enums.StartOn.FromCode, bool spatial = false) =>
        Source<SoundSource>(name, position, type, index, play, startOn, spatial);

    /// <summary>The InputHandler with its start agent (a Character tagged Player, with a body collider) at a place.</summary>
    public static AgentController Player(Vector3 position)
    {
        // The Player tag and the body collider are set here for whatever looks the player up by
        // tag or by collision.
        var agent = new GameObject("Player") { tag = "Player" };
        agent.transform.position = position;
        agent.AddComponent<BoxCollider>();
        agent.AddComponent<Character>();
        var controller = agent.AddComponent<AgentController>();
        var handler = new GameObject("InputHandler").AddComponent<InputHandler>();
        Engine.Set(handler, "_startAgent", controller);
        return controller;
    }

    /// <summary>The main camera at a place, looking at a point.</summary>
    public static Camera MainCamera(Vector3 position, Vector3 lookAt)
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(lookAt - position));
        return go.AddComponent<Camera>();
    }

    /// <summary>The "Dialogue" runner with a project made from Yarn source; YarnEvents find it on their Start.</summary>
    public static DialogueRunner Runner(string yarn)
    {
        var runner = new GameObject("Dialogue") { tag = "Dialogue" }.AddComponent<DialogueRunner>();
        Engine.Set(runner, "yarnProject", StandIn.Yarn.Project(yarn));
        return runner;
    }

    /// <summary>Runs a node to its end.</summary>
    public static void Run(DialogueRunner runner, string node, int maxFrames = 1200)
    {
        runner.StartDialogue(node);
        // The result of RunUntil is dropped. If the node has not ended within maxFrames, Run
        // returns with the dialogue still running.
        Engine.RunUntil(() => !runner.IsDialogueRunning, maxFrames);
    }

    /// <summary>Yarn nodes, each given as (title, body lines).</summary>
    public static string Nodes(params (string title, string body)[] nodes)
    {
        var text = "";
        // Bodies go in verbatim. For example, ("A", "x") gives "title: A\n---\nx\n===\n".
        foreach (var (title, body) in nodes) text += $"title: {title}\n---\n{body}\n===\n";
        return text;
    }
}
