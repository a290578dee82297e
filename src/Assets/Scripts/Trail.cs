/*
 * Holds the trail's ordered waypoints and each registered hiker's progress along them. Awake
 * collects the child transforms as waypoints and sets _finishedSetup, which RegisterHiker waits
 * for. Registration creates a marker object for each hiker under the first waypoint, snapped to
 * the ground under the hiker. GetNextWaypoint advances that hiker's index, moves the marker under
 * the next waypoint, snaps it down again and returns it as the target. It returns null once the
 * index passes the last waypoint.
 */
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

public class Trail : MonoBehaviour
{
    [SerializeField]
    private LayerMask   _navMeshMask;

    public class HikerTracker
    {
        public Transform   tracker;
        /// <summary>
        /// Starts at 0 and is incremented before use, so the first returned waypoint is index 1.
        /// </summary>
        public int         wpIdx;

        public HikerTracker(GameObject go)
        {
            tracker = go.transform;
            wpIdx = 0;
        }
    }

    private Dictionary<string, HikerTracker> _hikers;
    public  List<Transform>                  _waypoints;
    public  bool                             _finishedSetup;

    private void Awake()
    {
        //Init
        _hikers = new Dictionary<string, HikerTracker>();

        _waypoints = new List<Transform>();
        // Includes every descendant in hierarchy order, and also the trail itself, which the next
        // line removes; markers made later are not added.
        _waypoints.AddRange(transform.GetComponentsInChildren<Transform>());
        _waypoints.Remove(transform);

        for (int i = 0; i < _waypoints.Count; i++)
        {
            ConDebug.Log($"Waypoint {i}: {_waypoints[i].name}");
        }

        _finishedSetup = true;

    }

    public async YarnTask<bool> RegisterHiker(string name, Transform tf)
    {
        await YarnTask.WaitUntil(() => _finishedSetup);

        if (name == null)
        {
            ConDebug.LogError($"Trying to register with a non existent name.");
            return false;
        }
        // A duplicate leaves the existing registration untouched, and the caller gets false.
        if (_hikers.ContainsKey(name))
        {
            ConDebug.LogWarning($"Trying to register hiker of name {name}, there is already a hiker registered under such name.");
            PrintRegisteredHikers();
            return false;
        }

        ConDebug.Log($"Registering hiker {name}");

        //Create a new waypoint so the hiker doesn't have to move all the previous waypoints. First init a node into transform position.
        var go = new GameObject($"{name}'s waypoint")
        {
            transform =
            {
                position = GetPointOnNavmesh(tf.position),
                rotation = tf.rotation
            }
        };

        // Now add this node into the list.
        go.transform.SetParent(_waypoints[0]);

        var tracker = new HikerTracker(go);

        _hikers.Add(name, tracker);
        return true;

    }

    public void PrintRegisteredHikers()
    {
        if(_hikers == null || _hikers.Count <= 0)
        {
            ConDebug.Log($"Bro the fuck.");
            return;
        }
        ConDebug.Log($"The trail {name} has {_hikers.Count} registered hikers:");
        foreach (var tracker in _hikers)
        {
            ConDebug.Log($"Hiker {tracker.Key}");
        }
    }

    public Transform GetNextWaypoint(string name)
    {
        if (!_hikers.ContainsKey(name))
        {
            ConDebug.LogWarning($"The hiker of name {name} is not registered under trail {this.name}.");
            return null;
        }

        // Pick next waypoint

        var tracker = _hikers[name];
        // With 3 waypoints, successive calls use indices 1 and 2, then index 3 meets 3 <= 3 and
        // returns null.
        tracker.wpIdx++; // Increase to pick next waypoint.

        if (_waypoints.Count <= tracker.wpIdx) return null;

        //Update the tracker node position to the waypoint position that the hiker is traveling to.
        tracker.tracker.SetParent(_waypoints[tracker.wpIdx], false);
        tracker.tracker.position = GetPointOnNavmesh(tracker.tracker.position);

        return tracker.tracker;
    }

    private Vector3 GetPointOnNavmesh(Vector3 pos)
    {
        // Casts down from 50 units above the point for 200 units, reaching 150 below; on a miss
        // the point is used unchanged.
        if (UnityEngine.Physics.Raycast(pos + Vector3.up * 50, -Vector3.up, out RaycastHit hit, 200, _navMeshMask))
        {
            return hit.point;
        }
        else
        {
            return pos;
        }

    }

}
