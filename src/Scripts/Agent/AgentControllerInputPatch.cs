using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Yarn.Unity;
using UnityEngine.InputSystem;

/// <summary>
/// Turns the Move action into short NavMesh destinations ("carrots") placed ahead of the character,
/// relative to the camera. Input is dropped while a blocking dialogue runs or the character isn't
/// controlled.
/// </summary>
[RequireComponent(typeof(AgentController))]
public class AgentControllerInputPatch : MonoBehaviour
{
    [Header("Reach")]
    [Tooltip("Base distance (meters) used to place candidate destination from player.")]
    [SerializeField] private float baseMoveDistance = 1.5f;
    [Tooltip("Maximum distance when stick is at full magnitude.")]
    [SerializeField] private float maxMoveDistance = 4f;
    [Tooltip("Deadzone for stick (ignore small noise).")]
    [SerializeField] private float inputDeadzone = 0.12f;
    [Tooltip("Margin (m) kept between a clamped carrot and the NavMesh edge it would hit.")]
    [SerializeField] private float wallMargin = 0.25f;
    [Tooltip("Minimum carrot reach (m) even when hugging a wall.")]
    [SerializeField] private float minClampedDistance = 0.35f;
    [Tooltip("Reach multiplier for movement perpendicular to camera-forward. The isometric camera foreshortens the screen-vertical axis, so equal world reach looks longer left/right; ~0.6-0.7 equalizes the perceived screen distance. Set to 1 to disable.")]
    [SerializeField, Range(0.4f, 1f)] private float sideReachScale = 0.65f;

    [Header("Wall slide")]
    [Tooltip("Slide the carrot along blocking walls so diagonal presses glide instead of crawl. This is what makes corners and doorways feel smooth.")]
    [SerializeField] private bool enableWallSlide = true;
    [Tooltip("Fraction of the intended reach below which a clamped carrot is considered 'substantially blocked' and a slide is attempted.")]
    [SerializeField, Range(0.1f, 0.9f)] private float slideTriggerFraction = 0.5f;
    [Tooltip("Minimum extra distance (m) the slide carrot must gain over the clamped carrot to be used.")]
    [SerializeField] private float slideMinGain = 0.25f;

    [Header("NavMesh sampling")]
    [Tooltip("Radius used to sample a valid NavMesh point for the candidate destination (meters).")]
    [SerializeField] private float navMeshSampleRadius = 1f;

    [Header("Slopes")]
    [Tooltip("Vertical-friendly sample radius (m) used to rescue carrots on slopes. Must exceed the height difference the flat probe can hover above/below a slope over one reach length.")]
    [SerializeField] private float slopeSampleRadius = 2.5f;
    [Tooltip("Max angle (deg) between the input heading and the rescued sample for it to be accepted. Rejects sideways wall-snap while letting straight-ahead slope points through.")]
    [SerializeField] private float slopeHeadingTolerance = 35f;

    [Header("Hysteresis / cooldown")]
    [Tooltip("Distance (m) from last placed target required to consider candidate different.")]
    [SerializeField] private float minTargetDistance = 0.6f;
    [Tooltip("Angle (deg) above which change in stick direction is significant. Responds immediately, bypassing the repath interval.")]
    [SerializeField] private float significantAngleDegrees = 25f;
    [Tooltip("Short cooldown (s) after significant change/distance change.")]
    [SerializeField] private float shortCooldown = 0.2f;
    [Tooltip("Longer cooldown (s) when candidate remains roughly the same.")]
    [SerializeField] private float longCooldown = 0.6f;
    [Tooltip("Angle (deg) that defines 'roughly same' direction.")]
    [SerializeField] private float sameVectorAngleThreshold = 20f;
    [Tooltip("Distance (m) threshold considered 'roughly same' target.")]
    [SerializeField] private float sameVectorDistanceThreshold = 1.5f;
    [Tooltip("Remaining path distance (m) at which a forced update is triggered to prevent the agent parking.")]
    [SerializeField] private float pathRefreshDistance = 1f;
    [Tooltip("Hard minimum interval (s) between periodic MoveAgent calls while steering. Does not apply to significant direction changes or steering starts.")]
    [SerializeField] private float minRepathInterval = 0.12f;

