/*
 * Checks that the stick moves the player relative to the isometric camera and that the player
 * stops when the stick is released. A second runner, "Bark Runner", plays lines through held
 * presenters while the stick still moves the player. Starting the world's own runner blocks
 * movement.
 */
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

// Stick/keyboard steering.
public class SteeringTests
{
    [Fact]
    public void TheStickSteersThePlayerCameraRelativeStopsOnReleaseAndIsBlockedByDialogueButNotBarks()
    {
        Yarn.Unity.DialogueRunner bark = null;
        var world = new World("title: Start\n---\nNarrator: Hold on.\n===\n", w =>
        {
            w.Camera.transform.rotation = Quaternion.Euler(50, 45, 0); // the isometric view
            w.Player.gameObject.AddComponent<AgentControllerInputPatch>();
            bark = new GameObject("Bark Runner").AddComponent<Yarn.Unity.DialogueRunner>();
            bark.SetProject(w.Runner.YarnProject);
            StandIn.Yarn.Presenters(bark, bark.gameObject.AddComponent<HeldLines>());
        });
        var agent = world.Player.GetComponent<NavMeshAgent>();

        Input.SetStick(new Vector2(0, 1));
        Engine.RunSeconds(1f);
        var moved = world.PlayerAt;
        Assert.True(moved.magnitude > 1.5f);
        // With the camera turned 45° about y, pushing the stick up maps to the world direction
        // (1,0,1), within 5°.
        Assert.True(Vector3.Angle(moved, new Vector3(1, 0, 1)) < 5f);

        Input.SetStick(Vector2.zero);
        Assert.True(Engine.RunUntil(() => agent.velocity == Vector3.zero, 120));
        var stopped = world.PlayerAt;
        // The agent slows down instead of stopping dead, so it halts a short distance beyond the
        // point of release, but not zero.
        Assert.InRange(Vector3.Distance(stopped, moved), 0.01f, 1f);

        bark.StartDialogue("Start");
        Input.SetStick(new Vector2(1, 0));
        Engine.RunSeconds(0.5f);
        // The bark runner's dialogue does not block steering.
        Assert.True(Vector3.Distance(world.PlayerAt, stopped) > 0.5f);

        Input.SetStick(Vector2.zero);
        world.Runner.StartDialogue("Start");
        Engine.RunSeconds(0.5f);
        var held = world.PlayerAt;
        Input.SetStick(new Vector2(-1, 0));
        Engine.RunSeconds(0.5f);
        // The positions are exactly equal, so the player does not move at all while the main
        // runner's dialogue runs.
        Assert.Equal(held, world.PlayerAt);
    }
}
