/*
 * An NPC that follows a NavMeshAgent target. It repaths only once the target is moving and well
 * beyond the follow distance, and can turn itself to face the target. It can also listen for game
 * state changes and step to one side of the target when player control is disabled.
 * UpdateBehaviour decides whether the agent or this script controls rotation.
 */
using UnityEngine;
using UnityEngine.AI;
using Yarn.Unity;
using Yarn.Unity.Attributes;

[RequireComponent(typeof(AgentController))]
public class SimpleFollow : Behaviour
{
    [SerializeField, Tooltip("Target this AI will follow")]
    private NavMeshAgent _target;
    [SerializeField, Tooltip("The distance from the target.")]
    private float _distance = 5f;
    [SerializeField, Tooltip("Should the follower face its target")]
    private bool _faceTarget;
    [SerializeField, ShowIf(nameof(_faceTarget))]
    private float _turnRate = 100f;
    [SerializeField]
    private bool _walkUpToTargetWhenDisabledControl;
    [SerializeField, Tooltip("How far next to the target should this agent stand")]
    private float _horizontalDstFromTarget = 2f;

    private void Start()
    {
        // Subscribes only when the flag is set; OnDestroy unsubscribes either way, and removing a
        // handler that was never added does nothing.
        if (_walkUpToTargetWhenDisabledControl)
        {
            GameStateMachine gameStateMachine = FindFirstObjectByType<GameStateMachine>();
            if (gameStateMachine != null)
            {
                gameStateMachine.onGameStateChanged += WalkUpToTargetOnDisabledControl;
            }
        }

        UpdateBehaviour(BehaviourOn);
        if (_target == null)
        {
            ConDebug.LogWarning("Missing target from object " + name);
            UpdateBehaviour(false);
            return;
        }
    }

    private void OnDestroy()
    {
        GameStateMachine gameStateMachine = FindFirstObjectByType<GameStateMachine>();
        if (gameStateMachine != null)
        {
            gameStateMachine.onGameStateChanged -= WalkUpToTargetOnDisabledControl;
        }
    }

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
            // For example, with _distance 5 the guard repaths only while the target has a path and
            // is more than 7.5 units away, and it holds still between 5 and 7.5.
            if (_target.hasPath && Vector3.Distance(transform.position, _target.transform.position) > (_distance * 1.5))
            {
                Controller.MoveAgent(_target.transform.position).Forget();
            }
            if (_faceTarget)
            {
                Vector3 targetDirection = (_target.transform.position - transform.position);
                // The step size is equal to speed times frame time.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(targetDirection), Time.deltaTime * _turnRate);
            }
        }
    }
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
        // When facing the target and switched on, the agent's own rotation is turned off so the
        // manual rotation in Update takes effect; in every other case the agent rotates itself.
        Controller.ToggleUpdateRotation(_faceTarget ? !val : true);

    }

    /// <summary>
    /// Called when the game's control is disabled, used to make the security guard 
    /// walk up to the player next to the player character.
    /// </summary>
    public async void WalkUpToTargetOnDisabledControl(GameStateMachine.GameState state)
    {
        if (!BehaviourOn || _target == null)
        {
            return;
        }

        if (state != GameStateMachine.GameState.DisabledControl)
        {
            return;
        }

        // The integer form of Random.Range excludes the upper bound, so this gives 0 or 1 with
        // equal chance.
        var left = Random.Range(0, 2) == 0;

        // Converts a sideways offset in the target's local space to a world point; for example, 2
        // puts the spot two units to the target's left or right.
        var newPos = _target.transform.TransformPoint(new Vector3((left ? -1 : 1) * _horizontalDstFromTarget, 0f, 0f));

        Controller.SetStoppingDistance(0.33f);

        Controller.MoveAgent(newPos).Forget();

        // Waits until the guard is within 0.33 of the spot or the target starts a new path, then
        // restores the normal stopping distance.
        await YarnTask.WaitUntil(() => (Vector3.Distance(newPos, transform.position) <= 0.33f || _target.hasPath));

        Controller.SetStoppingDistance(_distance);
    }
}
