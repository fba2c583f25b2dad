// Stand-in for Unity's UnityEngine rendering types (not Unity's code; nothing is drawn): textures with real pixel
// storage, shaders and materials as property holders, meshes, renderers, sprites, LOD groups, cameras and a plain
// particle system that emits, moves and ages its particles each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Textures, materials, meshes and renderers here mostly hold the data callers set and give it
    /// back, with copy-on-read instancing for meshes and materials. The particle system is the part
    /// that changes over time: each attached system joins a static list, and Simulate ages and
    /// moves the particles, then emits new ones from the main, emission, shape and velocity
    /// modules.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine.UI
{
    // Stand-in for Unity UI's Image: only its tint is kept.
    public class Image : MonoBehaviour { public Color color = Color.white; }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14, RGBAFloat = 20 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;
        int m_W, m_H;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_W = width; m_H = height; format = textureFormat;
            m_Pixels = new Color[width * height];
        }
        public override int width { get => m_W; set { } }
        public override int height { get => m_H; set { } }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_W && y < m_H) m_Pixels[y * m_W + x] = color; }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: the array size does not match the texture size.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        /// <summary>
        /// Both Apply overloads do nothing, because SetPixel and SetPixels already write the stored
        /// pixels, whereas Unity needs Apply to upload them to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        internal HashSet<string> m_Properties;
        // Properties of Unity's built-in shaders that the mod names; any other shader declares _MainTex and _Color.
        static readonly Dictionary<string, string[]> s_Known = new Dictionary<string, string[]>
        {
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_MainTex", "_TintColor", "_InvFade" },
            ["Particles/Alpha Blended"] = new[] { "_MainTex", "_TintColor", "_InvFade" },
            ["Particles/Standard Unlit"] = new[] { "_MainTex", "_Color", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" },
        };
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                if (s_Shaders.TryGetValue(name, out var s) && s != null) return s;
                // Any non-empty name that is not listed gets a new shader declaring _MainTex and
                // _Color, cached under that name, so Find never returns null for it, unlike Unity,
                // which returns null for a shader it cannot find.
                var props = s_Known.TryGetValue(name, out var p) ? p : new[] { "_MainTex", "_Color" };
                return s_Shaders[name] = new Shader { name = name, m_Properties = new HashSet<string>(props) };
            }
        }
    }

    public class Material : Object
    {
        public Shader shader;
        Dictionary<string, object> m_Values = new Dictionary<string, object>();
        List<string> m_Keywords = new List<string>();
        int m_RenderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; m_RenderQueue = source.m_RenderQueue;
            foreach (var kv in source.m_Values) m_Values[kv.Key] = kv.Value;
            m_Keywords.AddRange(source.m_Keywords);
        }
        /// <summary>
        /// An unset queue reads as 2000 whatever the shader, unlike Unity, where an unset queue
        /// reads as the shader's own queue, such as 3000 for a transparent shader.
        /// </summary>
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : 2000; set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shader != null && shader.m_Properties.Contains(name);
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public Color GetColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public float GetFloat(string name) => m_Values.TryGetValue(name, out var v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => m_Values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        /// <summary>
        /// triangles, uv and normals are plain fields, so reading gives the stored array itself and
        /// writes are not checked, unlike Unity, whose properties return copies and reject triangle
        /// indices that point past the vertices.
        /// </summary>
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
        public Vector3[] normals = new Vector3[0];
        /// <summary>
        /// bounds changes only by assignment or RecalculateBounds, unlike Unity, which recalculates
        /// it when triangles are assigned.
        /// </summary>
        public Bounds bounds;
        public Mesh() { name = ""; }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !m_Owned) { sharedMesh = (Mesh)Instantiate(sharedMesh); sharedMesh.name = sharedMesh.name.Replace("(Clone)", " Instance"); m_Owned = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; m_Owned = true; }
        }
        [NonSerialized] bool m_Owned;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public string sortingLayerName = "Default";
        Material[] m_Materials = new Material[0];
        [NonSerialized] bool m_Instanced;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        // Reading material gives this renderer its own copy of the shared one, as Unity does.
        public Material material
        {
            get
            {
                if (!m_Instanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; m_Instanced = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; m_Instanced = true; }
        }
        public Material[] materials
        {
            get
            {
                if (!m_Instanced) { m_Materials = m_Materials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray(); m_Instanced = true; }
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; m_Instanced = true; }
        }
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                var mb = mf.sharedMesh.bounds;
                var b = new Bounds(transform.TransformPoint(mb.center), Vector3.zero);
                foreach (var k in Collider.Corners(mb.center, mb.extents)) b.Encapsulate(transform.TransformPoint(k));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var sb = sprite.bounds; var b = new Bounds(transform.TransformPoint(sb.center), Vector3.zero);
                foreach (var k in Collider.Corners(sb.center, sb.extents)) b.Encapsulate(transform.TransformPoint(k));
                return b;
            }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        /// <summary>
        /// LOD levels are only stored, and no renderer is ever turned on or off by screen height
        /// here, unlike Unity's LODGroup.
        /// </summary>
        LOD[] m_LODs = new LOD[0];
        public bool enabled = true;
        public LOD[] GetLODs() => m_LODs.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
        public void SetLODs(LOD[] lods) { m_LODs = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray(); }
    }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera", or null.
        public static Camera main => (Camera)StubEngine.FindAll(typeof(Camera), false).FirstOrDefault(c => ((Camera)c).CompareTag("MainCamera"));
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray(); this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
        static float Lerp<T>(T[] keys, Func<T, float> time, Func<T, float> val, float t)
        {
            if (keys.Length == 0) return 1;
            if (t <= time(keys[0])) return val(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i])) return Mathf.Lerp(val(keys[i - 1]), val(keys[i]), Mathf.InverseLerp(time(keys[i - 1]), time(keys[i]), t));
            return val(keys[keys.Length - 1]);
        }
        public Color Evaluate(float time) => new Color(
            Lerp(colorKeys, k => k.time, k => k.color.r, time), Lerp(colorKeys, k => k.time, k => k.color.g, time),
            Lerp(colorKeys, k => k.time, k => k.color.b, time), Lerp(alphaKeys, k => k.time, k => k.alpha, time));
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        // Cubic Hermite between keys, as Unity evaluates curves.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                var a = keys[i - 1]; var b = keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time; if (dt <= 0) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * a.outTangent * dt + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * b.inTangent * dt;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            /// <summary>
            /// TwoCurves mode has no curve pair here and evaluates to constant, unlike Unity, which
            /// blends two curves.
            /// </summary>
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constant = constantMin = constantMax = multiplier; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // A value at a point of the particle's life (0..1) with a random blend between the two constants.
            public float Evaluate(float time, float lerp = 0.5f) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerp),
                ParticleSystemCurveMode.Curve => curve != null ? curve.Evaluate(time) * curveMultiplier : curveMultiplier,
                _ => constant,
            };
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public Color Evaluate(float time) => gradient != null ? gradient.Evaluate(time) : color;
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public float remainingLifetime, startLifetime, startSize;
            public Color32 startColor;
        }

        [Serializable] public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public float duration = 5f;
        }
        [Serializable] public class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        [Serializable] public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
            public Vector3 position, rotation;
        }
        [Serializable] public class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        [Serializable] public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }

        MainModule m_Main = new MainModule();
        EmissionModule m_Emission = new EmissionModule();
        ShapeModule m_Shape = new ShapeModule();
        VelocityOverLifetimeModule m_Velocity = new VelocityOverLifetimeModule();
        /// <summary>
        /// The color and size over lifetime settings are kept, but Simulate and GetParticles never
        /// read them, while Unity applies them to each particle's shown color and size.
        /// </summary>
        ColorOverLifetimeModule m_Color = new ColorOverLifetimeModule();
        SizeOverLifetimeModule m_Size = new SizeOverLifetimeModule();
        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public VelocityOverLifetimeModule velocityOverLifetime => m_Velocity;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;

        [NonSerialized] readonly List<Particle> m_Particles = new List<Particle>();
        [NonSerialized] bool m_Playing, m_Emitting;
        [NonSerialized] float m_EmitDebt, m_Time;
        internal static readonly List<ParticleSystem> s_Systems = new List<ParticleSystem>();

        internal override void OnAttached()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            s_Systems.Add(this);
        }
        internal override void OnRemoved() => s_Systems.Remove(this);
        internal override void OnActivated() { if (m_Main.playOnAwake) Play(false); }

        public float time => m_Time;

        IEnumerable<ParticleSystem> WithChildren(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in WithChildren(withChildren)) { if (!p.m_Playing) p.m_Time = 0; p.m_Playing = p.m_Emitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in WithChildren(withChildren))
            {
                p.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.m_Particles.Clear(); p.m_Playing = false; }
            }
        }
        public void Clear(bool withChildren = true) { foreach (var p in WithChildren(withChildren)) p.m_Particles.Clear(); }
        public void Emit(int count) { for (int i = 0; i < count; i++) EmitOne(); }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }

        void EmitOne()
        {
            if (m_Particles.Count >= m_Main.maxParticles) return;
            float r = Random.value;
            var dir = Vector3.forward;
            var origin = Vector3.zero;
            if (m_Shape.enabled)
            {
                var rot = Quaternion.Euler(m_Shape.rotation);
                var ang = Random.Range(0f, m_Shape.angle); var spin = Random.Range(0f, 360f);
                var off = Random.insideUnitCircle * m_Shape.radius;
                switch (m_Shape.shapeType)
                {
                    case ParticleSystemShapeType.Sphere: case ParticleSystemShapeType.Hemisphere:
                        dir = Random.onUnitSphere; if (m_Shape.shapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0) dir.z = -dir.z;
                        origin = dir * m_Shape.radius * Random.value; break;
                    case ParticleSystemShapeType.Cone:
                        dir = Quaternion.AngleAxis(spin, Vector3.forward) * Quaternion.AngleAxis(ang, Vector3.right) * Vector3.forward;
                        origin = new Vector3(off.x, off.y, 0); break;
                    // Box, Circle and Edge all emit forward from a random point in a disc of the
                    // shape radius, unlike Unity, which uses the box volume, outward directions in
                    // the circle's plane and a line segment.
                    default: origin = new Vector3(off.x, off.y, 0); break;
                }
                origin = m_Shape.position + rot * origin; dir = rot * dir;
            }
            var life = Math.Max(0.01f, m_Main.startLifetime.Evaluate(0, r));
            var p = new Particle
            {
                position = origin, velocity = dir * m_Main.startSpeed.Evaluate(0, Random.value),
                startLifetime = life, remainingLifetime = life, startSize = m_Main.startSize.Evaluate(0, Random.value),
                startColor = m_Main.startColor.Evaluate(Random.value),
            };
            if (m_Main.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                p.position = transform.TransformPoint(p.position); p.velocity = transform.TransformDirection(p.velocity);
            }
            m_Particles.Add(p);
        }

        // One frame of simulation: age, move, then emit at the current rate.
        internal void Simulate(float dt)
        {
            if (m_Destroyed || !m_Playing || !gameObject.activeInHierarchy) return;
            m_Time += dt;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0) { m_Particles.RemoveAt(i); continue; }
                var v = p.velocity;
                if (m_Velocity.enabled)
                {
                    float age = 1 - p.remainingLifetime / p.startLifetime;
                    var extra = new Vector3(m_Velocity.x.Evaluate(age), m_Velocity.y.Evaluate(age), m_Velocity.z.Evaluate(age));
                    bool local = m_Velocity.space == ParticleSystemSimulationSpace.Local;
                    bool world = m_Main.simulationSpace == ParticleSystemSimulationSpace.World;
                    if (local && world) extra = transform.TransformDirection(extra);
                    else if (!local && !world) extra = transform.InverseTransformDirection(extra);
                    v += extra;
                }
                p.position += v * dt;
                m_Particles[i] = p;
            }
            if (!m_Main.loop && m_Time >= m_Main.duration) m_Emitting = false;
            if (m_Emitting && m_Emission.enabled)
            {
                m_EmitDebt += Math.Max(0, m_Emission.rateOverTime.Evaluate(m_Time / Math.Max(0.01f, m_Main.duration), Random.value)) * dt;
                while (m_EmitDebt >= 1) { m_EmitDebt -= 1; EmitOne(); }
            }
            if (!m_Emitting && m_Particles.Count == 0) m_Playing = false;
        }
    }
}
