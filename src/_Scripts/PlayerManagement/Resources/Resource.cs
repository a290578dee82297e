/*
 * Base class for a player resource: a float that starts at initialValue, changes by deltas, can be
 * capped at initialValue and can drain every frame at depletionRate. Each real change calls
 * OnResourceChanged, then fires at most one pending percentage event, then calls
 * OnResourceDepleted if the value is at or below zero. Draining runs as an async loop tied to a
 * cancellation source. That source is replaced on each start and cancelled on stop or reset, and
 * the loop also ends when the object is destroyed. A flag pauses draining, and dialogue start and
 * completion can optionally set and clear it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Game_Data.Data_Containers;
using UnityEngine;
using UnityEngine.Events;
using Object = System.Object;

[Serializable]
public abstract class Resource : MonoBehaviour, IResettable
{
    public float depletionRate = 1f;
    [SerializeField] [Tooltip("Should the value of this resource be clamped to initial/max value?")]
    private bool _clampToInitialValue = true;
    internal float _resource;
    [SerializeField] [Tooltip("List of events and at what percentage of resource should they trigger. Make sure they are ascending.")]
    private List<ResourceAtPercentEvent> _onPercentEvents;
    public ResourceType resourceType;
    public float initialValue;
    public UnityEvent onResourceDepleted;
    public OnResourceChangedDelegate onResourceChanged;
    private CancellationTokenSource _cancellationToken;
    [Header("Dialogue")]
    [SerializeField] private bool _shouldPauseDepletionWhenInDialogue;
    [SerializeField] [Tooltip("If left empty, auto assign")] private Yarn.Unity.DialogueRunner _dialogueRunner;
    [SerializeField] [Tooltip("Should this resource reset, when the level resets.")] internal bool _resetOnLevelReset;
    internal bool _depletionPaused;
    // Start is called before the first frame update
    private void Start()
    {
        ResourceSetUp();

    }


    /// <summary>
    /// Called from Start. If no runner is assigned, it looks one up by tag; finding none disables
    /// the component and skips the dialogue listeners.
    /// </summary>
    internal virtual void ResourceSetUp()
    {
        if (_dialogueRunner == null)
        {
            _dialogueRunner = GameObject.FindWithTag(Enums.DialogueType.Dialogue.ToString())
                ?.GetComponent<Yarn.Unity.DialogueRunner>();
            if (_dialogueRunner == null)
            {
                ConDebug.LogError(
                    $"Resource {name} couldn't find any dialogue runner in the scene. Turning off resource.");
                enabled = false;
                return;
            }
        }


        if (_shouldPauseDepletionWhenInDialogue)
        {
            _dialogueRunner.onDialogueStart.AddListener(PauseDepletion);
            _dialogueRunner.onDialogueComplete.AddListener(ResumeDepletion);
        }
    }

    
    
    /// <summary>
    /// Pauses depletion over time. Nothing changes in resource value. Restart the resource to unpause.
    /// </summary>
    public void PauseDepletion()
    {
        _depletionPaused = true;
    }
    
    public void ResumeDepletion()
    {
        _depletionPaused = false;
    }

    public delegate void OnResourceChangedDelegate(float val);

    public float GetResourceValue()
    {
        return _resource;
    }

    public float GetMaxResourceValue()
    {
        return initialValue;
    }
    
    public virtual void UpdateResourceValue(float val)
    {
        var old = _resource;
        _resource += val;

        if (_clampToInitialValue && _resource > initialValue)
        {
            _resource = initialValue;
        }

        // An unchanged value, such as a gain while already at the cap, returns here without firing
        // any events.
        if (old == _resource)
            return;
        
        OnResourceChanged(_resource);

        if (_onPercentEvents != null)
        {
            // Events fire by fraction of initialValue, and only the first event in list order that
            // can trigger fires per update. For example, with events at 0.2 and 0.5, dropping from
            // 0.6 to 0.1 fires the 0.2 event now and the 0.5 event on the next change.
            float percentValue = _resource / initialValue;

            foreach (var onReach in _onPercentEvents)
            {
                if (onReach.CanTrigger(percentValue))
                {
                    onReach.TriggerEvent();
                    break;
                }
            }
        }

        // Runs on every change that leaves the value at or below zero, not just the first.
        if (_resource <= 0)
        {
            OnResourceDepleted();
        }
    }


    public virtual void OnResourceChanged(float val)
    {
        onResourceChanged?.Invoke(val);
    }

    public virtual void OnResourceDepleted()
    {
        onResourceDepleted?.Invoke();
    }

    public void StopDepletingResourceOverTime()
    {
        if (_cancellationToken != null)
        {
            _cancellationToken.Cancel();
            _cancellationToken.Dispose();
            _cancellationToken = null;
        }
    }

    public async Yarn.Unity.YarnTask DepleteResourceOverTime()
    {
        StopDepletingResourceOverTime();
        // The source is linked to destroyCancellationToken, so destroying the object also ends the
        // loop. StopDepletingResourceOverTime cancels the stored source, which is this one until
        // the next start replaces it.
        var cancellationToken = _cancellationToken =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        while (!cancellationToken.IsCancellationRequested
               && _resource > 0)
        {
            await Yarn.Unity.YarnTask.Yield();
            // Each frame removes deltaTime × depletionRate, so a rate of 1 drains one unit per
            // second whatever the frame rate. The loop ends once the value reaches zero.
            if (!_depletionPaused)
                UpdateResourceValue(-Time.deltaTime * depletionRate);
            else
            {
                // While paused, the loop waits for the flag to clear instead of draining.
                await Yarn.Unity.YarnTask.WaitUntil(() => !_depletionPaused, default(CancellationToken));
            }
        }
    }
    
    /// <summary>
    /// Reset the resource and all its triggers.
    /// </summary>
    public void ResetResource()
    {
        ConDebug.Log($"Reseting resource {name} to {initialValue}");
        StopDepletingResourceOverTime();
        _depletionPaused = false;
        // Sets the value directly, bypassing UpdateResourceValue, so no percentage or depletion
        // events fire; only OnResourceChanged is called.
        _resource = initialValue;
        OnResourceChanged(_resource);
    }

    [Serializable]
    public class ResourceAtPercentEvent
    {
        [SerializeField] [Tooltip("At what percentage should this event trigger")]
        private float _triggerPercentage;

        [SerializeField] [Tooltip("Event to trigger")]
        private UnityEvent _onResourceAtPercentage;
        
        private bool _triggered;

        public bool CanTrigger(float percentage)
        {
            // Becomes true once the fraction is at or below the threshold, and stays false after
            // firing until ResetTrigger.
            return !_triggered && percentage <= _triggerPercentage;
        }

        public void TriggerEvent()
        {
            if (_onResourceAtPercentage != null && !_triggered)
            {
                _triggered = true;
                _onResourceAtPercentage.Invoke();
            }
        }
        

        public void ResetTrigger()
        {
            _triggered = false;
        }
    }

    #region IResettable interface

    public virtual Yarn.Unity.YarnTask ResetObject()
    {
        if (_resetOnLevelReset)
        {
            ResetResource();
        }

        return Yarn.Unity.YarnTask.CompletedTask;
    }

    /// <summary>
    /// Normal priority, this object should not reset before any triggers.
    /// </summary>
    public ResetPriority GetPriority()
    {
        return ResetPriority.Normal;
    }

    public void ResetTriggers()
    {
        if (_onPercentEvents != null)
        {
            foreach (var onReach in _onPercentEvents)
            {
                onReach.ResetTrigger();
            }

        }
    }

    #endregion
}
