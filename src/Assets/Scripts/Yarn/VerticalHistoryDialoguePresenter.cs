using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DG.Tweening;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Yarn;
using Yarn.Markup;
using Yarn.Unity;
using Yarn.Unity.Attributes;
using Object = System.Object;

/// <summary>
/// This was taken from the Yarn-Spinner repo, used as a base, and expanded upon.
/// It creates a story log in the style of Baldur's Gate dialogue, using Yarn
/// Spinner for our dialogue needs.
/// </summary>
public class VerticalHistoryDialoguePresenter : DialoguePresenterBase
{
    [Header("UI References")]
    [SerializeField]
    private CanvasGroup _canvasGroup;

    [SerializeField, MustNotBeNull]
    private ScrollRect _scrollRect;

    [SerializeField, MustNotBeNull]
    private VerticalLayoutGroup _history;

    [SerializeField, MustNotBeNull]
    private VerticalLayoutGroup _options;

    [SerializeField, MustNotBeNull]
    private VerticalLayoutGroup _scrollView;

    [SerializeField, MustNotBeNull]
    private GameObject _linePrefab;

    [SerializeField, MustNotBeNull]
    private GameObject _optionPrefab;

    [SerializeField]
    private Vector3 _dialogueCameraOffset;

    [SerializeField]
    private float _offsetChangeDuration;

    [SerializeField]
    private Ease _offsetChangeEaseIn;

    [SerializeField]
    private Ease _offsetChangeEaseOut;

    [SerializeField] private GameObject _dialogueCameraTargetPrefab;

    /// <summary>
    /// The <see cref="DialogueRunner"/> that manages running our dialogue.
    /// </summary>
    [Header("Dialogue Runner Reference")]
    [SerializeField] private DialogueRunner _dialogueRunner;

    private TMP_Text _lastEntry;

    // The list of currently visible option buttons.
    private List<GameObject> _currentOptionButtons = new();
    private List<OptionItem> _optionViews = new();
    private List<TMP_Text> _historyEntries = new();

    /// <summary>
    /// How long to fade the dialogue view in and out when lines appear and
    /// disappear.
    /// </summary>
    [Header("Fade Settings")]
    [SerializeField]
    private float _fadeDuration = 0.5f;

    /// <summary>
    /// Whether to show lines one character at a time.
    /// </summary>
    [Header("Typewriter Settings")]
    [SerializeField]
    private bool _useTypewriterEffect = true;

    /// <summary>
    /// The number of characters per second that should be shown during the
    /// typewriter effect.
    /// </summary>
    [SerializeField]
    private float _charsPerSecond = 40f;

    [Header("Dialogue Settings")]
    [SerializeField]
    private bool _useHistory = true;

    [SerializeField]
    private int _numHistoryEntries = 10;

    [SerializeField]
    private float _historyEntryOpacityLowerPercentage = 0.15f;

    [SerializeField]
    private float _historyEntryOpacityThreshold = 0.2f;

    [SerializeField] private Color _basicStorytellerColor = Color.white;

    [SerializeField] private bool _useDifferentDivider = true;

    [SerializeField] private string _differentDivider = "—";

    [Header("Camera settigns")]
    [SerializeField]
    private bool _changeCameraToSpeaker = true;

    private CinemachineCamera _cinCamera;

    private Dictionary<string, Transform> _cameraTargets;

    // We're caching this instead of getting it every time we need it because with only one line that keeps the speakers connected
    // the line provider is going to keep switching between the choice platform and the speaker. That was causing problems.
    private Transform _cachedTarget;

    [SerializeField]
    private DialogueCameraTarget _dialogueTarget;

    private Dictionary<string, Character> _characterTargets;

    /// <summary>
    /// List of IMarkupHandlers that are invoked by the view, to interact with
    /// the text before and during display.
    /// </summary>
    [FormerlySerializedAs("actionMarkupHandlers")]
    [SerializeField]
    [Label("Skip button")]
    private List<ActionMarkupHandler> eventHandlers = new List<ActionMarkupHandler>();

    // Whether the current line is the last line in a group of option lines
    // or not. It assumes that option lines are called all in sequence and
    // the last option ends the sequence
    private bool _optionLine;

