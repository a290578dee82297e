/*
 * Switches between two interactions by time: Interact plays the main one, and plays the secondary
 * one instead while a cooldown is active. The cooldown lasts _cdInSeconds and starts either from
 * Interact, when _startCDAutomatically is set, or when other code calls ActivateCooldown.
 */
using UnityEngine;
using Yarn.Unity;

public class CooldownInteraction : Interaction
{
    [SerializeField]
    [Tooltip("Main interaction played first.")]
    private Interaction _mainInteraction;
    
    [SerializeField]
    [Tooltip("Secondary interaction played when main is on cooldown.")]
    private Interaction _secondaryInteraction;
    
    [SerializeField]
    [Tooltip("Should the cd start when main interaction is played? If false, it will be started from code elsewhere")]
    private bool _startCDAutomatically;
    
    [SerializeField] private float _cdInSeconds = 30f;

    private bool _onCD;
    
    public override void Interact()
    {
        if (_onCD)
        {
            if (_secondaryInteraction != null)
                _secondaryInteraction.Interact();
            else
                ConDebug.LogError("Cooldown interaction " + gameObject.name + " is missing secondary interaction.");
        }
        else
        {
            // The cooldown flag is set before the main interaction runs; with the default 30
            // seconds, any Interact in the next 30 seconds goes to the secondary.
            if (_startCDAutomatically)
                ActivateCooldown().Forget();
            
            if (_mainInteraction != null)
                _mainInteraction.Interact();
            else 
                ConDebug.LogError("Cooldown interaction " + gameObject.name + " is missing main interaction.");
        }
    }

    /// <summary>
    /// Sets the flag at once and clears it after the delay, so awaiting this finishes when the
    /// cooldown ends.
    /// </summary>
    public async YarnTask ActivateCooldown()
    {
        _onCD = true;
        ConDebug.LogWarning("Started cooldown on " + name + ".");
        await YarnTask.Delay(System.TimeSpan.FromSeconds(_cdInSeconds));
        ConDebug.LogWarning("Finished cooldown on " + name + ".");
        _onCD = false;
    }
}
