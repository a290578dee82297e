using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.UI;
using Yarn.Markup;
using Yarn.Unity;
using Yarn.Unity.Attributes;

/// <summary>
/// Shows options as pooled OptionItem views under the vertical layout group. It presents no lines
/// of its own.
/// </summary>
public class HorizontalOptionsPresenter : DialoguePresenterBase
{
    [SerializeField]
    List<ActionMarkupHandler> eventHandlers = new();
    [SerializeField]
    CanvasFader _canvasFader;
    [SerializeField]
    [MustNotBeNull]
    VerticalLayoutGroup _verticalLayoutGroup;
    private List<OptionItem> _optionViews = new List<OptionItem>();
    
    [SerializeField]
    [Tooltip("If assigned, remove the old line when removing options")]
    TMP_Text _lastLineText;
    
    [MustNotBeNull]
    [SerializeField]
    OptionItem _optionViewPrefab;

    void Start()
    {
        if (_canvasFader != null)
        {
            // We start off having our entire canvas faded out
            _canvasFader.FadeCanvasGroup(fadeTo: false, instant: true).Forget();
        }

        if (eventHandlers != null)
        {
            ActionMarkupHandlers.AddRange(eventHandlers);
        }
    }
    
    // hide options panel when conversation is over
    public override async YarnTask OnDialogueCompleteAsync()
    {
        if (_canvasFader != null)
        {
            // Wait for our fade transition to finish before proceeding
            await _canvasFader.FadeCanvasGroup(fadeTo: false, instant: false);
        }
    }

    // show options panel when conversation starts
    public override async YarnTask OnDialogueStartedAsync()
    {
        if (_canvasFader != null)
        {
            // Wait for our fade transition to finish before proceeding
            await _canvasFader.FadeCanvasGroup(fadeTo: true, instant: false);
        }
    }

    // Don't have any lines in this presenter
    public override YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        return YarnTask.CompletedTask;
    }

    public override async YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions, CancellationToken cancellationToken)
    {
        // Ensure that we have enough option views to show these
        // lines. (If we have too many, that's OK - we'll just
        // disable the ones we don't use.)
        while (dialogueOptions.Length > _optionViews.Count)
        {
            // The pool only ever grows. Views beyond the current option count stay inactive,
            // either from creation or from the last hide.
            var newItem = CreateNewOptionView();

            if (newItem != null)
            {
                _optionViews.Add(newItem);
            }
            else
            {
                Debug.LogWarning($"Unable to create option views!");
                return await DialogueRunner.NoOptionSelected;
            }
        }

        // cue player to make a selection
        foreach (var handler in ActionMarkupHandlers)
        {
            // Markup handlers only ever see the first option's text and the first view's text
            // component, never the other options.
            handler.OnPrepareForLine(dialogueOptions[0].Line.Text, _optionViews[0].GetComponentInChildren<TMPro.TMP_Text>());
        }
        
        // The method we're currently running will continue to run while
        // the player chooses an option, as a form of asynchronous
        // operation. When the player picks an option, this completion
        // source will complete and let us continue.
        var selectedOptionCompletionSource = new YarnTaskCompletionSource<DialogueOption>();

        // This linked source is cancelled either by the caller's token or after a pick, which ends
        // the watcher below and the views' completionToken.
        var completionCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        async YarnTask SendCancellationToken()
        {
            await YarnTask.WaitUntilCanceled(completionCancellationSource.Token);

            // Only a caller cancellation resolves the selection with null. The local Cancel after
            // a pick also lands here, but the result is already set, so TrySetResult does nothing.
            if (cancellationToken.IsCancellationRequested)
            {
                selectedOptionCompletionSource.TrySetResult(null);
            }
        }

        SendCancellationToken().Forget();
        
        foreach (var handler in ActionMarkupHandlers)
        {
            handler.OnLineDisplayBegin(dialogueOptions[0].Line.Text, _optionViews[0].GetComponentInChildren<TMPro.TMP_Text>());
        }
            
        // Set up all of the option views
        for (int i = 0; i < dialogueOptions.Length; i++)
        {
            var optionView = _optionViews[i];
            var option = dialogueOptions[i];

            // Set the button text to the text of the provided
            // option
            optionView.gameObject.SetActive(true);
            optionView.Option = option;
            // Every active view shares one completion source, so the first pick wins and later
            // TrySetResult calls are ignored.
            optionView.OnOptionSelected = selectedOptionCompletionSource;
            optionView.completionToken = completionCancellationSource.Token;
            
            // When the button is clicked, the asynchronous option
            // selection completes, allowing us to continue running and
            // finish delivering the selection to Dialogue.

        }
        
        foreach (var handler in ActionMarkupHandlers)
        {
            handler.OnLineDisplayComplete();
        }

        // Focus goes to the highlighted active view, else the first active one. For example, with
        // views 0 to 2 active and 1 highlighted, view 1 is selected.
        var theindex = -1;
        for (int i = 0; i < _optionViews.Count; i++)
        {
            if (!_optionViews[i].isActiveAndEnabled) continue;
            if (_optionViews[i].IsHighlighted)
            {
                theindex = i;
                break;
            }
            if (theindex == -1)
            {
                theindex = i;
            }
        }
        if (theindex > -1)
        {
            _optionViews[theindex].Select();
        }
        
        // Wait until an option is picked
        var completedTask = await selectedOptionCompletionSource.Task;

        // Cancel before Dispose so the watcher task finishes and the views see the token
        // cancelled.
        completionCancellationSource.Cancel();
        completionCancellationSource.Dispose();

        // Unity's == null is true for destroyed objects, so if the views were torn down during the
        // wait, the UI cleanup is skipped and the pick is returned.
        if (_optionViews == null || _optionViews[0] == null)
        {
            return completedTask;
        }
        
        // Hide all of the option buttons.
        foreach (var optionView in _optionViews)
        {
            optionView.gameObject.SetActive(false);
        }

        if (_lastLineText != null)
        {
            _lastLineText.text = "";
        }

        foreach (var handler in ActionMarkupHandlers)
        {
            handler.OnLineWillDismiss();
        }

        // Lets one frame pass after hiding before the result goes back to the runner.
        await YarnTask.Yield();
        
        // Now we're done (there is no continuation after showing
        // options, because the selected option directly ran a node
        // or stopped the dialogue)

        if (cancellationToken.IsCancellationRequested)
        {
            // A caller cancellation overrides any pick.
            return await DialogueRunner.NoOptionSelected;
        }
        
        return completedTask;
    }
    
    /// <summary>
    /// Returns null when the prefab or layout group is unassigned, and RunOptionsAsync then gives
    /// up with no selection.
    /// </summary>
    OptionItem CreateNewOptionView()
    {
        if (_optionViewPrefab == null || _verticalLayoutGroup == null)
        {
            return null;
        }

        var optionView = Instantiate(_optionViewPrefab);
        // Passing false keeps the prefab's local layout values. Making it the last sibling keeps
        // pool order equal to on-screen order.
        optionView.transform.SetParent(_verticalLayoutGroup.transform, false);
        optionView.transform.SetAsLastSibling();

        

        optionView.gameObject.SetActive(false);

        return optionView;
    }
}
