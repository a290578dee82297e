/*
 * Tests the trail chapter. The player and two hikers walk a three-waypoint trail without control,
 * the chapter's start dialogue plays, and control then returns to the player. LoadTrail resets the
 * engine, builds MainMenu and a "Trail" scene through World, loads Trail through the Director and
 * waits for the chapter object. Hike adds a Hiker with its behaviour on to any agent. The chapter
 * gets a copy of the hiker list, the player's hiker, the input handler, a camera damping component
 * and the start dialogue.
 */
using System.Collections.Generic;
using StandIn;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Trail hike.
public class TrailTests
{
    World _world;
    TrailChapterOne _chapter;
    /// <summary>
    /// Holds only the two NPC hikers; the player's hiker is kept only by the chapter.
    /// </summary>
    readonly List<Hiker> _hikers = new();
    CinemachineOrbitalFollow _follow;

    /// <summary>The trail scene, loaded by the Director: three waypoints 10 m apart, two hikers beside the player.</summary>
    void LoadTrail(bool playDialogue = true)
    {
        Engine.Reset();
        Stage.MainMenu();
        _world = new World("title: Hike\n---\nGrandma: Keep up, dear!\n===\n", w =>
        {
            // No start agent, so no agent is controlled when the scene starts, and only the
            // chapter hands control over.
            Engine.Set(w.Handler, "_startAgent", null);
            var setup = new GameObject("SceneSetup").AddComponent<SceneSetup>();
            var trail = new GameObject("Trail").AddComponent<Trail>();
            // A mask value of 1 selects layer 0 only.
            Engine.Set(trail, "_navMeshMask", (LayerMask)1);
            for (int i = 0; i < 3; i++)
            {
                var wp = new GameObject($"Waypoint{i}").transform;
                wp.SetParent(trail.transform);
                // Waypoints sit at z = 0, 10 and 20, so the trail ends at z = 20.
                wp.position = new Vector3(0, 0, 10 * i);
            }
            // The hikers start 1.5 m to either side of the player, the formation checked in the
            // second test.
            foreach (var (id, x) in new[] { (CharacterID.ID.Grandma, 1.5f), (CharacterID.ID.OldMan, -1.5f) })
            {
                var (agent, character) = World.Agent(id.ToString(), new Vector3(x, 0, 0));
                Engine.Set(character, "_id", id);
                _hikers.Add(Hike(agent.gameObject, trail));
            }
            Engine.Set(w.PlayerCharacter, "_id", CharacterID.ID.Vanessa);
            Engine.Set(w.PlayerCharacter, "_canRun", true);
            var player = Hike(w.Player.gameObject, trail);
            _follow = w.CinCamera.gameObject.AddComponent<CinemachineOrbitalFollow>();
            _chapter = new GameObject("TrailChapterOne").AddComponent<TrailChapterOne>();
            Engine.Set(_chapter, "_sceneSetup", setup);
            // A copy, so the chapter's list is separate from the test's _hikers.
            Engine.Set(_chapter, "_hikers", new List<Hiker>(_hikers));
            Engine.Set(_chapter, "_player", player);
            Engine.Set(_chapter, "_inputHandler", w.Handler);
            Engine.Set(_chapter, "_cameraFollow", w.CinCamera.gameObject.AddComponent<CameraFollowDamping>());
            Engine.Set(_chapter, "_startDialogue", World.Talk(_chapter.gameObject, w, "Hike"));
            Engine.Set(_chapter, "_playDialogue", playDialogue);
        }, "Trail");
        SceneManager.LoadScene("MainMenu");
        Engine.RunSeconds(0.5f);
        Director.instance.LoadScene("Trail");
        // Allows up to 600 frames for the Director's scene transition.
        Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "Trail" && _chapter != null, 600));
    }

    static Hiker Hike(GameObject who, Trail trail)
    {
        var hiker = who.AddComponent<Hiker>();
        Engine.Set(hiker, "_trail", trail);
        Engine.Set(hiker, "_behaviourOn", true);
        return hiker;
    }

    [Fact]
    public void TheHikeWalksEveryoneAlongTheTrailWithoutControlThenTheStartDialogueHandsControlToThePlayer()
    {
        LoadTrail();
        // During the hike, control is disabled, camera damping is zero and the player cannot run.
        Assert.True(Engine.RunUntil(() => _world.States.CheckGameState() == GameStateMachine.GameState.DisabledControl, 600));
        Assert.Equal(Vector3.zero, _follow.TrackerSettings.PositionDamping);
        Assert.False(_world.PlayerCharacter.CanRun());
        Engine.RunSeconds(2f);
        // After two seconds of walking the player is between 3 and 8 m along the trail.
        Assert.InRange(_world.PlayerAt.z, 3f, 8f);
        Assert.Null(_world.Handler.GetActiveAgent());

        // By the time the line shows, the player is past 19 m, near the end at 20, and damping is
        // back to one.
        Assert.True(Engine.RunUntil(() => _world.Lines.Shown.Count > 0, 900));
        Assert.Equal(new[] { "Keep up, dear!" }, _world.Lines.Shown);
        Assert.Equal(Vector3.one, _follow.TrackerSettings.PositionDamping);
        Assert.True(_world.PlayerAt.z > 19f);
        Assert.Null(_world.Handler.GetActiveAgent());

        // Ending the single line returns the state to Default and gives control to the player.
        _world.Runner.RequestNextLine();
        Engine.RunSeconds(0.3f);
        Assert.Equal(GameStateMachine.GameState.Default, _world.States.CheckGameState());
        Assert.Same(_world.Player, _world.Handler.GetActiveAgent());
        Assert.True(_world.PlayerCharacter.IsControlled());
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void HikersReachTheTrailsEndInTheirStartingFormationAndStopHiking()
    {
        // Without the dialogue, control is handed over right after the hike, which is what the
        // 1200-frame wait looks for.
        LoadTrail(playDialogue: false);
        Assert.True(Engine.RunUntil(() => _world.Handler.GetActiveAgent() != null, 1200));
        Assert.All(_hikers, h => Assert.False(h.BehaviourOn));
        Engine.RunSeconds(1f);

        // Each hiker ends at z = 20 at its starting x offset, within 0.3 m.
        Assert.True(Vector3.Distance(_hikers[0].transform.position, new Vector3(1.5f, 0, 20)) < 0.3f);
        Assert.True(Vector3.Distance(_hikers[1].transform.position, new Vector3(-1.5f, 0, 20)) < 0.3f);
    }
}
