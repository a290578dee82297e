#define ENABLE_LOG

using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Events;
using TMPro;
using FMODUnity;
using FMOD.Studio;
using System;
using System.Threading;
using Yarn.Unity;

public class SecurityGuard : Behaviour {
    [Header("Target agent")]
    [SerializeField, Tooltip("Target this AI will follow")]
    private AgentController _target;
    [SerializeField, Tooltip("Target head, for animation purposes, should auto assign")]
    private Transform _targetHead;
    [SerializeField]
    private UnityEvent _onFirstSpotted;
    private Character _targetCharacter;
    private float _currMaxDistance;

    [Header("Follow settings")]
    [SerializeField, Tooltip("The max distance from the target.")]
    private float _maxDistance = 5f;
    [SerializeField, Tooltip("The min distance, used when the guard is catching up to the player.")]
    private float _minDistance = 2f;
    [SerializeField, Tooltip("The follow distance from the target, used to catch up to the player.")]
    private float _followDst = 1f;
    [SerializeField, Tooltip("Should the guard wait before pursuing the player.")]
    private bool _waitBeforePursuing = true;
    [SerializeField]
    private float _minWaitTime = 1f;
    [SerializeField]
    private float _maxWaitTime = 10f;
    [SerializeField]
    private float _headTurnRate = 100f;
    [SerializeField]
    private float _bodyTurnRate = 100f;
    [SerializeField, Tooltip("By how many degrees max should the guard turn at once")]
    private float _maxDegreesTurn = 45f;

    [Header("Facing the target")]
    [SerializeField, Tooltip("Should the guard turn to face the target.")]
    private bool _faceTarget;
    [SerializeField]
    private bool _faceTargetWithBehaviourOff;

    public bool _reprimandRunningTarget = true;
    [Header("Reprimanding settings")]
    [SerializeField]
    private DialogueInteraction _onTargetSpottedRunning;

    [Header("Other settings")]
    [SerializeField, Tooltip("Refresh rate of guard AI.")]
    private float _refreshRate = 0.1f;
    [SerializeField, Tooltip("Layer mask when checking if guard can see target.")]
    private LayerMask _layerMask;
    private float _linecastCheckInterval = 0.2f;

    [Header("Inspector assigning")]
    [SerializeField]
    private ResourceTracker _resourceTracker;
    [SerializeField, Tooltip("For raycasting purposes")]
    private Transform _eyes;
    [SerializeField, Tooltip("Neck ik")]
    private Transform _neck;
    [SerializeField, Tooltip("Transform used for spotting target, auto assigned to target transform.")]
    private Transform _spottingTarget;


    private bool _moving;
    private bool _cachedCheck;
    private bool _cachedLinecastResult;
    private float _lastLinecastTime;
    private bool _turning;
    private Quaternion _lastRot;
    private Transform _neckForward;
    private bool _waiting;
    private bool _guardStarted;

    private bool _behaviourLoopRunning;

    internal override void SetUpBehaviour() {
        base.SetUpBehaviour();

        _currMaxDistance = _maxDistance;
    }

    private void Start() {
        if (_resourceTracker == null) {
            _resourceTracker = FindAnyObjectByType<ResourceTracker>();
            if (_resourceTracker == null) {
                ConDebug.LogWarning("Security guard couldn't find resource tracker in scene.");
            }
        }

        if (_target == null) {
            ConDebug.LogWarning("Security guard " + name + " is missing a target. Turning off behaviour.");
            BehaviourOn = false;
            return;
        }

        if (_targetHead == null) {
            _targetHead = _target.GetHeadTransform();
        }
        if (_spottingTarget == null) {
            _spottingTarget = _target.transform.Find("SecurityTarget");
            if (_spottingTarget == null) {
                ConDebug.Log("Tracking target is missing security target with name SecurityTarget, setting spotting target to target transform instead.");
                _spottingTarget = _target.transform;
            }
        }
        if (_neck == null) {
            _faceTarget = false;
        }

        if (_resourceTracker != null && _resourceTracker.GetResource(ResourceType.Endurance) != null) {
            _resourceTracker.GetResource(ResourceType.Endurance).onResourceChanged += OnPlayerEnduranceChanged;
        }
        _targetCharacter = _target.GetComponent<Character>();
        if (_faceTarget) {
            _lastRot = _neck.rotation;
            _neckForward = _neck.transform.parent;
        }

        if (BehaviourOn) {
            UpdateGuardBehaviour(destroyCancellationToken);
        }
    }

