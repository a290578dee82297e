/*
 * Drives a speaker's talking animation through the Yarn line callbacks. OnPrepareForLine reads the
 * line's character name, asks the CharacterTracker found in Start for that character's
 * AgentController, and scans the line's attributes for a talk emotion or a notalk/storyteller
 * marker. OnLineDisplayBegin raises the "Talking Layer" weight and fires the trigger, and
 * OnLineWillDismiss fades the layer out and drops the speaker. The speaker, emotion and
 * suppression flag are shared per-line state, so prepare must run before begin.
 */
using System.Threading;
using TMPro;
using UnityEngine;
using Yarn.Markup;
using Yarn.Unity;

public class DialogueAnimationProcessor : ActionMarkupHandler {

    /// <summary>
    /// Suffix appended to "talk" to build the trigger name: a talk attribute of "Happy" gives the
    /// trigger "talkHappy".
    /// </summary>
    string _talkingEmotion = "";

    CharacterTracker _characterTracker;
    AgentController _speaker;

    /// <summary>
    /// Set by a storyteller/notalk attribute or by the speaker's "sorting" bool, and stops
    /// OnLineDisplayBegin before any layer or trigger change.
    /// </summary>
    bool _dontPlayTalkingAnimation;

    public override YarnTask OnCharacterWillAppear(
        int currentCharacterIndex,
        MarkupParseResult line,
        CancellationToken cancellationToken) {
        // Nothing happens per character, since the animation is driven once per line.
        return YarnTask.CompletedTask;
    }

    public override void OnLineDisplayBegin(MarkupParseResult line, TMP_Text text) {
        if (_speaker == null) {
            return;
        }

        if (_dontPlayTalkingAnimation)
        {
            return;
        }

        ConDebug.Log("Setting up talking animation for " + _speaker.name + ".");

        // Make talking animation override stuff
        _speaker.SetAnimationLayerWeight("Talking Layer", 1f, 1f).Forget();

        // default
        string talking = "talk";
        if(_talkingEmotion != null || _talkingEmotion != "") {
            talking += _talkingEmotion;
        }

        // Setup talking
        _speaker.SetAnimationTrigger(talking);
    }

    public override void OnLineDisplayComplete() {
    }

    public override void OnLineWillDismiss() {
        if (_speaker == null) {
            return;
        }

        // Blends the layer to weight 0 over 0.5, and clearing the speaker makes a repeated dismiss
        // without a new prepare do nothing.
        _speaker.SetAnimationLayerWeight("Talking Layer", 0f, 0.5f).Forget();

        _speaker = null;
    }

    public override void OnPrepareForLine(MarkupParseResult line, TMP_Text text) {
        // get the calling character
        if (!line.TryGetAttributeWithName("character", out MarkupAttribute characterAttribute)) {
            ConDebug.LogWarning("line has no character");
            return;
        }

        if (!characterAttribute.Properties.TryGetValue("name", out MarkupValue name)) {
            ConDebug.LogWarning("character has no name");
            return;
        }

        ConDebug.Log("Trying to get speaker " + name .StringValue + ".");

        if(_characterTracker != null) {
            // If the tracker finds no character, the speaker stays null and the later callbacks
            // skip all animation.
            _speaker = _characterTracker.RequestCharacter(name.StringValue)?.GetComponent<AgentController>();
        }

        if (_speaker != null) {
            ConDebug.Log("Prepared speaker " + _speaker.name + " for talking animation.");
        }

        // Reset before scanning so the flag and emotion from the previous line don't carry over.
        _dontPlayTalkingAnimation = false;
        _talkingEmotion = "";
        bool hasTalkAttribute = false;
        foreach (MarkupAttribute attribute in line.Attributes) {
            if(attribute.Name == "storyteller" || attribute.Name == "notalk") {
                ConDebug.Log("Because of attribute " + attribute.Name + $" no talking animation will be played for line: {line.Text}.");
                _dontPlayTalkingAnimation = true;
                // Once suppressed, the remaining attributes, including any talk, are not read.
                break;
            } else if(attribute.Name == "talk") {
                if (hasTalkAttribute) {
                    ConDebug.LogWarning($"More than one talk attribute in line \"{line.Text}\". That shouldn't happen, only using the first one: {_talkingEmotion}.");
                    continue;
                }

                if (!attribute.TryGetProperty("talk", out string newTalking)) {
                    ConDebug.LogWarning($"Line \"{line.Text}\" has an attribute talk that cannot be parsed into string. Check that its correct.");
                    continue;
                }

                hasTalkAttribute = true;
                _talkingEmotion = newTalking;
            }
        }

        // would override sorting
        if (_speaker != null && _speaker.GetAnimationBool("sorting")) {
            _dontPlayTalkingAnimation = true;
        }

    }

    void Start() {
        // Looked up once; without a tracker in the scene no speaker is ever found.
        _characterTracker = FindAnyObjectByType<CharacterTracker>();
    }
}
