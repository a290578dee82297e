/*
 * Persistent singleton that moves the game between scenes behind a black screen. LoadScene fades
 * the screen in, hides the old scene by making a runtime "Transit" scene active and unloading the
 * old one, then streams the target scene with activation held back until it is ready. Unity's
 * sceneLoaded event then runs OnSceneLoaded, which finds the scene's SceneSetup, runs its loading
 * and setup while the black screen fades away, and finally starts the scene. The Load* methods
 * record a ChapterProgress stage so ResetChapter can tell IReloadable objects to destroy
 * themselves and reload that same stage. LoadScene shares two flags with OnSceneLoaded: one blocks
 * overlapping loads, and one lets setup run once per load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Yarn.Unity;

public class Director : MonoBehaviour
{
    [SerializeField]
    private string _introScene;
    [SerializeField]
    private string _campfireScene;
    [SerializeField]
    private string _chapterScene;
    [SerializeField]
    private ChapterProgress _chapterProgress;
    /// <summary>
    /// Stays -1 until SetUpChapter stores an index, and GetLastLoadedChapterIdx returns it
    /// unchanged.
    /// </summary>
    [SerializeField]
    private int _chapterIdx = -1;

    /// <summary>
    /// Set by the first Director to wake and cleared in OnDestroy only when it still points to that
    /// object.
    /// </summary>
    public static Director instance;

    [Header("Loading indicator UI")]
    [SerializeField] private GameObject _loadingIndicator;

    [Header("Fadeout settings")]
    [SerializeField] private FadeToBlack _blackScreen;
    [SerializeField, Tooltip("Time it takes the blackscreen to fade in. Meaning the blackscreen becomes visible in...")]
    private float _fadeIn = 0.5f;
    [SerializeField, Tooltip("Time it takes tha blackscreen to fade out in menu. Meaning the blackscreen becomes invisible in...")]
    private float _menuFadeOut = 0.1f;
    [SerializeField, Tooltip("Time it takes the blackscreen to fade out in scene. Meaning the blackscreen becomes invisible in...")]
    private float _sceneFadeOut = 3f;
    [SerializeField, Tooltip("Delay before fading out screen for everything to load, in seconds")]
    private float _loadingDelay = 0.5f;
    [Header("Additional black screen under dialogue")]
    [field: SerializeField] public FadeToBlack dialogueBlackScreen { get; private set; }

    /// <summary>
    /// Cleared in LoadScene's finally block, so a load that throws partway still lets later loads
    /// start.
    /// </summary>
    private bool _loadingScene; //prevents duoble loads from clicking quickly
    /// <summary>
    /// LoadScene sets this to false and the first OnSceneLoaded sets it to true, so any further
    /// sceneLoaded events before the next LoadScene are ignored.
    /// </summary>
    private bool _onSceneLoadedCalled;
    /// <summary>
    /// Name of an empty scene created at runtime to stay active while the previous scene unloads.
    /// </summary>
    private const string TRANSIT_SCENE = "Transit";

    /// <summary>
    /// Stage of the current chapter that was loaded last; ResetChapter reloads Intro, Middle or
    /// Outro and refuses None.
    /// </summary>
    public enum ChapterProgress
    {
        None,
        Intro,
        Middle,
        Outro,
    }

    private void Awake()
    {
        ConDebug.Log($"Director {name} Awake called.");

        // The first Director to wake keeps the role, and any later one destroys itself and returns
        // before it is marked persistent.
        if (instance == null)
        {
            //if we dont have an instance (this will only be the case on first awake)
            instance = this;
        }
        else if (instance != this)
        {
            ConDebug.LogWarning($"Multiple directors in a single scene! Deleting {gameObject.name}");
            Destroy(gameObject);
            return;
        }
        DontDestroyOnLoad(gameObject);

        // Only the direct parent is also made persistent, not any ancestor above it.
        if (gameObject.transform.parent != null)
        {
            DontDestroyOnLoad(transform.parent.gameObject);
        }
    }

    private void OnEnable()
    {
        // OnDisable and OnDestroy both remove this handler again, so a disabled Director ignores
        // scene loads.
        SceneManager.sceneLoaded += OnSceneLoaded;

    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    #region Fade In and Out methods

    /// <summary>
    /// Starts fading out the Director's black screen.
    /// </summary>
    /// <param name="wait">Whether to wait for the fade to complete</param>
    /// <returns></returns>
    public async YarnTask FadeIn(bool wait, float fadeTime = 0.5f)
    {
        // Uses the Director's own _blackScreen; the overload below takes any screen.
        await FadeIn(wait, _blackScreen, fadeTime);
    }

    /// <summary>
    /// Starts fading out an assigned black screen.
    /// </summary>
    /// <param name="wait">Whether to wait for the fade to complete</param>
    /// <returns></returns>
    public async YarnTask FadeIn(bool wait, FadeToBlack blackscreen, float fadeTime = 0.5f)
    {
        if (blackscreen != null)
        {
            // With wait false the fade is started and left running, and this method returns at
            // once.
            if (wait)
            {
                await blackscreen.FadeIn(fadeTime);
            }
            else
            {
                blackscreen.FadeIn(fadeTime).Forget();
            }
        }
        else
        {
            ConDebug.LogWarning("Cannot fade black screen, not assigned.");
        }
    }

    /// <summary>
    /// Starts fading in a black screen
    /// </summary>
    /// <param name="wait">Whether to wait for the fade to complete</param>
    /// <returns></returns>
    public async YarnTask FadeOut(bool wait, FadeToBlack blackscreen, float fadeTime = 0.5f, float startDelay = 0f)
    {
        // A null screen only logs a warning, so callers continue without any fade.
        if (blackscreen != null)
        {
            if (wait)
            {
                await blackscreen.FadeOut(fadeTime, startDelay);
            }
            else
            {
                blackscreen.FadeOut(fadeTime, startDelay).Forget();
            }
        }
        else
        {
            ConDebug.LogWarning("Cannot fade black screen, not assigned.");
        }
    }

    /// <summary>
    /// Fades away both the main and the dialogue black screen at once, skipping any screen whose
    /// alpha is 0 or that is unassigned, so a fully clear screen gets no extra fade.
    /// </summary>
    public async YarnTask CompleteFadeOut(bool wait, float fadeTime = 0.5f, float startDelay = 0f)
    {
        List<YarnTask> tasks = new List<YarnTask>();

        if (_blackScreen != null && CheckScreenAlpha(_blackScreen) > 0)
        {
            tasks.Add(FadeOut(wait, _blackScreen, fadeTime, startDelay));
        }
        if (dialogueBlackScreen != null && CheckScreenAlpha(dialogueBlackScreen) > 0)
        {
            tasks.Add(FadeOut(wait, dialogueBlackScreen, fadeTime, startDelay));
        }

        // When both screens are already clear the list is empty and nothing is awaited.
        if (tasks.Count > 0)
        {
            await YarnTask.WhenAll(tasks);
        }
    }
    #endregion

    /// <summary>
    /// Sets up the scenes after loading, looks for a SceneSetup tagged object in the scene
    /// And start's its dialogue if assigned
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="mode"></param>
    private async void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Runs once per LoadScene call; see _onSceneLoadedCalled.
        if (_onSceneLoadedCalled) return;
        _onSceneLoadedCalled = true;

        ConDebug.Log($"Director {name} called OnSceneLoaded.");

        // Without a main black screen the whole setup is skipped, including finding and starting
        // SceneSetup.
        if (_blackScreen == null)
        {
            ConDebug.LogWarning($"Cannot fade black screen in director {name}, not assigned.");
            return;  //if fade in was not assigned
        }

        // The SceneSetup search below runs one frame after the load event.
        await Awaitable.NextFrameAsync();

        SceneSetup sceneSetup = null;
        bool startWithDialogue = false;

        // These local functions write sceneSetup and startWithDialogue, which the outer method
        // reads after calling them.
        async YarnTask SetupScene()
        {
            sceneSetup = FindFirstObjectByType<SceneSetup>();
            if (sceneSetup == null) return;

            await sceneSetup.LoadScene();
        }

        // Only called after SetupScene found a SceneSetup, so sceneSetup is not null here.
        async YarnTask FinishScene()
        {
            if (dialogueBlackScreen != null)
            {
                if (sceneSetup.StartWithDialogue)
                {
                    // This line runs before FinishScene's first await, so the flag is already set
                    // when the fade duration is chosen below. It stays false whenever
                    // dialogueBlackScreen is unassigned.
                    startWithDialogue = true;
                    dialogueBlackScreen.ActivateBlackScreen();
                }
                else
                {
                    dialogueBlackScreen.DeactivateBlackScreen();
                }
            }

            await sceneSetup.SetupScene();
        }

        await SetupScene();

        List<YarnTask> tasks = new List<YarnTask>();

        // Cleared before FinishScene runs, so only the current scene's SceneSetup can set it.
        startWithDialogue = false;

        if (sceneSetup != null)
        {
            tasks.Add(FinishScene());
        }

        // The main menu and scenes that open with dialogue use the short menu fade. With the
        // default values that is a 0.1 s fade against 3 s, both after a 0.5 s delay.
        if (scene.name == "MainMenu" || startWithDialogue)
        {
            tasks.Add(FadeOut(true, _blackScreen, _menuFadeOut, _loadingDelay));
        }
        else
        {
            tasks.Add(FadeOut(true, _blackScreen, _sceneFadeOut, _loadingDelay));
        }

        // Scene setup and the fade run together, and StartScene waits until both have finished.
        await YarnTask.WhenAll(tasks);

        if (sceneSetup != null)
        {
            sceneSetup.StartScene();
        }

        //fade out automatically at the end
        if (_blackScreen != null && _blackScreen.CheckScreenOff() == false)
        {
            await _blackScreen.FadeOut(2f);
        }
    }

    /// <summary>
    /// Returns 0 for a missing screen, so callers treat it as already clear.
    /// </summary>
    public float CheckScreenAlpha(FadeToBlack screen)
    {
        if (screen != null)
        {
            return screen.CheckAlpha();
        }
        else
        {
            return 0f;
        }
    }

    #region Various scene loading methods

    /// <summary>
    /// Declared async void, so callers cannot await the load and it runs on over later frames.
    /// </summary>
    public async void LoadScene(string scene)
    {
        if (_loadingScene)
        {
            ConDebug.LogWarning($"A different scene is already loading! Can't load {scene}");
            return;
        }

        // CanStreamedLevelBeLoaded is false for names missing from the build settings, and an
        // empty name is rejected first.
        if (string.IsNullOrEmpty(scene) || !Application.CanStreamedLevelBeLoaded(scene))
        {
            ConDebug.LogError($"Can't load scene '{scene}': not in build settings. Staying in the current scene.");
            return;
        }
        ConDebug.Log("Loading scene " + scene + ".");

        _loadingScene = true;
        // Resetting this lets the sceneLoaded event raised by this load run scene setup.
        _onSceneLoadedCalled = false;

        try
        {
            // Fade-out black screen.
            await FadeIn(true, _blackScreen, _fadeIn);
            if (_loadingIndicator != null)
            {
                _loadingIndicator.SetActive(true);
            }

            ///Unload all the other scenes before we load a new one
			await UnloadCurrentSceneAsync();

            // ------------------------------------
            // LOAD THE ACTUAL SCENE
            // ------------------------------------
            // Start load, but delay activation until we are good and ready
            AsyncOperation op = SceneManager.LoadSceneAsync(scene);
            // The scene loads in the background but is not switched in until this flag is set to
            // true.
            op.allowSceneActivation = false;
            while (op.progress < 0.9f)     //progres stops at 0.9
            {
                await Awaitable.NextFrameAsync();
            }

            // Activate scene
            op.allowSceneActivation = true;
            // Because the load uses single mode, Unity closes the other loaded scenes, including
            // Transit, when this finishes.
            while (!op.isDone)
            {
                await Awaitable.NextFrameAsync();
            }

            //deactivate loading indicator
            if (_loadingIndicator != null)
            {
                _loadingIndicator.SetActive(false);
            }
        }
        finally
        {
            _loadingScene = false;
        }
    }

    /// <summary>
    /// Makes a Transit scene active and unloads the previously active scene, then frees unused
    /// assets and runs a garbage collection.
    /// </summary>
    static async Awaitable UnloadCurrentSceneAsync()
    {
        // Get current scene
        Scene current = SceneManager.GetActiveScene();

        // Actually do the unloadings
        // The transit scene activation is simple
        // We simply create a new Scene.
        // No CreateSceneAsync because manager tends to whine about threading bullshit.
        Scene transit = SceneManager.GetSceneByName(TRANSIT_SCENE);
        // Reuses a Transit scene that is already loaded and creates an empty one only when none
        // exists.
        if (!transit.IsValid())
        {
            transit = SceneManager.CreateScene(TRANSIT_SCENE);
        }

        // Actual load
        if (current != transit)
        {
            SceneManager.SetActiveScene(transit);  //set transit scene active
            
            AsyncOperation op = SceneManager.UnloadSceneAsync(current);
            // A null operation means Unity did not start an unload, so there is nothing to wait
            // for.
            if (op != null)
            {
                while (!op.isDone) await Awaitable.NextFrameAsync();
            }
        }

        // ------------------------------------
        // CLEAN UP THOSE UNUSED ASSETS
        // ------------------------------------
        AsyncOperation cleanup = Resources.UnloadUnusedAssets();
        // Once the old scene is gone, its assets are no longer referenced and this step can free
        // them.
        while (!cleanup.isDone)
        {
            await Awaitable.NextFrameAsync();
        }


        GC.Collect();
    }


    public void LoadCampfireScene()
    {
        // The stage is recorded even when LoadScene then refuses because a load is running or the
        // name is invalid.
        _chapterProgress = ChapterProgress.Outro;
        LoadScene(_campfireScene);
    }

    public void LoadChapterScene()
    {
        _chapterProgress = ChapterProgress.Middle;
        LoadScene(_chapterScene);
    }

    /// <summary>
    /// Loads the scene that comes from player clicking a continue button from menus.
    /// </summary>
    public void LoadIntroScene()
    {
        ConDebug.Log($"Director is loading scene {_introScene}.");
        _chapterProgress = ChapterProgress.Intro;
        LoadScene(_introScene);
    }

    /// <summary>
    /// The ending parameter becomes the campfire scene. Progress is set to None, so ResetChapter
    /// does nothing until one of the Load methods runs.
    /// </summary>
    public void SetUpChapter(string intro, string chapter, string ending, int chapterIdx)
    {
        _introScene = intro;
        _chapterScene = chapter;
        _campfireScene = ending;
        _chapterProgress = ChapterProgress.None;
        _chapterIdx = chapterIdx;
    }

    public void ResetChapter()
    {
        ConDebug.LogWarning("Resetting chapter...");
        // For each resettable stage, IReloadable objects are destroyed first and then the same
        // stage's scene is loaded again.
        switch (_chapterProgress)
        {
            case ChapterProgress.Intro:
                DestroyAllReloadables();
                LoadIntroScene();
                break;
            case ChapterProgress.Middle:
                DestroyAllReloadables();
                LoadChapterScene();
                break;
            case ChapterProgress.Outro:
                DestroyAllReloadables();
                LoadCampfireScene();
                break;
            default:
                ConDebug.LogWarning($"Chapter is not in a state that could be reset: {_chapterProgress}.");
                break;
        }
    }

    private void DestroyAllReloadables()
    {
        // FindObjectsByType returns active MonoBehaviours by default, and OfType keeps only those
        // that implement IReloadable.
        IEnumerable<IReloadable> reloadables = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IReloadable>();

        ConDebug.LogWarning($"Theres {reloadables.Count()} objects to destroy.");

        foreach (var reloadable in reloadables)
        {
            reloadable.DestroyBeforeReload();
        }
    }

    /// <summary>
    /// Loads the main menu.
    /// </summary>
    public void LoadMainMenu()
    {
        // LoadScene and OnSceneLoaded both use the literal "MainMenu"; OnSceneLoaded uses it to
        // choose the short fade.
        _chapterProgress = ChapterProgress.None;
        LoadScene("MainMenu");
    }
    #endregion

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;

        // A duplicate destroyed in Awake reaches this point too, but it must not clear the real
        // instance.
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// For LoadFromMemory only: gets the latest loaded chapter idx.
    /// </summary>
    /// <returns></returns>
    internal int GetLastLoadedChapterIdx()
    {
        // Returns the index from the last SetUpChapter call, or -1 if it was never called.
        return _chapterIdx;
    }
}
