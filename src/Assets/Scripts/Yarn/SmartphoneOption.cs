using System;
using TMPro;
using UnityEngine;

public class SmartphoneOption : MonoBehaviour
{
    [SerializeField]
    TMP_Text _textView;
    
    public string Text
    {
        get => _textView != null ? _textView.text : string.Empty;
        set
        {
            if (_textView != null)
                _textView.text = value;
        }
    }

    // This is the method that is called when the player clicks the option
    public Action OnClick { get; internal set; }

    /// <summary>
    /// Runs whatever OnClick the presenter set; nothing happens while it is unset.
    /// </summary>
    public void OnClicked()
    {
        OnClick?.Invoke();
    }
}
