/*
 * Runs the closet dressing mini game for a model whose clothing children are tagged with
 * ClothingID. Start checks the references and indexes every tagged child by slot and style,
 * showing only the default style. StartClothingMiniGame saves the model's transform and the active
 * camera's tracking target, pauses scene music and moves the model to the standing spot. It then
 * scores the outfit against the active hater and hands the equipped map to ClothingMiniGame. Each
 * ChangeClothes swaps garment objects, updates ClothingStats, re-scores the outfit and refreshes
 * the approval bar or text, then may cost endurance and play dialogue. CloseClothingMiniGame
 * restores the saved state.
 */
using DG.Tweening;
using FMODUnity;
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Yarn.Unity;
using Object = UnityEngine.Object;

public class Closet : MonoBehaviour
{
    /// <summary>
    /// Inspector pair linking a hater id to the warning dialogue. ChangeClothes plays it at most
    /// once per session, when a change raises approval while requirements still fail. The first
    /// entry with a matching id is used.
    /// </summary>
    [Serializable]
    public class HaterAndWarningRef
    {
        public ClothingChapterManager.HaterID id;
        public DialogueReference dialogueRef;
    }

    /// <summary>
    /// Per-style totals fed by EquipClothing and read by CheckRequirements. It is created in Start,
    /// so it stays null if Start bailed out or has not run yet.
    /// </summary>
    private ClothingStats _clothingStats;

    [SerializeField] private ClothingID.ClothingStyle _defaultStyle = ClothingID.ClothingStyle.Pajamas;

    [Header("Required references")]
    [SerializeField] private AgentController _model;

    [SerializeField] private Transform _closetStandingSpot;

    [SerializeField] private CinemachineCamera _closetCamera;

    [SerializeField]
    [Tooltip("Not required, this one can be found, but let's save on computing")]
    private ClothingMiniGame _closetMiniGame;

    /// <summary>
    /// Passed unchanged to UpdateResource, so a negative value lowers endurance; it applies to Top
    /// and Bottom garments whose style is one of the hater's triggers.
    /// </summary>
    [SerializeField]
    [Tooltip("Endurance hit when equipping wrong top or bottom")]
    private int _enduranceHitOnWrongEquipMain = -2;

    /// <summary>
    /// The same penalty rule as above, applied to Head and Shoes garments.
    /// </summary>
    [SerializeField]
    [Tooltip("Endurance hit when equipping wrong hat or shoes.")]
    private int _enduranceHitOnWrongEquipOff = -1;
    /// <summary>
    /// Optional; only shoe changes switch its active variant.
    /// </summary>
    [SerializeField] private VariableSteps _variableSteps;

    /// <summary>
    /// Slot to style to GameObject, built by SetUpClothesObjects. Only Head, Top, Bottom and Shoes
    /// become keys, and each slot holds at most one object per style.
    /// </summary>
    private Dictionary<ClothingID.ClothingType, Dictionary<ClothingID.ClothingStyle, GameObject>> _clothesObjects;

    /// <summary>
    /// One entry per slot, added only for slots whose model has a default-style object.
    /// ChangeClothes reads the old style by indexer and so relies on that entry existing.
    /// </summary>
    private Dictionary<ClothingID.ClothingType, ClothingID.ClothingStyle> _currentlyEquipped;

    [Header("Attribute references")]
    [SerializeField] private TMP_Text _npcTextField;

    [SerializeField] private TMP_Text _npcApprovalTextField;

    [SerializeField] private Color _passColor;

    [SerializeField] private Color _noPassColor;

    [SerializeField] private float _haterChangeFillAmountDuration = 0.2f;

    [SerializeField] private Ease _haterChangeFillAmountEase = Ease.InCubic;

    [Header("Resources")]
    [SerializeField] private ResourceTracker _resTracker;

    [Header("Image references")]
    [SerializeField] private Image _haterSprite;

    [SerializeField] private Image _haterBar;

    [SerializeField]
    [Tooltip("Optional, shows the current hater's bar icon. Should be under the same parent as the hater sprite.")]
    private Image _haterIcon;

    [SerializeField] [Tooltip("If false, use text, if true, use images for hater approval")] private bool _useImages = true;

