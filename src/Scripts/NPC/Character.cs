/*
 * Holds the state of one character: a speed modifier that obstacles push down and back up, whether
 * it may run, whether it is watched or player controlled, and a character asset that supplies its
 * localized name and colors. If no asset is set in the inspector, it is loaded from Resources by
 * the character ID, either in Start or later by the name getters. The static finders search the
 * active characters in the scene. Start records the starting speed modifier, which ExitObstacle
 * and ResetObject later use as their upper bound and reset value.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Serialization;

// ReSharper disable InconsistentNaming

/// <summary>
/// General class for all NPCs and most characters.
/// Handles details such as the debug text, but also communicates with external classes.
/// </summary>
public class Character: MonoBehaviour, IResettable
{
    /// <summary>
    /// The ID chooses which Resources asset is loaded and is what FindByID and FindByName compare
    /// against.
    /// </summary>
    [SerializeField] private CharacterID.ID _id;
    
    [SerializeField] private float _speedModifier = 1f;
    /// <summary>
    /// Lower bound for the speed modifier when EnterObstacle divides it.
    /// </summary>
    [SerializeField] private float _minSpeedModifier = 0.3f;
    [SerializeField] private CharacterScriptableObject _charRef;
    [SerializeField] private bool _isControlled;
    [SerializeField] private bool _susceptibleToObstacles;
    /// <summary>
    /// Recorded in Start. ExitObstacle uses it as a ceiling and ResetObject restores it.
    /// </summary>
    private float _startSpeedModifier;
    [SerializeField] private bool _canRun;
    
    [Header("Watched")]
    [SerializeField] private bool _isWatched;
    [SerializeField] private StatusIndicator _watchedIndicator;
    [SerializeField] private Transform _watchedPositionRef;

    [SerializeField, Tooltip("Called everytime, the character has started being watched.")]
    private UnityEvent _onStartedBeingWatched;

    [SerializeField, Tooltip("Called everytime, the character has stopped being watched.")]
    private UnityEvent _onStoppedBeingWatched;

    [SerializeField, Tooltip("Leave empty if no debug text should be printed.")]
    private TMP_Text _debugText;

    /// <summary>
    /// Set only by the StringChanged event. GetLocalizedName prefers this value over a direct
    /// lookup.
    /// </summary>
    private string _cachedLocalizedName;

    private void Start()
    {
        if (_watchedIndicator != null)
        {
            // Stays hidden until the first ToggleWatched call activates it.
            _watchedIndicator.gameObject.SetActive(false);

            if (_watchedPositionRef != null) _watchedIndicator.SetPositionReference(_watchedPositionRef);
        }

        if (_debugText != null) UpdateDebugText(false);

        _startSpeedModifier = _speedModifier;

        // An asset assigned in the inspector takes priority; Resources is only a fallback.
        if (_charRef == null) LoadCharacterReference();
        if (_charRef != null)
        {
            // This subscription is paired with the unsubscribe in OnDestroy.
            _charRef.localizedName.StringChanged += OnLocalizedNameChanged;
        }
    }

    private void OnDestroy()
    {
        if (_charRef != null)
        {
            _charRef.localizedName.StringChanged -= OnLocalizedNameChanged;
        }
    }

    void OnLocalizedNameChanged(string value)
    {
        _cachedLocalizedName = value;
    }

    private void LoadCharacterReference()
    {
        // The path is the folder CharacterRef plus the text of the ID enum value.
        var path = Path.Combine("CharacterRef", _id.ToString());
        
        _charRef = Resources.Load<CharacterScriptableObject>(path);
        
        if (_charRef == null)
        {
            ConDebug.LogError($"Character {_id} couldn't find charactere scriptable object at path {path}.");
        }
    }

    /// <summary>
    /// Finds some Character in the scene by their output name.
    /// </summary>
    /// <param name="name">The name given for the character in the inspector.</param>
    /// <returns>The found character. null if not found.</returns>
    public static Character FindByName(string name) 
    {
        // Inactive characters are skipped. The result is unordered, so if several characters share
        // a name, which one is returned is not fixed.
        var characters = FindObjectsByType<Character>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        foreach(var chara in characters)
        {
            // Matches either the localized name or the ID text. Reading the name may load the
            // character asset as a side effect.
            if (chara.GetLocalizedName() == name || chara.GetCharacterID().ToString() == name)
            {
                return chara;
            }
        }

        ConDebug.Log($"Couldn't find character by name {name}.");
        return null;
    }

    /// <summary>
    /// Finds some Character in the scene by their character ID.
    /// </summary>
    /// <param name="ID"></param>
    /// <returns>The found character. null if not found.</returns>
    public static Character FindByID(CharacterID.ID ID)
    {
        var characters = FindObjectsByType<Character>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach(var chara in characters)
        {
            if (chara.GetCharacterID() == ID) return chara;
        }

        ConDebug.Log($"Couldnt find character by id: {ID}");
        return null;
    }

    public string GetLocalizedName()
    {
        if (_charRef == null)
        {
            LoadCharacterReference();
        }
        
        if (_charRef == null)
        {
            // Returns an empty string rather than null when no asset can be found.
            return "";
        }

        // The cache stays null until the first change event, so earlier calls look the string up
        // directly.
        return _cachedLocalizedName ?? _charRef.localizedName.GetLocalizedString();
    }

    public string GetLocalizedName(LocaleIdentifier locale)
    {
        if (_charRef == null)
        {
            LoadCharacterReference();
        }

        if (_charRef == null)
        {
            return "";
        }
        
        // Always looks up the given locale directly, because the cache holds only the value from
        // the last change event.
        return _charRef.localizedName.GetLocalizedString(locale);
    }

    public CharacterID.ID GetCharacterID()
    {
        return _id;
    }
    
    public Color GetDialogueColor()
    {
        if (_charRef == null)
        {
            // Unlike the name getters, the color getters do not try to load a missing asset. They
            // fall back to white.
            return Color.white;
        }
        
        return _charRef.dialogueColor;
    }

    public Color GetStorytellerColor()
    {
        if (_charRef == null)
        {
            return Color.white;
        }
        
        return _charRef.storytellerColor;
    }

    public float GetSpeedModifier() { return _speedModifier; }

    #region Events
    public void EnterObstacle(float slow)
    {
        var oldValue = _speedModifier;
        
        // With slow 2, a modifier of 1 becomes 0.5. A second such obstacle would give 0.25, which
        // is clamped to the default minimum of 0.3.
        _speedModifier /= slow;
        
        if (_speedModifier < _minSpeedModifier) _speedModifier = _minSpeedModifier;
        
        if (_debugText != null) UpdateDebugText(true, $"Old value: {oldValue}");
    }

    public void ExitObstacle(float slow)
    {
        var oldValue = _speedModifier;

        // Multiplying reverses the division, capped at the starting value. From the clamped 0.3,
        // leaving two obstacles of 2 gives 0.6 and then 1.2, which is capped at 1.
        _speedModifier *= slow;
        
        if (_speedModifier > _startSpeedModifier) _speedModifier = _startSpeedModifier;
        
        if (_debugText != null) UpdateDebugText(true, $"Old value: {oldValue}");
    }

    public void EnterWalkMode()
    {
        _canRun = false;
    }

    public void ExitWalkMode()
    {
        _canRun = true;
    }

    public void ToggleWatched(bool toggle)
    {
        _isWatched = toggle;

        if (_isWatched)
        {
            if (_onStartedBeingWatched != null)
            {
                _onStartedBeingWatched.Invoke();
            }
        }
        else
        {
            if (_onStoppedBeingWatched != null)
            {
                _onStoppedBeingWatched.Invoke();
            }
        }

        if (_watchedIndicator != null)
        {
            // Status 1 means watched and 0 means not. The indicator is activated on the first call
            // and then stays active.
            _watchedIndicator.ChangeStatus(toggle ? 1 : 0);

            if (!_watchedIndicator.gameObject.activeSelf) _watchedIndicator.gameObject.SetActive(true);
        }
    }

    public bool IsWatched()
    {
        return _isWatched;
    }

    public void ToggleControl(bool toggle)
    {
        _isControlled = toggle;
    }

    public bool IsControlled()
    {
        return _isControlled;
    }

    public bool CanRun()
    {
        return _canRun;
    }

    public bool IsSusceptibleToObstacles()
    {
        return _susceptibleToObstacles;
    }
    #endregion

    /// <summary>
    /// Writes a debug text for this class.
    /// </summary>
    private void UpdateDebugText(bool change, string changeTxt = "")
    {
        if (_debugText == null)
        {
            ConDebug.LogError($"Can't update debug text for Character {name}, because there is no text variable assigned.");
            return;
        }
        
        // The text is rebuilt on every call, so only the latest change note is shown.
        _debugText.text = $"{name} speed: {_speedModifier}.";

        if (change) _debugText.text += $" {changeTxt}";
    }

    public Yarn.Unity.YarnTask ResetObject()
    {
        _speedModifier = _startSpeedModifier;
        // This goes through ToggleWatched, so the stopped-being-watched event fires even if the
        // character was not being watched.
        ToggleWatched(false);
        
        return Yarn.Unity.YarnTask.CompletedTask;
    }

    public ResetPriority GetPriority()
    {
        return ResetPriority.Low;
    }
}
