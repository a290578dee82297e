/*
 * Checks that a GameStateMachine switches to DisabledControl while a DialogueRunner runs a node
 * and returns to Default when the node ends. It also checks that RevertGameState at Default
 * changes nothing.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;
using Yarn.Unity;
using static GameStateMachine;

// Input lock during dialogue.
public class GameStateTests
{
    [Fact]
    public void ADialogueRunnerLocksControlWhileItsNodeRunsAndRevertingAtDefaultIsRefused()
    {
        Engine.Reset();
        DialogueRunner runner = null;
        GameStateMachine states = null;
        Engine.Build(() =>
        {
            runner = new GameObject("Dialogue Runner") { tag = "Dialogue" }.AddComponent<DialogueRunner>();
            runner.SetProject(StandIn.Yarn.Project("title: Start\n---\nMarie: Hello.\nMarie: Bye.\n==="));
            states = new GameObject("Game State").AddComponent<GameStateMachine>();
        });
        var changes = new List<GameState>();
        states.onGameStateChanged += changes.Add;

        runner.StartDialogue("Start");
        Assert.Equal(GameState.DisabledControl, states.CheckGameState());
        Assert.False(states.CanInteract());

        Assert.True(Engine.RunUntil(() => !runner.IsDialogueRunning, 60));
        Assert.Equal(GameState.Default, states.CheckGameState());

        states.RevertGameState();
        Assert.Equal(GameState.Default, states.CheckGameState());
        // Exactly two changes were recorded, so the refused revert raised no event.
        Assert.Equal(new[] { GameState.DisabledControl, GameState.Default }, changes);
    }
}
