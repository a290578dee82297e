using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Yarn.Unity;

/// <summary>
/// Scene glue for a cutscene: named sounds, the dialogue runner, shard animators addressed by
/// 1-based id, and loading the next scene.
/// </summary>
public class CutsceneManager : MonoBehaviour
{
    private const float SHARD_START_TIMEOUT = 3f;
    private const float SHARD_FINISH_TIMEOUT = 30f;

    [Serializable] public class SoundName { public SoundSource source; public string name; }
    [SerializeField] private List<SoundName> _sounds;

    [SerializeField] private DialogueRunner _dialogue;
    [SerializeField] private string _nextScene;

    [SerializeField] private List<Animator> _shardAnimators;

    /// <summary>
    /// Shards start inactive. PlayAnimation activates one only on a "fadeIn" trigger.
    /// </summary>
    void Start()
    {
        if (_shardAnimators == null)
        {
            ConDebug.LogError("Did you forget to assign shard animators to CutsceneManager?");
            return;
        }
        foreach (Animator anim in _shardAnimators)
        {
            anim.gameObject.SetActive(false);
        }
    }

    public void PlaySound(string name)
    {
        if (_sounds == null || _sounds.Count <= 0) return;
        // Names are matched exactly and case-sensitively. With duplicate names only the first
        // entry ever plays.
        SoundName sound = _sounds.Find(x => x.name == name);
        if (sound == null) { ConDebug.LogError("Couldn't find sound " + name + ". Did you forget to assign it?"); return; }
        sound.source.PlaySound();
    }

    public void StartDialogue(string node)
    {
        if (_dialogue == null) { ConDebug.LogError("CutsceneManager doesn't have a dialogue runner assigned."); return; }
        _dialogue.StartDialogue(node);
    }
    public void RequestNextLine()
    {
        if (_dialogue == null) { ConDebug.LogError("CutsceneManager doesn't have a dialogue runner assigned."); return; }
        _dialogue.RequestNextLine();
    }

    /// <summary>
    /// Loads through a Director when one exists, otherwise directly through SceneManager.
    /// </summary>
    public void LoadNextScene()
    {
        Director director = FindAnyObjectByType<Director>();
        if (director != null) director.LoadScene(_nextScene);
        else SceneManager.LoadScene(_nextScene);
    }

    // Waits until the shard has both actually started playing the trigger's animation (left
    // the "Idle" tagged state) and finished it (returned to that same tagged state). Relies on
    // a state with the tag "Idle" existing in each shard's own Animator Controller.
    //
    // Both waits are timeout-guarded, so a trigger that never fires doesn't leave the returned
    // YarnTask hanging forever.
    public async YarnTask PlayAnimation(int shard, string trigger, bool wait = true)
    {
        if (_shardAnimators == null) { ConDebug.LogError("Did you forget to assign shard animators to CutsceneManager?"); return; }
        // Shard ids are 1-based, valid from 1 to _shardAnimators.Count.
        if (_shardAnimators.Count < shard || shard < 1) { ConDebug.LogError($"CutsceneManager: There is no shard of id {shard}. There is {_shardAnimators.Count} shards."); return; }

        int shardIndex = shard - 1;

        // With wait false the caller continues immediately. Activation and the final deactivation
        // still happen later.
        if (!wait) _ = PlayAnimationInternal(_shardAnimators[shardIndex], trigger);
        else await PlayAnimationInternal(_shardAnimators[shardIndex], trigger);
    }

    static async YarnTask PlayAnimationInternal(Animator shard, string trigger)
    {
        // Triggers themselves fires no shard activation if it's fadeIn.
        if (trigger == "fadeIn" && shard != null) shard.gameObject.SetActive(true);

        if (shard != null) shard.SetTrigger(trigger);
        if (shard == null) return;

        // 1) Wait for the animator to actually leave the "Idle" state - otherwise the loop below
        //    would return instantly on this same tick, before the animator had a chance to even start.
        float startTime = Time.time;
        // If the animator never leaves "Idle" within SHARD_START_TIMEOUT (3 s), this continues
        // anyway. The second wait then has up to 30 s.
        await YarnTask.WaitUntil(() => shard == null || !shard.GetCurrentAnimatorStateInfo(0).IsTag("Idle") || (Time.time - startTime) > SHARD_START_TIMEOUT);

        // 2) Wait for it to come back to an "Idle"-tagged state.
        startTime = Time.time;
        await YarnTask.WaitUntil(() => shard == null || shard.GetCurrentAnimatorStateInfo(0).IsTag("Idle") || (Time.time - startTime) > SHARD_FINISH_TIMEOUT);

        if (shard != null)
        {
            if (!shard.GetCurrentAnimatorStateInfo(0).IsTag("Idle")) ConDebug.LogWarning($"CutsceneManager: Shard {shard.name} didn't return to an \"Idle\" tagged state after trigger {trigger}, continuing anyway.");
        }

        // The shard is deactivated only after the fade-out returned to "Idle" or the wait timed
        // out.
        if (trigger == "fadeOut" && shard != null) shard.gameObject.SetActive(false);
    }
}
