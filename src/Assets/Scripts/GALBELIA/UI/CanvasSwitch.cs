/*
 * Shows and hides a canvas by fading its CanvasGroup with DOTween, and optionally tells a
 * GameStateMachine to enter a chosen state on open and to revert on close. SwitchOn and SwitchOff
 * return early when the _on flag already matches, so repeated calls do not notify the state
 * machine twice. Otherwise each call plays its sound and raises the matching callback. Awake
 * applies the starting visibility instantly, without sounds, callbacks or state changes. When no
 * state machine is assigned, it is looked up in the scene.
 */
using DG.Tweening;
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
public class CanvasSwitch : MonoBehaviour
{
    public delegate void OnStatusChanged();

    [SerializeField]
    [Tooltip("True if this canvas should start out visible")]
    private bool _startStatus;

    [SerializeField]
    private float _alphaFadeInDuration = 0.1f;

    [SerializeField]
    private float _alphaFadeOutDuration = 0.1f;

    [Header("Sound")]
    [SerializeField]
    private SoundSource _openSound;
    [SerializeField]
    private SoundSource _closeSound;

    [SerializeField]
    private bool _notifyGameStateMachine = true;
    [SerializeField]
    [Tooltip("What state should the gsm switch to, when the switch is toggled on?")]
    private GameStateMachine.GameState _gameState = GameStateMachine.GameState.DisabledControl;
    [Header("Game state machine settings")]
    [SerializeField]
    private GameStateMachine _gsm;

    private CanvasGroup _canvasGroup;
    private bool _on;


    public OnStatusChanged onSwitchOn;
    public OnStatusChanged onSwitchOff;

    void Awake()
    {
        CheckForGameStateMachine();
        _canvasGroup = GetComponent<CanvasGroup>();
        // Runs after _canvasGroup is fetched so the instant path sets alpha directly; it sets _on
        // without going through SwitchOn or SwitchOff.
        ToggleSwitch(_startStatus, true);
    }

    public void SwitchOn()
    {
        if(_on)
        {
            return;
        }

        if(_notifyGameStateMachine && CheckForGameStateMachine())
        {
            _gsm.ChangeGameState(_gameState);
        }

        ConDebug.Log("Switching on canvas.");
        PlayOpenSound();
        ToggleSwitch(true);

        if (onSwitchOn != null)
        {
            onSwitchOn();
        }
    }

    private bool CheckForGameStateMachine()
    {
        if (_gsm == null)
        {
            // The result is kept in _gsm, so later calls skip the scene search once one is found.
            _gsm = FindAnyObjectByType<GameStateMachine>();

            if (_gsm == null)
            {
                ConDebug.LogError("Couldn't find game state machine in scene.");
            }
        }

        return _gsm != null;
    }

    public void SwitchOff()
    {
        if (!_on)
        {
            return;
        }

        if(_notifyGameStateMachine && CheckForGameStateMachine())
        {
            _gsm.RevertGameState();
        }

        ConDebug.Log("Switching off canvas.");
        ToggleSwitch(false);
        PlayCloseSound();

        if (onSwitchOff != null)
        {
            onSwitchOff();
        }
    }

    private void ToggleSwitch(bool toggle, bool instant = false)
    {

        // Set synchronously, so a SwitchOff called during a fade-in is not ignored.
        _on = toggle;

        if (_canvasGroup != null)
        {
            // Finishes any running fade at once, so the new fade starts from the previous target
            // alpha rather than a half-faded value.
            _canvasGroup.DOComplete();
            if (instant)
            {
                _canvasGroup.alpha = toggle ? 1 : 0;
                _canvasGroup.blocksRaycasts = toggle;
                _canvasGroup.interactable = toggle;
            }
            if (toggle && !instant)
            {
                _canvasGroup.blocksRaycasts = toggle;
                _canvasGroup.interactable = toggle;
                _canvasGroup.DOComplete();
                _canvasGroup.DOFade(1, _alphaFadeInDuration);
            }
            // On fade-out, raycasts and interaction are disabled immediately while alpha is still
            // falling, so the fading panel cannot be clicked.
            if (!toggle && !instant)
            {
                _canvasGroup.DOComplete();
                _canvasGroup.DOFade(0, _alphaFadeOutDuration);
                _canvasGroup.blocksRaycasts = toggle;
                _canvasGroup.interactable = toggle;
            }
        }
        else
        {
            gameObject.SetActive(toggle);
        }

    }

    public void PlayOpenSound()
    {
        if(_openSound != null)
        {
            _openSound.PlaySound();
        }
    }

    public void PlayCloseSound()
    {
        if(_closeSound != null)
        {
            _closeSound.PlaySound();
        }
    }
}
