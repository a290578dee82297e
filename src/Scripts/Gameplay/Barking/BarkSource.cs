/*
 * Marks a character as a possible bark speaker and gives the point where its bark is anchored. The
 * static lookups scan every active BarkSource in the scene and return the first whose Character
 * matches by localized name or by ID, or null if none match. The scan order is unspecified, so
 * duplicate matches resolve arbitrarily.
 */
using UnityEngine;

public class BarkSource : MonoBehaviour
{
    [SerializeField] private Transform _barkPoint;
    [SerializeField] private Character _character;
    
    /// <summary>
    /// Falls back to this object's own transform when no bark point is assigned.
    /// </summary>
    public Transform BarkPoint
    {
        get
        {
            if (_barkPoint != null)
            {
                return _barkPoint;
            }
            else
            {
                return transform;
            }
        }
    }

    private void Awake()
    {
        if (_character == null)
        {
            // Without an assigned Character, the parent's is used. A source left without one is
            // never matched by the lookups.
            _character = transform.parent.GetComponent<Character>();

            if (_character == null)
            {
                ConDebug.Log(transform.parent.name + ": Bark source couldn't find character...");
            }
        }
    }

    public static BarkSource FindByName(string name)
    {
        var barkSources = FindObjectsByType<BarkSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        foreach(var barkSource in barkSources)
        {
            if (barkSource._character != null && barkSource._character.GetLocalizedName() == name)
            {
                return barkSource;
            }
        }

        return null;
    }
    
    public static BarkSource FindByID(CharacterID.ID id)
    {
        var barkSources = FindObjectsByType<BarkSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        foreach(var barkSource in barkSources)
        {
            if (barkSource._character != null && barkSource._character.GetCharacterID() == id)
            {
                return barkSource;
            }
        }

        return null;
    }
}
