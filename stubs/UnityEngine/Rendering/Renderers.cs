// Stand-in for UnityEngine's rendering assets and components: Material (properties by name or id, keywords,
// render queue), Shader, Texture/Texture2D, Sprite, Mesh, MeshFilter, the renderers (materials, world bounds),
// Light and ParticleSystem. They hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new();
        static readonly List<string> _ids = new();
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Any name gives a shader here, created on first request and reused after that; Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!_found.TryGetValue(name, out var s)) _found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            int i = _ids.IndexOf(name);
            if (i < 0) { _ids.Add(name); i = _ids.Count - 1; }
            return i + 1;
        }
        internal static string IdToName(int id) => id > 0 && id <= _ids.Count ? _ids[id - 1] : "";
    }

    public partial class Material : Object
    {
        internal readonly Dictionary<string, Color> _colors = new();
        internal readonly Dictionary<string, float> _floats = new();
        internal readonly Dictionary<string, string> _tags = new();
        internal readonly List<string> _keywords = new();
        internal Renderer _owner;
        int _renderQueue = -1;

        internal Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000;
            set => _renderQueue = value;
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            shader = mat.shader;
            _renderQueue = mat._renderQueue;
            foreach (var kv in mat._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in mat._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in mat._tags) _tags[kv.Key] = kv.Value;
            _keywords.Clear();
            _keywords.AddRange(mat._keywords);
        }

        /// <summary>
        /// True only for properties already set on this material; Unity answers from the shader's
        /// declared properties, whether or not the material has set them.
        /// </summary>
        public bool HasProperty(string name) =>
            _colors.ContainsKey(name) || _floats.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));

        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));

        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        Color[] _pixels;
        static Texture2D _white;
        internal Texture2D() { }
        public Texture2D(int width, int height)
        {
            base.width = width;
            base.height = height;
            _pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; _white._pixels.AsSpan().Fill(Color.white); }
                return _white;
            }
        }
        /// <summary>
        /// Apply does nothing here; in Unity it uploads changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public partial class Sprite : Object
    {
        internal Sprite() { }
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public Vector2 pivot { get; internal set; }
        public float pixelsPerUnit { get; internal set; } = 100f;
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0);
                return new Bounds(center, size);
            }
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit,
            name = texture != null ? texture.name : "",
        };
    }

    public partial class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = value ?? Array.Empty<Vector3>(); RecalculateBounds(); } }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void Clear() { _vertices = Array.Empty<Vector3>(); bounds = default; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh returns the shared mesh itself here; Unity's MeshFilter.mesh gives the filter its
        /// own copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer : Component
    {
        Material[] _shared = Array.Empty<Material>();
        Bounds? _localBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_shared.Clone(); set => _shared = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material material
        {
            get => _shared.Length == 0 ? null : Instance(0);
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < _shared.Length; i++) Instance(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        // Renderer.material gives this renderer its own copy of a shared material on first use, as Unity does.
        Material Instance(int i)
        {
            var m = _shared[i];
            if (m == null || m._owner == this) return m;
            var copy = new Material(m) { name = m.name + " (Instance)", _owner = this };
            return _shared[i] = copy;
        }

        internal virtual Bounds? OwnBounds => null;
        public Bounds localBounds { get => _localBounds ?? OwnBounds ?? new Bounds(Vector3.zero, Vector3.one); set => _localBounds = value; }
        public Bounds bounds => Bounds.Transformed(transform, localBounds);
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? OwnBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds? OwnBounds => sharedMesh?.bounds;
        /// <summary>
        /// Copies the shared mesh's vertices and bounds as they are; Unity's BakeMesh writes the
        /// skinned, posed vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) return;
            mesh.vertices = sharedMesh != null ? sharedMesh.vertices : Array.Empty<Vector3>();
            if (sharedMesh != null) mesh.bounds = sharedMesh.bounds;
        }
    }


    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds? OwnBounds => sprite?.bounds;
    }

    public enum LightType { Spot, Directional, Point, Rectangle, Disc }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public void Play(bool withChildren = true) => Each(withChildren, p => p.isPlaying = true);
        /// <summary>
        /// stopBehavior is ignored and Clear below does nothing, so StopEmittingAndClear behaves
        /// the same as StopEmitting; in Unity it also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            Each(withChildren, p => p.isPlaying = false);
        /// <summary>
        /// Pause only clears isPlaying, so a paused system also reads as isStopped; in Unity a
        /// paused system has isPaused set and isStopped false.
        /// </summary>
        public void Pause(bool withChildren = true) => Each(withChildren, p => p.isPlaying = false);
        public void Clear(bool withChildren = true) { }
        void Each(bool withChildren, Action<ParticleSystem> act)
        {
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
            else act(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
