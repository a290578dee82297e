/*
 * Click-to-move and interaction in a World scene. A ground click walks the player and shows a
 * GoalIndicator, a click on an Interactable walks to its spot and starts its interaction, and a
 * hold switches control to another agent. Goal searches for the indicator each time and is null
 * when none exists, which the disabled-control test relies on. Follow adds a SimpleFollow with a
 * target and an on state, so the switch can be seen to swap which agent follows.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

// Click to move and interact.
public class ClickToMoveTests
{
    static GoalIndicator Goal => Object.FindAnyObjectByType<GoalIndicator>();
    static bool GoalShown => Goal.transform.GetChild(0).gameObject.activeSelf;
    /// <summary>
    /// The agent's first child Animator, whose "move" bool shows whether the walk animation is on.
    /// </summary>
    static Animator Model(Component agent) => agent.GetComponentInChildren<Animator>();

    static void Follow(AgentController who, AgentController whom, bool on)
    {
        var follow = who.gameObject.AddComponent<SimpleFollow>();
        Engine.Set(follow, "_target", whom.GetComponent<NavMeshAgent>());
        Engine.Set(follow, "_behaviourOn", on);
    }

    [Fact]
    public void AClickOnWalkableGroundWalksThePlayerThereWithTheGoalShownUntilArrivalRunningWhenFar()
    {
        // _canRun is enabled so that a long enough walk switches the player to a running speed.
        var world = new World(more: w => Engine.Set(w.PlayerCharacter, "_canRun", true));
        var agent = world.Player.GetComponent<NavMeshAgent>();
        var target = new Vector3(4, 0, 3);

        // Three frames after the click, the click sound has played once, the goal sits at the
        // target's x and the model is moving.
        world.Click(target);
        Engine.RunFrames(3);
        Assert.Equal(1, world.ClickSounds);
        Assert.True(GoalShown);
        Assert.Equal(target.x, Goal.transform.position.x, 2);
        Assert.True(Model(world.Player).GetBool("move"));

        // The goal hiding marks arrival: the player is within 0.25 of the target and walked at
        // about 3.
        Assert.True(Engine.RunUntil(() => !GoalShown, 300));
        Assert.True(Vector3.Distance(world.PlayerAt, target) <= 0.25f);
        Assert.InRange(agent.speed, 2.9f, 3.1f);
        Engine.RunFrames(2);
        Assert.False(Model(world.Player).GetBool("move"));

        // (4,0,-7) is 10 units from (4,0,3), far enough that the agent runs at about 4.
        world.Click(new Vector3(4, 0, -7));
        Engine.RunSeconds(1f);
        Assert.InRange(agent.speed, 3.9f, 4.1f);
        Assert.True(world.Player.IsAgentRunning());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AClickOnAnInteractableWalksToItsSpotAndStartsItsDialogueWithTheHighlightFollowing()
    {
        Interactable crate = null;
        // The crate stands at (6,0,0), and the player is expected to end at (5,0,0), the second
        // position given.
        var world = new World("title: Crate\n---\nPlayer: A dusty crate.\n===\n", w =>
            World.Talk((crate = World.Interactable("Crate", new Vector3(6, 0, 0), new Vector3(5, 0, 0))).gameObject, w, "Crate"));
        var highlight = Object.FindAnyObjectByType<ColorSpriteHighlight>();
        var image = highlight.GetComponent<Image>();
        // Hovering is simulated by sending the mouse messages directly; the highlight turns
        // yellow, then back to white.
        Engine.Send(crate.gameObject, "OnMouseEnter");
        Assert.Equal(Color.yellow, image.color);
        Engine.Send(crate.gameObject, "OnMouseExit");
        Assert.Equal(Color.white, image.color);

        world.Click(crate.transform.position);
        Engine.RunSeconds(0.2f);
        Assert.Equal(Color.green, world.Indicator.color);
        Assert.True(world.Indicator.GetComponent<CanvasGroup>().alpha > 0f);
        Assert.True(world.At("A dusty crate."));
        Assert.Equal(new[] { "Crate" }, world.Started);
        Assert.True(Vector3.Distance(world.PlayerAt, new Vector3(5, 0, 0)) <= 0.3f);
        Assert.Equal(Color.black, image.color);
        // While the dialogue runs, the highlight's group fades to zero within 0.3 s; after the
        // line is advanced it shows again.
        Engine.RunSeconds(0.3f);
        Assert.Equal(0f, highlight.GetComponent<CanvasGroup>().alpha);

        world.Runner.RequestNextLine();
        Engine.RunSeconds(0.3f);
        Assert.False(world.Runner.IsDialogueRunning);
        Assert.True(highlight.GetComponent<CanvasGroup>().alpha > 0f);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AClickIsIgnoredWhileADialogueDisablesControl()
    {
        var world = new World("title: Start\n---\nNarrator: Hello.\n===\n");
        // Starting a dialogue first disables control, so the click that follows must cause no
        // movement, no indicator and no sound.
        world.Runner.StartDialogue("Start");

        world.Click(new Vector3(4, 0, 3));
        Engine.RunSeconds(1f);

        Assert.Equal(Vector3.zero, world.PlayerAt);
        Assert.Null(Goal);
        Assert.Equal(0, world.ClickSounds);
    }

    [Fact]
    public void AClickTalksToAnNpcWhileAHoldFillsTheRadialAndTakesControlOfIt()
    {
        AgentController friend = null;
        Character friendCharacter = null;
        var world = new World("title: Friend\n---\nFriend: Hi!\n===\n", w =>
        {
            (friend, friendCharacter) = World.Agent("Friend", new Vector3(0, 0, 7));
            friend.gameObject.AddComponent<BoxCollider>().center = new Vector3(0, 0.5f, 0);
            var interactable = friend.gameObject.AddComponent<Interactable>();
            Engine.Set(interactable, "_interactSpot", friend.transform);
            // With the friend's own transform as the interact spot, the approach stops a short
            // distance from the friend.
            Engine.Set(interactable, "_interactorSpotAtZero", true);
            World.Talk(friend.gameObject, w, "Friend");
            // The hold is what takes control; a plain click still starts the Friend dialogue.
            Engine.Set(friend.gameObject.AddComponent<SwitchAgentInteraction>(), "_interactionType", Enums.ClickType.Hold);
            // The friend follows the player at first and the player's follow is off; after the
            // switch these two states are expected to swap.
            Follow(friend, w.Player, on: true);
            Follow(w.Player, friend, on: false);
        });
        // One unit up puts the pointer over the friend's box collider, which spans heights 0 to 1.
        var at = friend.transform.position + Vector3.up;

        world.Click(at);
        Assert.True(world.At("Hi!"));
        Assert.InRange(Vector3.Distance(world.PlayerAt, friend.transform.position), 2.1f, 3.2f); // both radii plus the gap
        Assert.Same(world.Player, world.Handler.GetActiveAgent());
        Assert.False(world.RadialImage.enabled);
        world.Runner.RequestNextLine();
        Engine.RunSeconds(0.2f);

        // Holding for 0.6 s shows the radial partly filled. By 0.9 s it has completed and hidden,
        // and releasing hands control to the friend within 600 frames.
        Input.SetPointer(world.ScreenPoint(at));
        Input.Press();
        Engine.RunSeconds(0.6f);
        Assert.True(world.RadialImage.enabled);
        Assert.InRange(world.RadialImage.fillAmount, 0.4f, 0.95f);
        Engine.RunSeconds(0.3f);
        Assert.False(world.RadialImage.enabled);
        Input.Release();
        Assert.True(Engine.RunUntil(() => world.Handler.GetActiveAgent() == friend, 600));

        // The Cinemachine camera now tracks the friend.
        Assert.Same(friend.transform, world.CinCamera.Target.TrackingTarget);
        Assert.False(friend.GetComponent<SimpleFollow>().BehaviourOn);
        Assert.True(world.Player.GetComponent<SimpleFollow>().BehaviourOn);
        Assert.True(friendCharacter.IsControlled());
        Assert.False(world.PlayerCharacter.IsControlled());
        // Only the click's Friend node started; the hold did not start the dialogue again.
        Assert.Single(world.Started);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AGroundClickDuringAnNpcApproachWalksAllTheWayToTheClickedPoint()
    {
        AgentController friend = null;
        var world = new World("title: Friend\n---\nFriend: Hi!\n===\n", w =>
        {
            friend = World.Agent("Friend", new Vector3(0, 0, 9)).Item1;
            friend.gameObject.AddComponent<BoxCollider>().center = new Vector3(0, 0.5f, 0);
            var interactable = friend.gameObject.AddComponent<Interactable>();
            Engine.Set(interactable, "_interactSpot", friend.transform);
            Engine.Set(interactable, "_interactorSpotAtZero", true);
            World.Talk(friend.gameObject, w, "Friend");
        });
        // Clicking the friend, 9 units away, begins an approach. Half a second later a ground
        // click must replace it, so the player reaches (5,0,0) and Friend never starts.
        world.Click(friend.transform.position + Vector3.up);
        Engine.RunSeconds(0.5f);

        world.Click(new Vector3(5, 0, 0));
        Assert.True(Engine.RunUntil(() => !GoalShown, 600));
        Assert.True(Vector3.Distance(world.PlayerAt, new Vector3(5, 0, 0)) <= 0.25f);
        Assert.Empty(world.Started);
    }

    [Fact]
    public void AnObjectWithoutAnAgentSetToTurnToThePlayerStillPlaysItsInteraction()
    {
        Interactable sign = null;
        var world = new World("title: Sign\n---\nPlayer: Keep out.\n===\n", w =>
        {
            World.Talk((sign = World.Interactable("Sign", new Vector3(4, 0, 0), new Vector3(3, 0, 0))).gameObject, w, "Sign");
            // Both turning options are set although the sign has no agent to turn; its line must
            // still show.
            Engine.Set(sign, "_turnToInteractor", true);
            Engine.Set(sign, "_turnInteractor", true);
        });
        world.Click(sign.transform.position);
        Assert.True(world.At("Keep out."));
    }

    [Fact]
    public void AHighlightIsHiddenWhileItsObjectIsBehindTheCameraAndShownAgainAfter()
    {
        // The Crate node has no lines; only the highlight's visibility is checked.
        var world = new World("title: Crate\n---\n===\n", w => World.Talk(World.Interactable("Crate", new Vector3(3, 0, 2), null).gameObject, w, "Crate"));
        var group = Object.FindAnyObjectByType<ColorSpriteHighlight>().GetComponent<CanvasGroup>();
        Assert.True(group.alpha > 0f);

        // A pitch of -90 turns the camera up and away from the crate, which hides the highlight; a
        // pitch of 90 turns it down again.
        world.Camera.transform.rotation = Quaternion.Euler(-90, 0, 0);
        Engine.RunFrames(2);
        Assert.Equal(0f, group.alpha);

        world.Camera.transform.rotation = Quaternion.Euler(90, 0, 0);
        Engine.RunFrames(2);
        Assert.True(group.alpha > 0f);
    }

    [Fact]
    public void ACooldownInteractionPlaysItsSecondaryInteractionOnTheSecondClick()
    {
        Interactable sign = null;
        var world = new World("title: Read\n---\nNarrator: Closed.\n===\ntitle: Again\n---\nPlayer: Still closed.\n===\n", w =>
        {
            var cooldown = (sign = World.Interactable("Sign", new Vector3(4, 0, 0), null)).gameObject.AddComponent<CooldownInteraction>();
            Engine.Set(cooldown, "_mainInteraction", World.Talk(new GameObject("Read"), w, "Read"));
            Engine.Set(cooldown, "_secondaryInteraction", World.Talk(new GameObject("Again"), w, "Again"));
            // With the cooldown started automatically, the first click plays the main interaction
            // and the second plays the secondary one.
            Engine.Set(cooldown, "_startCDAutomatically", true);
            // The sign's click calls the cooldown's Interact, not a dialogue on the sign itself.
            World.OnClick(sign, cooldown.Interact);
        });

        foreach (var line in new[] { "Closed.", "Still closed." })
        {
            world.Click(sign.transform.position);
            Assert.True(world.At(line));
            world.Runner.RequestNextLine();
            Engine.RunSeconds(0.5f);
        }
        Assert.Equal(new[] { "Read", "Again" }, world.Started);
    }

    [Fact]
    public void DialogueAndActionRunsItsActionOnceItsDialogueHasEnded()
    {
        int acted = 0;
        Interactable door = null;
        var world = new World("title: Door\n---\nPlayer: Locked.\n===\n", w =>
        {
            World.Talk((door = World.Interactable("Door", new Vector3(-4, 0, 0), null)).gameObject, w, "Door");
            var action = door.gameObject.AddComponent<DialogueAndAction>();
            // World.On hooks a counter into the action's _interaction, so the test can see when it
            // fires.
            World.On(action, "_interaction", () => acted++);
            World.OnClick(door, action.Interact);
        });

        world.Click(door.transform.position);
        Assert.True(world.At("Locked."));
        // Half a second with the line still up, and the action has not run.
        Engine.RunSeconds(0.5f);
        Assert.Equal(0, acted);

        world.Runner.RequestNextLine();
        Engine.RunSeconds(0.2f);
        Assert.Equal(1, acted);
    }

    [Fact]
    public void AThoughtInteractionWaitsForTheRunningThoughtToEndBeforeStartingItsOwn()
    {
        Interactable tree = null;
        DialogueRunner thoughts = null;
        HeldLines shown = null;
        new World(more: w =>
        {
            thoughts = new GameObject("Thoughts Runner") { tag = "Thoughts" }.AddComponent<DialogueRunner>();
            thoughts.SetProject(StandIn.Yarn.Project("title: Musing\n---\nPlayer: Nice weather.\n===\ntitle: Tree\n---\nPlayer: An oak.\n===\n"));
            StandIn.Yarn.Presenters(thoughts, shown = thoughts.gameObject.AddComponent<HeldLines>());
            var talk = (tree = World.Interactable("Tree", new Vector3(3, 0, 0), null)).gameObject.AddComponent<DialogueInteraction>();
            Engine.Set(talk, "_dialogueType", Enums.DialogueType.Thoughts);
            Engine.Set(talk, "_dialogue", new DialogueReference(thoughts.YarnProject, "Tree"));
        }).Click(tree.transform.position);
        // Musing starts right after the tree is clicked, so the tree's thought arrives while
        // another thought is running.
        thoughts.StartDialogue("Musing");
        Engine.RunSeconds(1f);
        // HeldLines records each line shown; after a second only Musing's line is there.
        Assert.Equal(new[] { "Nice weather." }, shown.Shown);

        // Ending Musing lets the tree's queued thought show its line.
        thoughts.RequestNextLine();
        Engine.RunSeconds(0.3f);
        Assert.Equal(new[] { "Nice weather.", "An oak." }, shown.Shown);
    }
}
