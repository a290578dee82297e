/*
 * Copies the inspector security toggles onto the guard and the watched-action component in Awake,
 * but only when on is set and the build is a debug build; otherwise those targets keep their own
 * values.
 */
using UnityEngine;

public class DebugSettings : MonoBehaviour
{
	[Header("References")]
	[SerializeField] private SecurityGuard _secGuard; 
	[SerializeField] private DialogueAndAction _playerWatched;
	public bool on = true;
	
	[Header("Security")]
	public bool securityReprimandsRunning = true;
	public bool securityReprimandsInventory = true;
	
	void Awake()
	{
		if (on && Debug.isDebugBuild)
		{
			if (_secGuard != null)
				_secGuard._reprimandRunningTarget = securityReprimandsRunning;

			if (_playerWatched != null)
				_playerWatched.actionWatched = securityReprimandsInventory;
		}
	}
}
