/*
 * Exercises barks end to end. Scene wires a BarkManager, one Bark with its own DialogueRunner, and
 * an NPC bark point, all inside ChatStage.Build. Each test then moves the player with Warp and
 * advances engine time to see when the bark starts, shows and stops. Scene must run before
 * anything reads _player, _main, _bark or _npcBarkPoint, because it assigns them during the build.
 * The presenters callback also runs during the build, so a test captures the bubble or view it
 * creates through a closure.
 */
using System;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

// Barks.
public class BarkTests
{
    /// <summary>
    /// A single event path shared by the bark voice presenter, the Fmod fake's description and the
    /// lookups, so all three refer to the same event.
    /// </summary>
    const string BarkVoice = "event:/VO/Bark";
    /// <summary>
    /// Distances to Pepa at (0,0,5): Near is 2, inside the 3-unit start radius. Between is 4,
    /// outside the start radius but inside the 5-unit stop radius. Far is 10, beyond both.
    /// </summary>
    static readonly Vector3 Near = new(0, 0, 3), Between = new(0, 0, 1), Far = new(0, 0, -5);

    /// <summary>
    /// Assigned by Scene; warping this agent is how each test moves the player relative to the
    /// bark's radii.
    /// </summary>
    NavMeshAgent _player;
    /// <summary>
    /// _main is the main "Dialogue" runner handed to the manager; _bark is the Bark's own runner,
    /// whose IsDialogueRunning tells whether a bark is playing.
    /// </summary>
    DialogueRunner _main, _bark;
    /// <summary>
    /// Pepa's bark point, where the bubble and voice are expected. Its grandparent is the NPC
    /// transform used as the bark's center.
    /// </summary>
    Transform _npcBarkPoint;

