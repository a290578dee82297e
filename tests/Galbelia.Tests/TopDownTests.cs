/*
 * Tests the top-down nav-mesh controller: keyboard walking, click-to-move goals on a ground layer,
 * a dash, and selecting and using a nearby InteractableObject. The constructor builds a scene for
 * each test. It has a camera looking straight down from 20 m, a 60 m ground box on layer 8, the
 * player with its agent, animator model and controller, and a chest at (-6,0,0) whose onInteract
 * counts into _opened. Tests drive StandIn's input and step the clock, then check positions,
 * animator flags and the chest's selection decal.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;
using Input = StandIn.Input;

// Top-down prototype controller.
public class TopDownTests
{
    Transform _player;
    Animator _animator;
    InteractableObject _chest;
    Camera _camera;
    int _opened;

    public TopDownTests()
    {
        Engine.Reset();
        // The controller's ground mask is built from this name, so the layer must be named before
        // Build runs.
        Layers.Add(8, "Ground");
        Engine.Build(() =>
        {
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.position = new Vector3(0, 20, 0);
            // Looking straight down means screen points map directly to world x and z for the
            // clicks below.
            cam.transform.rotation = Quaternion.Euler(90, 0, 0);
            _camera = cam.AddComponent<Camera>();
            var ground = new GameObject("Ground") { layer = 8 };
            // The box is 1 m thick and centred at y = −0.5, so its top is at y = 0, where the
            // player walks.
            ground.transform.position = new Vector3(0, -0.5f, 0);
            ground.AddComponent<BoxCollider>().size = new Vector3(60, 1, 60);

            var player = new GameObject("Player");
            _player = player.transform;
            player.AddComponent<NavMeshAgent>();
            var model = new GameObject("Model");
            model.transform.SetParent(_player, false);
            _animator = model.AddComponent<Animator>();
            var controller = player.AddComponent<TopDownNavMeshController>();
            Engine.Set(controller, "groundLayer", (LayerMask)LayerMask.GetMask("Ground"));
            Engine.Set(controller, "goalIndicatorPrefab", Engine.Prefab("Goal"));

            var chest = new GameObject("Chest");
            chest.transform.position = new Vector3(-6, 0, 0);
            chest.AddComponent<BoxCollider>();
            _chest = chest.AddComponent<InteractableObject>();
            _chest.selectionDecalPrefab = Engine.Prefab("Decal", go => go.AddComponent<Animator>());
            _chest.selectionDecalFadeDuration = 0.5f;
            Engine.AddPersistentListener(_chest.onInteract, (UnityAction)(() => _opened++));
        });
        // One frame lets the components start before any input arrives.
        Engine.RunFrames(1);
    }

    [Fact]
    public void KeysWalkAClickSetsAGoalADashSpeedsUpAndANearbyObjectIsSelectedAndInteractedWith()
    {
        Input.Press(Key.W);
        Engine.RunSeconds(1f);
        Assert.True(_animator.GetBool("isWalking"));
        Input.Release(Key.W);
        Engine.RunFrames(2);
        // One second of W at 5 m/s puts the player at about z = 5.
        Assert.Equal(5f, _player.position.z, 1);

        Input.Click(_camera.WorldToScreenPoint(new Vector3(4, 0, 5)));
        Engine.RunFrames(3);
        // Clicking spawns the goal indicator prefab; it is gone once the player reaches the goal.
        Assert.NotNull(GameObject.Find("Goal(Clone)"));
        Engine.RunSeconds(3f);
        Assert.True(Vector3.Distance(_player.position, new Vector3(4, 0, 5)) < 0.05f);
        Assert.Null(GameObject.Find("Goal(Clone)"));

        Input.Press(Key.S);
        Engine.RunSeconds(0.5f);
        float walked = 5 - _player.position.z;
        // The dash is tapped while S is still held; two frames start it and 31 more end it.
        Input.Tap(Key.Space);
        Engine.RunFrames(2);
        Assert.True(_animator.GetBool("isDashing"));
        Engine.RunFrames(31);
        Assert.False(_animator.GetBool("isDashing"));
        Assert.InRange(5 - _player.position.z - walked, 3.1f, 3.4f); // ~0.55 s at 5 m/s, 0.1 s of it at 10 m/s
        Input.Release(Key.S);

        // The click point is 1 m from the chest, so after arriving the chest is selected and shows
        // its decal.
        Input.Click(_camera.WorldToScreenPoint(new Vector3(-5, 0, 0)));
        Engine.RunSeconds(4f);
        var decal = _chest.transform.Cast<Transform>().Single(t => t.name == "Decal(Clone)");
        Input.Tap(Key.E);
        Engine.RunFrames(3);
        Assert.Equal(1, _opened);

        // Walking away deselects the chest: the decal gets its FadeOut trigger and is destroyed
        // after the chest's 0.5 s fade duration.
        Input.Click(_camera.WorldToScreenPoint(new Vector3(4, 0, 0)));
        Engine.RunSeconds(0.4f);
        Assert.True(Animators.TriggerSet(decal.GetComponent<Animator>(), "FadeOut"));
        Engine.RunSeconds(0.5f);
        Assert.True(decal == null);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void TurningControlOrTheSelectedObjectOffAndOnLeavesNoStaleMoveOrDecal()
    {
        var controller = _player.GetComponent<TopDownNavMeshController>();
        Input.Press(Key.W);
        Engine.RunFrames(5);
        // Control is turned off while W is held and the key is released in the meantime; once
        // control returns, the player must not keep walking on the old key.
        controller.ToggleCharacterControl(false);
        Input.Release(Key.W);
        Engine.RunFrames(2);
        controller.ToggleCharacterControl(true);
        float z = _player.position.z;
        Engine.RunSeconds(0.5f);
        Assert.Equal(z, _player.position.z, 2);

        // Warp puts the player beside the chest without walking there, so the chest becomes
        // selected.
        _player.GetComponent<NavMeshAgent>().Warp(new Vector3(-5, 0, 0));
        Engine.RunFrames(2);
        _chest.gameObject.SetActive(false);
        Engine.RunFrames(2);
        _chest.gameObject.SetActive(true);
        Engine.RunFrames(2);
        // Turning the selected chest off and on again must leave exactly one decal child, not two.
        Assert.Single(_chest.transform.Cast<Transform>(), t => t.name == "Decal(Clone)");
    }
}
