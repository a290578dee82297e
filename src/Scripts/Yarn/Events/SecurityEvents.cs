/*
 * Connects the Yarn commands "activateSecurity" and "walkToPlayer" to a SecurityGuard, awaiting
 * its actions so the dialogue waits until each one finishes. OnStart resolves the guard before
 * calling the base, which then registers the commands.
 */
using System;
using UnityEngine;
using Yarn.Unity;

public class SecurityEvents : YarnEvents
{
    [SerializeField] private SecurityGuard _securityGuard;

    protected override void RegisterEvents()
    {
        // Without a guard nothing is registered, so the runners do not know either command.
        if (_securityGuard == null || _dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dialogueRunner in _dialogueRunners)
        {
            dialogueRunner.AddCommandHandler("activateSecurity", ActivateSecurityGuard);
            dialogueRunner.AddCommandHandler("walkToPlayer", WalkUpToPlayer);
        }
    }

    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dialogueRunner in _dialogueRunners)
        {
            dialogueRunner.RemoveCommandHandler("activateSecurity");
            dialogueRunner.RemoveCommandHandler("walkToPlayer");
        }
    }

    //Called in the base class

    protected override void OnStart()
    {
        // A guard set in the Inspector wins; otherwise the first one found in the scene is used.
        if (_securityGuard == null)
        {
            _securityGuard = FindFirstObjectByType<SecurityGuard>();
        }

        if (_securityGuard == null)
        {
            ConDebug.LogError(name + " could not find any security guard!");
        }

        // Runs last so the guard is known before RegisterEvents checks it.
        base.OnStart();
    }

    #region Respond To Dialogue Commands

    public async YarnTask ActivateSecurityGuard()
    {
        await _securityGuard.Activate();
    }

    public async YarnTask WalkUpToPlayer()
    {
        await _securityGuard.WalkUpToPlayer();
    }

    #endregion
}
