#define ENABLE_LOG

using UnityEngine.Events;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Yarn.Unity;

public class SceneSetup : MonoBehaviour
{
    public UnityEvent startEvents;

    [SerializeField] private bool _startWithDialogue;

    /// <summary>
    /// Only turn this off for debugging purposes!
    /// </summary>
    [Tooltip("Only turn this off for debugging purposes!")]
    [SerializeField] private bool _doSceneSetUp = true;

    /// <summary>
    /// Does the scene start with dialogue?
    /// </summary>
    public bool StartWithDialogue => _startWithDialogue && _doSceneSetUp;

    /// <summary>
    /// Awaiting a multicast delegate awaits only the task returned by the last subscriber.
    /// </summary>
    public delegate YarnTask SceneTask();

    /// <summary>
    /// Called first in GameplayController scene setup sequence.
    /// </summary>
    public SceneTask onLoadScene;

    /// <summary>
    /// Called second in GameplayController scene setup sequence.
    /// </summary>
    public SceneTask onSetupScene;

    /// <summary>
    /// Call to call onLoadScene.
    /// </summary>
    public async YarnTask LoadScene()
    {
        ConDebug.Log("Loading up scene..." +  SceneManager.GetActiveScene().name);
        // called first
        if (onLoadScene != null)
            await onLoadScene();
    }
    
    /// <summary>
    /// Call to call onSetupScene
    /// </summary>
    public async YarnTask SetupScene()
    {
        ConDebug.Log("setting up scene..." + SceneManager.GetActiveScene().name);
        if (onSetupScene != null)
            await onSetupScene();
    }

    /// <summary>
    /// Call to call startEvents.
    /// </summary>
    public void StartScene()
    {
        ConDebug.Log("Starting scene..." + SceneManager.GetActiveScene().name);
        // _doSceneSetUp gates only startEvents. The load and setup delegates still run.
        if (startEvents != null && _doSceneSetUp)
            startEvents.Invoke();
    }
}