    private void Awake()
    {
        // The panel starts hidden and ignores input until dialogue begins.
        _canvasGroup.alpha = 0;
        ToggleCanvasGroup(false);

        if (_dialogueRunner == null)
        {
            _dialogueRunner = FindFirstObjectByType<DialogueRunner>();
        }

        if (_useTypewriterEffect)
        {
            var pauseHandler = new PauseEventProcessor();
            // Inserting at index 0 makes the pause processor run before every other handler. Start
            // appends the inspector handlers afterwards, so that order holds.
            ActionMarkupHandlers.Insert(0, pauseHandler);
        }

        // The Cinemachine camera is expected on the same object as the main camera.
        _cinCamera = Camera.main.gameObject.GetComponent<CinemachineCamera>();
        if (_cinCamera == null)
        {
            ConDebug.LogWarning("Couldnt find the cinemachine camera component on the main camera.");
        }

        // Speaker tracking, and its target cache, only exist when a Cinemachine camera was found
        // and the setting is on.
        if (_cinCamera != null && _changeCameraToSpeaker)
        {
            _cameraTargets = new Dictionary<string, Transform>();
            _dialogueTarget = Instantiate(_dialogueCameraTargetPrefab).GetComponent<DialogueCameraTarget>();
            _dialogueTarget.SetOffset(_dialogueCameraOffset);
        }

        _characterTargets = new Dictionary<string, Character>();

    }

    private void Start()
    {
        // This runs after Awake, so these handlers come after the pause processor.
        ActionMarkupHandlers.AddRange(eventHandlers);
    }

    public override async YarnTask OnDialogueStartedAsync()
    {
        if (_cinCamera != null)
        {
            // The camera's target from before dialogue is kept to restore it at the end, and to
            // fall back on when a speaker can't be found.
            _cachedTarget = _cinCamera.Target.TrackingTarget;
        }
        // _dialogueTarget can also come from the inspector, so it is checked on its own rather
        // than through the camera flag.
        if (_dialogueTarget != null)
        {
            _dialogueTarget.SetCameraTarget(_cachedTarget);
            _dialogueTarget.ToggleTracking(true);
        }
        // Input is enabled only after the fade-in finishes.
        await Effects.FadeAlphaAsync(_canvasGroup, 0, 1, _fadeDuration, this.destroyCancellationToken);
        ToggleCanvasGroup(true);
        await YarnTask.CompletedTask;
    }

    public override async YarnTask OnDialogueCompleteAsync()
    {
        // Input is turned off before the fade-out, so the fading panel can't be clicked.
        ToggleCanvasGroup(false);

        if (_changeCameraToSpeaker && _cinCamera != null && _cachedTarget != null)
        {
            // The tracking target saved at dialogue start is given back to the camera.
            _cinCamera.Target.TrackingTarget = _cachedTarget;
        }

        if (_dialogueTarget != null)
        {
            _dialogueTarget.ToggleTracking(false);
        }

        await Effects.FadeAlphaAsync(_canvasGroup, 1, 0, _fadeDuration, this.destroyCancellationToken);
        await YarnTask.CompletedTask;
    }

    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        // Each new line dims every older entry by _historyEntryOpacityLowerPercentage and stops at
        // _historyEntryOpacityThreshold. With 0.15 and 0.2, an entry goes 1.0, 0.85, 0.70, 0.55,
        // 0.40, 0.25, then stays at 0.2 from the sixth newer line on.
        if (_historyEntries.Count > 0)
        {
            foreach (TMP_Text entry in _historyEntries)
            {
                entry.alpha -= _historyEntryOpacityLowerPercentage;

                if (entry.alpha < _historyEntryOpacityThreshold)
                {
                    entry.alpha = _historyEntryOpacityThreshold;
                }
            }
        }

        var currentEntry = CreateNewHistoryLine();

        // Set the color of the text based on character's color or storyteller's color
        if (line.Metadata != null && line.Metadata.Contains("storyteller"))
        {
            if (line.CharacterName == null)
            {
                currentEntry.color = _basicStorytellerColor;
            }
            else
            {
                currentEntry.color = GetStoryTellerColor(line.CharacterName);
            }
        }
        else if (line.CharacterName != null)
        {
            currentEntry.color = GetSpeakerColor(line.CharacterName);
        }

