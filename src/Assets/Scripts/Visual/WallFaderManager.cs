using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using Yarn.Unity;

// Created by WallFaderManager.GetOrCreate() on first use if none exists in the scene.
/// <summary>
/// Singleton that owns camera-based wall fading for a location.
/// Walls register themselves when enabled and unregister when disabled.
/// </summary>
public class WallFaderManager : MonoBehaviour
{
	public static WallFaderManager Instance { get; private set; }

	// ── inspector: player detection ───────────────────────────────────────────

	[Header("Player Detection")]
	[Tooltip("Height offset (m) applied to the player position so the ray targets mid-body.")]
	[SerializeField] private float _playerHeightOffset = 0.9f;

	[Tooltip("World-space radius of the detection area around the player. " +
			 "Sample rays fan out in the camera's view plane for angle-consistent coverage.")]
	[SerializeField, Range(0f, 5f)] private float _detectionRadius = 0.5f;

	[Tooltip("Number of sample rays evenly distributed around the detection circle.")]
	[SerializeField, Range(3, 12)] private int _detectionSamples = 6;

	// ── inspector: fading ─────────────────────────────────────────────────────

	[Header("Fade Settings")]
	[Tooltip("Target alpha when a wall is faded out (0 = invisible, 1 = fully opaque).")]
	[SerializeField, Range(0f, 1f)] private float _fadeOutAlpha = 0.15f;
	[Tooltip("Duration (s) of the fade-out transition.")]
	[SerializeField] private float _fadeOutDuration = 0.2f;
	[Tooltip("Duration (s) of the fade-in transition.")]
	[SerializeField] private float _fadeInDuration = 0.4f;
	[SerializeField] private Ease _fadeOutEase = Ease.InQuad;
	[SerializeField] private Ease _fadeInEase = Ease.OutQuad;

	// ── inspector: performance ────────────────────────────────────────────────

	[Header("Performance")]
	[Tooltip("Walls further than this distance (m) from the player are skipped entirely.")]
	[SerializeField] private float _maxWallRange = 20f;
	[Tooltip("Minimum player or camera movement (m) required to re-evaluate walls. " +
			 "Set to 0 to evaluate every frame (not recommended).")]
	[SerializeField] private float _moveThreshold = 0.02f; // 2 cm

	public float FadeOutAlpha => _fadeOutAlpha;
	public float FadeOutDuration => _fadeOutDuration;
	public float FadeInDuration => _fadeInDuration;
	public Ease FadeOutEase => _fadeOutEase;
	public Ease FadeInEase => _fadeInEase;

	// ── runtime state ─────────────────────────────────────────────────────────

	private Camera _camera;
	private Transform _playerTransform;

	private readonly List<WallFader> _walls = new List<WallFader>();

	// Movement-gate: skip re-evaluation when neither player nor camera moved.
	private Vector3 _lastPlayerPos = Vector3.positiveInfinity;
	private Vector3 _lastCameraPos = Vector3.positiveInfinity;
	/// <summary>
	/// Squared once in Awake to compare with sqrMagnitude; 0.02 m becomes 0.0004. Changing the
	/// threshold at runtime has no effect.
	/// </summary>
	private float _moveThresholdSq;
	/// <summary>
	/// Example: 20 m becomes 400.
	/// </summary>
	private float _maxRangeSq;

	// 1 + _detectionSamples, or 1 when no radius.
	private int _activeSampleCount;

	// Pre-allocated to the maximum possible size (center + 12 circle samples).
	private readonly Vector3[] _samplePoints = new Vector3[13];

	// ── lifecycle ─────────────────────────────────────────────────────────────

	private void Awake()
	{
		if (Instance != null && Instance != this)
		{
			// Removes only the duplicate component; its GameObject stays.
			Destroy(this);
			return;
		}

		Instance = this;

		_moveThresholdSq = _moveThreshold * _moveThreshold;
		_maxRangeSq = _maxWallRange * _maxWallRange;
	}

	private void Start()
	{
		_camera = Camera.main;
		FindControlledCharacter();
	}

