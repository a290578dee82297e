/*
 * Keeps a stack of game states with Default at the bottom. Each DialogueRunner start pushes
 * DisabledControl and each completion pops one entry, so controls stay disabled until every
 * overlapping dialogue has finished. Runners come from the inspector list or, when that list is
 * empty, from objects found by tag in Awake. onGameStateChanged fires only when the top of the
 * stack actually changes, and CanInteract is true only while Default is on top.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Yarn.Unity;

public class GameStateMachine : MonoBehaviour
{
    [SerializeField, Tooltip("Dialogue that stops the input")]
    private List<DialogueRunner> _dialogue = new List<DialogueRunner>();
    
    public enum GameState
    {
        Default,
        DisabledControl //no input
    }

    private GameState _currentState;
    /// <summary>
    /// Created in Awake with Default pushed. RevertGameState never pops the last entry, so Default
    /// stays at the bottom.
    /// </summary>
    private Stack<GameState> _states;

    [Header("Debug")]
    [SerializeField] TMP_Text _debugText;

    // This just tells us what method to call when this delegate
    // type is invoked.
    public delegate void OnGameStateChanged(GameState state);

    // This establishes a new kind of event (just like Button.onClick)
    // that you can use to attach custom behaviour from the Inspector.
    public OnGameStateChanged onGameStateChanged;

    private void Awake()
    {
        // The tag search runs only when no runners were assigned in the inspector; the tag names
        // are the enum member names.
        if (_dialogue == null || _dialogue.Count <= 0)
        {
            _dialogue = new List<DialogueRunner>();

            GameObject[] foundDialogue = GameObject.FindGameObjectsWithTag(Enums.DialogueType.Dialogue.ToString());
            GameObject[] foundSmartphones = GameObject.FindGameObjectsWithTag(Enums.DialogueType.Smartphone.ToString());

            foreach (var go in foundDialogue)
            {
                AddDialogueRunner(go);
            }
            foreach (var go in foundSmartphones)
            {
                AddDialogueRunner(go);
            }

            if (_dialogue.Count <= 0)
            {
                ConDebug.LogWarning($"{name}: Game state machine couldn't find any dialogue runner in the scene.");
            }
        }


        _states = new Stack<GameState>();
        _states.Push(GameState.Default);

        foreach (var dialogue in _dialogue)
        {
            // Null entries in the inspector list are skipped both here and in OnDestroy.
            if (dialogue == null) continue;

            dialogue.onDialogueStart.AddListener(OnDialogueStarted);
            dialogue.onDialogueComplete.AddListener(OnDialogueFinished);
        }
    }

    private void AddDialogueRunner(GameObject go)
    {
        // Objects that have the tag but no DialogueRunner are logged and left out.
        DialogueRunner dR = go.GetComponent<DialogueRunner>();
        if (dR == null)
        {
            ConDebug.LogWarning($"{name}: {go.name} is tagged as dialogue but has no DialogueRunner, skipping.");
            return;
        }

        ConDebug.Log($"{name}: Adding {go.name} to list of dialogue runners.");
        _dialogue.Add(dR);
    }

    private void OnDestroy()
    {
        foreach (var dialogue in _dialogue)
        {
            if (dialogue == null) continue;

            dialogue.onDialogueStart.RemoveListener(OnDialogueStarted);
            dialogue.onDialogueComplete.RemoveListener(OnDialogueFinished);
        }
    }

    public void OnDialogueStarted()
    {
        ChangeGameState(GameState.DisabledControl);
    }

    public void OnDialogueFinished()
    {
        RevertGameState();
    }

    public void DisableControls()
    {
        ChangeGameState(GameState.DisabledControl);
    }

    /// <summary>
    /// Update current game state
    /// </summary>
    /// <param name="state">GameState to push to the stack</param>
    public void ChangeGameState(GameState state)
    {
        // Default may only sit at the bottom of the stack, so it is never pushed.
        if (state == GameState.Default)
        {
            Debug.LogError("Trying to push default state on top of the state stack. This state should only ever be at the bottom.");
            return;
        }

        // Listeners are told only when the top changes. For example, on [Default,
        // DisabledControl], pushing DisabledControl again notifies no one but still adds an entry,
        // so two reverts are needed to reach Default.
        if (_states.Peek() != state && onGameStateChanged != null)  //called on start
        {
            onGameStateChanged(state);
        }

        _states.Push(state);
        ConDebug.LogWarning($"Pushed state {state}.");
        PrintDebug();
    }

    public void RevertGameState()
    {
        // A stack holding only Default has nothing to pop, so the call is refused.
        if (_states.Count <= 1)
        {
            ConDebug.LogWarning("Trying to revert beyond the default state!! This shouldn't happen.");
            return;
        }

        GameState prevState = _states.Pop();

        // For example, popping [Default, DisabledControl, DisabledControl] leaves DisabledControl
        // on top and notifies no one. The next pop leaves Default on top and notifies with
        // Default.
        if (prevState != _states.Peek() && onGameStateChanged != null)
        {
            onGameStateChanged(_states.Peek());
        }
        PrintDebug();
        ConDebug.LogWarning($"Reverted from state {prevState} to {_states.Peek()}");
    }

    public GameState CheckGameState()
    {
        PrintDebug();
        // Falls back to Default when the stack is missing or empty, such as before Awake has run.
        if (_states == null || _states.Count < 1)
        {
            return GameState.Default;
        }
        return _states.Peek();
    }

    public bool CanInteract()
    {
        return CheckGameState() == GameState.Default;
    }

    private void PrintDebug()
    {
        // The debug label is updated only when it is assigned and its object is active.
        if (_debugText == null || !_debugText.gameObject.activeSelf) return;

        _debugText.text = "States: ";
        // A Stack enumerates from the top, so the newest state is listed first, e.g. "States:
        // DisabledControl Default ".
        foreach (var s in _states)
        {
            _debugText.text += s.ToString() + " ";
        }
    }
}
