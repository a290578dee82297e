/*
 * Exposes scene loading, screen fades, resource depletion and level reset to Yarn dialogue as
 * commands and one function. OnStart resolves a Director and a ResourceTracker before the base
 * class registers every handler on each runner, and most handlers return silently when their
 * dependency is still missing. Resource commands take a ResourceType member name as a string. A
 * reset is split in two commands: "resetLevel" starts ResetLevel without the dialogue waiting for
 * it, and "waitForReset" polls the _resetFinished flag that ResetLevel sets, with a time limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Yarn.Unity;

public class StageEvents : YarnEvents
{
    [Header("Debug")]
    [SerializeField] private float _maxResetTimeInSeconds = 5f; 
    [SerializeField] private Director _director;
    [SerializeField] private ResourceTracker _resourceTracker;
    /// <summary>
    /// False from the start of ResetLevel until its last priority pass ends; it is also false
    /// before any reset, so a WaitForReset with no reset running waits out both periods.
    /// </summary>
    private bool _resetFinished;
    /// <summary>
    /// Filled on the first reset and reused for every later one.
    /// </summary>
    private List<IResettable> _objsToReset;

    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dialogueRunner in _dialogueRunners)
        {
            dialogueRunner.AddCommandHandler<string>("loadScene", LoadScene);
            dialogueRunner.AddCommandHandler("loadMainScene", LoadMainScene);
            dialogueRunner.AddCommandHandler("loadEndingScene", LoadEndingScene);
            dialogueRunner.AddCommandHandler("loadMainMenu", LoadMainMenu);
            dialogueRunner.AddCommandHandler<string, float>("startDepleting", StartDepletingResource);
            // Same method at a rate of 1 through its one-argument overload.
            dialogueRunner.AddCommandHandler<string>("startDepletingDefault", StartDepletingResource);
            dialogueRunner.AddCommandHandler<string, float>("updateResource", UpdateResource);
            dialogueRunner.AddCommandHandler<string>("stopDepleting", StopDepletingResource);
            dialogueRunner.AddCommandHandler("stopDepletingAll", StopDepletingAllResources);
            dialogueRunner.AddCommandHandler<float>("changeWatchedDepletionRateOfEndurance",
                ChangeWatchedDepletionRateOfEndurance);
            dialogueRunner.AddCommandHandler<string>("resetResource", ResetResource);
            dialogueRunner.AddCommandHandler("fadeOutBackground", FadeOutBackground);
            dialogueRunner.AddCommandHandler<bool>("fadeInDialogueScreen", FadeInDialogueScreen);
            dialogueRunner.AddCommandHandler<bool>("fadeOutDialogueScreen", FadeOutDialogueScreen);
            dialogueRunner.AddCommandHandler("activateDialogueScreen", ActivateDialogueScreen);
            dialogueRunner.AddCommandHandler("waitForDialogueScreen", WaitForDialogueScreen);
            // Registered as a function so dialogue can branch on its bool result.
            dialogueRunner.AddFunction("enoughSceneTimeForReset", EnoughSceneTimeForReset);
            dialogueRunner.AddCommandHandler("resetLevel", ResetLevel);
            dialogueRunner.AddCommandHandler("waitForReset", WaitForReset);
        }
    }

    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dialogueRunner in _dialogueRunners)
        {
            dialogueRunner.RemoveCommandHandler("loadScene");
            dialogueRunner.RemoveCommandHandler("loadMainScene");
            dialogueRunner.RemoveCommandHandler("loadEndingScene");
            dialogueRunner.RemoveCommandHandler("loadMainMenu");
            dialogueRunner.RemoveCommandHandler("startDepleting");
            dialogueRunner.RemoveCommandHandler("startDepletingDefault");
            dialogueRunner.RemoveCommandHandler("updateResource");
            dialogueRunner.RemoveCommandHandler("stopDepleting");
            dialogueRunner.RemoveCommandHandler("stopDepletingAll");
            dialogueRunner.RemoveCommandHandler("changeWatchedDepletionRateOfEndurance");
            dialogueRunner.RemoveCommandHandler("resetResource");
            dialogueRunner.RemoveCommandHandler("fadeOutBackground");
            dialogueRunner.RemoveCommandHandler("fadeInDialogueScreen");
            dialogueRunner.RemoveCommandHandler("fadeOutDialogueScreen");
            dialogueRunner.RemoveCommandHandler("activateDialogueScreen");
            dialogueRunner.RemoveCommandHandler("waitForDialogueScreen");
            dialogueRunner.RemoveFunction("enoughSceneTimeForReset");
            dialogueRunner.RemoveCommandHandler("resetLevel");
            dialogueRunner.RemoveCommandHandler("waitForReset");
        }
    }
    
    //Called in the base class
    protected override void OnStart()
    {
        if (_director == null)
        {
            // Director.instance is preferred over a scene search.
            _director = Director.instance != null ? Director.instance : FindFirstObjectByType<Director>();
        }

        if (_director == null)
        {
            ConDebug.LogWarning(name + " could not find any director!");
        }

        if (_resourceTracker == null)
        {
            _resourceTracker = FindFirstObjectByType<ResourceTracker>();
        }

        if (_resourceTracker == null)
        {
            ConDebug.LogWarning(name + " could not find any resource trackers!");
        }

        base.OnStart();
    }

    #region Respond To Dialogue Commands

    public void ActivateDialogueScreen()
    {
        _director.dialogueBlackScreen.ActivateBlackScreen();
    }

    public async YarnTask FadeInDialogueScreen(bool wait)
    {
        await _director.FadeIn(wait, _director.dialogueBlackScreen, 0.5f);
    }

    public async YarnTask FadeOutDialogueScreen(bool wait)
    {
        await _director.FadeOut(wait, _director.dialogueBlackScreen, 0.5f, 0f);
    }

    public async YarnTask WaitForDialogueScreen()
    {
        // Lets dialogue continue only once Director reports the dialogue black screen's alpha at 1
        // or above.
        await YarnTask.WaitUntil(() => _director.CheckScreenAlpha(_director.dialogueBlackScreen) >= 1f);
    }

    public void LoadScene(string scene)
    {
        if (_director == null)
        {
            // Director.instance is checked again at call time, since the reference may have been
            // missing at startup; the other load commands just return.
            _director = Director.instance;
        }
        if (_director == null)
        {
            ConDebug.LogWarning(name + ": cannot load scene '" + scene + "', no Director found.");
            return;
        }

        _director.LoadScene(scene);
    }

    public void LoadMainScene()
    {
        if (_director == null)
        {
            return;
        }

        _director.LoadChapterScene();
    }

    public void LoadEndingScene()
    {
        if (_director == null)
        {
            return;
        }

        _director.LoadCampfireScene();
    }

    public void FadeOutBackground()
    {
        // The presenter is looked up on each call, and its task is started with Forget, so the
        // command returns without waiting for the fade.
        HorizontalLinePresenter horizontalLinePresenter = FindAnyObjectByType<HorizontalLinePresenter>();
        if (horizontalLinePresenter != null)
        {
            horizontalLinePresenter.FadeOutBackground().Forget();
        }
    }

    public void LoadMainMenu()
    {
        if (_director == null)
        {
            return;
        }

        _director.LoadMainMenu();
    }

    public void StartDepletingResource(string resource)
    {
        StartDepletingResource(resource, 1f);
    }

    public void StartDepletingResource(string resource, float depletionRate)
    {
        if (_resourceTracker == null)
        {
            return;
        }

        // Enum.TryParse without ignoreCase is case-sensitive, so "Endurance" parses but
        // "endurance" does not; an unknown name only logs a warning.
        if (!Enum.TryParse(resource, out ResourceType resourceType))
        {
            ConDebug.LogWarning("Invalid resource type: " + resource + ".");
            return;
        }

        _resourceTracker.StartDepletingResourceOverTime(resourceType, depletionRate);
    }

    public void StopDepletingResource(string resource)
    {
        if (_resourceTracker == null)
        {
            return;
        }

        if (!Enum.TryParse(resource, out ResourceType resourceType))
        {
            ConDebug.LogWarning("Invalid resource type: " + resource + ".");
            return;
        }

        _resourceTracker.StopDepletingResourceOverTime(resourceType);
    }

    public void StopDepletingAllResources()
    {
        if (_resourceTracker == null)
        {
            return;
        }

        _resourceTracker.StopDepletingAllResources();
    }

    public void ResetResource(string resource)
    {
        if (_resourceTracker == null)
        {
            return;
        }

        if (!Enum.TryParse(resource, out ResourceType resourceType))
        {
            ConDebug.LogWarning("Invalid resource type: " + resource + ".");
            return;
        }

        _resourceTracker.RestartResource(resourceType);
    }

    public void UpdateResource(string resource, float value)
    {
        if (_resourceTracker == null)
        {
            return;
        }

        if (!Enum.TryParse(resource, out ResourceType resourceType))
        {
            ConDebug.LogWarning("Invalid resource type: " + resource + ".");
            return;
        }

        _resourceTracker.UpdateResource(resourceType, value);
    }

    public void ChangeWatchedDepletionRateOfEndurance(float value)
    {
        if (_resourceTracker == null)
        {
            return;
        }

        // The cast yields null when the tracked Endurance resource is not an Endurance instance,
        // and then nothing changes.
        Endurance endurance = _resourceTracker.GetResource(ResourceType.Endurance) as Endurance;
        if (endurance != null)
        {
            endurance.ChangeDepletionRateWhenWatched(value);
        }
    }

    /// <summary>
    /// Returns true as soon as one runner reports running, and false for an empty array; the break
    /// keeps a later idle runner from overwriting an earlier true.
    /// </summary>
    public bool AreAnyDialogueRunnersStillRunning()
    {
        bool running = false;
        foreach (DialogueRunner runner in _dialogueRunners)
        {
            running = runner.IsDialogueRunning;
            if (running)
            {
                break;
            }
        }

        return running;
    }

    public bool EnoughSceneTimeForReset()
    {
       // True when no tracker exists, or when ChapterTime has reached the maximum of Time: with a
       // maximum of 300, a ChapterTime of 320 gives true and 250 gives false.
       return _resourceTracker == null || _resourceTracker.GetMaxResourceValue(ResourceType.Time) <=
                 _resourceTracker.GetResourceValue(ResourceType.ChapterTime);
    }
    
    /// <summary>
    /// Resets High, then Normal, then Low priority objects, starting all resets of a group together
    /// and awaiting them before the next group begins. Being async void, the command returns at the
    /// first await, so dialogue must use "waitForReset" to wait for the end.
    /// </summary>
    public async void ResetLevel()
    {
        _resetFinished = false;
        ConDebug.Log("Started resetting.");
        if (_objsToReset == null)
        {
            _objsToReset = FindAllResettableObjects();
        }

        // With nothing to reset, the flag is set straight away.
        if (_objsToReset.Count > 0)
        {
            ConDebug.Log("Resetting high priority objects.");
            // high priority first
            List<YarnTask> highTasks = new List<YarnTask>();
            foreach (var r in _objsToReset) if (r.GetPriority() == ResetPriority.High) highTasks.Add(r.ResetObject());
            await YarnTask.WhenAll(highTasks);
            
            // Give physics time to settle
            int startTime = Time.frameCount;
            // Example: started on frame 100, it resumes once frameCount reaches 102, leaving two
            // frame steps between groups.
            await YarnTask.WaitUntil(() => Time.frameCount > startTime + 1);

            // normal second
            ConDebug.Log("Resetting normal priority objects.");
            List<YarnTask> normalTasks = new List<YarnTask>();
            foreach (var r in _objsToReset) if (r.GetPriority() == ResetPriority.Normal) normalTasks.Add(r.ResetObject());
            await YarnTask.WhenAll(normalTasks);
            
            // Give physics time to settle
            startTime = Time.frameCount;
            await YarnTask.WaitUntil(() => Time.frameCount > startTime + 1);
            
            // low last
            ConDebug.Log("Resetting low priority objects.");
            List<YarnTask> lowTasks = new List<YarnTask>();
            foreach (var r in _objsToReset) if (r.GetPriority() == ResetPriority.Low) lowTasks.Add(r.ResetObject());
            await YarnTask.WhenAll(lowTasks);
        }
        ConDebug.Log("Finished resetting.");
        _resetFinished = true;
    }

    /// <summary>
    /// Polls once per frame until the reset finishes or _maxResetTimeInSeconds pass (5 by default).
    /// It then opens the on-screen log and waits up to twice that long again, and returns in every
    /// case, logging an error if the reset is still running.
    /// </summary>
    public async YarnTask WaitForReset()
    {
        // Counts scaled deltaTime, so this limit stretches or shrinks with Time.timeScale, while
        // the second wait counts unscaled time.
        for (float counter = _maxResetTimeInSeconds; !_resetFinished && counter > 0; counter -= Time.deltaTime)
        {
            await Awaitable.NextFrameAsync();
        }

        if (!_resetFinished)
        {
            ConDebug.LogWarning("Run out of time for reset, display error message!");
            ShowDebugLogsOnScreen logScreen = FindAnyObjectByType<ShowDebugLogsOnScreen>();
            if (logScreen != null)
            {
                logScreen.OpenLogScreen();
            }
            
            //Allow reset to run a couple more seconds
            for (float extra = _maxResetTimeInSeconds * 2; !_resetFinished && extra > 0; extra -= Time.unscaledDeltaTime)
            {
                await Awaitable.NextFrameAsync();
            }
            
            if (!_resetFinished)
            {
                ConDebug.LogError("Reset still not finished after the extra wait, continuing anyway.");
            }
        }
    }

    private List<IResettable> FindAllResettableObjects()
    {
        // FindObjectsByType skips inactive objects by default, so only active MonoBehaviours
        // implementing IResettable are kept.
        return new List<IResettable>(FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IResettable>());
    }

    #endregion
    
}
