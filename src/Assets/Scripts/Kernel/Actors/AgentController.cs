/*
 * Moves a character with its NavMeshAgent and keeps its Animator in step. Each Update turns agent
 * velocity into the "locomotion" float and the "move" bool, eases speed caps between walking and
 * running, and fires one-shot finished or interrupted callbacks when motion ends. Async YarnTask
 * methods start moves, wait for start-moving and turning animations, and poll for arrival. They
 * return early when a cancellation token fires or when _destroySource marks the object destroyed.
 * Rotation is shared between the agent's updateRotation, switched each frame, and manual turning
 * guarded by _manualRotating. ResetObject pauses sibling Behaviour components, walks back with a
 * timeout or warps to the pose captured in Awake, then resets those components.
 */
using System.Collections.Generic;
using System.Threading;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AI;
using Yarn.Unity;

[RequireComponent(typeof(NavMeshAgent))]
public class AgentController : MonoBehaviour, IResettable
{
    private NavMeshAgent _agent;
    private Animator _animator;
    private Character _character;
    /// <summary>
    /// Set in Awake to two thirds of the main camera's orthographic view height; for example, size
    /// 5 gives height 10 and a threshold of about 6.67. It stays 0 when no camera is found, so a
    /// character that can run then runs on every move.
    /// </summary>
    private float _runningTreshold;
    /// <summary>
    /// Compared against squared speeds: IsAgentStopped squares it (speed ≤ 0.01), while
    /// UpdateAgentRotation uses it directly as a squared threshold (speed 0.1).
    /// </summary>
    private const float VelocityEpsilon = 0.01f;
    /// <summary>
    /// Squared speed of 0.2 that a non-travelling agent must exceed before the agent's own rotation
    /// is switched on.
    /// </summary>
    private const float RotationEngageDeadzoneSqr = 0.04f;
    private const float RotationDeadzoneSqr = 0.01f;
    /// <summary>
    /// When false, RotateAgent skips turning but still cancels its source, so callers waiting on it
    /// finish.
    /// </summary>
    [SerializeField] private bool _canTurn;
    /// <summary>
    /// Overwritten by each MoveAgent call, so the inspector value only matters until the first
    /// move.
    /// </summary>
    [SerializeField] private bool _isRunning;
    /// <summary>
    /// Enables the idle ramp; _idleSource is created in Awake only when this is true, and
    /// TryBlendIdle does nothing without it.
    /// </summary>
    [SerializeField] private bool _blendIdle;

    /// <summary>
    /// Seconds accumulated by BlendIdle; MoveAgent resets it to 0 when blending is enabled.
    /// </summary>
    private float _idleTime;
    private CancellationTokenSource _idleSource;
    /// <summary>
    /// Prevents a second BlendIdle loop from starting while one is running.
    /// </summary>
    private bool _blendingIdle;
    /// <summary>
    /// Each step adds 0.06 s to _idleTime; with _idleTimeMax 2 the loop runs about 34 steps before
    /// _idleTime passes 2.
    /// </summary>
    private const int IdleBlendStepMs = 60;
    
    [Header("Animation config")]
    [SerializeField] private float _stopAtSpeed = 0.01f;
    /// <summary>
    /// Animation-side locomotion cap for walking, paired with _maxAgentWalkingSpeed; the running
    /// pair below works the same way.
    /// </summary>
    [SerializeField] private float _maxAnimationWalkingSpeed = 1f;
    [SerializeField] private float _maxAgentWalkingSpeed = 3f;
    [SerializeField] private float _maxAnimationRunningSpeed = 2f;
    [SerializeField] private float _maxAgentRunningSpeed = 4f;
    [SerializeField, Tooltip("Error used when determining if agent is running")]
    private float _animationRunningError = 0.02f;
    /// <summary>
    /// Degrees per second passed to Quaternion.RotateTowards during manual turns.
    /// </summary>
    [SerializeField] private float _turnRate = 300f;
    /// <summary>
    /// When false, ResetObject neither walks nor warps and only resets behaviours.
    /// </summary>
    [SerializeField] private bool _canWalk = true;
    /// <summary>
    /// Turns smaller than this many degrees are skipped, and manual turning stops once within it.
    /// </summary>
    [SerializeField] private float _maxAngleError = 10f;
    [SerializeField] private float _idleTimeMax = 2f;
    /// <summary>
    /// True while RotateAgent turns the transform, which keeps the agent's updateRotation off.
    /// </summary>
    private bool _manualRotating;
    /// <summary>
    /// Last frame's rotation decision; lets the engage threshold differ from the stay-engaged
    /// threshold.
    /// </summary>
    private bool _wasTravelling;
    /// <summary>
    /// ToggleUpdateRotation can clear this; every MoveAgent call sets it back to true.
    /// </summary>
    private bool _rotationEnabled = true;

