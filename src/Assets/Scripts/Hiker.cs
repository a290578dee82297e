/*
 * Walks a character through a Trail's waypoints one at a time. SetUpBehaviour chooses the hiker's
 * name, either the Character ID or the object name, and always sets _finishedSetup at the end.
 * Register waits for that flag and then registers the name and transform with the trail; if that
 * fails, it switches the behaviour off. Hike repeatedly asks the trail for the next waypoint,
 * sends the Controller there and waits until the character is within _updateDst of it. The loop
 * ends at the trail's end, on cancellation or at the loop cap, and then switches the behaviour
 * off.
 */
using System;
using System.Threading;
using UnityEngine;
using Yarn.Unity;

public class Hiker : Behaviour
{
    [SerializeField, Tooltip("Distance from the setup waypoint, when the target looks for he next waypoint.")]
    private float _updateDst = 1f;
    [SerializeField]
    private Trail   _trail;
    [SerializeField]
    private int     _maxNoLoops = 200;

    private string _hikerName;
    /// <summary>
    /// Register polls this, so it must be set on every SetUpBehaviour path, including the disabled
    /// one.
    /// </summary>
    public  bool   _finishedSetup;

    /// <summary>
    /// Linked to the caller's token so that either the caller or StopHiking can end the running
    /// Hike.
    /// </summary>
    private CancellationTokenSource _hikingSource;

    //-----------------------------------------------

    internal override void SetUpBehaviour()
    {
        base.SetUpBehaviour();

        if(_trail == null)
        {
            ConDebug.LogWarning($"Hiker {gameObject.name} doesn't have a trail set, disabling behaviour.");
            BehaviourOn = false;
        }

        if (!BehaviourOn)
        {
            // Set even when disabled so that Register's wait does not hang.
            _finishedSetup = true;
            return;
        }

        var character = GetComponent<Character>();
        if (character == null)
        {
            _hikerName = gameObject.name;
        }
        else
        {
            // The trail rejects duplicate names, so two hikers on one trail need different IDs.
            _hikerName = character.GetCharacterID().ToString();
        }


        ConDebug.Log("Set hiker name to " + _hikerName + " on " + name);

        _finishedSetup = true;
    }

    //-----------------------------------------------

    /// <summary>
    /// Registers itself to the trail so it can get waypoint positions.
    /// </summary>
    public async YarnTask Register()
    {
        await YarnTask.WaitUntil(() => _finishedSetup);
        if (_trail == null) return;

        // The trail returns false for a null or duplicate name; disabling here makes a later Hike
        // return at once.
        if (!await _trail.RegisterHiker(_hikerName, this.gameObject.transform))
        {
            ConDebug.LogError($"Hiker {_hikerName} couldn't register in the trail {_trail.name}.");
            BehaviourOn = false;
            return;
        }
    }

    //-----------------------------------------------

    public async YarnTask Hike(CancellationToken token = new CancellationToken())
    {
        if (!BehaviourOn) return;

        Transform waypoint = null;
        // Each Hike replaces the previous source, so StopHiking only reaches the latest call.
        _hikingSource?.Dispose();
        _hikingSource = CancellationTokenSource.CreateLinkedTokenSource(token);

        int counter = 0;
        while(!_hikingSource.IsCancellationRequested && counter < _maxNoLoops)
        {
            // Get next waypoint
            if (waypoint == null)
            {
                waypoint = _trail.GetNextWaypoint(_hikerName);
                // Skip straight to next waypoint if we're close to the target.
                if(waypoint != null && Controller.AgentCloseToTarget(waypoint.position))
                {
                    // The `continue` bypasses counter++ and immediately asks the trail for the
                    // following waypoint.
                    ConDebug.LogWarning($"Hiker {_hikerName} is too close to waypoint {waypoint.transform.parent.name}. Sending hiker to next waypoint...");
                    waypoint = null;
                    continue;
                }
            }
            if (waypoint == null)
            {
                ConDebug.Log($"Hiker {_hikerName} reached end of trail.");
                break;
            }

            // Arrival is not awaited here; it is detected by the distance poll below.
            Controller.MoveAgent(waypoint.position).Forget();

            // Wait to reach distance
            await YarnTask.WaitUntil(() =>
            {
                return Vector3.Distance(waypoint.position, transform.position) < _updateDst || _hikingSource.IsCancellationRequested || !BehaviourOn;
            });

            // While paused, the waypoint is kept, so the next pass sends the agent back to the
            // same target.
            if (!BehaviourOn)
            {
                Controller.SlowStopAgent();
                await YarnTask.WaitUntil(() => BehaviourOn || _hikingSource.IsCancellationRequested);
                Controller.UnStopAgent();
            }
            else if (!_hikingSource.IsCancellationRequested)
            {
                // Cleared only on real arrival; after cancellation the loop condition exits
                // instead.
                waypoint = null;
            }
            counter++;
        }
        // Runs however the loop ended, so a finished or stopped hiker stays off until re-enabled.
        BehaviourOn = false;
    }

    //-----------------------------------------------

    public void StopHiking()
    {
        _hikingSource?.Cancel();
    }

    //-----------------------------------------------

    public string GetHikerName() => _hikerName;
}
