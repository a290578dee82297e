/*
 * Turns position damping on the sibling CinemachineOrbitalFollow off and back on. The earlier
 * damping is kept in a cache so that TurnOnDamping can restore it after TurnOffDamping has zeroed
 * it.
 */
using Unity.Cinemachine;
using UnityEngine;

[RequireComponent(typeof(CinemachineOrbitalFollow))]
public class CameraFollowDamping : MonoBehaviour
{
    private CinemachineOrbitalFollow _cinemachineFollow;

    private void Awake()
    {
        _cinemachineFollow = GetComponent<CinemachineOrbitalFollow>();
    }

    private Vector3 _cachedDamping = Vector3.zero;

    public void TurnOffDamping()
    {
        if (_cinemachineFollow == null)
        {
            _cinemachineFollow = GetComponent<CinemachineOrbitalFollow>();
            if (_cinemachineFollow == null)
            {
                return;
            }
        }
        // The cache is filled only while it is still zero, so a second TurnOffDamping call keeps
        // the first nonzero damping instead of storing the zero written below.
        if (_cachedDamping == Vector3.zero)
        {
            _cachedDamping = _cinemachineFollow.TrackerSettings.PositionDamping;
        }
        _cinemachineFollow.TrackerSettings.PositionDamping = Vector3.zero;
    }

    public void TurnOnDamping()
    {
        if (_cinemachineFollow == null)
        {
            return;
        }
        _cinemachineFollow.TrackerSettings.PositionDamping = _cachedDamping;
    }
}
