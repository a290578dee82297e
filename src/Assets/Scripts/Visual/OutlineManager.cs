/*
 * Draws fading outlines around objects near the player or under the pointer. It does this by
 * parenting a slightly enlarged copy of each of their meshes, drawn with its own instance of one
 * outline material. Each frame Update gathers targets from a pointer raycast and a sphere around
 * the player, and resolves every hit collider to its nearest ancestor tagged "Selectable". It
 * creates copies for new targets and fades out copies of targets no longer found. The
 * activeOutlines dictionary is the shared state: CreateOutlineCopies adds a target's entries,
 * Update drops them as soon as their fade-out starts, and DestroyEntry frees each copy's resources
 * once its DOTween fade ends.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
public class OutlineManager : MonoBehaviour
{
    [Header("References")]
    public Camera mainCamera;
    public Transform player;

    [Header("Outline Material")]
    [Tooltip("Material used for outline copies. Prefer a simple Unlit/Color or an 'outline' shader with a color property.")]
    public Material outlineMaterial;

    [Header("Settings")]
    public LayerMask selectableLayer;
    /// <summary>
    /// Radius, in world units, of the sphere around player; any collider on selectableLayer inside
    /// it outlines its Selectable ancestor.
    /// </summary>
    public float vicinityRadius = 5f;

    [Header("Outline copy settings")]
    [Range(1f, 1.2f)]
    [Tooltip("Scale multiplier applied to outline copies to make them visible (1.01 - 1.06 recommended).")]
    public float scaleMultiplier = 1.03f;
    [Tooltip("If true, baked meshes for SkinnedMeshRenderers are updated every frame (needed for animated characters).")]
    public bool updateSkinnedEveryFrame = true;
    [Tooltip("Optional: layer for outline copies. Use -1 to keep original renderer's layer.")]
    public int outlineLayer = -1;

    [Header("Fade")]
    [Tooltip("Duration of fade in / out (seconds).")]
    public float fadeDuration = 0.18f;
    [Tooltip("Target alpha of outline material when fully visible.")]
    [Range(0f, 1f)]
    public float targetAlpha = 1f;

    // Active outline entries
    private readonly Dictionary<GameObject, List<OutlineEntry>> activeOutlines = new Dictionary<GameObject, List<OutlineEntry>>();

    private void Start()
    {
        // Only fills an unassigned camera; Camera.main needs a camera tagged MainCamera.
        if (mainCamera == null)
        {
            mainCamera = Camera.main;
        }
    }

    private void Update()
    {
        // With any reference missing the whole frame is skipped, so existing outlines neither
        // rebake nor fade out until it is set.
        if (mainCamera == null || player == null || outlineMaterial == null)
        {
            return;
        }

        // A set, so a target hit by both the ray and the sphere, or by several of its colliders,
        // counts once.
        HashSet<GameObject> currentTargets = new HashSet<GameObject>();

        Vector2 mousePos = GetPointerPosition();

        // The ray reaches 100 units and only hits colliders on selectableLayer.
        if (Physics.Raycast(mainCamera.ScreenPointToRay(mousePos), out RaycastHit hit, 100f, selectableLayer))
        {
            // A hit without a tagged ancestor is ignored.
            Transform parent = FindSelectableParent(hit.collider.transform);
            if (parent != null)
            {
                currentTargets.Add(parent.gameObject);
            }
        }

        Collider[] hits = Physics.OverlapSphere(player.position, vicinityRadius, selectableLayer);
        foreach (Collider col in hits)
        {
            Transform parent = FindSelectableParent(col.transform);
            if (parent != null)
            {
                currentTargets.Add(parent.gameObject);
            }
        }

        foreach (GameObject target in currentTargets)
        {
            // ContainsKey keeps copies from being made twice; a target where CreateOutlineCopies
            // found no usable mesh gets no key and is tried again every frame.
            if (!activeOutlines.ContainsKey(target))
            {
                CreateOutlineCopies(target);
            }
        }

        // Keys are collected and removed after the loop because the dictionary cannot be changed
        // while it is being enumerated.
        List<GameObject> toRemove = new List<GameObject>();
        foreach (var kv in activeOutlines)
        {
            if (!currentTargets.Contains(kv.Key))
            {
                // Copies keep fading on their own after the key is dropped; if the target comes
                // back meanwhile, fresh copies are made alongside them.
                FadeOutAndDestroy(kv.Value);
                toRemove.Add(kv.Key);
            }
            else if (updateSkinnedEveryFrame)
            {
                foreach (OutlineEntry entry in kv.Value)
                {
                    // Only skinned sources have a baked mesh; rebaking into the same Mesh reuses
                    // it instead of allocating one per frame.
                    if (entry.originalRenderer is SkinnedMeshRenderer sk && entry.bakedMesh != null)
                    {
                        // Bake into the stored mesh
                        sk.BakeMesh(entry.bakedMesh);
                        
                        // Ensure MeshFilter references the baked mesh
                        MeshFilter mf = entry.copyGameObject.GetComponent<MeshFilter>();
                        if (mf != null)
                        {
                            mf.sharedMesh = entry.bakedMesh;
                        }
                    }
                }
            }
        }

        foreach (GameObject key in toRemove)
        {
            activeOutlines.Remove(key);
        }
    }

    /// <summary>
    /// Mouse wins over touch when both exist; with neither, the ray goes through the screen centre.
    /// </summary>
    private Vector2 GetPointerPosition()
    {
        if (Mouse.current != null)
        {
            return Mouse.current.position.ReadValue();
        }
        
        if (Touchscreen.current != null && Touchscreen.current.primaryTouch != null)
        {
            return Touchscreen.current.primaryTouch.position.ReadValue();
        }
        
        // Fallback to center of screen
        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }

    /// <summary>
    /// Walks from the given transform up to the root and returns the first one tagged "Selectable",
    /// which may be the transform itself; null if none is tagged.
    /// </summary>
    private Transform FindSelectableParent(Transform t)
    {
        while (t != null)
        {
            if (t.CompareTag("Selectable"))
            {
                return t;
            }
            t = t.parent;
        }
        return null;
    }

    private void CreateOutlineCopies(GameObject target)
    {
        if (target == null)
        {
            return;
        }

        List<OutlineEntry> entries = new List<OutlineEntry>();

        // Inactive children are included, so hidden parts get copies too.
        MeshRenderer[] meshRenderers = target.GetComponentsInChildren<MeshRenderer>(true);
        foreach (MeshRenderer mr in meshRenderers)
        {
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            // Copies are themselves MeshRenderers under the target, so the "_outline" name check
            // keeps them, including older ones still fading out, from being copied again.
            if (mf == null || mf.sharedMesh == null || mr.name.EndsWith("_outline")) // Skip outline copies still fading out
            {
                continue;
            }

            OutlineEntry entry = CreateEntryForMesh(mf.sharedMesh, mr.transform, mr);
            if (entry != null)
            {
                entries.Add(entry);
            }
        }

        SkinnedMeshRenderer[] skinned = target.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (SkinnedMeshRenderer smr in skinned)
        {
            // Skinned renderers have no MeshFilter, so the current pose is baked into a new Mesh
            // that the entry then owns.
            Mesh bakedMesh = new Mesh();
            try
            {
                smr.BakeMesh(bakedMesh);
            }
            catch
            {
                // A failed bake frees the new mesh and skips only this renderer.
                DestroyImmediate(bakedMesh);
                continue;
            }

            OutlineEntry entry = CreateEntryForMesh(bakedMesh, smr.transform, smr);
            if (entry != null)
            {
                // Set here because CreateEntryForMesh is shared with static meshes and leaves
                // bakedMesh null.
                entry.bakedMesh = bakedMesh;
                entries.Add(entry);
            }
        }

        // Targets with no usable renderer are not recorded.
        if (entries.Count > 0)
        {
            activeOutlines[target] = entries;
        }
    }

    /// <summary>
    /// Builds one copy as a child of sourceTransform with zero offset and rotation and the scaled
    /// local scale, drawing the given mesh with a fresh material instance and with shadows and
    /// probes off. Returns null, creating nothing, without a mesh or material.
    /// </summary>
    private OutlineEntry CreateEntryForMesh(Mesh mesh, Transform sourceTransform, Renderer sourceRenderer)
    {
        if (mesh == null || outlineMaterial == null)
        {
            return null;
        }

        GameObject copyGO = new GameObject(sourceTransform.name + "_outline");
        copyGO.layer = (outlineLayer >= 0) ? outlineLayer : sourceRenderer.gameObject.layer;
        copyGO.transform.SetParent(sourceTransform, false);
        copyGO.transform.localPosition = Vector3.zero;
        copyGO.transform.localRotation = Quaternion.identity;
        copyGO.transform.localScale = Vector3.one * scaleMultiplier;

        MeshFilter mf = copyGO.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;

        MeshRenderer mr = copyGO.AddComponent<MeshRenderer>();
        // Each copy gets its own material so its fade does not touch outlineMaterial or other
        // copies; DontSave keeps the instance out of saved scenes.
        Material materialInstance = Instantiate(outlineMaterial);
        materialInstance.hideFlags = HideFlags.DontSave;
        mr.sharedMaterial = materialInstance;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

        string colorProp = GetColorPropertyName(materialInstance);
        if (colorProp != null)
        {
            Color col = materialInstance.GetColor(colorProp);
            // Alpha starts at 0 so the copy fades in; without a known colour property the copy
            // shows at once at the material's own alpha.
            col.a = 0f;
            materialInstance.SetColor(colorProp, col);
            materialInstance.DOKill();
            // The material doubles as the tween id, so a later DOKill on it, as in
            // FadeOutAndDestroy, can stop this fade-in.
            materialInstance.DOFade(targetAlpha, fadeDuration).SetId(materialInstance);
        }

        return new OutlineEntry()
        {
            originalRenderer = sourceRenderer,
            copyGameObject = copyGO,
            bakedMesh = null,
            materialInstance = materialInstance,
            activeTween = null
        };
    }

    /// <summary>
    /// For each entry, stops any tween on its material and tweens the colour's alpha from its
    /// current value to 0 with an OutQuad ease, destroying the entry when done. A copy removed
    /// halfway through its fade-in fades out from that alpha. Entries without a known colour
    /// property are destroyed at once.
    /// </summary>
    private void FadeOutAndDestroy(List<OutlineEntry> entries)
    {
        foreach (OutlineEntry e in entries)
        {
            if (e == null)
            {
                continue;
            }

            Material mat = e.materialInstance;
            string colorProp = (mat != null) ? GetColorPropertyName(mat) : null;
            if (mat != null && colorProp != null)
            {
                mat.DOKill();
                DOTween.To(() => mat.GetColor(colorProp).a,
                    x =>
                    {
                        Color c = mat.GetColor(colorProp);
                        c.a = x;
                        mat.SetColor(colorProp, c);
                    },
                    0f,
                    fadeDuration)
                    .SetEase(Ease.OutQuad)
                    .OnComplete(() => DestroyEntry(e));
            }
            else
            {
                DestroyEntry(e);
            }
        }
    }

    /// <summary>
    /// Frees everything the entry owns and nulls each field, so a second call on the same entry
    /// does nothing; the copy only references the baked mesh, so that mesh is destroyed separately.
    /// </summary>
    private void DestroyEntry(OutlineEntry e)
    {
        if (e == null)
        {
            return;
        }

        if (e.materialInstance != null)
        {
            DestroyImmediate(e.materialInstance);
            e.materialInstance = null;
        }
        if (e.copyGameObject != null)
        {
            DestroyImmediate(e.copyGameObject);
            e.copyGameObject = null;
        }
        if (e.bakedMesh != null)
        {
            DestroyImmediate(e.bakedMesh);
            e.bakedMesh = null;
        }
    }

    /// <summary>
    /// "_Color" is checked first, then "_BaseColor"; null turns fading off for that material.
    /// </summary>
    private string GetColorPropertyName(Material mat)
    {
        if (mat.HasProperty("_Color"))
        {
            return "_Color";
        }
        if (mat.HasProperty("_BaseColor"))
        {
            return "_BaseColor";
        }
        return null;
    }

    /// <summary>
    /// Starts fade-outs for every outline and empties the dictionary, so enabling again builds
    /// fresh copies.
    /// </summary>
    private void OnDisable()
    {
        List<GameObject> keys = new List<GameObject>(activeOutlines.Keys);
        foreach (GameObject k in keys)
        {
            if (activeOutlines.TryGetValue(k, out List<OutlineEntry> entries))
            {
                FadeOutAndDestroy(entries);
            }
        }
        activeOutlines.Clear();
    }

    /// <summary>
    /// Resources behind one copy; bakedMesh is non-null only for skinned sources.
    /// </summary>
    private class OutlineEntry
    {
        public Renderer originalRenderer;
        public GameObject copyGameObject;
        public Mesh bakedMesh;
        public Material materialInstance;
        public Tween activeTween;
    }
}
