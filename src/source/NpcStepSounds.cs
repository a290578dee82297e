using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

// Plays step sounds on an npc.
//
// An npc's step sounds come from two places:
// - animation events on its animators: PlaySound, PlaySoundTurn and Footstep calls are forwarded
//   here by an NpcStepRelay added to every animator's object;
// - _strideLength: for characters whose clip has no events, a sound is played every this many
//   metres walked, if the character is within the speed bounds (between standing still and
//   teleporting).
//
// Every step either way comes from the SoundSource on this object; _muteInScenes silences it.

public class NpcStepRelay : MonoBehaviour
{
    /// <summary>
    /// Unity sends animation events only to components on the animator's own object, so this relay
    /// must sit there; its method names must match the event names.
    /// </summary>
    private NpcStepSounds _owner;

    internal void Init(NpcStepSounds owner)
    {
        _owner = owner;
    }

    public void PlaySound()
    {
        // Events fired before Init are ignored.
        _owner?.Step();
    }

    public void PlaySoundTurn()
    {
        _owner?.Step();
    }

    // Some clips call Footstep instead.
    public void Footstep(AnimationEvent animationEvent)
    {
        _owner?.Step();
    }
}

[RequireComponent(typeof(SoundSource))]
public class NpcStepSounds : MonoBehaviour
{
    [SerializeField, Tooltip("If not assigned, the SoundSource on this object is used.")]
    private SoundSource _source;

    [SerializeField, Min(0), Tooltip("Steps closer together than this (in seconds) are treated as one. 0 = off.")]
    private float _minInterval = 0.15f;

    [SerializeField, Min(0), Tooltip("For characters whose walk clip has no step events: play a step every this many metres walked. 0 = off (steps come from animation events only).")]
    private float _strideLength;

    [SerializeField, Min(0), Tooltip("Below this speed (m/s) the character counts as standing, no distance steps.")]
    private float _minWalkSpeed = 0.3f;

    [SerializeField, Min(0), Tooltip("Above this speed (m/s) a move is treated as a teleport, no distance steps.")]
    private float _maxWalkSpeed = 6f;

    /// <summary>
    /// Compared by exact name against the active scene.
    /// </summary>
    [SerializeField, Tooltip("In these scenes the character makes no steps.")]
    private List<string> _muteInScenes = new List<string> { "Ch02_End_BeforeClub" };

    /// <summary>
    /// Far in the past, so the first step is never throttled.
    /// </summary>
    private float _lastStepTime = -100f;
    private Vector3 _lastPosition;
    private float _walked;

    void Awake()
    {
        if (_source == null)
        {
            _source = GetComponent<SoundSource>();
        }

        // Disabling the source makes its PlaySound return; Step still checks the scene, because
        // the active scene can change later.
        if (_source != null && _muteInScenes != null)
        {
            if (_muteInScenes.Contains(SceneManager.GetActiveScene().name)) // Same rule as Step: the active scene
            {
                _source.enabled = false;
            }
        }

        // Catch animation events fired from any clip on any animator on the doll.
        foreach (Animator animator in GetComponentsInChildren<Animator>(true))
        {
            // An existing relay is reused and rebound, so it is never added twice; the last
            // NpcStepSounds to call Init receives the events.
            NpcStepRelay relay = animator.GetComponent<NpcStepRelay>();
            if (relay == null)
            {
                relay = animator.gameObject.AddComponent<NpcStepRelay>();
            }
            relay.Init(this);
        }
    }

    /// <summary>
    /// Resets on enable, so a move made while disabled isn't counted as walking.
    /// </summary>
    void OnEnable()
    {
        _lastPosition = transform.position;
        _walked = 0.0f;
    }

    void Update()
    {
        // A zero deltaTime, as while paused, would divide by zero in the speed below.
        if (_strideLength <= 0.0f || Time.deltaTime <= 0.0f)
        {
            return;
        }

        Vector3 delta = transform.position - _lastPosition;
        _lastPosition = transform.position;
        // Climbing or falling doesn't count as distance walked.
        delta.y = 0.0f;

        float speed = delta.magnitude / Time.deltaTime;
        // Standing still or a teleport restarts the count, so the next walk covers a full stride
        // before its first step.
        if (speed < _minWalkSpeed || speed > _maxWalkSpeed)
        {
            _walked = 0.0f;
            return;
        }

        _walked += delta.magnitude;

        // With a stride of 0.7 and a speed of 1.4 m/s, a step plays every 0.5 s. Subtracting keeps
        // the leftover distance, so the rhythm doesn't drift; at most one step plays per frame.
        if (_walked >= _strideLength)
        {
            _walked -= _strideLength;
            Step();
        }
    }

    internal void Step()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        // Check the active scene, not gameObject.scene: the character may belong to another loaded scene.
        if (_muteInScenes != null && _muteInScenes.Contains(SceneManager.GetActiveScene().name))
        {
            return;
        }

        // Both step paths share this throttle, so an event step and a distance step within
        // _minInterval play once.
        if (Time.time - _lastStepTime < _minInterval)
        {
            return;
        }

        _lastStepTime = Time.time;

        if (_source != null)
        {
            _source.PlaySound();
        }
    }
}
