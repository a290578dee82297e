using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Yarn.Unity;
using Yarn.Markup;

/// <summary>
/// Shows the speaker's dialogue sprite for a line and swaps it to a new emotion when the text
/// reaches an emotion tag.
/// </summary>
public class DialogueSpriteProcessor : ActionMarkupHandler {
    /// <summary>
    /// Image to set the new sprite to for the dialogue.
    /// </summary>
    [Header("Setup")]
    [SerializeField, Tooltip("The image that will be set and faded, needs to have a CanvasGroup!")] 
    private Image _image;
    private CanvasFader _canvasFader;

    /// <summary>
    /// How long will the image be fading in and out.
    /// </summary>
    [SerializeField, Tooltip("How long will the image be fading in and out.")] 
    private float _fadeTime;
    /// <summary>
    /// How will the image be easing in.
    /// </summary>
    [SerializeField, Tooltip("What type of ease will be used when fading.")] 
    private Ease _fadeEase = Ease.InCubic;

    /// <summary>
    /// The sprite offset for the start of fade animation.
    /// </summary>
    [SerializeField] 
    [Tooltip("The offset of the sprite when it starts fading in")] 
    private Vector3 _spriteOffset;

    /// <summary>
    /// Holds emotions for each character in the line. 
    /// Index is placed in the line of the character, effect will only be applied from the place in sentence its placed in on.
    /// </summary>
    private Dictionary<int, string> _emotionKeysInLine = new Dictionary<int, string>();

    /// <summary>
    /// The default emotion key for the sprites.
    /// </summary>
    [SerializeField] private string _defaultEmotion = "default";

    /// <summary>
    /// Holds reference to speaker.
    /// </summary>
    private string _cachedCharacter;

    /// <summary>
    /// Holds references to dialogue sprites.
    /// </summary>
    private CharacterTracker _spritesSource;

    /// <summary>
    /// How far down is the image set.
    /// </summary>
    private Vector2 _restPosition;

    private void Awake() {
        // set refrences
        LoadCanvasDependencies();

        // save rest position of the imgae
        if (_image != null) {
            // The rest position is captured once. Every sprite change slides the image from the
            // offset start back to this position.
            _restPosition = _image.rectTransform.anchoredPosition;
        }

        // find tracker
        _spritesSource = FindAnyObjectByType<CharacterTracker>();
        if (_spritesSource == null) {
            ConDebug.LogError("DialogueSpriteProcessor cant find CharacterTracker in scene, wont be able to process sprites.");
            // make sure the image is faded out
            _canvasFader?.FadeCanvasGroup(false, false).Forget();
            // not the script
            enabled = false;

            return;
        }
    }

    /// <summary>
    /// Fills the fader in the editor as soon as _image is assigned in the inspector.
    /// </summary>
    private void OnValidate() {
        LoadCanvasDependencies();
    }

    private void LoadCanvasDependencies() {
        if (_image != null && _canvasFader == null) {
            // set the canvas group
            _canvasFader = _image.GetComponent<CanvasFader>();

            if (_canvasFader == null) {
                ConDebug.LogWarning("Sprite set in sprite processor is missing a canvas fader!!");
                return;
            }
        }
    }

