/*
 * Shows each dialogue line as a cloud over its speaker, using a pool of at most _maxClouds cloud
 * instances that are created on demand and reused once inactive. A line is dropped when no cloud
 * is free, when the speaker has no BarkSource, or when another active cloud lies within
 * _cloudSize. With a limit of one cloud, each line waits for its cloud to close and dialogue
 * completion hides it. ResetObject hides every pooled cloud.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

public class BarkCloudView : DialoguePresenterBase, IResettable
{
    [Header("Bark instance")]
    [SerializeField] private BarkCloudInstance _barkInstancePrefab;

    [Header("Timing")]
    [SerializeField] private int millisecondsPerCharacter = 75;
    [SerializeField] private float minDuration = 1.5f;

    [Header("Bark cloud")]
    [SerializeField, Range(1,10)] private int _maxClouds = 5;
    /// <summary>
    /// Passed to each new cloud's SetUp, and also used as the minimum distance allowed between
    /// active clouds.
    /// </summary>
    private float _cloudSize = 2f;

    private List<BarkCloudInstance> _barkInstances;
    
    private void Awake()
    {
        if (_barkInstancePrefab == null)
        {
            ConDebug.LogError("BarkCloudView is missing bark instance prefab.");
            Destroy(this);
            return;
        }

        _barkInstances = new List<BarkCloudInstance>();
    }
    
    public ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }

    public override YarnTask OnDialogueCompleteAsync()
    {
        // Only single-cloud mode ties the cloud to the end of the dialogue.
        if (_maxClouds <= 1 && _barkInstances != null && _barkInstances.Count > 0)
        {
            _barkInstances[0].HideInstance();
        }
        
        return YarnTask.CompletedTask;
    }

    public override YarnTask OnDialogueStartedAsync()
    {
        return YarnTask.CompletedTask;
    }

    public YarnTask ResetObject()
    {
        if (_barkInstances != null && _barkInstances.Count > 0)
        {
            foreach (var instance in _barkInstances)
            {
                instance.HideInstance();
            }
        }

        return YarnTask.CompletedTask;
    }

    public override async YarnTask RunLineAsync(LocalizedLine line, LineCancellationToken token)
    {
        var instance = GetBarkCloudInstance();

        if (instance == null)
        {
            return;
        }
        
        // Character is required:
        var characterName = line.CharacterName;
        
        if (characterName == null)
        {
            ConDebug.LogWarning((this, $"Line {line.TextID} (\"{line.Text.Text}\") has no character name"));
            return;
        }

        var lineText = line.TextWithoutCharacterName.Text;
        var barkCharacter = BarkSource.FindByName(characterName);

        if (barkCharacter == null)
        {
            ConDebug.LogWarning((this, $"Failed to find an NPC for {line.TextID} (\"{line.Text.Text}\")"));
            return;
        }

        // The speaker's height is dropped, so the cloud is placed at y = 0 beneath them.
        var cloudPosition = new Vector3(barkCharacter.transform.position.x, 0, barkCharacter.transform.position.z);

        foreach (var barkInstance in _barkInstances)
        {
            if (barkInstance == instance || barkInstance.Active == false)
            {
                continue;
            }

            var distance = Vector3.Distance(cloudPosition, barkInstance.GetCloudPosition());
            ConDebug.Log($"Distance between {barkInstance.name} and {instance.name} is {distance}");
            if (distance < _cloudSize)
            {
                ConDebug.LogWarning("Bark cloud view wants to spawn a bark cloud too close to a different bark cloud, the distance is " + distance);
                return;
            }
        }
        
        // For example, 40 characters at 75 ms give 3000 ms, while 10 characters give 750 ms and
        // are raised to the 1500 ms minimum.
        var time = Mathf.Max(lineText.Length * millisecondsPerCharacter, minDuration * 1000f);
        instance.ShowInstance(lineText, time, cloudPosition, barkCharacter.BarkPoint.position);

        if (_maxClouds <= 1)
        {
            try
            {
                // In single-cloud mode the line holds until the cloud deactivates; a next-line
                // request cancels the wait and hides the cloud.
                await YarnTask.WaitUntil(() => instance.Active == false, token.NextLineToken);
            }
            catch(OperationCanceledException)
            {
                instance.HideInstance();
            }
        }
    }

    private BarkCloudInstance GetBarkCloudInstance()
    {
        BarkCloudInstance barkCloudInstance = null;
        
        // Reuses the first inactive cloud and moves it to the end, so the least recently
        // handed-out clouds are reused first.
        for (int i = 0; i < _barkInstances.Count; i++)
        {
            if (_barkInstances[i].Active == false)
            {
                barkCloudInstance = _barkInstances[i];
                _barkInstances.RemoveAt(i);
                _barkInstances.Add(barkCloudInstance);
                break;
            }
        }

        // A new cloud is made only when none is free and the pool is below _maxClouds; otherwise
        // null is returned and the caller drops the line.
        if (barkCloudInstance == null && _barkInstances.Count < _maxClouds)
        {
            barkCloudInstance = Instantiate(_barkInstancePrefab);
            barkCloudInstance.transform.SetParent(transform, false);
            barkCloudInstance.transform.SetAsLastSibling();
            barkCloudInstance.SetUp(_cloudSize);
            barkCloudInstance.HideInstance();
            _barkInstances.Add(barkCloudInstance);
        }
        
        return barkCloudInstance;
    }
}
