/*
 * Loads one configured scene, either at Start or on request, immediately or after a countdown run
 * in Update. Loading goes through the Director when one exists and otherwise directly through
 * SceneManager, and happens at most once per component.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using Yarn.Unity;

// Loads a scene, optionally after a delay.
public class SceneLoader : MonoBehaviour
{
    [SerializeField] private bool _loadOnStart = true;

    [Header("Delay")]
    [Tooltip("If enabled, the scene is loaded after the delay below instead of immediately.")]
    public bool loadAfterDelay;
    [Tooltip("Delay in seconds before loading the scene.")]
    [Min(0f)] public float delaySeconds = 1f;
    [Tooltip("Ignore Time.timeScale, so the delay still runs while the game is paused.")]
    public bool useUnscaledTime = false;

    [SerializeField] private string _sceneName;

    private bool _isWaiting;
    private float _timeRemaining;
    private bool _isLoading;

    private void Start()
    {
        if (_loadOnStart)
        {
            LoadScene();
        }
    }

    private void Update()
    {
        if (!_isWaiting) return;

        // Counts down by frame time: with delaySeconds 1 at 60 frames per second, the load fires
        // after about 60 frames; unscaled time keeps counting while timeScale is 0.
        _timeRemaining -= useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        if (_timeRemaining <= 0f)
        {
            _isWaiting = false;
            LoadSceneNow();
        }
    }

    public void LoadScene()
    {
        // A zero delay loads immediately even when loadAfterDelay is set.
        if (loadAfterDelay && delaySeconds > 0f)
        {
            _timeRemaining = delaySeconds;
            _isWaiting = true;
        }
        else
        {
            LoadSceneNow();
        }
    }

    /// <summary>Loads the scene immediately, skipping any pending delay.</summary>
    public void LoadSceneImmediately()
    {
        _isWaiting = false;
        LoadSceneNow();
    }

    /// <summary>Cancels a pending delayed load, if any.</summary>
    public void CancelDelayedLoad()
    {
        _isWaiting = false;
    }

    private void LoadSceneNow()
    {
        // _isLoading is set once a load starts and is never cleared, so later calls do nothing.
        if (_isLoading) return;

        if (string.IsNullOrEmpty(_sceneName))
        {
            ConDebug.LogError($"\"{_sceneName}\" is not a valid scene name. Can't load it.");
            return;
        }

        _isLoading = true;

        // Go through the Director if there is one.
        Director director = FindAnyObjectByType<Director>();
        if (director != null)
        {
            director.LoadScene(_sceneName);
        }
        else
        {
            SceneManager.LoadScene(_sceneName);
        }
    }
}
