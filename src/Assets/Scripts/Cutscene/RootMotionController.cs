/*
 * Ties a NavMeshAgent's path to an Animator. While the agent has a path, Update turns the gap
 * between the agent's planned position and the transform into a smoothed local velocity that
 * drives the "move" and "locomotion" parameters, and pulls the transform back when the two drift
 * apart. AnimatorUpdate writes the animator's root position to the transform and the agent. Awake
 * logs an error, disables the component and destroys it, so Update doesn't run.
 */
using UnityEngine;
using UnityEngine.AI;

public class RootMotionController : AgentController
{
    [SerializeField] private float _maxSpeed = 2f;

    [SerializeField] private float _magnitudeMod;

    [SerializeField]
    private Transform _trackingTarget;

    private NavMeshAgent _agent;
    private Animator _animator;
    private AnimatorHandler _animatorHandler;

    private Vector2 _smoothDeltaPosition;
    private Vector2 _velocity;
    private float _magnitude;

    private bool _reachedEnd = false;
    
    private void Awake()
    {
        Debug.LogError("Deprecated script, don't use it!");
        enabled = false;
        Destroy(this);
    }

    private void DisableFunctionality()
    {
        enabled = false;
    }

    public Transform GetTrackingTarget()
    {
        return _trackingTarget;
    }

    private void Update()
    {
        if (_agent.hasPath)
        {
            SynchronizeAnimatorAndAgent();
        }
    }

    public void SetStoppingDistance(float dst)
    {
        _agent.stoppingDistance = dst;
    }

     public void AnimatorUpdate()
    {
        var p = _animator.rootPosition;

        // Keeps the agent's height, so only the animator's horizontal root motion is applied.
        p.y = _agent.nextPosition.y;
        transform.position = p;

        _agent.nextPosition = p;
    }

    // synchronize animator and agent
    private void SynchronizeAnimatorAndAgent()
    {
        Vector3 worldDeltaPosition = _agent.nextPosition - transform.position;
        worldDeltaPosition.y = 0;
        
        float dx = Vector3.Dot(transform.right, worldDeltaPosition);
        float dy = Vector3.Dot(transform.forward, worldDeltaPosition);
        Vector2 deltaPosition = new Vector2(dx, dy);
        
        // Blend factor over a 0.1 s window: at 60 fps deltaTime ≈ 0.0167 gives about 0.17, so each
        // frame moves a sixth of the way toward the new delta.
        float smooth = Mathf.Min(1, Time.deltaTime / 0.1f);
        _smoothDeltaPosition = Vector2.Lerp(_smoothDeltaPosition, deltaPosition, smooth);
        _velocity = _smoothDeltaPosition / Time.deltaTime;
        
        if (_agent.remainingDistance <= _agent.stoppingDistance)
        {
            // Inside the stopping distance the speed scales down linearly, e.g. 0.25 left of a 0.5
            // stopping distance halves it.
            _velocity = Vector2.Lerp(Vector2.zero, _velocity, _agent.remainingDistance / _agent.stoppingDistance);
        }

        _magnitude = Mathf.Lerp(_magnitude, Mathf.Clamp(_velocity.magnitude, 0, _maxSpeed), smooth);
        // Once set, _reachedEnd stays true until MoveAgent clears it, so "move" stays false even
        // if the magnitude rises again.
        if(_agent.remainingDistance <= _agent.stoppingDistance) _reachedEnd = true;
        var move = _magnitude > _magnitudeMod && !_reachedEnd;

        _animator.SetBool("move", move);
        _animator.SetFloat("locomotion", _magnitude);

        if (worldDeltaPosition.magnitude > _agent.radius / 2f)
        {
            transform.position = Vector3.Lerp(_animator.rootPosition, _agent.nextPosition, smooth);
        }
    }

    // allows another script to give a new movement orders
    public void MoveAgent(Vector3 destination)
    {
        Debug.Log("Setting new destination for " + gameObject.name);
        _agent.SetDestination(destination);
        _reachedEnd = false;
    }

    public bool HasPath() => _agent.hasPath;
}