    /// <summary>
    /// Cancelled in OnDestroy; IsDestroyed treats it as cancelled or null, which ends every polling
    /// wait.
    /// </summary>
    private CancellationTokenSource _destroySource;
    /// <summary>
    /// Linked to the caller's token and replaced by each pause-behaviour move or rotation;
    /// OnDestroy cancels the current one.
    /// </summary>
    private CancellationTokenSource _yarnMovementTokenSource;
    /// <summary>
    /// Hashed once so per-frame animator calls avoid string lookups.
    /// </summary>
    private static readonly int LocomotionHash = Animator.StringToHash("locomotion");
    private static readonly int MoveHash = Animator.StringToHash("move");
    private static readonly int IdleTimeHash = Animator.StringToHash("idleTime");
    /// <summary>
    /// Tags layer-weight tweens so a new SetAnimationLayerWeight call and OnDestroy can kill them
    /// by id.
    /// </summary>
    private string _layerTweenId;
    /// <summary>
    /// Checked once in Awake, so the startMoving and stopTurning triggers are only set on
    /// controllers that define them.
    /// </summary>
    private bool _hasStartMovingParameter;
    private bool _hasStopTurningParameter;
    [SerializeField, Tooltip("Max seconds the walk back may take before the agent is warped to its reset point. The level reset waits for this, so keep it short.")]
    private float _resetWalkTimeout = 2f;
    
    [Header("Targets")]
    [SerializeField] private Transform _cameraTarget;

    [SerializeField] private Transform _head;
    
    /// <summary>
    /// Callbacks are one-shot: UpdateAnimator clears both after a move ends.
    /// </summary>
    public delegate void OnFinishedMoving();

    /// <summary>
    /// Invoked when motion stops without meeting the interrupted condition in UpdateAnimator.
    /// </summary>
    public OnFinishedMoving onFinishedMoving;
    /// <summary>
    /// Invoked when an armed move drops to or below _stopAtSpeed, or when a new MoveAgent call
    /// supersedes a pending move.
    /// </summary>
    public OnFinishedMoving onInterruptedMoving;

    /// <summary>
    /// Eased toward walk or run caps each frame. They start at the running caps in Awake and are
    /// zeroed by ResetSpeedCaches, so the next move ramps up from 0.
    /// </summary>
    private float _cachedMaxAnimationSpeed;
    private float _cachedMaxAgentSpeed;
    /// <summary>
    /// Arming flag for the _stopAtSpeed check. Without it, the near-zero locomotion at the start of
    /// a move would read as a stop.
    /// </summary>
    private bool _surpassedStoppingSpeed;
    private float _cachedLocomotion;
    /// <summary>
    /// -1 means inactive. Otherwise it holds the base stopping distance, which Update extends by
    /// braking distance each frame; it is restored and cleared when the move ends or a new move
    /// starts.
    /// </summary>
    private float _arrivalBrakingStop = -1f;

    /// <summary>
    /// Fraction of the _startMoving clip length to wait before setting the destination.
    /// </summary>
    [SerializeField] private float _waitForPercentageOfClip = 0.1f;

    public float MaxAngleError => _maxAngleError;

    /// <summary>
    /// Static and shared by every instance: OnEnable adds without duplicates and OnDisable removes.
    /// </summary>
    private static readonly List<AgentController> _activeAgents = new();
    public static IReadOnlyList<AgentController> ActiveAgents => _activeAgents;

    private void OnEnable()
    {
        if (!_activeAgents.Contains(this)) _activeAgents.Add(this);
    }

    private void OnDisable()
    {
        _activeAgents.Remove(this);
    }

    /// <summary>
    /// Scales the agent radius by the larger absolute horizontal lossy scale; radius 0.5 with scale
    /// (2, 1, -3) gives 1.5. Falls back to GetComponent so it also works before Awake.
    /// </summary>
    public float GetRadius()
    {
        NavMeshAgent agent = _agent != null ? _agent : GetComponent<NavMeshAgent>();
        if (agent == null) return 0f;
        Vector3 scale = transform.lossyScale;
        return agent.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
    }

    /// <summary>
    /// Arms arrival braking: Update then grows the stopping distance from this base while the agent
    /// moves.
    /// </summary>
    public void KeepDistanceOnArrival(float stopDistance)
    {
        SetStoppingDistance(stopDistance);
        _arrivalBrakingStop = stopDistance;
    }
    
    [Header("Reset config")]
    [SerializeField] private bool _walkToResetPoint;

    private Vector3 _startingPosition;
    private Quaternion _startingRotation;

    private Behaviour[] _cachedBehaviours;
    
    [Header("Start moving reference and settings")]
    [SerializeField] private AnimationClip _startMoving;