    private void OnDestroy() {
        if (_resourceTracker != null && _resourceTracker.GetResource(ResourceType.Endurance) != null) {
            _resourceTracker.GetResource(ResourceType.Endurance).onResourceChanged -= OnPlayerEnduranceChanged;
        }
    }

    /// <summary>
    /// Starts looking for the target.
    /// Should only use when the behaviour is off.
    /// </summary>
    public void StartLookingForTarget() {
        if (!BehaviourOn && _onFirstSpotted.GetPersistentEventCount() > 0) {
            LookForPlayer(_onFirstSpotted, destroyCancellationToken);
        }
    }

    public void StartLookingAtTarget() {
        _faceTargetWithBehaviourOff = true;
    }

    public void OnPlayerEnduranceChanged(float endurance) {
        _currMaxDistance = _maxDistance * endurance;
        _currMaxDistance = _currMaxDistance < _minDistance ? _minDistance : _currMaxDistance;
    }

    private async YarnTask UpdateGuardBehaviour(CancellationToken token = default) {
        if (_behaviourLoopRunning) {
            return;
        }
        _behaviourLoopRunning = true;
        try {
            await UpdateGuardBehaviourLoop(token);
        } finally {
            _behaviourLoopRunning = false;
        }
    }

    private async YarnTask UpdateGuardBehaviourLoop(CancellationToken token) {
        while (!token.IsCancellationRequested) {
            if (!BehaviourOn) {
                await YarnTask.WaitUntil(() => BehaviourOn, token);
            }

            if (_target == null) {
                BehaviourOn = false;
                return;
            }

            if (Controller.GetAgentMagnitude() > 0) {
                if (CheckTargetWithinSight(_spottingTarget.transform)) {
                    Controller.SetStoppingDistance(_currMaxDistance);
                }
                if (!_moving) {
                    Controller.ResetAnimationTrigger("turnRight");
                    Controller.ResetAnimationTrigger("turnLeft");
                    _moving = true;
                }
            } else {
                if (_moving) {
                    Controller.ResetAnimationTrigger("turnRight");
                    Controller.ResetAnimationTrigger("turnLeft");
                    _moving = false;
                }

                if (_target.GetAgentMagnitude() > 0f || !_cachedCheck) {
                    if (CheckTargetWithinSight(_spottingTarget)) {
#if UNITY_EDITOR && ENABLE_LOG
                        ConDebug.Log("Guard " + name + " can see target!");
#endif
                        if (_reprimandRunningTarget && _target.IsAgentRunning()) {
                            _target.StopAgent();
                            if (_onTargetSpottedRunning != null) {
                                _onTargetSpottedRunning.Interact();
                            }
                        }
                        // check if the target is too far
                        else if ((transform.position - _spottingTarget.position).sqrMagnitude > _currMaxDistance * _currMaxDistance) {
                            Controller.SetStoppingDistance(_currMaxDistance);
                            Controller.MoveAgent(_spottingTarget.position).Forget();
                        }
                        _cachedCheck = true;
                    } else {
                        if (_waitBeforePursuing) {
                            _waiting = true;
                            await YarnTask.Delay(TimeSpan.FromSeconds(UnityEngine.Random.Range(_minWaitTime, _maxWaitTime)), token);
                            _waiting = false;
                        }
                        Controller.SetStoppingDistance(_currMaxDistance);
                        _cachedCheck = false;
                        Controller.MoveAgent(_spottingTarget.position).Forget();
                    }
                }
            }

            await YarnTask.Delay(TimeSpan.FromSeconds(_refreshRate), token);
        }
    }