    [Header("Smoothing")]
    [Tooltip("Speed (m/s) used to smoothly move current reach toward desired reach.")]
    [SerializeField] private float distanceSmoothSpeed = 20f;
    [Tooltip("Speed (deg/s) used to smoothly rotate the world direction. Keyboard produces discrete 45/90-degree jumps, so this needs to be fast enough to sweep them in under ~0.1 s.")]
    [SerializeField] private float directionSmoothSpeed = 540f;

    [Header("Release")]
    [Tooltip("Minimum distance (m) ahead of current velocity to place the stop point when input is released or blocked. Floor under the computed physical braking distance, for slow/near-idle movement.")]
    [SerializeField] private float stopAheadDistance = 0.5f;
    [Tooltip("Extra margin (m) added on top of the agent's computed physical braking distance (v^2/2a). While steering, autoBraking is off, so release can happen at full speed - the stop point must be at least as far as the agent physically needs to decelerate to zero, or it keeps sliding past it.")]
    [SerializeField] private float stopAheadMargin = 0.15f;
    [Tooltip("Multiplier applied to the NavMeshAgent's own acceleration for the stop only, so release brakes hard over a short distance instead of coasting at the agent's normal (gentler) travel acceleration. Restored to normal the next time steering starts. 1 = no boost (uses the agent's configured acceleration as-is).")]
    [SerializeField] private float stopBrakingMultiplier = 3f;
    [Tooltip("Free space (m) the release coast keeps between this character's body and any other character ahead. Stops the player sliding into an NPC when input is released or a dialogue (e.g. a hater trigger) starts mid-walk.")]
    [SerializeField] private float stopPersonalSpace = 0.8f;

    [Header("Dialogue")]
    [Tooltip("Fallback rescan interval (s) for DialogueRunner instances. A rescan also happens on every scene load, so this only needs to catch runners spawned mid-scene. FindObjectsByType is not cheap - keep this high.")]
    [SerializeField] private float runnerScanInterval = 5f;
    [Tooltip("Explicit runners that never block movement, assigned by reference. Checked before the name list.")]
    [SerializeField] private DialogueRunner[] nonBlockingRunners;
    [Tooltip("Runners whose GameObject name contains one of these entries (case-insensitive) do NOT block movement — e.g. bark spawners. Substring match tolerates '(Clone)' suffixes.")]
    [SerializeField] private string[] nonBlockingRunnerNames = { "Bark" };

    // runtime state
    private Vector3 _lastPlacedDir = Vector3.zero;
    /// <summary>
    /// Far in the past, so every interval and cooldown check passes on the first frame.
    /// </summary>
    private float _lastPlacementTime = -999f;
    private Vector3 _smoothedWorldDir = Vector3.zero;
    private bool _cachedAutoBraking = true;
    /// <summary>
    /// -1 means no boosted stop acceleration is waiting to be restored.
    /// </summary>
    private float _cachedAcceleration = -1f;
    private readonly List<DialogueRunner> _runners = new List<DialogueRunner>();

    [Header("Debug")]
    [Tooltip("Log (once per change) why steering input is currently being ignored.")]
    [SerializeField] private bool logBlockReason = true;
    private string _lastBlockReason = "";

    private AgentController _agentController;
    private NavMeshAgent _navAgent;
    private Character _character;
    private PlayerControls _controls;
    private Camera _camera;
    private Vector2 _rawInput;
    private Vector3 _lastPlacedTarget;
    private bool _hasPlacedTarget;
    private float _smoothedDistance;
    private bool _isSteering;
    private float _nextRunnerScanTime;

    /// <summary>
    /// True while any registered runner is running dialogue and is not exempted. Runners that have
    /// been destroyed compare equal to null and are skipped.
    /// </summary>
    public bool InputBlocked
    {
        get
        {
            for (int i = 0; i < _runners.Count; i++)
            {
                DialogueRunner runner = _runners[i];
                if (runner == null) continue;
                if (runner.IsDialogueRunning && IsBlockingRunner(runner)) return true;
            }
            return false;
        }
    }

    /// <summary>True when this character has no Character component or is currently controlled.</summary>
    public bool IsControllable => _character == null || _character.IsControlled();

    private void Awake()
    {
        _agentController = GetComponent<AgentController>();
        _navAgent = GetComponent<NavMeshAgent>();
        _character = GetComponent<Character>();
        _controls = new PlayerControls();
        _smoothedDistance = baseMoveDistance;
    }

    private void Start()
    {
        ScanForRunners();
    }