    /// <summary>
    /// Function which swaps the sprite when the line reaches a character that has an emotion set.
    /// </summary>
    /// <param name="currentCharacterIndex"></param>
    /// <param name="line"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public override YarnTask OnCharacterWillAppear(
        int currentCharacterIndex,
        MarkupParseResult line,
        System.Threading.CancellationToken cancellationToken) {
        
        // protection against misuse
        if (_image == null || string.IsNullOrEmpty(_cachedCharacter) || _spritesSource == null) {
            // _cachedCharacter is empty after a line completes or when preparing the line failed,
            // so no swaps happen then.
            return YarnTask.CompletedTask;
        }

        // do we have emotion key for the current character setting it
        if(_emotionKeysInLine.TryGetValue(currentCharacterIndex, out var emotionKey)) {
            Sprite sprite = _spritesSource.GetDialogueSprite(_cachedCharacter, emotionKey, _defaultEmotion);
            if(sprite!= null) {
                SetSprite(sprite);

            }
        }

        return YarnTask.CompletedTask;
    }

    /// <summary>
    /// Function which handles start of the dialogue line, makes sure the canvas fader is there.
    /// </summary>
    /// <param name="line"></param>
    /// <param name="text"></param>
    public override void OnLineDisplayBegin(MarkupParseResult line, TMP_Text text) {
        if (_image == null) {
            return;
        }

        // protection against missing canvas group
        if (_canvasFader == null) {
            LoadCanvasDependencies();
            if (_canvasFader == null) {
                ConDebug.LogError("Image in dialogue sprite processor is missing a canvas group component!");
                return;
            }
        }
    }

    /// <summary>
    /// Function wich clears variables when the dialogue line is finished.
    /// </summary>
    public override void OnLineDisplayComplete() {

        if (_image == null) {
            return;
        }

        // clear out cached stuff
        _cachedCharacter = string.Empty;
        // Clearing here keeps the previous line's emotion positions from firing in the next line.
        _emotionKeysInLine = new Dictionary<int, string>();
    }

    /// <summary>
    /// Function which is called before the line is dismissed, makes sure the canvas fader is there.
    /// </summary>
    public override void OnLineWillDismiss() {
        if (_image == null) {
            return;
        }

        // protection against missing canvas group
        if (_canvasFader == null) {
            LoadCanvasDependencies();
            if (_canvasFader == null) {
                ConDebug.LogError("Image in dialogue sprite processor is missing a canvas group component!");
                return;
            }
        }

    }

    /// <summary>
    /// Function which prepares the dialogue sprite processor for the new line.
    /// </summary>
    /// <param name="line"></param>
    /// <param name="text"></param>
    public override void OnPrepareForLine(MarkupParseResult line, TMP_Text text) {
        if (_image == null) {
            return;
        }

        // protection against missing canvas group
        if (_canvasFader == null) {
            LoadCanvasDependencies();
            if (_canvasFader == null) {
                ConDebug.LogError("Image in dialogue sprite processor is missing a canvas group component!");
                return;
            }
        }

        // get the calling character
        if (!line.TryGetAttributeWithName("character", out MarkupAttribute characterAttribute)) {
            ConDebug.LogWarning("line has no character");
            // Hide the image when there is no speaker, so the previous speaker's sprite does not
            // stay on screen.
            _canvasFader?.FadeCanvasGroup(false, false).Forget();
            return;
        }

        // retrieve the name data
        if (!characterAttribute.Properties.TryGetValue("name", out MarkupValue name)) {
            ConDebug.LogWarning("character has no name");
            _canvasFader?.FadeCanvasGroup(false, false).Forget();
            return;
        }

        // load sprites for the character
        if (!_spritesSource.LoadDialogueSpritesFromName(name.StringValue)) {
            // False covers both an unknown name and a known character with no sprites. The image
            // is hidden in either case.
            ConDebug.Log("Couldn't find character id for character " + name.StringValue);
            _canvasFader?.FadeCanvasGroup(false, false).Forget();
            return;
        }

        // save the character
        _cachedCharacter = name.StringValue;

        // go through attributes
        foreach (MarkupAttribute attribute in line.Attributes) {
            // is it an emotion
            if (attribute.Name != "emotion") {
                continue;
            }

            // parse the properties
            if (attribute.TryGetProperty("emotion", out string emotion)) {
                // If two emotion tags share a position, the later one wins.
                _emotionKeysInLine[attribute.Position] = emotion;
            }
        }

        // emotion at the start of the line, otherwise the default one
        string startEmotion = _emotionKeysInLine.ContainsKey(0) ? _emotionKeysInLine[0] : _defaultEmotion;
        // emotion right after the name (where the character tag is stripped) takes precedence
        startEmotion = _emotionKeysInLine.ContainsKey(name.StringValue.Length + 2) ? _emotionKeysInLine[name.StringValue.Length + 2] : startEmotion;

        // get the sprite
        Sprite sprite = _spritesSource.GetDialogueSprite(_cachedCharacter, startEmotion, _defaultEmotion);
        // The start emotion comes from position 0, or, if present, from just past the name and the
        // two characters after it. For example, a 4-letter name checks position 6. If no sprite is
        // found, the current image stays.
        if (sprite != null) {
            SetSprite(sprite);
        }

    }

    /// <summary>
    /// Function which sets a sprite.
    /// </summary>
    /// <param name="sprite"></param>
    private void SetSprite(Sprite sprite) {
        // safety protocol
        if (_canvasFader == null || _image == null) {
            return;
        }

        // same sprite already shown, nothing to do
        if (_image.sprite == sprite && _canvasFader.CanvasOn && _canvasFader.CanvasOn) {
            // Setting the same sprite again while it is shown would restart the fade and slide for
            // no visible change.
            return;
        }

        // fade the canvas out
        _canvasFader.FadeCanvasGroup(false, true).Forget();

        // set the position to rest (if it hasnt)
        RectTransform rectTransform = _image.rectTransform;

        // Stop any slide still running, so two tweens do not drive the position at once.
        rectTransform.DOKill();
        // The image jumps to the offset start, then slides back to the rest position over
        // _fadeTime while fading in.
        rectTransform.anchoredPosition = _restPosition + (Vector2)_spriteOffset;

        // set the sprite
        _image.sprite = sprite;

        // animate the image fading in
        ConDebug.Log("Fading in...");

        _canvasFader.FadeCanvasGroup(true, false).Forget();
        rectTransform.DOAnchorPos(_restPosition, _fadeTime).SetEase(_fadeEase);
    }
}
