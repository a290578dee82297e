using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;

public class LightSwitchToInteraction : MonoBehaviour, IResettable
{
	[SerializeField] private UnityEvent _reaction;
	[SerializeField] private UnityEvent _resetReaction;
	[SerializeField] private LightSwitch _switch;
	[SerializeField] private DialogueInteraction _interaction;
	[SerializeField] private UnityEvent _aftermath;

	/// <summary>
	/// Replaced on every StartInteraction, so ResetObject only cancels the most recent run. It is
	/// nulled once a cancelled run starts cleaning up, so a later reset skips the cancel.
	/// </summary>
	private System.Threading.CancellationTokenSource _interactionToken;

	public ResetPriority GetPriority()
	{
		return ResetPriority.High;
	}

	public YarnTask ResetObject()
	{
		if (_interactionToken != null)
		{
			ConDebug.LogWarning("Cancelling lights.");
			_interactionToken.Cancel();
		}
		return YarnTask.CompletedTask;
	}

	/// <summary>
	/// Fire-and-forget: callers cannot await it. Cancellation is checked only after the flicker, so
	/// a reset during the dialogue does not stop it or the aftermath.
	/// </summary>
	public async void StartInteraction()
	{
		_interactionToken = new System.Threading.CancellationTokenSource();

		_reaction?.Invoke();

		// Flicker off lights, but allow this step to be cancelled.
		if (_switch != null)
		{
			await _switch.FlickerOffLights(_interactionToken.Token);
		}

		// If we were cancelled in the middle of flickering,
		// make sure the lights are fully reset so they don't stay partially off.
		if (_interactionToken.IsCancellationRequested)
		{
			ConDebug.LogWarning("Cancelled in the middle of turning off lgihts!");

			_resetReaction?.Invoke();
			// Cleared before awaiting ResetLights, so a reset arriving during that await does not
			// cancel a finished token again.
			_interactionToken = null;
			// Ensure the switch returns to its starting state even though
			// the interaction was cancelled while the lights were turning off.
			await _switch.ResetLights();
			return;
		}

		if (_interaction != null)
		{
			_interaction.Interact();
			// Wait for the dialogue to start and finish as usual when not cancelled.
			await _interaction.WaitForDialogueToStart();
			await _interaction.WaitForDialogueToFinish();
		}

		_aftermath?.Invoke();
	}
}
