/*
 * Writes the current pointer position, read from the Input System, into its own TMP text every
 * frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(TMP_Text))]
public class MousePositionDebug : MonoBehaviour
{
    public TMP_Text text;

    private void Awake()
    {
        // The inspector reference is replaced by the text component on this same object.
        text = GetComponent<TMP_Text>();
    }

    private void Update()
    {
        // Nowy Input System
        var mousePos = Pointer.current.position.ReadValue();

        // The value is the pointer's screen position in pixels.
        text.text = $"Mouse pos: {mousePos}";
    }
}
