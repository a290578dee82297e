/*
 * Maps each ResourceType to the Resource on this object or its children, and forwards reads,
 * changes and depletion control to it. Only one tracker per scene is kept. Lookups for an
 * unregistered type return -1, null or false, or do nothing, instead of throwing.
 */
using System.Collections.Generic;
using UnityEngine;

public class ResourceTracker : MonoBehaviour
{
    #region Resource types

    private Dictionary<ResourceType, Resource> _resourcesByType;
    #endregion
    private void Awake()
    {
        _resourcesByType = new Dictionary<ResourceType, Resource>();
        ResourceTracker[] tempTrackers = FindObjectsByType<ResourceTracker>(FindObjectsSortMode.InstanceID);
        // Trackers are sorted by instance ID, and any tracker other than the first destroys its
        // whole game object.
        if (tempTrackers.Length > 1 && tempTrackers[0] != this)
        {
            ConDebug.LogError($"Found more than one resource tracker in the scene! Destroying this extra tracker {gameObject.name}.");
            Destroy(gameObject);
            return;
        }
        
        Resource[] tempResources = GetComponentsInChildren<Resource>();
        if (tempResources.Length == 0)
        {
            ConDebug.LogWarning("Resource tracker has nothing to track, disabling.");
            enabled = false;
            return;
        }

        foreach (Resource res in tempResources)
        {
            // Each resource is reset to initialValue here during Awake, before its own Start wires
            // up dialogue handling. Dictionary.Add throws on a repeated type, so each child needs
            // a distinct resourceType.
            res.ResetResource();
            _resourcesByType.Add(res.resourceType, res);
        }
    }

    public float GetResourceValue(ResourceType type)
    {
        if (_resourcesByType.ContainsKey(type))
            return _resourcesByType[type].GetResourceValue();
        
        return -1f;
    }
    
    public float GetMaxResourceValue(ResourceType type)
    {
        if (_resourcesByType.ContainsKey(type))
            return _resourcesByType[type].GetMaxResourceValue();
        
        return -1f;
    }
    
    public Resource GetResource(ResourceType type)
    {
        if (_resourcesByType.ContainsKey(type))
            return _resourcesByType[type];
        
        return null;
    }
    
    public bool UpdateResource(ResourceType resourceType, float val)
    {
        if (!_resourcesByType.ContainsKey(resourceType))
            return false;

        _resourcesByType[resourceType].UpdateResourceValue(val);

        return true;
    }

    public bool StartDepletingResourceOverTime(ResourceType resourceType, float depletionRate = -1)
    {
        if (!_resourcesByType.ContainsKey(resourceType))
            return false;

        // Only a positive rate overrides; the default of -1 keeps the resource's current
        // depletionRate. The returned task is not awaited.
        if (depletionRate > 0)
            _resourcesByType[resourceType].depletionRate = depletionRate;
        
        _resourcesByType[resourceType].DepleteResourceOverTime().Forget();
        return true;
    }

    public void StopDepletingResourceOverTime(ResourceType resourceType)
    {
        if (!_resourcesByType.ContainsKey(resourceType))
            return;
        
        _resourcesByType[resourceType].StopDepletingResourceOverTime();
    }

    public void StopDepletingAllResources()
    {
        foreach (var res in _resourcesByType.Values)
        {
            res.StopDepletingResourceOverTime();
        }
    }

    public void RestartResource(ResourceType resType)
    {
        if (!_resourcesByType.ContainsKey(resType))
            return;
        
        ConDebug.Log($"{name}: Restarting resource {resType}.");
        // ResetObject only resets a resource whose _resetOnLevelReset is set; otherwise the value
        // stays as it was.
        _resourcesByType[resType].ResetObject();
        ConDebug.Log($"Its value is now {_resourcesByType[resType].GetResourceValue()}.");
    }
    
    public void DepleteEndurance(float val)
    {
        // The value is added as given, so a negative number lowers endurance.
        UpdateResource(ResourceType.Endurance, val);
    }
    
}
