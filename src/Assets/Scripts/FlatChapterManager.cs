/*
 * Persists across scene loads to carry the flat-hunting chapter's state: the current week, the
 * flats acquired so far, the flat finally picked and whether the chapter ran out of time. On each
 * scene load it reads the scene's FlatSceneIdentifier. For flat scenes it resets the time resource
 * and binds the time-depletion dialogues; for the map scene it asks FlatsMapManager for the week's
 * flats and wires their buttons. Those buttons call back into PlayFlatScene or PickFinalFlat,
 * which load scenes through the Director cached in Awake. Every week change pushes a global FMOD
 * parameter, and the object destroys itself on listed scenes or after MarkForDestruction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Yarn.Unity;
using UnityEngine.SceneManagement;
using FMODUnity;

public class FlatChapterManager : MonoBehaviour, IReloadable
{
    /// <summary>
    /// While true, scene loads are handled; once cleared by MarkForDestruction, the next scene
    /// unload destroys this object.
    /// </summary>
    private bool _shouldStayAlive = true;
    /// <summary>
    /// Holds unique IDs only, since AcquireFlat rejects duplicates; PrepareFinalWeek compares its
    /// count with the flats it finds.
    /// </summary>
    private List<FlatID.ID> _acquiredFlats = new List<FlatID.ID>();
    /// <summary>
    /// Kept from the inspector only in debug mode; otherwise Awake resets it to None.
    /// </summary>
    [SerializeField] private FlatID.ID _startingPick = FlatID.ID.None;

    // The player has the option not to leave the apartment during an entire game day.
    // When this happens, we trigger this.
    private bool _outOfTime;

    [Header("Scenes")]
    [SerializeField] private string _flatScenePrefix;
    [SerializeField] private string _mapMenuSceneName;

    [Header("Time resource references")]
    [Tooltip("For tracking time in scenes")]
    [SerializeField] private TimeResource _time;
    [SerializeField] private DialogueInteraction _almostDepletedTime;
    [SerializeField] private string _almostDepletedTimeNodeName;
    [SerializeField] private DialogueInteraction _depletedTime;
    [SerializeField] private string _depletedTimeNodeName;

    [Header("References")]
    [SerializeField] private CanvasFader _resourceUI;

    /// <summary>
    /// Advanced one step by AdvanceWeek and forced to WeekFinal by PlayMapScene once out of time;
    /// it selects which flats the map offers and which map dialogue node is used.
    /// </summary>
    private FlatID.Week _currentWeek;
    private Director _director;
    /// <summary>
    /// Set by PickFinalFlat and read through GetPickedFlat.
    /// </summary>
    private FlatID.ID _pickedFlat;

    [Header("Entering these scenes auto destroys this object")]
    [SerializeField] private List<string> _destroyerScenes;

    [Header("Debug")]
    [SerializeField] private bool _debugManager;
    /// <summary>
    /// Copied into _currentWeek in Awake whether or not debug mode is on.
    /// </summary>
    [SerializeField] private FlatID.Week _startingWeek;

    private void Awake()
    {
        // Only the non-debug path marks the object to survive scene loads; in debug mode it keeps
        // the inspector's starting pick and lives with its own scene.
        if (!_debugManager)
        {
            _shouldStayAlive = true;
            DontDestroyOnLoad(this);
            _startingPick = FlatID.ID.None;
        }

        // These are static scene events; OnDestroy removes both handlers.
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
        _currentWeek = _startingWeek;
        _pickedFlat = _startingPick;
        // Pushes the starting week to FMOD at once, so the parameter is set before any week
        // change.
        UpdateWeeksParameter();
        // Cached once; because the manager persists, later scene loads keep using this reference.
        _director = FindAnyObjectByType<Director>();
        if (_director == null)
        {
            ConDebug.LogError(name + " can't find Director in the scene!");
        }
        if (_resourceUI == null)
        {
            ConDebug.LogWarning("Did you forget to assign ResourceUI CanvasFader to FlatCHapterManager?");
        }

        // Only a warning here; OnSceneLoaded repeats the lookup on each load.
        if (FindAnyObjectByType<FlatSceneIdentifier>() == null)
        {
            ConDebug.LogWarning("FlatChapterManager: Couldn't find identifier. Did you forget to put one here, or should the manager not be in this scene?");
            return;
        }
    }

    private void OnSceneUnloaded(Scene current)
    {
        ConDebug.Log("Unloading scene..."+ current.name);
        // Destruction happens on the unload that follows MarkForDestruction, not at the call
        // itself.
        if (!_shouldStayAlive)
        {
            ConDebug.Log("Destroying clothing manager...");
            Destroy(gameObject);
        }
    }

    private async void OnSceneLoaded(Scene current, LoadSceneMode mode)
    {
        // Skips all preparation once MarkForDestruction has been called.
        if (!_shouldStayAlive) return;

        // Commit suicide when in these scenes
        foreach (string scene in _destroyerScenes)
        {
            // Exact, case-sensitive match on the scene name.
            if (scene == current.name)
            {
                Destroy(gameObject);
                return;
            }
        }

        FlatSceneIdentifier identifier = FindAnyObjectByType<FlatSceneIdentifier>();
        if (identifier == null)
        {
            ConDebug.LogWarning($"{this.GetType()}: Couldn't find identifier in scene {current.name}. Did you forget to put one here, or should the manager not be in this scene?");
            return;
        }

        // Prep scenes are recognised but need no preparation.
        switch (identifier.GetID)
        {
            case FlatSceneIdentifier.ID.Flat:
                await PrepareFlatScene();
                break;

            case FlatSceneIdentifier.ID.Menu:
                await PrepareMenuScene();
                break;

            case FlatSceneIdentifier.ID.Prep:
                break;
        }
    }


    private async YarnTask PrepareFlatScene()
    {
        if (_time != null)
        {
            // Triggers and resource are reset before ResourceSetUp runs, in this order, on every
            // flat scene load.
            _time.ResetTriggers();
            _time.ResetResource();
            _time.ResourceSetUp();
        }

        // Set up DeathManager dialogues
        if (_depletedTime != null)
        {
            // The runner is found by a tag whose text is the interaction's dialogue type; when no
            // active object carries that tag, FindWithTag returns null and ?. skips GetComponent.
            DialogueRunner runner = GameObject.FindWithTag(_depletedTime.GetDialogueType.ToString())?.GetComponent<DialogueRunner>();

            if (runner == null)
            {
                ConDebug.LogWarning($"FlatChapterManager: Preparing flat scene: Couldnt find dialogue runner with tag {_depletedTime.GetDialogueType.ToString()}.");
            }
            else
            {
                   // Binds the interaction to this runner's Yarn project and the configured node;
                   // a failure only logs, and set-up continues.
                   if (!_depletedTime.SetProjectAndNodeAndCheck(runner.YarnProject, _depletedTimeNodeName))
                {
                    ConDebug.LogWarning($"FlatChapterManager: Preparing flat scene: Couldnt set the dialogue reference for depleted time correctly. Node name: {_depletedTimeNodeName}. Project name {runner.YarnProject}.");
                }
            }
        }

        if (_almostDepletedTime != null)
        {
            // Same runner lookup and binding as for _depletedTime, using its own node name.
            DialogueRunner runner = GameObject.FindWithTag(_almostDepletedTime.GetDialogueType.ToString())?.GetComponent<DialogueRunner>();

            if (runner == null)
            {
                ConDebug.LogWarning($"FlatChapterManager: Preparing flat scene: Couldnt find dialogue runner with tag {_almostDepletedTime.GetDialogueType.ToString()}.");
            }
            else
            {
                if (!_almostDepletedTime.SetProjectAndNodeAndCheck(runner.YarnProject, _almostDepletedTimeNodeName))
                {
                    ConDebug.LogWarning($"FlatChapterManager: Preparing flat scene: Couldnt set the dialogue reference for depleted time correctly. Node name: {_almostDepletedTimeNodeName}. Project name {runner.YarnProject}.");
                }
            }
        }

        if (_resourceUI != null)
        {
            // Awaited last, so the resource UI fades in only after the time and dialogue set-up
            // have run.
            await _resourceUI.FadeCanvasGroup(true);
        }
    }

    private async YarnTask PrepareMenuScene()
    {
        if (_time != null)
        {
            // Mark the fact that time is not depleted so we dont have to reset anything for the following day.
            _time.ResetResource();
        }

        // Find manager in the scene and prepare it
        FlatsMapManager flatsManager = FindAnyObjectByType<FlatsMapManager>();
        if (flatsManager == null)
        {
            ConDebug.LogError("Flat Map scene is missing FlatsMapManager!");
        }
        else
        {
            // The final week offers only acquired flats and sends a pick to PickFinalFlat; other
            // weeks offer that week's listed flats, each opening its flat scene.
            if (_currentWeek == FlatID.Week.WeekFinal)
            {
                List<FlatsMapManager.Flat> flats = await flatsManager.PrepareFinalWeek(_acquiredFlats);

                // PrepareFinalWeek returns null when nothing was acquired or no final week is
                // registered, leaving no buttons wired.
                if (flats != null)
                {
                    foreach (FlatsMapManager.Flat flat in flats)
                    {
                        ConDebug.Log($"Assigning button to flat {flat.ID}.");
                        // foreach gives each iteration its own flat variable, so every listener
                        // captures its own ID.
                        flat.FlatButton.ConfirmButton.onClick.AddListener(() =>
                        {
                            PickFinalFlat(flat.ID);
                        });
                    }
                }
            }
            else
            {
                ConDebug.Log("Preparing map with available flats...");
                List<FlatsMapManager.Flat> flats = await flatsManager.PrepareWeek(_currentWeek);
                if (flats == null)
                {
                    ConDebug.LogError("FlatChapterManager: When preparing the flat buttons, FlatsMapManager returned empty list of flats. Can't prepare the buttons.");
                }
                else
                {
                    foreach (FlatsMapManager.Flat flat in flats)
                    {
                        flat.FlatButton.ConfirmButton.onClick.AddListener(() =>
                        {
                            PlayFlatScene(flat.ID);
                        });
                    }
                }
            }
        }

        // Prepare UI
        if (_resourceUI != null)
        {
            // Runs after the flat buttons are wired and before the week dialogue is set.
            await _resourceUI.FadeCanvasGroup(true);
        }

        // Prepare dialogues
        FlatMapDialogue mapDialogue = FindAnyObjectByType<FlatMapDialogue>();

        if (mapDialogue == null)
        {
            ConDebug.LogError("Flat Map scene is missing FlatMapDialogue!");
        }
        else
        {
            // The node name comes from the current week, which PlayMapScene may already have moved
            // to WeekFinal.
            mapDialogue.PlayDialogue(_currentWeek);
        }
    }

    /// <summary>
    /// Builds the scene name as _flatScenePrefix followed by the enum member's name and loads it
    /// through the cached Director.
    /// </summary>
    public void PlayFlatScene(FlatID.ID flatID)
    {
        // To play flat scene, construct scene name based on the ID
        string flatScene = _flatScenePrefix + flatID.ToString();

        // CanStreamedLevelBeLoaded is false for names not in the build's scene list, so a
        // mismatched prefix or enum name stops here with an error.
        if (!Application.CanStreamedLevelBeLoaded(flatScene))
        {
            ConDebug.LogError($"FlatChapterManager: The scene name saved for {flatID} is {flatScene} and it is not a valid scene!");
            return;
        }

        _director.LoadScene(flatScene);
    }

    public void PlayMapScene()
    {
        // Without a Director nothing loads and nothing is logged.
        if (_director == null) return;

        // If we are not at final week and out of time, the week will be set to the final one.
        if (!Application.CanStreamedLevelBeLoaded( _mapMenuSceneName))
        {
            ConDebug.LogError($"FlatChapterManager: Map menu scene invalid name: {_mapMenuSceneName}.");
            return;
        }

        // Running out of time skips the remaining weeks: from any earlier week, the next map visit
        // jumps straight to WeekFinal.
        if (_currentWeek != FlatID.Week.WeekFinal && _outOfTime) 
        { 
            _currentWeek = FlatID.Week.WeekFinal; 
        }

        UpdateWeeksParameter();
        _director.LoadScene(_mapMenuSceneName);
    }

    public void AdvanceWeek()
    {
        // Steps by the enum's underlying integer with no cap at WeekFinal; UpdateWeeksParameter
        // clamps the index it reads.
        _currentWeek = (FlatID.Week)((int)_currentWeek + 1);
        ConDebug.Log($"Current week is now {_currentWeek}.");
        UpdateWeeksParameter();
    }

    // Global ambience parameter (e.g. "weeks") that follows the current week index (0 = WeekOne ... final).
    [Header("Audio")]
    [SerializeField] [Tooltip("Global FMOD parameter that follows the current week (e.g. ambience that changes as time passes).")]
    private string _weeksParameterName = "weeks";
    /// <summary>
    /// Indexed by the week's integer value; the default gives 1 for every week, so the parameter
    /// does not change until the inspector sets other values.
    /// </summary>
    [SerializeField] [Tooltip("Value of the parameter for each week, in the order of FlatID.Week: Week One, Week Two, Week Three, Week Four, Final.")]
    private float[] _weeksParameterValues = new float[] { 1f, 1f, 1f, 1f, 1f };

    // Set the parameter safely; the manager persists across scenes so this covers the whole timeline.
    private void UpdateWeeksParameter()
    {
        // No name or no values means no FMOD call at all.
        if (string.IsNullOrEmpty(_weeksParameterName) || _weeksParameterValues == null || _weeksParameterValues.Length == 0) return;

        // Clamping keeps the index in range: with five values, a week value of 7 reads index 4 and
        // a negative one reads index 0.
        int index = Mathf.Clamp((int)_currentWeek, 0, _weeksParameterValues.Length - 1);
        // The final false means FMOD applies the parameter's seek speed rather than jumping to the
        // value instantly.
        RuntimeManager.StudioSystem.setParameterByName(_weeksParameterName, _weeksParameterValues[index], false);
    }

    /// <summary>
    /// Adds a flat once; a repeat only logs a warning, so the list never holds duplicates.
    /// </summary>
    public void AcquireFlat(FlatID.ID flat)
    {
        // Make sure we have list initialized
        _acquiredFlats ??= new List<FlatID.ID>();

        if (_acquiredFlats.Contains(flat))
        {
            ConDebug.LogWarning($"Trying to acquire flat that is already in inventory: {flat}.");
            return;
        }

        _acquiredFlats.Add(flat);
    }

    /// <summary>
    /// Returns how many flats has player collected so far - nullObject pattern
    /// </summary>
    /// <returns></returns>
    public int GetNoAcquiredFlats()
    {
        if (_acquiredFlats != null)
        {
            return _acquiredFlats.Count;
        }

        return 0;
    }

    /// <summary>
    /// Stores the pick on this persistent object before the campfire scene loads, so later scenes
    /// can read it through GetPickedFlat.
    /// </summary>
    public void PickFinalFlat(FlatID.ID flat)
    {
        _pickedFlat = flat;

        // Load the prefinal scene
        _director.LoadCampfireScene();
    }

    public FlatID.ID GetPickedFlat()
    {
        return _pickedFlat;
    }

    public bool IsFlatAcquired(FlatID.ID flatID)
    {
        return _acquiredFlats != null && _acquiredFlats.Contains(flatID);
    }

    /// <summary>
    /// Logs each acquired flat between separator lines, or a single line when there are none.
    /// </summary>
    private void PrintDebugAcquiredFlats()
    {
        ConDebug.Log("-------------");
        if (_acquiredFlats != null && _acquiredFlats.Count > 0)
        {
            foreach (FlatID.ID flat in _acquiredFlats)
            {
                ConDebug.Log($"Acquired flat: {flat}.");
            }
        }
        else
        {
            ConDebug.Log($"No acquired flats.");
        }
        ConDebug.Log("-------------");
    }

    #region Public functions

    /// <summary>
    /// The player has the option not to leave the apartment during an entire game day.
    /// When this happens, we trigger this.
    /// </summary>
    public void RunOutOfChapterTime()
    {
        // This flag is read by PlayMapScene, and no method here clears it.
        _outOfTime = true;
    }

    public bool OutOfTime
    {
        get { return _outOfTime; }
    }

    #endregion

    public void MarkForDestruction()
    {
        // Takes effect on the next scene unload rather than immediately; until then scene loads
        // are ignored.
        _shouldStayAlive = false;
    }

    private void OnDestroy()
    {
        // SceneManager events are static and would otherwise keep calling into this destroyed
        // object.
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    public void DestroyBeforeReload()
    {
        // IReloadable hook: destroys at once instead of waiting for a scene unload.
        Destroy(gameObject);
    }
}
