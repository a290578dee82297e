/*
 * Runs AgentEvents' Yarn commands in a small world and checks what they do to a guard agent. Stage
 * builds the world: a guard with an animator controller, a talk target, a follower of the player,
 * two move points and an AgentEvents that knows the guard by the tag Guard. It then starts the
 * Commands node, whose body each test supplies. The tests step through narrator lines with Next
 * and check positions, animator state and the virtual time that passed between lines.
 */
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// Agent commands.
public class AgentEventsTests
{
    AgentController _guard;
    Character _guardCharacter;
    Transform _door, _bench;
    World _world;

    /// <summary>
    /// The script has an empty Start node, which the guard's talk target names, and a Commands node
    /// that wraps the given commands.
    /// </summary>
    void Stage(string commands)
    {
        _world = new World("title: Start\n---\n===\ntitle: Commands\n---\n" + commands + "\n===\n", w =>
        {
            var animations = Animators.Controller("Guard", "Idle", "Base Layer", "Talk")
                .OnTrigger("wave", "Waving", 1f)
                .OnTrigger("turnLeft", "Turning", 0.3f)
                .OnTrigger("turnRight", "Turning", 0.3f)
                .Parameter("stopTurning", AnimatorControllerParameterType.Trigger);
            (_guard, _guardCharacter) = World.Agent("Guard", new Vector3(5, 0, -5), animations);
            Engine.Set(_guard, "_canTurn", true);
            _guard.gameObject.AddComponent<BoxCollider>();
            _guard.gameObject.AddComponent<Interactable>();
            World.Talk(_guard.gameObject, w, "Start");
            Engine.Set(_guard.gameObject.AddComponent<SimpleFollow>(), "_target", w.Player.GetComponent<NavMeshAgent>());

            var points = new GameObject("MovePoints");
            _door = Point(points, "Door", new Vector3(-4, 0, 4), 180);
            _bench = Point(points, "Bench", new Vector3(6, 0, 6), 90);
            var events = new GameObject("AgentEvents").AddComponent<AgentEvents>();
            Engine.Set(events, "_pointsContainer", points);
            // The commands name the points by their GameObject names, Door and Bench, and the
            // guard by the yarnTag Guard.
            Engine.Set(events, "_movableAgentsRef", new[] { new MovableAgent { yarnTag = "Guard", agent = _guard } });
        });
        _world.Runner.StartDialogue("Commands");
    }

    static Transform Point(GameObject container, string name, Vector3 at, float yaw)
    {
        var t = new GameObject(name).transform;
        t.SetParent(container.transform);
        t.position = at;
        t.rotation = Quaternion.Euler(0, yaw, 0);
        return t;
    }

    bool At(string line) => _world.At(line);
    void Next() => _world.Runner.RequestNextLine();

    [Fact]
    public void AgentCommandsTeleportMoveStopRotateAnimateAndSetUpTheGuard()
    {
        Stage(@"<<teleport Guard Bench>>
Narrator: teleported
<<move Guard Door false false 0.5 false>>
Narrator: moving
<<stop Guard>>
Narrator: stopped
<<rotate Guard Player true false>>
Narrator: rotated
<<setAnimationTrigger Guard wave true>>
Narrator: waved
<<setAnimationBool Guard sitting true>>
<<changeAnimationLayer Guard Talk 1 0.5 true>>
<<toggleInteractable Guard false>>
<<forbidRunning Guard>>
<<moveToAgent Player Guard true false>>
<<startFollow Guard>>
Narrator: done
<<moveToAgent Guard Player true false>>
<<enableRunning Guard>>
<<resumeBehaviour Guard>>
Narrator: resumed");
        var animator = _guard.GetComponentInChildren<Animator>();

        Assert.True(At("teleported"));
        Assert.Equal(_bench.position, _guard.transform.position);
        Assert.Equal(_bench.rotation, _guard.transform.rotation);

        // This move does not hold the dialogue. The moving line is reached while the guard is
        // still at the bench, and the guard leaves it only after a second of running.
        Next();
        Assert.True(At("moving"));
        Assert.Equal(_bench.position, _guard.transform.position);
        Engine.RunSeconds(1f);
        Assert.True(Vector3.Distance(_guard.transform.position, _bench.position) > 0.5f);
        Next();
        Assert.True(At("stopped"));
        // After stop, the guard may drift less than 0.2 in a further second.
        var stoppedAt = _guard.transform.position;
        Engine.RunSeconds(1f);
        Assert.True(Vector3.Distance(_guard.transform.position, stoppedAt) < 0.2f);

        Next();
        Assert.True(At("rotated"));
        // Only the horizontal direction to the player is compared, so a height difference cannot
        // widen the angle.
        var toPlayer = _world.PlayerAt - _guard.transform.position;
        Assert.True(Vector3.Angle(_guard.transform.forward, new Vector3(toPlayer.x, 0, toPlayer.z)) <= _guard.MaxAngleError);
        Assert.True(Animators.TriggerSet(animator, "stopTurning"));

        // The waved line comes only after at least a second, the length given to the Waving state
        // in Stage, and by then the animator is back in Idle.
        float before = Time.time;
        Next();
        Assert.True(At("waved"));
        Assert.True(Time.time - before >= 1f);
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsTag("Idle"));

        // The batch of commands up to done takes at least 0.5 seconds, the duration passed to
        // changeAnimationLayer, and leaves the player 2 to 2.5 units from the guard.
        before = Time.time;
        Next();
        Assert.True(At("done"));
        Assert.True(Time.time - before >= 0.5f);
        Assert.True(animator.GetBool("sitting"));
        Assert.Equal(1f, animator.GetLayerWeight(1));
        Assert.False(_guard.GetComponent<Interactable>().enabled);
        Assert.False(_guardCharacter.CanRun());
        Assert.InRange(Vector3.Distance(_world.PlayerAt, _guard.transform.position), 2f, 2.5f);
        Assert.True(_guard.GetComponent<SimpleFollow>().BehaviourOn);

        Next();
        Assert.True(At("resumed"));
        Assert.True(_guardCharacter.CanRun());
        Assert.True(_guard.GetComponent<SimpleFollow>().BehaviourOn); // paused by moveToAgent, resumed
        Next();
        // Once the dialogue is over, a click sends the player away, and after 8 seconds the
        // following guard must be within 4.5 to 6 units of the player.
        _world.Click(new Vector3(-10, 0, -10));
        Engine.RunSeconds(8f);
        Assert.InRange(Vector3.Distance(_world.PlayerAt, _guard.transform.position), 4.5f, 6f);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AMoveWithItsOptionalArgumentsOmittedWaitsForTheArrivalAndTurnsToThePoint()
    {
        // With only two arguments, the move holds the dialogue until the guard arrives: it ends
        // within 0.34 of the door and turned to the door's yaw of 180.
        Stage("<<move Guard Door true false>>\nNarrator: arrived");

        Assert.True(At("arrived"));

        Assert.True(Vector3.Distance(_guard.transform.position, _door.position) <= 0.34f);
        Assert.True(Quaternion.Angle(_guard.transform.rotation, _door.rotation) <= _guard.MaxAngleError);
    }
}
