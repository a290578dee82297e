using System;
using UnityEngine;
using UnityEngine.Serialization;
using Yarn.Unity;

public class Bark : MonoBehaviour
{
    [Header("Interaction radius")]
    [SerializeField,
     Tooltip("Center of interaction radius")]
    private Transform _center;
    [SerializeField]
    private float _startRadius;
    [SerializeField]
    private float _stopRadius;

    public bool drawGizmos;

    [Header("Dialogue")]
    [SerializeField]
    private DialogueRunner _dialogueRunner;
    [SerializeField]
    private DialogueReference _dialogue;

    [Header("Unlock")]
    [SerializeField,
     Tooltip("Optional. Yarn variable in the main dialogue's storage (eg. $ch2_oldman_bark) that has to be true for this bark to start. Set it from the main dialogue with <<set $ch2_oldman_bark to true>>. Leave empty to bark always.")]
    private string _unlockVariable;
    [SerializeField,
     Tooltip("If true, the bark plays only once: it's locked again as soon as it starts (the unlock variable is set back to false).")]
    private bool _playOnce;

    private bool _hasPlayed;

    void Awake()
    {
        if (_center == null)
        {
            ConDebug.LogError("Bark dialogue is missing center of interaction radius!");
            enabled = false;
            return;
        }
    }
    
    void OnDrawGizmos()
    {
#if UNITY_EDITOR
        if (!drawGizmos || _center == null)
            return;
            
        Gizmos.color = new Color (0.75f, 0.75f, 0.75f, 0.5f);
        Gizmos.DrawSphere(_center.position, _startRadius);
        Gizmos.DrawSphere(_center.position, _stopRadius);
#endif
    }
    
    public bool IsInRange(Vector3 position)
    {
        return (position - _center.position).sqrMagnitude < _startRadius * _startRadius;
    }

    public bool IsOutOfRange(Vector3 position)
    {
        return (position - _center.position).sqrMagnitude > _stopRadius * _stopRadius;
    }

    // Normalized unlock variable name with the leading "$" Yarn sigil, or null when the bark
    // isn't gated by a variable.
    private string UnlockVariable
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_unlockVariable))
                return null;
            return _unlockVariable.Trim().StartsWith("$") ? _unlockVariable.Trim() : "$" + _unlockVariable.Trim();
        }
    }

    // Whether this bark may play right now. Without an unlock variable it's always ready
    // (subject to play-once); with one it checks the main dialogue's storage, so the scene can
    // decide in dialogue (<<set $...>>) when the bark goes off.
    public bool CanBark(VariableStorageBehaviour mainVariables)
    {
        var variable = UnlockVariable;
        if (variable == null)
            return !_playOnce || !_hasPlayed;
        if (mainVariables == null)
            return false;
        return mainVariables.TryGetValue(variable, out bool unlocked) && unlocked;
    }

    // Bookkeeping at the start of play. For a play-once bark, the unlock variable is set back to
    // false so the bark is locked again.
    private void MarkStarted(VariableStorageBehaviour mainVariables)
    {
        _hasPlayed = true;
        var variable = UnlockVariable;
        if (_playOnce && variable != null && mainVariables != null)
            mainVariables.SetValue(variable, false);
    }

    public YarnTask RunBark(VariableStorageBehaviour mainVariables = null)
    {
        if (_dialogueRunner == null || _dialogue == null || !_dialogue.IsValid)
        {
            ConDebug.LogWarning(("Couldn't start bark, there was a problem with the setup", this));
            return YarnTask.CompletedTask;
        }
        
        if (_dialogueRunner.IsDialogueRunning)
        {
            ConDebug.LogWarning(("Couldn't start bark, dialogue runner is already running a bark line", this));
            return YarnTask.CompletedTask;
        }

        _dialogueRunner.SetProject(_dialogue.project);
        _dialogueRunner.StartDialogue(_dialogue.nodeName);
        MarkStarted(mainVariables);

        return _dialogueRunner.DialogueTask;
    }

    public void Interrupt()
    {
        if (IsRunning)
            _dialogueRunner.Stop();
    }

    public void OnPlayerLeftStopRadius()
    {
        Interrupt();
    }

    // Scene hook: wire the main dialogue's OnDialogueStarted to this so the bark yields as soon
    // as the main dialogue preempts it.
    public void OnInterruptedByMainDialogue()
    {
        Interrupt();
    }
    
    public bool IsRunning => _dialogueRunner != null && _dialogueRunner.IsDialogueRunning;
}
