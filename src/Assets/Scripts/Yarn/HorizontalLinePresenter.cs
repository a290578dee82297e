using System.Collections.Generic;

using UnityEngine;

using System;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Interactions;
using TMPro;
using System.Threading;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Yarn.Unity;
using Yarn.Unity.Attributes;
using Yarn.Markup;
using Unity.Cinemachine;
using DG.Tweening;
using FMOD.Studio;
using FMODUnity;
using Yarn;
#if ENABLE_LOG
using Debug = UnityEngine.Debug;
using System.Runtime.CompilerServices;
#endif

public class HorizontalLinePresenter : DialoguePresenterBase
{
    [Header("Typewriter")]
    [SerializeField] bool _useTypeWriter = true;
    [SerializeField, MinAttribute(0.0f), Label("Letters per second")]
    int _typewriterSpeed = 45;
    // used when typewriter is turned off
    [SerializeField, Tooltip("Used when typewriter is turned off")]
    float _fadeInTime = 0.2f;


    [SerializeField, Label("Skip button")]
    List<ActionMarkupHandler> eventHandlers = new List<ActionMarkupHandler>();
    [Header("Colors")]
    [SerializeField, Tooltip("Should this line presenter use colours set in Character components?")] bool _useCharacterColors = false;
    [SerializeField, Tooltip("Tags and their assigned colors, used if character doesnt have their own for this tag.")] List<ColorTag> _colorTags;
    private Dictionary<string, Color> _colorTagsDict;
    private Color _baseColor;
    [MustNotBeNull]
    [SerializeField] private CanvasFader _canvasFader = null;
    [SerializeField] private CanvasFader _spriteCanvasFader = null;
    [SerializeField] private CanvasFader _shardMaskCanvasFader = null;
    CanvasFader _lineTextCF = null;

    [Header("Camera")]
    [SerializeField] bool _changeCameraToSpeaker = true;
    private bool _changeCamToSpeakerCache;
    [SerializeField] Vector3 _dialogueCameraOffset;
    [SerializeField] private float _offsetChangeDuration;
    [SerializeField] private Ease _offsetChangeEaseIn;
    [SerializeField] private Ease _offsetChangeEaseOut;
    [SerializeField] GameObject _dialogueCameraTargetPrefab = null;
    CinemachineCameraOffset _cameraOffset = null;

    [SerializeField] bool _separateName = true;
    [Header("Character Name")]
    [SerializeField] private TMP_Text _nameText = null;
    [MustNotBeNull]
    [SerializeField] private TMP_Text _lineText;
    [Header("References")]
    [SerializeField, Tooltip("Dialogue runner that runs this presenter.")] DialogueRunner _dr = null;

    private Dictionary<string,Transform> _cameraTargets = new Dictionary<string,Transform>();
    private CinemachineCamera _cinCamera { get {
            CinemachineCamera cincam = null;
            if (_cinBrain == null)
            {
                cincam = null;
            }
            else
            {
                cincam = _cinBrain.ActiveVirtualCamera as CinemachineCamera;
            }

            if (cincam == null)
            {
                ConDebug.Log("Trying to look for the camera directly.");
                GameObject main = GameObject.FindGameObjectWithTag("MainCinCamera");
                if (main == null)
                {
                    main = GameObject.FindGameObjectWithTag("MainCamera");
                }
                if (main != null)
                {
                    cincam = main.GetComponent<CinemachineCamera>();
                }

            }

            return cincam;
        } }
    private CinemachineBrain _cinBrain = null;
    private Transform _cachedCameraTarget;
    [SerializeField] DialogueCameraTarget _dialogueTarget = null;
    private Dictionary<string, Character> _characterTargets = new Dictionary<string, Character>();
    // Start is called before the first frame update