    private float _maxHaterBarWidth;

    [Header("Dialouge settings")]
    [SerializeField] DialogueInteraction _dialogueRef;

    [SerializeField] private ClothingChangeDialogueReaction _dialogueReactions;

    [SerializeField] List<HaterAndWarningRef> _haterAndWarningRefs;

    /// <summary>
    /// Set for each session by StartClothingMiniGame and read by every later evaluation, warning
    /// lookup and reaction lookup.
    /// </summary>
    private ClothingChapterManager.HaterNPC _activeHater;
    private string _currentErrorNode;
    /// <summary>
    /// Cached result of the last evaluation; the parameterless CheckRequirements and
    /// PlayErrorDialogue read this instead of re-scoring.
    /// </summary>
    private bool _requirementsMet;

    /// <summary>
    /// Save initial values for when the mini game is closed.
    /// </summary>
    private Vector3 _cachedModelPosition;
    private Quaternion _cachedModelRotation;
    private Transform _cachedParent;
    /// <summary>
    /// Cleared in CloseClothingMiniGame, so a later session that found no Cinemachine camera cannot
    /// restore a stale target.
    /// </summary>
    private Transform _cachedCamTarget;
    private CinemachineCamera _cachedCamera;

    #region Audio

    [Header("Audio")]
    [SerializeField] private SoundSource _openCloset;
    [SerializeField] private SoundSource _closeCloset;
    [SerializeField] private SoundSource _changingShort;
    [SerializeField] private SoundSource _changingLong;

    [Tooltip("Music loop that plays while the closet is open.")]
    [SerializeField] private SoundSource _closetMusic;
    /// <summary>
    /// True only when this closet started its own loop. Close then stops the loop only if it
    /// started it, leaving a closet track owned by another source playing.
    /// </summary>
    private bool _startedClosetMusic;

    #endregion

    /// <summary>
    /// Percentage of bar fill (0 to 100) in image mode, or the raw displayed score in text mode.
    /// ChangeClothes compares it before and after a change to detect rising approval.
    /// </summary>
    private int _currHaterApproval;
    /// <summary>
    /// Reset each session, which limits the wrong-clothes warning to one play per session.
    /// </summary>
    private bool _wrongClothesWarningPlayed = false;
    public ClothingID.ClothingStyle DefaultStyle => _defaultStyle;

    /// <summary>
    /// Candidate styles. Any of these not listed in a hater's triggers count as passing styles when
    /// the outfit is scored.
    /// </summary>
    ClothingID.ClothingStyle[] _mainStyles = new ClothingID.ClothingStyle[]
    {
        ClothingID.ClothingStyle.EGirl,
        ClothingID.ClothingStyle.Traditional,
        ClothingID.ClothingStyle.SmartCasual,
        ClothingID.ClothingStyle.StreetWear,
    };

    void Start()
    {
        // CheckReferences sets enabled to false when a required reference is missing. Setup is
        // then skipped, so the dictionaries and stats are never built.
        CheckReferences();
        if (!enabled)
        {
            return;
        }
        SetUpClothesObjects();
        _clothingStats = new ClothingStats();
    }

