/*
 * Exposes the clothing chapter to Yarn dialogue. At start it finds the scene's
 * ClothingChapterManager, then registers commands and functions on every dialogue runner; each
 * handler parses its string arguments into the manager's enums and forwards the call. The
 * changeClothes command works in one of two ways: it opens the closet at once and holds the
 * dialogue until the closet scene has opened and closed again, or it lets the dialogue go on and
 * opens the closet only once every runner tagged as a dialogue runner has stopped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

public class ClothingEvents : YarnEvents
{
    private ClothingChapterManager _chapterManager;

    protected override void OnStart()
    {
        // If no manager is found, base.OnStart is skipped, so the base startup never runs for this
        // component.
        _chapterManager = FindFirstObjectByType<ClothingChapterManager>();
        if (_chapterManager == null)
        {
            ConDebug.LogError(name + " couldn't find ClothingChapterManager in the scene!");
            return;
        }

        base.OnStart();
    }

    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dr in _dialogueRunners)
        {
            // Yarn scripts call these by the quoted names. changeClothes takes its arguments in
            // the order wait flag, npc, error node, next node.
            dr.AddCommandHandler<bool, string, string, string>("changeClothes", LoadClosetScene);
            dr.AddCommandHandler("destroyClothingChapterManager", MarkForDestruction);
            dr.AddFunction<string, bool>("checkRequirements", CheckRequirements);
            dr.AddCommandHandler("leaveScene", LeaveScene);
            dr.AddCommandHandler("loadOutro", LoadOutro);
            dr.AddFunction<string, string, bool>("isClothingEquipped", IsClothingEquipped);
        }
    }

    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.RemoveCommandHandler("changeClothes");
            dr.RemoveCommandHandler("destroyClothingChapterManager");
            dr.RemoveFunction("checkRequirements");
            dr.RemoveCommandHandler("leaveScene");
            dr.RemoveCommandHandler("loadOutro");
            dr.RemoveFunction("isClothingEquipped");
        }
    }

    public void LoadOutro()
    {
        if (_chapterManager == null)
        {
            return;
        }

        _chapterManager.LoadOutro();
    }

    public void LeaveScene()
    {
        if (_chapterManager == null)
        {
            ConDebug.LogError(name + " couldn't find ClothingChapterManager in scene! Can't leave without it.");
            return;
        }

        _chapterManager.LoadNextScene();
    }

    /// <summary>
    /// Because this returns a YarnTask, the running dialogue waits for it to finish before going
    /// on.
    /// </summary>
    public async YarnTask LoadClosetScene(bool shouldWait, string npcString, string errorNode, string nextNode = "")
    {
        if (_chapterManager == null)
        {
            return;
        }

        // Enum.TryParse is case-sensitive here. It also accepts a numeric string, so "2" parses
        // even if no HaterID has that value.
        if (!Enum.TryParse(npcString, out ClothingChapterManager.HaterID npc))
        {
            ConDebug.LogError("Couldnt parse npc " + npcString + ".");
            return;
        }

        // The task is started but not awaited. The command returns at once so the dialogue can
        // end, and OpenClosetAfterDialogue opens the closet later.
        if (!shouldWait)
        {
            _ = OpenClosetAfterDialogue(npc, errorNode, nextNode);
            return;
        }

        _chapterManager.OpenCloset(npc, errorNode, nextNode);

        if (shouldWait)
        {
            // The first wait matters. If the scene is not yet active right after OpenCloset,
            // waiting only for it to be inactive would return at once and release the dialogue
            // before the closet is used.
            await YarnTask.WaitUntil(() => _chapterManager.IsClosetSceneActive());
            await YarnTask.WaitUntil(() => !_chapterManager.IsClosetSceneActive());
        }
    }

    private async YarnTask OpenClosetAfterDialogue(ClothingChapterManager.HaterID npc, string errorNode, string nextNode)
    {
        // Only runners whose tag is the Dialogue type name are waited on. If none match, the list
        // is empty, WhenAll finishes at once and the closet opens immediately.
        List<YarnTask> waits = new List<YarnTask>();
        foreach (DialogueRunner dr in _dialogueRunners)
        {
            if (dr.tag == Enums.DialogueType.Dialogue.ToString())
            {
                waits.Add(WaitForDialogueEnd(dr));
            }
        }

        await YarnTask.WhenAll(waits);
        _chapterManager.OpenCloset(npc, errorNode, nextNode);
    }

    private static async YarnTask WaitForDialogueEnd(DialogueRunner dr)
    {
        // WaitUntil checks the condition each frame until this runner reports no dialogue running.
        await YarnTask.WaitUntil(() => !dr.IsDialogueRunning);
    }

    /// <summary>
    /// Checks for all clothing currently available, returns a bool if all of them is fed and changed (true if all is found)
    /// </summary>
    public bool CheckRequirements(string haterIDString)
    {
        if (!Enum.TryParse(haterIDString, out ClothingChapterManager.HaterID haterID))
        {
            ConDebug.LogError("Couldnt parse npc " + haterIDString + ".");
            return false;
        }

        return _chapterManager.CheckRequirements(haterID);
    }

    public bool IsClothingEquipped(string styleString, string typeString)
    {
        // An unparsable style or type, or a missing manager, returns false. Yarn cannot tell that
        // apart from the item simply not being equipped.
        if (!Enum.TryParse(styleString, out ClothingID.ClothingStyle style))
        {
            ConDebug.LogError("ClothingEvents: " + styleString + " is not a valid clothing style.");
            return false;
        }
        if (!Enum.TryParse(typeString, out ClothingID.ClothingType type))
        {
            ConDebug.LogError("ClothingEvents: " + typeString + " is not a valid clothing type.");
            return false;
        }

        if (_chapterManager == null)
        {
            ConDebug.LogError("ClothingEvents: Missing chapter manager.");
            return false;
        }

        return _chapterManager.IsClothingEquipped(style, type);
    }

    public void MarkForDestruction()
    {
        if (_chapterManager == null)
        {
            return;
        }

        _chapterManager.MarkForDestruction();
    }
}
