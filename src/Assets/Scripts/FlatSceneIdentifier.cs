/*
 * Marks a scene as menu, flat or prep so FlatChapterManager knows how to prepare it.
 */
using UnityEngine;

public class FlatSceneIdentifier : MonoBehaviour
{
    public enum ID
    {
        Menu,
        Flat,
        Prep
    }

    [SerializeField] private ID _id;

    public ID GetID { get { return _id; } }
}
