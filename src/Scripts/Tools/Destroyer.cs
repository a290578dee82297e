/*
 * At Start, finds every loaded MonoBehaviour that implements IDestroyable, logs the count and
 * calls MarkForDestruction on each.
 */
using UnityEngine;
using System.Linq;

public class Destroyer : MonoBehaviour
{
    
    // Start is called before the first frame update
    void Start()
    {
        MarkDestroyables();
    }

    private void MarkDestroyables()
    {
        // The query is deferred, so Count and the loop each run the search again.
        var destroyables = (from x in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None) where x is IDestroyable select (IDestroyable) x);
        ConDebug.LogWarning($"Theres {destroyables.Count()} objects to destroy.");
        foreach(var d in destroyables) d.MarkForDestruction();
    }

    
}
