using System;
using System.Collections.Generic;
using DG.Tweening;
using Unity.AI.Navigation;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Interactions;
using UnityEngine.Serialization;
using Yarn.Unity;

/// <summary>
/// Routes pointer clicks to the agent the player controls: walking on "Walkable" colliders,
/// starting interactions, showing hold and indicator feedback, and handing control between agents.
/// </summary>
public class InputHandler : MonoBehaviour
{
    private PlayerControls _playerControls;

    [Header("Camera")]
    [SerializeField] private string _mainCinCameraTag = "MainCamera";
    [SerializeField] private Camera _camera;
    [SerializeField] private CinemachineCamera _mainCinCamera;

    [Header("Agent")]
    [SerializeField, Tooltip("Starter agent controlled by player input")] private AgentController _startAgent;
    [SerializeField, Tooltip("Current agent controlled by player input")] private AgentController _controlledAgent;
    [SerializeField, Tooltip("The stopping distance for the navmesh agent of a player controlled character.")] private float _playerStoppingDistance;
    [SerializeField, Tooltip("Mask used to determine where the player can walk.")] private LayerMask _navMask;

    /// <summary>
    /// Used as the approach distance for interactables and as the lower bound for the body-based
    /// distance computed for agents.
    /// </summary>
    [SerializeField] private float _interactionStopppingDistance = 1f;
    [SerializeField, Tooltip("Free space (m) kept between the player's and an NPC's bodies when walking up to talk to them (interactables with the interactor spot at zero). The stopping distance above is never allowed below both radii plus this gap.")]
    private float _minInteractionGap = 1.1f;

    [Header("Interaction UI")]
    [Header("Indicators")]
    [SerializeField, Tooltip("Prefab for the visual indicator of where the player clicked")] private GoalIndicator _goalIndicatorPrefab;
    [SerializeField] private Vector3 _indicatorOffset = new Vector3(0f, 0.05f, 0f);
    [SerializeField, Tooltip("Visual indicator of interaction.")] private InteractionIndicator _interactionIndicator;

    private GoalIndicator _goalIndicator;

    [Header("Other UI")]
    [SerializeField, Tooltip("UI for hold interaction")] private HoldInteractionUI _holdInteractionUI;
    /// <summary>
    /// This value only drives the hold UI's fill timing. The Hold interaction's own timing comes
    /// from PlayerControls, so the two have to be kept equal by hand.
    /// </summary>
    [SerializeField, Tooltip("Hold time, must be the same as in PlayerControls")] private float _holdDuration = 0.8f;
    [SerializeField, Tooltip("Delay before we show the UI")] private float _holdUIDelay = 0.1f;
    [SerializeField] private float _interactionDstError = 0.1f;
    
    private GameStateMachine _gsm;

    [Header("Sounds")]
    [SerializeField] private SoundSource _clickSource;
    [SerializeField] private SoundSource _grabSource;

    private Interactable _lastInteractable;

    public delegate void OnAgentChanged(AgentController agent);

    public OnAgentChanged onAgentChanged;
    
    private void Awake()
    {
        _playerControls = new PlayerControls();

        // assign main camera if it isnt set
        if (_camera == null)
        {
            _camera = Camera.main;
        }

        if (_mainCinCamera == null)
        {
            var camera = GameObject.FindWithTag(_mainCinCameraTag);
            _mainCinCamera = camera != null ? camera.GetComponent<CinemachineCamera>() : null;

            if (_mainCinCamera == null)
            {
                ConDebug.LogError($"{name}: Couldnt find cinemachine camera with tag {_mainCinCameraTag}");
            }
        }
        
        // assign interaction indicator if not set
        if (_interactionIndicator == null)
        {
            _interactionIndicator = FindAnyObjectByType<InteractionIndicator>();
        }
    }

    private async void Start()
    {
        if (_startAgent != null)
        {
            AssignAgent(_startAgent);
        }

        _gsm = FindFirstObjectByType<GameStateMachine>();

        // Disabling runs OnDisable, which unsubscribes the click handlers. Clicks in the first 0.1
        // s after Start are therefore dropped, and OnEnable subscribes them again afterwards.
        enabled = false;
        await YarnTask.Delay(TimeSpan.FromSeconds(0.1));
        enabled = true;
    }

    private void OnEnable()
    {
        _playerControls.Player.Enable();
        // Every += here is paired with a -= in OnDisable, so repeated enable/disable cycles never
        // stack handlers.
        _playerControls.Player.Click.performed += OnClickPerformed;
        _playerControls.Player.Click.started += OnClickStarted;
        _playerControls.Player.Click.canceled += OnClickCancelled;
    }