    /// <summary>
    /// Runs the clothing selection interface so the player can change the main character's clothes.
    /// </summary>
    /// <param name="hater">The NPC that the current level of mini game is evaluating for. Affects colors in the UI (inside mini game component) as well as
    /// the checked requirements</param>
    /// <param name="errorNode">Dialogue node played when the requirements are not met.</param>
    public void StartClothingMiniGame(ClothingChapterManager.HaterNPC hater, string errorNode)
    {
        if (_closetMiniGame == null)
        {
            ConDebug.LogError(name + " couldn't find clothing mini game.");
            return;
        }
        // The MC session is silent on opening; every other hater gets the open sound.
        if (_openCloset != null && hater.id != ClothingChapterManager.HaterID.MC)
        {
            _openCloset.PlaySound(); 
        }

        // Pausing runs first and skips both this closet's loop and any Closet OST. The loop is
        // then started only if no other Closet OST source is already playing, which avoids two
        // closet loops at once.
        PauseSceneMusic();

        _startedClosetMusic = false;
        if (_closetMusic != null && !IsClosetMusicPlayingInScene())
        {
            _closetMusic.PlaySound();
            _startedClosetMusic = true;
        }

        // World-space values saved before reparenting; Close restores them after putting the model
        // back under its old parent.
        _cachedModelPosition = _model.transform.position;
        _cachedModelRotation = _model.transform.rotation;
        _cachedParent = _model.transform.parent;

        // Requires Camera.main to carry a CinemachineBrain. Clearing the live camera's tracking
        // target stops it following the model while the model sits in the closet; Close puts the
        // target back.
        _cachedCamera = Camera.main.GetComponent<CinemachineBrain>().ActiveVirtualCamera as CinemachineCamera;
        if (_cachedCamera != null)
        {
            _cachedCamTarget = _cachedCamera.Target.TrackingTarget;
            _cachedCamera.Target.TrackingTarget = null;
        }

        _activeHater = hater;
        _currentErrorNode = errorNode;
        // First evaluation, without touching the UI. For non-MC haters it is overwritten below by
        // calls that also update the bar or text.
        _requirementsMet = CheckRequirements(hater, false);
        _currHaterApproval = 0;
        _wrongClothesWarningPlayed = false;

        ConDebug.Log($"Required style is {_activeHater}");
        if (_useImages)
        {
            if (_haterSprite == null || _haterBar == null)
            {
                ConDebug.LogError(name + " is missing references to image fields showing the current npc's approval.");
            }
            else
            {
                _maxHaterBarWidth = _haterBar.transform.GetComponent<RectTransform>().sizeDelta.x;
                // The MC has no approval display, so the whole panel holding the portrait is
                // hidden.
                if (hater.id == ClothingChapterManager.HaterID.MC)
                {
                    _haterSprite.transform.parent.gameObject.SetActive(false);
                }
                else
                {
                    _haterSprite.enabled = !hater.hidePortrait;
                    if (_haterIcon != null)
                    {
                        _haterIcon.sprite = hater.barIcon;
                        _haterIcon.gameObject.SetActive(hater.barIcon != null);
                    }

                    // Clears the previous session's tweens on whichever image gets faded.
                    // DOKill(true) completes a running punch scale so the scale ends at its rest
                    // value, and alpha is reset to 1 so the fade in CheckRequirements starts from
                    // fully visible.
                    Image fadedSprite = GetFadedHaterImage();
                    fadedSprite.DOKill();
                    fadedSprite.transform.DOKill(true);
                    var col = fadedSprite.color;
                    col.a = 1;
                    fadedSprite.color = col;
                    _requirementsMet = CheckRequirements(hater, true);
                    _haterSprite.transform.parent.gameObject.SetActive(true);
                }
            }
        }

        if (_npcApprovalTextField == null || _npcTextField == null)
        {
            ConDebug.LogError(name + " is missing references to text fields showing the current npc's approval and therefore cannot set them.");
        }
        else if (hater.id == ClothingChapterManager.HaterID.MC)
        {
            _npcApprovalTextField.transform.parent.gameObject.SetActive(false);
        }
        else
        {
            _npcApprovalTextField.transform.parent.gameObject.SetActive(true);
            _npcTextField.text = hater.id.ToString();
            _requirementsMet = CheckRequirements(_activeHater, true);
        }

        // An enabled agent drives the transform. It is switched off before the model is reparented
        // and placed, and switched back on in Close.
        var navMeshAgent = _model.GetComponent<NavMeshAgent>();
        if (navMeshAgent != null)
        {
            navMeshAgent.enabled = false;
        }

        _model.transform.SetParent(_closetStandingSpot);
        ConDebug.Log($"Model is now at position {_model.transform.localPosition}");
        // Zero local position and identity rotation place the model exactly on the standing spot's
        // pivot, facing the same way.
        _model.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        ConDebug.Log($"Model is now at position {_model.transform.localPosition}");
        // Weight 1 turns on the closet animations; Close sets it back to 0.
        _model.SetAnimationLayerWeight("Closet Layer", 1);
        _closetCamera.gameObject.SetActive(true);
        // Dictionary is a reference type, so the mini game gets the same map instance that
        // ChangeClothes updates.
        _closetMiniGame.StartClosetMiniGame(_currentlyEquipped, this);
    }