    /// <summary>
    /// Without an animator the component disables itself, so Update never runs; the later setup
    /// steps are skipped.
    /// </summary>
    private void Awake()
    {
        _agent = GetComponent<NavMeshAgent>();
        _animator = GetComponentInChildren<Animator>();
        _character = GetComponent<Character>();
        _destroySource = new CancellationTokenSource();
        _layerTweenId = "layerTween" + name;
        _cachedMaxAnimationSpeed = _maxAnimationRunningSpeed;
        _cachedMaxAgentSpeed = _maxAgentRunningSpeed;

        if (_animator == null)
        {
            ConDebug.LogError("Missing animator in children of AgentController " + name);
            DisableFunctionality();
            return;
        }

        var parameters = _animator.parameters;
        _hasStartMovingParameter = HasParameter(parameters, "startMoving");
        _hasStopTurningParameter = HasParameter(parameters, "stopTurning");

        if (_cameraTarget == null)
        {
            _cameraTarget = transform;
        }

        // Running is decided per move by distance, so the threshold is only needed for characters
        // that can run.
        if (_character != null && _character.CanRun())
        {
            var cam = Camera.main;
            if (cam != null)
            {
                float camHeight = cam.orthographicSize * 2;
                _runningTreshold = camHeight / 3 * 2;
            }
            else
            {
                ConDebug.LogError("No main camera found when computing running treshold for " + name);
            }
        }

        if (_blendIdle)
        {
            _idleSource = new CancellationTokenSource();
        }

        // The pose at Awake is the point ResetObject walks or warps back to.
        _startingPosition = transform.position;
        _startingRotation = transform.rotation;
    }

    /// <summary>
    /// Cancelling _destroySource first makes IsDestroyed true, so every pending wait in this class
    /// ends.
    /// </summary>
    private void OnDestroy()
    {
        _destroySource?.Cancel();
        _destroySource?.Dispose();
        _destroySource = null;

        _idleSource?.Cancel();
        _idleSource?.Dispose();
        _idleSource = null;

        _yarnMovementTokenSource?.Cancel();
        _yarnMovementTokenSource?.Dispose();
        _yarnMovementTokenSource = null;

        if (!string.IsNullOrEmpty(_layerTweenId))
        {
            DOTween.Kill(_layerTweenId);
        }
    }

    public Transform GetHeadTransform()
    {
        return _head;
    }

    public void ToggleUpdateRotation(bool toggle)
    {
        ConDebug.Log($"{name} Updating rotation to {toggle}");
        _rotationEnabled = toggle;
    }

    private void DisableFunctionality()
    {
        enabled = false;
    }

    public Transform GetTrackingTarget()
    {
        return _cameraTarget;
    }

    /// <summary>
    /// No path work happens while the agent is disabled, off the NavMesh or still computing a path.
    /// </summary>
    private void Update()
    {
        if (_agent == null || !_agent.enabled || _animator == null) return;

        if (!_agent.isOnNavMesh) return;

        if (_agent.pathPending) return;

        // While a path exists or the animator is still moving, braking is extended before syncing,
        // so the stop check sees this frame's distance. Otherwise, leftover motion is zeroed in
        // one step and the idle blend starts.
        if (_agent.hasPath || _animator.GetFloat(LocomotionHash) > Epsilon)
        {
            if (_arrivalBrakingStop >= 0f) ExtendStoppingDistanceForBraking(_arrivalBrakingStop);
            SynchronizeAnimatorAndAgent();
        }
        else if (_animator.GetFloat(LocomotionHash) > 0f || _animator.GetBool(MoveHash))
        {
            StopAgent();
            _animator.SetFloat(LocomotionHash, 0f);
            _animator.SetBool(MoveHash, false);
            ResetSpeedCaches();
            TryBlendIdle();
        }

        UpdateAgentRotation();
    }

    /// <summary>
    /// Gives the agent control of rotation only while it is travelling, is outside its stopping
    /// distance and is not being turned manually. Engaging needs a squared desired speed above
    /// 0.04, but staying engaged needs only 0.01, so rotation does not flicker near the threshold.
    /// </summary>
    private void UpdateAgentRotation()
    {
        float threshold = _wasTravelling ? VelocityEpsilon : RotationEngageDeadzoneSqr;
        bool shouldUpdateRotation = _rotationEnabled &&
                                    !_manualRotating &&
                                    _agent.hasPath &&
                                    !_agent.pathPending &&
                                    _agent.remainingDistance > _agent.stoppingDistance &&
                                    _agent.desiredVelocity.sqrMagnitude > threshold;

        _wasTravelling = shouldUpdateRotation;

        // Writes only on change, so the agent property is not set every frame.
        if (_agent.updateRotation != shouldUpdateRotation)
        {
            _agent.updateRotation = shouldUpdateRotation;
        }
    }

    public void SetStoppingDistance(float dst)
    {
        if (_agent != null) _agent.stoppingDistance = dst;
    }

    public float GetStoppingDistance()
    {
        return _agent == null ? 0f : _agent.stoppingDistance;
    }

    public float GetRemainingDistance()
    {
        return _agent == null ? 0f : _agent.remainingDistance;
    }

