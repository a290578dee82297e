/*
 * Bridges Yarn dialogue to the flat chapter. Awake makes sure a FlatChapterManager is available,
 * either the serialized one or one found in the scene, and RegisterEvents binds commands and
 * functions that forward to it. Flat names arrive as strings and are parsed into FlatID.ID before
 * they reach the manager. Each handler logs an error when the manager is gone or a name does not
 * parse, then returns early or gives a neutral value: false, 0 or the name of None.
 */
using System;
using UnityEngine;
using Yarn.Unity;

public class FlatEvents : YarnEvents
{
    [SerializeField, Tooltip("Don't assign if its temporary!")] private FlatChapterManager _flatChapterManager;

    private void Awake()
    {
        if (_flatChapterManager == null)
        {
            // The scene is searched only when nothing was assigned in the inspector.
            // FindAnyObjectByType gives no guarantee which one it returns if several managers
            // exist.
            _flatChapterManager = FindAnyObjectByType(typeof(FlatChapterManager)) as FlatChapterManager;
            if (_flatChapterManager == null)
            {
                ConDebug.LogError("FlatEvents: Can't find FlatChapterManager! Turning off!");
                // Unity does not call Start on a disabled behaviour, so any startup work done
                // there is skipped while no manager exists.
                enabled = false;
                return;
            }
        }
    }

    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.AddCommandHandler("loadMap", LoadMap);
            dr.AddCommandHandler("advanceWeek", AdvanceWeek);
            dr.AddCommandHandler<string>("acquireFlat", AcquireFlat);
            dr.AddCommandHandler<string>("pickFlat", PickFlat);
            dr.AddFunction<string, bool>("isFlatAcquired", IsFlatAcquired);
            dr.AddFunction<int>("getNoAcquiredFlats", GetNoAcquiredFlats);
            dr.AddFunction<string>("getPickedFlat", GetPickedFlat);
            dr.AddFunction<bool>("outOfTime", OutOfTime);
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
            dr.RemoveCommandHandler("loadMap");
            dr.RemoveCommandHandler("advanceWeek");
            dr.RemoveCommandHandler("acquireFlat");
            dr.RemoveCommandHandler("pickFlat");
            dr.RemoveFunction("isFlatAcquired");
            dr.RemoveFunction("getNoAcquiredFlats");
            dr.RemoveFunction("getPickedFlat");
            dr.RemoveFunction("outOfTime");
        }
    }

    public bool OutOfTime()
    {
        // The reference can still read as null later. Unity's null comparison is true for a
        // manager that has been destroyed, so every handler keeps this check.
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return false;
        }

        return _flatChapterManager.OutOfTime;
    }
    
    public void LoadMap()
    {
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return;
        }

        _flatChapterManager.PlayMapScene();
    }

    public void AdvanceWeek()
    {
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return;
        }

        _flatChapterManager.AdvanceWeek();
    }

    public void AcquireFlat(string flat)
    {
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return;
        }

        // Flat names are matched case-sensitively against FlatID.ID. A numeric string also parses.
        if (!Enum.TryParse(flat, out FlatID.ID flatID))
        {
            ConDebug.LogError($"FlatEvents: Couldn't parse flat string {flat}. Not a valid FlatID.");
            return;
        }

        _flatChapterManager.AcquireFlat(flatID);
    }

    public bool IsFlatAcquired(string flat)
    {
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return false;
        }

        if (!Enum.TryParse(flat, out FlatID.ID flatID))
        {
            ConDebug.LogError($"FlatEvents: Couldn't parse flat string {flat}. Not a valid FlatID.");
            return false;
        }

        return _flatChapterManager.IsFlatAcquired(flatID);
    }

    public int GetNoAcquiredFlats()
    {
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return 0;
        }

        // This is exposed to Yarn as getNoAcquiredFlats; when the manager is missing, scripts see
        // 0.
        return _flatChapterManager.GetNoAcquiredFlats();
    }

    public string GetPickedFlat()
    {
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return FlatID.ID.None.ToString();
        }
        // The enum name is returned as a string, so Yarn scripts compare against names such as
        // None rather than numbers.
        return _flatChapterManager.GetPickedFlat().ToString();
    }

    public void PickFlat(string flat)
    {
        if (_flatChapterManager == null)
        {
            ConDebug.LogError("FlatEvents: FlatChapterManager is null! This shouldn't happen.");
            return;
        }

        if (!Enum.TryParse(flat, out FlatID.ID flatID))
        {
            ConDebug.LogError($"FlatEvents: Couldn't parse flat string {flat}. Not a valid FlatID.");
            return;
        }

        // The Yarn command is pickFlat but the manager call is PickFinalFlat. getPickedFlat reads
        // the choice back.
        _flatChapterManager.PickFinalFlat(flatID);
    }
}