	private void Update()
	{
		// Lazy lookup: if the player wasn't available at Start (e.g. spawned later),
		// keep trying until found rather than permanently failing.
		if (_playerTransform == null)
		{
			FindControlledCharacter();
			// No walls are evaluated on frames without a player.
			return;
		}

		if (_camera == null) _camera = Camera.main;
		if (_camera == null) return;

		Vector3 cameraPos = _camera.transform.position;
		// Include height offset so the ray targets the player's center-of-body.
		Vector3 playerPos = _playerTransform.position + Vector3.up * _playerHeightOffset;

		// Movement gate: bail if nothing moved enough to change occlusion results.
		if ((playerPos - _lastPlayerPos).sqrMagnitude <= _moveThresholdSq &&
			(cameraPos - _lastCameraPos).sqrMagnitude <= _moveThresholdSq)
			return;

		// Updated only when evaluating, so slow drift adds up until it crosses the threshold.
		_lastPlayerPos = playerPos;
		_lastCameraPos = cameraPos;

		// Detection is always a ray from the camera toward the player.
		// Rays fan out in the plane perpendicular to the camera's forward direction,
		// keeping angular coverage consistent regardless of view orientation.

		// Sample 0 — main ray aimed at the player's center.
		_samplePoints[0] = playerPos;

		if (_detectionRadius > 0f)
		{
			Vector3 camRight = _camera.transform.right;
			Vector3 camUp = _camera.transform.up;
			// Example: 6 samples give a 60° step.
			float angleStep = 360f / _detectionSamples * Mathf.Deg2Rad;

			for (int i = 0; i < _detectionSamples; i++)
			{
				float angle = angleStep * i;
				// Points lie on a circle of _detectionRadius in the camera's right/up plane,
				// centred on the offset player position.
				_samplePoints[i + 1] = playerPos
					+ (camRight * Mathf.Cos(angle) + camUp * Mathf.Sin(angle)) * _detectionRadius;
			}

			_activeSampleCount = 1 + _detectionSamples;
		}
		else
		{
			_activeSampleCount = 1;
		}

		// ── walls ─────────────────────────────────────────────────────────────
		for (int i = 0; i < _walls.Count; i++)
		{
			WallFader wall = _walls[i];

			// Measured from the wall's bounds centre to the offset player position. A large wall
			// whose centre is farther than _maxWallRange is skipped even if an edge is near.
			// Skipped walls keep their last fade state.
			if ((wall.BoundsCenter - playerPos).sqrMagnitude > _maxRangeSq)
				continue;

			wall.Evaluate(cameraPos, _samplePoints, _activeSampleCount);
		}
	}

	/// <summary>
	/// Registers a wall for camera-based fading evaluation.
	/// Safe to call multiple times; duplicates are ignored.
	/// </summary>
	public void Register(WallFader wall)
	{
		// Contains is a linear scan over all registered walls.
		if (!_walls.Contains(wall))
			_walls.Add(wall);
	}

	/// <summary>Unregisters a wall from the fading evaluation loop.</summary>
	public void Unregister(WallFader wall)
	{
		// Removing a wall that is not registered does nothing.
		_walls.Remove(wall);
	}

	/// <summary>
	/// Finds the controlled Character in the scene by type, caches its transform for driving detection.
	/// The player is not tag-dependent: any Character with <see cref="Character.IsControlled"/> == true qualifies.
	/// </summary>
	private void FindControlledCharacter()
	{
		// Inactive characters are excluded and the order is unsorted, so with several controlled
		// characters any one may be picked.
		Character[] chars = Object.FindObjectsByType<Character>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

		for (int i = 0; i < chars.Length; i++)
		{
			if (chars[i].IsControlled())
			{
				_playerTransform = chars[i].transform;
				return;
			}
		}
	}

	/// <summary>
	/// Returns the existing WallFaderManager, or creates one if none is present.
	/// Called automatically by WallFader.OnEnable so no manual setup is needed in the Inspector.
	/// </summary>
	public static WallFaderManager GetOrCreate()
	{
		if (Instance != null) return Instance;
		var existing = FindFirstObjectByType<WallFaderManager>();
		// A scene manager found here may not have run Awake yet; Register still works because
		// _walls is set in its field initializer.
		if (existing != null) return existing;
		var go = new GameObject("[WallFaderManager]");
		// AddComponent runs Awake immediately, which sets Instance.
		return go.AddComponent<WallFaderManager>();
	}
}