    void Start()
    {
        
        if (_lineText != null)
        {
            _lineText.text = "";
        }

        if (_nameText != null)
        {
            _nameText.text = "";
        }
        if (_canvasFader != null)
            _canvasFader.FadeCanvasGroup(false, true).Forget();

        _cinBrain = Camera.main.gameObject.GetComponent<CinemachineBrain>();
        if (_cinBrain == null)
        {
            _cinBrain = FindFirstObjectByType<CinemachineBrain>();
        }
        if (_cinBrain == null)
        {
            ConDebug.LogWarning("Couldnt find the cinemachine camera brain component on the main camera.");
        }

        if (_cinCamera != null && _changeCameraToSpeaker && _dialogueCameraTargetPrefab != null)
        {
            ConDebug.Log("initializing camera tracking!!!");
            _cameraOffset = _cinCamera.GetComponent<CinemachineCameraOffset>();
            _dialogueTarget = Instantiate(_dialogueCameraTargetPrefab).GetComponent<DialogueCameraTarget>();
            if (_cameraOffset == null)
            {
                _dialogueTarget.SetOffset(_dialogueCameraOffset);
            }
        }

        _changeCamToSpeakerCache = _changeCameraToSpeaker;
        if (_useTypeWriter)
        {
            // Create a new event handler.

            var pauseEventHandler = new PauseEventProcessor();

            // Handlers are evaluated in order, so add a 'pause' handler first.
            // This ensures that typewriter/skip handling can properly respect
            // pauses.
            ActionMarkupHandlers.Insert(0, pauseEventHandler);
        }

        ActionMarkupHandlers.AddRange(eventHandlers);

        if (_lineText != null)
            _baseColor = _lineText.color;

        if (_dr == null)
        {
            _dr = GameObject.FindWithTag(Enums.DialogueType.Dialogue.ToString())?.GetComponent<DialogueRunner>();
        }
        if (_dr == null)
        {
            ConDebug.LogError("Couldn't find the proper dialogue runner.");
        }

        if (!_separateName && _nameText != null)
        {
            _nameText.gameObject.SetActive(false);
        }

        if (_colorTags != null && _colorTags.Count > 0)
        {
            _colorTagsDict = new Dictionary<string, Color>();
            foreach (var item in _colorTags)
            {
                _colorTagsDict[item.tag] = item.color;
            }
        }

        
        if (_lineText != null)
        {
            _lineTextCF = _lineText.GetComponent<CanvasFader>();
        }
    }

    public override async YarnTask OnDialogueCompleteAsync()
    {
        
        if (_changeCameraToSpeaker && _cinCamera != null && _cachedCameraTarget != null)
        {
            ConDebug.Log(name + ": Changing cincam " + _cinCamera.name + " tracking target back to " + _cachedCameraTarget.name + ", " + _cachedCameraTarget.parent?.name + ".");
            _cinCamera.Target.TrackingTarget = _cachedCameraTarget;
        }

        if (_dialogueTarget != null && _changeCameraToSpeaker)
        {
            _dialogueTarget.ToggleTracking(false);
            if (_cameraOffset != null)
            {
                _cameraOffset.DOComplete();
                DOTween.To(() => _cameraOffset.Offset, x => _cameraOffset.Offset = x, Vector3.zero, _offsetChangeDuration)
                    .SetEase(_offsetChangeEaseOut).SetTarget(_cameraOffset);
            }
        }

        if (_canvasFader != null)
            await _canvasFader.FadeCanvasGroup(false);

        if (_spriteCanvasFader != null)
            await _spriteCanvasFader.FadeCanvasGroup(false, true);
        _changeCameraToSpeaker = _changeCamToSpeakerCache;
    }
    private void OnDestroy()
    {
        if (_cameraOffset != null)
        { 
            _cameraOffset.DOKill();
        }
    }
    public async YarnTask FadeOutBackground()
    {
        if (_canvasFader != null && _canvasFader.CanvasOn)
            await _canvasFader.FadeCanvasGroup(false);
    }

