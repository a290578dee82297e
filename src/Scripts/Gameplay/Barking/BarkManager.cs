using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

/// <summary>
/// Runs one polling loop per child Bark for the whole object lifetime. Barks play only while the
/// main dialogue is idle and the player is in range.
/// </summary>
public class BarkManager : MonoBehaviour
{
    private List<Bark> barks = new List<Bark>();
    private Transform _player;

    [SerializeField, Tooltip("Reference to main dialogue that the player interacts with.")]
    private DialogueRunner _mainDialogue;
    
    [SerializeField] private float _minAttentionDelay = 0.1f;
    [SerializeField] private float _maxAttentionDelay = 0.5f;
    private InputHandler _inputHandler;

    private void Awake()
    {
        var inputHandler = FindAnyObjectByType<InputHandler>();

        if (inputHandler == null)
        {
            ConDebug.LogError("Bark manager couldn't find input handler! Disabling bark manager.");
            // A component disabled in Awake gets no OnEnable or Start, so no bark loops begin.
            enabled = false;
            return;
        }

        _inputHandler = inputHandler;
        // Subscribed for the object's whole lifetime and removed in OnDestroy, unlike the dialogue
        // listener, which follows enable and disable.
        _inputHandler.onAgentChanged += ChangePlayer;
        barks.AddRange(GetComponentsInChildren<Bark>());
    }

    private void Start()
    {
        foreach (var bark in barks)
        {
            // Each loop stops itself through destroyCancellationToken.
            StartBarking(bark).Forget();
        }
    }

    private void OnEnable()
    {
        // DialogueManager exists when the game starts, no races possible:
        if (_mainDialogue != null)
        {
            _mainDialogue.onDialogueStart?.AddListener(NotifyBarksMainDialogueStarted);
        }
    }

    private void OnDestroy()
    {
        if (_inputHandler != null)
        {
            _inputHandler.onAgentChanged -= ChangePlayer;
        }
    }

    private void OnDisable()
    {
        if (_mainDialogue != null)
        {
            _mainDialogue.onDialogueStart?.RemoveListener(NotifyBarksMainDialogueStarted);
        }
    }

    public void ChangePlayer(AgentController controller)
    {
        _player = controller.transform;
    }
    
    public void NotifyBarksMainDialogueStarted()
    {
        foreach (var bark in barks)
        {
            bark.OnInterruptedByMainDialogue();
        }
    }

    private async YarnTask StartBarking(Bark bark)
    {
        // Captured once so every await in this loop stops when the object is destroyed.
        var destroyedToken = destroyCancellationToken;
        try
        {
            while(!destroyedToken.IsCancellationRequested)
            {
                // Each bark rechecks its conditions at a random interval, 0.1 to 0.5 s with the
                // defaults, so barks do not fire in lockstep.
                await YarnTask.Delay(TimeSpan.FromSeconds(UnityEngine.Random.Range(_minAttentionDelay, _maxAttentionDelay)), destroyedToken);

                // Return early if at least one activation condition is not passed:
                // 1) Main dialogue must be NOT running
                if (_mainDialogue != null && _mainDialogue.IsDialogueRunning) continue;
                // 2) Bark must not be already playing
                if (bark.IsRunning) continue;
                // 3), check for stop radius if player is not null
                if (_player != null && bark.IsInRange(_player.position) == false) continue;
                
                // 4) if bark has no valid condition, skip bark execution
                VariableStorageBehaviour storage = _mainDialogue != null ? _mainDialogue.VariableStorage : null;
                // A null storage is passed through when there is no main dialogue.
                if (bark.CanBark(storage) == false) continue;
                
                // 5) now, start the bark run itself:
                var runTask = bark.RunBark(storage);

                // Ensures OnPlayerLeftStopRadius fires at most once per run.
                bool hasNotifiedPlayerLeftRadius = false;
                while (!runTask.IsCompleted())
                {
                    if (destroyedToken.IsCancellationRequested)
                    {
                        bark.Interrupt();
                        return;
                    }
                    
                    // Exit if player exited the stop radius:
                    if (_player != null && bark.IsOutOfRange(_player.position) && !hasNotifiedPlayerLeftRadius)
                    {
                        hasNotifiedPlayerLeftRadius = true;
                        bark.OnPlayerLeftStopRadius();
                    }
                    
                    // Checks again each frame until the run finishes.
                    await YarnTask.Yield();
                }

                // If player exists, wait for player to move beyond stop epsilon distance:
                if (_player != null)
                {
                    // Stops the same bark from replaying at once while the player stays in range.
                    // This wait takes no token, so the predicate itself checks for destruction.
                    await YarnTask.WaitUntil(() =>
                    {
                        return destroyedToken.IsCancellationRequested || bark.IsInRange(_player.position) == false;
                    });
                }
            }
        }
        catch (OperationCanceledException)
        {
            // If bark manager is being disabled/destroyed, then we need
            // to interrupt the bark if it's currently running to give it
            // a chance to do any cleanup it needs to do.
            // Source: https://docs.yarnspinner.dev/using-yarnspinner-with-unity/writing-your-own-dialogue-view/bark-views
            if (bark.IsRunning)
            {
                bark.Interrupt();
            }
        }
    }
}
