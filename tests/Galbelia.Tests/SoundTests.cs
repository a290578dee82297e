/*
 * Tests for the game's sound components, checked against the FMOD instances the engine records.
 * The constructor resets the engine, adds an empty scene that later tests load to unload
 * everything, and describes three SFX paths; Dispose then fails the test if any exception was
 * recorded. Most tests build a scene that includes Table, the AudioManager mapping enum types to
 * event paths, and then advance frames or seconds. After that they inspect Fmod.Of, Instances,
 * Playing or GlobalParameters. Sources are made through MediaStage helpers such as Source, Player
 * and Runner.
 */
using System.Linq;
using FMOD.Studio;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static MediaStage;
using SFXType = Enums.SFXType;
using SoundType = Enums.SoundType;
using PlayType = Enums.SoundPlayType;
using StartOn = Enums.StartOn;

// Sound.
public class SoundTests : System.IDisposable
{
    /// <summary>
    /// xUnit disposes the class after each test, so any exception logged during that test fails it,
    /// with the messages joined into the failure text.
    /// </summary>
    public void Dispose() => Assert.True(Engine.Exceptions.Count == 0, string.Join("\n", Engine.Exceptions));

    public SoundTests()
    {
        // xUnit creates a fresh instance for each test, so this reset runs before every test.
        Engine.Reset();
        Engine.AddScene("Empty", () => { });
        foreach (var sfx in new[] { "event:/Bell", "event:/Drop", "event:/Step" }) Fmod.Describe(sfx, 0.02f);
    }

    /// <summary>
    /// SFXType.Grab maps to "event:/Step", which the footstep test relies on, and SFXType.Fridge is
    /// deliberately absent.
    /// </summary>
    static AudioManager Table() => Audio(
        new[] { Sfx(SFXType.Bell, "event:/Bell"), Sfx(SFXType.Drop, "event:/Drop"), Sfx(SFXType.Grab, "event:/Step") },
        new[] { Ost(Enums.OSTType.Store, "event:/Store"), Ost(Enums.OSTType.Camp, "event:/Camp") },
        new[] { Amb(Enums.AmbienceType.Rain, "event:/Rain") });

    /// <summary>
    /// Returns the most recently created instance of a path, which matters once a loop has been
    /// restarted and older instances remain recorded.
    /// </summary>
    static FmodEvent Last(string path) => Fmod.Of(path).Last();

    [Fact]
    public void SoundSourcesPlayOnStartAndOnThePlayersTriggerAndReleaseTheirLoopsOnDestroy()
    {
        AgentController player = null;
        SoundSource rain = null;
        Engine.Build(() =>
        {
            player = Player(new Vector3(5, 0, 0));
            Table();
            Source("Bell", new Vector3(1, 2, 3), SoundType.SFX, (int)SFXType.Bell, PlayType.OneShot, StartOn.None, spatial: true);
            Source("Drop", new Vector3(9, 9, 9), SoundType.SFX, (int)SFXType.Drop, PlayType.OneShot, StartOn.None);
            // Fridge has no table entry, so it must create no instance at all.
            Source("Fridge", Vector3.zero, SoundType.SFX, (int)SFXType.Fridge, PlayType.OneShot, StartOn.None); // not in the table
            Source("Radio", new Vector3(-4, 0, 0), SoundType.OST, (int)Enums.OSTType.Store, PlayType.Loop, StartOn.None, spatial: true);
            // This loop starts only when the player enters its trigger; the Cat collider placed in
            // the same spot must not start it.
            rain = Source("RainZone", new Vector3(20, 0, 0), SoundType.Ambience, (int)Enums.AmbienceType.Rain, PlayType.Loop, StartOn.OnTrigger);
            rain.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            new GameObject("Cat").AddComponent<BoxCollider>().transform.position = new Vector3(20, 0, 0);
        });
        // The engine runs a few frames so the sources' start-up playback happens.
        Engine.RunFrames(3);

        Assert.Equal(new Vector3(1, 2, 3), Last("event:/Bell").Position);   // spatial one-shot: at its place
        // A non-spatial one-shot plays at the active agent, the player at (5,0,0), not at its own
        // (9,9,9).
        Assert.Equal(new Vector3(5, 0, 0), Last("event:/Drop").Position);   // plain one-shot: at the active agent
        Assert.True(Last("event:/Drop").OneShot);
        var radio = Last("event:/Store");                                     // spatial loop: an emitter at its place
        Assert.Equal(PLAYBACK_STATE.PLAYING, radio.State);
        Assert.Equal(new Vector3(-4, 0, 0), radio.Position);
        Assert.Empty(Fmod.Of("event:/Rain"));                                 // the cat is no player
        // The three instances are Bell, Drop and the Store loop.
        Assert.Equal(3, Fmod.Instances.Count);                                // and the fridge isn't in the table

        player.transform.position = new Vector3(20, 0, 0);
        Engine.RunFrames(3);
        var loop = Last("event:/Rain");
        Assert.Equal(PLAYBACK_STATE.PLAYING, loop.State);
        Assert.True(rain.IsPlaying);
        // Leaving the zone and re-entering must destroy the first Rain instance and start a new
        // one, leaving exactly one playing.
        player.transform.position = new Vector3(5, 0, 0);   // out of the zone and back in: the loop restarts, not doubles
        Engine.RunFrames(3);
        player.transform.position = new Vector3(20, 0, 0);
        Engine.RunFrames(3);
        Assert.True(loop.Destroyed);
        loop = Last("event:/Rain");
        Assert.Single(Fmod.Playing, e => e.Path == "event:/Rain");

        // Loading another scene must destroy every loop the previous scene started.
        SceneManager.LoadScene("Empty");
        Engine.RunFrames(3);
        Assert.True(loop.Destroyed);
        Assert.True(radio.Destroyed);
        Assert.Empty(Fmod.Playing);
    }

