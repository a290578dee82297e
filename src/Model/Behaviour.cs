/*
 * Base component that can be switched on and off and needs an AgentController on the same
 * GameObject. Awake looks it up; if none is found, it logs an error and turns itself off.
 */
using UnityEngine;

public abstract class Behaviour : MonoBehaviour
{
    [SerializeField] private bool _behaviourOn;

    private AgentController _controller;

    public bool BehaviourOn
    {
        get => _behaviourOn;
        // Every write, including ResetBehaviour, goes through the virtual UpdateBehaviour, so
        // overrides react to each toggle.
        internal set => UpdateBehaviour(value);
    }

    public AgentController Controller => _controller;

    private void Awake()
    {
        SetUpBehaviour();
    }

    internal virtual void SetUpBehaviour()
    {
        if (Controller == null)
        {
            _controller = GetComponent<AgentController>();
        }

        if (Controller == null)
        {
            ConDebug.LogError($"Behaviour couldn't find an agent controller!");
            BehaviourOn = false;
        }
    }

    public virtual void ToggleBehaviour(bool toggle)
    {
        BehaviourOn = toggle;
    }

    internal virtual void UpdateBehaviour(bool val)
    {
        ConDebug.Log($"Updating behaviour to {val} on {name}");
        _behaviourOn = val;
    }

    public virtual void ResetBehaviour()
    {
        BehaviourOn = true;
    }

}
