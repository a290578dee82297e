using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;

/// <summary>
/// Replaces a wall's material with a transparent version at runtime
/// and fades it based on camera + multi-sample occlusion.
/// Registers itself with WallFaderManager when enabled.
/// </summary>
[RequireComponent(typeof(Renderer))]
public class WallFader : MonoBehaviour
{
	private static readonly string BaseColorProperty = "_BaseColor";
	/// <summary>
	/// Unity's built-in Ignore Raycast layer index.
	/// </summary>
	private static readonly int IgnoreRaycastLayer = 2;

	[Header("Material Replacement")]
	[Tooltip("When enabled, opaque source materials are replaced at runtime with auto-generated transparent versions during fade-out. " +
			 "Original materials are restored on fade-in. Use this when source materials are opaque and cannot be set to Transparent surface type.")]
	public bool replaceMaterial = true;

	[Header("Fade Settings")]
	[Tooltip("When disabled this wall uses the global values from WallFaderManager.")]
	[SerializeField] private bool _overrideFadeSettings;
	[SerializeField] private float _fadeOutAlpha = 0.15f;
	[SerializeField] private float _fadeOutDuration = 0.2f;
	[SerializeField] private float _fadeInDuration = 0.4f;
	[SerializeField] private Ease _fadeOutEase = Ease.InQuad;
	[SerializeField] private Ease _fadeInEase = Ease.OutQuad;

	/// <summary>
	/// World-space box centre; the manager uses it for range culling.
	/// </summary>
	public Vector3 BoundsCenter => _renderer.bounds.center;

	private Renderer _renderer;
	/// <summary>
	/// Filled only in alpha mode; replacement mode uses _transparentReplacementMaterials.
	/// </summary>
	private readonly List<Material> _materialInstances = new List<Material>();
	private Material[] _originalSharedMaterials;
	private Material[] _transparentReplacementMaterials;
	/// <summary>
	/// Alpha restored on fade-in: 1 in replacement mode, or the first material's alpha in alpha
	/// mode.
	/// </summary>
	private float _originalAlpha = 1f;
	private bool _isFaded;

	private GameObject[] _colliderObjects;
	private int[] _originalLayers;

	private void Awake()
	{
		_renderer = GetComponent<Renderer>();
		// Only the arrays for the current replaceMaterial mode are built here. SetFaded and
		// OnDestroy read replaceMaterial again to choose the matching path.
		CreateMaterialInstances();
		CacheColliderObjects();
	}

	private void OnEnable()
	{
		// GetOrCreate means a wall enabled before any manager exists still gets one.
		WallFaderManager.GetOrCreate().Register(this);
	}

	private void OnDisable()
	{
		// Uses Instance rather than GetOrCreate so that disabling never creates a manager.
		WallFaderManager.Instance?.Unregister(this);
	}

	private void OnDestroy()
	{
		// Restore original materials before destroying transparent replacements.
		if (replaceMaterial && _isFaded && _originalSharedMaterials != null)
		{
			// Put the originals back first so the renderer never points at the replacements
			// destroyed below.
			_renderer.sharedMaterials = _originalSharedMaterials;
		}

		// Destroy material instances in alpha mode.
		foreach (var mat in _materialInstances)
		{
			if (mat != null) Destroy(mat);
		}

		// Destroy auto-generated transparent replacement materials.
		if (_transparentReplacementMaterials != null)
		{
			foreach (var mat in _transparentReplacementMaterials)
			{
				if (mat != null) Destroy(mat);
			}
		}
	}

	/// <summary>
	/// Called by WallFaderManager. Casts multi-sample rays from the camera toward the player.
	/// Fades the wall if any of the rays intersects this wall before it reaches the player.
	/// </summary>
	public void Evaluate(Vector3 cameraPos, Vector3[] samplePoints, int pointCount)
	{
		bool shouldFade = IsOccluding(cameraPos, samplePoints, pointCount);

		// Changes only on a transition, so a running tween is not restarted on every evaluation.
		if (shouldFade && !_isFaded)
		{
			SetFaded(true);
		}
		else if (!shouldFade && _isFaded)
		{
			SetFaded(false);
		}
	}

