/*
 * Shows each dialogue line in a single BarkUI text element attached to the speaker's bark point,
 * and keeps it visible for a time scaled by the line's length. Speakers are found by their
 * localized name and cached per name. A line ends after its duration or when the next line is
 * requested. The text stays on screen until dialogue completion or ResetObject hides it, and
 * options are always answered with no choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

public class BarkLineView : DialoguePresenterBase, IResettable
{
    [Header("UI")]
    [SerializeField] private BarkUI _ui;
    
    [Header("Timing")]
    [SerializeField] private int millisecondsPerCharacter = 75;
    [SerializeField] private float minDuration = 1.5f;
    
    /// <summary>
    /// Name-to-speaker cache, created on first lookup. Only names that resolved are stored, so a
    /// missing speaker is searched for again on every line.
    /// </summary>
    private Dictionary<string, BarkSource> _characters;

    private void Awake()
    {
        if (_ui == null)
        {
            ConDebug.LogError("BarkLineView " + transform.parent.transform.parent.name + " doesn't have ui variable assigned, destroy itself.");
            Destroy(this);
            return;
        }
    }

    public override YarnTask OnDialogueCompleteAsync()
    {
        _ui.HideAndReset();
        return YarnTask.CompletedTask;
    }

    public override YarnTask OnDialogueStartedAsync()
    {
        return YarnTask.CompletedTask;
    }

    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        if (_ui == null)
        {
            return;
        }
        
        // Character is required:
        var characterName = line.CharacterName;

        if (characterName == null)
        {
            ConDebug.LogWarning((this, $"Line {line.TextID} (\"{line.Text.Text}\") has no character name"));
            return;
        }

        var lineText = line.TextWithoutCharacterName.Text;
        var barkCharacter = GetBarkCharacter(characterName);

        if (barkCharacter == null)
        {
            ConDebug.LogWarning((this, $"Failed to find an NPC for {line.TextID} (\"{line.Text.Text}\") of name {characterName}"));
            return;
        }

        // Same timing rule as the cloud view: 30 characters at 75 ms give 2250 ms, which is above
        // the 1500 ms minimum.
        var time = Mathf.Max(lineText.Length * millisecondsPerCharacter, minDuration * 1000f);

        try
        {
            _ui.SetUpAndActivateText(lineText, barkCharacter.BarkPoint);
            // Cancellation by the next line only ends the wait, and the text is left for the next
            // line to replace or for completion to hide.
            await YarnTask.Delay(TimeSpan.FromMilliseconds(time), token.NextLineToken);
        }
        catch(OperationCanceledException)
        { }
    }

    private BarkSource GetBarkCharacter(string name)
    {
        if (_characters == null)
        {
            _characters = new Dictionary<string, BarkSource>();
        }

        if (!_characters.ContainsKey(name))
        {
            var character = BarkSource.FindByName(name);
            
            if (character != null)
            {
                _characters.Add(name, character);
            }
            else
            {
                return null;
            }
        }

        return _characters[name];
    }

    /// <summary>
    /// Returning a null option tells the runner that this view offers no choice.
    /// </summary>
    public override YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions, System.Threading.CancellationToken cancellationToken)
    {
        // No options in this dialogue view.
        // Source: https://docs.yarnspinner.dev/using-yarnspinner-with-unity/writing-your-own-dialogue-view/choices
        return YarnTask<DialogueOption>.FromResult(null);
    }

    public YarnTask ResetObject()
    {
        _ui.HideAndReset();
        return YarnTask.CompletedTask;
    }

    public ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }
}
