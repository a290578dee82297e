/*
 * Tests the Yarn commands that act on scene objects and lights, the light-switch interaction, and
 * the gate that starts security. Stage builds a World whose Commands node holds the commands under
 * test, together with one switch named "Hall" whose two lights have preset intensities of 2 and 4
 * and which SceneEvents knows as its only switch. The switch's animator takes 1 s to flicker off,
 * and the tests time the dialogue against that. Lights reads the switch's private light list, so
 * the checks see the same lights the switch changes. _switched records each value the switch
 * raises through onLightSwitch.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

// Lights and scene-object commands; the security tutorial's light-switch interaction and security start.
public class LightsTests
{
    World _world;
    LightSwitch _switch;
    SceneEvents _events;
    readonly List<bool> _switched = new();

    /// <summary>A light switch whose animator flickers (1 s, ending in FinishAnimation) and resets, with lights of the
    /// given preset intensities.</summary>
    static LightSwitch Switch(string name, params float[] presets)
    {
        var go = new GameObject(name);
        go.AddComponent<Animator>().runtimeAnimatorController = Animators.Controller(name)
            .OnTrigger("FlickerOff", "Flickering", 1f, 0, "FinishAnimation")
            .OnTrigger("ResetFlicker", "Resetting", 0.1f);
        var sw = go.AddComponent<LightSwitch>();
        Engine.Set(sw, "_startingState", true);
        Engine.Set(sw, "_lights", presets.Select((p, i) =>
        {
            var light = new GameObject($"{name}{i}").AddComponent<Light>();
            light.intensity = p;
            return light;
        }).ToList());
        return sw;
    }

    void Stage(string commands, System.Action<World> more = null)
    {
        // The Start node is empty, so Talk interactions bound to it end at once, while the
        // Commands node runs the commands under test.
        _world = new World("title: Start\n---\n===\ntitle: Commands\n---\n" + commands + "\n===\n", w =>
        {
            _switch = Switch("Hall", 2f, 4f);
            _events = new GameObject("SceneEvents").AddComponent<SceneEvents>();
            Engine.Set(_events, "_lightSwitches", new List<LightSwitch> { _switch });
            more?.Invoke(w);
        });
        // The subscription is made after the build, so only switch changes made by the test are
        // recorded.
        _switch.onLightSwitch += _switched.Add;
    }

    IEnumerable<Light> Lights => Engine.Get<List<Light>>(_switch, "_lights");
    bool At(string line) => _world.At(line);

    [Fact]
    public void SceneCommandsToggleActivateDestroyAndCoolDownObjectsAndFlickerLightUpAndDimLights()
    {
        GameObject crate = null, barrier = null, poster = null, trash = null;
        Interactable sign = null;
        Stage(@"<<toggleInteractableObject Crate false>>
<<activateObject Barrier>>
<<deactivateObject Poster>>
<<destroyObject Trash>>
<<startCooldown Sign>>
<<flickerOff Hall>>
Narrator: dark
<<lightUpLight Hall 1>>
Narrator: lit
<<dimLight Hall 0.5>>
Narrator: dim", w =>
        {
            // The crate is an Interactable with a Talk interaction, so toggleInteractableObject
            // has a component to enable or disable.
            World.Talk(crate = World.Interactable("Crate", new Vector3(3, 0, 0), null).gameObject, w, "Start");
            (barrier, poster, trash) = (new GameObject("Barrier"), new GameObject("Poster"), new GameObject("Trash"));
            // The sign's CooldownInteraction runs Start as its main interaction and Commands as
            // its secondary one; after startCooldown, a click on the sign is expected to start
            // Commands.
            var cooldown = (sign = World.Interactable("Sign", new Vector3(-3, 0, 0), null)).gameObject.AddComponent<CooldownInteraction>();
            Engine.Set(cooldown, "_mainInteraction", World.Talk(new GameObject("Read"), w, "Start"));
            Engine.Set(cooldown, "_secondaryInteraction", World.Talk(new GameObject("Again"), w, "Commands"));
            World.OnClick(sign, cooldown.Interact);
            // Barrier starts in the false state, which the first assertion checks before any
            // command runs; the other three start true.
            Engine.Set(_events, "_sceneObjects", new List<SceneEvents.SceneObject>
            {
                new() { name = "Crate", sceneObject = crate, startState = true },
                new() { name = "Barrier", sceneObject = barrier, startState = false },
                new() { name = "Poster", sceneObject = poster, startState = true },
                new() { name = "Trash", sceneObject = trash, startState = true },
            });
            Engine.Set(_events, "_cdInteractions", new List<SceneEvents.Cooldown> { new() { name = "Sign", interaction = cooldown } });
        });
        Assert.False(barrier.activeSelf);

        _world.Runner.StartDialogue("Commands");
        float start = Time.time;
        Assert.True(At("dark"));
        // flickerOff holds the dialogue for at least the 1 s flicker animation before the "dark"
        // line.
        Assert.True(Time.time - start >= 1f);
        Assert.False(crate.GetComponent<Interactable>().enabled);
        Assert.True(barrier.activeSelf);
        Assert.False(poster.activeSelf);
        // A destroyed Unity object compares equal to null through Unity's overloaded ==.
        Assert.True(trash == null);
        Assert.All(Lights, l => Assert.False(l.enabled));
        // The switch raised false exactly once, for the flicker.
        Assert.Equal(new[] { false }, _switched);

        start = Time.time;
        _world.Runner.RequestNextLine();
        Assert.True(At("lit"));
        // lightUpLight also waits at least 1 s and restores each light to its preset, 2 and 4.
        Assert.True(Time.time - start >= 1f);
        Assert.Equal(new[] { 2f, 4f }, Lights.Select(l => l.intensity));
        Assert.All(Lights, l => Assert.True(l.enabled));

        _world.Runner.RequestNextLine();
        Assert.True(At("dim"));
        Assert.Equal(new[] { 0f, 0f }, Lights.Select(l => l.intensity));

        _world.Runner.RequestNextLine();
        Engine.RunSeconds(0.2f);
        _world.Click(sign.transform.position);
        // The secondary interaction starts the Commands node, which the last assertion checks
        // against the runner's current node.
        Assert.True(Engine.RunUntil(() => _world.Runner.IsDialogueRunning, 120));
        Assert.Equal("Commands", _world.Runner.Dialogue.CurrentNode);
    }

    [Fact]
    public void FadeLightWithMinusOneFadesFromOrToEachLightsPreset()
    {
        // A value of -1 stands for each light's own preset: the first fade goes from the presets
        // to 0.5, and the second goes from 0 back to the presets.
        Stage("<<fadeLight Hall -1 0.5 1>>\nNarrator: faded\n<<fadeLight Hall 0 -1 1>>\nNarrator: back");
        _world.Runner.StartDialogue("Commands");
        Engine.RunFrames(2);
        // Two frames into the first fade, the lights are still near their presets (above 1.9), so
        // the fade has not jumped straight to its target.
        Assert.True(Lights.All(l => l.intensity > 1.9f));
        Assert.True(At("faded"));
        Assert.Equal(new[] { 0.5f, 0.5f }, Lights.Select(l => l.intensity));

        Engine.RunSeconds(0.5f); // the line is read
        _world.Runner.RequestNextLine();
        Engine.RunFrames(2);
        // Two frames into the second fade, the lights are still below 0.5, close to their starting
        // value of 0.
        Assert.True(Lights.All(l => l.intensity < 0.5f));
        Assert.True(At("back"));
        Assert.Equal(new[] { 2f, 4f }, Lights.Select(l => l.intensity));
    }

    [Fact]
    public void ALightsOwnAnimationHoldsWhileTheLightsAreOffAndRunsOnceTheyAreLitAgain()
    {
        Stage("<<flickerOff Hall>>\nNarrator: dark\n<<lightUpLight Hall 1>>\nNarrator: lit", w =>
        {
            // Each light gets its own animator whose Flicker state lasts 0.5 s.
            foreach (var l in Lights)
                l.gameObject.AddComponent<Animator>().runtimeAnimatorController = Animators.Controller().OnTrigger("Flicker", "Flickering", 0.5f);
        });
        var animators = Lights.Select(l => l.GetComponent<Animator>()).ToList();
        // Any state without the Idle tag is reported as Flickering.
        string Tags() => string.Join(",", animators.Select(a => a.GetCurrentAnimatorStateInfo(0).IsTag("Idle") ? "Idle" : "Flickering"));

        _world.Runner.StartDialogue("Commands");
        Assert.True(At("dark"));
        animators.ForEach(a => a.SetTrigger("Flicker"));
        Engine.RunSeconds(1f);
        // After 1 s, twice the length of the state, both animators still show Flickering, so their
        // animation is held while the lights are off.
        Assert.Equal("Flickering,Flickering", Tags());

        _world.Runner.RequestNextLine();
        Assert.True(At("lit"));
        Engine.RunSeconds(1f);
        // Once the lights are lit, the held animation finishes within a second and both return to
        // Idle.
        Assert.Equal("Idle,Idle", Tags());
    }

    [Fact]
    public void TheLightSwitchInteractionFlickersTheLightsOffRunsItsDialogueThenItsAftermath()
    {
        var log = new List<string>();
        LightSwitchToInteraction interaction = null;
        Stage("Narrator: Who turned off the lights?", w => interaction = SwitchInteraction(w, log));

        interaction.StartInteraction();
        Engine.RunSeconds(0.5f);
        // Half a second in, only the reaction has run and the lights are still on; they go off
        // before the interaction's dialogue starts.
        Assert.Equal(new[] { "reaction" }, log);
        Assert.All(Lights, l => Assert.True(l.enabled));
        Assert.True(Engine.RunUntil(() => _world.Runner.IsDialogueRunning, 120));
        Assert.All(Lights, l => Assert.False(l.enabled));

        _world.Runner.RequestNextLine();
        Engine.RunSeconds(0.3f);
        // The aftermath runs once the dialogue's single line has been advanced.
        Assert.Equal(new[] { "reaction", "aftermath" }, log);
    }

    [Fact]
    public void ALevelResetMidFlickerCancelsTheInteractionAndRestoresTheLights()
    {
        var log = new List<string>();
        LightSwitchToInteraction interaction = null;
        Stage("<<resetLevel>>\n<<waitForReset>>", w =>
        {
            interaction = SwitchInteraction(w, log);
            // StageEvents is added so that resetLevel has something to carry out the reset.
            new GameObject("StageEvents").AddComponent<StageEvents>();
        });

        interaction.StartInteraction();
        Engine.RunSeconds(0.5f);
        // The reset node starts 0.5 s into the interaction, while the lights are still flickering
        // off.
        _world.Runner.StartDialogue("Commands");
        Engine.RunSeconds(1.5f);

        // The reset reaction replaces the aftermath, and the lights come back on at their presets
        // 2 and 4.
        Assert.Equal(new[] { "reaction", "reset" }, log);
        Assert.All(Lights, l => Assert.True(l.enabled));
        Assert.Equal(new[] { 2f, 4f }, Lights.Select(l => l.intensity));
        Assert.Equal(new[] { "Commands" }, _world.Started); // the reset's own node; the interaction's dialogue never ran
    }

    LightSwitchToInteraction SwitchInteraction(World w, List<string> log)
    {
        var go = new GameObject("LightsOut");
        var interaction = go.AddComponent<LightSwitchToInteraction>();
        Engine.Set(interaction, "_switch", _switch);
        // The interaction runs the Commands node, so _world.Started shows whether it ran.
        Engine.Set(interaction, "_interaction", World.Talk(go, w, "Commands"));
        // Each UnityEvent field on the interaction writes its own entry to the log, so the order
        // of the log shows which stages ran.
        foreach (var (field, entry) in new[] { ("_reaction", "reaction"), ("_resetReaction", "reset"), ("_aftermath", "aftermath") })
            World.On(interaction, field, () => log.Add(entry));
        return interaction;
    }

    [Fact]
    public void TheSecurityStartStaysOffUntilTheLightsAreOutAndAnItemIsPickedUpAfterwards()
    {
        Interactable exit = null;
        var mushrooms = new List<Interactable>();
        Stage("<<flickerOff Hall>>", w =>
        {
            // The player needs a PickUp animation (0.3 s) for picking up a mushroom to complete.
            w.Player.GetComponentInChildren<Animator>().runtimeAnimatorController = Animators.Controller().OnTrigger("PickUp", "PickingUp", 0.3f);
            var inventory = new GameObject("Basket").AddComponent<Inventory>();
            inventory.gameObject.AddComponent<MushroomSetup>();
            // Two Boletus items at x = 2 and x = 4 go into the mushroom basket inventory when
            // clicked.
            foreach (var x in new[] { 2f, 4f })
            {
                var mushroom = World.Interactable($"Mushroom{x}", new Vector3(x, 0, 2), null);
                Engine.Set(mushroom.gameObject.AddComponent<MushroomID>(), "_id", MushroomID.Mushroom.Boletus);
                var item = mushroom.gameObject.AddComponent<Item>();
                Engine.Set(item, "_inventoryID", Inventory.InventoryID.MushroomBasket);
                World.OnClick(mushroom, item.NotifyInventory);
                mushrooms.Add(mushroom);
            }
            World.Talk((exit = World.Interactable("Exit", new Vector3(-4, 0, 0), null)).gameObject, w, "Start");
            var start = exit.gameObject.AddComponent<StartSecurityInteractable>();
            Engine.Set(start, "_inventory", inventory);
            Engine.Set(start, "_lightSwitch", _switch);
            // The exit needs the inventory and the switch, and _NOpickedUpItems is set to 1.
            Engine.Set(start, "_NOpickedUpItems", 1);
        });
        Assert.False(exit.enabled);

        _world.Click(mushrooms[0].transform.position);
        Assert.True(Engine.RunUntil(() => !mushrooms[0].enabled, 120));
        // A pickup made before the lights go out does not enable the exit.
        Assert.False(exit.enabled);

        _world.Runner.StartDialogue("Commands");
        Assert.True(Engine.RunUntil(() => !_world.Runner.IsDialogueRunning, 300));
        // Turning the lights out does not enable the exit on its own either.
        Assert.False(exit.enabled);

        _world.Click(mushrooms[1].transform.position);
        // Only the second pickup, made after the lights went out, enables the exit.
        Assert.True(Engine.RunUntil(() => exit.enabled, 120));
        Assert.False(mushrooms[1].enabled);
    }
}