    public override async YarnTask OnDialogueStartedAsync()
    {
        if (_dr != null && _dr.Dialogue.CurrentNode != null)
        {
            var tags = _dr.Dialogue.GetHeaderValue(_dr.Dialogue.CurrentNode, "tags");
            var splitTags = tags?.Split(" ");
            if (splitTags != null)
            {
                foreach (var t in splitTags)
                {
                    ConDebug.Log("Tag: " + t + ".");
                    if (t == "NoCameraSwitching")
                    {
                        _changeCameraToSpeaker = false;
                    }
                }
            }
        }
        // CACHING THE PREVIOUS CINEMACHINE CAMERA TARGET
        if (_cinCamera != null && _changeCameraToSpeaker)
        {
            _cachedCameraTarget = _cinCamera.Target.TrackingTarget;
            if (_cachedCameraTarget == null)
            {
                ConDebug.Log(name + ": No tracking target to cache.");
            }
            else
            {
                ConDebug.Log(name + ": Cached old cincam target " + _cachedCameraTarget.name + ".");
            }
        }

        if (_dialogueTarget != null && _changeCameraToSpeaker)
        {
            ConDebug.Log("Start tracking!");
            _dialogueTarget.SetCameraTarget(_cachedCameraTarget);
            _dialogueTarget.ToggleTracking(true);

            if (_cameraOffset != null)
            {
                _cameraOffset.DOComplete();
                DOTween.To(() => _cameraOffset.Offset, x => _cameraOffset.Offset = x , _dialogueCameraOffset, _offsetChangeDuration)
                    .SetEase(_offsetChangeEaseIn).SetTarget(_cameraOffset);
            }
        }


        if (_lineText != null)
        {
            _lineText.text = "";

        }

        if (_nameText != null)
        {
            _nameText.text = "";
        }
    }
    private void UpdateDialogueCameraTarget(string character)
    {
        if (_cinCamera == null)
        {
            ConDebug.LogError("Missing cinemachine camera component in dialogue presenter!!");
            return;
        }
        if (!_cameraTargets.ContainsKey(character))
        {
            if (_characterTargets.ContainsKey(character))
            {
                var targChar = _characterTargets[character];
                if (targChar != null)
                {
                    var targ = targChar.gameObject.GetComponent<AgentController>();
                    if (targ != null)
                    {
                        _cameraTargets.Add(character, targ.GetTrackingTarget());
                    }
                    else
                    {
                        _cameraTargets.Add(character, targChar.transform);
                    }
                }
            }
            else
            {
                var targ = Character.FindByName(character);
                if (targ != null)
                {
                    var t = targ.gameObject.GetComponent<AgentController>();
                    if (t != null)
                    {
                        _cameraTargets.Add(character, t.GetTrackingTarget());
                    }
                    else
                    {
                        _cameraTargets.Add(character, targ.transform);
                    }
                }
            }
        }
        if (_dialogueTarget != null)
        {
            if (_cameraTargets.ContainsKey(character))
            {

                ConDebug.Log(name + ": Setting dialogue camera target to " + _cameraTargets[character].name + ", " + _cameraTargets[character].parent?.name);
                _dialogueTarget.SetCameraTarget(_cameraTargets[character]);
            }
            else
            {
                if (_cachedCameraTarget == null)
                {
                    ConDebug.Log(name + ": Cached camera target is null, setting to that.");
                }
                else
                {
                    ConDebug.Log(name + ": Setting dialogue camera target to cached " + _cachedCameraTarget.name + ", " + _cachedCameraTarget.parent?.name);
                }
                _dialogueTarget.SetCameraTarget(_cachedCameraTarget);
            }

            _dialogueTarget.ToggleTracking(true);
        }
    }

    private Color GetSpeakerColor(string character)
    {
        Color col = _baseColor;
        if (!_characterTargets.ContainsKey(character))
        {
            var targ = Character.FindByName(character);
            if (targ != null)
            {
                _characterTargets.Add(character, targ);
            }
        }
        
        if (_characterTargets.ContainsKey(character))
        {
            col = _characterTargets[character].GetDialogueColor();
        }
        return col;
    }
    private Color GetStorytellerColor(string character)
    {
        Color col = _baseColor;
        if (!_characterTargets.ContainsKey(character))
        {
            var targ = Character.FindByName(character);
            if (targ != null)
            {
                _characterTargets.Add(character, targ);
            }
        }

        if (_characterTargets.ContainsKey(character))
        {
            col = _characterTargets[character].GetStorytellerColor();
        }
        return col;
    }

    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        if (line == null || _lineText == null)
        {
            // if we dont get a line, we should stop

            return;
        }
        if (_lineTextCF != null)
        {
            _lineTextCF.SetUp(_fadeInTime);
            _lineTextCF.FadeCanvasGroup(false, true).Forget();
        }

