/*
 * In debug mode, forces the assigned director and clothing manager objects on and sets the
 * interaction's debugPass flag; otherwise it destroys the GameObject in Awake.
 */
using UnityEngine;

public class DebugClothingChapter : MonoBehaviour
{
	[SerializeField] private bool _Debug;

	[SerializeField] private Director _tempDirector;
	[SerializeField] private ClothingChapterManager _tempClothingManager;
	[SerializeField] private ConditionalInteraction _conditionalInteraction;

	void Awake()
	{
		if (!_Debug)
		{
			// This removes the whole GameObject, not just this component.
			Destroy(this.gameObject);
		}
		else
		{
			if (_tempDirector != null)
			{
				_tempDirector.enabled = true;
				_tempDirector.gameObject.SetActive(true);
			}
			
			if (_tempClothingManager != null)
			{
				_tempClothingManager.enabled = true;
				_tempClothingManager.gameObject.SetActive(true);
			}

			if (_conditionalInteraction != null)
			{
				_conditionalInteraction.debugPass = true;
			}
		}
	}
}
