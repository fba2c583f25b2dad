// Stand-in for Unity's UnityEngine physics (not Unity's code or PhysX): Rigidbody integrated each fixed step
// (forces, gravity, damping, a plain terrain contact), colliders (oriented boxes, capsules, mesh bounds,
// the StubEngine terrain) and Physics queries (raycasts, overlaps) against them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each Physics.Step moves every registered Rigidbody once. Queued forces, gravity and damping
    /// change its velocity, and it turns about a centre of mass weighted by its solid colliders'
    /// volumes. Only the StubEngine terrain pushes a body back; colliders never push one another,
    /// unlike Unity, whose engine resolves contacts between all of them. Colliders register in
    /// Physics.s_Colliders when attached. Raycasts and overlaps read transforms directly and test
    /// each live collider whose layer the mask allows, plus the terrain, through each collider's
    /// own closest-point and ray methods. Mesh colliders are tested as boxes of their mesh bounds,
    /// and the terrain is found by stepping along the ray; Unity uses the real mesh or convex hull
    /// and the terrain heightfield.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        [NonSerialized] public Vector3 linearVelocity;
        [NonSerialized] public Vector3 angularVelocity;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        const float maxAngularVelocity = 7f;
        [NonSerialized] Vector3 m_Accel, m_DeltaV;

        /// <summary>
        /// Reads and writes the Transform immediately; in Unity, setting Rigidbody.position moves
        /// the body in the physics scene and the Transform follows at the next simulation step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        internal override void OnAttached() => Physics.s_Bodies.Add(this);
        internal override void OnRemoved() => Physics.s_Bodies.Remove(this);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_Accel += force / mass; break;
                case ForceMode.Acceleration: m_Accel += force; break;
                case ForceMode.Impulse: m_DeltaV += force / mass; break;
                case ForceMode.VelocityChange: m_DeltaV += force; break;
            }
        }

        IEnumerable<Collider> OwnColliders() =>
            gameObject.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled && c.attachedRigidbody == this);

        // The centre of mass, in body space, from the volumes of the body's solid colliders; rotation turns about it.
        Vector3 CenterOfMass()
        {
            Vector3 sum = Vector3.zero; float w = 0;
            var inv = Quaternion.Inverse(transform.rotation);
            foreach (var c in OwnColliders())
            {
                var v = Math.Max(1e-4f, c.Volume);
                sum += inv * (c.bounds.center - transform.position) * v; w += v;
            }
            return w > 0 ? sum / w : Vector3.zero;
        }

        internal void Integrate(float dt)
        {
            if (m_Destroyed || !gameObject.activeInHierarchy) return;
            if (isKinematic) { m_Accel = m_DeltaV = Vector3.zero; return; }
            var v = linearVelocity + m_Accel * dt + m_DeltaV;
            if (useGravity) v += Physics.gravity * dt;
            v *= Math.Max(0f, 1f - linearDamping * dt);
            var w = angularVelocity * Math.Max(0f, 1f - angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            m_Accel = m_DeltaV = Vector3.zero;

            var com = CenterOfMass();
            var worldCom = transform.position + transform.rotation * com + v * dt;
            var rot = transform.rotation;
            var ang = w.magnitude * dt * Mathf.Rad2Deg;
            if (ang > 0) rot = Quaternion.AngleAxis(ang, w) * rot;
            transform.rotation = rot;
            transform.position = worldCom - rot * com;
            linearVelocity = v; angularVelocity = w;
            TerrainContact(dt);
        }

        // Keeps the body's colliders above the terrain: pushes it up and stops its fall, with plain friction.
        void TerrainContact(float dt)
        {
            var h = StubEngine.TerrainHeight;
            if (h == null) return;
            float push = 0;
            foreach (var c in OwnColliders())
                foreach (var p in c.LowPoints())
                    push = Math.Max(push, h(p.x, p.z) - p.y);
            if (push <= 0) return;
            transform.position += Vector3.up * push;
            var v = linearVelocity;
            if (v.y < 0) v.y = 0;
            var flat = new Vector3(v.x, 0, v.z);
            var slow = 0.6f * Physics.gravity.magnitude * dt;
            flat = flat.magnitude <= slow ? Vector3.zero : flat - flat.normalized * slow;
            linearVelocity = new Vector3(flat.x, v.y, flat.z);
            angularVelocity *= Math.Max(0f, 1f - 5f * dt);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal override void OnAttached() => Physics.s_Colliders.Add(this);
        internal override void OnRemoved() => Physics.s_Colliders.Remove(this);
        internal bool Live => !m_Destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        // Ray entry distance along a unit direction, or false (rays starting inside a collider do not hit it).
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) { t = 0; n = Vector3.up; return false; }
        internal virtual IEnumerable<Vector3> LowPoints() { yield return bounds.center - new Vector3(0, bounds.extents.y, 0); }
        internal virtual float Volume => 0;
        internal float BoxVolume(Vector3 size) { var s = Vector3.Scale(size, transform.lossyScale); return Math.Abs(s.x * s.y * s.z); }

        internal static IEnumerable<Vector3> Corners(Vector3 c, Vector3 e)
        {
            for (int i = 0; i < 8; i++)
                yield return c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
        }

        // Oriented box in this transform's space (used by box and mesh colliders).
        internal Bounds WorldBox(Vector3 center, Vector3 size)
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            foreach (var k in Corners(center, size * 0.5f)) b.Encapsulate(transform.TransformPoint(k));
            return b;
        }
        internal Vector3 BoxClosest(Vector3 center, Vector3 size, Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center; var e = size * 0.5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z)));
        }
        internal bool BoxRay(Vector3 center, Vector3 size, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            var lo = transform.InverseTransformPoint(o) - center; var ld = transform.InverseTransformVector(d); var e = size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < -e[i] || lo[i] > e[i]) return false; continue; }
                float t1 = (-e[i] - lo[i]) / ld[i], t2 = (e[i] - lo[i]) / ld[i];
                float s = -1;
                if (t1 > t2) { var x = t1; t1 = t2; t2 = x; s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0 || tmin > max) return false;
            var ln = Vector3.zero; ln[axis] = sign;
            var sc = transform.lossyScale;
            n = transform.rotation * new Vector3(ln.x / (sc.x == 0 ? 1 : sc.x), ln.y / (sc.y == 0 ? 1 : sc.y), ln.z / (sc.z == 0 ? 1 : sc.z));
            n = n.normalized; t = tmin;
            return true;
        }
        internal static bool SphereRay(Vector3 c, float r, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            var m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0) return false;
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t > max) return false;
            n = (o + d * t - c).normalized;
            return true;
        }
        internal static Vector3 SegmentClosest(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; var l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
        internal override Vector3 Closest(Vector3 p) => BoxClosest(center, size, p);
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => BoxRay(center, size, o, d, max, out t, out n);
        internal override float Volume => BoxVolume(size);
        internal override IEnumerable<Vector3> LowPoints() => Corners(center, size * 0.5f).Select(transform.TransformPoint);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale; var axis = Vector3.zero; axis[direction] = 1;
            float rs = 0;
            for (int i = 0; i < 3; i++) if (i != direction) rs = Math.Max(rs, Math.Abs(s[i]));
            r = radius * rs;
            float half = Math.Max(0, height * Math.Abs(s[direction]) * 0.5f - r);
            var c = transform.TransformPoint(center); var dir = transform.rotation * axis;
            a = c - dir * half; b = c + dir * half;
        }
        public override Bounds bounds
        {
            get { Segment(out var a, out var b, out var r); var bb = new Bounds(a, Vector3.one * r * 2); bb.Encapsulate(new Bounds(b, Vector3.one * r * 2)); return bb; }
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out var a, out var b, out var r); var s = SegmentClosest(a, b, p); var d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            Segment(out var a, out var b, out var r);
            t = 0; n = Vector3.up;
            if ((o - SegmentClosest(a, b, o)).magnitude <= r) return false;
            bool hit = false;
            if (SphereRay(a, r, o, d, max, out var ta, out var na)) { t = ta; n = na; hit = true; }
            if (SphereRay(b, r, o, d, max, out var tb, out var nb) && (!hit || tb < t)) { t = tb; n = nb; hit = true; }
            // Cylinder body: solve |(o + d t - a) x u|^2 = r^2 for the first t whose foot lies between a and b.
            var u = (b - a).normalized; var m = o - a;
            var dp = d - u * Vector3.Dot(d, u); var mp = m - u * Vector3.Dot(m, u);
            float A = Vector3.Dot(dp, dp), B = 2 * Vector3.Dot(dp, mp), C = Vector3.Dot(mp, mp) - r * r, disc = B * B - 4 * A * C;
            if (A > 1e-12f && disc >= 0)
            {
                float tc = (-B - (float)Math.Sqrt(disc)) / (2 * A);
                var p = o + d * tc; float along = Vector3.Dot(p - a, u);
                if (tc >= 0 && tc <= max && along >= 0 && along <= (b - a).magnitude && (!hit || tc < t))
                { t = tc; n = (p - (a + u * along)).normalized; hit = true; }
            }
            return hit;
        }
        internal override IEnumerable<Vector3> LowPoints() { Segment(out var a, out var b, out var r); yield return a + Vector3.down * r; yield return b + Vector3.down * r; }
        internal override float Volume { get { Segment(out var a, out var b, out var r); return Mathf.PI * r * r * ((b - a).magnitude + 4f / 3f * r); } }
    }

    // A mesh collider tests against its mesh's bounds as an oriented box.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public override Bounds bounds => sharedMesh != null ? WorldBox(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
        internal override Vector3 Closest(Vector3 p) => sharedMesh != null ? BoxClosest(sharedMesh.bounds.center, sharedMesh.bounds.size, p) : transform.position;
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            if (sharedMesh != null) return BoxRay(sharedMesh.bounds.center, sharedMesh.bounds.size, o, d, max, out t, out n);
            t = 0; n = Vector3.up; return false;
        }
        internal override float Volume => sharedMesh != null ? BoxVolume(sharedMesh.bounds.size) : 0;
        internal override IEnumerable<Vector3> LowPoints() => sharedMesh != null ? Corners(sharedMesh.bounds.center, sharedMesh.bounds.extents).Select(transform.TransformPoint) : Enumerable.Empty<Vector3>();
    }

    // The terrain given by StubEngine.TerrainHeight.
    public class TerrainCollider : Collider
    {
        internal override void OnAttached() { }
        public override Bounds bounds => new Bounds(Vector3.zero, new Vector3(1e6f, 1e6f, 1e6f));
        internal static float Height(float x, float z) => StubEngine.TerrainHeight(x, z);
        internal static Vector3 Normal(float x, float z)
        {
            const float e = 0.1f;
            return new Vector3(Height(x - e, z) - Height(x + e, z), 2 * e, Height(x, z - e) - Height(x, z + e)).normalized;
        }
        internal override Vector3 Closest(Vector3 p) { var h = Height(p.x, p.z); return p.y <= h ? p : new Vector3(p.x, h, p.z); }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            if (StubEngine.TerrainHeight == null || o.y < Height(o.x, o.z)) return false;
            float step = 0.5f, prev = 0;
            for (float s = step; ; s += step)
            {
                if (s > max) s = max;
                var p = o + d * s;
                if (p.y <= Height(p.x, p.z))
                {
                    float lo = prev, hi = s;
                    for (int i = 0; i < 24; i++) { var mid = (lo + hi) / 2; var q = o + d * mid; if (q.y <= Height(q.x, q.z)) hi = mid; else lo = mid; }
                    t = hi; var hp = o + d * t; n = Normal(hp.x, hp.z);
                    return true;
                }
                if (s >= max || s > 100000f) return false;
                prev = s;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        static readonly string[] s_Names = new string[32];
        static LayerMask()
        {
            string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_noenv", "player" };
            Array.Copy(names, s_Names, names.Length);
        }
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();

        internal static void Step(float dt) { foreach (var b in s_Bodies.ToArray()) b.Integrate(dt); }
        /// <summary>
        /// Empty here because every query reads transforms directly; in Unity it pushes pending
        /// Transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in s_Colliders.ToArray())
                if (c.Live && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0) yield return c;
            if (StubEngine.TerrainHeight != null)
            {
                var t = StubEngine.TerrainCollider;
                if ((mask & (1 << t.gameObject.layer)) != 0) yield return t;
            }
        }

        /// <summary>
        /// Hits come back sorted nearest first here; Unity gives RaycastAll results in no
        /// guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude == 0) return hits.ToArray();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Ray(origin, d, maxDistance, out var t, out var n))
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, m_Collider = c });
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Same sorted order as RaycastAll, so the first slot holds the nearest hit; Unity does not
        /// promise any order in the filled slots.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.Closest(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SegmentDistance(c, point0, point1) <= radius).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // Distance from a segment to a convex collider: convex along the segment, so a ternary search finds it.
        static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            float D(float s) { var p = Vector3.LerpUnclamped(a, b, s); return (c.Closest(p) - p).magnitude; }
            float lo = 0, hi = 1;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (D(m1) <= D(m2)) hi = m2; else lo = m1;
            }
            return Math.Min(D((lo + hi) / 2), Math.Min(D(0), D(1)));
        }
    }
}
