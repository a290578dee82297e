/*
 * Base for components that register Yarn commands: Start calls the overridable OnStart, whose base
 * version fills the runner list and calls RegisterEvents, and OnDestroy calls UnRegisterEvents.
 * Subclasses resolve their own references in OnStart before calling the base.
 */
using UnityEngine;
using Yarn.Unity;

public abstract class YarnEvents : MonoBehaviour
{
    [SerializeField] protected DialogueRunner[] _dialogueRunners;
    
    protected abstract void RegisterEvents();
    protected abstract void UnRegisterEvents();
    
    void Start()
    {
        OnStart();
    }

    protected virtual void OnStart()
    {
        if (_dialogueRunners.Length == 0)
        {
            // With an empty Inspector array, every DialogueRunner in the scene is used, ordered by
            // instance ID.
            _dialogueRunners = FindObjectsByType<DialogueRunner>(FindObjectsSortMode.InstanceID);
        }

        if (_dialogueRunners.Length == 0)
        {
            ConDebug.LogWarning(name + " couldn't find any Dialogue Runners to register to.");
        }

        // Called even when no runner was found; the subclasses return early on an empty array.
        RegisterEvents();
    }
    
    void OnDestroy()
    {
        UnRegisterEvents();
    }
}
