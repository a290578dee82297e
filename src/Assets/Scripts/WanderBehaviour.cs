using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using System;
using UnityEngine.UIElements;
using Yarn.Unity;

/// <summary>
/// importance times importanceMod is the pick weight. An importance of zero or below marks the
/// target as visited and excludes it from picking.
/// </summary>
[Serializable]
public class WanderTarget
{
    public Transform trans;
    [Range(1, 10)]
    public int   importanceMod;
    [Range(1, float.PositiveInfinity)]
    public int   importance;


    public WanderTarget(Transform pos, int mod = 1, int imp = 1)
    {
        this.trans = pos; 
        this.importance = imp;
        this.importanceMod = mod;

    }
}

public class WanderBehaviour : Behaviour
{
    [SerializeField]
    private bool                    _startWanderingOnStart = true;
    [SerializeField]
    private bool                    _includeStartPositionAsWanderTarget = true;
    [SerializeField]
    private List<WanderTarget>      _wanderTargets;
    [SerializeField]
    private float                   _waitMin = 5f;
    [SerializeField]
    private float                   _waitMax = 200f;

    private CancellationTokenSource _cachedCancellationTokenSourceSingleTarget;
    private CancellationTokenSource _cachedCancellationTokenSourceWandering;

    //-----------------------------------------------

    private void Start()
    {
        if (!BehaviourOn) return;

        if (_startWanderingOnStart)
        {
            StartWandering();
        }
    }

    //-----------------------------------------------

    internal override void SetUpBehaviour()
    {
        base.SetUpBehaviour();

        if (_wanderTargets == null || _wanderTargets.Count <= 0)
        {
            ConDebug.LogError("Wander behaviour has no wandering targets!");
            BehaviourOn = false;
            return;
        }

        foreach(var wt in _wanderTargets)
        {
            // Inspector importances are always overwritten with 1, and importanceMod is raised to
            // at least 1.
            wt.importance = 1; // Setting them all to one, just incase the dev made the mistake of 
            if(wt.importanceMod <= 0)
            {
                wt.importanceMod = 1;
            }
        }

        // Create another waypoint
        if (_includeStartPositionAsWanderTarget)
        {
            var parent = _wanderTargets[0].trans.parent;
            // Clones the first target's object so the new point has the same components and
            // parent, then moves it to this object's position.
            var go = Instantiate(_wanderTargets[0].trans.gameObject, parent);
            go.transform.position = transform.position;
            // Count is read before the Add, so with 3 targets the new one is named WanderPoint4.
            go.name = $"WanderPoint{_wanderTargets.Count + 1}";

            // An importance of -1 counts as already visited, so the start point is only picked
            // after the first full round resets it.
            _wanderTargets.Add(new WanderTarget(go.transform, 1, -1));
        }
    }

    //-----------------------------------------------

    internal override void UpdateBehaviour(bool val)
    {
        var currVal = BehaviourOn;
        base.UpdateBehaviour(val);

        // The value read before the base call is what detects the off-to-on and on-to-off
        // transitions.
        if (!currVal && val) StartWandering();
        else if (currVal && !val)
        {
            _cachedCancellationTokenSourceWandering?.Cancel();
        }
    }

    //-----------------------------------------------

    public async void StartWandering(CancellationToken token = new CancellationToken())
    {
        if (_wanderTargets == null || _wanderTargets.Count <= 0 || !BehaviourOn) return;
        try
        {
            // Linking destroyCancellationToken ends wandering when the object is destroyed. The
            // OperationCanceledException this produces is caught below, since async void can't
            // pass it to a caller.
            _cachedCancellationTokenSourceWandering = CancellationTokenSource.CreateLinkedTokenSource(token, destroyCancellationToken);
            await Wandering(_cachedCancellationTokenSourceWandering.Token);
        }
        catch (OperationCanceledException)
        {
            ConDebug.Log("Wandering cancelled.");
        }
        catch (Exception e)
        {
            Debug.LogException(e, this);
        }
    }
    

    public async YarnTask Wandering(CancellationToken token = new CancellationToken())
    {
        while (!token.IsCancellationRequested)
        {
            // Decide where we are going to wander and wait a little moment before next wander.
            var nextTarget = PickNextTarget(out int targetIdx);
            // A targetIdx of -1 means no target has positive importance.
            if (targetIdx == -1)
            {
                await YarnTask.Delay(1000); // Dont stall the engine.
                continue;
            }
            // Set up cachedsource to cancel MoveTask when needed
            _cachedCancellationTokenSourceSingleTarget?.Dispose();
            // Cancelled either by OnFinishedMoving on arrival or through the wandering token.
            _cachedCancellationTokenSourceSingleTarget = CancellationTokenSource.CreateLinkedTokenSource(token);

            // Now wander.
            if (await Wander(nextTarget, _cachedCancellationTokenSourceSingleTarget.Token))
            {
                ManageImportances(targetIdx);
            }
            else
            {
                // If wandering didn't return true, lets give this target a little more importance so we arrive to it more quickly.
                _wanderTargets[targetIdx].importance = _wanderTargets[targetIdx].importance + 1;
            }

            // Cancelling the token during this wait throws OperationCanceledException, which
            // StartWandering catches.
            await Awaitable.WaitForSecondsAsync(UnityEngine.Random.Range(_waitMin, _waitMax), token);
        }

    }