        if (_lineText != null)
        {
            bool foundTag = false;
            Color txtCol = Color.white;

            bool disableMask = false;
            foreach (var item in line.Text.Attributes)
            {
                if (item.Name == "noshardmask")
                {
                    disableMask = true;
                }

                if (item.Name == "storyteller" && line.CharacterName != null)
                {
                    txtCol = GetStorytellerColor(line.CharacterName);
                    foundTag = true;
                    disableMask = true;
                    ConDebug.Log("Line: " + line.Text.Text + " - tagged storyteller.");
                    break;
                }
                if (_colorTagsDict != null && _colorTagsDict.ContainsKey(item.Name))
                {
                    txtCol = _colorTagsDict[item.Name];
                    foundTag = true;
                    break;
                }
            }

            if (disableMask)
            {
                _shardMaskCanvasFader?.FadeCanvasGroup(false, false);
            }
            else
            {
                _shardMaskCanvasFader?.FadeCanvasGroup(true, false);
            }

            if (!foundTag && _useCharacterColors && line.CharacterName != null && _lineText != null)
            {
                txtCol = GetSpeakerColor(line.CharacterName);
            }

            if (_separateName && _nameText != null)
            {
                _nameText.color = txtCol;
            }
            else
            {
                _lineText.color = txtCol;
            }


            if (_changeCameraToSpeaker && line.CharacterName != null)
            {
                UpdateDialogueCameraTarget(line.CharacterName);
            }

            if (_cinCamera != null && _cinCamera.Target.TrackingTarget != _dialogueTarget && _dialogueTarget != null && _changeCameraToSpeaker)
            {
                _cinCamera.Target.TrackingTarget = _dialogueTarget.transform;
            }

            MarkupParseResult text;
            if (_separateName && _nameText != null)
            {

                text = line.TextWithoutCharacterName;

                if (line.CharacterName == null)
                {
                    _nameText.gameObject.SetActive(false);
                }
                else
                {
                    _nameText.text = line.CharacterName;
                    _nameText.gameObject.SetActive(true);
                }
            }
            else
            {
                text = line.Text;
            }


            _lineText.text = text.Text;
            if (_canvasFader != null && !_canvasFader.CanvasOn)
                await _canvasFader.FadeCanvasGroup(true);
            if (_useTypeWriter)
            {
                if ((_separateName && _nameText != null) || line.CharacterName == null)
                {
                    _lineText.maxVisibleCharacters = 0;
                }
                else
                {
                    _lineText.maxVisibleCharacters = line.CharacterName.Count();
                }

                if (_lineTextCF != null)
                {
                    _lineTextCF.FadeCanvasGroup(true, true).Forget();
                }

                foreach (var handler in ActionMarkupHandlers)
                {
                    handler.OnPrepareForLine(line.Text, _lineText);
                }


                await Typewriter.RunTypewriter(_lineText, text, ActionMarkupHandlers, _typewriterSpeed, token.HurryUpToken, line.Text.Text.Length - text.Text.Length);
                _lineText.maxVisibleCharacters = text.Text.Length;
            }
            else
            {

                foreach (IActionMarkupHandler handler in ActionMarkupHandlers)
                {
                    handler.OnPrepareForLine(line.Text, _lineText);
                    handler.OnLineDisplayBegin(line.Text, _lineText);
                }
                if (_lineTextCF != null)
                    await _lineTextCF.FadeCanvasGroup(true, false, token.HurryUpToken);
            }

            foreach (var handler in ActionMarkupHandlers)
            {
                handler.OnLineDisplayComplete();
            }


            // Wait for a 'next line' signal
            await YarnTask.WaitUntilCanceled(token.NextLineToken).SuppressCancellationThrow();


            foreach (var handler in ActionMarkupHandlers)
            {
                handler.OnLineWillDismiss();
            }
        }

    }

    public override YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions, CancellationToken cancellationToken)
    {
        
        if (_canvasFader != null && !_canvasFader.CanvasOn)
            _canvasFader.FadeCanvasGroup(true).Forget();

        if (_nameText != null)
        {
            _nameText.gameObject.SetActive(false);
        }

        string speaker = dialogueOptions[0].Line.CharacterName;
        if (_changeCameraToSpeaker && speaker != null)
            UpdateDialogueCameraTarget(speaker);

        if (_cinCamera != null && _cinCamera.Target.TrackingTarget != _dialogueTarget && _dialogueTarget != null && _changeCameraToSpeaker)
        {
            _cinCamera.Target.TrackingTarget = _dialogueTarget.transform;
        }

        return YarnTask<DialogueOption>.FromResult(null);
    }

}
