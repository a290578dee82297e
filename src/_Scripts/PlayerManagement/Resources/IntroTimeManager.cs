/*
 * Starts the Time resource draining at one unit per second through the ResourceTracker on the same
 * object.
 */
using UnityEngine;

[RequireComponent(typeof(ResourceTracker))]
public class IntroTimeManager : MonoBehaviour
{
    private ResourceTracker _rt;

    private void Awake()
    {
        _rt = GetComponent<ResourceTracker>();
    }

    public void StartTicking()
    {
        if (_rt != null)
            _rt.StartDepletingResourceOverTime(ResourceType.Time, 1f);
    }
}
