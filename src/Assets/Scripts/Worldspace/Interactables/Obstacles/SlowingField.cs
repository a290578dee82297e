/*
 * Builds a trigger volume that slows a controlled, obstacle-susceptible character while it is
 * inside, and that can be faded in and out. SetUp stores the slow amount, optionally applies a
 * uniform scale and makes the sprite transparent. Activate shows the object, plays the particles
 * and fades the sprite up. Deactivate stops emission and, once the fade-out ends or at once when
 * there is no sprite, hides the object and releases any character still inside. _cachedCharacter
 * and _playerInside pair each EnterObstacle with one ExitObstacle.
 */
using DG.Tweening;
using UnityEngine;

public class SlowingField : MonoBehaviour
{
    [SerializeField]
    private float _slow = 2f;
    [SerializeField]
    private float _maxVisibilityOfSprite = 0.75f;
    [SerializeField]
    private float _fadeInTime = 0.2f;

    #region references
    private Collider _collider;
    private MeshRenderer _mesh;
    
    [Header("Visuals")]
    [SerializeField]
    private SpriteRenderer _spriteRenderer;
    [SerializeField]
    private ParticleSystem _particleSystem;
    public Transform barkAttachmentPoint;
    #endregion

    /// <summary>
    /// Remembered so Deactivate can release a character that is still inside when the field is
    /// hidden.
    /// </summary>
    private Character _cachedCharacter;
    private bool _playerInside;

    private void Awake()
    {
        _collider = GetComponent<Collider>();
        _mesh = GetComponent<MeshRenderer>();
        
        if (barkAttachmentPoint == null)
        {
            // default attach at first child object
            barkAttachmentPoint = transform.GetChild(0);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        Character character = other.GetComponent<Character>();

        if (character == null) { return; }

        if (character.IsControlled() && character.IsSusceptibleToObstacles())
        {
            character.EnterObstacle(_slow);
            _cachedCharacter = character;
            _playerInside = true;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Skips exits with no tracked character inside, so ExitObstacle is never called without an
        // earlier EnterObstacle.
        if (!_playerInside) { return; }

        Character character = other.GetComponent<Character>();

        if (character == null) { return; }

        if (character.IsControlled() && character.IsSusceptibleToObstacles())
        {
            character.ExitObstacle(_slow);
            _playerInside = false;
        }
    }

    public void SetUp(float slowAmount, float constScale = 1f)
    {
        _slow = slowAmount;

        // A scale of 1 leaves the existing local scale untouched; e.g. 2 sets it to (2, 2, 2).
        if (constScale != 1f)
        {
            // set the scale
            transform.localScale = new Vector3(constScale, constScale, constScale);
        }

        // Only alpha goes to 0 and the colour is kept, so Activate's fade starts from invisible.
        if (_spriteRenderer != null) _spriteRenderer.color = new Color(_spriteRenderer.color.r, _spriteRenderer.color.g, _spriteRenderer.color.b, 0f);
    }

    public void Activate()
    {
        // spin up particle system & bring in sprite.
        ToggleField(true);

        if (_particleSystem != null)
        {
            _particleSystem.Play();
        }
        else
        {
            ConDebug.LogWarning("Slowing field is missing particle system.");
        }

        if (_spriteRenderer != null)
        {
            _spriteRenderer.DOFade(_maxVisibilityOfSprite, _fadeInTime);
        }
        else
        {
            ConDebug.LogWarning("Slowing field is missing sprite renderer.");
        }
    }

    public void Deactivate()
    {
        // Turn off particle system & fade out sprite.
        if (_particleSystem != null)
        {
            // StopEmitting lets particles already emitted finish while the sprite fades out.
            _particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        if (_spriteRenderer != null)
        {
            // Hiding and releasing wait for the fade, so the object stays active until the sprite
            // is invisible.
            _spriteRenderer.DOFade(0, _fadeInTime).OnComplete(() =>
            {
                ToggleField(false);

                if (_playerInside)
                {
                    _cachedCharacter.ExitObstacle(_slow);
                    _playerInside = false;
                }
            });
        }
        else
        {
            ToggleField(false);

            if (_playerInside)
            {
                _cachedCharacter.ExitObstacle(_slow);
                _playerInside = false;
            }
        }
    }

    private void ToggleField(bool toggle)
    {
        gameObject.SetActive(toggle);

        if (_collider != null)
        {
            _collider.enabled = toggle;
        }

        if (_mesh != null)
        {
            _mesh.enabled = toggle;
        }
    }

}// SlowingField
