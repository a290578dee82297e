/*
 * Checks NPC wandering, following, level reset and a deprecated controller inside a World, which
 * provides the player, a dialogue runner and a click-to-move helper, and lets a delegate add extra
 * objects. Behaviour components are added to agents from World.Agent and set up through their
 * private fields. The tests then advance frames and check positions, rotations and the game-state
 * handler. Stops turns per-frame positions into a list of resting points, which the wander test
 * matches against known places.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// NPC behaviours.
public class NpcTests
{
    /// <summary>
    /// Builds a wanderer at `at` with one WanderTarget per point, named WanderPoint1 upward in the
    /// given order under a WanderPoints parent, and a fixed 1 second wait.
    /// </summary>
    static WanderBehaviour Wanderer(World w, Vector3 at, params Vector3[] targets)
    {
        var (agent, _) = World.Agent("Wanderer", at);
        var points = new GameObject("WanderPoints");
        var list = targets.Select((p, i) =>
        {
            var t = new GameObject($"WanderPoint{i + 1}").transform;
            t.SetParent(points.transform);
            t.position = p;
            return new WanderTarget(t, 1, 1);
        }).ToList();
        var wander = agent.gameObject.AddComponent<WanderBehaviour>();
        Engine.Set(wander, "_behaviourOn", true);
        Engine.Set(wander, "_wanderTargets", list);
        Engine.Set(wander, "_waitMin", 1f);
        Engine.Set(wander, "_waitMax", 1f);
        return wander;
    }

    /// <summary>
    /// Runs seconds * 60 single frames and records a stop once the position has stayed the same for
    /// 30 frames in a row; the counter keeps climbing past 30 until the next move, so each rest is
    /// recorded once however long it lasts.
    /// </summary>
    static List<Vector3> Stops(Transform who, float seconds)
    {
        var stops = new List<Vector3>();
        var last = who.position;
        int still = 0;
        for (int i = 0; i < seconds * 60; i++)
        {
            Engine.RunFrames(1);
            // Any change in position, however small, resets the counter.
            still = who.position == last ? still + 1 : 0;
            if (still == 30) stops.Add(who.position);
            last = who.position;
        }
        return stops;
    }

    [Fact]
    public void AWandererWalksToEachOfItsTargetsAndWaitsThereBeforeTheNext()
    {
        WanderBehaviour wander = null;
        var a = new Vector3(5, 0, 0);
        var b = new Vector3(0, 0, 5);
        var start = new Vector3(-3, 0, 0);
        new World(more: w => wander = Wanderer(w, start, a, b));

        var stops = Stops(wander.transform, 12f);

        Assert.True(stops.Count >= 3);
        // Each stop is matched to the nearest of the two targets and the starting point, and the
        // next assert requires it to be within 0.1 of that place, so a stop between places fails.
        var visited = stops.Select(s => new[] { a, b, start }.OrderBy(t => Vector3.Distance(s, t)).First()).ToList();
        Assert.All(stops.Zip(visited), p => Assert.True(Vector3.Distance(p.First, p.Second) < 0.1f));
        // The first three stops must cover a, b and start in some order, and the first must not be
        // start.
        Assert.Equal(3, visited.Take(3).Distinct().Count());
        Assert.NotEqual(start, visited[0]);
    }

    [Fact]
    public void AFollowerKeepsItsDistanceAndStepsBesideThePlayerWhenControlIsDisabled()
    {
        AgentController follower = null;
        // The node holds a single narrator line, so starting it brings on the disabled-control
        // case the follower's last setting covers.
        var world = new World("title: Start\n---\nNarrator: Wait.\n===\n", w =>
        {
            (follower, _) = World.Agent("Follower", new Vector3(-1, 0, -1));
            var follow = follower.gameObject.AddComponent<SimpleFollow>();
            Engine.Set(follow, "_behaviourOn", true);
            Engine.Set(follow, "_target", w.Player.GetComponent<NavMeshAgent>());
            Engine.Set(follow, "_distance", 2f);
            Engine.Set(follow, "_walkUpToTargetWhenDisabledControl", true);
        });

        // The player walks 10 units along z, and after 6 seconds the follower trails it at about
        // its 2 unit distance.
        world.Click(new Vector3(0, 0, 10));
        Engine.RunSeconds(6f);
        Assert.InRange(Vector3.Distance(follower.transform.position, world.PlayerAt), 1.9f, 2.3f);

        world.Runner.StartDialogue("Start");
        Engine.RunSeconds(3f);
        // During the dialogue the offset lies mostly along x (1.6 to 2.1) with under 0.4 along z,
        // so the follower stands beside a player who walked along z rather than behind it.
        var beside = follower.transform.position - world.PlayerAt;
        Assert.InRange(Mathf.Abs(beside.x), 1.6f, 2.1f);
        Assert.InRange(Mathf.Abs(beside.z), 0f, 0.4f);
    }

    [Fact]
    public void ADestroyedFollowerLeavesNoHandlerOnTheGameStateMachine()
    {
        SimpleFollow follow = null;
        var world = new World(more: w =>
        {
            follow = World.Agent("Follower", new Vector3(-1, 0, -1)).Item1.gameObject.AddComponent<SimpleFollow>();
            Engine.Set(follow, "_behaviourOn", true);
            Engine.Set(follow, "_target", w.Player.GetComponent<NavMeshAgent>());
            Engine.Set(follow, "_walkUpToTargetWhenDisabledControl", true);
        });
        // The follower has subscribed by now; a null value after it is destroyed also shows it was
        // the only subscriber in this world.
        Assert.NotNull(world.States.onGameStateChanged);
        Object.Destroy(follow.gameObject);
        // Destroy takes effect at the end of the frame, so one frame must run before the check.
        Engine.RunFrames(1);
        Assert.Null(world.States.onGameStateChanged);
    }

    [Fact]
    public void ALevelResetPutsAWalkedAwayAgentBackInItsStartPoseAndRestartsItsBehaviour()
    {
        WanderBehaviour wander = null;
        var start = new Vector3(-3, 0, 0);
        // The node holds only the two reset commands; once the dialogue stops running, the test
        // expects the reset to be complete.
        var world = new World("title: Reset\n---\n<<resetLevel>>\n<<waitForReset>>\n===\n", w =>
        {
            wander = Wanderer(w, start, new Vector3(5, 0, 5), new Vector3(-3, 0, 6));
            new GameObject("StageEvents").AddComponent<StageEvents>();
        });
        // Clicking moves the player, and after 2 seconds the wanderer must be over 3 units from
        // its start and turned over 30 degrees, so the reset has something to undo.
        world.Click(new Vector3(4, 0, 4));
        Engine.RunSeconds(2f);
        Assert.True(Vector3.Distance(wander.transform.position, start) > 3f);
        Assert.True(Quaternion.Angle(wander.transform.rotation, Quaternion.identity) > 30f);

        world.Runner.StartDialogue("Reset");
        Assert.True(Engine.RunUntil(() => !world.Runner.IsDialogueRunning, 600));

        // The reset puts the wanderer back within 0.3 of its start and 10 degrees of identity
        // rotation, and the player back at the origin.
        Assert.True(Vector3.Distance(wander.transform.position, start) < 0.3f);
        Assert.True(Quaternion.Angle(wander.transform.rotation, Quaternion.identity) < 10f);
        Assert.Equal(Vector3.zero, world.PlayerAt);
        // One second later the wanderer has left its start again, so its behaviour was restarted.
        Engine.RunSeconds(1f);
        Assert.True(Vector3.Distance(wander.transform.position, start) > 1f);
    }

    [Fact]
    public void TheDeprecatedRootMotionControllerRemovesItselfAndItsAnimatorHandlerStaysIdle()
    {
        RootMotionController root = null;
        // An agent carrying RootMotionController, with a child model that has an Animator and an
        // AnimatorHandler.
        new World(more: w =>
        {
            var go = new GameObject("OldNpc");
            go.AddComponent<NavMeshAgent>();
            root = go.AddComponent<RootMotionController>();
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform);
            model.AddComponent<Animator>().runtimeAnimatorController = Animators.Controller();
            model.AddComponent<AnimatorHandler>();
        });

        // Unity's overloaded == reports a destroyed component as null, so this shows the
        // controller removed itself.
        Assert.True(root == null);
        Assert.Contains(Engine.Logs, l => l.type == LogType.Error && l.message == "Deprecated script, don't use it!");
        // With the controller gone the object has not moved and nothing threw.
        Assert.Equal(Vector3.zero, GameObject.Find("OldNpc").transform.position);
        Assert.Empty(Engine.Exceptions);
    }
}
