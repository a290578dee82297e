/*
 * Fills one chat bubble with a line's text and the speaker's name, and tints either the bubble or
 * the name with the speaker's dialogue color, depending on the chosen setting. It then activates
 * the bubble and, if a CanvasFader sits on the same object, awaits its fade-in. Start only logs
 * missing references and caches the fader.
 */
using System.Threading;
using Unity.VisualScripting;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Yarn.Unity;
using Yarn.Markup;


public class SmartphoneChatBubble : MonoBehaviour
{
    [SerializeField]
    private Image _bubbleBackground;

    [SerializeField]
    private TMP_Text _textView;

    [SerializeField]
    private TMP_Text _nameView;

    private CanvasFader _canvasFader;
    
    public TMP_Text TextView => _textView;
    
    private void Start()
    {
        if (_textView == null)
        {
            ConDebug.LogError(this.name + ", SmartphoneChatBubble is missing text view.");
        }

        if (_nameView == null)
        {
            ConDebug.LogError(this.name + ", SmartphoneChatBubble is missing name view.");
        }

        if (_bubbleBackground == null)
        {
            ConDebug.LogWarning(this.name + ", SmartphoneChatBubble is missing bubble background.");
        }
        
        _canvasFader = GetComponent<CanvasFader>();
    }

    /// <summary>
    /// Returns at once without showing anything when there is no text view. The token is only
    /// handed to the fade; the text, name and colors are set before it is used.
    /// </summary>
    public async YarnTask ShowText(string text, Character character, SmartphonePresenter.SmartphoneColorSetting colorSettings, CancellationToken token = default)
    {
        if (_textView == null)
        {
            // We can't deliver our content, so complete immediately
            return;
        }

        // Use our text view to show our text
        _textView.text = text;
        
        // An empty localized name leaves the name view unchanged.
        if (_nameView != null && character != null && character.GetLocalizedName().Length > 0)
        {
            _nameView.text = character.GetLocalizedName();
        }

        // With no character there is no color to read, so the setting is forced to None and the
        // switch below changes nothing. This also keeps both color cases from reading a null
        // character.
        if (character == null)
        {
            colorSettings = SmartphonePresenter.SmartphoneColorSetting.None;
        }
        
        // Apply character colors
        switch (colorSettings)
        {
            case SmartphonePresenter.SmartphoneColorSetting.ChangeBubbleColor:
                if (_bubbleBackground != null)
                {
                    _bubbleBackground.color = character.GetDialogueColor();
                }

                break;
            case SmartphonePresenter.SmartphoneColorSetting.ChangeNameColor:
                if (_nameView != null)
                {
                    _nameView.color = character.GetDialogueColor();
                }

                break;
        }
        
        // Enable ourselves.
        gameObject.SetActive(true);

        // If we have a CanvasFader set up, use it to
        // fade in
        if (_canvasFader == null)
        {
            // Start may not have run yet when this is called, for instance on a bubble that was
            // created inactive, so the fader is looked up here as well.
            _canvasFader = GetComponent<CanvasFader>();
        }
        
        if (_canvasFader != null)
        {
            ConDebug.Log("Fading...");
            await _canvasFader.FadeCanvasGroup(fadeTo: true, instant: false, token: token);
        }
    }
}