    public float GetAgentMagnitude()
    {
        return _agent == null ? 0f : _agent.velocity.magnitude;
    }

    /// <summary>
    /// A missing agent counts as stopped, so waits built on this check still end.
    /// </summary>
    public bool IsAgentStopped()
    {
        return _agent == null || _agent.velocity.sqrMagnitude <= VelocityEpsilon * VelocityEpsilon;
    }

    /// <summary>
    /// Unlike ClearAgentPath, this resets whenever the agent is on the NavMesh, even without a
    /// path.
    /// </summary>
    public void ClearPath()
    {
        if (_agent.isOnNavMesh) _agent.ResetPath();
    }

    private void ClearAgentPath()
    {
        if (_agent != null && _agent.isOnNavMesh && _agent.hasPath)
        {
            _agent.ResetPath();
        }
    }

    private const float Epsilon = 0.001f;

    /// <summary>
    /// The agent speed eases toward the previous frame's cached cap times the character's speed
    /// modifier. The locomotion value comes from MathUtils.MapZero on the clamped velocity, the
    /// agent cap and the animation cap. smoothFactor is deltaTime / 0.1 capped at 1; at 60 fps it
    /// is about 0.167, closing a sixth of each gap per frame.
    /// </summary>
    private void SynchronizeAnimatorAndAgent()
    {
        if (_cachedLocomotion > _stopAtSpeed * 2) _surpassedStoppingSpeed = true;
        float smoothFactor = Mathf.Min(1, Time.deltaTime / 0.1f);
        float maxAgentSpeedExpected = _isRunning ? _maxAgentRunningSpeed : _maxAgentWalkingSpeed;
        float maxAnimationSpeedExpected = _isRunning ? _maxAnimationRunningSpeed : _maxAnimationWalkingSpeed;
        float speedMod = _character != null ? _character.GetSpeedModifier() : 1;
        float maxAgentSpeed = _cachedMaxAgentSpeed * speedMod;

        _cachedMaxAgentSpeed = Mathf.Lerp(_cachedMaxAgentSpeed, maxAgentSpeedExpected, smoothFactor);
        _cachedMaxAnimationSpeed = Mathf.Lerp(_cachedMaxAnimationSpeed, maxAnimationSpeedExpected, smoothFactor);
        _agent.speed = Mathf.Lerp(_agent.speed, maxAgentSpeed, smoothFactor);

        float locomotion = 0;
        // Skips the mapping while the cap is near zero just after ResetSpeedCaches.
        if (_cachedMaxAgentSpeed > 0.0001f)
        {
            locomotion = MathUtils.MapZero(
                Mathf.Clamp(_agent.velocity.magnitude, 0, _cachedMaxAgentSpeed),
                _cachedMaxAgentSpeed, _cachedMaxAnimationSpeed);
        }

        const float howFastToDecelerate = 1;
        // Inside the stopping distance, locomotion is scaled by remaining/stopping; for example,
        // with stopping 1, remaining 0.25 and locomotion 2, the result is 0.5.
        if (_agent.stoppingDistance > 0.0001f && _agent.remainingDistance <= _agent.stoppingDistance)
        {
            locomotion = Mathf.Lerp(0, locomotion, _agent.remainingDistance / _agent.stoppingDistance * howFastToDecelerate);
        }

        bool shouldMove = _agent.remainingDistance > _agent.stoppingDistance && !_agent.isStopped;
        
        // With _stopAtSpeed 0.01, the check arms once a frame's locomotion exceeds 0.02; after
        // that, 0.01 or less ends the move.
        if (_surpassedStoppingSpeed && _stopAtSpeed > 0)
        {
            shouldMove = shouldMove && locomotion > _stopAtSpeed;
        }

        // Stored after the decision, so arming uses the previous frame's value.
        _cachedLocomotion = locomotion;
        UpdateAnimator(shouldMove, locomotion);
    }

    private void ResetSpeedCaches()
    {
        _cachedMaxAgentSpeed = 0;
        _cachedMaxAnimationSpeed = 0;
        _cachedLocomotion = 0;
        _surpassedStoppingSpeed = false;
    }

    /// <summary>
    /// Runs every synced frame. On the first non-moving frame it restores the braking distance and
    /// fires one callback set; later frames find the delegates null. Path and caches are cleared
    /// only once locomotion reaches 0.
    /// </summary>
    private void UpdateAnimator(bool shouldMove, float locomotion)
    {
        if (!shouldMove)
        {
            if (_arrivalBrakingStop >= 0f) SetStoppingDistance(_arrivalBrakingStop);
            _arrivalBrakingStop = -1f;

            if (locomotion <= _stopAtSpeed && _stopAtSpeed > 0)
            {
                // An interrupted stop with no interrupted callback fires nothing, not even
                // onFinishedMoving.
                if (onInterruptedMoving != null)
                {
                    ClearAgentPath();
                    onInterruptedMoving.Invoke();
                }
            }
            else
            {
                if (onFinishedMoving != null) onFinishedMoving.Invoke();
            }

            onInterruptedMoving = null;
            onFinishedMoving = null;

            TryBlendIdle();

            if (locomotion <= 0f)
            {
                ClearAgentPath();
                ResetSpeedCaches();
            }
        }

        _animator.SetBool(MoveHash, shouldMove);
        _animator.SetFloat(LocomotionHash, locomotion);
    }


