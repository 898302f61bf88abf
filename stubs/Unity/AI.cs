// Stand-in for the Unity engine (UnityEngine.AI, Unity.AI.Navigation): a plain navmesh. Sampling
// finds the point itself. A path is straight, and complete only where the navmesh joins its two ends:
// each built source is a box (its bounds, clipped to the build's bounds), boxes of one navmesh that
// touch are joined, a link joins the boxes at its two ends, and the points that no box holds are
// joined to each other only. Data, links and their instances are valid handles; a NavMeshSurface adds
// its data until it is destroyed. Agents walk straight at their speed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID;
        public int areaMask;
    }

    public class NavMeshPath
    {
        internal Vector3[] pts = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])pts.Clone();
        public int GetCornersNonAlloc(Vector3[] r) { int n = Math.Min(r.Length, pts.Length); Array.Copy(pts, r, n); return n; }
        public void ClearCorners() { pts = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
        public float agentRadius, agentHeight, agentSlope, agentClimb, voxelSize, tileSize, minRegionArea;
        public bool overrideVoxelSize, overrideTileSize;
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape;
        public Vector3 size;
        public Matrix4x4 transform;
        public Object sourceObject;
        public Component component;
        public int area;
    }

    public struct NavMeshBuildMarkup
    {
        public Transform root;
        public bool ignoreFromBuild, overrideArea;
        public int area;
    }

    public class NavMeshData : Object
    {
        internal Bounds[] pieces = new Bounds[0];
        public Bounds sourceBounds;
        public int SourceCount;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.data.ContainsKey(id);
        public void Remove() => NavMesh.RemoveNavMeshData(this);
        public Object owner { get; set; }
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition, endPosition;
        public float width, costModifier;
        public bool bidirectional;
        public int area, agentTypeID;
    }

    public struct NavMeshLinkInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.links.ContainsKey(id);
        public void Remove() => NavMesh.RemoveLink(this);
        public Object owner { get; set; }
    }

    public struct OffMeshLinkData
    {
        public Vector3 startPos, endPos;
        public bool valid, activated;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly Dictionary<int, NavMeshData> data = new Dictionary<int, NavMeshData>();
        internal static readonly Dictionary<int, NavMeshLinkData> links = new Dictionary<int, NavMeshLinkData>();
        static int nextId = 1;
        static readonly string[] areaNames = { "Walkable", "Not Walkable", "Jump", "Road", "Path" };
        static readonly float[] areaCost = { 1, 1, 2, 1, 1 };
        static readonly NavMeshBuildSettings[] settings =
        {
            new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45, agentClimb = 0.75f, voxelSize = 0.1666667f },
        };

        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Every sample hits at p itself with distance 0, whatever maxDistance and areaMask
            // are; Unity returns false when no navmesh lies within maxDistance and otherwise gives
            // the nearest navmesh point.
            hit = new NavMeshHit { position = p, normal = Vector3.up, distance = 0, hit = true, mask = 1 };
            return true;
        }
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter f) => SamplePosition(p, out hit, maxDistance, f.areaMask);

        /// <summary>
        /// Always returns true and ignores areaMask; corners are both ends when joined, else only
        /// a, whereas Unity returns false when no path at all is found and ends a partial path at
        /// the nearest reachable point.
        /// </summary>
        public static bool CalculatePath(Vector3 a, Vector3 b, int areaMask, NavMeshPath path)
        {
            bool joined = Joined(a, b);
            path.pts = joined ? new[] { a, b } : new[] { a };
            path.status = joined ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // Box 0 stands for the points that no box holds; boxes 1.. are the built ones, with the
        // navmesh each belongs to.
        static List<(Bounds box, NavMeshData of)> boxes;
        static int[] joins;
        static int Root(int i) { while (joins[i] != i) i = joins[i] = joins[joins[i]]; return i; }
        static void Join(int i, int j) => joins[Root(i)] = Root(j);
        static IEnumerable<int> Holding(Vector3 p, float reach)
        {
            bool any = false;
            for (int i = 1; i < boxes.Count; i++)
            {
                var b = boxes[i].box; b.Expand(new Vector3(reach, 2f, reach));
                if (b.Contains(p)) { any = true; yield return Root(i); }
            }
            if (!any) yield return Root(0);
        }

        static bool Joined(Vector3 a, Vector3 b)
        {
            if (boxes == null)
            {
                boxes = new List<(Bounds, NavMeshData)> { default };
                foreach (var d in data.Values) boxes.AddRange(d.pieces.Select(p => (p, d)));
                joins = Enumerable.Range(0, boxes.Count).ToArray();
                for (int i = 1; i < boxes.Count; i++)
                {
                    var bi = boxes[i].box; bi.Expand(new Vector3(0.5f, 0.75f, 0.5f));
                    for (int j = i + 1; j < boxes.Count; j++) if (boxes[j].of == boxes[i].of && bi.Intersects(boxes[j].box)) Join(i, j);
                }
                foreach (var l in links.Values)
                    foreach (int s in Holding(l.startPosition, l.width / 2).ToList())
                        foreach (int e in Holding(l.endPosition, l.width / 2).ToList()) Join(s, e);
            }
            var at = Holding(a, 1f).ToList();
            return Holding(b, 1f).Any(at.Contains);
        }
        public static bool CalculatePath(Vector3 a, Vector3 b, NavMeshQueryFilter f, NavMeshPath path) => CalculatePath(a, b, f.areaMask, path);

        /// <summary>
        /// Raycast never reports a hit, where Unity returns true when the line leaves the navmesh;
        /// FindClosestEdge below gives p itself rather than the nearest edge.
        /// </summary>
        public static bool Raycast(Vector3 a, Vector3 b, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = b, normal = Vector3.up, hit = false }; return false; }
        public static bool FindClosestEdge(Vector3 p, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = p, hit = true }; return true; }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData d) { int id = nextId++; data[id] = d; boxes = null; return new NavMeshDataInstance { id = id }; }
        /// <summary>
        /// Position and rotation are ignored here and in the AddLink overload, while Unity places
        /// the data or link by them.
        /// </summary>
        public static NavMeshDataInstance AddNavMeshData(NavMeshData d, Vector3 p, Quaternion r) => AddNavMeshData(d);
        public static void RemoveNavMeshData(NavMeshDataInstance i) { data.Remove(i.id); boxes = null; }
        public static NavMeshLinkInstance AddLink(NavMeshLinkData d) { int id = nextId++; links[id] = d; boxes = null; return new NavMeshLinkInstance { id = id }; }
        public static NavMeshLinkInstance AddLink(NavMeshLinkData d, Vector3 p, Quaternion r) => AddLink(d);
        public static void RemoveLink(NavMeshLinkInstance i) { links.Remove(i.id); boxes = null; }
        public static int LinkCount => links.Count;

        public static int GetSettingsCount() => settings.Length;
        public static NavMeshBuildSettings GetSettingsByIndex(int i) => settings[i];
        public static NavMeshBuildSettings GetSettingsByID(int id) => settings.FirstOrDefault(s => s.agentTypeID == id);
        public static string GetSettingsNameFromID(int id) => id == 0 ? "Humanoid" : null;
        public static int GetAreaFromName(string n) => Array.IndexOf(areaNames, n);
        public static float GetAreaCost(int a) => a >= 0 && a < areaCost.Length ? areaCost[a] : 1;
        public static void SetAreaCost(int a, float c) { if (a >= 0 && a < areaCost.Length) areaCost[a] = c; }
        public static float avoidancePredictionTime = 2;
        public static int pathfindingIterationsPerFrame = 100;
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// The settings s play no part, whereas Unity builds with the agent radius, height, slope
        /// and climb they hold.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings s, Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> sources, Bounds b, Vector3 p, Quaternion r)
        {
            var pieces = new List<Bounds>();
            foreach (var src in sources.ToArray())
            {
                if (src.shape == NavMeshBuildSourceShape.ModifierBox) continue;
                var local = src.shape == NavMeshBuildSourceShape.Mesh ? (src.sourceObject as Mesh)?.bounds ?? default : new Bounds(Vector3.zero, src.size);
                var w = new Bounds(src.transform.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(src.transform.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                if (!w.Intersects(b)) continue;
                w.SetMinMax(Vector3.Max(w.min, b.min), Vector3.Min(w.max, b.max));
                pieces.Add(w);
            }
            return new NavMeshData { sourceBounds = b, SourceCount = sources.Count, position = p, rotation = r, pieces = pieces.ToArray() };
        }

        public static void CollectSources(Transform root, int mask, NavMeshCollectGeometry geom, int defaultArea,
            Il2CppSystem.Collections.Generic.List<NavMeshBuildMarkup> markups, Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> results)
        {
            results.Clear();
            var skip = markups.Where(m => m.ignoreFromBuild && m.root != null).Select(m => m.root).ToList();
            foreach (var c in root.GetComponentsInChildren<Collider>(false))
            {
                // geom is ignored, so colliders are taken even for RenderMeshes, where Unity reads
                // render meshes; a markup's overrideArea is not applied.
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0) continue;
                if (skip.Any(s => c.transform.IsChildOf(s))) continue;
                var src = new NavMeshBuildSource { component = c, transform = c.transform.localToWorldMatrix, area = defaultArea };
                if (c is MeshCollider mc) { src.shape = NavMeshBuildSourceShape.Mesh; src.sourceObject = mc.sharedMesh; }
                else if (c is BoxCollider bc) { src.shape = NavMeshBuildSourceShape.Box; src.size = bc.size; src.transform = c.transform.localToWorldMatrix * Matrix4x4.Translate(bc.center); }
                else { src.shape = NavMeshBuildSourceShape.Capsule; src.size = c.bounds.size; }
                results.Add(src);
            }
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, angularSpeed = 120, acceleration = 8, stoppingDistance, radius = 0.5f, height = 2, baseOffset;
        public int areaMask = NavMesh.AllAreas, agentTypeID, avoidancePriority = 50;
        public bool autoBraking = true, autoRepath = true, autoTraverseOffMeshLink = true, updatePosition = true, updateRotation = true, updateUpAxis = true;
        public bool isStopped;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public Vector3 velocity;
        Vector3 dest;
        bool hasDest;
        public OffMeshLinkData currentOffMeshLinkData;
        public bool isOnOffMeshLink;
        public NavMeshPath path = new NavMeshPath();
        internal static readonly List<NavMeshAgent> All = new List<NavMeshAgent>();
        internal override void Added() => All.Add(this);
        protected internal override void OnCloned(Object original) => All.Add(this);
        protected internal override void OnDestroyed() => All.Remove(this);
        /// <summary>The engine's navigation step for every agent.</summary>
        public static void StepAll(float dt) { foreach (var a in All.ToArray()) a.Step(dt); }

        /// <summary>
        /// isOnNavMesh checks only that the agent is active, pathPending is always false and
        /// pathStatus is complete for any destination; Unity consults the navmesh and the computed
        /// path.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool pathPending => false;
        public bool hasPath => hasDest;
        public NavMeshPathStatus pathStatus => hasDest ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        public Vector3 destination { get => hasDest ? dest : transform.position; set => SetDestination(value); }
        /// <summary>
        /// Setting nextPosition does nothing, where Unity moves the agent's simulated position.
        /// </summary>
        public Vector3 nextPosition { get => transform.position; set { } }
        public Vector3 steeringTarget => destination;
        public float remainingDistance => hasDest ? Vector3.Distance(transform.position, dest) : 0;
        /// <summary>
        /// Always returns true, while Unity returns false when the agent is not on a navmesh.
        /// </summary>
        public bool SetDestination(Vector3 d) { dest = d; hasDest = true; NavMesh.CalculatePath(transform.position, d, areaMask, path); return true; }
        public void ResetPath() { hasDest = false; path.ClearCorners(); }
        public bool Warp(Vector3 p) { transform.position = p; ResetPath(); return true; }
        public void Move(Vector3 offset) => transform.position += offset;
        public void CompleteOffMeshLink() { isOnOffMeshLink = false; }
        public bool CalculatePath(Vector3 t, NavMeshPath p) => NavMesh.CalculatePath(transform.position, t, areaMask, p);

        /// <summary>The agent's own step: straight toward the destination at its speed.</summary>
        public void Step(float dt)
        {
            if (!hasDest || isStopped || isOnOffMeshLink || !isActiveAndEnabled) { velocity = Vector3.zero; return; }
            var p = transform.position; var to = dest - p;
            float d = to.magnitude;
            if (d <= Mathf.Max(stoppingDistance, 0.05f)) { velocity = Vector3.zero; return; }
            // Acceleration, angular speed and the path's corners play no part; Unity accelerates
            // and steers along the corners.
            var step = to / d * Mathf.Min(d, speed * dt);
            velocity = dt > 0 ? step / dt : Vector3.zero;
            transform.position = p + step;
            if (updateRotation && new Vector3(step.x, 0, step.z).sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(new Vector3(step.x, 0, step.z));
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving;
        public Vector3 center, size = Vector3.one;
        public float radius = 0.5f, height = 2;
    }

    public class OffMeshLink : Behaviour
    {
        public Transform startTransform, endTransform;
        public bool biDirectional = true, activated = true;
    }
}

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All, Volume, Children }

    public class NavMeshSurface : UnityEngine.Behaviour
    {
        public int agentTypeID;
        public CollectObjects collectObjects;
        public UnityEngine.LayerMask layerMask = -1;
        public UnityEngine.AI.NavMeshCollectGeometry useGeometry;
        public UnityEngine.AI.NavMeshData navMeshData;
        UnityEngine.AI.NavMeshDataInstance added;
        public void AddData() { RemoveData(); if (navMeshData != null) added = UnityEngine.AI.NavMesh.AddNavMeshData(navMeshData); }
        public void RemoveData() { if (added.valid) added.Remove(); added = default; }
        protected internal override void OnDestroyed() => RemoveData();
    }

    /// <summary>
    /// Unlike Unity's component, which adds its link to the navmesh when enabled, this one adds
    /// none; links exist only through NavMesh.AddLink.
    /// </summary>
    public class NavMeshLink : UnityEngine.Behaviour
    {
        public UnityEngine.Vector3 startPoint, endPoint;
        public float width;
        public bool bidirectional = true;
        public int area, agentTypeID;
    }
}
