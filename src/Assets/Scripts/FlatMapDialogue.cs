/*
 * Selects the map scene's week dialogue by pointing a DialogueInteraction at the node named by a
 * prefix plus the week's enum name, and logs a warning when the interaction is missing or the node
 * is invalid.
 */
using UnityEngine;
using Yarn.Unity;

public class FlatMapDialogue : MonoBehaviour
{
    [SerializeField] private string _mapDialogueNodePrefix = "Map_";
    [Tooltip("DialogueInteraction that is called from SceneSetup")]
    [SerializeField] private DialogueInteraction _dialogueInteraction;

    void Awake()
    {
    }

    public void PlayDialogue(FlatID.Week weekID)
    {
        if (_dialogueInteraction == null)
        {
            ConDebug.LogWarning($"FlatMapDialogue is missing DialogueInteraction.");
            return;
        }

        string mapWeekDialogueNode = _mapDialogueNodePrefix + weekID.ToString();

        if (!_dialogueInteraction.SetNodeAndCheck(mapWeekDialogueNode))
        {
            ConDebug.LogWarning($"Trying to play dialogue node {mapWeekDialogueNode}, which is not a valid node name.");
            return;
        }
    }
}
