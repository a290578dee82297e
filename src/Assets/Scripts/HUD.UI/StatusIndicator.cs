/*
 * Shows one of several configured statuses as a sprite that follows a world transform on screen.
 * ChangeStatus swaps the Image sprite and fires that status's UnityEvent. Update projects the
 * reference position through the main camera each frame.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class StatusIndicator : MonoBehaviour
{
    [Serializable]
    public struct Status
    {
        public Sprite sprite;
        public UnityEvent onActivation;
    }

    [SerializeField] private Status[] _statuses;
    private Image _image;
    private Transform _posRef;
    private Camera _camera;

    private void Awake()
    {
        _image = GetComponent<Image>();
        _camera = Camera.main;
    }

    private void Update()
    {
        // Camera.main is retried each frame until a main camera exists.
        if (_camera == null)
        {
            _camera = Camera.main;
        }

        if (_posRef != null && _camera != null)
        {

            // The indicator does not move until SetPositionReference has given it a transform.
            transform.position = _camera.WorldToScreenPoint(_posRef.position);
        }
    }

    public void SetPositionReference(Transform pos)
    {
        _posRef = pos;
    }

    public void ChangeStatus(int statusIdx)
    {
        // An index equal to or beyond the array length is logged and ignored.
        if (statusIdx >= _statuses.Length)
        {
            ConDebug.LogError($"No such status of index {statusIdx} exists in {name}.");
            return;
        }

        // This check covers calls that arrive before Awake has cached the Image.
        if (_image == null)
        {
            ConDebug.LogError($"Status indicator {gameObject.name} is missing the Image component, did the awake method not get called in time?");
            return;
        }

        _image.sprite = _statuses[statusIdx].sprite;
        // The sprite is changed before the status's event fires.
        if (_statuses[statusIdx].onActivation != null)
        {
            _statuses[statusIdx].onActivation.Invoke();
        }
    }
}
