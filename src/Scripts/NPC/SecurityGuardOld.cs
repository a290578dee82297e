/*
 * A guard NPC that follows a NavMeshAgent target, checks line of sight with a linecast, and stops
 * and scolds the target when it is seen running. Start checks references and turns the behaviour
 * off if a required one is missing. Update handles moving and stopping each frame, and rebakes the
 * NavMesh whenever the guard stops. A coroutine runs UpdateGuardAI every _refreshRate seconds to
 * decide when to pursue. LateUpdate turns the head and body toward the target while idle. Activate
 * first walks the guard up to the target, then starts the coroutine.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AI;
using System.Collections;
using Yarn.Unity;
using Yarn.Unity.Attributes;
using System.Threading;

public class SecurityGuardOld : Behaviour
{
    /// <summary>
    /// The guard stops this far from the target; it is applied whenever the behaviour is switched
    /// on and after WalkUpToPlayer finishes.
    /// </summary>
    [SerializeField, Tooltip("The ideal distance from the target.")]
    private float _distance = 5f;
    /// <summary>
    /// A closer stopping distance, used while walking up to the target and when UpdateGuardAI
    /// chases a target it can't see.
    /// </summary>
    [SerializeField, Tooltip("The follow distance from the target.")]
    private float _followDst = 1f;
    [SerializeField, Tooltip("Refresh rate of guard AI.")]
    private float _refreshRate = 0.1f;
    /// <summary>
    /// When the guard can see the target, the target's Character is forced into walk mode; Start
    /// clears this flag if the target has no Character.
    /// </summary>
    [SerializeField, Tooltip("Slow the target if visible by guard")]
    private bool _slowingGaze = true;
    [SerializeField, ShowIf(nameof(_faceTarget))]
    private float _headTurnRate = 100f;
    [SerializeField]
    private float _bodyTurnRate = 100f;
    [SerializeField]
    private float _maxDegreesTurn = 45f;
    public bool _reprimandRunningTarget = true;

    [SerializeField, Tooltip("Target this AI will follow")]
    private NavMeshAgent _target;
    [SerializeField, Tooltip("Target head, for animation purposes, should auto assign")]
    private Transform _targetHead;
    [SerializeField]
    private UnityEvent _onFirstSpotted;
    [SerializeField, Tooltip("Navmesh baker for the followed target")]
    private NavMeshBaker _baker;
    [SerializeField, Tooltip("Should the follower face its target")]
    private bool _faceTarget;
    [SerializeField, Tooltip("Layer mask when checking if guard can see target.")]
    private LayerMask _layerMask;
    [Header("Transform references")]
    [SerializeField, Tooltip("For raycasting purposes")]
    private Transform _eyes;
    [SerializeField, Tooltip("Neck ik")]
    private Transform _neck;
    [SerializeField, Tooltip("Neck forward")]
    private Transform _neckForward;

    /// <summary>
    /// Keeps the neck rotation from frame to frame, so each Slerp starts from the last frame's
    /// result instead of the animated pose.
    /// </summary>
    private Quaternion _lastRot;
    private bool _turning, _moving;

    /// <summary>
    /// True after the last AI tick saw the target, which lets UpdateGuardAI skip the linecast while
    /// the guard and the target are both standing still.
    /// </summary>
    private bool _cachedCheck;
    private Character _targetCharacter;
    private AgentController _targetAgent;
    private Transform _spottingTarget;
    private ResourceTracker _tracker;

    [Header("Reprimanding settings")]
    [SerializeField]
    private DialogueInteraction _onTargetSpottedRunning;

    private void Start()
    {
        // Applies the current BehaviourOn so the stopping distance is set. Each failed check below
        // turns the behaviour off and returns, which skips the rest of the setup.
        UpdateBehaviour(BehaviourOn);
        if (_target == null)
        {
            ConDebug.LogWarning("Missing target from object " + name);
            UpdateBehaviour(false);
            return;
        }

        _targetAgent = _target.GetComponent<AgentController>();

        if (_targetAgent == null)
        {
            ConDebug.LogWarning("The target the security guard is watching is missing an Agent controller!");
            UpdateBehaviour(false);
            return;
        }

        if (_targetHead == null)
        {
            _targetHead = _targetAgent.GetHeadTransform();
        }

        _tracker = FindAnyObjectByType<ResourceTracker>();

        // A child named SecurityTarget is the preferred linecast end point; if there is none, the
        // target's root transform is used.
        _spottingTarget = _target.transform.Find("SecurityTarget");
        if (_spottingTarget == null)
        {
            ConDebug.Log("Tracking target is missing security target with name SecurityTarget, setting spotting target to target transform instead.");
            _spottingTarget = _target.transform;
        }

        if (_baker == null)
        {
            ConDebug.LogWarning("Missing NavMeshBaker from security guard.");
            UpdateBehaviour(false);
            return;
        }

        if (_slowingGaze)
        {
            _targetCharacter = _target.GetComponent<Character>();
            if (_targetCharacter == null)
            {
                _slowingGaze = false;
            }
        }

        // The pursuit coroutine runs only when the behaviour is on. Otherwise, if _onFirstSpotted
        // has inspector listeners, the guard polls for the target so it can fire that event.
        if (BehaviourOn)
        {
            StartCoroutine(UpdateGuardAICoroutine());
        }
        else if (!BehaviourOn && _onFirstSpotted.GetPersistentEventCount() > 0)
        {
            LookForPlayer(_onFirstSpotted, destroyCancellationToken);
        }

        // Without a neck, facing is switched off so LateUpdate never uses a missing neck.
        // _neckForward defaults to the neck's parent, which is the pose the head returns to.
        if (_neck == null)
        {
            _faceTarget = false;
        }
        else if (_neckForward == null)
        {
            _neckForward = _neck.transform.parent;
        }

        if (_neck != null)
        {
            _lastRot = _neck.rotation;
        }
    }

    /// <summary>
    /// Pushes an edited _distance to the controller as soon as it changes in the inspector.
    /// </summary>
    private void OnValidate()
    {
        if (Controller != null)
        {
            Controller.SetStoppingDistance(_distance);
        }
    }

    private void Update()
    {
        if (BehaviourOn && _target != null)
        {
            // While the guard is moving and can see the target, its destination is updated to the
            // target's current position each frame.
            if (Controller.GetAgentMagnitude() > 0 && LookForTarget(_spottingTarget))
            {
                Controller.SetStoppingDistance(_distance);
                Controller.MoveAgent(_target.transform.position).Forget();
            }
            // Moving and stopping are handled only at the moment they change: starting to move
            // tells the baker that movement has begun, and stopping clears the turn triggers,
            // halts the agent and rebakes.
            if (Controller.GetAgentMagnitude() > 0 && !_moving)
            {
                _moving = true;
                NotifyNavMeshAboutMovement();
            }
            if (Controller.GetAgentMagnitude() <= 0f && _moving)
            {
                _moving = false;
                Controller.ResetAnimationTrigger("turnRight");
                Controller.ResetAnimationTrigger("turnLeft");
                Controller.StopAgent();
                RebakeNavMesh();
            }
        }
    }

    private void LateUpdate()
    {
        if (!BehaviourOn)
        {
            return;
        }
        if (Controller.GetAgentMagnitude() <= 0f && _faceTarget)
        {
            Quaternion targetRotation = Quaternion.LookRotation(((_targetHead != null) ? _targetHead.position : _target.transform.position) - _neck.position);

            // The signed angle from the direction to the target to the guard's forward, measured
            // around up. A positive value means the target is to the left, so the guard turns
            // left.
            float signedAngle = Vector3.SignedAngle(_target.transform.position - transform.position, transform.forward, transform.up);

            // Inside ±_maxDegreesTurn only the head moves. For example, with 45, a target 30° to
            // the left gets only a neck turn.
            if (signedAngle <= _maxDegreesTurn && signedAngle >= -_maxDegreesTurn)
            {
                _neck.rotation = _lastRot = Quaternion.Slerp(_lastRot, targetRotation, Time.deltaTime * _headTurnRate);
            }
            else
            {
                // The turn trigger fires once. The body then rotates toward the target's yaw at
                // _bodyTurnRate degrees per second only while the animator's layer 0 is in a state
                // tagged Turning. When it leaves that state, _turning is cleared so a new trigger
                // can fire.
                if (!_turning)
                {
                    if (signedAngle > 0)
                    {
                        Controller.SetAnimationTrigger("turnLeft");
                        _turning = true;
                    }
                    else
                    {
                        Controller.SetAnimationTrigger("turnRight");
                        _turning = true;
                    }
                }
                if (_turning)
                {
                    if (Controller.CheckAnimatorStateTag("Turning", 0))
                    {
                        Controller.ResetAnimationTrigger("turnRight");
                        Controller.ResetAnimationTrigger("turnLeft");
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0, targetRotation.eulerAngles.y, 0), Time.deltaTime * _bodyTurnRate);
                    }
                    else
                    {
                        _turning = false;
                    }
                }
                _neck.rotation = _lastRot = Quaternion.Slerp(_lastRot, targetRotation, Time.deltaTime * _headTurnRate);
            }
        }
        else if (_faceTarget && _neck.rotation != _neckForward.rotation)
        {
            _neck.rotation = _lastRot = Quaternion.Slerp(_lastRot, _neckForward.rotation, Time.deltaTime * (_headTurnRate / 2));
        }
    }

    /// <summary>
    /// Loops for the life of the coroutine and calls the AI step every _refreshRate seconds.
    /// </summary>
    private IEnumerator UpdateGuardAICoroutine()
    {
        while (true)
        {
            UpdateGuardAI();

            yield return new WaitForSeconds(_refreshRate);
        }
    }

    /// <summary>
    /// Acts only while the guard is stopped. A visible running target is halted and the reprimand
    /// dialogue starts, while the guard stays where it is. A target it can't see is chased at
    /// _followDst.
    /// </summary>
    private void UpdateGuardAI()
    {
        if (!BehaviourOn)
        {
            return;
        }

        if (Controller.GetAgentMagnitude() <= 0f)
        {
            if (_target.velocity.magnitude <= 0f && _cachedCheck)
            {
                return;
            }

            if (LookForTarget(_spottingTarget))
            {
                if (_reprimandRunningTarget && _targetAgent.IsAgentRunning())
                {
                    _targetAgent.StopAgent();
                    if (_onTargetSpottedRunning != null)
                    {
                        _onTargetSpottedRunning.Interact();
                    }
                }
                _cachedCheck = true;
                return;
            }

            Controller.SetStoppingDistance(_followDst);


            _cachedCheck = false;
            Controller.MoveAgent(_target.transform.position).Forget();
        }
    }

    /// <summary>
    /// Can start a second coroutine if one is already running from Start.
    /// </summary>
    public async YarnTask Activate()
    {
        await WalkUpToPlayer();

        StartCoroutine(UpdateGuardAICoroutine());

        Debug.Log("Finished activating.");
    }

    /// <summary>
    /// Make this security guard walk to the target (player character) 
    /// </summary>
    public async YarnTask WalkUpToPlayer()
    {
        // The behaviour is switched off during the approach so Update and UpdateGuardAI don't
        // change the destination.
        BehaviourOn = false;

        Controller.SetStoppingDistance(_followDst);
        Controller.MoveAgent(_target.transform.position).Forget();

        // Waits only when the guard is farther than _followDst. It first waits for the agent to
        // start moving, so the wait for it to stop can't pass before the path begins.
        if (_followDst < Vector3.Distance(transform.position, _target.transform.position))
        {
            await YarnTask.WaitUntil(() => Controller.GetAgentMagnitude() > 0f);
            await YarnTask.WaitUntil(() => Controller.GetAgentMagnitude() <= 0f);
        }

        Controller.SetStoppingDistance(_distance);
        RebakeNavMesh();
        BehaviourOn = true;
    }

    /// <summary>
    /// Polls about every 60 ms. It gives up without firing once the Time resource is at or below
    /// zero; otherwise it invokes onSpotted once when the target is seen, then returns.
    /// </summary>
    private async YarnTask LookForPlayer(UnityEvent onSpotted, CancellationToken token = default)
    {
        while (!token.IsCancellationRequested)
        {
            if (_tracker != null && _tracker.GetResourceValue(ResourceType.Time) <= 0)
            {
                return;
            }

            if (LookForTarget(_spottingTarget))
            {
                if (_tracker == null || _tracker.GetResourceValue(ResourceType.Time) > 0f)
                {
                    onSpotted.Invoke();
                }
                return;
            }
            await YarnTask.Delay(60);
        }
    }

    private bool LookForTarget(Transform target)
    {
        // The target counts as visible when nothing in _layerMask blocks the line from the eyes,
        // or the root if there are no eyes, to the given transform.
        var result = !Physics.Linecast(_eyes != null ? _eyes.position : transform.position, target.position, _layerMask);

        if (_slowingGaze)
        {
            if (result)
            {
                _targetCharacter.EnterWalkMode();
            }
            else
            {
                _targetCharacter.ExitWalkMode();
            }
        }
        if (_targetCharacter != null)
        {
            _targetCharacter.ToggleWatched(result);
        }
        return result;
    }

    private void RebakeNavMesh()
    {
        _baker?.RecalculateNavMesh(true);
    }

    private void NotifyNavMeshAboutMovement()
    {
        _baker?.ModifiersStartedMoving();
    }

    /// <summary>
    /// After the base update, switching the behaviour on reapplies _distance; Controller can still
    /// be null when this runs early.
    /// </summary>
    internal override void UpdateBehaviour(bool val)
    {
        base.UpdateBehaviour(val);

        if (Controller == null)
        {
            return;
        }
        if (val)
        {
            Controller.SetStoppingDistance(_distance);
        }
    }
}