    [Fact]
    public void YarnPlaysStopsAndSetsParametersOfSoundsAndFadesAGlobalParameterToItsTarget()
    {
        Yarn.Unity.DialogueRunner runner = null;
        SoundSource radio = null;
        Engine.Build(() =>
        {
            Table();
            radio = Source("Radio", Vector3.zero, SoundType.OST, (int)Enums.OSTType.Store, PlayType.Loop);
            runner = Runner(Nodes(
                ("Start", "<<playSound Radio>>\n<<setSoundParameter Radio Intensity 0.5>>\n<<setAudioParameter Weather 1>>\n<<playSound Nobody>>"),
                ("Fade", "<<fadeAudioParameter Weather 0.2 2>>"),
                ("End", "<<stopSound Radio>>")));
            // The AudioEvents object is added in the same build as the runner, before any node is
            // run.
            new GameObject("AudioEvents").AddComponent<AudioEvents>();
        });
        Engine.RunFrames(2);

        Run(runner, "Start");
        var music = Last("event:/Store");
        Assert.True(radio.IsPlaying);
        Assert.Equal(0.5f, music.Parameters["Intensity"]);
        Assert.Equal(1f, Fmod.GlobalParameters["Weather"]);
        Assert.Contains(Engine.Logs, l => l.type == LogType.Warning && l.message.Contains("Nobody"));

        Run(runner, "Fade");
        Engine.RunSeconds(1f);
        // Halfway through a linear fade from 1 to 0.2, the value is 0.6; the range allows for
        // frame steps.
        Assert.InRange(Fmod.GlobalParameters["Weather"], 0.55f, 0.65f);
        Engine.RunSeconds(1.1f);
        // At 2.1 s the fade is past its 2 s duration, so the value must land exactly on the
        // target.
        Assert.Equal(0.2f, Fmod.GlobalParameters["Weather"]);

        Run(runner, "End");
        Engine.RunFrames(2);
        Assert.False(radio.IsPlaying);
        Assert.True(music.Destroyed);
    }

    [Fact]
    public void APausedLoopFadesOutAndStopsAdvancingAndResumesWhereItWas()
    {
        SoundSource music = null;
        Engine.Build(() =>
        {
            Table();
            music = Source("Music", Vector3.zero, SoundType.OST, (int)Enums.OSTType.Store, PlayType.Loop, StartOn.None);
        });
        Engine.RunSeconds(1f);
        var loop = Last("event:/Store");

        // The pause fades volume over 0.5 s, so after 0.25 s it should be about half.
        music.PauseSound(0.5f);
        Engine.RunSeconds(0.25f);
        Assert.InRange(loop.Volume, 0.4f, 0.6f);
        Engine.RunSeconds(0.3f);
        Assert.Equal(0f, loop.Volume);
        Assert.True(loop.Paused);
        // While paused, the timeline position must not move during a further second.
        int at = loop.TimelinePosition;
        Engine.RunSeconds(1f);
        Assert.Equal(at, loop.TimelinePosition);

        music.ResumeSound(0.5f);
        Engine.RunSeconds(0.6f);
        Assert.False(loop.Paused);
        Assert.Equal(1f, loop.Volume);
        // Resuming reuses the same instance, so the position continues from where it was and no
        // second instance appears.
        Assert.True(loop.TimelinePosition > at);
        Assert.Single(Fmod.Of("event:/Store"));
    }