    private void OnEnable()
    {
        _controls?.Enable();
        // Rescan for runners on every scene load.
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        if (logBlockReason)
        {
            ConDebug.LogWarning(
                $"{name} InputPatch: component/GameObject disabled - steering stops until re-enabled.");
            _lastBlockReason = "disabled"; // so re-enabling logs "steering available", not silence
        }

        SceneManager.sceneLoaded -= OnSceneLoaded;
        _controls?.Disable();
        // Restore autoBraking if we were steering when disabled.
        if (_isSteering && _navAgent != null)
            _navAgent.autoBraking = _cachedAutoBraking;
        _isSteering = false;
    }

    private void OnDestroy()
    {
        // Dispose actions cleanly when component destroyed (scene unload includes this)
        _controls?.Dispose();
        _controls = null;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ScanForRunners();
        // Push the fallback scan back so a scene load doesn't trigger a second scan right away.
        _nextRunnerScanTime = Time.time + runnerScanInterval;
    }

    private void Update()
    {
        // Fallback rescan for runners spawned without a scene change (e.g. prefab instantiation).
        // FindObjectsByType is expensive on big scenes — keep runnerScanInterval high.
        if (Time.time >= _nextRunnerScanTime)
        {
            ScanForRunners();
            _nextRunnerScanTime = Time.time + runnerScanInterval;
        }

        // Put this first in the pipeline so "steering ignored" can be traced to a cause.
        // Only fires on change, so it costs nothing while the state is stable.
        if (logBlockReason)
            ReportBlockReason(GetBlockReason());

        // StopSteering returns at once unless steering is active, so calling it every blocked
        // frame costs nothing.
        if (InputBlocked || !IsControllable)
        {
            StopSteering();
            return;
        }

        _rawInput = _controls.Player.Move.ReadValue<Vector2>();
        // Squared comparison: with a deadzone of 0.12, input below a magnitude of 0.12 (0.0144
        // squared) counts as released.
        if (_rawInput.sqrMagnitude <= inputDeadzone * inputDeadzone)
        {
            // Reach eases back to base, so the next press starts short instead of at the last
            // full-stick reach.
            _smoothedDistance = Mathf.MoveTowards(_smoothedDistance, baseMoveDistance, distanceSmoothSpeed * Time.deltaTime);
            // A zero direction makes the next press snap to its heading instead of rotating from a
            // stale one.
            _smoothedWorldDir = Vector3.zero;
            StopSteering();
            return;
        }

        // Screen-relative steer: the carrot is placed in Camera.main world space.
        Camera mainCam = Camera.main;
        if (mainCam != null)
            _camera = mainCam;
        // Keeps the last known camera when Camera.main is briefly missing. With no camera at all,
        // the frame is skipped without stopping.
        if (_camera == null) return;

        // Start of steering. autoBraking is turned off so the agent doesn't slow down on approach
        // to every carrot, and any acceleration boosted by the last release is put back.
        if (!_isSteering)
        {
            _isSteering = true;
            if (_navAgent != null)
            {
                _cachedAutoBraking = _navAgent.autoBraking;
                _navAgent.autoBraking = false;
                if (_cachedAcceleration >= 0f)
                {
                    _navAgent.acceleration = _cachedAcceleration;
                    _cachedAcceleration = -1f;
                }
            }
            // Clearing the placement history makes the first carrot of this press place
            // immediately.
            _hasPlacedTarget = false;
            _lastPlacedDir = Vector3.zero;
            _lastPlacementTime = -999f;
        }

        Vector2 d = _rawInput.normalized;
        // Clamped so reach never exceeds maxMoveDistance.
        float mag = Mathf.Clamp01(_rawInput.magnitude);

        // Screen-relative direction in 3D world: right*x + forward*y.
        Vector3 camF = _camera.transform.forward; camF.y = 0f; camF.Normalize();
        Vector3 camR = _camera.transform.right; camR.y = 0f; camR.Normalize();
        Vector3 targetWorldDir = (camR * d.x + camF * d.y).normalized;

        // A zero direction means a fresh press, so snap. At 540 deg/s a 45-degree keyboard jump
        // takes about 0.08 s and a 90-degree one about 0.17 s.
        if (_smoothedWorldDir == Vector3.zero)
        {
            _smoothedWorldDir = targetWorldDir;
        }
        else
        {
            // A max magnitude delta of 0 keeps the direction unit length.
            _smoothedWorldDir = Vector3.RotateTowards(
                _smoothedWorldDir,
                targetWorldDir,
                directionSmoothSpeed * Mathf.Deg2Rad * Time.deltaTime,
                0f
            );
        }

        // Smoothly move the reach toward the distance implied by stick magnitude.
        float rawDistance = Mathf.Lerp(baseMoveDistance, maxMoveDistance, mag);
        _smoothedDistance = Mathf.MoveTowards(_smoothedDistance, rawDistance, distanceSmoothSpeed * Time.deltaTime);

        // Intended reach. Movement perpendicular to screen-vertical is foreshortened by the
        // isometric camera, so side movement is scaled to *look* the same as up/down.
        float horizAlignment = Mathf.Abs(Vector3.Dot(_smoothedWorldDir, camF)); // 0 = pure side, 1 = pure vertical
        // With the defaults, pure sideways 2.75 m becomes 2.75 * 0.65 ≈ 1.79 m. A 45-degree
        // diagonal (alignment ≈ 0.707) scales by ≈ 0.90.
        float intendedReach = _smoothedDistance * Mathf.Lerp(sideReachScale, 1f, horizAlignment);

        // ---- Wall-aware reach --------------------------------------------------
        // Raycast the intended direction along the NavMesh (doorways are open mesh, so they
        // are NOT blocked) and clamp the carrot to just shy of the hit, so it always sits
        // near real floor instead of snapping onto a stray patch beyond a wall.
        Vector3 feetPos = transform.position;
        Vector3 intendedTarget = feetPos + _smoothedWorldDir * intendedReach;

        float effectiveReach = intendedReach;
        bool wallClamped = false;
        Vector3 blockedNormal = Vector3.zero;
        // Raycast only when the agent is on the mesh. Otherwise the full intended reach is used.
        if (_navAgent != null && _navAgent.isOnNavMesh
            && NavMesh.Raycast(feetPos, intendedTarget, out NavMeshHit rayHit, NavMesh.AllAreas))
        {
            // With the defaults, a hit at 1.0 m gives 0.75 m. A hit at 0.4 m gives 0.15 m, floored
            // to 0.35 m, which places the carrot nearer the wall than the margin.
            effectiveReach = Mathf.Max(minClampedDistance, rayHit.distance - wallMargin);
            wallClamped = true;
            blockedNormal = rayHit.normal;
            blockedNormal.y = 0f;
        }

        // Sample the final clamped candidate. Flat radius first; only fall back to the taller
        // vertical-friendly radius when the raycast was clamped (possibly by a slope).
        Vector3 clampedTarget = feetPos + _smoothedWorldDir * effectiveReach;
        // No mesh near the carrot: skip this frame and leave the current destination untouched.
        if (!NavMesh.SamplePosition(clampedTarget, out NavMeshHit hit, navMeshSampleRadius, NavMesh.AllAreas))
            return;
        Vector3 candidateTarget = hit.position;
        bool usedSlope = false;
        // The taller-radius probe runs around the unclamped target and only after a clamp.
        if (wallClamped && NavMesh.SamplePosition(intendedTarget, out NavMeshHit slopeHit, slopeSampleRadius, NavMesh.AllAreas))
        {
            // The rescued point must lie beyond the clamped reach to count as a slope continuation.
            Vector3 d2 = slopeHit.position - transform.position;
            Vector3 flatD = new Vector3(d2.x, 0f, d2.z);
            // The 0.1 m tolerance stops a point sitting at the clamp itself from counting as
            // beyond it.
            bool pastWall = flatD.magnitude > effectiveReach + 0.1f;
            // Heading check rejects the taller probe sliding sideways across the wall and landing on
            // its top face. A real slope point is AHEAD, so it sits near-parallel to the input.
            bool headingOk = flatD.sqrMagnitude > 0.0001f
                && Vector3.Angle(flatD.normalized, _smoothedWorldDir) <= slopeHeadingTolerance;
            if (pastWall && headingOk)
            {
                candidateTarget = slopeHit.position;
                usedSlope = true;
            }
        }

        // Wall slide: if the wall substantially blocked us, project the input onto the wall plane
        // and use that direction when it reaches clearly further than the clamped carrot.
        if (enableWallSlide && wallClamped && !usedSlope && effectiveReach < intendedReach * slideTriggerFraction
            && blockedNormal.sqrMagnitude > 0.001f)
        {
            // Removing the component into the wall leaves the part of the heading that runs along
            // it.
            Vector3 slide = Vector3.ProjectOnPlane(_smoothedWorldDir, blockedNormal.normalized);
            slide.y = 0f;
            // Presses within about 6 degrees of straight into the wall project to less than 0.1 m.
            // These are skipped rather than given an arbitrary slide direction.
            if (slide.sqrMagnitude > 0.01f)
            {
                slide.Normalize();
                float slideDist = intendedReach;
                if (NavMesh.Raycast(feetPos, feetPos + slide * slideDist, out NavMeshHit sHit, NavMesh.AllAreas))
                    slideDist = Mathf.Max(minClampedDistance, sHit.distance - wallMargin);

                // With the default gain, a clamped reach of 0.5 m needs a slide reach above 0.75 m
                // before the slide carrot is used.
                if (slideDist > effectiveReach + slideMinGain
                    && NavMesh.SamplePosition(feetPos + slide * slideDist, out NavMeshHit sHit2,
                           navMeshSampleRadius, NavMesh.AllAreas))
                {
                    candidateTarget = sHit2.position;
                }
            }
        }

        // ---- Hysteresis / placement decision -----------------------------------
        bool needsFreshAgentTarget = Time.time - _lastPlacementTime >= minRepathInterval;
        // With autoBraking off the agent would park at the carrot. A new one is forced as it
        // nears, still respecting the minimum interval.
        bool forceRepath = _navAgent != null
                           && _navAgent.hasPath
                           && _navAgent.remainingDistance <= _navAgent.stoppingDistance + pathRefreshDistance
                           && needsFreshAgentTarget;

        // Treat "no prior target" as "always significant".
        bool noPriorTarget = !_hasPlacedTarget;
        // Sentinels that count every change as significant when there is no prior target.
        float distDelta = noPriorTarget ? float.MaxValue : Vector3.Distance(_lastPlacedTarget, candidateTarget);
        float dirDeltaDeg = noPriorTarget ? 180f : Vector3.Angle(_lastPlacedDir, _smoothedWorldDir);
        // Longer cooldown while the candidate stays roughly the same in direction and distance.
        float requiredCooldown = (!noPriorTarget && dirDeltaDeg <= sameVectorAngleThreshold && distDelta <= sameVectorDistanceThreshold)
            ? longCooldown : shortCooldown;

        // Any one condition is enough to place a new carrot.
        bool shouldUpdate = false;
        if (noPriorTarget)
        {
            shouldUpdate = true;
        }
        else
        {
            if (forceRepath) shouldUpdate = true;
            if (distDelta >= minTargetDistance && needsFreshAgentTarget) shouldUpdate = true;
            // Direction changes are significant — repath immediately, bypassing the hard minimum interval.
            if (dirDeltaDeg >= significantAngleDegrees) shouldUpdate = true;
            if (Time.time - _lastPlacementTime >= requiredCooldown) shouldUpdate = true;
        }

        if (!shouldUpdate)
            return;

        // The agent is warped onto mesh within 2 m. If none is found, nothing is placed this
        // frame.
        if (_navAgent != null && !_navAgent.isOnNavMesh)
        {
            // Nav mesh can be baked after Awake for scene-local agents.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit agentHit, 2f, NavMesh.AllAreas))
                _navAgent.Warp(agentHit.position);
            else
                return;
        }

        if (!IsFinite(candidateTarget))
        {
            return;
        }

        // The returned task is discarded. The placement history is recorded at once, whatever the
        // move later does.
        _agentController.MoveAgent(candidateTarget, default).Forget();
        _lastPlacedTarget = candidateTarget;
        _lastPlacedDir = _smoothedWorldDir;
        _hasPlacedTarget = true;
        _lastPlacementTime = Time.time;
    }