        if (_useHistory)
        {
            AddHistoryEntry(currentEntry);
        }
        else
        {
            _lastEntry = currentEntry;
        }

        if (currentEntry == null)
        {
            ConDebug.LogError("HistoryPresenter wasn't able to create a new line entry.");
            return;
        }

        // If the line has a speaker, move the camera to them if needed.
        if (_changeCameraToSpeaker && line.CharacterName != null)
        {
            UpdateDialogueCameraTarget(line.CharacterName);
        }

        // The camera is pointed at the dialogue target only when it isn't already, so lines from
        // the same speaker don't reassign it.
        if (_cinCamera != null && _dialogueTarget != null && _cinCamera.Target.TrackingTarget != _dialogueTarget.transform)
        {
            _cinCamera.Target.TrackingTarget = _dialogueTarget.transform;
        }



        var text = line.Text;

        // Set the character name to the current entry at the beginning of a line if a character name comes with the line
        // If the different divider setting is on, we change out the divider for the one in _differentDivider
        // Otherwise, just set the text to normal
        if (line.CharacterName != null && _useDifferentDivider)
        {
            // TextWithoutCharacterName is used so the name isn't shown twice with two different
            // dividers.
            currentEntry.text = line.CharacterName + _differentDivider + line.TextWithoutCharacterName.Text;
        }
        else
        {
            currentEntry.text = text.Text;
        }


        GeneralUtils.Relayout(_history);
        ScrollToBottom();

        if (_useTypewriterEffect && !_optionLine)
        {
            // Text is hidden before the handlers prepare, so no characters flash before the
            // typewriter starts.
            currentEntry.maxVisibleCharacters = 0;
            foreach (var markerProcessor in ActionMarkupHandlers)
            {
                markerProcessor.OnPrepareForLine(text, currentEntry);
            }

            await RunTypewriter(currentEntry, text, ActionMarkupHandlers, _charsPerSecond, token.HurryUpToken);
        }
        else
        {
            // No typewriter effect? Just show all the characters at once.
            currentEntry.maxVisibleCharacters = text.Text.Length;
        }

        // Show all the remaining characters in case the typewriter effect was
        // cancelled.
        foreach (var markerProcessor in ActionMarkupHandlers)
        {
            markerProcessor.OnLineDisplayComplete();
        }

        // Wait for the player to press the button signalling continue.
        ScrollToBottom();
        // Lines tagged "lastline" skip the wait for continue, so dialogue moves on without input.
        if (line.Metadata == null || !line.Metadata.Contains("lastline"))
        {
            if (_optionLine)
            {
                _optionLine = false;
            }
            else
            {
                // Continue is signalled by cancelling NextLineToken. The throw is suppressed so
                // that cancelling here means "go on" and does not count as an error.
                await YarnTask.WaitUntilCanceled(token.NextLineToken).SuppressCancellationThrow();
            }
        }

        foreach (var markerProcessor in ActionMarkupHandlers)
        {
            markerProcessor.OnLineWillDismiss();
        }