    #region SceneMusicHandling

    /// <summary>
    /// Every source this closet paused or stopped. The set marks the paused ones, which resume from
    /// their position; the rest were stopped and restart from the beginning.
    /// </summary>
    private readonly List<SoundSource> _pausedSceneMusic = new List<SoundSource>();
    private readonly HashSet<SoundSource> _pausedKeepPosition = new HashSet<SoundSource>();

    /// <summary>
    /// Scans active SoundSources and silences each playing OST that is neither this closet's loop
    /// nor a Closet track. A source is paused with a 0.6 fade if it supports pausing and stopped
    /// otherwise. Both lists are cleared first, so only this session's sources get restored.
    /// </summary>
    void PauseSceneMusic()
    {
        _pausedSceneMusic.Clear();
        _pausedKeepPosition.Clear();

        var allSources = FindObjectsByType<SoundSource>(
            FindObjectsInactive.Exclude,
            FindObjectsSortMode.None);

        foreach (var src in allSources)
        {
            if (src == _closetMusic) continue;
            if (src.soundType != Enums.SoundType.OST) continue;
            if (!src.IsPlaying) continue;
            if (src.ostType == Enums.OSTType.Closet) continue;

            if (src.SupportsPause)
            {
                src.PauseSound(0.6f);
                _pausedSceneMusic.Add(src);
                _pausedKeepPosition.Add(src);
            }
            else
            {
                src.StopSound();
                _pausedSceneMusic.Add(src);
            }
        }
    }

    /// <summary>
    /// Returns true when any other active Closet-type OST source is playing; this closet's own loop
    /// is ignored.
    /// </summary>
    bool IsClosetMusicPlayingInScene()
    {
        var allSources = FindObjectsByType<SoundSource>(
            FindObjectsInactive.Exclude,
            FindObjectsSortMode.None);

        foreach (var src in allSources)
        {
            if (src == _closetMusic) continue;
            if (src.soundType != Enums.SoundType.OST) continue;
            if (src.ostType != Enums.OSTType.Closet) continue;
            if (!src.IsPlaying) continue;

            return true;
        }
        return false;
    }

    /// <summary>
    /// Sources destroyed since pausing compare equal to null under Unity's rules and are skipped.
    /// Paused sources resume with a 0.8 fade, and stopped ones restart through PlaySound.
    /// </summary>
    void ResumeSceneMusic()
    {
        foreach (var src in _pausedSceneMusic)
        {
            if (src == null) continue;

            if (_pausedKeepPosition.Contains(src))
            {
                src.ResumeSound(0.8f);
            }
            else
            {
                src.PlaySound();
            }
        }

        _pausedSceneMusic.Clear();
        _pausedKeepPosition.Clear();
    }
    #endregion

