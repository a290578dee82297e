/*
 * Picks a dialogue to play in response to a clothing change, from a list of reactions set in the
 * inspector. A reaction qualifies when its haters contain the given hater, it can still play, its
 * types contain the clothing type and its styles contain the style. The first qualifying entry in
 * list order is marked as played and its dialogue returned; otherwise the result is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

public class ClothingChangeDialogueReaction : MonoBehaviour
{
    [SerializeField] private List<DialogueReaction> _dialogueReactions;
    
    public DialogueReference GetAppropriateReaction(ClothingChapterManager.HaterID hater, ClothingID.ClothingType type, ClothingID.ClothingStyle style)
    {
        // Each narrowing step returns null as soon as nothing is left.
        var eligibleDialogue = _dialogueReactions.FindAll(x => 
            x.haters.Contains(hater) && x.CanBePlayed);

        if (eligibleDialogue == null || eligibleDialogue.Count <= 0)
            return null;
        
        var appropriate = eligibleDialogue.FindAll(x => 
            x.types.Contains(type));
        
        if (appropriate == null || appropriate.Count <= 0) 
            return null;
        
        // Find keeps list order, so when several reactions match, only the earliest is used and
        // marked.
        var finalDialogue = appropriate.Find(x => x.styles.Contains(style));
        
        finalDialogue?.PlayReaction();
        
        return finalDialogue?.dialogue;
    }
    
    [Serializable]
    public class DialogueReaction
    {
        public DialogueReference dialogue;
        [Tooltip("In which changing sequences should this dialogue be played, noted by the haters that trigger it. None is pajama changing sequence.")]
        public List<ClothingChapterManager.HaterID> haters;
        [Tooltip("What types of clothing trigger this interaction.")]
        public List<ClothingID.ClothingType> types;
        [Tooltip("What styles trigger this interaction")]
        public List<ClothingID.ClothingStyle> styles;
        public bool playedOnce;

        private bool _alreadyPlayed;
        
        public bool CanBePlayed
        {
            // Example: with playedOnce set, the first PlayReaction makes this false, so the
            // reaction drops out of later lookups; without playedOnce it stays true.
            get => !playedOnce || (playedOnce && !_alreadyPlayed);
        }

        public void PlayReaction()
        {
            _alreadyPlayed = true;
        }
    }
}