    [Fact]
    public void ALocalParameterSetEverywhereReachesPlayingLoopsAndLoopsStartedLater()
    {
        SoundSource later = null;
        Engine.Build(() =>
        {
            Table();
            Source("Music", Vector3.zero, SoundType.OST, (int)Enums.OSTType.Store, PlayType.Loop, StartOn.None);
            Source("Rain", new Vector3(3, 0, 0), SoundType.Ambience, (int)Enums.AmbienceType.Rain, PlayType.Loop, StartOn.None, spatial: true);
            later = Source("Camp", Vector3.zero, SoundType.OST, (int)Enums.OSTType.Camp, PlayType.Loop);
        });
        Engine.RunFrames(2);

        SoundSource.SetLocalParameterEverywhere("Stress", 0.7f);
        // Camp starts only after the parameter was set, which checks that later loops also receive
        // it.
        later.PlaySound();

        Assert.Equal(0.7f, Last("event:/Store").Parameters["Stress"]);
        Assert.Equal(0.7f, Last("event:/Rain").Parameters["Stress"]);
        Assert.Equal(0.7f, Last("event:/Camp").Parameters["Stress"]);
    }

    /// <summary>
    /// Builds a SharedSoundSource loop whose _destroyerScenes lists the scene names in which it
    /// stops.
    /// </summary>
    static SharedSoundSource Shared(string name, Enums.OSTType type, params string[] destroyerScenes)
    {
        var shared = Source<SharedSoundSource>(name, Vector3.zero, SoundType.OST, (int)type, PlayType.Loop, StartOn.None);
        Engine.Set(shared, "_destroyerScenes", destroyerScenes.ToList());
        return shared;
    }

    [Fact]
    public void ASharedLoopSurvivesSceneLoadsWithoutDuplicatesAndStopsInItsListedSceneOrOnTheUnloadAfterTheDestroyer()
    {
        // Both floors declare the same Music and Wind; only Music names Street as a stopping
        // scene.
        Engine.AddScene("Floor1", () => { Table(); Shared("Music", Enums.OSTType.Store, "Street"); Shared("Wind", Enums.OSTType.Camp); });
        Engine.AddScene("Floor2", () => { Table(); Shared("Music", Enums.OSTType.Store, "Street"); Shared("Wind", Enums.OSTType.Camp); });
        Engine.AddScene("Street", () => { Table(); new GameObject("Destroyer").AddComponent<Destroyer>(); });

        SceneManager.LoadScene("Floor1");
        Engine.RunFrames(3);
        var music = Last("event:/Store");
        var wind = Last("event:/Camp");
        Assert.Equal(PLAYBACK_STATE.PLAYING, music.State);

        SceneManager.LoadScene("Floor2");
        Engine.RunFrames(3);
        // After Floor2 loads, the Floor1 instances keep playing and Floor2's copies add none.
        Assert.Single(Fmod.Of("event:/Store"));
        Assert.Single(Fmod.Of("event:/Camp"));
        Assert.Equal(PLAYBACK_STATE.PLAYING, music.State);
        Assert.Equal(PLAYBACK_STATE.PLAYING, wind.State);
        // Playing the shared source again must destroy the old instance and leave one Store loop
        // playing.
        GameObject.Find("Music").GetComponent<SharedSoundSource>().PlaySound(); // played again: the old instance goes
        Engine.RunFrames(3);
        Assert.True(music.Destroyed);
        Assert.Single(Fmod.Playing, e => e.Path == "event:/Store");

        SceneManager.LoadScene("Street");
        Engine.RunFrames(3);
        // Street is in Music's list, so its loop is destroyed and its GameObject is gone.
        Assert.True(Last("event:/Store").Destroyed);
        Assert.Null(GameObject.Find("Music"));
        Assert.Equal(PLAYBACK_STATE.PLAYING, wind.State);

        // Wind has no list; it outlives the Street scene with the Destroyer and stops on the next
        // load.
        SceneManager.LoadScene("Empty");
        Engine.RunFrames(3);
        Assert.True(wind.Destroyed);
        Assert.Empty(Fmod.Playing);
    }