    /// <summary>
    /// True only when running was chosen and locomotion is within the error of the run cap; for
    /// example, 2 - 0.02 means 1.98 or more.
    /// </summary>
    public bool IsAgentRunning()
    {
        return _isRunning && _animator.GetFloat(LocomotionHash) >= _maxAnimationRunningSpeed - _animationRunningError;
    }

    public bool IsAgentOnNavMesh()
    {
        return _agent != null && _agent.isOnNavMesh;
    }

    public void ForbidRunning()
    {
        _character?.EnterWalkMode();
    }

    public void EnableRunning()
    {
        _character?.ExitWalkMode();
    }

    public void SetAnimationTrigger(string trigger)
    {
        _animator.SetTrigger(trigger);
    }

    public void SetAnimationBool(string name, bool value)
    {
        _animator.SetBool(name, value);
    }

    public bool GetAnimationBool(string name)
    {
        return _animator.GetBool(name);
    }

    public void ResetAnimationTrigger(string trigger)
    {
        _animator.ResetTrigger(trigger);
    }

    /// <summary>
    /// An unknown layer returns at once. Earlier tweens on this id are killed first, and a negative
    /// time sets the weight instantly. Otherwise the tween is linked to the GameObject, and the
    /// call waits until it completes, is killed or the object is destroyed.
    /// </summary>
    public async YarnTask SetAnimationLayerWeight(string layer, float value, float time = -1)
    {
        int idx = _animator.GetLayerIndex(layer);
        if (idx == -1) return;

        var prevTweens = DOTween.TweensById(_layerTweenId);
        if (prevTweens != null)
        {
            foreach (var prevTween in prevTweens)
            {
                prevTween.Kill();
            }
        }

        if (time < 0)
        {
            _animator.SetLayerWeight(idx, value);
            return;
        }

        var handle = DOTween.To(() => _animator.GetLayerWeight(idx),
                x => _animator.SetLayerWeight(idx, x), value, time)
            .SetId(_layerTweenId)
            .SetLink(gameObject);

        await YarnTask.WaitUntil(() => !handle.IsActive() || handle.IsComplete() || IsDestroyed());
    }

    /// <summary>
    /// Reads only the current state, not the state being transitioned into.
    /// </summary>
    public bool CheckAnimatorStateTag(string tag, int layer = 0)
    {
        return _animator.GetCurrentAnimatorStateInfo(layer).IsTag(tag);
    }
    
    /// <summary>
    /// Returns once the destination is set, not on arrival. A pending callback set is superseded by
    /// firing the interrupted callback. The start animation plays only when not already moving,
    /// when the trigger exists and when the target is beyond the stopping distance. It then waits
    /// clip length times the fraction (1.2 s × 0.1 = 0.12 s) and 90% of a fixed-duration transition
    /// (0.25 → 0.225 s). Cancellation at the checks returns without setting a destination.
    /// </summary>
    public async YarnTask MoveAgent(Vector3 destination, CancellationToken token = default, bool playStartAnimation = true)
    {
        ConDebug.Log($"Moving agent {this.name} to {destination}");

        if (_arrivalBrakingStop >= 0f)
        {
            SetStoppingDistance(_arrivalBrakingStop);
            _arrivalBrakingStop = -1f;
        }

        if (onFinishedMoving != null)
        {
            onInterruptedMoving?.Invoke();
            onInterruptedMoving = null;
            onFinishedMoving = null;
        }

        if (_blendIdle)
        {
            RestartIdleSource();
            ResetIdle();
        }
        
        _rotationEnabled = true;

        float distToDestination = Vector3.Distance(destination, transform.position);
        _isRunning = _character != null && _character.CanRun() && distToDestination >= _runningTreshold;

        // The trigger is set even when playStartAnimation is false; only the waits are skipped.
        if (!_animator.GetBool(MoveHash) &&
            _hasStartMovingParameter && distToDestination > _agent.stoppingDistance)
        {
            _animator.SetTrigger("startMoving");

            if (playStartAnimation)
            {
                await YarnTask.WaitUntil(() => IsDestroyed() || token.IsCancellationRequested || CheckAnimatorStateTag("StartMoving", 0));
                if (IsDestroyed() || token.IsCancellationRequested) return;

                if (_startMoving != null)
                {
                    try
                    {
                        await YarnTask.Delay(System.TimeSpan.FromSeconds(_startMoving.length * _waitForPercentageOfClip),
                            token);
                    }
                    catch (System.OperationCanceledException)
                    {
                        // Ignore cancellation so the move can continue
                    }
                }

                if (IsDestroyed()) return;

                if (_animator.GetAnimatorTransitionInfo(0).durationUnit == DurationUnit.Fixed && !token.IsCancellationRequested)
                {
                    var transitionDuration = _animator.GetAnimatorTransitionInfo(0).duration;

                    try
                    {
                        await YarnTask.Delay(System.TimeSpan.FromSeconds(transitionDuration - transitionDuration / 10),
                            token);
                    }
                    catch (System.OperationCanceledException)
                    {
                        // Ignore cancellation here as well
                    }
                }

                if (IsDestroyed() || token.IsCancellationRequested) return;
            }
        }

        // Off the NavMesh no destination is set, so the agent does not move.
        if (_agent.isOnNavMesh)
        {
            _agent.SetDestination(destination);
        }
    }

