/*
 * Combines a dialogue on the same object with a UnityEvent. Interact runs the dialogue when
 * actionWatched is set and either watching is not required or the character is watched and off
 * cooldown, and awaits it from start to finish. It then always invokes the action and ends the
 * parent Interactable's interaction.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;

[RequireComponent(typeof(DialogueInteraction))]
public class DialogueAndAction : Interaction
{
    private DialogueInteraction _dialogueInteraction;

    [SerializeField] private UnityEvent _interaction;

    [SerializeField]
    [Tooltip("If this is true, the dialogue only starts when the character is watched")]
    private bool _watched;

    [SerializeField] private float _watchedCooldownInSeconds = 30f;

    public bool actionWatched = true;
    
    [SerializeField] private Character _character;
    
    private bool _onCooldown;
    
    public override async void Interact()
    {
        if (actionWatched == true)
        {
            // Example with _watched on: a second interaction within _watchedCooldownInSeconds (30
            // by default) skips the dialogue but still invokes the action.
            if (!_watched || (!_onCooldown && _character.IsWatched()))
            {
                _dialogueInteraction.Interact();
                await _dialogueInteraction.WaitForDialogueToStart();
                await _dialogueInteraction.WaitForDialogueToFinish();
                if (_watched)
                {
                    // The cooldown starts only after the dialogue has finished.
                    StartCooldown().Forget();
                }
            }
        }
        _interaction.Invoke();
        
        // Ending interaction.
        var interactable = GetComponentInParent<Interactable>();
        if (interactable != null)
        {
            interactable.EndInteraction();
        }
        else
        {
            ConDebug.LogWarning(name + ": DialogueAndAction couldn't find an Interactable to end the interaction on.");
        }
    }

    private void Awake()
    {
        // Without an assigned character, the one on this object is used; if watching is required
        // and none is found, the component is disabled.
        if (_character == null)
            _character = GetComponent<Character>();
        
        if (_character == null && _watched)
        {
            ConDebug.LogError("Dialogue and action is missing watched character!!");
            enabled = false;
        }

        _dialogueInteraction = GetComponent<DialogueInteraction>();
    }

    private async YarnTask StartCooldown()
    {
        _onCooldown = true;
        await YarnTask.Delay(System.TimeSpan.FromSeconds(_watchedCooldownInSeconds));
        _onCooldown = false;
    }
}
