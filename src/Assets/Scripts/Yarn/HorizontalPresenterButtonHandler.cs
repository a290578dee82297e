using System.Collections.Generic;
using System.Threading;
using Unity.VisualScripting;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Yarn;
using Yarn.Unity;
using Yarn.Markup;
using Yarn.Unity.Attributes;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

/// <summary>
/// While a line is typing, the continue button and the skip action request hurry-up. Once display
/// completes, they request the next line.
/// </summary>
public class HorizontalPresenterButtonHandler : ActionMarkupHandler
{    [SerializeField]
    Button _continueButton;
    
    [MustNotBeNull("A DialogueRunner must be provided for the continue button to work.")]
    [SerializeField]
    DialogueRunner _dialogueRunner;
    
    [Tooltip("Select action that will act as skip")]
    [SerializeField] private InputActionReference _skipAction;  // the action in the inputactions set up to be able to react to Enter

    public override Yarn.Unity.YarnTask OnCharacterWillAppear(int currentCharacterIndex, Yarn.Markup.MarkupParseResult line, CancellationToken cancellationToken)
    {
        return YarnTask.CompletedTask;
    }

    public override void OnLineDisplayBegin(MarkupParseResult line, TMP_Text text)
    {
    }

    public override void OnLineDisplayComplete()
    {
        ToggleButton(true);
        
        // Continue button
        if (_continueButton != null)
        {
            // OnPrepareForLine added a hurry-up listener without clearing. Clearing here leaves
            // only the advance listener.
            _continueButton.onClick.RemoveAllListeners();
            _continueButton.onClick.AddListener(delegate
            {
                if (_dialogueRunner == null)
                {
                    ConDebug.LogWarning(($"Continue button was clicked, but {nameof(_dialogueRunner)} is null!", this));
                    return;
                }
                
                _dialogueRunner.RequestNextLine();
            });
        }
        
        // Enter press
        if (_skipAction != null)
        {
            // Moves the skip action from hurry-up to next line. Removing a handler that was never
            // added is a no-op for C# events.
            _skipAction.action.performed -= OnHurryUpLinePerformed;  // Try to unsubscribe first, to be cleaner
            _skipAction.action.performed += OnSkipLinePerformed;    // Then subscribe, don't know how to do a subscribeonce thingie
        }
        
        
    }

    public override void OnLineWillDismiss()
    {
        // Continue button
        if (_continueButton != null)
        {
            _continueButton.onClick.RemoveAllListeners();
            ToggleButton(false);
        }
        
        // Enter press
        if (_skipAction != null)
        {
            // Both handlers are removed so no input handler outlives the line.
            _skipAction.action.performed -= OnHurryUpLinePerformed;
            _skipAction.action.performed -= OnSkipLinePerformed;
        }
    }

    public override void OnPrepareForLine(MarkupParseResult line, TMP_Text text)
    {
        ToggleButton(true);
        
        // Continue button
        if (_continueButton != null)
        {
            _continueButton.onClick.AddListener(delegate
            {
                if (_dialogueRunner == null)
                {
                    ConDebug.LogWarning(($"Continue button was clicked, but {nameof(_dialogueRunner)} is null!", this));
                    return;
                }
                
                _dialogueRunner.RequestHurryUpLine();
            });
        }
        
        if (_skipAction != null) // Enter press
        {
            // Added once per line and removed in OnLineDisplayComplete or OnLineWillDismiss.
            _skipAction.action.performed += OnHurryUpLinePerformed;
        }
    }

    private void OnHurryUpLinePerformed(InputAction.CallbackContext ctx)
    {
        // Check if the mouse is over the skip button
        if (IsMouseOverSkipButton())
        {
            return; // Ignore this action if over the skip button
        }
        
        _dialogueRunner?.RequestHurryUpLine();
    }
    
    private void OnSkipLinePerformed(InputAction.CallbackContext ctx)
    {
        // Check if the mouse is over the skip button
        if (IsMouseOverSkipButton())
        {
            return; // Ignore this action if over the skip button
        }
        
        _dialogueRunner?.RequestNextLine();
    }
    
    /// <summary>
    /// Raycasts the pointer's current position against the UI. It is true if any hit carries the
    /// "SkipButton" tag, so input over that button is left to the button's own click.
    /// </summary>
    private bool IsMouseOverSkipButton()
    {
        var pointerEventData = new PointerEventData(EventSystem.current)
        {
            position = Pointer.current.position
            .ReadValue()
        };

        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerEventData, results);

        foreach (var result in results)
        {
            if (result.gameObject.CompareTag("SkipButton")) // Tag on the skip button!
                return true;
        }

        return false;
    }
    
    void Start()
    {
        // With no button there is nothing to hide, so Start stops after warning.
        if (_continueButton == null)
        {
            ConDebug.LogWarning(($"The {nameof(_continueButton)} is null, is it not connected in the inspector?", this));
            return;
        }

        ToggleButton(false);
    }

    void ToggleButton(bool toggle)
    {
        // When a line completes, show the continue button.
        if (_continueButton == null)
        {
            return;
        }
        // Interactable and active state always change together.
        _continueButton.interactable = (toggle == true);
        _continueButton.gameObject.SetActive(toggle);
    }
}
