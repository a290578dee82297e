/*
 * Keeps the attached interactable switched off until the light switch reports the lights off and
 * the inventory has reported at least the configured number of picked-up items, then turns it on
 * and disables this component. Start waits for the interactable's own Start, turns it off and
 * subscribes to the light switch. The inventory is subscribed only on the first lights-off event,
 * so items picked up before then are not counted. Both handlers run CheckConditions, which
 * unsubscribes from both sources once it is satisfied.
 */
using System.Collections.Generic;
using UnityEngine;

// Activates the interactable once the lights are switched off and the player has picked up enough items.
[RequireComponent(typeof(Interactable))]
public class StartSecurityInteractable : MonoBehaviour
{
    private Interactable _interactable;

    [Header("Components to subscribe")]
    [SerializeField] 
    private Inventory _inventory;
    [SerializeField]
    private LightSwitch _lightSwitch;

    [Header("Settings")]
    [SerializeField, Tooltip("How many items should the player pick up before the interactable activates")]
    private int _NOpickedUpItems;

    private int _pickedUpItems;
    private bool _lightsOff;
    /// <summary>
    /// Guards against adding the inventory handler a second time when the lights go off again.
    /// </summary>
    private bool _inventorySubscribed;

    // Start is called before the first frame update
    async void Start()
    {
        _interactable = GetComponent<Interactable>();

        // make sure interactable finished its start first.
        await Yarn.Unity.YarnTask.WaitUntil(() =>
        {
            return _interactable.didStart;
        });

        // turn the interaction off
        _interactable.TurnOffInteractable();

        if (_lightSwitch != null)
        {
            _lightSwitch.onLightSwitch += OnLightSwitch;
        }
    }

    public void OnPickedUpItems(List<ItemID.ID> items)
    {
        // Adds the size of each reported batch; e.g. batches of 3 and then 2 give 5.
        _pickedUpItems += items.Count;

        CheckConditions();
    }

    public void OnLightSwitch(bool light)
    {
        _lightsOff = !light;

        // The subscription is kept even if the lights come back on, so items picked up after that
        // still count.
        if (_lightsOff && _inventory != null && !_inventorySubscribed)
        {
            _inventory.onPickedUpItems += OnPickedUpItems;
            _inventorySubscribed = true;
        }

        CheckConditions();
    }

    private void CheckConditions()
    {
        if (_pickedUpItems >= _NOpickedUpItems & _lightsOff)
        {
            if (_inventory != null)
            {
                // Both handlers are removed before turning the interactable on so later events
                // cannot run this check again.
                _inventory.onPickedUpItems -= OnPickedUpItems;
            }

            if (_lightSwitch != null)
            {
                _lightSwitch.onLightSwitch -= OnLightSwitch;
            }

            _interactable.TurnOnInteractable();
            enabled = false;
        }
    }

    /// <summary>
    /// Unsubscribes here too for the case where the conditions were never met.
    /// </summary>
    private void OnDestroy()
    {
        if (_inventory != null)
        {
            _inventory.onPickedUpItems -= OnPickedUpItems;
        }

        if (_lightSwitch != null)
        {
            _lightSwitch.onLightSwitch -= OnLightSwitch;
        }
    }
}// StartSecurityInteractable