    //-----------------------------------------------

    /// <summary>
    /// Request to wander to the target.
    /// </summary>
    /// <param name="target">Position to go to.</param>
    /// <param name="token"></param>
    /// <returns>True if the target is reached. False if not</returns>
    public async YarnTask<bool> Wander(WanderTarget target, CancellationToken token = new CancellationToken())
    {
        if (target == null || target.trans == null || Controller == null) return false;

        Controller.MoveAgent(target.trans.position, OnFinishedMoving).Forget(); // We don't need to cancel.

        await YarnTask.WaitUntilCanceled(token);
        // The result is whether the behaviour is still on when the wait ends, not a distance
        // check. UpdateBehaviour calls the base before it cancels.
        return BehaviourOn;

    }


    #region Importance

    /// <summary>
    /// Based on the weights of the wander targets, picks the next target.
    /// </summary>
    /// <returns></returns>
    private WanderTarget PickNextTarget(out int targetIdx)
    {
        WanderTarget target = null;
        targetIdx = -1;

        if (_wanderTargets == null || _wanderTargets.Count <= 0) return target;

        var totalWeight = 0;
        for (int i = 0; i < _wanderTargets.Count; i++)
        {
            // Skipped in both loops, so the total and the cumulative walk use the same weights.
            if (_wanderTargets[i].importance <= 0) continue;
            totalWeight += _wanderTargets[i].importance * _wanderTargets[i].importanceMod;
        }

        if (totalWeight <= 0) return target;

        // The upper bound is exclusive. Weights 2, 1, 3 give a roll in 0..5: 0-1 picks the first,
        // 2 the second, 3-5 the third.
        var randomWeight = UnityEngine.Random.Range(0, totalWeight);

        var cumulativeWeight = 0;
        for (int i = 0; i < _wanderTargets.Count; i++)
        {
            if (_wanderTargets[i].importance <= 0) continue;
            var weight = _wanderTargets[i].importance * _wanderTargets[i].importanceMod;
            if (randomWeight < cumulativeWeight + weight)
            {
                target = _wanderTargets[i];
                targetIdx = i; // For managing the wander list, it is important that we know where in the list this target comes from.
                break;
            }
            cumulativeWeight += weight;
        }

        return target;
    }

    private void ManageImportances(int reachedTargetIdx)
    {
        // Reset the reached target
        _wanderTargets[reachedTargetIdx].importance = -1;

        // The reached target stays at -1 through the reset, so it can't be picked twice in a row.
        if (VisitedAllTargets()) // If all the targets were visited
        {
            // Reset the value of all importances
            for(int i = 0; i < _wanderTargets.Count; i++)
            {
                if (i != reachedTargetIdx) _wanderTargets[i].importance = 1;
            }
        }
        else // If not...
        {
            // Make the other unvisited targets more important (Increasing their chances of being best target next)
            for (int i = 0; i < _wanderTargets.Count; i++)
            {
                if (i == reachedTargetIdx) continue;
                // Unvisited targets gain 1 for each visit elsewhere, so targets skipped for long
                // become more likely.
                if (_wanderTargets[i].importance > 0)_wanderTargets[i].importance++;
            }
        }

    }

    /// <summary>
    /// Using this method should reset importance values of the wander list
    /// </summary>
    /// <returns></returns>
    private bool VisitedAllTargets()
    {
        int visitedCount = 0;

        foreach (var target in _wanderTargets)
        {
            if (target.importance <= 0) visitedCount++;
        }

        return visitedCount == _wanderTargets.Count;
    }

    #endregion

    /// <summary>
    /// Passed to MoveAgent as the arrival callback. Cancelling the single-target source ends
    /// Wander's wait.
    /// </summary>
    public void OnFinishedMoving()
    {
        // If this is called, the agent already reached destination so we can cancel the CTS.
        _cachedCancellationTokenSourceSingleTarget?.Cancel();
    }

    public override void ResetBehaviour()
    {
        // Neither branch goes through this class's UpdateBehaviour override, so neither one starts
        // wandering here.
        if(_startWanderingOnStart)
        {
            BehaviourOn = true;
            return;
        }

        base.UpdateBehaviour(true);
    }

}
