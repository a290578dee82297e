/*
 * Reports what lies under the pointer. While switched on, every _updateInterval frames it raycasts
 * into UI, the 3D world or both, keeps hits whose tag matches _tag when _useTag is set, and hands
 * the GameObjects to onRaycastHit. ToggleRaycaster turns it on only while a listener is
 * subscribed, and frames whose cast returns null skip the callback.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using System.Collections.Generic;

/// <summary>
/// Raycasts from the pointer onto objects matching a layer mask and tag and reports the hits through a callback.
/// </summary>
public class RaycastChecker : MonoBehaviour
{
    public enum RaycastType
    {
        UI,
        World,
        Both
    }

    [SerializeField] private LayerMask _layerMask;
    [SerializeField] private string _tag;
    [SerializeField] private bool _useTag = true;

    /// <summary>
    /// Uses Time.frameCount modulo this value, so 10 fires on frames 10, 20, 30 and so on, not ten
    /// frames after switching on.
    /// </summary>
    [SerializeField, Tooltip("Raycasts every n frames.")] private int _updateInterval = 10;

    /// <summary>
    /// Sizes the world raycast buffer once in Awake; world hits beyond this count are dropped.
    /// </summary>
    [SerializeField] private int _maxRaycastTargets = 5;
    private RaycastHit[] _hits;
    private List<RaycastResult> _UIhits;

    public delegate void OnRaycastHit(List<GameObject> objects);
    public OnRaycastHit onRaycastHit;

    private bool _raycastOn;
    [SerializeField] private RaycastType _raycastType;

    private void Awake()
    {
        _hits = new RaycastHit[_maxRaycastTargets];
    }

    private void Update()
    {
        if (_raycastOn && Time.frameCount % _updateInterval == 0)
        {
            ConDebug.Log("Running ray caster...");
            List<GameObject> hits;
            switch (_raycastType)
            {
                case RaycastType.UI:
                    hits = RaycastUI();
                    break;
                case RaycastType.World:
                    hits = RaycastFromCamera(Pointer.current.position.ReadValue());
                    break;
                case RaycastType.Both:
                    hits = RaycastBoth(Pointer.current.position.ReadValue());
                    break;
                default:
                    hits = null;
                    break;

            }

            if (hits != null && onRaycastHit != null)
            {
                ConDebug.Log("Raycast hitting " + hits.Count + " objects.");
                onRaycastHit(hits);
            }
        }
    }

    public void ToggleRaycaster(bool toggle)
    {
        // Stays off when no listener is subscribed, even if asked to turn on.
        _raycastOn = toggle && onRaycastHit != null;
    }

    /// <summary>
    /// UI hits take precedence: the world is cast only when the UI cast yields nothing, and an
    /// empty result becomes null.
    /// </summary>
    private List<GameObject> RaycastBoth(Vector3 pos)
    {
        List<GameObject> hits = new List<GameObject>();
        if (RaycastUI() != null)
        {
            hits.AddRange(RaycastUI());
        }
        if (hits.Count <= 0)
        {
            var cameraRaycast = RaycastFromCamera(pos);
            if (cameraRaycast != null)
            {
                hits.AddRange(cameraRaycast);
            }
        }
        ConDebug.Log("Done both raycasts, hit " + hits.Count + " objects.");
        foreach(GameObject hit in hits)
        {
            ConDebug.Log("Raycast hit object " + hit.name + ".");
        }
        if (hits.Count <= 0)
        {
            return null;
        }
        return hits;
    }

    private List<GameObject> RaycastFromCamera(Vector3 pos)
    {
        // Only this world cast uses _layerMask and Camera.main; RaycastNonAlloc returns hits in no
        // particular order.
        int hitsFound = Physics.RaycastNonAlloc(Camera.main.ScreenPointToRay(pos), _hits, Mathf.Infinity, _layerMask);
        if (hitsFound > 0)
        {
            List<GameObject> goodHits = new List<GameObject>();
            for (int i = 0; i < hitsFound; i++)
            {
                if (!_useTag || (_useTag && _hits[i].collider.gameObject.CompareTag(_tag)))
                {
                    goodHits.Add(_hits[i].collider.gameObject);
                }
            }
            return goodHits;
        }
        return null;
    }

    /// <summary>
    /// EventSystem.RaycastAll queries every active UI raycaster regardless of _layerMask. In UI
    /// mode a list emptied by tag filtering still reaches the listener as nothing hit, while null
    /// from no raw hits skips it.
    /// </summary>
    private List<GameObject> RaycastUI()
    {
        // Point with a UI raytracer
        PointerEventData data = new PointerEventData(EventSystem.current);
        data.position = Pointer.current.position.ReadValue();
        _UIhits = new List<RaycastResult>();
        EventSystem.current.RaycastAll(data, _UIhits);
        if (_UIhits.Count > 0)
        {
            List<GameObject> goodHits = new List<GameObject>();
            foreach (RaycastResult result in _UIhits)
            {
                if (!_useTag || (_useTag && result.gameObject.CompareTag(_tag)))
                {
                    goodHits.Add(result.gameObject);
                }
            }
            return goodHits;
        }
        return null;
    }
}
