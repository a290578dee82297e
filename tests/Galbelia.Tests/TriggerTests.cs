/*
 * Tests trigger zones: a TriggerInteraction firing its event when the player walks in while
 * ignoring other colliders, and a SlowingField halving the player's speed modifier inside its box.
 * Zone builds a trigger box on the Ignore Raycast layer. WithTrigger adds a "Gate" zone 5 m ahead
 * of the start, hooks its event to a callback and makes it destroy itself after firing. The player
 * gets a CapsuleCollider so that physics reports it entering triggers.
 */
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Xunit;

// Trigger zones and obstacles.
public class TriggerTests
{
    static GameObject Zone(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = 2 }; // Ignore Raycast: clicks pass through
        go.transform.position = at;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        new GameObject("Point").transform.SetParent(go.transform, false);
        return go;
    }

    static World WithTrigger(out TriggerInteraction trigger, System.Action onEnter, System.Action more = null)
    {
        TriggerInteraction made = null;
        var world = new World(more: w =>
        {
            // Runs before the player and gate are set up, so a caller can add objects such as an
            // NPC to the same world.
            more?.Invoke();
            w.Player.gameObject.AddComponent<CapsuleCollider>();
            made = Zone("Gate", new Vector3(0, 0, 5), new Vector3(4, 2, 1)).AddComponent<TriggerInteraction>();
            World.On(made, "_triggerEvent", () => onEnter());
            Engine.Set(made, "_destroyAfterInteracting", true);
        });
        // The out value can only be set once the World constructor has run the callback.
        trigger = made;
        return world;
    }

    [Fact]
    public void ThePlayerWalkingIntoATriggerInvokesItsEventOnceAndTheTriggerGoes()
    {
        int entered = 0;
        var world = WithTrigger(out var trigger, () => entered++);

        // Walking to z = 10 crosses the 1 m-deep gate at z = 5.
        world.Click(new Vector3(0, 0, 10));
        Engine.RunSeconds(5f);

        Assert.Equal(1, entered);
        // Unity's == reports a destroyed object as null, so this checks that the trigger removed
        // itself.
        Assert.True(trigger == null);
    }

    [Fact]
    public void AColliderNotTaggedPlayerIsIgnoredByATrigger()
    {
        int entered = 0;
        AgentController npc = null;
        WithTrigger(out var trigger, () => entered++, () =>
        {
            (npc, _) = World.Agent("Npc", new Vector3(1, 0, 0));
            npc.gameObject.AddComponent<CapsuleCollider>();
            var beyond = new GameObject("Beyond").transform;
            beyond.position = new Vector3(1, 0, 10);
            var wander = npc.gameObject.AddComponent<WanderBehaviour>();
            Engine.Set(wander, "_behaviourOn", true);
            Engine.Set(wander, "_wanderTargets", new System.Collections.Generic.List<WanderTarget> { new(beyond) });
        });
        Engine.RunSeconds(5f);

        // The NPC wandered from x = 1 through the 4 m-wide gate to z = 10 without firing it.
        Assert.True(npc.transform.position.z > 9f);
        Assert.Equal(0, entered);
        // The trigger was not destroyed.
        Assert.True(trigger != null);
    }

    [Fact]
    public void ASlowingFieldSlowsTheControlledPlayerInsideAndReleasesItOnExitAndOnDeactivation()
    {
        SlowingField field = null;
        var world = new World(more: w =>
        {
            w.Player.gameObject.AddComponent<CapsuleCollider>();
            // The player must be marked susceptible for the field to affect it.
            Engine.Set(w.PlayerCharacter, "_susceptibleToObstacles", true);
            // The mud box spans z = 6 to 10.
            var zone = Zone("Mud", new Vector3(0, 0, 8), new Vector3(4, 2, 4));
            Engine.Set(zone.AddComponent<SlowingField>(), "_spriteRenderer", zone.AddComponent<SpriteRenderer>());
            field = zone.GetComponent<SlowingField>();
        });
        var agent = world.Player.GetComponent<NavMeshAgent>();

        world.Click(new Vector3(0, 0, 16));
        Assert.True(Engine.RunUntil(() => world.PlayerAt.z > 8f, 600));
        // Inside the field the modifier is 0.5 and the agent's speed falls to between 1 and 2.
        Assert.Equal(0.5f, world.PlayerCharacter.GetSpeedModifier());
        Assert.InRange(agent.speed, 1f, 2f);
        // Past z = 11 the player has left the field, so the modifier is back to 1 and the speed
        // recovers.
        Assert.True(Engine.RunUntil(() => world.PlayerAt.z > 11f, 600));
        Assert.Equal(1f, world.PlayerCharacter.GetSpeedModifier());
        Assert.True(Engine.RunUntil(() => world.PlayerAt.z > 14f, 600));
        Assert.InRange(agent.speed, 2.5f, 3.1f);

        // Walking back in reapplies 0.5; Deactivate then turns off the field's object and restores
        // the modifier while the player is still inside.
        world.Click(new Vector3(0, 0, 8));
        Assert.True(Engine.RunUntil(() => world.PlayerAt.z < 8.3f, 600));
        Assert.Equal(0.5f, world.PlayerCharacter.GetSpeedModifier());
        field.Deactivate();
        Engine.RunSeconds(0.5f);
        Assert.False(field.gameObject.activeSelf);
        Assert.Equal(1f, world.PlayerCharacter.GetSpeedModifier());
    }
}
