// Stand-in for Unity (UnityEngine, UnityEngine.Rendering): meshes, materials, renderers, lights, particles.
// A plain stand-in: rendering is data only, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemInheritVelocityMode { Initial, Current }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public static class SystemInfo
    {
        /// <summary>
        /// Always reports Vulkan here, whereas Unity reports the graphics API actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector2[] t = new Vector2[0];
        int[][] subs = { new int[0] };
        public IndexFormat indexFormat;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])v.Clone(); set { v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])t.Clone(); set => t = (Vector2[])value.Clone(); }
        public int vertexCount => v.Length;
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set => subs = new[] { (int[])value.Clone() }; }
        public int subMeshCount
        {
            get => subs.Length;
            set { int old = subs.Length; Array.Resize(ref subs, value); for (int i = old; i < value; i++) subs[i] = new int[0]; }
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// Indices are not checked against vertexCount here, while Unity rejects triangles that
        /// reference vertices out of range.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => subs[submesh] = (int[])triangles.Clone();
        public void SetTriangles(List<int> triangles, int submesh) => subs[submesh] = triangles.ToArray();
        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(v[0], Vector3.zero);
            foreach (var p in v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var sum = new Vector3[v.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                    sum[s[i]] += f; sum[s[i + 1]] += f; sum[s[i + 2]] += f;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            n = sum;
        }
    }

    public sealed class Shader : Object
    {
        static Shader standard;
        internal Dictionary<string, object> defaults;
        /// <summary>
        /// Fixed at true here, whereas Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            // Only "Standard" resolves here, with a fixed set of default properties, while Unity
            // can find any shader included in the build.
            if (name != "Standard") return null;
            if (!standard)
                standard = new Shader
                {
                    name = name,
                    defaults = new Dictionary<string, object>
                    {
                        ["_Color"] = Color.white, ["_MainTex"] = null, ["_Glossiness"] = 0.5f, ["_Metallic"] = 0f,
                        ["_EmissionColor"] = new Color(0f, 0f, 0f, 1f), ["_Cull"] = 2f,
                    },
                };
            return standard;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props;
        readonly HashSet<string> keywords;
        internal Renderer owner;
        public Shader shader;
        public Material(Shader shader)
        {
            this.shader = shader;
            props = shader ? new Dictionary<string, object>(shader.defaults) : new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue("_MainTex", out var x) ? x as Texture : null; set => props["_MainTex"] = value; }
        public bool HasProperty(string name) => shader && shader.defaults.ContainsKey(name);
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetInt(string name, int value) => props[name] = (float)value;
        public void SetColor(string name, Color value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out var x) && x is float f ? f : 0f;
        public Color GetColor(string name) => props.TryGetValue(name, out var x) && x is Color c ? c : default;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// textureFormat and mipChain are ignored here and no pixel storage is made, while Unity
        /// allocates a texture of that format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// Only the width and height in a PNG header are read and no pixels are decoded; JPG data
        /// returns false here, although Unity decodes both PNG and JPG.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(png) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            width = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(new ReadOnlySpan<byte>(data, 16, 4));
            height = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(new ReadOnlySpan<byte>(data, 20, 4));
            return true;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var x) && x is Color c ? c : default;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var x) && x is float f ? f : 0f;
        public void Clear() => values.Clear();
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        Material[] materials = new Material[0];
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (!m) return null;
                if ((object)m.owner != this) sharedMaterial = m = new Material(m) { name = m.name + " (Instance)", owner = this };
                return m;
            }
            set => sharedMaterial = value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var p in properties.values) block.values[p.Key] = p.Value;
        }
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds; Vector3 a = local.min, b = local.max;
                var world = new Bounds(transform.TransformPoint(a), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? b.x : a.x, (i & 2) != 0 ? b.y : a.y, (i & 4) != 0 ? b.z : a.z)));
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Returns the shared mesh itself here, while Unity's mesh getter makes and keeps a
        /// per-filter copy of the shared mesh on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace = true, generateLightingData;
        public float startWidth = 1f, endWidth = 1f;
        public int numCapVertices;
        public LineTextureMode textureMode;
        Vector3[] points = { Vector3.zero, Vector3.forward };
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public LightShadows shadows;
        public float range = 10f, intensity = 1f;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public sealed class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) => k = (Keyframe[])keys.Clone();
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set => k = (Keyframe[])value.Clone(); }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Mesh mesh;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [NonSerialized] bool playing;
        bool playOnAwake = true, loop = true, sizeOn, inheritOn, velocityOn;
        ParticleSystemSimulationSpace space, velocitySpace;
        int maxParticles = 1000;
        MinMaxCurve lifetime = 5f, startSize = 1f, speed = 5f, gravity = 0f, rate = 10f, size = 1f, inherit = 0f, vx, vy, vz;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        float radius = 1f, angle = 25f;
        ParticleSystemInheritVelocityMode inheritMode;

        public bool isPlaying => playing;
        /// <summary>
        /// withChildren is ignored and only a flag changes; no particles are emitted or simulated,
        /// unlike Unity.
        /// </summary>
        public void Play(bool withChildren = true) => playing = true;
        public void Stop(bool withChildren = true) => playing = false;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) => this.p = p;
            public bool playOnAwake { get => p.playOnAwake; set => p.playOnAwake = value; }
            public bool loop { get => p.loop; set => p.loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.space; set => p.space = value; }
            public int maxParticles { get => p.maxParticles; set => p.maxParticles = value; }
            public MinMaxCurve startLifetime { get => p.lifetime; set => p.lifetime = value; }
            public MinMaxCurve startSize { get => p.startSize; set => p.startSize = value; }
            public MinMaxCurve startSpeed { get => p.speed; set => p.speed = value; }
            public MinMaxCurve gravityModifier { get => p.gravity; set => p.gravity = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) => this.p = p;
            public MinMaxCurve rateOverTime { get => p.rate; set => p.rate = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) => this.p = p;
            public ParticleSystemShapeType shapeType { get => p.shapeType; set => p.shapeType = value; }
            public float radius { get => p.radius; set => p.radius = value; }
            public float angle { get => p.angle; set => p.angle = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) => this.p = p;
            public bool enabled { get => p.sizeOn; set => p.sizeOn = value; }
            public MinMaxCurve size { get => p.size; set => p.size = value; }
        }
        public struct InheritVelocityModule
        {
            readonly ParticleSystem p;
            internal InheritVelocityModule(ParticleSystem p) => this.p = p;
            public bool enabled { get => p.inheritOn; set => p.inheritOn = value; }
            public ParticleSystemInheritVelocityMode mode { get => p.inheritMode; set => p.inheritMode = value; }
            public MinMaxCurve curve { get => p.inherit; set => p.inherit = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem p) => this.p = p;
            public bool enabled { get => p.velocityOn; set => p.velocityOn = value; }
            public ParticleSystemSimulationSpace space { get => p.velocitySpace; set => p.velocitySpace = value; }
            public MinMaxCurve x { get => p.vx; set => p.vx = value; }
            public MinMaxCurve y { get => p.vy; set => p.vy = value; }
            public MinMaxCurve z { get => p.vz; set => p.vz = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() => constantMax = constant;
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }
}