    /// <summary>
    /// Ends steering and coasts to a stop point that the agent can physically reach, rather than
    /// halting abruptly.
    /// </summary>
    private void StopSteering()
    {
        if (!_isSteering)
            return;

        _isSteering = false;
        _smoothedWorldDir = Vector3.zero;

        // Release: place the stop point where the agent will actually come to rest, ahead of
        // the NavMeshAgent's current velocity. Restore autoBraking first so the stop runs in
        // its normal (non-steering) mode.
        if (_navAgent != null)
            _navAgent.autoBraking = _cachedAutoBraking;

        Vector3 flatVelocity = _navAgent != null ? _navAgent.velocity : Vector3.zero;
        flatVelocity.y = 0f;
        // Below about 0.1 m/s no stop point is placed, and the agent keeps its current
        // destination.
        if (flatVelocity.sqrMagnitude > 0.01f)
        {
            // Minimum physical stopping distance the agent needs to brake to zero from its current
            // speed (v^2 / 2a). The stop point must be at least this far ahead, or the agent keeps
            // sliding past it.
            float speed = flatVelocity.magnitude;
            float travelAccel = _navAgent != null ? Mathf.Max(_navAgent.acceleration, 0.01f) : 8f;
            // Multipliers below 1 are treated as 1, so release never brakes softer than travel.
            float stopAccel = travelAccel * Mathf.Max(stopBrakingMultiplier, 1f);
            // No boost: brake at the agent's own configured acceleration (stopAccel
            // already resolves to travelAccel when stopBrakingMultiplier <= 1).
            bool boosting = _navAgent != null && stopBrakingMultiplier > 1f;
            if (boosting)
            {
                // Remembered so the next steering start restores normal acceleration.
                _cachedAcceleration = travelAccel;
                _navAgent.acceleration = stopAccel;
            }

            // At 4 m/s with acceleration 8 boosted to 24, the stop needs 16 / 48 ≈ 0.33 m. Adding
            // the 0.15 margin gives 0.48, which the 0.5 floor raises to 0.5 m.
            float physicalStop = (speed * speed) / (2f * stopAccel);
            float stopAhead = Mathf.Max(stopAheadDistance, physicalStop + stopAheadMargin);

            // Contact stop: find the nearest other character along the travel direction and cap
            // the stop distance so this character's body stops short of it. The cap only ever
            // SHORTENS the stop.
            float roomAhead = GetRoomAheadBeforeCharacter(flatVelocity.normalized);
            if (roomAhead < stopAhead)
            {
                // The 0.05 m slack treats near-equal room as no room. A cleared target lets the
                // next press place immediately.
                if (roomAhead <= physicalStop + 0.05f)
                {
                    // No room to brake: stop the agent directly.
                    _agentController.StopAgent();
                    _hasPlacedTarget = false;
                    return;
                }
                stopAhead = roomAhead;
            }

            // Sample radius for the stop point. If nothing lies within it, no stop point is
            // placed.
            const float movingHeadroom = 1f;
            if (NavMesh.SamplePosition(transform.position + flatVelocity.normalized * stopAhead, out NavMeshHit hit,
                    movingHeadroom, NavMesh.AllAreas))
            {
                _agentController.MoveAgent(hit.position, default).Forget();
                _lastPlacedTarget = hit.position;
                _hasPlacedTarget = true;
                _lastPlacementTime = Time.time;
            }
        }
    }

