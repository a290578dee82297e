using System;
using System.Collections.Generic;
using System.Threading;
using FMOD;
using FMODUnity;
using Unity.VisualScripting;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Yarn;
using Yarn.Unity;
using Yarn.Markup;
using Debug = UnityEngine.Debug;


/// <summary>
/// Shows lines as chat bubbles and options as pooled buttons inside an options container placed
/// among the bubbles.
/// </summary>
public class SmartphonePresenter : DialoguePresenterBase
{
    public enum SmartphoneColorSetting
    {
        None,
        ChangeBubbleColor,
        ChangeNameColor
    }
    
    // UI and other elements
    [SerializeField]
    CanvasFader _canvasFader;
    
    [Header("Containers")]
    
    [SerializeField]
    RectTransform _bubblesContainer;
    
    [SerializeField]
    RectTransform _optionsContainer;

    // Things we're going to spawn
    [Header("Prefabs")]
    
    [SerializeField]
    SmartphoneChatBubble _bubblePrefabPlayer;

    [SerializeField]
    SmartphoneChatBubble _bubblePrefabFriend;
    
    [SerializeField]
    SmartphoneOption _optionPrefab;
    
    [Header("Sounds")]
    
    [Tooltip("FMOD event played when the player sends a message.")]
    [SerializeField]
    EventReference _sentSound;
    
    [Tooltip("FMOD event played when a message from a friend arrives.")]
    [SerializeField]
    EventReference _receivedSound;
    
    
    /// <summary>
    /// Bool parameter names on the player's Animator: idle while the phone is up, typing while the
    /// player's bubble is shown.
    /// </summary>
    [SerializeField] private string _idleBoolString = "phoneIdle";
    [SerializeField] private string _typingBoolString = "phoneTyping";

    
    [Header("Animation settings")]
    [SerializeField]
    Animator _typingPersonAnimator;
    
    [SerializeField]
    string _playerName;
    
    [Header("Color settings")]
    // Color coding for the speakers
    [SerializeField]
    SmartphoneColorSetting _colorSetting;

    private CharacterTracker _charTracker;
    
    private void Awake()
    {
        if (_canvasFader == null)
        {
            ConDebug.LogError(this.name + ", SmartphonePresenter: No canvas fader.");
        }

        _charTracker = FindAnyObjectByType<CharacterTracker>();
        if (_charTracker == null)
        {
            ConDebug.LogWarning("No character tracker in scene! " + this.name + ", SmartphonePresenter won't be able to support character colors.");
        }
        
        //set _playerName to the localized name of the player character
        GameObject tempPlayer = GameObject.FindGameObjectWithTag("Player");
        if (tempPlayer == null)
        {
            ConDebug.LogError(this.name + ", SmartphonePresenter: No gameobject with tag Player in scene!");
            return;
        }
        Character tempPlayerCharacter = tempPlayer.GetComponent<Character>();
        if (tempPlayerCharacter == null)
        {
            ConDebug.LogError(this.name + ", SmartphonePresenter: Player object " + tempPlayer.name + " found, but it has no Character component!");
            return;
        }
        // Overwrites the inspector value with the Player's localized name. If the Player or its
        // Character is missing, the inspector value stays.
        _playerName = tempPlayerCharacter.GetLocalizedName();
        ConDebug.Log("Set player name to " + this._playerName + ".");
        
        _typingPersonAnimator = tempPlayer.GetComponentInChildren<Animator>();
        
        if (_typingPersonAnimator == null)
        {
            ConDebug.LogError(this.name + ", SmartphonePresenter: Couldn't find animator in player " + tempPlayer.name + ".");
        }
    }

    [Header("Markup handlers")]
    [SerializeField]
    List<ActionMarkupHandler> eventHandlers = new();

    
    void Start()
    {
        ActionMarkupHandlers.AddRange(eventHandlers);
    }

    // hide options panel when conversation is over
    public override async YarnTask OnDialogueCompleteAsync()
    {
        if (_canvasFader != null)
        {
            // Wait for our fade transition to finish before proceeding
            await _canvasFader.FadeCanvasGroup(fadeTo: false, instant: false);
        }

        // Both flags are cleared so the player animation leaves the phone states when dialogue
        // ends.
        if (_typingPersonAnimator != null)
        {
            _typingPersonAnimator.SetBool(_idleBoolString, false);
            _typingPersonAnimator.SetBool(_typingBoolString, false);
        }
    }

    // show options panel when conversation starts
    public override async YarnTask OnDialogueStartedAsync()
    {
        if (_canvasFader != null)
        {
            // Wait for our fade transition to finish before proceeding
            await _canvasFader.FadeCanvasGroup(fadeTo: true, instant: false);
            ConDebug.Log("showing phone...");
        }
        
        if (_typingPersonAnimator != null)
        {
            _typingPersonAnimator.SetBool(_idleBoolString, true);
        }
    }

    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        if (_bubblesContainer == null)
        {
            // We can't present a line without a view to put it in.
            ConDebug.LogWarning($"Can't show line '{line.Text.Text}', no bubbles container.");
            return;
        }
        
        Character currentCharacter = null;
        // Lines with no character name use the player bubble. Any name other than _playerName gets
        // the friend bubble.
        SmartphoneChatBubble bubblePrefabToShow = _bubblePrefabPlayer;
        if (line.CharacterName != null)
        {
            if (_charTracker != null)
            {
                currentCharacter = _charTracker.RequestCharacter(line.CharacterName);
            }
        }
        if (line.CharacterName != null)
        {
            if (line.CharacterName != _playerName)
            {
                bubblePrefabToShow = _bubblePrefabFriend;
            }
        }


