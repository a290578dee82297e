/*
 * Lets an object in the world be clicked or held to fire configurable Unity events, and drives its
 * on-screen highlight. Start attaches child Interaction components to the single-click or hold
 * event, disables the component if neither event has listeners, and spawns a highlight; Update
 * then fades that highlight by how far the object sits from the active agent, measured toward the
 * screen edge. StartInteraction creates a cancellation token and either runs HandleInteraction at
 * once or returns an interact spot, so the caller can move there and later call Interact.
 * HandleInteraction can turn both parties and wait for the turns, then plays the event chosen by
 * click type and control state and clears the token; CancelInteraction and ResetObject cancel that
 * token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Yarn.Unity;

public class Interactable : MonoBehaviour, IResettable
{
    [Header("Normal interaction")]
    [SerializeField] private ExtendedUnityEvent _onSingleClick, _onHold;
    [Header("Controlled character interaction")]
    [SerializeField] private ExtendedUnityEvent _onSingleClickControlled, _onHoldControlled;
    [SerializeField] private bool _useDifferentEventsWhenControlled;
    /// <summary>
    /// Selects which event HandleInteraction tests or plays; Start sets it while checking, and each
    /// StartInteraction sets it again.
    /// </summary>
    private Enums.ClickType _clickType;
    [SerializeField] private HighlightSpawner _highlightSpawner;
    [SerializeField] private Enums.InteractionType _interactionType;
    [SerializeField] private InteractableUI _highlight;
    private GameStateMachine _gsm;
    private Collider _collider;
    /// <summary>
    /// _objects gives the screen position compared with the agent in Update and defaults to the
    /// last child. _interactSpot is returned to the caller and is the target of the interactor's
    /// turn. _highlightSpot anchors the highlight, falling back to this transform.
    /// </summary>
    [SerializeField] private Transform _objects, _interactSpot, _highlightSpot;
    [SerializeField] private bool _turnToInteractor;
    /// <summary>
    /// _turnInteractor turns the interacting agent toward the interact spot; _interactorSpotAtZero
    /// makes it face the spot's position instead of copying the spot's rotation.
    /// </summary>
    [SerializeField] private bool _turnInteractor, _interactorSpotAtZero;

    [SerializeField] private bool _autoAppointInteractions = true;
    [SerializeField] private bool _turnOffColliderWhenDisabled = true;

    /// <summary>
    /// If the player is already facing the interactable, should the interaction be playing at all, for example in double
    /// sync. interactions, when both characters are interacting.
    /// </summary>
    public bool InteractorSpotAtZero => _interactorSpotAtZero;
    
    /// <summary>
    /// Should the interactor turn to face when interacted?
    /// </summary>
    public bool InteractorShouldTurnToFaceWhenInteracted => _turnToInteractor;
    
    private InputHandler _inputHandler;
    private GameObject _interactor;
    private Vector2 _screenCenter;

    private Camera _camera;

    /// <summary>
    /// Exists only from StartInteraction until an event plays. It is then set to null, so Interact
    /// does nothing until the next StartInteraction, and cancelling it aborts a pending turn or
    /// call.
    /// </summary>
    private CancellationTokenSource _interactionToken;
    
    /// <summary>
    /// A screen border as a line: a start point and a direction along the border.
    /// </summary>
    private struct Edge
    {
        public Vector2 start;
        public Vector2 dir;

        public Edge(Vector2 Start, Vector2 Dir)
        {
            start = Start;
            dir = Dir;
        }
    }

    /// <summary>
    /// Four borders indexed by the int values of Enums.ScreenNeighbourParts, so those values must
    /// match the order in which Start builds them.
    /// </summary>
    private Edge[] _edges;

    private void Start()
    {
        // automatically look for interactions and add them to specific events
        if (_autoAppointInteractions)
        {
            // Runs before the listener check below, so interactions found on children count toward
            // keeping this component enabled.
            foreach (Interaction i in GetComponentsInChildren<Interaction>())
            {
                switch (i.InteractionType)
                {
                    case Enums.ClickType.SingleClick:
                        _onSingleClick.AddListener(i.Interact);
                        break;
                    case Enums.ClickType.Hold:
                        _onHold.AddListener(i.Interact);
                        break;
                }
            }
        }

        
        // turn off if no interactions registered
        _clickType = Enums.ClickType.SingleClick;
        // With checking true, HandleInteraction reaches no await, so it completes synchronously
        // and blocking on its result returns at once. It only reports whether the selected event
        // has listeners, using the controlled events if that mode applies at this moment.
        bool sc = HandleInteraction(true).GetAwaiter().GetResult();

        _clickType = Enums.ClickType.Hold;
        // The hold check is skipped when single click already has listeners.
        bool h = sc || HandleInteraction(true).GetAwaiter().GetResult();

        if (!h)
        {
            ConDebug.LogWarning("Interactable " + gameObject.name + " has no interactions, disabling.");
            enabled = false;
            return;
        }

        if (_highlightSpawner == null)
        {
            _highlightSpawner = FindFirstObjectByType<HighlightSpawner>();
        }

        // null might not be an error if the highlights are controlled bi some other script (i.e. loot)
        if (_highlightSpawner == null)
        {
            ConDebug.LogWarning("No highlight spawnner in the scene.");
        }
        else
        {
            // One highlight per interactable, matching its interaction type and anchored to the
            // highlight spot or this transform; OnDestroy deletes it.
            _highlight = _highlightSpawner.SpawnHighlight(_interactionType);
            _highlight.SetUp(_highlightSpot == null ? transform : _highlightSpot,
                this);
        }
        
        _gsm = FindFirstObjectByType<GameStateMachine>();
        if (_gsm == null)
        {
            ConDebug.LogError("Interactable " + gameObject.name + " couldnt find game state machine.");
        }

        _collider = GetComponent<Collider>();
        _inputHandler = FindAnyObjectByType<InputHandler>();
        
        if (_inputHandler == null)
        {
            ConDebug.LogError("Interactable " + name + " couldnt find input handler.");
        }

        if (_objects == null)
        {
            // Without an assigned _objects, Update projects the last child's position to the
            // screen.
            _objects = transform.GetChild(transform.childCount - 1);
        }

        _screenCenter = new Vector2(Screen.width / 2, Screen.height / 2);
        _camera = Camera.main;
        // Built once from the screen size at Start. The left and bottom borders run from the
        // origin, and the right and top borders run from the top-right corner.
        _edges = new Edge[4];
        _edges[0] = new Edge(Vector2.zero, new Vector2(0, 1));
        _edges[1] = new Edge(Vector2.zero, new Vector2(1, 0));
        _edges[2] = new Edge(new Vector2(Screen.width, Screen.height), new Vector2(0, -1));
        _edges[3] = new Edge(new Vector2(Screen.width, Screen.height), new Vector2(-1, 0));
    }

    /// <summary>
    /// Sets the highlight's alpha from a ratio: the object's screen distance from the active agent,
    /// divided by the agent's distance to the screen border in that direction. The highlight
    /// therefore fades as the object lies further from the agent toward the edge.
    /// </summary>
    private void Update()
    {
        if (enabled && _highlight != null)
        {
            AgentController activeAgent = _inputHandler.GetActiveAgent();
            bool updated = false;

            if (_highlight != null)
            {
                // Visibility is recomputed only in frames where UpdatePosition returns true.
                updated = _highlight.UpdatePosition();
            }

            if (activeAgent != null && updated)
            {
                if (_inputHandler != null)
                {
                    //update if the player sees the interactable
                    Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, _objects.transform.position);
                    Vector2 characterScreenPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, activeAgent.transform.position);

                    // When object and agent share a screen point, the highlight gets full
                    // visibility, and the direction below is never normalized from a zero vector.
                    if (screenPoint == characterScreenPoint)
                    {
                        _highlight.UpdateVisibility(1);
                    }
                    else
                    {
                        Vector2 target = screenPoint - characterScreenPoint;
                        Vector2 targetDir = target.normalized;
                        float xLength = screenPoint.x - characterScreenPoint.x;
                        float yLength = screenPoint.y - characterScreenPoint.y;
                        // Only the signs of these two values are used below, to choose which
                        // borders the ray from the agent can reach.
                        xLength = (xLength > 0) ? xLength / (Screen.width - characterScreenPoint.x) : xLength / characterScreenPoint.x;
                        yLength = (yLength > 0) ? yLength / (Screen.height - characterScreenPoint.y) : yLength / characterScreenPoint.y;
                        Vector2 intersection = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                        float minMagnitude = float.PositiveInfinity;
                        List<int> neighbours = new List<int>();


                        if (xLength != 0 || yLength != 0)
                        {
                            // A positive x picks the right border, a negative x the left, and a
                            // zero x both. A y of exactly zero adds both top and bottom.
                            if (xLength > 0)
                            {
                                neighbours.Add((int)Enums.ScreenNeighbourParts.Right);
                                if (yLength >= 0) neighbours.Add((int)Enums.ScreenNeighbourParts.Up);
                                if (yLength <= 0) neighbours.Add((int)Enums.ScreenNeighbourParts.Down);
                            }
                            else if (xLength < 0)
                            {
                                neighbours.Add((int)Enums.ScreenNeighbourParts.Left);
                                if (yLength >= 0) neighbours.Add((int)Enums.ScreenNeighbourParts.Up);
                                if (yLength <= 0) neighbours.Add((int)Enums.ScreenNeighbourParts.Down);
                            }
                            else
                            {
                                neighbours.Add((int)Enums.ScreenNeighbourParts.Right);
                                neighbours.Add((int)Enums.ScreenNeighbourParts.Left);
                                neighbours.Add((yLength > 0) ? (int)Enums.ScreenNeighbourParts.Up : (int)Enums.ScreenNeighbourParts.Down);
                            }
                        }

                        foreach (int i in neighbours)
                        {
                            // Each candidate hit is where the ray from the agent along targetDir
                            // meets a chosen border. An x of positive infinity means no hit, and
                            // the closest hit is kept.
                            Vector2 temp = MathUtils.GetPointOnIntersection(characterScreenPoint, targetDir, _edges[i].start, _edges[i].dir);
                            if (temp.x != float.PositiveInfinity)
                            {
                                float magnitude = Vector2.Distance(characterScreenPoint, temp);
                                if (magnitude < minMagnitude)
                                {
                                    intersection = temp;
                                    minMagnitude = magnitude;
                                }
                            }
                        }

                        float alpha = 1;

                        if (neighbours.Count > 0)
                        {
                            // Example on a 1920 by 1080 screen: agent at (960, 540), object at
                            // (1440, 540). Taking the right-border hit at (1920, 540), 960 px
                            // away, as nearest gives alpha = 480 / 960 = 0.5. If no border was
                            // hit, minMagnitude stays infinite and alpha comes out 0.
                            alpha = Vector2.Distance(screenPoint, characterScreenPoint) / minMagnitude;
                        }
                        else
                        {
                            // With no candidate border, alpha 0 lands on the most visible end
                            // after the inversion below.
                            alpha = 0;
                        }

                        // An object more than 10% beyond the border distance drops straight to the
                        // highlight's lowest alpha.
                        if (alpha > 1.1)
                        {
                            _highlight.UpdateVisibility(_highlight.LowestAlpha());
                        }
                        else
                        {
                            // Inverts the ratio so nearer objects are more visible: 0.2 becomes
                            // 0.8, 0.5 stays 0.5, and anything from 1 to 1.1 becomes 0.
                            float interpAlpha = Mathf.Clamp01(alpha);
                            interpAlpha = 1 - interpAlpha;

                            // The ease curve is applied only when EasePow exceeds 1.
                            if (_highlight.EasePow() > 1)
                            {
                                interpAlpha = MathUtils.EaseInPow(interpAlpha, _highlight.EasePow());
                            }
                            
                            // Maps the 0..1 value onto the range from LowestAlpha to 1.
                            interpAlpha = MathUtils.Map(interpAlpha, 0, 1, _highlight.LowestAlpha(), 1);
                            
                            _highlight.UpdateVisibility(interpAlpha);
                        }
                    }
                }
            }
        }
    }

    private void OnMouseEnter()
    {
        // The highlight appears on hover only while the state machine allows interaction; leaving
        // the object hides it unconditionally.
        if (_highlight != null && _gsm != null && _gsm.CanInteract())
        {
            _highlight.ToggleHighlight(true);
        }
    }

    private void OnMouseExit()
    {
        if (_highlight != null)
        {
            _highlight.ToggleHighlight(false);
        }
    }

    public Enums.InteractionType GetInteractionType()
    {
        return _interactionType;
    }

    /// <summary>
    /// Returns null when disabled or when the event for clickType has no listeners. Otherwise it
    /// triggers the highlight click, stores the interactor and returns the interact spot. With no
    /// spot, the interaction runs right away without being awaited, so the caller also receives
    /// null in that case.
    /// </summary>
    public Transform StartInteraction(GameObject interactor, Enums.ClickType clickType = Enums.ClickType.SingleClick)
    {
        if (!enabled)
            return null;
        
        ConDebug.Log("Starting interaction " + name);

        // A fresh token for each start; Interact and the turn wait both read it.
        _interactionToken = new CancellationTokenSource();
        _clickType = clickType;
        
        if (!HandleInteraction(true).GetAwaiter().GetResult())
        {
            ConDebug.Log("No registered interaction for this clickType in current context!");
            return null;
        }

        if (_highlight != null)
        {
            _highlight.Click();
        }
        
        _interactor = interactor;

        //if null, run the interaction from here, if not, the interaction will call back the Interact method.
        if (_interactSpot == null)
        {
            HandleInteraction().Forget();
        }
        
        return _interactSpot;
    }

    /// <summary>
    /// Runs the interaction only if StartInteraction created a token that has not been cancelled or
    /// cleared by a played event.
    /// </summary>
    public async void Interact()
    {
        if (_interactionToken != null && !_interactionToken.IsCancellationRequested)
        {
            await HandleInteraction();
        }
    }

    /// <summary>
    /// Returns false when this object has no Character, so the controlled events then never apply.
    /// </summary>
    private bool Controlled() //poorly thought model, I know, but works for now
    {
        Character character = GetComponent<Character>();
        if (character == null)
        {
            return false;
        }
        
        return character.IsControlled();
    }

    /// <summary>
    /// Function to be called as last when ending the interaction, in order to avoid issues, for example, with multiple dialogues starting at once.
    /// That's why we don't want just invoke to be executed after action, but this one to be executed after all other actions of the interactable.
    /// </summary>
    public void EndInteraction()
    {
        // Only logs; it changes no state.
        ConDebug.LogWarning("Ended interaction on " + gameObject.name);
    }

    public void CancelInteraction()
    {
        // Ends a pending turn wait in HandleInteraction, which then returns false without playing,
        // and blocks later Interact calls for this start.
        if (_interactionToken != null)
            _interactionToken.Cancel();
    }

    public void OnDestroy()
    {
        if (_highlight != null)
        {
            _highlight.DeleteUI();
        }
    }

    /// <summary>
    /// With checking true, it only reports whether the event selected by _clickType and control
    /// state has listeners. Otherwise it triggers the highlight, optionally turns this agent toward
    /// the interactor and the interactor toward the spot, and waits for those turns. It then plays
    /// the event, clears the token and returns true. It returns false when cancelled during the
    /// turn, or for any other click type.
    /// </summary>
    private async YarnTask<bool> HandleInteraction(bool checking = false)
    {
        if (!checking && _highlight != null)
        {
            _highlight.Interact();
        }

        // The checking pass skips turning entirely, which is what lets Start and StartInteraction
        // block on it.
        if (!checking && ((_turnToInteractor && GetComponent<AgentController>() != null) || 
                          (_turnInteractor && _interactor.GetComponent<AgentController>())))
        {
            // Each source stands for one turn and is handed to the rotation call; the wait below
            // treats it as finished once it is cancelled. A turn that is not started is cancelled
            // at once, so it never holds the wait.
            CancellationTokenSource interacted = new CancellationTokenSource();
            CancellationTokenSource interactor = new CancellationTokenSource();
            
            if (_turnToInteractor && GetComponent<AgentController>() != null)
            {
                GetComponent<AgentController>().RotateAgentTowards(_interactor.transform.position, interacted).Forget();
            }
            else interacted.Cancel();

            // The interactor turns only when an interact spot exists. With _interactorSpotAtZero
            // it faces the spot's position; otherwise it copies the spot's rotation.
            if (_turnInteractor && _interactSpot != null && _interactor.GetComponent<AgentController>() != null)
            {
                if (_interactorSpotAtZero)
                    _interactor.GetComponent<AgentController>().RotateAgentTowards(_interactSpot.position, interactor).Forget();
                else
                    _interactor.GetComponent<AgentController>().RotateAgent(_interactSpot.transform.rotation, interactor).Forget();
            }
            else interactor.Cancel();

            // Keeps waiting while any enabled turn's source is uncancelled, unless the interaction
            // token is cancelled first. With a null interaction token it stops waiting
            // immediately.
            await YarnTask.WaitUntil(() =>
            {
                // if interactor turns and the token isnt cancelled or when interacted turns and the token isnt cancelled
                if ((_turnInteractor && !interactor.IsCancellationRequested)
                    || (_turnToInteractor && !interacted.IsCancellationRequested))
                {
                    // hold on, wait until this one is cancelled (no skip to wait for world interaction)
                    if (_interactionToken != null)
                        return _interactionToken.IsCancellationRequested;
                }

                // token cancelled, stop waiting
                return true;
            });

            // Cancelling during the turn, or a cleared token, aborts here, so no event plays.
            if (_interactionToken == null || _interactionToken.IsCancellationRequested )
            {
                return false;
            }

            _interactor = null;
        }
            

        switch (_clickType)
        {
           case Enums.ClickType.SingleClick:
               if (_useDifferentEventsWhenControlled && Controlled())
               {
                   // In checking mode each branch returns whether the chosen event has listeners.
                   // When running, it returns true after PlayEvent, even if PlayEvent refused
                   // because control is disabled.
                   if (checking)
                       return (_onSingleClickControlled.GetListenersCount() > 0);
                   
                   PlayEvent(_onSingleClickControlled);
                   // Clearing the token ends this start, so a repeated Interact cannot play the
                   // event twice.
                   _interactionToken = null;
                   return true;
               }

               if (checking)
                   return (_onSingleClick.GetListenersCount() > 0);
               PlayEvent(_onSingleClick);
               _interactionToken = null;
               return true;
           case Enums.ClickType.Hold:
               if (_useDifferentEventsWhenControlled && Controlled())
               {
                   if (checking)
                       return (_onHoldControlled.GetListenersCount() > 0);
                   
                   PlayEvent(_onHoldControlled);
                   _interactionToken = null;
                   return true;
               }
               
               if (checking)
                   return (_onHold.GetListenersCount() > 0);
               PlayEvent(_onHold);
               _interactionToken = null;
               return true;
        }

        // Any other click type neither plays nor passes the check.
        return false;
    }
    
    private void PlayEvent(ExtendedUnityEvent interaction)
    {
        // Events are dropped while the state machine is in DisabledControl; without a state
        // machine they always play.
        if (_gsm != null && _gsm.CheckGameState() == GameStateMachine.GameState.DisabledControl)
        {
           ConDebug.LogWarning("GSM is in DisabledControl, player can't interact!");
           return;
        }
        
        interaction?.Invoke();
    }

    /// <summary>
    /// Returns true if interaction current context has a registered hold type interaction.
    /// </summary>
    public bool HasHoldInteraction()
    {
        // Makes the same event choice HandleInteraction makes for Hold, without changing
        // _clickType.
        if (_useDifferentEventsWhenControlled && Controlled())
            return (_onHoldControlled.GetListenersCount() > 0);
           
        return (_onHold.GetListenersCount() > 0);
    }

    /// <summary>
    /// Disabling the component also makes StartInteraction return null and stops the highlight
    /// updates. The collider is switched only when _turnOffColliderWhenDisabled is set, and
    /// TurnOnInteractable reverses each step.
    /// </summary>
    public void TurnOffInteractable()
    {
        if (_highlight != null)
        {
            _highlight.gameObject.SetActive(false);
        }
        
        if (_collider != null && _turnOffColliderWhenDisabled)
        {
            _collider.enabled = false;
        }

        enabled = false;
    }
    
    public void TurnOnInteractable()
    {
        if (_highlight != null)
        {
            _highlight.gameObject.SetActive(true);
        }

        if (_collider != null && _turnOffColliderWhenDisabled)
        {
            _collider.enabled = true;
        }

        enabled = true;
    }

    public ResetPriority GetPriority()
    {
        return ResetPriority.Low;
    }

    public YarnTask ResetObject()
    {
        // The UI is reset only while the component is enabled, but any pending interaction token
        // is cancelled regardless, and the reset completes synchronously.
        if (enabled && _highlight != null)
        {
            _highlight.ResetUI();
        }

        if (_interactionToken != null)
        {
            ConDebug.Log("Cancelling interaction " + name);
            _interactionToken.Cancel();
        }

        return YarnTask.CompletedTask;
    }
}