    /// <summary>
    /// Distance along dir before this body's clearance circle touches another active agent. Returns
    /// float.MaxValue when none lies ahead. Example: radii 0.5 + 0.5 plus 0.8 space gives a
    /// clearance of 1.8. An agent 3 m ahead and 1 m to the side leaves 3 − √(3.24 − 1) ≈ 1.5 m.
    /// </summary>
    private float GetRoomAheadBeforeCharacter(Vector3 dir)
    {
        float room = float.MaxValue;
        float ownRadius = _agentController.GetRadius();
        Vector3 origin = transform.position;
        IReadOnlyList<AgentController> agents = AgentController.ActiveAgents;
        for (int i = 0; i < agents.Count; i++)
        {
            AgentController other = agents[i];
            if (other == null || other == _agentController) continue;

            Vector3 toOther = other.transform.position - origin;
            toOther.y = 0f;
            float along = Vector3.Dot(toOther, dir);
            // Agents beside or behind can't be run into by this heading.
            if (along <= 0f) continue;

            float clearance = ownRadius + other.GetRadius() + stopPersonalSpace;
            float lateralSq = toOther.sqrMagnitude - along * along;
            float clearanceSq = clearance * clearance;
            if (lateralSq >= clearanceSq) continue;

            // Already inside the clearance: no room, not a negative distance.
            float gap = Mathf.Max(0f, along - Mathf.Sqrt(clearanceSq - lateralSq));
            if (gap < room) room = gap;
        }
        return room;
    }