	/// <summary>
	/// Tests against the renderer's axis-aligned bounds, not the mesh. Example: a sample 10 m away
	/// with box entry at 4 m occludes; entry at 12 m (past the player) does not.
	/// </summary>
	private bool IsOccluding(Vector3 cameraPos, Vector3[] samplePoints, int pointCount)
	{
		// Bounds is the world-space axis-aligned box that encloses the entire mesh.
		// IntersectRay tests a Ray against that box, returning whether the ray enters it
		// and the distance along the ray at the entry point.
		Bounds b = _renderer.bounds;

		for (int i = 0; i < pointCount; i++)
		{
			Vector3 delta = samplePoints[i] - cameraPos;
			float dist = delta.magnitude;
			// A sample on top of the camera has no direction; skipping it avoids dividing by zero.
			if (dist < 0.001f) continue;

			Ray ray = new Ray(cameraPos, delta / dist);
			if (b.IntersectRay(ray, out float entry) && entry >= 0f && entry < dist)
				return true;
		}

		return false;
	}

	private void SetFaded(bool fade)
	{
		// Set before the tweens start, so a reversal mid-fade is detected on the next evaluation.
		_isFaded = fade;

		// Resolve settings: per-wall override takes precedence, then global, then inline defaults.
		var mgr = _overrideFadeSettings ? null : WallFaderManager.Instance;

		float targetAlpha = fade ? (mgr?.FadeOutAlpha ?? _fadeOutAlpha) : _originalAlpha;
		float duration = fade
			? (mgr?.FadeOutDuration ?? _fadeOutDuration)
			: (mgr?.FadeInDuration ?? _fadeInDuration);
		Ease ease = fade
			? (mgr?.FadeOutEase ?? _fadeOutEase)
			: (mgr?.FadeInEase ?? _fadeInEase);

		if (replaceMaterial)
		{
			SetFadedReplace(fade, targetAlpha, duration, ease);
		}
		else
		{
			SetFadedAlpha(fade, targetAlpha, duration, ease);
		}
	}

	/// <summary>
	/// Fades alpha on source material instances via DOTween.
	/// OnComplete restores raycast collision once opaque.
	/// </summary>
	private void SetFadedAlpha(bool fade, float targetAlpha, float duration, Ease ease)
	{
		if (fade)
		{
			// Colliders leave raycasts as soon as the fade-out starts, but rejoin only when the
			// fade-in has finished.
			SetIgnoreRaycast(true);
		}

		Tween tween = null;
		foreach (var mat in _materialInstances)
		{
			if (mat.HasProperty(BaseColorProperty))
			{
				Color c = mat.GetColor(BaseColorProperty);
				// Kills an unfinished opposite fade so the new tween starts from the current
				// colour.
				mat.DOKill();
				// Only the last tween is kept. All tweens share one duration, so its OnComplete
				// stands for all of them.
				tween = mat.DOColor(new Color(c.r, c.g, c.b, targetAlpha), BaseColorProperty, duration)
					.SetEase(ease);
			}
		}

		if (!fade && tween != null)
		{
			tween.OnComplete(() => SetIgnoreRaycast(false));
		}
		else if (!fade)
		{
			SetIgnoreRaycast(false); // Nothing to fade: restore raycasts now
		}
	}

	/// <summary>
	/// Swaps in transparent replacement materials immediately, then DOTween-fades them.
	/// On fade-in completion restores the original source materials and raycast layers.
	/// </summary>
	private void SetFadedReplace(bool fade, float targetAlpha, float duration, Ease ease)
	{
		if (fade)
		{
			// Reset each replacement material's alpha to match the original surface before swapping.
			foreach (var mat in _transparentReplacementMaterials)
			{
				if (mat.HasProperty(BaseColorProperty))
				{
					Color c = mat.GetColor(BaseColorProperty);
					mat.SetColor(BaseColorProperty, new Color(c.r, c.g, c.b, _originalAlpha));
				}
			}
			_renderer.sharedMaterials = _transparentReplacementMaterials;
			SetIgnoreRaycast(true);

			foreach (var mat in _transparentReplacementMaterials)
			{
				if (mat.HasProperty(BaseColorProperty))
				{
					Color c = mat.GetColor(BaseColorProperty);
					mat.DOKill();
					mat.DOColor(new Color(c.r, c.g, c.b, targetAlpha), BaseColorProperty, duration)
						.SetEase(ease);
				}
			}
		}
		else
		{
			Tween tween = null;
			foreach (var mat in _transparentReplacementMaterials)
			{
				if (mat.HasProperty(BaseColorProperty))
				{
					Color c = mat.GetColor(BaseColorProperty);
					mat.DOKill();
					tween = mat.DOColor(new Color(c.r, c.g, c.b, _originalAlpha), BaseColorProperty, duration)
						.SetEase(ease);
				}
			}

			if (tween != null)
			{
				// A fade-out during this fade-in kills the tween, so OnComplete never fires and
				// the replacements stay on while faded.
				tween.OnComplete(() =>
				{
					// Restore original opaque materials once the fade-in finishes.
					_renderer.sharedMaterials = _originalSharedMaterials;
					SetIgnoreRaycast(false);
				});
			}
			else
			{
				// Nothing to fade: restore the originals now.
				_renderer.sharedMaterials = _originalSharedMaterials;
				SetIgnoreRaycast(false);
			}
		}
	}