    [Fact]
    public void AProximityLoopGetsLouderAsTheActiveAgentComesCloser()
    {
        AgentController player = null;
        Engine.Build(() =>
        {
            player = Player(new Vector3(10, 0, 0));
            var chatter = new GameObject("Chatter").AddComponent<ProximityLoop>();
            // The loop is created from this event GUID, and it becomes the only recorded instance.
            Engine.Set(chatter, "_eventGuid", "0b4f5e2a-1c3d-4e5f-8a9b-0c1d2e3f4a5b");
        });
        Engine.RunSeconds(1f);
        var loop = Fmod.Instances.Single();
        Assert.Equal(PLAYBACK_STATE.PLAYING, loop.State);
        // At 10 m the player is beyond the silent distance, so the loop plays at volume 0.
        Assert.Equal(0f, loop.Volume);

        // Height is ignored, so (0,4,1) is sqrt(0²+1²) = 1 m from the origin, inside the 1.5 m
        // full-volume radius.
        player.transform.position = new Vector3(0, 4, 1);   // 1 m away on the ground plane: full volume
        Engine.RunSeconds(0.25f);
        Assert.InRange(loop.Volume, 0.45f, 0.55f);           // rising at 2 per second
        Engine.RunSeconds(0.5f);
        Assert.Equal(1f, loop.Volume);

        // The volume is (5 − 3.25) / (5 − 1.5) = 0.5, and the later 1 s wait is long enough for
        // the 2-per-second ramp to settle there.
        player.transform.position = new Vector3(3.25f, 0, 0); // half way between full (1.5 m) and silent (5 m)
        Engine.RunSeconds(1f);
        Assert.Equal(0.5f, loop.Volume, 3);
    }

    [Fact]
    public void ThePlayersStepsFollowTheShoeStyleAndTheScenesVolumeAndFootstepEventsAreFilteredAndThrottled()
    {
        Animator vanessa = null, guard = null;
        VariableSteps steps = null;
        Engine.AddScene("Cellar", () =>
        {
            Table();
            vanessa = new GameObject("Vanessa").AddComponent<Animator>();
            var traditional = Source("StepTraditional", Vector3.zero, SoundType.SFX, (int)SFXType.Grab, PlayType.OneShot);
            var hike = Source("StepHike", Vector3.zero, SoundType.SFX, (int)SFXType.Drop, PlayType.OneShot);
            steps = vanessa.gameObject.AddComponent<VariableSteps>();
            // Traditional shoes use the Grab source, which plays "event:/Step", and Hike shoes use
            // Drop.
            steps.stepVariantsTemplate = new()
            {
                new VariableSteps.StepVariant { stepType = ClothingID.ClothingStyle.Traditional, soundSource = traditional },
                new VariableSteps.StepVariant { stepType = ClothingID.ClothingStyle.Hike, soundSource = hike },
            };
            Engine.Set(steps, "_stepVolumeInScenes", new System.Collections.Generic.List<VariableSteps.SceneStepVolume>
            {
                new() { sceneName = "Cellar", volume = 0.35f },
            });

            var guardSource = Source("Guard", Vector3.zero, SoundType.SFX, (int)SFXType.Bell, PlayType.OneShot);
            guard = guardSource.gameObject.AddComponent<Animator>();
            Engine.Set(guard.gameObject.AddComponent<FootstepAnimationEvent>(), "_minClipWeight", 0.5f);
        });
        SceneManager.LoadScene("Cellar");
        Engine.RunFrames(2);

        Animators.Event(vanessa, "PlaySound");
        // The first step uses the Traditional variant at the Cellar's volume of 0.35.
        Assert.Equal(0.35f, Last("event:/Step").Volume);
        steps.ChangeActiveVariant(ClothingID.ClothingStyle.Hike);   // as the closet does when she changes clothes
        Animators.Event(vanessa, "PlaySound");
        // After switching to Hike, the second event plays Drop and no second Step.
        Assert.Single(Fmod.Of("event:/Step"));
        Assert.Single(Fmod.Of("event:/Drop"));

        Animators.Event(guard, "Footstep", weight: 0.2f);           // a clip fading out: no step
        Assert.Empty(Fmod.Of("event:/Bell"));
        Animators.Event(guard, "Footstep");
        // A second event in the same moment is dropped; after a 0.2 s wait, the next one plays.
        Animators.Event(guard, "Footstep");                          // the same step from a blended clip
        Assert.Single(Fmod.Of("event:/Bell"));
        Engine.RunSeconds(0.2f);
        Animators.Event(guard, "Footstep");
        Assert.Equal(2, Fmod.Of("event:/Bell").Count());
    }

