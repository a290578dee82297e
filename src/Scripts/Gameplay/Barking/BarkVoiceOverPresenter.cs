using System;
using System.Runtime.InteropServices;
using UnityEngine;
using Yarn.Unity;

/// <summary>
/// Plays an FMOD voice event for each bark line, positioned at the speaker. A line lasts until the
/// event stops, the next line is requested, or _maxLineDuration passes.
/// </summary>
public class BarkVoiceOverPresenter : DialoguePresenterBase
{
    [SerializeField] private FMODUnity.EventReference _voEvent;

    [Tooltip("Safety limit in seconds, in case the voice event never stops (eg. a looping event).")]
    [SerializeField] private float _maxLineDuration = 15f;

    private FMOD.Studio.EventInstance _currentVoEventInstance;
    private FMOD.Studio.EVENT_CALLBACK _dialogueCallback;

    private void Awake()
    {
        // Kept in a field so the delegate handed to native FMOD stays alive while the event uses
        // it.
        _dialogueCallback = new FMOD.Studio.EVENT_CALLBACK(VoiceOverDialoguePresenter.DialogueEventCallback);
    }
    
    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        if (line == null || _voEvent.IsNull)
        {
            return;
        }

        var voId = line.TextID;
        if (voId.StartsWith("line:"))
        {
            // For example, "line:abc" becomes "abc".
            voId = voId.Remove(0, 5);
        }

        // Only one voice instance is tracked, so the previous one is stopped and released before a
        // new one replaces it.
        StopCurrentLine();

        var instance = FMODUnity.RuntimeManager.CreateInstance(_voEvent);
        _currentVoEventInstance = instance;

        var barkCharacter = BarkSource.FindByName(line.CharacterName);

        if (barkCharacter != null)
        {
            // With no speaker found, the event plays without 3D attributes.
            instance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(barkCharacter.BarkPoint.position));
        }

        // Pin voId string in memory so the FMOD callback can read it after this frame.
        var voIdHandle = GCHandle.Alloc(voId);
        instance.setUserData(GCHandle.ToIntPtr(voIdHandle));
        instance.setCallback(_dialogueCallback, FMOD.Studio.EVENT_CALLBACK_TYPE.ALL);
        instance.start();

        // Poll until the event stops naturally or the next line is requested.
        //   - Let us use NextLineToken because we don't want the dialogue to wait for cleanup when it is completed (dialogue may already continue)
        float startTime = Time.time;
        try
        {
            await YarnTask.WaitUntil(() =>
                IsStopped(instance) || Time.time - startTime > _maxLineDuration,
                token.NextLineToken);
        }
        catch (OperationCanceledException)
        {
            // Expected when the next line request arrives at the same time the
            // event finished — ignore and fall through to cleanup.
        }

        // If we were cancelled while the event is still playing, stop it.
        if (token.IsNextLineRequested || !IsStopped(instance))
        {
            // This also covers the time limit being reached while the event is still playing.
            StopCurrentLine();
        }
    }

    private static bool IsStopped(FMOD.Studio.EventInstance instance)
    {
        if (!instance.isValid())
        {
            // A cleared or released handle counts as stopped.
            return true;
        }

        instance.getPlaybackState(out var state);
        return state == FMOD.Studio.PLAYBACK_STATE.STOPPED;
    }

    private void StopCurrentLine()
    {
        if (!_currentVoEventInstance.isValid())
        {
            return;
        }
        _currentVoEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        _currentVoEventInstance.release();
        // Clearing the handle makes isValid false, so repeated calls do nothing.
        _currentVoEventInstance.clearHandle();
    }

    public override YarnTask OnDialogueStartedAsync()
    {
        return YarnTask.CompletedTask;
    }

    public override YarnTask OnDialogueCompleteAsync()
    {
        StopCurrentLine();
        return YarnTask.CompletedTask;
    }

    public override YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions, System.Threading.CancellationToken cancellationToken)
    {
        return DialogueRunner.NoOptionSelected;
    }

    private void OnDestroy()
    {
        StopCurrentLine();
    }
}
