/*
 * Plays one FMOD voice-over event for each Yarn dialogue line and waits until the next line is
 * requested before stopping it. The line key is passed to FMOD through a GCHandle stored as the
 * event's user data. A static callback reads the key back and builds the programmer sound. If the
 * key contains a dot, that sound is a file under streaming assets; otherwise it is an audio-table
 * entry looked up with getSoundInfo. Before each line starts, a global FMOD parameter is set to 1
 * or 0 so phone-call voices can be routed through an effect. Start must run before the first line,
 * because it fills the callback field.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using AOT;
using UnityEngine;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using Yarn.Unity;

public class VoiceOverDialoguePresenter : DialoguePresenterBase
{
    /// <summary>
    /// The event must contain a programmer instrument, since the sound it plays is supplied by the
    /// callback.
    /// </summary>
    [SerializeField] EventReference _voEvent;

    [Header("Phone voice")]
    [SerializeField, Tooltip("Global FMOD parameter that is set to 1 while one of the speakers below talks, otherwise 0. Use it in FMOD to send the voice through the phone effect.")]
    string _phoneParameter = "phone";
    [SerializeField, Tooltip("Character names (as written in Yarn before the colon) whose voice always goes through the phone effect.")]
    List<string> _phoneSpeakers = new List<string> { "Táta", "Kancelář" };
    [SerializeField, Tooltip("Lines whose ID contains one of these texts are phone calls (e.g. _TEL_ in Flat1_Tel). The speakers below stay live, everyone else on that line is on the phone.")]
    List<string> _phoneLineMarkers = new List<string> { "_TEL_" };
    [SerializeField, Tooltip("Speakers that are with the player and never on the phone, even in a phone call line (Marie).")]
    List<string> _liveSpeakers = new List<string> { "Marie" };

    EventInstance _currentVoEventInstance;
    /// <summary>
    /// The field holds one delegate instance, so the same object is passed to FMOD for every line
    /// and stays referenced while native code may call it.
    /// </summary>
    EVENT_CALLBACK _dialogueCallback;

    void Start()
    {
        _dialogueCallback = DialogueEventCallback;
    }
    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        if (line == null)
        {
            return;
        }

        string key = line.TextID;
        // Remove(0, 5) throws if TextID has fewer than five characters.
        key = key.Remove(0, 5);// All text ids start with "line:" which isnt needed in FMOD.
        ConDebug.Log("Playing voice over for line " + key + ".");

        // The parameter is global, so it is set before the instance is created and the new voice
        // starts with the right routing.
        SetPhoneVoice(IsPhoneLine(line.CharacterName, key));

        _currentVoEventInstance = FMODUnity.RuntimeManager.CreateInstance(_voEvent);

        // The handle keeps the key string reachable while only native FMOD holds the pointer; it
        // is freed by the callback on DESTROYED, not here.
        GCHandle stringHandle = GCHandle.Alloc(key);
        _currentVoEventInstance.setUserData(GCHandle.ToIntPtr(stringHandle));
        _currentVoEventInstance.setCallback(_dialogueCallback, EVENT_CALLBACK_TYPE.ALL);

        _currentVoEventInstance.start();

        // Stopping with fade-out and releasing lets FMOD destroy the instance once it ends, which
        // fires the callbacks that free the sound and the handle.
        await YarnTask.WaitUntil(() => { return token.IsNextLineRequested; });
        if (token.IsNextLineRequested)
        {
            _currentVoEventInstance.stop(STOP_MODE.ALLOWFADEOUT);
            _currentVoEventInstance.release();
        }
    }

    /// <summary>
    /// Both sides are trimmed and compared ordinally, ignoring case, so " Name " matches "name". A
    /// null or empty name or a null list gives false, and null list entries never match.
    /// </summary>
    static bool ContainsName(List<string> names, string characterName)
    {
        if (string.IsNullOrEmpty(characterName) || names == null)
        {
            return false;
        }
        foreach (string name in names)
        {
            if (string.Equals(name?.Trim(), characterName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A speaker in the phone list is a phone voice on any line. Otherwise, a line ID containing
    /// any marker (ignoring case) makes every non-live speaker a phone voice. For example, ID
    /// "Flat1_TEL_3" is a phone line for a speaker who is in neither list, but not for a live
    /// speaker.
    /// </summary>
    bool IsPhoneLine(string characterName, string lineId)
    {
        if (ContainsName(_phoneSpeakers, characterName))
        {
            return true;
        }
        if (_phoneLineMarkers != null && !string.IsNullOrEmpty(lineId) && !ContainsName(_liveSpeakers, characterName))
        {
            foreach (string marker in _phoneLineMarkers)
            {
                if (!string.IsNullOrEmpty(marker) && lineId.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    void SetPhoneVoice(bool phone)
    {
        // An empty parameter name turns phone routing off entirely.
        if (string.IsNullOrEmpty(_phoneParameter))
        {
            return;
        }
        FMOD.Studio.System studioSystem = FMODUnity.RuntimeManager.StudioSystem;
        studioSystem.setParameterByName(_phoneParameter, phone ? 1f : 0f, false);
    }

    /// <summary>
    /// Resets routing for later dialogue and stops the last line's instance in case no next-line
    /// request arrived.
    /// </summary>
    public override YarnTask OnDialogueCompleteAsync()
    {
        SetPhoneVoice(false);
        _currentVoEventInstance.stop(STOP_MODE.ALLOWFADEOUT);
        _currentVoEventInstance.release();
        return YarnTask.CompletedTask;
    }

    public override YarnTask OnDialogueStartedAsync()
    {
        return YarnTask.CompletedTask;
    }

    public override YarnTask<DialogueOption> RunOptionsAsync(DialogueOption[] dialogueOptions, System.Threading.CancellationToken cancellationToken)
    {
        // This presenter never picks an option, so option choice is left to other presenters.
        return DialogueRunner.NoOptionSelected;
    }

    /// <summary>
    /// The attribute lets FMOD call this static method from native code on AOT platforms. Instance
    /// state is unreachable here, so all data comes through the user-data pointer.
    /// </summary>
    [MonoPInvokeCallback(typeof(EVENT_CALLBACK))]
    internal static FMOD.RESULT DialogueEventCallback (EVENT_CALLBACK_TYPE type, IntPtr instancePtr, IntPtr parameterPtr)
    {
        EventInstance instance = new EventInstance(instancePtr);

        // Every callback type reads the handle first, so the handle must stay allocated until the
        // DESTROYED case frees it.
        instance.getUserData(out IntPtr stringPtr);

        GCHandle stringHandle = GCHandle.FromIntPtr(stringPtr);

        string key = stringHandle.Target as string;

        switch (type)
        {
            case EVENT_CALLBACK_TYPE.CREATE_PROGRAMMER_SOUND:
                {
                    // NONBLOCKING means createSound returns before loading finishes, so the
                    // callback does not stall FMOD.
                    MODE mode = MODE.LOOP_NORMAL | MODE.CREATECOMPRESSEDSAMPLE | MODE.NONBLOCKING;
                    PROGRAMMER_SOUND_PROPERTIES properties = (PROGRAMMER_SOUND_PROPERTIES)Marshal.PtrToStructure(parameterPtr, typeof(PROGRAMMER_SOUND_PROPERTIES));

                    // A dot marks the key as a file name relative to streaming assets, for example
                    // "voice/line01.ogg".
                    if (key.Contains("."))
                    {
                        FMOD.Sound voSound;
                        FMOD.RESULT result = FMODUnity.RuntimeManager.CoreSystem.createSound(Application.streamingAssetsPath + "/" + key, mode, out voSound);
                        if (result == FMOD.RESULT.OK)
                        {
                            properties.sound = voSound.handle;
                            // Index -1 plays the whole created sound rather than a subsound.
                            properties.subsoundIndex = -1;

                            // The struct is a copy, so it must be written back to parameterPtr for
                            // FMOD to see the sound. On failure nothing is written and only a log
                            // remains.
                            Marshal.StructureToPtr(properties, parameterPtr, false);
                        }
                        else
                        {
                            ConDebug.Log("Couldnt create sound. "+ result.ToString());
                        }
                    }
                    else
                    {
                        FMOD.Studio.SOUND_INFO soundInfo;
                        FMOD.RESULT result = FMODUnity.RuntimeManager.StudioSystem.getSoundInfo(key, out soundInfo);
                        if (result != FMOD.RESULT.OK)
                        {
                            ConDebug.Log("Key result wrong! " + result.ToString() +", key: "+key);
                        }
                        else
                        {
                            
                            FMOD.Sound voSound;

                            // The table's own mode flags and extra info are merged in, so the
                            // sound is read from the bank at the entry's offset and the matching
                            // subsound is used.
                            if (FMODUnity.RuntimeManager.CoreSystem.createSound(soundInfo.name_or_data, mode | soundInfo.mode, ref soundInfo.exinfo, out voSound) == FMOD.RESULT.OK)
                            {
                                properties.sound = voSound.handle;
                                properties.subsoundIndex = soundInfo.subsoundindex;

                                Marshal.StructureToPtr(properties, parameterPtr, false);
                            }
                            else ConDebug.Log("Couldnt create sound from info.");
                        }
                    }
                }
                break;
            case EVENT_CALLBACK_TYPE.DESTROY_PROGRAMMER_SOUND:
                {
                    PROGRAMMER_SOUND_PROPERTIES properties = (PROGRAMMER_SOUND_PROPERTIES)Marshal.PtrToStructure(parameterPtr, typeof(PROGRAMMER_SOUND_PROPERTIES));
                    FMOD.Sound voSound = new FMOD.Sound(properties.sound);
                    // Releases the sound created in the CREATE case so each line's sound is freed
                    // when the event drops it.
                    voSound.release();
                }
                break;
            case EVENT_CALLBACK_TYPE.DESTROYED:
                // After this point the user-data pointer is stale and must not be read again.
                stringHandle.Free();
                break;
        }

        return FMOD.RESULT.OK;
    }
}