	/// <summary>Switches all collider children to/from the IgnoreRaycast layer.</summary>
	private void SetIgnoreRaycast(bool ignore)
	{
		// Null until CacheColliderObjects has run in Awake.
		if (_colliderObjects == null) return;
		for (int i = 0; i < _colliderObjects.Length; i++)
		{
			if (_colliderObjects[i] == null) continue;
			// _originalLayers is indexed like _colliderObjects and captured in Awake; a layer
			// changed later is overwritten on restore.
			_colliderObjects[i].layer = ignore ? IgnoreRaycastLayer : _originalLayers[i];
		}
	}

	private void CreateMaterialInstances()
	{
		var sharedMaterials = _renderer.sharedMaterials;

		if (replaceMaterial)
		{
			// Cache originals for restoration on fade-in; create one transparent replacement per slot.
			_originalSharedMaterials = sharedMaterials;
			_transparentReplacementMaterials = new Material[sharedMaterials.Length];

			for (int i = 0; i < sharedMaterials.Length; i++)
			{
				_transparentReplacementMaterials[i] = CreateTransparentInstance(sharedMaterials[i]);
			}

			// Replacements always start at full alpha.
			_originalAlpha = 1f;
		}
		else
		{
			// Alpha mode: duplicate originals and apply alpha fade directly on those instances.
			var instanceMaterials = new Material[sharedMaterials.Length];
			for (int i = 0; i < sharedMaterials.Length; i++)
			{
				// One copy per slot, owned by this component and destroyed in OnDestroy.
				instanceMaterials[i] = new Material(sharedMaterials[i]);
				_materialInstances.Add(instanceMaterials[i]);
			}

			_renderer.materials = instanceMaterials;

			// Cache alpha from the first material as the persistent "full alpha" reference.
			if (_materialInstances.Count > 0 && _materialInstances[0].HasProperty(BaseColorProperty))
			{
				// Only slot 0's alpha is read, and every slot fades back to it.
				_originalAlpha = _materialInstances[0].GetColor(BaseColorProperty).a;
			}
		}
	}

	/// <summary>
	/// Each property is set only if the shader has it. Other shaders still get the keyword and
	/// render-queue changes.
	/// </summary>
	private static Material CreateTransparentInstance(Material source)
	{
		var mat = new Material(source);

		// Configure URP Lit properties for transparent rendering.
		if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);           // Transparent
		if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);             // Alpha
		if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f);           // SrcAlpha
		if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f);          // OneMinusSrcAlpha
		if (mat.HasProperty("_SrcBlendAlpha")) mat.SetFloat("_SrcBlendAlpha", 1f);
		if (mat.HasProperty("_DstBlendAlpha")) mat.SetFloat("_DstBlendAlpha", 10f);
		if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);

		mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
		mat.DisableKeyword("_ALPHATEST_ON");
		mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent; // 3000

		return mat;
	}

	private void CacheColliderObjects()
	{
		// Includes inactive children, so their layers are switched as well.
		var colliders = GetComponentsInChildren<Collider>(true);
		_colliderObjects = new GameObject[colliders.Length];
		_originalLayers = new int[colliders.Length];
		for (int i = 0; i < colliders.Length; i++)
		{
			_colliderObjects[i] = colliders[i].gameObject;
			_originalLayers[i] = colliders[i].gameObject.layer;
		}
	}

}