    [Fact]
    public void AnNpcStepsOnItsDollsAnimationEventsAndPerStrideWalkedButNotWhenTeleportedOrInAMutedScene()
    {
        void Npc()
        {
            Table();
            var source = Source("Shopkeeper", Vector3.zero, SoundType.SFX, (int)SFXType.Bell, PlayType.OneShot);
            // With a 1 m stride, walking 3 m should produce three steps.
            Engine.Set(source.gameObject.AddComponent<NpcStepSounds>(), "_strideLength", 1f);
            var doll = new GameObject("Doll").AddComponent<Animator>();
            doll.transform.SetParent(source.transform);
        }
        Engine.AddScene("Shop", Npc);
        Engine.AddScene("Ch02_End_BeforeClub", Npc);
        SceneManager.LoadScene("Shop");
        Engine.RunFrames(2);
        var npc = GameObject.Find("Shopkeeper").transform;

        Animators.Event(npc.Find("Doll").GetComponent<Animator>(), "PlaySound");
        Assert.Single(Fmod.Of("event:/Bell"));

        Engine.RunSeconds(0.5f);
        // Each of 120 frames moves 1.5/60 = 0.025 m, for 3 m in total; added to the one animation
        // step, that makes 4.
        for (int i = 0; i < 120; i++) { npc.position += new Vector3(1.5f / 60f, 0, 0); Engine.RunFrames(1); } // 3 m walked
        Assert.Equal(4, Fmod.Of("event:/Bell").Count());
        // A 10 m jump in one frame must not count as strides.
        npc.position += new Vector3(10, 0, 0);                                                               // a teleport
        Engine.RunFrames(10);
        Assert.Equal(4, Fmod.Of("event:/Bell").Count());

        // In this scene the doll's animation event must play nothing.
        SceneManager.LoadScene("Ch02_End_BeforeClub");
        Engine.RunFrames(2);
        Animators.Event(GameObject.Find("Doll").GetComponent<Animator>(), "PlaySound");
        Assert.Equal(4, Fmod.Of("event:/Bell").Count());
    }

    [Fact]
    public void AButtonSoundsOnHoverAndSelectOnceInItsCooldownAndOnClickAndSubmit()
    {
        GameObject button = null;
        Engine.Build(() =>
        {
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            button = Engine.UIObject("Continue", UI.ScreenCanvas().transform);
            button.AddComponent<UnityEngine.UI.Image>();
            var feedback = button.AddComponent<ButtonAudioFeedback>();
            Engine.Set(feedback, "fmodClickEvent", Ev("event:/UI/Click"));
            Engine.Set(feedback, "fmodHoverEvent", Ev("event:/UI/Hover"));
        });
        Engine.RunFrames(2);

        UI.Enter(button);
        // Selecting right after hovering falls inside the hover cooldown, so only one hover sound
        // plays.
        UI.Select(button);                              // within the hover cooldown
        Assert.Single(Fmod.Of("event:/UI/Hover"));
        UI.Click(button);
        Assert.Single(Fmod.Of("event:/UI/Click"));

        UI.Exit();
        UI.Select(null);
        // After exiting, deselecting and waiting 0.2 s, selecting again plays a second hover, and
        // Submit counts as a click.
        Engine.RunSeconds(0.2f);
        UI.Select(button);
        UI.Submit();
        Assert.Equal(2, Fmod.Of("event:/UI/Hover").Count());
        Assert.Equal(2, Fmod.Of("event:/UI/Click").Count());
    }
}