    private void OnDisable()
    {
        _playerControls.Player.Disable();
        _playerControls.Player.Click.performed -= OnClickPerformed;
        _playerControls.Player.Click.started -= OnClickStarted;
        _playerControls.Player.Click.canceled -= OnClickCancelled;
    }

    private void OnDestroy()
    {
        _playerControls?.Dispose();
    }

    /// <summary>
    /// Gets the agent that is currently controlled by this script.
    /// </summary>
    /// <returns>The agent.</returns>
    public AgentController GetActiveAgent()
    {
        return _controlledAgent;
    }

    /// <summary>
    /// Called for input system when default click action is canceled.
    /// </summary>
    private void OnClickCancelled(InputAction.CallbackContext context)
    {
        // Only a cancelled hold has UI to close. A plain click that is cancelled leaves the hold
        // UI alone.
        if(!(context.interaction is HoldInteraction)) return;
        if (_holdInteractionUI == null) return;

        _holdInteractionUI.EndInteraction();
    }

    /// <summary>
    /// Called for input system when default click action is started.
    /// </summary>
    private void OnClickStarted(InputAction.CallbackContext context)
    {
        // Started fires on press, before the hold is known to succeed. The UI is shown only when
        // an enabled world interactable under the pointer offers a hold interaction.
        if (_gsm != null && !_gsm.CanInteract()) return;
        
        if(!(context.interaction is HoldInteraction)) return;
        if (_holdInteractionUI == null) return;
        
        if (IsPointerBlockedByUI()) return;

        var mousePos = Pointer.current.position.ReadValue();
        Ray ray = _camera.ScreenPointToRay(mousePos);
        if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, _navMask))
        {
            var interactable = hit.collider.GetComponent<Interactable>();
            // The implicit bool also rejects a component whose object has already been destroyed.
            if (interactable != null && interactable.enabled && interactable && interactable.HasHoldInteraction())
            {
                _holdInteractionUI.StartInteraction(mousePos, _holdDuration, _holdUIDelay);
            }
        }
    }

    /// <summary>
    /// Called for input system when default click action is performed.
    /// </summary>
    private void OnClickPerformed(InputAction.CallbackContext context)
    {
        Interactable interactable = null;
        
        // Any UI under the pointer swallows the click unless the front-most InteractableUI yields
        // an Interactable. In that case the world raycast is skipped and that interactable is
        // used.
        if (IsPointerBlockedByInteractableUI(out interactable) && interactable == null)
        {
            ConDebug.Log("Clicked on UI object that is not interactable.");
            return;
        }

        if (_gsm != null)
        {
            if (!_gsm.CanInteract())
            {
                ConDebug.Log("Cant interact because of gsm.");
                return;
            }
        }

        var interType = context.interaction is HoldInteraction ? Enums.ClickType.Hold : Enums.ClickType.SingleClick;

        // The hold UI is closed on every performed click, whether single or hold.
        if (_holdInteractionUI != null)
        {
            _holdInteractionUI.EndInteraction();
        }

        var mousePos = Pointer.current.position.ReadValue();
        
        // check if we can control an agent
        if (_controlledAgent == null)
        {
            if (_interactionIndicator != null)
            {
                _interactionIndicator.ShowIllegalMoveIndicator(mousePos);
            }
            ConDebug.LogWarning("No agent to control.");
            return;
        }
        
        // check if we already hit an interactable
        if (interactable != null)
        {
            HitInteractable(interactable, mousePos, interType);
            return;
        }

        Ray ray = _camera.ScreenPointToRay(mousePos);
        // A miss against _navMask does nothing at all, not even the illegal-move indicator.
        if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, _navMask))
        {
            interactable = hit.collider.GetComponent<Interactable>();

            ConDebug.Log($"Hit object {hit.collider.name} with tag {hit.collider.tag}");

            // The "Walkable" tag wins over any Interactable on the same collider.
            if (hit.collider.tag == "Walkable")
            {
                PlayClickSound();

                ConDebug.Log("Clicked on walkable terrain.");
                
                // check if we can control something currently
                if (_controlledAgent == null)
                {
                    ConDebug.LogWarning("No controlled agent.");
                    if (_interactionIndicator != null)
                    {
                        _interactionIndicator.ShowIllegalMoveIndicator(Pointer.current.position.ReadValue());
                    }

                    return;
                }

                // Walking away cancels the interaction that was still pending.
                if (_lastInteractable != null)
                {
                    _lastInteractable.CancelInteraction();
                    _lastInteractable = null;
                }

                MoveAgent(hit.point);
                // after MoveAgent, which puts back the distance an unfinished NPC approach kept for arrival
                _controlledAgent.SetStoppingDistance(_playerStoppingDistance);
                return;
            }
            
            // perform interaction
            if (interactable != null && interactable.enabled)
            {
                HitInteractable(interactable, mousePos, interType);
                return;
            }

            // Reached for non-walkable colliders without an Interactable, and for disabled
            // interactables.
            if (_interactionIndicator != null)
            {
                _interactionIndicator.ShowIllegalMoveIndicator(mousePos);
            }

            if (hit.collider != null)
            {
                ConDebug.Log($"Raycast hit an object {hit.collider.name} with tag {hit.collider.tag}.");
            }
        }
    }

    /// <summary>
    /// Called when we hit an interactable object. Performs the interaction with said interactable if possible.
    /// </summary>
    private void HitInteractable(Interactable interactable, Vector2 mousePos, Enums.ClickType interType)
    {
        // give some visual feedback
        _lastInteractable = interactable;
        // _lastInteractable is set before StartInteraction, so a later walk click cancels it even
        // when no position came back.
        if (_interactionIndicator != null) _interactionIndicator.ShowSelectionIndicator(mousePos);
        if (interactable.GetInteractionType() == Enums.InteractionType.Item) PlayGrabSound();
        else PlayClickSound();

        // trigger the start interaction event, where the interactable tells us where to go
        var pos = interactable.StartInteraction(_controlledAgent.gameObject, interType);

        // A null position means the interactable gives no spot: feedback plays, but the agent
        // neither moves nor interacts.
        if (pos != null)
        {
            // interactables with their interactor spot at zero (e.g. NPCs) get a stopping distance that leaves
            // room for both bodies. Plain spots keep the small default distance.
            var useLargeDistance = interactable.InteractorSpotAtZero;
            // For plain spots this value is never applied to the agent. Only the zero-spot path
            // below changes the agent's stopping distance.
            var stoppingDistance = _interactionStopppingDistance;
            if (useLargeDistance)
            {
                stoppingDistance = GetInteractionStoppingDistance(interactable);
                _controlledAgent.SetStoppingDistance(stoppingDistance);
            }

            // Within _interactionDstError of the spot, the walk is skipped and Interact runs right
            // away.
            if (!_controlledAgent.AgentCloseToTarget(pos.position, _interactionDstError))
            {
                // move the agent to the location desired by the interactable
                if (useLargeDistance)
                {
                    MoveAgent(pos.position, () =>
                    {
                        // The normal distance is restored before Interact, so any move the
                        // interaction starts uses the player's usual stopping distance.
                        _controlledAgent.StopAgent();
                        _controlledAgent.SetStoppingDistance(_playerStoppingDistance); // reset stopping distance
                        interactable.Interact();
                    });
                    
                    // This must come after MoveAgent, which restores the distance a previous
                    // unfinished approach kept. Calling it first would be undone.
                    _controlledAgent.KeepDistanceOnArrival(stoppingDistance);
                }
                else
                {
                    MoveAgent(pos.position, interactable.Interact);
                }
            }
            else
            {
                // Undoes the larger distance that may have been set above, because no arrival
                // callback will run to reset it.
                _controlledAgent.SetStoppingDistance(_playerStoppingDistance);
                
                // If agent is already close to target, trigger the interaction immediately.
                interactable.Interact();
            }
        }
    }
    
    /// <summary>
    /// Returns the stopping distance to use when the player walks up to the specified interactable.
    /// The default distance above is never shrunk. For agents the distance also grows just enough so
    /// that the player's agent radius plus the target's agent radius plus <see cref="_minInteractionGap"/>
    /// fits; for plain interactables the default stays untouched.
    /// </summary>
    private float GetInteractionStoppingDistance(Interactable interactable)
    {
        // Searched in parents because the Interactable may sit on a child of the NPC. The player's
        // own agent is never treated as a target.
        var targetAgent = interactable.GetComponentInParent<AgentController>();
        
        if (targetAgent == null || targetAgent == _controlledAgent)
        {
            return _interactionStopppingDistance;
        }

        // Example: radii 0.5 and 0.4 with a gap of 1.1 give 2.0, which beats a default of 1. Radii
        // 0.1 and 0.1 give 1.3, still above 1.
        var bodyStandoff =
            _controlledAgent.GetRadius() + targetAgent.GetRadius() + _minInteractionGap;

        return Mathf.Max(_interactionStopppingDistance, bodyStandoff);
    }

    /// <summary>
    /// Plays the click sound.
    /// </summary>
    private void PlayClickSound()
    {
        if (_clickSource != null)
        {
            _clickSource.PlaySound();
        }
    }
    
    /// <summary>
    /// Plays the grab sound.
    /// </summary>
    private void PlayGrabSound()
    {
        if (_grabSource != null)
        {
            _grabSource.PlaySound();
        }
    }
    
    /// <summary>
    /// Checks if we are hovering over or clicking on a UI element.
    /// </summary>
    private bool IsPointerBlockedByUI()
    {
        PointerEventData eventData = new PointerEventData(EventSystem.current);
        eventData.position = Pointer.current.position.ReadValue();

        List<RaycastResult> results = new List<RaycastResult>();
        // Any UI graphic the EventSystem raycasts against counts as blocking, interactive or not.
        EventSystem.current.RaycastAll(eventData, results);

        return results.Count > 0; // If raycast hits UI, it's blocked
    }
    
    /// <summary>
    /// Checks if we are hovering over or clicking on an interactable UI element.
    /// </summary>
    private bool IsPointerBlockedByInteractableUI(out Interactable interactable)
    {
        PointerEventData eventData = new PointerEventData(EventSystem.current);
        eventData.position = Pointer.current.position.ReadValue();

        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);

        interactable = null;
        
        // The first InteractableUI in the result order wins. A hit whose Interactable() returns
        // null still leaves interactable null.
        foreach (var res in results)
        {
            var ui = res.gameObject.GetComponent<InteractableUI>();
            if (ui != null)
            {
                interactable = ui.Interactable();
                break;
            }
        }

        return results.Count > 0; // If raycast hits UI, it's blocked
    }

    /// <summary>
    /// Tell controlled agent to move in a certain direction.
    /// </summary>
    /// <param name="position">Position to set as destination.</param>
    /// <param name="funcs">Functions to call when agent has arrived.</param>
    private void MoveAgent(Vector3 position, AgentController.OnFinishedMoving funcs = null)
    {
        // TurnOffIndicator is handed to the agent together with funcs, so the goal marker is
        // hidden through the agent's callbacks rather than here.
        _controlledAgent.MoveAgent(position, TurnOffIndicator, funcs);
        
        // display visual indicator where to
        if (_goalIndicator == null)
        {
            // Created once on the first move and reused afterwards.
            _goalIndicator = Instantiate(_goalIndicatorPrefab);
        }
        _goalIndicator.ShowIndicator(position + _indicatorOffset);
    }

    /// <summary>
    /// Hides the visual goal indicator.
    /// </summary>
    private void TurnOffIndicator()
    {
        if (_goalIndicator != null)
        {
            _goalIndicator.HideIndicator();
        }
    }

    /// <summary>
    /// Changes the agent controlled by the player.
    /// </summary>
    public void AssignAgent(AgentController agent)
    {
        // The previous agent's Behaviour is switched back on by default.
        AssignAgent(agent, true);
    }

    /// <summary>
    /// Changes the agent controlled by the player.
    /// </summary>
    public void AssignAgent(AgentController agent, bool retainPrevAgentBehaviour)
    {
        // The old agent is released before the new one is set. Reassigning the same agent toggles
        // its Behaviour on and then off again, and ends with it controlled.
        DismissCurrentAgent(retainPrevAgentBehaviour);

        // The agent must not be null. Its autonomous Behaviour is switched off while the player
        // drives it.
        Behaviour agBehav = agent.GetComponent<Behaviour>();
        if (agBehav != null)
        {
            agBehav.ToggleBehaviour(false);
        }
        
        _controlledAgent = agent;
        // set this agent's tracking target to the main camera
        if (_mainCinCamera != null)
        {
            _mainCinCamera.Target.TrackingTarget = agent.GetTrackingTarget();
        }
        else
        {
            ConDebug.LogError($"{name}: No main Cinemachine camera assigned - can't set tracking target for {agent.name}, but control assignment will continue.");
        }

        // Each assignment resets the stopping distance to the player default, dropping any
        // leftover interaction distance.
        _controlledAgent.SetStoppingDistance(_playerStoppingDistance);
        var chara = _controlledAgent.GetComponent<Character>();
        if (chara != null) chara.ToggleControl(true);
        
        // clear old tasks
        _controlledAgent.ClearPath();

        // Listeners run last, after the camera target, the control flag and the path are all
        // updated.
        if (onAgentChanged != null)
        {
            onAgentChanged(agent);
        }
    }

    private void DismissCurrentAgent(bool toggleOriginalBehaviour)
    {
        // On the first assignment there is nothing to release.
        if(_controlledAgent == null) return;

        Behaviour agBehav = _controlledAgent.GetComponent<Behaviour>();
        if (agBehav != null)
        {
            agBehav.ToggleBehaviour(toggleOriginalBehaviour);
        }
        
        var chara = _controlledAgent.GetComponent<Character>();
        if (chara != null) chara.ToggleControl(false);
        
        _controlledAgent.ClearPath();
    }
}
