/*
 * Covers the security guard and its older version inside a World. Store builds a guard agent that
 * targets the player, a two-sprite watched-status indicator tied to the player, and a Walls layer
 * used by the guard's sight mask. Each test adds what it needs through the more delegate, then
 * moves the player with clicks, runs Yarn nodes and advances time. It reads the status sprite,
 * guard and player positions, agent values and the hit screen. Resources and Resource build a
 * ResourceTracker with resources parented under it, for the updateResource commands handled by
 * StageEvents.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

// The security-guard tutorial.
public class SecurityTests
{
    /// <summary>
    /// Calm and Alert are separate sprite objects compared by reference with Assert.Same, so their
    /// content does not matter.
    /// </summary>
    static readonly Sprite Calm = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
    static readonly Sprite Alert = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

    SecurityGuard _guard;
    Image _status;
    World _world;

    /// <summary>The store at night: a guard watching the player (whose status shows above it), walls on "Walls".</summary>
    World Store(Vector3 guardAt, bool guardOn, string yarn = "title: Start\n---\n===\n", System.Action<World> more = null) =>
        _world = new World(yarn, w =>
        {
            // Naming layer 9 Walls lets GetMask("Walls") select it, so objects made by Wall, which
            // are also on layer 9, fall inside the guard's mask.
            Layers.Add(9, "Walls");
            var status = Engine.UIObject("WatchedStatus", w.Canvas.transform);
            _status = status.AddComponent<Image>();
            // Status 0 uses Calm and status 1 uses Alert, so the indicator's sprite shows which
            // status is current.
            Engine.Set(status.AddComponent<StatusIndicator>(), "_statuses", new[] { new StatusIndicator.Status { sprite = Calm }, new StatusIndicator.Status { sprite = Alert } });
            Engine.Set(w.PlayerCharacter, "_watchedIndicator", status.GetComponent<StatusIndicator>());
            var (agent, _) = World.Agent("Guard", guardAt, Animators.Controller());
            _guard = agent.gameObject.AddComponent<SecurityGuard>();
            Engine.Set(_guard, "_target", w.Player);
            Engine.Set(_guard, "_behaviourOn", guardOn);
            Engine.Set(_guard, "_layerMask", (LayerMask)LayerMask.GetMask("Walls"));
            // Equal minimum and maximum values make each guard wait a fixed 0.5 seconds.
            Engine.Set(_guard, "_minWaitTime", 0.5f);
            Engine.Set(_guard, "_maxWaitTime", 0.5f);
            more?.Invoke(w);
        });

    static ResourceTracker Resources(params Resource[] resources)
    {
        var tracker = new GameObject("Resources").AddComponent<ResourceTracker>();
        foreach (var r in resources) r.transform.SetParent(tracker.transform);
        return tracker;
    }

    static T Resource<T>(ResourceType type, float value) where T : Resource
    {
        var r = new GameObject(type.ToString()).AddComponent<T>();
        r.resourceType = type;
        r.initialValue = value;
        return r;
    }

    static void Wall(Vector3 at, Vector3 size)
    {
        var wall = new GameObject("Wall") { layer = 9 };
        wall.transform.position = at;
        wall.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Straight-line distance from the guard to the player, used to measure how closely the guard
    /// follows.
    /// </summary>
    float GuardToPlayer => Vector3.Distance(_guard.transform.position, _world.PlayerAt);

    [Fact]
    public void ActivateSecurityWalksTheGuardUpThenARunningPlayerIsStoppedAndReprimanded()
    {
        // The guard starts 5 units behind the player with its behaviour off; walkToPlayer brings
        // it within 0.9 to 1.5 units, and by the first line its behaviour is on.
        Store(new Vector3(0, 0, -5f), false, "title: Start\n---\n<<walkToPlayer>>\nNarrator: Near.\n<<activateSecurity>>\nNarrator: Watched.\n===\ntitle: Reprimand\n---\nGuard: No running!\n===\n", w =>
        {
            Engine.Set(w.PlayerCharacter, "_canRun", true);
            Engine.Set(_guard, "_onTargetSpottedRunning", World.Talk(_guard.gameObject, w, "Reprimand"));
            new GameObject("SecurityEvents").AddComponent<SecurityEvents>();
        });
        _world.Runner.StartDialogue("Start");
        Assert.True(_world.At("Near."));
        Assert.InRange(GuardToPlayer, 0.9f, 1.5f);
        Assert.True(_guard.BehaviourOn);
        _world.Runner.RequestNextLine();

        Assert.True(_world.At("Watched."));
        _world.Runner.RequestNextLine();
        // Half a second after activateSecurity the indicator shows Alert.
        Engine.RunSeconds(0.5f);
        Assert.Same(Alert, _status.sprite);

        // A click 14 units ahead with running allowed makes the player run; the guard starts the
        // Reprimand node, and half a second later the player has stopped short of z = 10 with zero
        // velocity.
        _world.Click(new Vector3(0, 0, 14));
        Assert.True(Engine.RunUntil(() => _world.Started.Contains("Reprimand"), 300));
        Engine.RunSeconds(0.5f);
        Assert.True(_world.PlayerAt.z < 10f);
        Assert.Equal(Vector3.zero, _world.Player.GetComponent<UnityEngine.AI.NavMeshAgent>().velocity);
    }

    [Fact]
    public void TheGuardsFollowDistanceShrinksWithEnduranceWhoseDropFlashesTheHitScreen()
    {
        Image hit = null;
        // The guard is 3 units behind with its behaviour on; the Tired node takes Endurance from
        // 100 to 40.
        Store(new Vector3(0, 0, -3), true, "title: Tired\n---\n<<updateResource Endurance -60>>\n===\n", w =>
        {
            var endurance = Resource<Endurance>(ResourceType.Endurance, 100);
            var screen = Engine.UIObject("HitScreen", w.Canvas.transform);
            hit = screen.AddComponent<Image>();
            Engine.Set(endurance, "_enduranceHitScreen", screen.AddComponent<HitScreen>());
            Resources(endurance);
            new GameObject("StageEvents").AddComponent<StageEvents>();
        });
        var guardAgent = _guard.GetComponent<UnityEngine.AI.NavMeshAgent>();
        _world.Click(new Vector3(0, 0, 6));
        Engine.RunSeconds(0.5f);
        // At full Endurance the guard's agent stops 5 units from its target, and at 40 it stops at
        // 2, as asserted below.
        Assert.Equal(5f, guardAgent.stoppingDistance);
        Engine.RunSeconds(4f);
        float fresh = GuardToPlayer;

        _world.Runner.StartDialogue("Tired");
        Engine.RunFrames(4);
        // The drop flashes the hit screen above half alpha within four frames, and the flash has
        // cleared within four seconds.
        Assert.True(hit.color.a > 0.5f);
        _world.Click(new Vector3(0, 0, 12));
        Engine.RunSeconds(4f);
        Assert.Equal(0f, hit.color.a);
        Assert.Equal(2f, guardAgent.stoppingDistance);
        _world.Click(new Vector3(0, 0, 12.5f)); // the guard heads for a moving player only
        Engine.RunSeconds(3f);
        // With the shorter stopping distance the guard ends up more than 2 units closer than the
        // distance measured at full Endurance.
        Assert.True(GuardToPlayer < fresh - 2f);
    }

    [Fact]
    public void TheGuardLosesThePlayerBehindAPillarSearchesForItAndFindsItAgain()
    {
        // The guard at (0, 0, -6) sees the player at the origin, 6 units away and inside its 6.5
        // range; the pillar stands at z = -3, just off the direct line between them.
        Store(new Vector3(0, 0, -6), true, more: _ =>
        {
            Wall(new Vector3(1.25f, 0.5f, -3), new Vector3(0.5f, 3, 0.4f));
            Engine.Set(_guard, "_maxDistance", 6.5f);
            Engine.Set(_guard, "_minWaitTime", 1f);
            Engine.Set(_guard, "_maxWaitTime", 1f);
        });
        Engine.RunSeconds(1.5f);
        Assert.Same(Alert, _status.sprite);

        // At (7, 0, 0) the player is about 9.2 units from the guard's post, past the 6.5 range, so
        // the indicator returns to Calm.
        _world.Click(new Vector3(7, 0, 0));
        Assert.True(Engine.RunUntil(() => _status.sprite == Calm, 300));
        // Records where the guard was when it lost the player, to show that it moves afterwards.
        var lostAt = _guard.transform.position;
        Assert.True(Engine.RunUntil(() => _status.sprite == Alert, 600));
        Assert.NotEqual(lostAt, _guard.transform.position); // found while walking toward where the player went

        Engine.RunSeconds(2f);
        // Two seconds later the guard is more than 1.5 units from where it lost the player and is
        // still watching.
        Assert.True(Vector3.Distance(_guard.transform.position, lostAt) > 1.5f);
        Assert.True(_world.PlayerCharacter.IsWatched());
    }

    [Fact]
    public void TheGuardTurnsRightTowardAPlayerOnItsRight()
    {
        // The guard at (-4, 0, 0) has the player at the origin along +x; it gets a Neck transform
        // under its first child and has facing the target turned on.
        Store(new Vector3(-4, 0, 0), true, more: _ =>
        {
            var neck = new GameObject("Neck").transform;
            neck.SetParent(_guard.transform.GetChild(0), false);
            Engine.Set(_guard, "_neck", neck);
            Engine.Set(_guard, "_faceTarget", true);
        });
        var animator = _guard.GetComponentInChildren<Animator>();
        Engine.RunSeconds(0.1f);

        // Within 0.1 seconds only the turnRight trigger is set, and after one second the guard's
        // yaw is between 40 and 50 degrees.
        Assert.True(Animators.TriggerSet(animator, "turnRight"));
        Assert.False(Animators.TriggerSet(animator, "turnLeft"));
        Engine.RunSeconds(1f);
        Assert.InRange(_guard.transform.eulerAngles.y, 40f, 50f);
    }

    [Fact]
    public void FirstSpottedFiresOnlyWhileTimeRemains()
    {
        int spotted = 0;
        // Time starts at 60 and the Late node takes 60 off, leaving 0.
        Store(new Vector3(0, 0, -3), false, "title: Late\n---\n<<updateResource Time -60>>\n===\n", w =>
        {
            Resources(Resource<TimeResource>(ResourceType.Time, 60));
            new GameObject("StageEvents").AddComponent<StageEvents>();
            World.On(_guard, "_onFirstSpotted", () => spotted++);
        });
        // The first look spots the player and raises onFirstSpotted once; after Time reaches 0,
        // looking again leaves the count at 1.
        _guard.StartLookingForTarget();
        Engine.RunSeconds(0.5f);
        Assert.Equal(1, spotted);

        _world.Runner.StartDialogue("Late");
        Engine.RunSeconds(0.5f);
        _guard.StartLookingForTarget();
        Engine.RunSeconds(0.5f);
        Assert.Equal(1, spotted);
    }

    [Fact]
    public void DebugSettingsSetTheGuardsAndTheWatchedActionsFlagsInADebugBuild()
    {
        DialogueAndAction watched = null;
        Store(Vector3.zero, false, more: w =>
        {
            // The watched action is a DialogueAndAction on a shelf whose talk node is Start.
            watched = World.Talk(new GameObject("Shelf"), w, "Start").gameObject.AddComponent<DialogueAndAction>();
            var settings = new GameObject("DebugSettings").AddComponent<DebugSettings>();
            Engine.Set(settings, "_secGuard", _guard);
            Engine.Set(settings, "_playerWatched", watched);
            settings.securityReprimandsRunning = false;
            settings.securityReprimandsInventory = false;
        });

        // With both debug flags false, the guard's running-reprimand flag and the action's watched
        // flag read false.
        Assert.False(_guard._reprimandRunningTarget);
        Assert.False(watched.actionWatched);
    }

    [Fact]
    public void TheOldGuardSlowsTheWatchedPlayerAndWalksUpWhenItLosesSightRebakingItsMesh()
    {
        SecurityGuardOld old = null;
        NavMeshBaker baker = null;
        // The new guard sits far off at (20, 0, 20) with its behaviour off, so only the old guard
        // acts on the player.
        Store(new Vector3(20, 0, 20), false, more: w =>
        {
            Wall(new Vector3(1.25f, 0.5f, -3), new Vector3(0.5f, 3, 0.4f));
            Engine.Set(w.PlayerCharacter, "_canRun", true);
            // The baker is centred on the player with an empty map; the old guard is given it, and
            // the test counts its builds.
            baker = new GameObject("NavMeshBaker").AddComponent<NavMeshBaker>();
            Engine.Set(baker, "_surface", new GameObject("Surface").AddComponent<Unity.AI.Navigation.NavMeshSurface>());
            Engine.Set(baker, "_map", new GameObject("Map").transform);
            Engine.Set(baker, "_navMeshCenter", w.Player.transform);
            var (agent, _) = World.Agent("OldGuard", new Vector3(0, 0, -6));
            old = agent.gameObject.AddComponent<SecurityGuardOld>();
            Engine.Set(old, "_target", w.Player.GetComponent<UnityEngine.AI.NavMeshAgent>());
            Engine.Set(old, "_baker", baker);
            Engine.Set(old, "_behaviourOn", true);
            Engine.Set(old, "_layerMask", (LayerMask)LayerMask.GetMask("Walls"));
        });
        var character = _world.PlayerCharacter;
        // The baker's NavMeshData is read before the run so its build count can be checked at the
        // end.
        var data = Engine.Get<UnityEngine.AI.NavMeshData>(baker, "_navMeshData");
        Engine.RunSeconds(0.5f);
        // Once the old guard sees the player, the player is watched and cannot run.
        Assert.True(character.IsWatched());
        Assert.False(character.CanRun());

        // Walking to (7, 0, 0) takes the player out of sight, which lets it run again; the guard
        // then walks up until it sees the player again.
        _world.Click(new Vector3(7, 0, 0));
        Assert.True(Engine.RunUntil(() => !character.IsWatched(), 300));
        Assert.True(character.CanRun());
        Assert.True(Engine.RunUntil(() => character.IsWatched(), 300));
        Engine.RunSeconds(3f);

        Assert.True(Vector3.Distance(old.transform.position, new Vector3(0, 0, -6)) > 2f); // walked up, stopped once it saw the player
        // After finding the player again the old guard stands still, the player cannot run again,
        // and the baker has built at least three times.
        Assert.Equal(Vector3.zero, old.GetComponent<UnityEngine.AI.NavMeshAgent>().velocity);
        Assert.False(character.CanRun());
        Assert.True(Platform.NavMeshBuilds(data) >= 3);
    }
}
