// Stand-in for the Unity engine (UnityEngine): colliders and the physics queries, as rays against
// enabled box, sphere, capsule and mesh colliders (triangles), honouring layer masks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct LayerMask
    {
        public int value;
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static readonly Dictionary<int, string> Named = new Dictionary<int, string>();
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static string LayerToName(int l) => Named.TryGetValue(l, out var n) ? n : l >= 0 && l < names.Length ? names[l] : "";
        public static int NameToLayer(string n)
        {
            foreach (var kv in Named) if (kv.Value == n) return kv.Key;
            int i = Array.IndexOf(names, n);
            return string.IsNullOrEmpty(n) ? -1 : i;
        }
        public static int GetMask(params string[] ns) { int m = 0; foreach (var n in ns) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public int triangleIndex;
        /// <summary>
        /// barycentricCoordinate and textureCoord stay at their defaults for every hit in this
        /// stub, unlike Unity, which fills them in for hits on mesh colliders.
        /// </summary>
        public Vector3 barycentricCoordinate;
        public Collider collider;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Vector2 textureCoord;
    }

    public class Collider : Component
    {
        bool en = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial, material;
        public bool enabled { get => en; set => en = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Queryable(int mask, QueryTriggerInteraction q) =>
            en && (mask & (1 << gameObject.layer)) != 0 && !(isTrigger && q == QueryTriggerInteraction.Ignore) && gameObject.activeInHierarchy;
        /// <summary>The nearest hit of a world-space ray within maxDist.</summary>
        internal virtual bool Cast(Ray r, float maxDist, out RaycastHit hit) { hit = default; return false; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>Whether the collider reaches into a world-space box; by its bounds unless it knows better.</summary>
        internal virtual bool Overlaps(Bounds box) => bounds.Intersects(box);
        public bool Raycast(Ray r, out RaycastHit hit, float maxDist) => Cast(r, maxDist, out hit);
        /// <summary>
        /// ClosestPoint works on the world bounds box, so for a sphere, a capsule or a rotated box
        /// it can give a point outside the collider. Unity returns the nearest point on the
        /// collider's actual shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);

        protected bool LocalCast(Ray r, float maxDist, Func<Vector3, Vector3, float, (bool ok, float t, Vector3 n, int tri)> local, out RaycastHit hit)
        {
            // The ray goes to local space unnormalised, so its parameter is the world distance.
            var inv = transform.worldToLocalMatrix;
            var o = inv.MultiplyPoint3x4(r.origin); var d = inv.MultiplyVector(r.direction);
            var res = local(o, d, maxDist);
            hit = default;
            if (!res.ok || res.t < 0 || res.t > maxDist) return false;
            hit.distance = res.t; hit.point = r.GetPoint(res.t);
            hit.normal = TransformNormal(res.n);
            hit.collider = this; hit.triangleIndex = res.tri;
            return true;
        }
        Vector3 TransformNormal(Vector3 n)
        {
            var m = transform.worldToLocalMatrix;
            // Normals go through the inverse transpose.
            return new Vector3(m.m00 * n.x + m.m10 * n.y + m.m20 * n.z, m.m01 * n.x + m.m11 * n.y + m.m21 * n.z, m.m02 * n.x + m.m12 * n.y + m.m22 * n.z).normalized;
        }
        protected Bounds WorldBoundsOf(Bounds lb)
        {
            var m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class PhysicMaterial : Object { public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness; }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => WorldBoundsOf(new Bounds(center, size));
        internal override bool Cast(Ray r, float maxDist, out RaycastHit hit) => LocalCast(r, maxDist, (o, d, m) =>
        {
            var b = new Bounds(center, size);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0; float sgn = 1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return (false, 0, default, -1); continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sgn = s; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return (false, 0, default, -1);
            }
            if (tmin < 0) return (false, 0, default, -1); // started inside: the engine reports no hit
            var n = Vector3.zero; n[axis] = sgn;
            return (true, tmin, n, -1);
        }, out hit);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => WorldBoundsOf(new Bounds(center, Vector3.one * radius * 2));
        internal override bool Cast(Ray r, float maxDist, out RaycastHit hit) => LocalCast(r, maxDist, (o, d, m) =>
        {
            var oc = o - center; float a = Vector3.Dot(d, d), b = 2 * Vector3.Dot(oc, d), c = Vector3.Dot(oc, oc) - radius * radius;
            float disc = b * b - 4 * a * c;
            if (disc < 0 || c < 0) return (false, 0, default, -1);
            float t = (-b - Mathf.Sqrt(disc)) / (2 * a);
            return (t >= 0, t, (o + d * t - center).normalized, -1);
        }, out hit);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get { var s = Vector3.one * radius * 2; s[direction] = Mathf.Max(height, radius * 2); return WorldBoundsOf(new Bounds(center, s)); }
        }
        internal override bool Cast(Ray r, float maxDist, out RaycastHit hit) => LocalCast(r, maxDist, (o, d, m) =>
        {
            var ax = Vector3.zero; ax[direction] = 1;
            float half = Mathf.Max(0, height * 0.5f - radius);
            return Capsule.Intersect(o, d, center - ax * half, center + ax * half, radius);
        }, out hit);
    }

    static class Capsule
    {
        // Ray against a capsule: the nearest of the cylinder and the two end spheres.
        public static (bool, float, Vector3, int) Intersect(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float best = float.PositiveInfinity; Vector3 bn = default;
            void Sphere(Vector3 c)
            {
                var oc = o - c; float A = Vector3.Dot(d, d), B = 2 * Vector3.Dot(oc, d), C = Vector3.Dot(oc, oc) - r * r;
                float disc = B * B - 4 * A * C;
                if (disc < 0 || A < 1e-12f) return;
                float t = (-B - Mathf.Sqrt(disc)) / (2 * A);
                if (t >= 0 && t < best) { best = t; bn = (o + d * t - c).normalized; }
            }
            Sphere(a); Sphere(b);
            var ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                var u = ab / len;
                var dp = d - u * Vector3.Dot(d, u); var op = (o - a) - u * Vector3.Dot(o - a, u);
                float A = Vector3.Dot(dp, dp), B = 2 * Vector3.Dot(op, dp), C = Vector3.Dot(op, op) - r * r;
                float disc = B * B - 4 * A * C;
                if (A > 1e-12f && disc >= 0)
                {
                    float t = (-B - Mathf.Sqrt(disc)) / (2 * A);
                    float s = Vector3.Dot(o + d * t - a, u);
                    if (t >= 0 && s >= 0 && s <= len && t < best) { best = t; var p = o + d * t; bn = (p - (a + u * s)).normalized; }
                }
            }
            return (best < float.PositiveInfinity, best, bn, -1);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// convex is never read, so a convex mesh is still cast one-sided against its triangles,
        /// unlike Unity, which uses the mesh's convex hull.
        /// </summary>
        public bool convex;
        public override Bounds bounds => sharedMesh != null ? WorldBoundsOf(sharedMesh.bounds) : base.bounds;
        // A mesh reaches into the box only where one of its triangles does (tested in the mesh's
        // own space, against the box's bounds there).
        internal override bool Overlaps(Bounds box)
        {
            if (sharedMesh == null || !bounds.Intersects(box)) return false;
            var inv = transform.worldToLocalMatrix;
            var lb = new Bounds(inv.MultiplyPoint3x4(box.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                lb.Encapsulate(inv.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            var v = sharedMesh.vertices; var t = sharedMesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
                if (TriangleBox(v[t[i]] - lb.center, v[t[i + 1]] - lb.center, v[t[i + 2]] - lb.center, lb.extents)) return true;
            return false;
        }

        // Separating axes: the box's three, the triangle's normal, and the nine cross products.
        static bool TriangleBox(Vector3 a, Vector3 b, Vector3 c, Vector3 h)
        {
            var edges = new[] { b - a, c - b, a - c };
            var axes = new List<Vector3> { Vector3.right, Vector3.up, Vector3.forward, Vector3.Cross(edges[0], edges[1]) };
            foreach (var e in edges) { axes.Add(Vector3.Cross(Vector3.right, e)); axes.Add(Vector3.Cross(Vector3.up, e)); axes.Add(Vector3.Cross(Vector3.forward, e)); }
            foreach (var ax in axes)
            {
                if (ax.sqrMagnitude < 1e-12f) continue;
                float pa = Vector3.Dot(a, ax), pb = Vector3.Dot(b, ax), pc = Vector3.Dot(c, ax);
                float r = h.x * Mathf.Abs(ax.x) + h.y * Mathf.Abs(ax.y) + h.z * Mathf.Abs(ax.z);
                if (Mathf.Min(pa, Mathf.Min(pb, pc)) > r || Mathf.Max(pa, Mathf.Max(pb, pc)) < -r) return false;
            }
            return true;
        }
        internal override bool Cast(Ray r, float maxDist, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null) return false;
            var v = sharedMesh.vertices; var tris = sharedMesh.triangles;
            return LocalCast(r, maxDist, (o, d, m) =>
            {
                float best = float.PositiveInfinity; Vector3 bn = default; int bt = -1;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var a = v[tris[i]]; var e1 = v[tris[i + 1]] - a; var e2 = v[tris[i + 2]] - a;
                    var p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p);
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float inv = 1f / det; var s = o - a;
                    float u = Vector3.Dot(s, p) * inv; if (u < 0 || u > 1) continue;
                    var q = Vector3.Cross(s, e1);
                    float w = Vector3.Dot(d, q) * inv; if (w < 0 || u + w > 1) continue;
                    float t = Vector3.Dot(e2, q) * inv;
                    if (t >= 0 && t < best)
                    {
                        var n = Vector3.Cross(e1, e2).normalized;
                        // Faces are hit from their front only, as the engine does for mesh colliders.
                        if (Vector3.Dot(n, d) > 0) continue;
                        best = t; bn = n; bt = i / 3;
                    }
                }
                return (best < float.PositiveInfinity, best, bn, bt);
            }, out hit);
        }
    }

    public class CharacterController : Collider
    {
        public float radius = 0.5f, height = 2f, slopeLimit = 45, stepOffset = 0.3f, skinWidth = 0.08f, minMoveDistance;
        public Vector3 center, velocity;
        public bool isGrounded;
        public bool detectCollisions = true;
        public override Bounds bounds => WorldBoundsOf(new Bounds(center, new Vector3(radius * 2, Mathf.Max(height, radius * 2), radius * 2)));
        internal override bool Cast(Ray r, float maxDist, out RaycastHit hit) => LocalCast(r, maxDist, (o, d, m) =>
        {
            float half = Mathf.Max(0, height * 0.5f - radius);
            return Capsule.Intersect(o, d, center - Vector3.up * half, center + Vector3.up * half, radius);
        }, out hit);
        /// <summary>
        /// Move only shifts the position and snaps to ground, so sideways and upward motion is
        /// never blocked. Sides and Above are never reported, and slopeLimit, skinWidth and
        /// minMoveDistance go unused. Unity resolves collisions along the whole move.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            var p = transform.position + motion;
            velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero;
            // Rests on the nearest ground below if there is any within a step, or within the
            // distance it fell.
            var foot = p + center - Vector3.up * (height * 0.5f);
            float drop = Mathf.Max(0f, -motion.y);
            // The controller's own capsule is not ground.
            var ground = Physics.RaycastAll(foot + Vector3.up * (stepOffset + 0.05f + drop), Vector3.down, stepOffset + 0.15f + drop, Physics.AllLayers, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider != this).OrderBy(h => h.distance).ToArray();
            isGrounded = ground.Length > 0;
            if (isGrounded) p.y = ground[0].point.y - center.y + height * 0.5f;
            transform.position = p;
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
        /// <summary>
        /// SimpleMove passes the y of speed straight through and adds no gravity, unlike Unity,
        /// which ignores the y velocity and applies gravity itself.
        /// </summary>
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return isGrounded; }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public Vector3 velocity, angularVelocity, centerOfMass;
        public float mass = 1, drag, angularDrag = 0.05f;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public void AddForce(Vector3 f) => velocity += f / mass * Time.fixedDeltaTime;
        /// <summary>
        /// ForceMode.Acceleration falls into the last branch and is divided by mass. In Unity,
        /// Acceleration ignores mass, so it adds f times the fixed step to velocity.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode m) => velocity += m == ForceMode.VelocityChange ? f : m == ForceMode.Impulse ? f / mass : f / mass * Time.fixedDeltaTime;
        public void Sleep() { velocity = Vector3.zero; }
        public void WakeUp() { }
        public bool IsSleeping() => velocity == Vector3.zero;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool autoSyncTransforms;
        public static int SyncCount;
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        /// <summary>
        /// SyncTransforms only counts its calls here, while Unity pushes pending transform changes
        /// into the physics scene.
        /// </summary>
        public static void SyncTransforms() => SyncCount++;
        public static bool GetIgnoreLayerCollision(int a, int b) => ignored.Contains((Math.Min(a, b), Math.Max(a, b)));
        public static void IgnoreLayerCollision(int a, int b, bool ig = true) { var k = (Math.Min(a, b), Math.Max(a, b)); if (ig) ignored.Add(k); else ignored.Remove(k); }

        // The colliders among the live objects, found again only when those change.
        static Collider[] known = new Collider[0];
        static int knownAt = -1;
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            if (knownAt != Object.Live.Version) { known = Object.Live.OfType<Collider>().ToArray(); knownAt = Object.Live.Version; }
            return known.Where(c => Object.Alive(c) && c.Queryable(mask, q) && Object.InScene(c));
        }

        public static RaycastHit[] RaycastAll(Ray r, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q))
            {
                // A ray that misses the collider's bounds misses the collider.
                var b = c.bounds; b.Expand(0.01f);
                if (!b.Contains(r.origin) && (!b.IntersectRay(r, out var d) || d > maxDist)) continue;
                if (c.Cast(r, maxDist, out var h)) l.Add(h);
            }
            // Hits are sorted nearest first here, whereas Unity gives RaycastAll results in no set
            // order.
            return l.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(new Ray(o, d), maxDist, mask, q);

        public static bool Raycast(Ray r, out RaycastHit hit, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(r, maxDist, mask, q);
            hit = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(o, d), out hit, maxDist, mask, q);
        public static bool Raycast(Vector3 o, Vector3 d, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(o, d), out _, maxDist, mask, q);
        public static bool Raycast(Ray r, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(r, out _, maxDist, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(a, b, out _, mask, q);

        // A swept sphere or capsule: rays from its core and from the rim across the sweep.
        static bool Sweep(Vector3 a, Vector3 b, float radius, Vector3 dir, out RaycastHit hit, float maxDist, int mask, QueryTriggerInteraction q)
        {
            // The sweep is approximated by 30 rays: five points along a to b times six offsets. A
            // thin collider lying between those rays is missed, unlike Unity, which sweeps the
            // exact shape.
            dir = dir.normalized;
            var side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var up2 = Vector3.Cross(side, dir).normalized;
            hit = default; bool any = false; float best = float.PositiveInfinity;
            var offsets = new[] { Vector3.zero, side * radius, -side * radius, up2 * radius, -up2 * radius, dir * radius };
            for (int k = 0; k <= 4; k++)
            {
                var c = Vector3.Lerp(a, b, k / 4f);
                foreach (var off in offsets)
                {
                    float back = off == dir * radius ? 0 : radius;
                    if (Raycast(c + off, dir, out var h, maxDist + back, mask, q))
                    {
                        float d = Mathf.Max(0, h.distance - back);
                        if (d < best) { best = d; hit = h; hit.distance = d; any = true; }
                    }
                }
            }
            return any && best <= maxDist;
        }
        public static bool SphereCast(Vector3 o, float r, Vector3 d, out RaycastHit hit, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Sweep(o, o, r, d, out hit, maxDist, mask, q);
        public static bool SphereCast(Ray ray, float r, out RaycastHit hit, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Sweep(ray.origin, ray.origin, r, ray.direction, out hit, maxDist, mask, q);
        public static bool CapsuleCast(Vector3 a, Vector3 b, float r, Vector3 d, out RaycastHit hit, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Sweep(a, b, r, d, out hit, maxDist, mask, q);
        public static bool CapsuleCast(Vector3 a, Vector3 b, float r, Vector3 d, float maxDist = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Sweep(a, b, r, d, out _, maxDist, mask, q);

        public static Collider[] OverlapBox(Vector3 c, Vector3 half, Quaternion rot = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var b = new Bounds(c, Vector3.zero);
            if (rot == default(Quaternion) && rot.w == 0) rot = Quaternion.identity;
            for (int i = 0; i < 8; i++) b.Encapsulate(c + rot * Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Colliders(mask, q).Where(x => x.Overlaps(b)).ToArray();
        }
        /// <summary>
        /// Except for mesh colliders, whether a collider counts depends on its world bounds box and
        /// not its shape. A sphere collider whose box corner is within r then counts as
        /// overlapping, unlike Unity, which tests the exact shapes.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 c, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Colliders(mask, q).Where(x => x.bounds.SqrDistance(c) <= r * r && x.Overlaps(new Bounds(c, Vector3.one * r * 2))).ToArray();
        public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(a, Vector3.one * r * 2);
            box.Encapsulate(new Bounds(b, Vector3.one * r * 2));
            return Colliders(mask, q).Where(x => Enumerable.Range(0, 5).Any(k => x.bounds.SqrDistance(Vector3.Lerp(a, b, k / 4f)) <= r * r) && x.Overlaps(box)).ToArray();
        }
        public static bool CheckSphere(Vector3 c, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(c, r, mask, q).Length > 0;
    }
}
