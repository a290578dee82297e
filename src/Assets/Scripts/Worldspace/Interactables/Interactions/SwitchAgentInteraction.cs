/*
 * Lets an interaction hand player input over to an agent. Start fills in any reference left
 * unassigned, using the first InputHandler in the scene and the AgentController on this object,
 * and it logs an error and stops if a lookup fails. Interact then passes the agent to the input
 * handler's AssignAgent.
 */
using UnityEngine;

public class SwitchAgentInteraction : Interaction
{
    [SerializeField, Tooltip("If left empty, auto assigned.")]
    private InputHandler _inputHandler;
    [SerializeField, Tooltip("If left empty, auto assign agent on object.")]
    private AgentController _agent;

    private void Start()
    {
        // Populate references.
        if (_inputHandler == null)
        {
            _inputHandler = FindFirstObjectByType<InputHandler>();

            if (_inputHandler == null)
            {
                ConDebug.LogError("SwitchAgentInteraction on objec " + gameObject.name + " couldn't find any InputHandlers in scene.");
                // Returning here skips the agent lookup, so an unassigned agent stays null and
                // Interact does nothing.
                return;
            }
        }

        if (_agent == null)
        {
            _agent = GetComponent<AgentController>();

            if (_agent == null)
            {
                ConDebug.LogError("SwithcAgentInteraction on object " + gameObject.name + " couldn't find an Agent Controller on the object. Did you forget to assign it?");
                return;
            }
        }
    }

    public override void Interact()
    {
        if (_inputHandler == null || _agent == null) { return; } // silent return, got logged in Start

        _inputHandler.AssignAgent(_agent);
    }
}// SwitchAgentInteraction