        if (!_useHistory && _lastEntry != null)
        {
            // The line prefab's TMP_Text must sit on a child of the prefab root, because the root
            // is reached through the text's parent. When history is off, the single entry is
            // removed once the line is dismissed.
            Destroy(_lastEntry.transform.parent.gameObject);
        }
    }

    private void UpdateDialogueCameraTarget(string character)
    {
        // Lets go ahead and alert that there is no cinemachine camera if its null.
        if (_cinCamera == null)
        {
            ConDebug.LogError("Missing cinemachine camera component in dialogue presenter!!");
            return;
        }

        // First lets go ahead and check if we already have the transform cached.
        if (!_cameraTargets.ContainsKey(character))
        {
            Character getCharacter;
            // _characterTargets is filled by the colour lookups, which run earlier in RunLineAsync
            // for the same speaker.
            if (_characterTargets.ContainsKey(character))
            {
                getCharacter = _characterTargets[character];
            }
            else
            {
                getCharacter = Character.FindByName(character);
            }

            // Caching of the dialogue character component was successful and now lets cache the location of that dialogue character component.
            if (getCharacter != null)
            {
                // An AgentController's tracking target is preferred over the character's own
                // transform.
                var controller = getCharacter.gameObject.GetComponent<AgentController>();
                // This character's agent controller contains their tracking target for this occasion.
                if (controller != null)
                {
                    _cameraTargets.Add(character, controller.GetTrackingTarget());
                }
                else
                {
                    _cameraTargets.Add(character, getCharacter.transform);
                }
            }
        }

        // Now lets grab that cached version and set the dialogue target to the character.
        if (_cameraTargets.ContainsKey(character))
        {
            _dialogueTarget.SetCameraTarget(_cameraTargets[character]);
        }
        else
        {
            _dialogueTarget.SetCameraTarget(_cachedTarget);
        }

        _dialogueTarget.ToggleTracking(true);
    }

    private Color GetSpeakerColor(string character)
    {
        Color speakerColor = Color.white;

        // Characters are looked up by name once and cached. A name that fails to resolve keeps
        // white and is looked up again next time.
        if (!_characterTargets.ContainsKey(character))
        {
            Character getCharacter = Character.FindByName(character);

            if (getCharacter != null)
            {
                _characterTargets.Add(character, getCharacter);
            }
        }

        if (_characterTargets.ContainsKey(character))
        {
            speakerColor = _characterTargets[character].GetDialogueColor();
        }

        return speakerColor;
    }

    private Color GetStoryTellerColor(string character)
    {
        Color storytellerColor = Color.white;

        // This uses the same cache as GetSpeakerColor but asks the character for its storyteller
        // colour.
        if (!_characterTargets.ContainsKey(character))
        {
            Character getCharacter = Character.FindByName(character);

            if (getCharacter != null)
            {
                _characterTargets.Add(character, getCharacter);
            }
        }

        if (_characterTargets.ContainsKey(character))
        {
            storytellerColor = _characterTargets[character].GetStorytellerColor();
        }

        return storytellerColor;
    }

    private TMP_Text CreateNewHistoryLine()
    {
        var lineObject = Instantiate(_linePrefab);
        lineObject.transform.SetParent(_history.transform, false);
        lineObject.transform.SetAsLastSibling();

        return lineObject.GetComponentInChildren<TMP_Text>();
    }

    private void AddHistoryEntry(TMP_Text entry)
    {
        // The history holds at most _numHistoryEntries lines, dropping the oldest first. With the
        // default of 10, the eleventh line removes the first one.
        if (_historyEntries.Count >= _numHistoryEntries)
        {
            TMP_Text oldestEntry = _historyEntries[0];
            _historyEntries.RemoveAt(0);
            // Destroying the text's parent removes the whole prefab instance, which relies on the
            // same rule that the TMP_Text is not on the prefab root.
            Destroy(oldestEntry.transform.parent.gameObject);
            GeneralUtils.Relayout(_history);
        }

        _historyEntries.Add(entry);
    }

    private void ToggleCanvasGroup(bool toggle)
    {
        _canvasGroup.interactable = toggle;
        _canvasGroup.blocksRaycasts = toggle;
    }

    // Show a list of options, and wait for the player to make a selection.
    public override async YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions,
        CancellationToken cancellationToken)
    {
        // Make sure there is an option view for every option.
        while (dialogueOptions.Length > _optionViews.Count)
        {
            var option = CreateNewOptionView();
            _optionViews.Add(option);
        }

        var selectedOptionCompletionSource = new YarnTaskCompletionSource<DialogueOption>();

        // Make sure the Dialogue Runner's cancellation token is connected to the
        // completion source, in case the Dialogue Runner interrupts us.
        var completionCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        WaitForDialogueRunnerCancellationAsync().Forget();
        async YarnTask WaitForDialogueRunnerCancellationAsync()
        {
            // This token fires both when the runner cancels and when this method cancels it after
            // a selection. The check below makes only the runner's cancellation resolve the choice
            // as null.
            await YarnTask.WaitUntilCanceled(completionCancellationSource.Token);

            if (cancellationToken.IsCancellationRequested)
            {
                // The completion cancellation source was cancelled because the dialogue runner and this view have been told to stop
                selectedOptionCompletionSource.TrySetResult(null);
            }
        }

        // Set up an option view for each line in our options list
        for (var i = 0; i < dialogueOptions.Length; i++)
        {
            // Indexing is safe because the loop above makes the pool at least as large as
            // dialogueOptions.
            var potentialOption = _optionViews[i];
            var option = dialogueOptions[i];

            if (option.IsAvailable)
            {
                potentialOption.gameObject.SetActive(true);

                // The option is selectable. Send it to the view
                potentialOption.Option = option;

                // Ensure that when the option is selected, the
                // completion source is told about it.
                potentialOption.OnOptionSelected = selectedOptionCompletionSource;

                // When we're done, clean up by cancelling the
                // cancellation token.
                potentialOption.completionToken = completionCancellationSource.Token;
            }
        }

        GeneralUtils.Relayout(_scrollView);
        ScrollToBottom();

        // Wait for an option to be selected.
        var completedTask = await selectedOptionCompletionSource.Task;

        // Clean up the cancellation source, since we're using it in all of our options.
        completionCancellationSource.Cancel();
        completionCancellationSource.Dispose();

        // After a choice is made turn the option UI off
        foreach (var option in _optionViews)
        {
            option.gameObject.SetActive(false);
        }

        // wait a frame before presenting options again
        await YarnTask.Yield();

        if (cancellationToken.IsCancellationRequested)
        {
            // We were cancelled, which means the dialogue runner has
            // asked us to stop delivering content, which means we have
            // been asked to stop immediately without cleaning up
            // gracefully. Return null to the Dialogue Runner.
            return await DialogueRunner.NoOptionSelected;
        }
        else
        {
            return completedTask;
        }
    }

    private OptionItem CreateNewOptionView()
    {
        var lineObject = Instantiate(_optionPrefab);
        lineObject.transform.SetParent(_options.transform, false);
        lineObject.transform.SetAsLastSibling();
        lineObject.gameObject.SetActive(false);

        return lineObject.GetComponent<OptionItem>();
    }

    // Display a line one character at a time, in sync with the start of other activity
    private async YarnTask TypewriterEffect(TMP_Text textComponent, string fullText, LineCancellationToken token)
    {
        if (textComponent == null || string.IsNullOrEmpty(fullText))
        {
            return;
        }

        int charIndex = 0;
        // Max with 1 keeps the divisor positive. The loop runs Length + 1 times, from the empty
        // string to the full text.
        float delay = 1f / Mathf.Max(_charsPerSecond, 1f);

        // Continue advancing the number of characters shown until we've reached the entire string,
        // but stop if we've cancelled the token
        while (charIndex <= fullText.Length)
        {
            if (token.IsNextLineRequested || token.IsHurryUpRequested)
            {
                break;
            }

            textComponent.text = fullText.Substring(0, charIndex);

            ScrollToBottom();

            charIndex++;

            await YarnTask.Delay((int)(delay * 1000), token.NextLineToken);
        }

        // Ensure the full text is displayed at the end
        textComponent.text = fullText;

        // Force layout rebuild
        LayoutRebuilder.ForceRebuildLayoutImmediate(_history.GetComponent<RectTransform>());
        ScrollToBottom();
    }

    private async YarnTask RunTypewriter(TMP_Text entry, MarkupParseResult line,
        IEnumerable<IActionMarkupHandler> actionMarkupHandelrs, float charPerSecond,
        // The CancellationToken that signals the Dialogue Runner's intent to interrupt the typewriter.
        CancellationToken cancellationToken)
    {
        if (entry == null)
        {
            ConDebug.LogWarning("No text tmp_text provided to typewriter.");
            return;
        }

        entry.maxVisibleCharacters = 0;

        // Pass the line's markup into the OnLineDisplayBegin methods of our marker processors, in case they want
        // to inspect the line as it begins to appear.
        foreach (var markerProcessor in ActionMarkupHandlers)
        {
            markerProcessor.OnLineDisplayBegin(line, entry);
        }

        // The time between advancing from one character to the next, in seconds. We're basing the value here on the amount set in the UI Presenter class.
        // 1 divided by the characters per second.
        // When cps == 10, 1 / 10: every 0.1 seconds, show a new character.
        // When cps == 2, 1 / 2: every 0.5 seconds, show a new character.
        double secondsPerCharacter = 0;

        if (charPerSecond > 0)
        {
            secondsPerCharacter = (1 / charPerSecond);
        }

        // tmp caches the raw text. line text contains {pauses} that won't be counted by startindex :((((
        var visibleCharacterCount = entry.GetTextInfo(entry.text).characterCount;

        // Add NS to the initial delay to immediately show the first char
        double accumulatedDelay = secondsPerCharacter;

        for (var i = 0; i < visibleCharacterCount; i++)
        {
            // Until enough time has passed to show a new character, keep waiting frame by frame
            // and add up the time each frame took.
            while (!cancellationToken.IsCancellationRequested &&
                   accumulatedDelay < secondsPerCharacter)
            {
                var timeBeforeYield = Time.timeAsDouble;

                await YarnTask.Yield();

                var timeAfterYield = Time.timeAsDouble;

                var timeTaken = timeAfterYield - timeBeforeYield;

                accumulatedDelay += timeTaken;
            }

            foreach (var actionMarkupHandlerer in ActionMarkupHandlers)
            {
                // Handlers are awaited in list order for every character, so a handler that waits
                // (such as the pause processor) holds back the next character.
                await actionMarkupHandlerer.OnCharacterWillAppear(i, line, cancellationToken)
                    .SuppressCancellationThrow();
            }

            // Show the next character.
            entry.maxVisibleCharacters++;

            // Scrolls only once per line, when the second character appears, and only if the view
            // isn't already at the bottom.
            if (entry.maxVisibleCharacters == 2 && _scrollRect.verticalNormalizedPosition != 0f)
            {
                ScrollToBottom();
            }

            // Reset our timing and character counter.
            accumulatedDelay = 0;
        }

        // Always finish with the entire line visible.
        entry.maxVisibleCharacters = visibleCharacterCount;
    }

    private void HighlightOption(GameObject selectedGO)
    {
        foreach (var buttonGO in _currentOptionButtons)
        {
            var image = buttonGO.GetComponent<Image>();
            if (image != null)
            {
                // The selected button is tinted yellow and every other button is reset to white.
                image.color = buttonGO == selectedGO ? Color.yellow : Color.white;
            }
        }
    }

    private void ClearOptions()
    {
        foreach (var buttonGO in _currentOptionButtons)
        {
            Destroy(buttonGO);
        }

        _currentOptionButtons.Clear();
    }

    /// Clears the history UI, removing all text lines
    private void ClearHistory()
    {
        foreach (Transform child in _history.transform)
        {
            Destroy(child.gameObject);
        }

        _currentOptionButtons.Clear();
    }

    // Scroll the history view to the bottom.
    private void ScrollToBottom()
    {
        if (_scrollRect != null)
        {
            // Set to 0 to move to the bottom of the scroll view
            _scrollRect.verticalNormalizedPosition = 0f;
        }
    }

    private IEnumerator FadeRoutine(bool fadeIn)
    {
        float startAlpha = _canvasGroup.alpha;
        float endAlpha = fadeIn ? 1f : 0f;
        float time = 0f;

        // When fading in, make the buttons interactable right away.
        if (fadeIn)
        {
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        }

        // When _fadeDuration is 0 or less, the loop is skipped and alpha jumps straight to the end
        // value.
        while (time < _fadeDuration)
        {
            time += Time.deltaTime;
            _canvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, time / _fadeDuration);
            yield return null;
        }

        _canvasGroup.alpha = endAlpha;

        // If the player is fading out now that they don't have access to the menu, turn off the interaction.
        if (!fadeIn)
        {
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }
    }

    // Adding this method to toggle the ScrollRect's interactivity. It allows for user scrolling if we want.
    private void SetScrollInteractable(bool interactable)
    {
        // Toggle the ScrollRect's interactivity
        if (_scrollRect != null)
        {
            _scrollRect.vertical = interactable;
            _scrollRect.horizontal = interactable;

            // Disable the Scrollbar's interactivity if applicable
            if (_scrollRect.GetComponent<Scrollbar>() != null)
            {
                _scrollRect.GetComponent<Scrollbar>().interactable = interactable;
            }
        }

        // Toggle CanvasGroup interactivity and blocking of raycasts
        var scrollRectCanvasGroup = _scrollRect.GetComponent<CanvasGroup>();
        if (scrollRectCanvasGroup != null)
        {
            scrollRectCanvasGroup.blocksRaycasts = interactable;
            scrollRectCanvasGroup.interactable = interactable;
        }
    }
}