    /// <summary>
    /// Exits the clothing mini game and returns the player character back to normal.
    /// </summary>
    public async void CloseClothingMiniGame()
    {

        if (_closeCloset != null)
        {
            // A null hater means no session set one, and the close sound still plays in that case;
            // only the MC session is silent.
            if (_activeHater == null || _activeHater.id != ClothingChapterManager.HaterID.MC)
            {
                _closeCloset.PlaySound();
            }
        }

        if (_closetMusic != null && _startedClosetMusic)
        {
            _closetMusic.StopSound();
        }

        _startedClosetMusic = false;
        // Runs after the closet loop is stopped, so the scene music does not overlap it.
        ResumeSceneMusic();

        // Reparenting first and then setting the world pose puts the model back exactly where it
        // stood, whatever the old parent's transform.
        _model.transform.SetParent(_cachedParent);
        _model.transform.SetPositionAndRotation(_cachedModelPosition, _cachedModelRotation);
        var navMeshAgent = _model.GetComponent<NavMeshAgent>();
        if (navMeshAgent != null)
        {
            navMeshAgent.enabled = true;
        }

        _model.SetAnimationLayerWeight("Closet Layer", 0);

        // The target is restored only when both parts were saved; the saved target is cleared
        // either way.
        if (_cachedCamera != null && _cachedCamTarget != null)
        {
            _cachedCamera.Target.TrackingTarget = _cachedCamTarget;
        }
        _cachedCamTarget = null;

        _closetCamera.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sets up the objects with clothing that are in the required model.
    /// </summary>
    void SetUpClothesObjects()
    {
        // Builds the slot map from every ClothingID under the model, inactive ones included.
        // Children of other slot types are ignored. Each slot may hold one object per style and
        // one default-style object, since Dictionary.Add throws on a duplicate key. Non-default
        // garments are hidden and default ones shown and recorded as equipped.
        _clothesObjects =
            new Dictionary<ClothingID.ClothingType, Dictionary<ClothingID.ClothingStyle, GameObject>>();
        _currentlyEquipped = new Dictionary<ClothingID.ClothingType, ClothingID.ClothingStyle>();
        foreach (ClothingID.ClothingType type in new ClothingID.ClothingType[]
                 {
                     ClothingID.ClothingType.Head,
                     ClothingID.ClothingType.Top,
                     ClothingID.ClothingType.Bottom,
                     ClothingID.ClothingType.Shoes,
                 })
        {
            _clothesObjects.Add(type, new Dictionary<ClothingID.ClothingStyle, GameObject>());
        }

        ClothingID[] ids = _model.GetComponentsInChildren<ClothingID>(true);
        foreach (ClothingID id in ids)
        {
            if (_clothesObjects.ContainsKey(id.GetClothingType()))
            {
                _clothesObjects[id.GetClothingType()].Add(id.GetClothingStyle(), id.gameObject);
                if (id.GetClothingStyle() != _defaultStyle)
                {
                    id.gameObject.SetActive(false);
                }
                else
                {
                    id.gameObject.SetActive(true);
                    _currentlyEquipped.Add(id.GetClothingType(), _defaultStyle);
                }
            }
        }

        // A slot without a default-style object gets no equipped entry; it is reported here.
        foreach (var kvp in _clothesObjects)
        {
            if (!kvp.Value.ContainsKey(_defaultStyle))
            {
                ConDebug.LogError("Supplied model " + _model.name + " doesn't have an object with the default tag " + _defaultStyle.ToString() + " for slot "+kvp.Key.ToString()+".");
            }
        }
    }

    /// <summary>
    /// The mini game is looked up when unassigned. A missing mini game, model, standing spot or
    /// camera disables the component. Dialogue reactions and the resource tracker are optional and
    /// only produce warnings.
    /// </summary>
    void CheckReferences()
    {
        if (_closetMiniGame == null)
        {
            _closetMiniGame = FindFirstObjectByType<ClothingMiniGame>();
        }

        bool passesReferences = true;
        if (_closetMiniGame == null)
        {
            ConDebug.LogError(name + " coudln't find a ClothingMiniGame in scene.");
            passesReferences = false;
        }

        if (_model == null)
        {
            ConDebug.LogError(name + " is missing a reference to the model!");
            passesReferences = false;
        }

        if (_closetStandingSpot == null)
        {
            ConDebug.LogError(name + " is missing a reference to the Transform, where the model should stand during changing.");
            passesReferences = false;
        }

        if (_closetCamera == null)
        {
            ConDebug.LogError(name + " is missing a reference to the CinemachineCamera located in the closet!");
            passesReferences = false;
        }

        if (_dialogueReactions == null)
        {
            _dialogueReactions = GetComponent<ClothingChangeDialogueReaction>();
            if (_dialogueReactions == null)
            {
                ConDebug.LogWarning("Closet has no assigned clothing change dialogue reactions.");
            }
        }

        if (_resTracker == null)
        {
            _resTracker = FindAnyObjectByType<ResourceTracker>();
            if (_resTracker == null)
            {
                ConDebug.LogWarning("Closet: Couldn't find ResourceTracker in scene.");
            }
        }

        enabled = passesReferences;
    }

    /// <summary>
    /// Returns false and logs when the slot or the style in that slot was never indexed.
    /// </summary>
    public bool CheckGarmentExistence(ClothingID.ClothingType type, ClothingID.ClothingStyle style)
    {
        bool exists = _clothesObjects.ContainsKey(type) && _clothesObjects[type].ContainsKey(style);
        if (!exists)
        {
            ConDebug.LogError($"Closet checking garment of type {type} and style {style}, but it doesnt have such object in its dictionary.");
        }
        return exists;
    }

    /// <summary>
    /// Returns the cached result of the last evaluation rather than re-scoring.
    /// </summary>
    public bool CheckRequirements()
    {
        return _requirementsMet;
    }
    /// <summary>
    /// Scores the outfit for any hater without touching the bar, text or cached result.
    /// </summary>
    public bool CheckRequirements(ClothingChapterManager.HaterNPC hater)
    {
        return CheckRequirements(hater, false);
    }

    /// <summary>
    /// Returns false for a slot with no equipped entry.
    /// </summary>
    public bool IsClothingEquipped(ClothingID.ClothingStyle style, ClothingID.ClothingType type)
    {
        return _currentlyEquipped.TryGetValue(type, out var equippedStyle) && equippedStyle == style;
    }

    public List<ClothingID.ClothingStyle> GetHighestStylesOfEquippedClothing()
    {
        // Null until Start has created the stats.
        if (_clothingStats == null)
        {
            return null;
        }
        return _clothingStats.GetHighestAttributes();
    }

    /// <summary>
    /// Works only while requirements are failing. The error node plays only if it is non-empty and
    /// accepted by SetNodeAndCheck. The warning animation and icon punch run whether or not the
    /// node played. A null hater is logged but does not stop the method.
    /// </summary>
    public void PlayErrorDialogue()
    {
        if (_requirementsMet)
        {
            ConDebug.LogError("Trying to play error dialogue when requirements have been met!");
            return;
        }
        if (_dialogueRef == null)
        {
            ConDebug.LogError(name + " has no dialogue interaction assigned!");
            return;
        }

        if (_activeHater == null)
        {
            ConDebug.LogError(name + " has no current hater saved, something must've gone wrong.");
        }

        if (_currentErrorNode != null && _currentErrorNode.Length > 0 && _dialogueRef != null && _dialogueRef.SetNodeAndCheck(_currentErrorNode))
        {
            _dialogueRef.Interact();
        }
        else if (_currentErrorNode != null)
        {
            ConDebug.LogError("Error when trying to load node "+ _currentErrorNode);
        }

        Animator animator = _haterSprite != null ? _haterSprite.GetComponent<Animator>() : null;
        if (animator != null)
        {
            animator.SetTrigger("Warning");
        }

        if (_activeHater != null && _activeHater.hidePortrait && _haterIcon != null && _haterIcon.gameObject.activeInHierarchy)
        {
            // Completing the previous punch first keeps repeated warnings from stacking scale
            // offsets.
            _haterIcon.transform.DOKill(true);
            _haterIcon.transform.DOPunchScale(Vector3.one*0.25f, 0.4f, 8);
        }
    }

    /// <summary>
    /// The icon stands in for the portrait when the hater hides it and an icon is assigned;
    /// otherwise the portrait sprite is used. Both the reset and the fade go through this choice.
    /// </summary>
    Image GetFadedHaterImage()
    {
        if (_activeHater != null && _activeHater.hidePortrait && _haterIcon != null)
        {
            return _haterIcon;
        }
        return _haterSprite;
    }

    /// <summary>
    /// Request for Closet (usually the component one) to play a specific dialogue reference. Used by systems that react to misadventures.
    /// </summary>
    public void PlayDialogue(DialogueReference dialogueRef)
    {
        if (_dialogueRef == null)
        {
            ConDebug.LogError(name + " has no dialogue interaction assigned!");
            return;
        }        
        if (_dialogueRef.SetDialogueReferenceAndCheck(dialogueRef))
        {
            ConDebug.Log("interacting...");
            _dialogueRef.Interact();
        }
    }

    /// <summary>
    /// For the MC, the outfit fails if any slot is Pajamas. For other haters, total is the stat sum
    /// of the trigger styles and current is the sum of the main styles not among the triggers. It
    /// passes only when current is strictly greater, so a tie fails. Example: triggers {EGirl},
    /// stats EGirl 3, Traditional 2, StreetWear 2 give total 3 and current 4, so it passes.
    /// </summary>
    bool CheckRequirements(ClothingChapterManager.HaterNPC hater, bool updateText)
    {
        if (hater == null)
        {
            ConDebug.LogError(name + " has no current hater npc set, so it cant update requirements.");
            return false;
        }
        bool passed = false;
        if (hater.id == ClothingChapterManager.HaterID.MC)
        {
            foreach (var kvp in _currentlyEquipped)
            {
                if (kvp.Value == ClothingID.ClothingStyle.Pajamas)
                {
                    return false; // One of the clothing items is pajamas, bad for your portfolio tho
                }
            }
            passed = true;
        }
        else
        {
            var results = _clothingStats.GetCurrentStats();
            int total = 0, current = 0;

            // A copy, so removing the triggers leaves _mainStyles intact.
            var remainingList = new List<ClothingID.ClothingStyle>(_mainStyles);
            foreach (var s in hater.triggers)
            {
                if (remainingList.Contains(s))
                    remainingList.Remove(s);
                // A trigger outside _mainStyles, such as Pajamas, still adds to total.
                if (results.ContainsKey(s))
                    total += results[s];
            }

            if (remainingList.Count <= 0)
                ConDebug.LogError("There should always be at elast one passable style.We calculated none from " + _mainStyles.ToString() + " and triggers " + hater.triggers.ToString());

            // Anything left over is considered passing
            foreach (var s in remainingList)
            {
                if (results.ContainsKey(s))
                    current += results[s];
            }

            passed = current > total;
            if (updateText)
            {
                Color hatercol = hater.GetBarColor(passed, _passColor, _noPassColor);
                if (_useImages && _haterBar != null && _haterSprite != null)
                {
                    _haterBar.color = hatercol;
                    _haterSprite.sprite = passed ? hater.passSprite : hater.noPassSprite;

                    // A passing outfit fades the portrait by passPortraitFade (0.6 gives alpha
                    // 0.4); a failing one shows it fully.
                    float targetPortraitAlpha = passed
                        ? (1f - hater.passPortraitFade)   // partially reduce
                        : 1;                                  // fully visible (warn)

                    var faded = GetFadedHaterImage();
                    // Killing by target stops the previous alpha tween. SetTarget lets this tween
                    // be found by the next DOKill on the same image.
                    faded.DOKill();
                    DOTween.To(
                            () => faded.color.a,           // read original alpha
                            a =>
                            {                              // write new alpha back
                                var c = faded.color;
                                c.a = a;
                                faded.color = c;
                            },
                            targetPortraitAlpha,                  // end value 
                            _haterChangeFillAmountDuration
                        )
                        .SetEase(_haterChangeFillAmountEase)
                        .SetTarget(faded); 


                    // Fill is the trigger share of both sums. In the example above it is 3 / 7 ≈
                    // 0.43, which stores 42 after truncation. When both sums are 0 the division
                    // gives NaN, so the bar shows full and the outfit fails.
                    float fillAmount = (float)total / (current + total);
                    if (Single.IsNaN(fillAmount))
                    {
                        fillAmount = 1;
                    }

                    ConDebug.Log($"Setting fill amount to {fillAmount}.");
                    _currHaterApproval = (int)(fillAmount * 100);

                    RectTransform rect = _haterBar.transform.GetComponent<RectTransform>();
                    // Finishing any running scale tween before starting a new one stops two tweens
                    // fighting over localScale.
                    rect.DOComplete();
                    DOTween.To(()=> rect.localScale,
                        x=> rect.localScale = x,
                        new Vector3(fillAmount, 1, 1),_haterChangeFillAmountDuration).SetEase(_haterChangeFillAmountEase).SetTarget(rect);
                }                
                else if ( _npcApprovalTextField != null)
                {
                    _npcApprovalTextField.color = hatercol;
                    // Positive haters show the trigger sum and others the passing sum; that shown
                    // value is also what the next change compares against.
                    int value = hater.positive ? total : current;
                    _currHaterApproval = value;
                    _npcApprovalTextField.text = "+ " + value;
                }
            }
        }

        ConDebug.Log($"Hater {hater.id} requirements met: {passed}");
        return passed;
    }

    /// <summary>
    /// Changes currently active clothes in the given slot of the closet's model and hides old clothing.
    /// </summary>
    /// <param name="garment">New clothing item.</param>
    public void ChangeClothes(ClothingDraggableItem garment)
    {
        ClothingID id = garment.ClothingID;
        // Unknown garments are rejected before any sound, swap or stat change.
        if (!CheckGarmentExistence(id.GetClothingType(), id.GetClothingStyle()))
        {
            return;
        }

        // Play sound
        if (id.GetClothingType() == ClothingID.ClothingType.Top || id.GetClothingType() == ClothingID.ClothingType.Bottom)
        {
            if (_changingLong != null)
            {
                _changingLong.PlaySound();
            }
        }
        else if (_changingShort != null)
        {
            _changingShort.PlaySound();
        }

        // Hides the old object, then shows the new one. Re-equipping the same style turns the
        // object off and on again, so it ends up visible.
        var oldStyle = _currentlyEquipped[id.GetClothingType()];
        _clothesObjects[id.GetClothingType()][oldStyle].SetActive(false);
        _clothesObjects[id.GetClothingType()][id.GetClothingStyle()].SetActive(true);
        _currentlyEquipped[id.GetClothingType()] = id.GetClothingStyle();

        // The change animation starts only when the animator is not already in a "change" tagged
        // state. Otherwise rapid swaps would retrigger it. change1 and change2 are picked with
        // equal odds.
        if (!_model.CheckAnimatorStateTag("change", 2))
        {
            ConDebug.Log("Not playing the animation yet! Start.");
            // Play animation
            string animTrigger = "change" + (UnityEngine.Random.Range(0f, 1f) < 0.5f ? "1" : "2");
            _model.SetAnimationTrigger(animTrigger);
        }
        else
        {
            ConDebug.Log("Already playing this animation!");
        }

        // Stats must be updated before re-scoring, and the old approval must be captured before
        // CheckRequirements overwrites it.
        _clothingStats.EquipClothing(id);
        int approvalBefore = _currHaterApproval;
        _requirementsMet = CheckRequirements(_activeHater, true);
        if (_variableSteps != null && (id.GetClothingType() == ClothingID.ClothingType.Shoes))
        {
            _variableSteps.ChangeActiveVariant(id.GetClothingStyle());
        }
        // The endurance cost applies only when the new style is one of the active hater's
        // triggers. Head and Shoes use the lighter penalty.
        if ((IsGarmentTriggering(garment.ClothingStyle) && _resTracker != null))
        {
            if (garment.ClothingType == ClothingID.ClothingType.Head || garment.ClothingType == ClothingID.ClothingType.Shoes)
            {
                _resTracker.UpdateResource(ResourceType.Endurance, _enduranceHitOnWrongEquipOff);
            }
            else
            {
                _resTracker.UpdateResource(ResourceType.Endurance, _enduranceHitOnWrongEquipMain);
            }
        }

        // Check for warning if this is a negative requirements set
        if (approvalBefore < _currHaterApproval && !_requirementsMet && !_wrongClothesWarningPlayed)
        {
            _wrongClothesWarningPlayed = true;
            var warningNode = _haterAndWarningRefs.Find(x => x.id == _activeHater.id);
            if (warningNode != null)
                PlayDialogue(warningNode.dialogueRef);
            return;
        }


        if (_dialogueReactions == null)
            return;
        // The reaction is chosen by hater, slot and style; a null result plays nothing.
        var ansRef = _dialogueReactions.GetAppropriateReaction(_activeHater.id, garment.ClothingType, garment.ClothingStyle);
        if (ansRef != null)
        {
            PlayDialogue(ansRef);
        }
    }

    /// <summary>
    /// True when the style appears in the active hater's trigger list.
    /// </summary>
    bool IsGarmentTriggering(ClothingID.ClothingStyle style)
    { 
        return _activeHater.triggers.Contains(style);
    }
}
