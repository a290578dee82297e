using System;
using UnityEngine;

// A looped FMOD event whose volume follows the distance to the player (e.g. chatter).
//
// The event starts silent; its volume fades towards full as the active agent (or the object
// tagged Player) comes closer, measured on the horizontal plane.
public class ProximityLoop : MonoBehaviour
{
    /// <summary>
    /// A malformed GUID makes Parse throw; Start logs it, the instance stays invalid and Update
    /// does nothing.
    /// </summary>
    [SerializeField, Tooltip("GUID of the FMOD event, as written in FMOD Studio (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).")]
    private string _eventGuid;

    [SerializeField, Min(0), Tooltip("Closer than this the sound has full volume (world units).")]
    private float _fullVolumeDistance = 1.5f;

    [SerializeField, Min(0.1f), Tooltip("Farther than this the sound is silent (world units).")]
    private float _silentDistance = 5f;

    [SerializeField, Min(0.1f), Tooltip("How fast the volume follows changes (volume units per second).")]
    private float _volumeSpeed = 2f;

    private FMOD.Studio.EventInstance _instance;
    private Transform _target;
    private float _volume;

    void Start()
    {
        if (string.IsNullOrEmpty(_eventGuid))
        {
            return;
        }

        try
        {
            _instance = FMODUnity.RuntimeManager.CreateInstance(FMOD.GUID.Parse(_eventGuid));
            // Starts silent, so nothing is heard at full volume before the first Update sets the
            // distance volume.
            _instance.setVolume(0f);
            _instance.start();
        }
        catch (Exception exception)
        {
            ConDebug.LogError($"{name}: ProximityLoop couldn't play FMOD event {_eventGuid}: {exception.Message}");
        }
    }

    void Update()
    {
        if (!_instance.isValid())
        {
            return;
        }

        _target = FindTarget(); // The active agent can change at any time

        float target = 0f;

        if (_target != null)
        {
            Vector3 offset = _target.position - transform.position;
            offset.y = 0f; // Horizontal distance only.

            // The reversed bounds give 1 at or inside the full volume distance and 0 at or beyond
            // the silent distance. With 1.5 and 5, a distance of 4.3 gives t 0.2 and a volume of
            // 0.104.
            float t = Mathf.InverseLerp(_silentDistance, _fullVolumeDistance, offset.magnitude);
            target = t * t * (3f - 2f * t); // Smoothstep: silent and full are flat, no abrupt start or end.
        }

        // At a speed of 2, a fade from silent to full takes 0.5 s. Scaled deltaTime, so the volume
        // holds still while timeScale is 0.
        _volume = Mathf.MoveTowards(_volume, target, _volumeSpeed * Time.deltaTime);
        _instance.setVolume(_volume);
    }

    private static Transform FindTarget()
    {
        InputHandler handler = FindFirstObjectByType<InputHandler>();
        AgentController agent = handler != null ? handler.GetActiveAgent() : null;
        if (agent != null)
        {
            return agent.transform;
        }

        // No active agent: fall back to the object tagged Player.
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        return player != null ? player.transform : null;
    }

    void OnDestroy()
    {
        if (!_instance.isValid())
        {
            return;
        }

        // Release after stop lets FMOD free the instance once the fade-out has finished.
        _instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        _instance.release();
    }
}