    /// <summary>
    /// Sends the agent to an explicit point, cancelling steering without a release stop. Ignored
    /// under the same blocks as steering and when the point has no nearby mesh.
    /// </summary>
    public void PlaceWaypointAt(Vector3 worldPos)
    {
        if (InputBlocked || !IsControllable)
            return;

        if (!NavMesh.SamplePosition(worldPos, out NavMeshHit hit, navMeshSampleRadius, NavMesh.AllAreas))
            return;

        if (_navAgent != null && !_navAgent.isOnNavMesh)
        {
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit agentHit, 2f, NavMesh.AllAreas))
                return;
            _navAgent.Warp(agentHit.position);
        }

        // StopSteering is avoided here because its release stop point would override this
        // destination.
        if (_isSteering && _navAgent != null)
        {
            _navAgent.autoBraking = _cachedAutoBraking;
            _isSteering = false;
        }

        _agentController.MoveAgent(hit.position, default).Forget();

        _lastPlacedTarget = hit.position;
        _lastPlacedDir = Vector3.zero;
        _hasPlacedTarget = true;
        _lastPlacementTime = Time.time;

        _smoothedDistance = baseMoveDistance;
        _smoothedWorldDir = Vector3.zero;
    }

    /// <summary>
    /// Replaces the list, including runners added by RegisterDialogueRunner. This overload finds
    /// only active objects.
    /// </summary>
    public void ScanForRunners()
    {
        _runners.Clear();
        _runners.AddRange(FindObjectsByType<DialogueRunner>(FindObjectsSortMode.None));
    }

    /// <summary>
    /// Registers a runner immediately without waiting for a rescan, e.g. one spawned mid-scene.
    /// Safe to call repeatedly; duplicates are skipped.
    /// </summary>
    public void RegisterDialogueRunner(DialogueRunner runner)
    {
        if (runner != null && !_runners.Contains(runner))
            _runners.Add(runner);
    }

    /// <summary>
    /// The reference list is checked first, then a case-insensitive name substring. Empty entries
    /// are skipped because an empty substring would match every name.
    /// </summary>
    private bool IsBlockingRunner(DialogueRunner runner)
    {
        if (nonBlockingRunners != null)
        {
            for (int i = 0; i < nonBlockingRunners.Length; i++)
            {
                if (nonBlockingRunners[i] == runner) return false;
            }
        }

        if (nonBlockingRunnerNames != null && nonBlockingRunnerNames.Length > 0)
        {
            string goName = runner.gameObject.name;
            for (int i = 0; i < nonBlockingRunnerNames.Length; i++)
            {
                string entry = nonBlockingRunnerNames[i];
                if (string.IsNullOrEmpty(entry)) continue;
                if (goName.IndexOf(entry, System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// First reason (if any) that would make steering be refused or ineffective.
    /// </summary>
    private string GetBlockReason()
    {
        for (int i = 0; i < _runners.Count; i++)
        {
            DialogueRunner runner = _runners[i];
            if (runner == null) continue;
            if (runner.IsDialogueRunning && IsBlockingRunner(runner))
            {
                return $"blocked by running DialogueRunner '{runner.gameObject.name}'" +
                       $" (scene '{runner.gameObject.scene.name}', node '{runner.Dialogue?.CurrentNode}')";
            }
        }

        if (!IsControllable)
            return "Character.IsControlled() is false - InputHandler never assigned (or dismissed) this character";

        if (_controls == null || !_controls.Player.enabled)
            return "PlayerControls 'Player' action map is disabled";

        // Only reported when no camera has ever been cached either, which matches when Update
        // gives up.
        if (Camera.main == null && _camera == null)
            return "no Camera.main in scene";

        if (_navAgent == null || !_navAgent.enabled)
            return "NavMeshAgent is disabled";

        if (!_navAgent.isOnNavMesh)
            return "NavMeshAgent is not on the NavMesh";

        if (!_agentController.enabled)
            return "AgentController is disabled";

        return "";
    }

    /// <summary>
    /// Logs only on change, including the return to an empty reason.
    /// </summary>
    private void ReportBlockReason(string reason)
    {
        if (reason == _lastBlockReason) return;
        _lastBlockReason = reason;

        if (reason.Length > 0) ConDebug.LogWarning($"{name} InputPatch: steering ignored - {reason}.");
        else ConDebug.Log($"{name} InputPatch: steering available.");
    }

    /// <summary>
    /// Rejects NaN and infinite components before they reach the agent.
    /// </summary>
    private static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