    private void LateUpdate() {
        if (!BehaviourOn && !_faceTargetWithBehaviourOff) {
            return;
        }
        if (!_moving && _faceTarget) {
            Quaternion targetRotation = Quaternion.LookRotation(((_targetHead != null) ? _targetHead.position : _spottingTarget.position) - _neck.position);

            var rot = Quaternion.Euler(0, targetRotation.eulerAngles.y, 0);
            var dif = Vector3.SignedAngle(rot * Vector3.forward, transform.forward, transform.up);
            if (dif <= _maxDegreesTurn && dif >= -_maxDegreesTurn) {
                if (_turning) {
                    Controller.ResetAnimationTrigger("turnRight");
                    Controller.ResetAnimationTrigger("turnLeft");
                    Controller.SetAnimationTrigger("stopTurning");
                    _turning = false;
                }
            } else {
                if (!_turning) {
                    if (dif > 0) {
                        Controller.SetAnimationTrigger("turnLeft");
                        _turning = true;
                    } else {
                        Controller.SetAnimationTrigger("turnRight");
                        _turning = true;
                    }
                }
                if (_turning) {
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, rot, Time.deltaTime * _bodyTurnRate);

                }
            }
            if (Quaternion.Angle(_lastRot, targetRotation) > 0.1f) {
                _neck.rotation = _lastRot = Quaternion.Slerp(_lastRot, targetRotation, Time.deltaTime * _headTurnRate);
            } else {
                _neck.rotation = _lastRot;
            }
        } else if (_faceTarget && Quaternion.Angle(_neck.rotation, _neckForward.rotation) > 0.1f) {
            _neck.rotation = _lastRot = Quaternion.Slerp(_lastRot, _neckForward.rotation, Time.deltaTime * (_headTurnRate / 2));
        }
    }

    private bool CheckTargetWithinSight(Transform target) {
        if (Time.time - _lastLinecastTime < _linecastCheckInterval) {
            return _cachedLinecastResult;
        }
        var result = !Physics.Linecast(_eyes != null ? _eyes.position : transform.position, _spottingTarget.position, _layerMask);

        if (_targetCharacter != null) {
            _targetCharacter.ToggleWatched(result);
        }
        _cachedLinecastResult = result;
        _lastLinecastTime = Time.time;
        return result;
    }

    private async YarnTask LookForPlayer(UnityEvent onSpotted, CancellationToken token = default) {
        if (_target == null) {
            return;
        }
        while (!token.IsCancellationRequested) {
            if (CheckTargetWithinSight(_spottingTarget)) {
                if (_resourceTracker == null || _resourceTracker.GetResourceValue(ResourceType.Time) > 0f) {
                    onSpotted.Invoke();
                }
                return;
            }
            await YarnTask.Delay(TimeSpan.FromSeconds(_refreshRate), token);
        }
    }

    public async YarnTask Activate() {
        if (_target == null) {
            ConDebug.LogWarning("Security guard " + this.name + " can't be activated, it has no target.");
            return;
        }
        await WalkUpToPlayer();

        _guardStarted = true;
        UpdateGuardBehaviour(destroyCancellationToken);
    }

    public async YarnTask WalkUpToPlayer() {
        BehaviourOn = false;

        Controller.SetStoppingDistance(_followDst);
        Controller.MoveAgent(_spottingTarget.position).Forget();

        if (_followDst < Vector3.Distance(transform.position, _spottingTarget.position)) {
            await YarnTask.WaitUntil(() => Controller.GetAgentMagnitude() > 0f);
            await YarnTask.WaitUntil(() => Controller.GetAgentMagnitude() <= 0f);
        }

        Controller.SetStoppingDistance(_currMaxDistance);

        BehaviourOn = true;
    }

    public override void ResetBehaviour() {
        _currMaxDistance = _maxDistance;
    }


    /// <summary>
    /// Tries to let this guard start chasing the player,
    /// used after the player is no longer immediate threat to the guard,
    /// so the guard will follow the player from this point.
    /// </summary>
    public void TryToActivateSecurity() {
        if (_guardStarted) {
            BehaviourOn = true;
        }
    }
}
