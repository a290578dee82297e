/*
 * Starts a Yarn dialogue node on a DialogueRunner found by a tag equal to the dialogue type's
 * name. Interact applies a short cooldown and validates the reference and runner. It then waits
 * for any running dialogue to end and for a Cinemachine blend to finish before starting the node.
 * Other code can retarget the node or the whole reference at runtime through the setters, and can
 * await WaitForDialogueToStart and WaitForDialogueToFinish to follow the dialogue.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;
using Yarn.Unity;

public class DialogueInteraction : Interaction
{
    [SerializeField]
    private DialogueReference _dialogue = new DialogueReference();

    [SerializeField] private Enums.DialogueType _dialogueType;

    [SerializeField] 
    private DialogueRunner _dialogueRunner;

    [SerializeField] 
    private bool runAfterRunningDialogue = true;

    [SerializeField] 
    private bool _waitForCamera = true;
    [SerializeField]
    private float _interactionCDInSeconds = 1f;
    
    private bool _onCD;
    private CinemachineBrain _cinBrain;
    
    private GameStateMachine _gsm;

    public Enums.DialogueType GetDialogueType => _dialogueType;
    
    private CinemachineCamera _cinCamera
    {
        // Null when there is no brain or the active virtual camera is not a CinemachineCamera,
        // which also skips the blend wait.
        get => (_cinBrain == null)?null  : _cinBrain.ActiveVirtualCamera as CinemachineCamera;
    }

    private void Start()
    {
        // can't find the thing
        if (_dialogueRunner == null || !_dialogueRunner.CompareTag(_dialogueType.ToString()))
        {
            _dialogueRunner = GameObject.FindWithTag(_dialogueType.ToString())?.GetComponent<DialogueRunner>();
        }
        
        if (_dialogueRunner == null)
        {
            ConDebug.LogError($"{name} couldn't find dialogue runner of type {_dialogueType.ToString()}. Turning off {name}");
            enabled = false;
            return;
        }

        // Without a CinemachineBrain, the camera wait is switched off for good rather than skipped
        // on each call.
        if (_waitForCamera)
        {
            _cinBrain = FindFirstObjectByType<CinemachineBrain>();
            if (_cinBrain == null)
            {
                ConDebug.LogError($"{transform.parent.name}, {name}: No cinemachine camera brain, turning off wait for camera on dialogue interaction.");
                _waitForCamera = false;
            }
        }
        

        _gsm = FindAnyObjectByType<GameStateMachine>();
    }

    public void SetNode(string node)
    {
        _dialogue.nodeName = node;
    }

    public bool SetNodeAndCheck(string node)
    {
        SetNode(node);
        return _dialogue.IsValid;
    }

    public bool SetProjectAndNodeAndCheck(YarnProject project, string node)
    {
        _dialogue.project = project;
        SetNode(node);
        return _dialogue.IsValid;
    }

    public bool SetDialogueReferenceAndCheck(DialogueReference dialogueRef)
    {
        // Stores a copy, so later edits to the passed reference do not affect this interaction. A
        // null argument clears the reference, and Interact then warns and does nothing.
        _dialogue = (dialogueRef == null)?null:new DialogueReference(dialogueRef.project, dialogueRef.nodeName);
        return _dialogue != null && _dialogue.IsValid;
    }

    public override async void Interact()
    {
        if (_onCD)
            return;
        
        // The cooldown starts before any check, so even a call that fails validation blocks
        // further calls for _interactionCDInSeconds (1 second by default).
        StartCooldown();
        
        if (_dialogue == null)
        {
            ConDebug.LogWarning("No dialogue to run on " + name);
            return;
        }

        // if we still can't find the dialogue runner, just give up
        if (_dialogueRunner == null)
        {
            _dialogueRunner = GameObject.FindWithTag(_dialogueType.ToString())?.GetComponent<DialogueRunner>();
        }
        
        if (_dialogueRunner == null)
        {
            ConDebug.LogError($"Can't run dialogue {_dialogue}: Dialogue runner not set!");
            return;
        }
        
        if (_dialogue.IsValid == false || _dialogue.nodeName == null)
        {
            ConDebug.LogError($"Can't run dialogue {_dialogue.nodeName}, {_dialogue.project}: Not a valid dialogue reference!");
            return;
        }
        
        // With runAfterRunningDialogue off, a busy runner rejects the call; otherwise the call
        // waits behind the running dialogue.
        if (_dialogueRunner.IsDialogueRunning && !runAfterRunningDialogue)
        {
            ConDebug.LogWarning($"Can't run dialogue {_dialogue}: Dialogue runner is already running!");
            return;
        }
        
        // wait for all dialogue to finish
        while (_dialogueRunner.IsDialogueRunning)
        {
            await WaitForDialogueToFinish();
        }
        
        // wait until we are done blending between cameras
        if (_waitForCamera && _cinCamera != null)
        {
            await YarnTask.WaitUntil(() => 
                !_cinCamera.IsParticipatingInBlend());
        }
        
        ConDebug.Log($"Starting dialogue... {_dialogue.nodeName} in project {_dialogue.project}.");
        
        if (_dialogue == null)
            return;

        // Only the node name is passed, so the node runs in the project the runner is set up with;
        // _dialogue.project is used here only through IsValid and in the log.
        _dialogueRunner.StartDialogue(_dialogue.nodeName);
    }

    private async void StartCooldown()
    {
        _onCD = true;
        await YarnTask.Delay(System.TimeSpan.FromSeconds(_interactionCDInSeconds));
        _onCD = false;
    }

    /// <summary>
    /// Polls the runner until no dialogue is running, completing at once if none is.
    /// </summary>
    public async YarnTask WaitForDialogueToFinish()
    {
        await YarnTask.WaitUntil(() => !_dialogueRunner.IsDialogueRunning);
    }
    
    /// <summary>
    /// Completes once the runner is running and the state machine no longer allows interaction, or
    /// as soon as the runner is running if there is no state machine.
    /// </summary>
    public async YarnTask WaitForDialogueToStart()
    {
        await YarnTask.WaitUntil(() => 
            _dialogueRunner.IsDialogueRunning &&
            (_gsm == null || !_gsm.CanInteract()));
    }
}
