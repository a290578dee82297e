using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Serializable lets Unity save and edit these entries inline in the Inspector, for example as
/// elements of a list field on a component.
/// </summary>
[System.Serializable]
public class DialogEntry
{
    public string dialogName;
    public CanvasGroup canvasGroup;

    [Tooltip("Optional - first selectable to focus when this dialog opens (gamepad/keyboard nav).")]
    public GameObject firstSelected;
    [Tooltip("Optional - invoked whenever this dialog opens (e.g. to refresh Encyclopedia entries).")]
    public UnityEvent onOpen;
    [Tooltip("Optional - invoked whenever this dialog closes.")]
    public UnityEvent onClose;

    /// <summary>
    /// NonSerialized keeps this runtime state out of saved data, so it starts false or null on each
    /// load.
    /// </summary>
    [System.NonSerialized] public bool IsOpen;
    [System.NonSerialized] public GameObject PreviouslySelected;
}
