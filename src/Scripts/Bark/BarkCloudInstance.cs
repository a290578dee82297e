/*
 * Shows one bark: places a slowing cloud at a world position, attaches UI text to the cloud's
 * attachment point, and hides both after a timed countdown. SetUp must run first, since it
 * instantiates the cloud that ShowInstance, HideInstance and GetCloudPosition use. _active stops a
 * second show from starting while one is visible and makes extra HideInstance calls do nothing.
 */
using System;
using System.Threading;
using Yarn.Unity;
using UnityEngine;

public class BarkCloudInstance : MonoBehaviour
{
    [Header("UI")]
    [SerializeField]
    private BarkUI _ui;
    
    [Header("Clouds")]
    [SerializeField]
    private SlowingField _prefabCloud;
    [SerializeField]
    private float _cloudSlow = 2f;
    private SlowingField _cloud;
    
    private bool _active = false;
    public bool Active => _active;
    private CancellationTokenSource _countdownSource;

    public bool SetUp(float cloudSize)
    {
        
        if (_prefabCloud == null)
        {
            ConDebug.LogError("BarkCloudInstance can't setup, because it's missing a prefabCloud reference.");
            return false;
        }
        _cloud = Instantiate(_prefabCloud);
        _cloud.SetUp(_cloudSlow, cloudSize);
        return true;
    }

    public void ShowInstance(string text, float forMilliseconds, Vector3 pos, Vector3 attachmentPos)
    {
        if (_active)
        {
            ConDebug.LogWarning($"Bark instance {name} is already active, can't activate it again.");
            return;
        }

        if (_ui == null)
        {
            ConDebug.LogError($"Bark instance is missing ui reference, can't show it.");
            return;
        }

        if (_cloud == null)
        {
            ConDebug.LogError($"Bark instance is missing cloud reference, can't show it.");
            return;
        }

        _active = true;
        _cloud.transform.position = pos;
        _cloud.barkAttachmentPoint.position = attachmentPos;
        _ui.SetUpAndActivateText(text, _cloud.barkAttachmentPoint);
        _cloud.Activate();
        
        CountdownBeforeDeactivating(forMilliseconds);
    }

    private async void CountdownBeforeDeactivating(float timeInMilliseconds)
    {
        // Cancels any earlier countdown and links the new one to destroyCancellationToken, so
        // destroying the component ends the wait.
        _countdownSource?.Cancel();
        _countdownSource?.Dispose();
        _countdownSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        var token = _countdownSource.Token;

        try
        {
            await YarnTask.Delay(TimeSpan.FromMilliseconds(timeInMilliseconds), token);
        }
        catch (OperationCanceledException)
        {
            // Object destroyed or countdown re-armed; abort without touching the dead instance.
            return;
        }

        // this == null uses Unity's equality, which is true once the component has been destroyed.
        if (token.IsCancellationRequested || this == null)
            return;

        // If HideInstance already ran early, this call does nothing; a later ShowInstance would
        // already have cancelled this countdown.
        HideInstance();
    }

    public Vector3 GetCloudPosition() => _cloud.transform.position;

    public void HideInstance()
    {
        if (!_active)
        {
            return;
        }
        
        _ui.HideAndReset();
        _cloud.Deactivate();
        _active = false;
    }
}
