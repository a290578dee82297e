/*
 * Exposes Yarn dialogue commands that drive scene characters: teleporting, walking, turning,
 * approaching another character, and controlling animation, running, follow behaviour and
 * interactability. OnStart builds two name lookups before calling base.OnStart. One maps the child
 * transforms of the points container by GameObject name; the other maps AgentControllers by each
 * MovableAgent's yarnTag. Every command then resolves its string arguments through these
 * dictionaries, mostly behind CheckIfAgentPresent, which also adds the Player-tagged object on
 * first use. Commands with a wait flag either await the movement or animation task or start it and
 * return at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Yarn.Unity;

public class AgentEvents : YarnEvents
{
    /// <summary>
    /// Only the direct children of this object become destinations, keyed by their GameObject
    /// names, so those names must be unique or OnStart throws on the duplicate key.
    /// </summary>
    [SerializeField] private GameObject _pointsContainer;
    /// <summary>
    /// Each entry contributes its yarnTag as the name Yarn commands use and its agent as the
    /// controller; two entries with the same yarnTag make OnStart throw.
    /// </summary>
    [SerializeField] private MovableAgent[] _movableAgentsRef;

    /// <summary>
    /// Lower bound for the moveToAgent stopping distance; GetInteractionStoppingDistance takes the
    /// larger of this and the radius-based gap.
    /// </summary>
    [SerializeField] private float _interactionStopppingDistance = 1f;

    [SerializeField]
    [Tooltip("Free space (m) kept between two characters' bodies when moveToAgent " +
        "brings them together. The stopping distance is never shorter than both NavMesh " +
        "radii plus this gap, so characters don't end up touching even in scenes where " +
        "the stopping distance above is set low.")]
    private float _minConversationGap = 1.1f;

    /// <summary>
    /// Filled in OnStart from the points container, and extended at run time by RotateAgent, which
    /// stores agents' and the Player's transforms under their names.
    /// </summary>
    private Dictionary<string, Transform> _pointsDictionary;
    /// <summary>
    /// Filled in OnStart; CheckIfAgentPresent and MoveAgentToAgent add Player entries when first
    /// needed, and a value is null when its MovableAgent has no agent assigned.
    /// </summary>
    private Dictionary<string, AgentController> _agentsDictionary;

    /// <summary>
    /// Yarn Spinner binds each command's arguments by position to the generic parameter types, so
    /// each registration's type list must match the handler's parameters in order.
    /// </summary>
    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0) return;
        foreach (DialogueRunner dr in _dialogueRunners)
		{
            dr.AddCommandHandler<string, string>("teleport", TeleportAgent);
            dr.AddCommandHandler<string, string, bool, bool, float, bool>("move", MoveAgent);
            dr.AddCommandHandler<string, string, bool, bool, float>("rotate", RotateAgent);
            dr.AddCommandHandler<string, string, bool, bool>("moveToAgent", MoveAgentToAgent);
            dr.AddCommandHandler<string>("stop", StopAgent);
            dr.AddCommandHandler<string>("forbidRunning", ForbidRunning);
            dr.AddCommandHandler<string>("enableRunning", EnableRunning);
            dr.AddCommandHandler<string>("resumeBehaviour", ResumeBehaviour);
            dr.AddCommandHandler<string>("startFollow", StartFollowBehaviour);
            dr.AddCommandHandler<string, string, int, float, bool>("changeAnimationLayer", ChangeAnimationLayer);
            dr.AddCommandHandler<string, string, bool>("setAnimationBool", SetAnimationBool);
            dr.AddCommandHandler<string, bool>("toggleInteractable", ToggleInteractableOnAgent);
            dr.AddCommandHandler<string, string, bool>("setAnimationTrigger", SetAnimationTrigger);
        }
    }

    /// <summary>
    /// Removes exactly the names added in RegisterEvents; a command added there but not listed here
    /// would stay bound on the runner.
    /// </summary>
    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0) return;
        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.RemoveCommandHandler("teleport");
            dr.RemoveCommandHandler("move");
            dr.RemoveCommandHandler("rotate");
            dr.RemoveCommandHandler("moveToAgent");
            dr.RemoveCommandHandler("stop");
            dr.RemoveCommandHandler("forbidRunning");
            dr.RemoveCommandHandler("enableRunning");
            dr.RemoveCommandHandler("resumeBehaviour");
            dr.RemoveCommandHandler("startFollow");
            dr.RemoveCommandHandler("changeAnimationLayer");
            dr.RemoveCommandHandler("setAnimationBool");
            dr.RemoveCommandHandler("toggleInteractable");
            dr.RemoveCommandHandler("setAnimationTrigger");

        }
    }

    /// <summary>
    /// Either guard disables the component and returns before base.OnStart is called; on success
    /// both dictionaries exist before base.OnStart runs.
    /// </summary>
    protected override void OnStart()
    {
        if (_pointsContainer == null)
		{
            ConDebug.LogWarning("Agent events are missing points container with move to points.");
            this.enabled = false;
            return;
		}

        if (_movableAgentsRef.Length == 0)
		{
            Debug.LogError("Agent events are missing movable agents.");
            this.enabled = false;
            return;
        }

        _pointsDictionary = new Dictionary<string, Transform>();
        _agentsDictionary = new Dictionary<string, AgentController>();

        foreach (Transform point in _pointsContainer.transform)
        {
            _pointsDictionary.Add(point.gameObject.name, point);
        }

        foreach (MovableAgent agent in _movableAgentsRef)
        {
            // Add throws on a repeated yarnTag; a null agent is stored as null and caught later by
            // the handlers that check for it.
            _agentsDictionary.Add(agent.yarnTag, agent.agent);
        }

        base.OnStart();
    }

    /// <summary>
    /// Checks run in order: agent name known, destination name known, then both values non-null;
    /// any failure logs and leaves the agent where it is.
    /// </summary>
    public void TeleportAgent(string agentName, string destinationName)
	{
        if (!CheckIfAgentPresent(agentName)) return;
        if (!_pointsDictionary.ContainsKey(destinationName))
		{
            ConDebug.LogWarning("Agent events handler doesn't have destination " + destinationName + " registered.");
            return;
        }

        AgentController agent = _agentsDictionary[agentName];
        Transform destination = _pointsDictionary[destinationName];

        if (agent == null)
        {
            ConDebug.LogError("Agent " + agentName + " is not assigned in Agent Events");
            return;
        }

        if (destination == null)
        {
            ConDebug.LogError("Destination " + destinationName + " is not under move points, so AgentEvents couldn't find it.");
            return;
        }

        //NavMeshAgents need to be disabled during teleportation.
        agent.enabled = false;
        agent.transform.position = destination.transform.position;
        agent.transform.rotation = destination.transform.rotation;
        agent.enabled = true;
    }

    /// <summary>
    /// startInterval at or below zero means no delay. With startInterval 2 the delay is exactly 2 s
    /// without randomStart, and anywhere from 0 to 2 s with it.
    /// </summary>
    public async YarnTask MoveAgent(string agentName, string destinationName, bool shouldWait, bool resumeBehaviour, float startInterval = -1, bool randomStart = false)
    {
        if (!CheckIfAgentPresent(agentName)) return;
        if (!_pointsDictionary.ContainsKey(destinationName))
        {
            ConDebug.LogWarning("Agent events handler doesn't have destination " + destinationName + " registered.");
            return;
        }

        AgentController agent = _agentsDictionary[agentName];
        Transform destination = _pointsDictionary[destinationName];

        if (agent == null)
        {
            ConDebug.LogError("Agent " + agentName + " is not assigned in Agent Events");
            return;
        }

        if (destination == null)
        {
            ConDebug.LogError("Destination " + destinationName + " is not under move points, so AgentEvents couldn't find it.");
            return;
        }

        // Local function capturing the validated agent and destination; both call sites below pass
        // no token, so it runs with the default token.
        async YarnTask Move(CancellationToken token = default)
        {
            //No need to do this thread sleep if we are awaiting move to point, so check if it's wait to do it asynchronously without blocking another part of code or not.
            if (startInterval > 0)
            {
                float interval = startInterval;
                if (randomStart) interval = Random.Range(0, startInterval);
                ConDebug.Log($"Starting after random interval... {interval}.");
                await YarnTask.Delay(System.TimeSpan.FromSeconds(interval), token);  
            }

            // Skips the move when cancellation was requested during the start delay.
            if (!token.IsCancellationRequested)
                await agent.MoveAgentAndPauseAnyBehaviour(destination.position, destination.rotation, resumeBehaviour, true, 0.33f, token, false);
            
        }

        // With shouldWait the Yarn command completes only after the agent arrives, holding the
        // dialogue; otherwise the task is started and MoveAgent returns while the agent is still
        // walking.
        if (shouldWait)
		{
            ConDebug.LogWarning("Waiting for moving and rotating. " + agentName);

            //Basically waiting for the task to finish...
            await Move();
        }
		else
		{
            ConDebug.Log("Not waiting on " + agent.name + "...");
            //Just start the task and let it run, wait for it asynchronously.
            Move();
        }
    }

    /// <summary>
    /// rotateTo may name a move point, an agent's yarnTag or the literal Player; agent and Player
    /// targets are cached as points before the rotating agent itself is checked.
    /// </summary>
    public async YarnTask RotateAgent(string agentName, string rotateTo, bool shouldWait, bool resumeBehaviour, float startInterval = -1)
    {
        //Rotating towards another agent or the player: register their transform as a point.
        if (!_pointsDictionary.ContainsKey(rotateTo))
        {
            if (_agentsDictionary.ContainsKey(rotateTo))
            {
                // Once stored, later teleport or move commands using this name also resolve to
                // this agent's transform.
                _pointsDictionary[rotateTo] = _agentsDictionary[rotateTo].transform;
            }
            else if (rotateTo == "Player")
            {
                // Only reached when rotateTo is neither a point nor an agent; if no Player-tagged
                // object exists nothing is stored and the warning below fires.
                GameObject player = GameObject.FindGameObjectWithTag("Player");
                if (player != null)
                {
                    _pointsDictionary[rotateTo] = player.transform;
                }
            }
        }

        if (!CheckIfAgentPresent(agentName)) return;
        if (!_pointsDictionary.ContainsKey(rotateTo) && !_agentsDictionary.ContainsKey(rotateTo))
        {
            ConDebug.LogWarning("Agent events handler doesn't have destination " + rotateTo + " registered.");
            return;
        }

        AgentController agent = _agentsDictionary[agentName];
        Transform rotateToTransform = null;  

        if (_pointsDictionary.ContainsKey(rotateTo))
        {
            rotateToTransform = _pointsDictionary[rotateTo];
        }
        else if (_agentsDictionary.ContainsKey(rotateTo))
        {
            rotateToTransform = _agentsDictionary[rotateTo].transform;
        }

        if (rotateToTransform == null)
        {
            ConDebug.LogError("Destination " + rotateTo + " is not under move points, so AgentEvents couldn't find it.");
            return;
        }

        ConDebug.Log($"Rotating agent {agent.name} towards {rotateToTransform.name} at {rotateToTransform.position}...");

        // The target's position is read when Rotate runs, after any delay: with startInterval 1.5,
        // a moving target is passed where it is 1.5 s later. There is no random start or token
        // here, unlike Move.
        async YarnTask Rotate()
        {
            //No need to do this thread sleep if we are awaiting move to point, so check if it's wait to do it asynchronously without blocking another part of code or not.
            if (startInterval > 0)
            {
                await YarnTask.Delay(System.TimeSpan.FromSeconds(startInterval));
            }

            await agent.RotateAgentAndPauseAnyBehaviour(rotateToTransform.position, resumeBehaviour);
        }

        if (shouldWait)
        {
            ConDebug.LogWarning("Waiting for moving and rotating. " + agentName);

            //Basically waiting for the task to finish...
            await Rotate();
        }
        else
        {
            ConDebug.Log("Not waiting on " + agent.name + "...");
            //Just start the task and let it run, wait for it asynchronously.
            Rotate();
        }
    }

    /// <summary>
    /// The lowercase name player is resolved here from the Player-tagged object, while
    /// CheckIfAgentPresent resolves Player with a capital, so each spelling is cached under its own
    /// key.
    /// </summary>
    public async Task MoveAgentToAgent(string agentToMove, string agentDest, bool shouldWait, bool resumeBehaviour)
    {
        if (!_agentsDictionary.ContainsKey(agentToMove) && agentToMove == "player")
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null && player.GetComponent<AgentController>() != null)
            {
                _agentsDictionary[agentToMove] = player.GetComponent<AgentController>();
            }
        }

        if (!_agentsDictionary.ContainsKey(agentDest) && agentDest == "player")
        {
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null && player.GetComponent<AgentController>() != null)
            {
                _agentsDictionary[agentDest] = player.GetComponent<AgentController>();
            }
        }

        // Both names must resolve; the mover is checked first, so a missing destination agent is
        // only reported when the mover is known.
        if (!CheckIfAgentPresent(agentToMove)) return;
        if (!CheckIfAgentPresent(agentDest)) return;

        AgentController agentMover = _agentsDictionary[agentToMove];

        Transform agentDestTransform = _agentsDictionary[agentDest] != null ? _agentsDictionary[agentDest].transform : null;

        if (agentDestTransform == null)
        {
            ConDebug.LogError(name + " couldn't find " + agentDest + " in scene.");
            return;
        }

        if (agentMover == null)
        {
            ConDebug.LogError("Agent " + agentToMove + " is not assigned in Agent Events");
            return;
        }

        float interactionStoppingDistance = GetInteractionStoppingDistance(agentMover, _agentsDictionary[agentDest]);

        if (shouldWait)
        {
            ConDebug.LogWarning("Waiting for moving and rotating. " + agentToMove);
            // The destination agent's position and rotation are read once here, so the mover is
            // not retargeted if that agent moves afterwards.
            await agentMover.MoveAgentAndPauseAnyBehaviour(agentDestTransform.position, agentDestTransform.rotation, resumeBehaviour, false, interactionStoppingDistance);
        }
        else
        {
            ConDebug.Log("Not waiting on " + agentToMove + "...");
            // Started without await, so MoveAgentToAgent completes immediately and the dialogue
            // continues during the walk.
            agentMover.MoveAgentAndPauseAnyBehaviour(agentDestTransform.position, agentDestTransform.rotation, resumeBehaviour, false, interactionStoppingDistance);
        }
    }

    /// <summary>
    /// Example: radii 0.4 and 0.5 with the default gap 1.1 give 2.0, and Max with the default 1
    /// returns 2.0; if _interactionStopppingDistance is 3, the result is 3.
    /// </summary>
    private float GetInteractionStoppingDistance(AgentController mover, AgentController target)
    {
        float minimumGap = GetAgentRadius(mover) + GetAgentRadius(target) + _minConversationGap;
        return Mathf.Max(_interactionStopppingDistance, minimumGap);
    }

    /// <summary>
    /// A missing controller counts as zero radius, so the gap then depends on the other agent and
    /// _minConversationGap alone.
    /// </summary>
    private static float GetAgentRadius(AgentController agent)
    {
        return agent != null ? agent.GetRadius() : 0f;
    }

    public void StopAgent(string agentName)
    {
        if (!CheckIfAgentPresent(agentName)) return;
        _agentsDictionary[agentName].StopAgent();
    }

    public void ResumeBehaviour(string agentName)
    {
        if (!CheckIfAgentPresent(agentName)) return;
        // GetComponent returns only the first matching component, so an agent with several is
        // resumed through one of them.
        Behaviour behavior = _agentsDictionary[agentName].GetComponent<Behaviour>();
        if (behavior == null)
        {
            ConDebug.LogWarning("Agent " + agentName + " doesn't have any behaviour to resume.");
            return;
        }

        behavior.ToggleBehaviour(true);
    }

    public async YarnTask ChangeAnimationLayer(string agentName, string layerName, int value, float time, bool wait = false)
    {
        if (!CheckIfAgentPresent(agentName)) return;

        // With wait the command lasts as long as the layer weight change over time; without it the
        // change starts and the command returns.
        if (wait)
        {
            await _agentsDictionary[agentName].SetAnimationLayerWeight(layerName, value, time);
        }
        else _agentsDictionary[agentName].SetAnimationLayerWeight(layerName, value, time);
    }

    public void SetAnimationBool(string agentName, string boolName, bool value)
    {
        if (!CheckIfAgentPresent(agentName)) return;
        _agentsDictionary[agentName].SetAnimationBool(boolName, value);
    }

    public async YarnTask SetAnimationTrigger(string agentName, string triggerName, bool waitForReturn)
    {
        if (!CheckIfAgentPresent(agentName)) return;

        AgentController agent = _agentsDictionary[agentName];

        agent.SetAnimationTrigger(triggerName);

        if (waitForReturn)
        {
            // Without this first wait, an agent still in an Idle-tagged state when the trigger is
            // set would satisfy the second wait at once, before the triggered animation plays.
            await YarnTask.WaitUntil(() => !agent.CheckAnimatorStateTag("Idle"));
            // Completes once the animator is back in an Idle-tagged state; if the animation never
            // leaves or never returns to such a state, the command keeps waiting.
            await YarnTask.WaitUntil(() => agent.CheckAnimatorStateTag("Idle"));
        }
    }

    public void StartFollowBehaviour(string agentName)
    {
        if (!CheckIfAgentPresent(agentName)) return;

        SimpleFollow behavior = _agentsDictionary[agentName].GetComponent<SimpleFollow>();

        if (behavior == null)
        {
            ConDebug.LogWarning("Agent " + agentName + " doesn't have any simple follow behaviour to resume.");
            return;
        }
        ConDebug.Log("Agent " + agentName + " is following.");
        behavior.ToggleBehaviour(true);
    }

    public void ForbidRunning(string agentName)
    {
        if (!CheckIfAgentPresent(agentName)) return;

        _agentsDictionary[agentName].ForbidRunning();
    }

    public void EnableRunning(string agentName)
    {
        if (!CheckIfAgentPresent(agentName)) return;

        _agentsDictionary[agentName].EnableRunning();
    }

    public void ToggleInteractableOnAgent(string agentName, bool toggle)
    {
        if (!CheckIfAgentPresent(agentName)) return;

        Interactable interactable = _agentsDictionary[agentName].GetComponent<Interactable>();

        if (interactable == null)
        {
            ConDebug.LogError("Agent " + agentName + " doesn't seem to have an Interactable component to deactivate.");
            return;
        }

        if (toggle) interactable.TurnOnInteractable();
        else interactable.TurnOffInteractable();
    }

    /// <summary>
    /// Only key presence is tested, so a key holding a null controller still returns true;
    /// TeleportAgent and MoveAgent check the value for null afterwards. The Player entry is added
    /// from the Player-tagged object's AgentController on first request and reused later.
    /// </summary>
    private bool CheckIfAgentPresent(string agentName)
    {
        if (!_agentsDictionary.ContainsKey(agentName))
        {
            if (agentName == "Player")
            {
                var player = GameObject.FindGameObjectWithTag("Player")?.GetComponent<AgentController>();
                if (player == null)
                {
                    ConDebug.LogWarning(name + ", AgentEvents: Couldnt find Player in scene.");
                    return false;
                }
                else _agentsDictionary["Player"] = player;
            }
            else
            {
                ConDebug.LogWarning(name + ", AgentEvents: Couldnt find agent " + agentName + " in scene. Did you forget to assign them in the inspector?");
                return false;
            }
        }
        return true;
    }
}
