/*
 * Lets Yarn dialogue drive a cutscene. It registers commands that play an animation through the
 * serialized CutsceneManager, switch the CutsceneAnimator to a frame, and load the scene named in
 * _nextScene. The animation and frame handlers do nothing when their serialized reference is
 * unassigned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Yarn.Unity;

public class CutsceneEvents : YarnEvents
{
    [SerializeField] private CutsceneManager _cutsceneManager;
    [SerializeField] private CutsceneAnimator _cutsceneAnimator;

    private int _switchingFrame;
    private CancellationTokenSource _frameCS;
    private List<int> _frameQueue = new List<int>();

    [SerializeField] private string _nextScene;

    protected override void RegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.AddCommandHandler<int, string, bool>("playAnimation", PlayAnimation);
            dr.AddCommandHandler("loadNextScene", LoadNextScene);
            dr.AddCommandHandler<int>("switchToFrame", SwitchFrame);
        }
    }

    protected override void UnRegisterEvents()
    {
        if (_dialogueRunners.Length == 0)
        {
            return;
        }

        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.RemoveCommandHandler("playAnimation");
            dr.RemoveCommandHandler("loadNextScene");
            dr.RemoveCommandHandler("switchToFrame");
        }
    }

    /// <summary>
    /// Awaiting the manager pauses the dialogue until the animation call completes. The wait flag
    /// is passed through unchanged and defaults to true when the Yarn command omits it.
    /// </summary>
    public async YarnTask PlayAnimation(int shard, string trigger, bool wait = true)
    {
        if (_cutsceneManager == null)
        {
            return;
        }

        await _cutsceneManager.PlayAnimation(shard, trigger, wait);
    }

    public void LoadNextScene()
    {
        ConDebug.Log("Loading next scene!");

        // A Director in the scene loads the scene when one is present. Only without one does this
        // fall back to Unity's SceneManager, which needs _nextScene to name a scene in the build
        // settings.
        Director director = FindAnyObjectByType<Director>();
        if (director != null)
        {
            director.LoadScene(_nextScene);
        }
        else
        {
            SceneManager.LoadScene(_nextScene);
        }
    }

    /// <summary>
    /// Method to update the state of the drawing animator to the new frame.
    /// </summary>
    /// <param name="newFrame">Where the animator should be at when finishing.</param>
    public void SwitchFrame(int newFrame)
    {
        if (_cutsceneAnimator == null)
        {
            return;
        }

        _cutsceneAnimator.SwitchFrame(newFrame);
    }
}