    /// <summary>A scene with the player (driven by the InputHandler), the old man Pepa at (0,0,5), the main "Dialogue"
    /// runner (voiced, so its lines wait to be continued) and a BarkManager whose Bark starts within 3 units of Pepa
    /// and stops beyond 5, running its node on its own runner with the given presenters.</summary>
    void Scene(string barkYarn, Func<GameObject, DialoguePresenterBase[]> presenters, string variable = "", bool playOnce = false)
    {
        // Resetting first gives each test a fresh play mode before the fields are reassigned
        // inside the build.
        ChatStage.Reset();
        ChatStage.Build(() =>
        {
            ChatStage.Camera();
            var vanessa = ChatStage.Person("Vanessa", CharacterID.ID.Vanessa, Color.red, tag: "Player");
            _player = vanessa.gameObject.AddComponent<NavMeshAgent>();
            new GameObject("Model").AddComponent<Animator>().transform.SetParent(vanessa.transform);
            var agent = vanessa.gameObject.AddComponent<AgentController>();
            // The InputHandler's _startAgent is the player's AgentController, which is how the
            // player comes to be driven by it.
            Engine.Set(new GameObject("InputHandler").AddComponent<InputHandler>(), "_startAgent", agent);
            // Starts the player at Far, 10 units from Pepa, so no bark can start while the scene
            // settles.
            _player.Warp(Far);

            _npcBarkPoint = Npc("Pepa", CharacterID.ID.OldMan, new Vector3(0, 0, 5));

            var voice = new GameObject("Voice Over").AddComponent<VoiceOverDialoguePresenter>();
            // The main runner's voice uses a different event path from BarkVoice, so
            // Fmod.Of(BarkVoice) counts only bark voices.
            Engine.Set(voice, "_voEvent", new EventReference { Path = "event:/VO/Dialogue" });
            // Unlock only sets $oldman_bark and ends at once. Talk shows one voiced line that
            // holds until RequestNextLine.
            _main = ChatStage.Runner("Dialogue Runner", "Dialogue", @"title: Unlock
---
<<set $oldman_bark to true>>
===
title: Talk
---
Pepa: Wait, listen. #line:Talk_01
===", voice);

            var manager = new GameObject("Barks").AddComponent<BarkManager>();
            // The manager is given the main runner; the second test expects barks to wait for it
            // and to be interrupted by it.
            Engine.Set(manager, "_mainDialogue", _main);
            var bark = new GameObject("Old man's bark").AddComponent<Bark>();
            bark.transform.SetParent(manager.transform);
            var runnerObject = new GameObject("Bark Runner");
            runnerObject.transform.SetParent(bark.transform);
            // The callback receives the bark runner's GameObject, so its presenters are added
            // there before they are registered on the runner.
            _bark = StandIn.Yarn.Presenters(runnerObject.AddComponent<DialogueRunner>(), presenters(runnerObject));
            // NPC, BarkSource, BarkPoint: two parents up from the bark point is the NPC itself, so
            // distances are measured from (0,0,5).
            Engine.Set(bark, "_center", _npcBarkPoint.parent.parent);
            Engine.Set(bark, "_startRadius", 3f);
            Engine.Set(bark, "_stopRadius", 5f);
            Engine.Set(bark, "_dialogueRunner", _bark);
            // The bark project's node must be titled "Bark", since this reference names that node.
            Engine.Set(bark, "_dialogue", new DialogueReference(StandIn.Yarn.Project(barkYarn), "Bark"));
            // The unlock variable and play-once flag come from Scene's optional parameters; only
            // the first test sets them.
            Engine.Set(bark, "_unlockVariable", variable);
            Engine.Set(bark, "_playOnce", playOnce);
        });
    }

    /// <summary>An NPC with its BarkSource and the bark point 2 units above; returns the bark point.</summary>
    static Transform Npc(string name, CharacterID.ID id, Vector3 position)
    {
        var npc = ChatStage.Person(name, id, new Color(0.5f, 0.5f, 0.5f));
        npc.transform.position = position;
        var source = new GameObject("BarkSource").AddComponent<BarkSource>();
        // With worldPositionStays false the BarkSource sits at the NPC's origin, so the bark point
        // lands 2 units above the NPC's position.
        source.transform.SetParent(npc.transform, false);
        var point = new GameObject("BarkPoint").transform;
        point.SetParent(source.transform, false);
        point.localPosition = new Vector3(0, 2, 0);
        Engine.Set(source, "_barkPoint", point);
        return point;
    }

    /// <summary>A bark bubble: a CanvasGroup with BarkUI, its text in a layout group.</summary>
    static BarkUI Bubble(Transform parent)
    {
        var go = Engine.UIObject("BarkBubble", parent);
        // Alpha reads this CanvasGroup to tell whether the bubble is visible.
        go.AddComponent<CanvasGroup>();
        var layout = Engine.UIObject("Layout", go.transform);
        layout.AddComponent<VerticalLayoutGroup>();
        var ui = go.AddComponent<BarkUI>();
        Engine.Set(ui, "_text", ChatStage.Text("Text", layout.transform));
        return ui;
    }

    /// <summary>
    /// Throws when the component has no CanvasGroup; it is only called on bubbles made by Bubble.
    /// </summary>
    static float Alpha(Component c) => c.GetComponent<CanvasGroup>().alpha;

    [Fact]
    public void AnUnlockedBarkShowsItsBubbleOverTheNpcWithItsVoiceOnceWhenThePlayerComesNear()
    {
        BarkUI bubble = null;
        Scene(@"title: Bark
---
Pepa: Back in my day... #line:OldMan_01
===", runner =>
        {
            bubble = Bubble(UI.ScreenCanvas("Bark Canvas").transform);
            var line = runner.AddComponent<BarkLineView>();
            Engine.Set(line, "_ui", bubble);
            var voice = runner.AddComponent<BarkVoiceOverPresenter>();
            Engine.Set(voice, "_voEvent", new EventReference { Path = BarkVoice });
            return new DialoguePresenterBase[] { line, voice };
        }, variable: "oldman_bark", playOnce: true);
        // The bark event is described as one second long with a programmer sound, so the voice can
        // be checked for its line key and for having stopped.
        Fmod.Describe(BarkVoice, length: 1f, programmerSound: true);

        // The player is Near but the bark is still locked: a second of frames must not start it
        // while $oldman_bark is unset.
        _player.Warp(Near);
        Engine.RunSeconds(1f);
        Assert.False(_bark.IsDialogueRunning, "locked until the main dialogue unlocks it");

        // Unlock runs only a set command, so the main dialogue ends immediately and the bark is
        // free to start.
        _main.StartDialogue("Unlock");
        ChatStage.Until(() => _bark.IsDialogueRunning, "the bark");
        // After the bark starts, the variable must be absent or false; a failed TryGetValue and a
        // stored false both pass.
        Assert.False(_main.VariableStorage.TryGetValue("$oldman_bark", out bool unlocked) && unlocked, "a play-once bark locks itself");
        Engine.RunSeconds(0.2f);
        Assert.Equal(("Back in my day...", 1f), (bubble.GetComponentInChildren<TMP_Text>().text, Alpha(bubble)));
        // The bubble is expected within one pixel of the bark point's screen projection.
        Vector2 over = Camera.main.WorldToScreenPoint(_npcBarkPoint.position);
        Assert.True(Vector2.Distance(over, bubble.transform.position) < 1f, $"bubble at {bubble.transform.position}, NPC at {over}");
        var voice = Assert.Single(Fmod.Of(BarkVoice));
        // The programmer sound key is the line ID from the #line tag, and the voice plays at the
        // bark point.
        Assert.Equal(("OldMan_01", _npcBarkPoint.position), (voice.ProgrammerSound, voice.Position));

        // About 1.3 s after the start, the one-second voice has stopped while the line is still
        // up.
        Engine.RunSeconds(1.1f);
        Assert.True(_bark.IsDialogueRunning, "17 characters are shown for the 1.5 s minimum");
        Assert.Equal(PLAYBACK_STATE.STOPPED, voice.State);
        // Allows up to 30 frames for the line to end, then 0.3 s for the bubble to fade to zero.
        ChatStage.Until(() => !_bark.IsDialogueRunning, "the bark's end", 30);
        Engine.RunSeconds(0.3f);
        Assert.Equal(0f, Alpha(bubble));

        // Two more seconds with the player still Near. A repeat would start another run and
        // another voice instance, which Assert.Single rules out.
        Engine.RunSeconds(2f);
        Assert.False(_bark.IsDialogueRunning, "played once");
        Assert.Single(Fmod.Of(BarkVoice));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void ABarkWaitsForTheMainDialogueYieldsToItAndStopsWhenThePlayerWalksAway()
    {
        Scene(@"title: Bark
---
Pepa: Back in my day we walked to school uphill, both ways, in the snow.
===", runner =>
        {
            var line = runner.AddComponent<BarkLineView>();
            Engine.Set(line, "_ui", Bubble(UI.ScreenCanvas("Bark Canvas").transform));
            return new DialoguePresenterBase[] { line };
        });
        // The main dialogue starts before the player comes near, so the bark finds it already
        // running.
        _main.StartDialogue("Talk");
        _player.Warp(Near);
        Engine.RunSeconds(2f);
        Assert.False(_bark.IsDialogueRunning, "no bark while the main dialogue runs");

        // Talk has one line, so advancing it ends the main dialogue; the bark then has 60 frames
        // to start.
        _main.RequestNextLine();
        ChatStage.Until(() => _bark.IsDialogueRunning, "the bark once the main dialogue is over", 60);
        // Restarting Talk while the bark plays must stop the bark within one frame.
        _main.StartDialogue("Talk");
        Engine.RunFrames(1);
        Assert.False(_bark.IsDialogueRunning, "the main dialogue's start interrupts the bark");
        _main.RequestNextLine();
        Engine.RunSeconds(2f);
        Assert.False(_bark.IsDialogueRunning, "no new bark before the player has left the start radius");

        // Between counts as leaving the start radius. A second there and then back to Near rearms
        // the bark.
        _player.Warp(Between);
        Engine.RunSeconds(1f);
        _player.Warp(Near);
        ChatStage.Until(() => _bark.IsDialogueRunning, "the bark when the player comes back", 60);
        // Between now tests the stop radius: the running bark keeps going there, and only Far
        // stops it, within two frames.
        _player.Warp(Between);
        Engine.RunFrames(2);
        Assert.True(_bark.IsDialogueRunning, "still within the stop radius");
        _player.Warp(Far);
        Engine.RunFrames(2);
        Assert.False(_bark.IsDialogueRunning, "stopped beyond the stop radius");
        Assert.Empty(Engine.Exceptions);
    }

    /// <summary>A bark cloud: its bubble, and the prefab of the SlowingField it spawns (a sprite, the bark point below).</summary>
    static BarkCloudInstance Cloud() => Engine.Prefab("BarkCloud", go =>
    {
        var instance = go.AddComponent<BarkCloudInstance>();
        Engine.Set(instance, "_ui", Bubble(Engine.UIObject("Canvas", go.transform).transform));
        // _prefabCloud holds the nested prefab's SlowingField component rather than its
        // GameObject; the last test counts these fields to see that they are pooled.
        Engine.Set(instance, "_prefabCloud", Engine.Prefab("SlowingCloud", cloud =>
        {
            var field = cloud.AddComponent<SlowingField>();
            Engine.Set(field, "_spriteRenderer", cloud.AddComponent<SpriteRenderer>());
            new GameObject("BarkPoint").transform.SetParent(cloud.transform);
        }).GetComponent<SlowingField>());
    }).GetComponent<BarkCloudInstance>();

    [Fact]
    public void CloudsSpawnApartUpToTheCapFromTheirPoolAndLastAtLeastTheMinimum()
    {
        // Captured in the presenters callback, since the view only exists once Scene's build has
        // run.
        BarkCloudView view = null;
        Scene(@"title: Bark
---
Pepa: Hm.
Babička: Hm?
Karel: Ha.
Tonda: Ho.
===", runner =>
        {
            // Babička stands 1 unit from Pepa, while Karel and Tonda stand 4 units to either side.
            // The spacing shows which speakers get clouds.
            Npc("Babička", CharacterID.ID.Grandma, new Vector3(1, 0, 5));
            Npc("Karel", CharacterID.ID.Worker, new Vector3(-4, 0, 5));
            Npc("Tonda", CharacterID.ID.StoreBoy, new Vector3(4, 0, 5));
            view = runner.AddComponent<BarkCloudView>();
            Engine.Set(view, "_barkInstancePrefab", Cloud());
            // With a cap of two, the expected clouds are Pepa's and Karel's. Babička's line, from
            // 1 unit beside Pepa, is not among them, and Tonda's would be a third.
            Engine.Set(view, "_maxClouds", 2);
            return new DialoguePresenterBase[] { view };
        });
        BarkCloudInstance[] clouds = null;
        // The second round checks that the same instances and fields are reused, not new ones.
        for (int round = 0; round < 2; round++)
        {
            _player.Warp(Near);
            // Waits for both clouds to be active. Clouds do not hold lines, so one frame later the
            // bark's runner has finished.
            ChatStage.Until(() => view.GetComponentsInChildren<BarkCloudInstance>().Count(c => c.Active) == 2, "the bark's clouds", 60);
            Engine.RunFrames(1);
            Assert.False(_bark.IsDialogueRunning, "clouds don't hold the bark's lines");
            clouds = view.GetComponentsInChildren<BarkCloudInstance>();
            Assert.Equal(2, clouds.Length);
            // Both sides are ordered by text, so spawn order does not matter.
            Assert.Equal(new[] { ("Hm.", new Vector3(0, 0, 5)), ("Ha.", new Vector3(-4, 0, 5)) }.OrderBy(c => c.Item1),
                clouds.Select(c => (c.GetComponentInChildren<TMP_Text>().text, c.GetCloudPosition())).OrderBy(c => c.Item1));

            // At 1.3 s both clouds are still shown; 0.5 s more makes 1.8 s, past the 1.5 s
            // minimum, and both must be inactive.
            Engine.RunSeconds(1.3f);
            Assert.All(clouds, c => Assert.True(c.Active, "3 characters are shown for the 1.5 s minimum"));
            Engine.RunSeconds(0.5f);
            Assert.All(clouds, c => Assert.False(c.Active));
            // Between leaves the start radius, so the next round's warp to Near can start the bark
            // again.
            _player.Warp(Between);
            Engine.RunSeconds(0.6f);
        }
        // Each round found exactly two instances under the view, so round two reused round one's.
        Assert.Equal(clouds, view.GetComponentsInChildren<BarkCloudInstance>());
        // Two SlowingFields exist when inactive ones are included, and none is active, so spawned
        // fields go back to an inactive pool.
        Assert.Equal(2, UnityEngine.Object.FindObjectsByType<SlowingField>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length);
        Assert.Empty(UnityEngine.Object.FindObjectsByType<SlowingField>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        Assert.Empty(Engine.Exceptions);
    }
}