    /// <summary>
    /// Matches by name only; the parameter type is not checked.
    /// </summary>
    private bool HasParameter(AnimatorControllerParameter[] parameters, string parameter)
    {
        bool hasCorrectParameter = false;
        foreach (var animatorParameter in parameters)
        {
            if (animatorParameter.name == parameter)
            {
                hasCorrectParameter = true;
                break;
            }
        }

        return hasCorrectParameter;
    }

    /// <summary>
    /// The inner move starts before the callbacks are attached, so its superseding step acts on the
    /// previous callbacks only. The same delegate is added to both lists, so it runs on either
    /// outcome.
    /// </summary>
    public async YarnTask MoveAgent(Vector3 destination, OnFinishedMoving onInterrupted)
    {
        var move = MoveAgent(destination);
        onInterruptedMoving += onInterrupted;
        onFinishedMoving += onInterrupted;

        await move;
    }

    /// <summary>
    /// The extra delegates are added only to onFinishedMoving, so they do not run on an interrupted
    /// stop.
    /// </summary>
    public async YarnTask MoveAgent(Vector3 destination, OnFinishedMoving onInterrupted,
        OnFinishedMoving additionalMethods)
    {
        var move = MoveAgent(destination, onInterrupted);
        onFinishedMoving += additionalMethods;

        await move;
    }

    /// <summary>
    /// Behaviours are re-enabled only when resume is requested and the move was neither cancelled
    /// nor ended by destruction; otherwise they stay off.
    /// </summary>
    public async YarnTask MoveAgentAndPauseAnyBehaviour(Vector3 position, Quaternion rotation, bool resume,
        bool rotateTo = false, float stoppingDst = 0.33f, CancellationToken token = default, bool holdPositionOnArrival = false)
    {
        ToggleBehaviours(false);

        _yarnMovementTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        await MoveAndRotateAgent(position, rotation, rotateTo, stoppingDst, _yarnMovementTokenSource.Token, holdPositionOnArrival);

        if (resume && !IsDestroyed() && !_yarnMovementTokenSource.Token.IsCancellationRequested)
        {
            ToggleBehaviours(true);
        }
    }

    /// <summary>
    /// Stops any current motion first; the local source is passed in only so RotateAgentTowards can
    /// cancel it when done.
    /// </summary>
    public async YarnTask RotateAgentAndPauseAnyBehaviour(Vector3 rotation, bool resumeBehaviour,
        CancellationToken token = default)
    {
        ToggleBehaviours(false);
        _yarnMovementTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);

        if (!IsAgentStopped())
        {
            await StopAgentWait(_yarnMovementTokenSource.Token);
        }

        using var cancellationTokenSource = new CancellationTokenSource();
        await RotateAgentTowards(rotation, cancellationTokenSource, _yarnMovementTokenSource.Token);

