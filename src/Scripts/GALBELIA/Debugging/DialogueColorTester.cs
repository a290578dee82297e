/*
 * Shows one sample line per character in that character's dialogue colour, cloning the assigned
 * text field until there is one field per list entry. Start seeds the field list with the assigned
 * field, and RegenerateColors can run again later, reusing earlier clones and creating only the
 * shortfall.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class DialogueColorTester : MonoBehaviour
{
	[SerializeField] private TMP_Text _textField;
	private List<TMP_Text> _textFields;
	
	[SerializeField] private List<CharacterScriptableObject> _chars;
	
	// Start is called before the first frame update
	private void Start()
	{
		_textFields = new List<TMP_Text>();
		_textFields.Add(_textField);
		
		if (_textField == null)
		{
			ConDebug.LogError("Missing assigned text field!");
			return;
		}
		
		RegenerateColors();
	}

	public void RegenerateColors()
	{
		ConDebug.Log("regenerating...");
		if (_chars != null && _chars.Count > 0)
		{
			if (_textFields.Count < _chars.Count)
			{
				// Example: 4 characters and 1 field gives 3 clones, and a second call with the
				// same list clones none.
				int missingFields = _chars.Count - _textFields.Count;
				ConDebug.Log($"Generating {missingFields} text fields...");
				for (int i = 0; i < missingFields; i++)
				{
					GameObject newField = Instantiate(_textField.gameObject);
					newField.transform.SetParent(_textField.transform.parent, false);
					// Clones take sibling indices 2, 3, … under the original's parent, in creation
					// order.
					newField.transform.SetSiblingIndex(2 + i);
					_textFields.Add(newField.GetComponent<TMP_Text>());
				}
			}
			
			for (int i = 0; i < _chars.Count; i++)
			{
				_textFields[i].text = $"{_chars[i].id}";
				_textFields[i].text += $" - Some default text to see how it will look.";
				_textFields[i].color = _chars[i].dialogueColor;
			}
		}
	}
}