        if (bubblePrefabToShow == null)
        {
            // We can't present a line without a prefab for the view we want
            // to create.
            ConDebug.LogWarning($"{this.name}: Can't show line '{line.Text.Text}', no bubble prefab.");
            return;
        }

        ConDebug.Log($"Showing line {line.Text.Text} in smartphone...");

        if (bubblePrefabToShow == _bubblePrefabPlayer && _typingPersonAnimator != null)
        {
            _typingPersonAnimator.SetBool(_typingBoolString, true);
        }
        
        // New bubbles take the options container's sibling index, which pushes the options below
        // the newest message. For example, with bubbles at 0 to 4 and options at 5, the bubble
        // goes to 5 and the options move to 6. This relies on the options container being a child
        // of the bubbles container. Without it, the bubble is appended at the end.
        var optionsIndex = -1;
        if (_optionsContainer != null)
        {
            optionsIndex = _optionsContainer.GetSiblingIndex();
        }
        else
        {
            optionsIndex = _bubblesContainer.childCount;
        }
        
        // Create a new line view as a child of the line container
        var view = Instantiate(bubblePrefabToShow, _bubblesContainer);
        // Kept inactive until ShowText has set its text and colours.
        view.gameObject.SetActive(false);

        // Ensure this appears before the next option if options are currently being displayed
        view.transform.SetSiblingIndex(optionsIndex);
        
        foreach (var handler in ActionMarkupHandlers)
        {
            handler.OnPrepareForLine(line.Text, view.TextView);
        }

        PlayMessageSound(bubblePrefabToShow == _bubblePrefabPlayer);

        // Display the line's text until the line view
        // finishes showing the entire line
        await view.ShowText(line.TextWithoutCharacterName.Text, currentCharacter, _colorSetting, token.NextLineToken);
        
        foreach (var handler in ActionMarkupHandlers)
        {
            handler.OnLineDisplayComplete();
        }
        // The bubble stays until the runner asks for the next line. Suppressing the throw makes
        // that cancellation the normal way out.
        await YarnTask.WaitUntilCanceled(token.NextLineToken).SuppressCancellationThrow();

        // The typing flag is cleared only after a player bubble ends.
        if (bubblePrefabToShow == _bubblePrefabPlayer && _typingPersonAnimator != null)
        {
            _typingPersonAnimator.SetBool(_typingBoolString, false);
        }
        
        foreach (var handler in ActionMarkupHandlers)
        {
            handler.OnLineWillDismiss();
        }
    }

    /// <summary>
    /// Persists across calls and grows to the largest option count seen. It is never shrunk.
    /// </summary>
    List<SmartphoneOption> _optionPool = new();

    public override async YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions, CancellationToken cancellationToken)
    {
        if (_optionsContainer == null)
        {
            // We can't present a line without a view to put it in.
            Debug.LogWarning($"{this.name}: Can't show options: no bubble options container.");
            return null;
        }

        if (_optionPrefab == null)
        {
            // We can't present a line without a view to put it in.
            Debug.LogWarning($"{this.name}: Can't show options, no bubble option prefab.");
            return null;
        }
        
        // Deactivate any unneeded options
        if (_optionPool != null && _optionPool.Count > 0)
        {
            // Everything is hidden first, and the loop below reactivates only as many as there are
            // options.
            foreach (var option in _optionPool)
            {
                option.gameObject.SetActive(false);
            }
        }

        var completionSource = new YarnTaskCompletionSource<DialogueOption>();
        
        var index = 0;
        foreach (var option in dialogueOptions)
        {
            if (index >= _optionPool.Count)
            {
                _optionPool.Add(Instantiate(_optionPrefab, _optionsContainer));
            }

            _optionPool[index].Text = option.Line.TextWithoutCharacterName.Text;
            
            // When the user selects the option, mark it in the completion source to let the
            // RunOptionsAsync method finish, and deliver that option to the dialogue.
            _optionPool[index].OnClick = () =>
            {
                completionSource.TrySetResult(option);
            };

            _optionPool[index].gameObject.SetActive(true);
            index++;
        }

        // We want to support fast-forwarding of the options being
        // displayed if the Dialogue Runner decides that the game
        // should proceed without the user selecting an option.
        using var reg = cancellationToken.Register(() =>
        {
            // When the cancellation is signaled from Dialogue Runner,
            // submit `null` (our way of saying "we didn't select
            // anything" to the async method that's awaiting selection).
            completionSource.TrySetResult(null);
        });

        // Wait until an option is selected
        var completedTask = await completionSource.Task;

        foreach (var option in _optionPool)
        {
            option.gameObject.SetActive(false);
        }
        
        // If the task was cancelled, mark it so
        if (cancellationToken.IsCancellationRequested)
        {
            // A caller cancellation overrides any pick.
            return await DialogueRunner.NoOptionSelected;
        }

        return completedTask;
    }

    private void PlayMessageSound(bool sentByPlayer)
    {
        var sound = sentByPlayer ? _sentSound : _receivedSound;
        // Skips unassigned FMOD events.
        if (!sound.IsNull)
        {
            RuntimeManager.PlayOneShot(sound);
        }
    }
}
