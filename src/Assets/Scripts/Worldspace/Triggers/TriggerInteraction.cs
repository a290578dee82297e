/*
 * Invokes a serialized UnityEvent when an object tagged Player enters this trigger, and can fire
 * only once and then destroy its game object.
 */
using UnityEngine;
using UnityEngine.Events;

public class TriggerInteraction : MonoBehaviour
{
    #region unity events
    [SerializeField]
    private UnityEvent _triggerEvent;
    #endregion

    [SerializeField]
    private bool _destroyAfterInteracting;

    private bool _interacted;

    private void Awake()
    {
        // A null event disables the component at startup.
        if (_triggerEvent == null)
        {
            ConDebug.LogError("Trigger interaction has no interaction to trigger. Disabling...");
            enabled = false;
            return;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_destroyAfterInteracting && _interacted) { return; } // if destrycafterinteracting once, then ignore continouted collider drizzle

        ConDebug.Log("Entered " + other.name);
        if (other.CompareTag("Player"))
        {
            if (_triggerEvent != null)
            {
                // Destroy is deferred to the end of the frame, so this flag is what blocks further
                // entries within that frame.
                _interacted = true;
                ConDebug.Log("player entered, trigger interaction.");
                _triggerEvent.Invoke();

                if (_destroyAfterInteracting)
                {
                    Destroy(gameObject);
                }
            }
        }
    }
}
