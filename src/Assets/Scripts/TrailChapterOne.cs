/*
 * Runs the trail scene's opening. SceneSetup calls SetupTrailScene, which disables control and
 * takes every hiker and the player through registration and then a hike. SceneSetup then fires
 * StartTrailScene, which plays the start dialogue and hands control back. Without an active
 * Director in the scene, set-up is skipped and the player gets control in Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

public class TrailChapterOne : MonoBehaviour
{
    [SerializeField] private SceneSetup _sceneSetup;
    [SerializeField] private List<Hiker> _hikers;
    [SerializeField] private Hiker _player;
    [SerializeField] private InputHandler _inputHandler;
    [SerializeField] private CameraFollowDamping _cameraFollow;

    [Header("Dialogue interactions")]
    [SerializeField] private DialogueInteraction _startDialogue;

    [Header("Debug")]
    [SerializeField] private bool _playDialogue = true;
    [SerializeField] private bool _playIntro = true;

    private GameStateMachine _gsm;

    private void Awake()
    {
        // Only active Directors count; without one, the scene runs alone with immediate player
        // control.
        if (FindAnyObjectByType<Director>(FindObjectsInactive.Exclude) == null)
        {
            ConDebug.Log("No director in scene, skipping setup!");
            _inputHandler.AssignAgent(_player.GetComponent<AgentController>());
            return;
        }

        _gsm = FindAnyObjectByType<GameStateMachine>();
        if (_gsm == null)
        {
            ConDebug.LogError("No GameStateMachine in scene!");
        }

        _sceneSetup.onSetupScene += SetupTrailScene;
        _sceneSetup.startEvents.AddListener(StartTrailScene);
    }

    /// <summary>
    /// Spawn characters and set them up for the trail activity
    /// </summary>
    /// <returns></returns>
    public async YarnTask SetupTrailScene()
    {
        // With the intro off, control is not disabled and no hikers move.
        if (!_playIntro) return;

        // Disable control
        if (_gsm != null) _gsm.ChangeGameState(GameStateMachine.GameState.DisabledControl);

        // Damping stays off while characters are placed; StartTrailScene turns it back on.
        _cameraFollow.TurnOffDamping();

        ConDebug.Log("Settting up trail scene.");

        // Activate the hikers and player and wait for the process to finish.
        List<YarnTask> pendingTasks = new List<YarnTask>();

        foreach (Hiker hiker in _hikers)
        {
            pendingTasks.Add(RegisterHiker(hiker));
        }

        // The player is registered in the same parallel batch as the hikers, not after them.
        pendingTasks.Add(RegisterHiker(_player));

        // Change mode
        _player.GetComponent<Character>().EnterWalkMode();

        // All registrations finish before any hike starts, because the second batch is built only
        // after this wait.
        await YarnTask.WhenAll(pendingTasks);

        // Send them off on a walk
        ConDebug.Log("Send hikers on hike.");
        pendingTasks.Clear();

        foreach (Hiker hiker in _hikers)
        {
            pendingTasks.Add(SendOnHike(hiker));
        }

        pendingTasks.Add(SendOnHike(_player));

        await YarnTask.WhenAll(pendingTasks);

        ConDebug.Log("Finished.");
    }

    public async void StartTrailScene()
    {
        ConDebug.Log("Start trail scene.");
        _cameraFollow.TurnOnDamping();

        // Play tutorial dialogue
        if (_playDialogue)
        {
            _startDialogue.Interact();

            // Wait for the dialogue to start and finish before allowing control again
            await _startDialogue.WaitForDialogueToStart();
            await _startDialogue.WaitForDialogueToFinish();
        }

        // Give back the control
        if (_gsm != null) _gsm.RevertGameState();
        _inputHandler.AssignAgent(_player.GetComponent<AgentController>());
    }

    static async YarnTask RegisterHiker(Hiker hiker)
    {
        await hiker.Register();
    }

    static async YarnTask SendOnHike(Hiker hiker)
    {
        await hiker.Hike();
    }
}
