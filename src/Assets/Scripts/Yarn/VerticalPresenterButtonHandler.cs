using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Yarn;
using Yarn.Markup;
using Yarn.Unity;
using Yarn.Unity.ActionMarkupHandlers;
using Yarn.Unity.Attributes;

/// <summary>
/// Shows the continue button only while a line is on screen: during the typewriter a click hurries
/// the line, and after the line completes a click requests the next line.
/// </summary>
public class VerticalPresenterButtonHandler : ActionMarkupHandler
{
    [MustNotBeNull]
    [SerializeField] private Button _continueButton;

    // There is a debug log waring the user if this is null.
    [MustNotBeNullWhen(nameof(_continueButton), "A DialogueRunner must be provided for the continue button to work.")]
    [SerializeField]
    private DialogueRunner _dialogueRunner;

    [MustNotBeNull]
    [SerializeField] private LayoutElement _layoutElement;

    private void Start()
    {
        if (_continueButton == null)
        {
            ConDebug.LogWarning(("The _continueButton is null, is it not connected in the inspector?", this));
            return;
        }
        // The button stays hidden until the first line is prepared.
        ToggleButton(false);
    }

    // IMarkupHandler interface

    /// Called when the Dialogue View recieves a line and is about to
    /// start presenting it.
    public override void OnPrepareForLine(MarkupParseResult line, TMP_Text text)
    {
        // Make sure we have a continue button assigned so we can add a button listener to it
        // During typewriter the player can click on the continue button to skip to the end of the lin
        if (_continueButton == null)
        {
            ConDebug.LogWarning(("The _continueButton is null, is it not connected in the inspector?", this));
            return;
        }
        ToggleButton(true);

        // This hurry-up listener stays attached until OnLineDisplayComplete or OnLineWillDismiss
        // removes all listeners.
        _continueButton!.onClick.AddListener(() =>
        {
            if (_dialogueRunner == null)
            {
                ConDebug.LogWarning(("Continue button was clicked, but _dialogueRunner is null!", this));
                return;
            }

            _dialogueRunner. RequestHurryUpLine();
        });
    }

    /// <summary>
    /// Called with no argument, this hides the button. Without a layout element only the button
    /// changes; with one, its object is deactivated as well.
    /// </summary>
    private void ToggleButton(bool toggle = false)
    {
        if (_continueButton == null) return;
        _continueButton.interactable = toggle;
        _continueButton.enabled = toggle;

        if (_layoutElement == null) return;
        _layoutElement.enabled = toggle;
        _layoutElement.gameObject.SetActive(toggle);
    }

    /// Called when a line is displayed with the Dialogue View, after the
    /// typewriter has started.
    public override void OnLineDisplayBegin(MarkupParseResult line, TMP_Text text) { }

    public override YarnTask OnCharacterWillAppear(int currentCharacterIndex, MarkupParseResult line,
        CancellationToken cancellationToken) {
        return YarnTask.CompletedTask;
    }


    /// Called when a line is completed with the Dialogue View, after the
    /// typewriter has stopped.
    public override void OnLineDisplayComplete()
    {
        // Make sure we have a continue button assigned so we can add a button listener to it
        if (_continueButton == null)
        {
            ConDebug.LogWarning(("The _continueButton is null, is it not connected in the inspector?", this));
            return;
        }

        // Set the continue button to interactable so its usable to the player and then remove all previous listeners that were added when starting the line.
        // Typewriter is done, the player can now click continue to move onto the next line.
        ToggleButton(true);
        // Clearing first means a single click cannot both hurry the current line and request the
        // next one.
        _continueButton.onClick.RemoveAllListeners();
        _continueButton.onClick.AddListener(() =>
        {
            if (_dialogueRunner == null)
            {
                ConDebug.LogWarning(("Continue button was clicked, but _dialogueRunner is null!", this));
                return;
            }

            _dialogueRunner.RequestNextLine();
        });
    }

    /// Called when the current line is about to be dismissed, either because
    /// we are about to move to the next line, or because the conversation is
    /// completing.
    public override void OnLineWillDismiss()
    {
        // Make sure we have a continue button assigned so we can remove all the button listeners.
        if (_continueButton == null)
        {
            return;
        }
        _continueButton.onClick.RemoveAllListeners();
        // The button stays hidden between lines until the next OnPrepareForLine.
        ToggleButton();
    }
}