        if (resumeBehaviour && !IsDestroyed() && !_yarnMovementTokenSource.Token.IsCancellationRequested)
        {
            ToggleBehaviours(true);
        }
    }

    /// <summary>
    /// The component list is cached on the first call, so components added later are not toggled.
    /// </summary>
    private void ToggleBehaviours(bool toggle)
    {
        if (_cachedBehaviours == null)
        {
            _cachedBehaviours = GetComponents<Behaviour>();
        }

        foreach (var behaviour in _cachedBehaviours)
        {
            behaviour.BehaviourOn = toggle;
        }
    }

    /// <summary>
    /// Waits in three stages: until the path is computed; if far away, until the agent starts
    /// moving or loses its path, so an agent still at rest is not read as arrived; then until it
    /// stops. The caller's stopping distance is restored on every exit.
    /// </summary>
    private async YarnTask MoveAndRotateAgent(Vector3 position, Quaternion rotation, bool rotateTo = false,
        float stoppingDst = 0.33f, CancellationToken token = default, bool holdPositionOnArrival = false)
    {
        var sd = _agent.stoppingDistance;
        SetStoppingDistance(stoppingDst);

        await MoveAgent(position, token);

        await YarnTask.WaitUntil(() =>
            IsDestroyed() || token.IsCancellationRequested || !_agent.pathPending);
        if (IsDestroyed() || token.IsCancellationRequested) { SetStoppingDistance(sd); return; }

        if (_agent.remainingDistance > stoppingDst)
        {
            await YarnTask.WaitUntil(() =>
                IsDestroyed() || token.IsCancellationRequested || !IsAgentStopped() || !_agent.hasPath);
            if (IsDestroyed() || token.IsCancellationRequested) { SetStoppingDistance(sd); return; }
        }

        await YarnTask.WaitUntil(() =>
        {
            if (IsDestroyed() || token.IsCancellationRequested) return true;

            if (holdPositionOnArrival)
            {
                ExtendStoppingDistanceForBraking(stoppingDst);
            }

            return IsAgentStopped();
        });
        if (IsDestroyed() || token.IsCancellationRequested) { SetStoppingDistance(sd); return; }

        // Clearing the path keeps a braked agent from creeping back toward the exact point.
        if (holdPositionOnArrival)
        {
            ClearAgentPath();
        }

        SetStoppingDistance(sd);

        if (rotateTo)
        {
            using var cancellationTokenSource = new CancellationTokenSource();
            await RotateAgent(rotation, cancellationTokenSource, token);
        }
    }

    /// <summary>
    /// Adds braking distance v²/(2a); at speed 3 and acceleration 8 that is 0.5625, giving 0.8925
    /// with stop 0.33. The distance only grows, never shrinks.
    /// </summary>
    private void ExtendStoppingDistanceForBraking(float stoppingDst)
    {
        if (!_agent.hasPath || _agent.pathPending) return;

        float speed = _agent.velocity.magnitude;
        float brakeDistance = (speed * speed) / (2f * Mathf.Max(_agent.acceleration, 0.01f));
        float desiredStop = stoppingDst + brakeDistance;

        if (desiredStop > _agent.stoppingDistance)
        {
            SetStoppingDistance(desiredStop);
        }
    }

    /// <summary>
    /// Clears the path without setting isStopped; SynchronizeAnimatorAndAgent then winds the
    /// animation down.
    /// </summary>
    public void StopAgent()
    {
        ClearAgentPath();
    }

    /// <summary>
    /// Sets isStopped, which makes shouldMove false while the path is kept; UnStopAgent clears the
    /// flag and the path.
    /// </summary>
    public void SlowStopAgent()
    {
        _agent.isStopped = true;
    }

    public void UnStopAgent()
    {
        _agent.isStopped = false;
        StopAgent();
    }

    public async YarnTask StopAgentWait(CancellationToken token = default)
    {
        StopAgent();
        await YarnTask.WaitUntil(() => IsDestroyed() || token.IsCancellationRequested || IsAgentStopped());
    }

    /// <summary>
    /// Uses straight-line distance, including height, against the stopping distance plus error.
    /// </summary>
    public bool AgentCloseToTarget(Vector3 destination, float error = 0f)
    {
        return Vector3.Distance(destination, _agent.transform.position) <= _agent.stoppingDistance + error;
    }

    /// <summary>
    /// Starts the ramp without awaiting it; nothing happens once _idleTime has reached the maximum.
    /// </summary>
    private void TryBlendIdle()
    {
        if (!_blendIdle || _blendingIdle || _idleSource == null) return;

        if (_idleTime >= _idleTimeMax) return;

        BlendIdle(_idleSource.Token);
    }

    /// <summary>
    /// Cancels any running ramp so MoveAgent can restart idle from zero.
    /// </summary>
    private void RestartIdleSource()
    {
        _idleSource?.Cancel();
        _idleSource?.Dispose();
        _idleSource = new CancellationTokenSource();
    }

    /// <summary>
    /// Raises idleTime in 60 ms steps. Cancellation from a new move or from OnDestroy ends the loop
    /// quietly, and the finally block always frees the guard.
    /// </summary>
    private async YarnTask BlendIdle(CancellationToken token = default)
    {
        if (_blendingIdle || _idleTime >= _idleTimeMax) return;

        _blendingIdle = true;

        try
        {
            while (_idleTime <= _idleTimeMax && !token.IsCancellationRequested && !IsDestroyed())
            {
                _idleTime += IdleBlendStepMs / 1000f;
                _animator.SetFloat(IdleTimeHash, MathUtils.MapZero(_idleTime, _idleTimeMax, 1));

                await YarnTask.Delay(IdleBlendStepMs, token);
            }
        }
        catch (System.OperationCanceledException)
        {
            // Expected when movement resumes or objects unload
        }
        finally
        {
            _blendingIdle = false;
        }
    }

    private void ResetIdle()
    {
        _idleTime = 0;
        _animator.SetFloat(IdleTimeHash, _idleTime);
    }

    /// <summary>
    /// Flattens the target to the agent's height, so only yaw changes. A target closer than 0.01
    /// units cancels the source and returns.
    /// </summary>
    public async YarnTask RotateAgentTowards(Vector3 RotateTo, CancellationTokenSource source,
        CancellationToken token = default)
    {
        var rotationVector = new Vector3(RotateTo.x, transform.position.y, RotateTo.z) - transform.position;

        if (rotationVector.sqrMagnitude < 0.0001f)
        {
            source?.Cancel();
            return;
        }

        Quaternion lookAt = Quaternion.LookRotation(rotationVector);
        await RotateAgent(lookAt, source, token);
    }

    /// <summary>
    /// Keeps the current x and z angles and turns only the yaw. A positive delta triggers
    /// turnRight; from yaw 10 to 100 the delta is 90. After the Turning state starts, the yaw steps
    /// by _turnRate × deltaTime until within _maxAngleError. The source is cancelled on every path
    /// as a completion signal.
    /// </summary>
    public async YarnTask RotateAgent(Quaternion rotDirection, CancellationTokenSource source,
        CancellationToken token = default)
    {
        if (_canTurn)
        {
            ConDebug.Log("Turning " + name + "...");

            rotDirection.eulerAngles = new Vector3(transform.rotation.eulerAngles.x, rotDirection.eulerAngles.y,
                transform.rotation.eulerAngles.z);

            if (Quaternion.Angle(transform.rotation, rotDirection) >= _maxAngleError)
            {
                _manualRotating = true;

                try
                {
                    float deltaAngle = Mathf.DeltaAngle(transform.eulerAngles.y, rotDirection.eulerAngles.y);
                    SetAnimationTrigger(deltaAngle > 0 ? "turnRight" : "turnLeft");

                    await YarnTask.WaitUntil(() =>
                        IsDestroyed() || token.IsCancellationRequested || CheckAnimatorStateTag("Turning"));

                    while (!IsDestroyed() && !token.IsCancellationRequested &&
                           Quaternion.Angle(transform.rotation, rotDirection) >= _maxAngleError)
                    {
                        transform.rotation =
                            Quaternion.RotateTowards(transform.rotation, rotDirection, Time.deltaTime * _turnRate);
                        await YarnTask.Delay(1);
                    }

                    if (!IsDestroyed() && _hasStopTurningParameter)
                    {
                        _animator.SetTrigger("stopTurning");
                    }
                }
                finally
                {
                    _manualRotating = false;
                }
            }
        }

        source?.Cancel();
    }

    public bool HasPath()
    {
        return _agent.hasPath;
    }

    /// <summary>
    /// this == null uses Unity's equality, which is true for a destroyed component.
    /// </summary>
    private bool IsDestroyed()
    {
        return this == null || _destroySource is null || _destroySource.IsCancellationRequested;
    }

    /// <summary>
    /// Walking back is bounded by _resetWalkTimeout. A timeout restores the saved stopping distance
    /// and falls through to a warp. Warp is used on the NavMesh so the agent's position stays
    /// consistent; otherwise the transform is moved.
    /// </summary>
    public async YarnTask ResetObject()
    {
        ConDebug.Log("Calling ResetObject on " + name);

        ToggleBehaviours(false);

        if (_canWalk)
        {
            bool teleport = !_walkToResetPoint;

            if (_walkToResetPoint)
            {
                float stoppingDistance = _agent.stoppingDistance;

                // Bounded: the level reset waits on us, and a wall-jammed NPC whose pathing
                // never settles must not stall the whole scene. MoveAndRotateAgent only pumps
                // IsDestroyed/cancel while polling, so the timeout source is what ends it.
                using var walkTimeout = CancellationTokenSource.CreateLinkedTokenSource(
                    _destroySource != null ? _destroySource.Token : CancellationToken.None);
                walkTimeout.CancelAfter(System.TimeSpan.FromSeconds(_resetWalkTimeout));

                await MoveAndRotateAgent(_startingPosition, _startingRotation, rotateTo: true,
                    stoppingDst: 0.33f, token: walkTimeout.Token);
                // Destruction during the walk also cancels the linked source, but it does not
                // count as a timeout, so no warp follows.
                teleport = walkTimeout.IsCancellationRequested && !IsDestroyed();

                if (teleport)
                {
                    SetStoppingDistance(stoppingDistance);
                }
            }

            if (teleport)
            {
                await StopAgentWait();
                ClearAgentPath();
                await YarnTask.WaitUntil(() => IsDestroyed() || !_agent.pathPending);
                if (IsDestroyed()) return;
                if (_agent.isOnNavMesh)
                {
                    _agent.Warp(_startingPosition);
                }
                else
                {
                    transform.position = _startingPosition;
                }
                transform.rotation = _startingRotation;
            }
        }

        // Each cached behaviour is reset after the pose is restored; the behaviours were disabled
        // at the start of the reset.
        if (_cachedBehaviours != null)
        {
            foreach (var behaviour in _cachedBehaviours)
            {
                behaviour.ResetBehaviour();
            }
        }
    }

    public ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }
}
