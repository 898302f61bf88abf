/*
 * Turns each unit of an island's properties.json into a working game Property: Build clones the
 * Storage Unit, or the Laundromat for a business, under an inactive holder, sets its code, price,
 * spawn points, sale sign, light switch and tile grids, then unparents it and repairs its grids in
 * AfterAwake. Build also sets LightGate as the indoor light gate, adds the buyable units to the
 * realtor's dialogue, and starts a coroutine that network-spawns units and switches once this game
 * is the server. PlaceSwitches later moves each switch onto a wall by the unit's door or arrival
 * point. Grid and choice GUIDs are MD5-derived from ids, so every client computes the same values.
 * All state is static and lasts until the next Build or OnMainSceneUnloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.Tiles;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Breakwater;

// Custom properties: each unit becomes a game Property with tile grids, a sale sign and a light switch.
public static class Properties
{
    /// <summary>
    /// Filled by Build in the JSON's order, minus skipped ids; Find, UnitAt, PlaceSwitches,
    /// AddToRealtor and the spawn coroutine all walk it.
    /// </summary>
    public static readonly List<Unit> Units = new();
    // piece names that nobody may own yet
    public static readonly Dictionary<string, string> NotBuilt = new();
    /// <summary>
    /// Ids that Build never builds; their reason text is copied into NotBuilt.
    /// </summary>
    private static readonly Dictionary<string, string> Held = new()
    {
        ["pump"] = "for sale only after the Low Tide takeover (story)",
        ["illegal-goods-warehouse"] = "no price set",
    };
    /// <summary>
    /// Log text, overwritten at the end of Build and reset by OnMainSceneUnloaded.
    /// </summary>
    public static string Report = "properties not built";
    public static string RealtorReport = "realtor not touched";
    public static string SpawnReport = "not spawned yet";
    /// <summary>
    /// Switches whose NetworkObject is spawned at the end of SpawnWhenServer; Build resets it to 0.
    /// </summary>
    public static int SwitchesSpawned;

    /// <summary>
    /// Inactive parent for the templates and for each fresh copy, so none of them wakes while it is
    /// being edited.
    /// </summary>
    private static GameObject holder;
    private static ModularSwitch switchTemplate;
    private static GameObject signTemplate;
    /// <summary>
    /// Height of the Storage Unit's sign above the ground found under it; 0 when it has no sign or
    /// no ground lies within 5 m.
    /// </summary>
    private static float signHeight;
    /// <summary>
    /// Never built as a unit of its own; its grids and volume are merged into RoofOwner's unit.
    /// </summary>
    private const string RoofUnit = "signal-roof";
    private const string RoofOwner = "signal-penthouse";
    /// <summary>
    /// Layer mask passed to every raycast that looks for a wall for a switch.
    /// </summary>
    internal const int WallMask = -526545;

    /// <summary>
    /// One built property: the native Property and root object, anchor positions read from the
    /// JSON, the grids, interior volumes and light switch.
    /// </summary>
    public class Unit
    {
        public string id, code, name, kind;
        public float price, launder;
        public int staff;
        public bool business, ownedByDefault;
        public Il2CppScheduleOne.Property.Property prop;
        public GameObject root;
        public Vector3 interiorSpawn;
        public Vector3 signGround;
        public Vector3 signFacing;
        public Vector3 outsideSpawn;     // entrance marker; hasOutside false = none
        public bool hasSign, hasOutside;
        /// <summary>
        /// The tile count is the number of '#' characters laid by BuildGrids; AfterAwake compares
        /// the grid's live tile list against it.
        /// </summary>
        public readonly List<(string gameName, int tiles, Il2CppScheduleOne.Tiles.Grid grid, string guid)> grids = new();
        public string signReport = "";
        public ModularSwitch sw;
        public Vector3 switchNormal;
        public string switchReport = "switch not placed";
        public readonly List<(Vector3 min, Vector3 max)> bounds = new(); // interior volumes for UnitAt
    }

    // piece GameObject name -> game property name
    private static readonly Dictionary<string, string> GameName = new()
    {
        ["signal-penthouse"] = "Breakwater One Penthouse",
        ["scamazon-house"] = "Scamazon Starter House",
        ["procurement"] = "Scamazon",
    };

    /// <summary>
    /// Only hyphens are removed and case is kept, so "signal-penthouse" becomes
    /// "bw_signalpenthouse".
    /// </summary>
    public static string CodeOf(string id) => "bw_" + id.Replace("-", "");

    /// <summary>
    /// Linear search; returns the first unit with that id, or null.
    /// </summary>
    public static Unit Find(string id)
    {
        foreach (var u in Units)
            if (u.id == id) return u;
        return null;
    }

    /// <summary>
    /// False when the id is unknown or the unit has no native Property.
    /// </summary>
    public static bool IsOwned(string id)
    {
        var u = Find(id);
        return u?.prop != null && u.prop.IsOwned;
    }

    // Identical across every client: derived, not Guid.NewGuid()
    private static string GuidFor(string a, string b)
    {
        // Hashes "breakwater:a:b", so the same pair always yields the same string and different
        // pairs differ by hash.
        using var md5 = System.Security.Cryptography.MD5.Create();
        var h = md5.ComputeHash(Encoding.UTF8.GetBytes("breakwater:" + a + ":" + b));
        // Bytes 6 and 8 get fixed high bits before the 16 bytes become a Guid.
        h[6] = (byte)((h[6] & 0x0f) | 0x40);
        h[8] = (byte)((h[8] & 0x3f) | 0x80);
        return new Guid(h).ToString();
    }

    /// <summary>
    /// Needs an array of at least three numbers; anything else throws.
    /// </summary>
    private static Vector3 V3(JsonElement a) => Util.FromBlender(new Vector3(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle()));

    /// <summary>
    /// Yaw is measured from +X toward +Z: 0 degrees looks along +X, 90 along +Z.
    /// </summary>
    private static Quaternion Facing(float yawDeg)
    {
        var a = yawDeg * Mathf.Deg2Rad;
        return Quaternion.LookRotation(new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)));
    }

    /// <summary>
    /// Finds the first anchor with that name; yaw falls back to 0 when "yawDeg" is absent or not a
    /// number. If there is no match, p stays zero and the result is false. An anchor without a
    /// "name" throws.
    /// </summary>
    private static bool Anchor(JsonElement unit, string name, out Vector3 p, out float yaw)
    {
        p = Vector3.zero; yaw = 0;
        if (!unit.TryGetProperty("anchors", out var anchors) || anchors.ValueKind != JsonValueKind.Array) return false;
        foreach (var o in anchors.EnumerateArray())
            if (o.GetProperty("name").GetString() == name)
            {
                p = V3(o.GetProperty("position"));
                yaw = o.TryGetProperty("yawDeg", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetSingle() : 0;
                return true;
            }
        return false;
    }

    /// <summary>
    /// Optional fields: 0 or "" when the element is not an object, the key is missing or the value
    /// has the wrong type.
    /// </summary>
    private static float Num(JsonElement o, string key) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0;
    private static string Str(JsonElement o, string key) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Looks the code up in the game's static property list; null if the list is null or nothing
    /// matches.
    /// </summary>
    private static Il2CppScheduleOne.Property.Property Native(string code)
    {
        var all = Il2CppScheduleOne.Property.Property.Properties;
        if (all != null) foreach (var p in all)
            if (p != null && p.PropertyCode == code) return p;
        return null;
    }

    /// <summary>
    /// The child is parented first and then given world values, so the position and rotation are
    /// world space whatever the parent's transform.
    /// </summary>
    private static Transform Child(Transform parent, string name, Vector3 world, Quaternion rot)
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false);
        go.transform.position = world; go.transform.rotation = rot;
        return go.transform;
    }

    // A piece's interior volume, when it has one
    private static void ReadBounds(JsonElement el, List<(Vector3 min, Vector3 max)> boundsList)
    {
        // Only an array of exactly two corners is read; UnitAt treats the first as min and the
        // second as max.
        if (el.TryGetProperty("bounds", out var b) && b.ValueKind == JsonValueKind.Array && b.GetArrayLength() == 2)
            boundsList.Add((V3(b[0]), V3(b[1])));
    }

    // One grid per entry of "grids": a copy of the template grid, a tile for each '#' in its rows
    private static void BuildGrids(JsonElement el, string prefix, Unit unit, GameObject root, Transform gridTemplate, Transform tileTemplate,
        Il2CppScheduleOne.Property.Property owner, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid> gridList)
    {
        // A unit without a "grids" array gets no grids.
        if (!el.TryGetProperty("grids", out var grids) || grids.ValueKind != JsonValueKind.Array) return;
        foreach (var g in grids.EnumerateArray())
        {
            // The prefix is "roof " for the roof terrace, which keeps its grid names and GUIDs
            // apart from the penthouse's own.
            var name = prefix + g.GetProperty("name").GetString();
            var go = Object.Instantiate(gridTemplate.gameObject, root.transform);
            go.name = "Grid " + name;
            var grid = go.GetComponent<Il2CppScheduleOne.Tiles.Grid>();
            var yAxis = g.GetProperty("yAxis");
            go.transform.position = V3(g.GetProperty("origin"));
            // The two yAxis numbers are used as world X and Z directly, without Util.FromBlender,
            // and become the grid's forward direction.
            go.transform.rotation = Quaternion.LookRotation(new Vector3(yAxis[0].GetSingle(), 0, yAxis[1].GetSingle()), Vector3.up);
            var tiles = new Il2CppSystem.Collections.Generic.List<Tile>();
            var pairs = new Il2CppSystem.Collections.Generic.List<CoordinateTilePair>();
            // y goes up for every row, empty ones included, so a tile's y is always its row index.
            int y = 0, count = 0;
            foreach (var row in g.GetProperty("rows").EnumerateArray())
            {
                var s = row.GetString();
                for (int x = 0; x < s.Length; x++)
                {
                    if (s[x] != '#') continue;
                    var tgo = Object.Instantiate(tileTemplate.gameObject, go.transform);
                    tgo.name = $"Grid [{x},{y}]";
                    // Tiles are 0.5 m apart: column 3 of row 2 sits at local (1.5, 0, 1.0).
                    tgo.transform.localPosition = new Vector3(0.5f * x, 0, 0.5f * y);
                    tgo.transform.localRotation = Quaternion.identity;
                    var tile = tgo.GetComponent<Tile>();
                    tile.x = x; tile.y = y; tile.OwnerGrid = grid;
                    tiles.Add(tile);
                    var pair = new CoordinateTilePair();
                    pair.coord = new Coordinate(x, y);
                    pair.tile = tile;
                    pairs.Add(pair);
                    count++;
                }
                y++;
            }
            // Seeded with the unit id and the full grid name, so the GUID is stable across clients
            // and sessions.
            var guid = GuidFor(unit.id, name);
            grid.Tiles = tiles;
            grid.CoordinateTilePairs = pairs;
            // The owner is the Property these grids belong to, and gridList is that Property's
            // Grids, so the roof's grids join the penthouse.
            grid._parentProperty = owner;
            grid._guid = guid;
            gridList.Add(grid);
            unit.grids.Add((name, count, grid, guid));
        }
    }

    // After a unit's Awake: tile lists, coordinate maps, GUIDs and sizes of its grids.
    private static void AfterAwake(Unit unit, StringBuilder sb)
    {
        if (unit.hasSign && unit.prop.ForSaleSign != null)
            unit.signReport = $"sign {signHeight:F2} m over the ground like the Storage Unit's";
        foreach (var (name, expected, grid, guid) in unit.grids)
        {
            // -1 means the grid had no tile list.
            var before = grid.Tiles?.Count ?? -1;
            if (grid.Tiles != null && grid.Tiles.Count != expected) // inherited template tiles, dedupe by instance
            {
                // Keeps the first reference to each native tile and drops nulls; a list of 12
                // entries holding 6 tiles twice shrinks to 6.
                var seen = new HashSet<IntPtr>();
                var keep = new Il2CppSystem.Collections.Generic.List<Tile>();
                foreach (var t in grid.Tiles) if (t != null && seen.Add(t.Pointer)) keep.Add(t);
                grid.Tiles = keep;
            }
            var lookup = -1;
            try
            {
                var map = grid._coordinateToTile;
                // The coordinate map is rebuilt only when it is missing or holds fewer entries
                // than tiles laid.
                if (map == null || map.Count < expected) grid.ProcessCoordinateDataPairs();
                lookup = grid._coordinateToTile?.Count ?? -1;
            }
            catch (Exception ex) { sb.Append($" [{name}: coordinates {ex.Message}]"); }
            // Each failing step is noted in the report, and the remaining steps and grids still
            // run.
            try { grid.SetGUID(Il2CppSystem.Guid.Parse(guid)); } catch (Exception ex) { sb.Append($" [{name}: guid {ex.Message}]"); }
            try { grid.SetGridSize(); } catch { }
            // The report line shows the tile list before and after dedupe, the map size and the
            // grid's size, for comparison with the tiles laid.
            sb.Append($" | grid {name}: {expected} tiles (list {before}->{grid.Tiles?.Count}, map {lookup}, {grid.Width}x{grid.Height})");
        }
    }

    // Spawns the units and their switches on the server; guests get them from the host
    private static IEnumerator SpawnWhenServer()
    {
        // Waits up to 120 s of real time for a server or client to start; a game that is neither
        // after that counts as a guest.
        float t0 = Time.realtimeSinceStartup;
        while (!InstanceFinder.IsServer && !InstanceFinder.IsClient && Time.realtimeSinceStartup - t0 < 120) yield return null;
        if (!InstanceFinder.IsServer) { SpawnReport = "guest - the host's game spawns the properties"; BreakwaterMod.Log.Msg("properties: " + SpawnReport); yield break; }
        int spawned = 0, pending = 0; string errs = "";
        foreach (var u in Units)
        {
            if (u.root == null) continue;
            // Spawns the root only when its NetworkObject is not spawned yet; only the first line
            // of an error message is kept.
            try { if (!u.prop.NetworkObject.IsSpawned) InstanceFinder.ServerManager.Spawn(u.root, null, default); }
            catch (Exception ex) { var m = ex.Message; int nl = m.IndexOf('\n'); errs += $" [{u.id}: {(nl > 0 ? m[..nl] : m)}]"; }
            // A unit whose state can't be read counts as pending.
            try { if (u.prop.NetworkObject.IsSpawned) spawned++; else pending++; } catch { pending++; }
        }
        SpawnReport = $"spawned {spawned} of {spawned + pending} after {Time.realtimeSinceStartup - t0:F1} s{errs}";
        // Two seconds pass before the switches; a switch is spawned only when its unit's
        // NetworkObject is already spawned.
        yield return Util.Wait(2f);
        int sw = 0, swOk = 0;
        foreach (var u in Units)
        {
            if (u.sw == null) continue;
            sw++;
            try
            {
                var no = u.sw.GetComponent<NetworkObject>();
                if (no != null && !no.IsSpawned && u.prop.NetworkObject.IsSpawned)
                    InstanceFinder.ServerManager.Spawn(u.sw.gameObject, null, default);
                if (no != null && no.IsSpawned) swOk++;
            }
            catch (Exception ex) { if (errs.Length < 300) errs += $" [switch {u.id}: {ex.Message.Split('\n')[0]}]"; }
            // One frame passes between switches.
            yield return null;
        }
        SwitchesSpawned = swOk;
        SpawnReport += $"; light switches on the network {swOk} of {sw}";
        BreakwaterMod.Log.Msg("properties: " + SpawnReport);
    }

    /// <summary>
    /// Returns the first unit, in Units order, with a volume that holds p once grown by margin on
    /// every side; the bounds are strict. With a volume spanning x 0 to 10 and the default 0.2, x =
    /// 10.1 is inside and x = 10.2 is not.
    /// </summary>
    public static Unit UnitAt(Vector3 p, float margin = 0.2f)
    {
        foreach (var u in Units)
            foreach (var (min, max) in u.bounds)
                if (p.x > min.x - margin && p.x < max.x + margin && p.y > min.y - margin && p.y < max.y + margin && p.z > min.z - margin && p.z < max.z + margin) return u;
        return null;
    }

    private static readonly Dictionary<int, Unit> gateCache = new(); // Light instance -> containing unit (null = outside)
    /// <summary>
    /// A null light counts as lit. Each light's unit is looked up once and cached by instance id; a
    /// light outside every unit, or in a unit without a switch, stays lit, and otherwise it follows
    /// the switch.
    /// </summary>
    private static bool LightGate(Light l)
    {
        if (l == null) return true;
        var key = l.GetInstanceID();
        if (!gateCache.TryGetValue(key, out var u)) { u = UnitAt(l.transform.position); gateCache[key] = u; }
        return u == null || u.sw == null || u.sw.isOn;
    }

    // Light switches: the model's front face from its mesh bounds, then the wall beside each
    // unit's outside door (latch side first, then hinge side), falling back to the wall
    // nearest the arrival point.
    private static int frontAxis = 2; // 0 = local X, 2 = local Z
    /// <summary>
    /// Together with frontAxis, says which local direction the switch model faces; LearnFront sets
    /// both once.
    /// </summary>
    private static float frontSign = 1f;
    public static string SwitchModel = "";
    public static string SwitchReport = "light switches not placed";
    private static bool frontKnown;
    /// <summary>
    /// Runs once, on the first switch given. It maps the 8 corners of each mesh's bounds into
    /// switch space and takes their overall box. The thinner of X and Z is the wall normal, and the
    /// box centre's side picks the sign. Extents 0.08 x 0.12 x 0.02 with centre z -0.01 give local
    /// -Z.
    /// </summary>
    private static void LearnFront(ModularSwitch sw)
    {
        if (frontKnown || sw == null) return;
        var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        bool any = false;
        foreach (var mf in sw.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf == null || mf.sharedMesh == null) continue;
            // switch-local bounds from the mesh corners
            var b = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick min or max on X, Y and Z, so the loop visits all 8
                // corners.
                var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                var q = sw.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                min = Vector3.Min(min, q); max = Vector3.Max(max, q); any = true;
            }
        }
        if (!any) return;
        var e = max - min;
        var c = (min + max) * 0.5f;
        frontAxis = e.x < e.z ? 0 : 2;           // thin axis is the wall normal
        // Centres within 2 mm of zero, or on the positive side, count as +.
        frontSign = (frontAxis == 0 ? c.x : c.z) < -0.002f ? -1f : 1f;
        frontKnown = true;
        SwitchModel = $"switch model {e.x:F3} x {e.y:F3} x {e.z:F3} m, centre {c.x:F3},{c.y:F3},{c.z:F3}, faces local {(frontSign > 0 ? "+" : "-")}{(frontAxis == 0 ? "X" : "Z")}";
    }

    /// <summary>
    /// Flattens the normal, then turns the switch so its learned front points along it: for a
    /// Z-front model +Z maps to n (or -Z to n), and for an X-front model a 90 degree yaw is added.
    /// </summary>
    private static Quaternion WallRotation(Vector3 n)
    {
        n.y = 0; n.Normalize();
        var q = Quaternion.LookRotation(n, Vector3.up);
        if (frontAxis == 2) return frontSign > 0 ? q : Quaternion.LookRotation(-n, Vector3.up);
        return q * Quaternion.Euler(0, frontSign > 0 ? -90f : 90f, 0); // face along wall -> local Z
    }

    /// <summary>
    /// True when the collider is a door leaf or lies under one; such hits are rejected, so a switch
    /// never goes on a door.
    /// </summary>
    private static bool IsLeaf(Collider c)
    {
        if (c == null) return false;
        foreach (var leaf in Doors.Leaves())
            if (leaf != null && (c.transform == leaf || c.transform.IsChildOf(leaf))) return true;
        return false;
    }

    /// <summary>
    /// Only doors whose centre lies within 1 m of this unit's volumes are candidates, and the one
    /// nearest the outside spawn wins. A unit without an outside anchor goes straight to the wall
    /// search from its arrival point.
    /// </summary>
    public static void PlaceSwitches()
    {
        int placed = 0;
        foreach (var u in Units)
        {
            if (u.sw == null) { u.switchReport = "no switch"; continue; }
            LearnFront(u.sw);
            // the outside door nearest the unit's entrance marker
            (string Name, Vector3 Hinge, Vector3 Centre, Vector3 Normal) best = default;
            float bestSq = float.MaxValue;
            bool any = false;
            if (u.hasOutside)
                foreach ((string Name, Vector3 Hinge, Vector3 Centre, Vector3 Normal) cand in Doors.AllWithHinge())
                    if (ReferenceEquals(UnitAt(cand.Centre, 1f), u))
                    {
                        var d = cand.Centre - u.outsideSpawn;
                        var sq = d.sqrMagnitude;
                        if (sq < bestSq) { bestSq = sq; best = cand; any = true; }
                    }
            bool ok = false;
            if (any)
            {
                var c = best.Centre; var n = best.Normal; n.y = 0; n.Normalize();
                // Picks the side of the door plane where the interior spawn lies, so inward points
                // into the unit.
                float inSign = Vector3.Dot(u.interiorSpawn - c, n) >= 0 ? 1f : -1f;
                var inward = n * inSign;
                var along = c - best.Hinge; along.y = 0;
                // half is the horizontal hinge-to-centre distance, half the door's width. It is
                // clamped at 1 cm before dividing.
                float half = along.magnitude; along /= Mathf.Max(half, 0.01f);
                // The floor is taken as 1.07 m under the door centre, so the probe height floorY +
                // 1.2 sits 0.13 m above the centre.
                float floorY = c.y - 1.07f;
                foreach (var sign in new[] { 1f, -1f })
                {
                    // The probe stands 0.32 m beyond the door edge and 0.6 m inside. With half
                    // 0.45 it is 0.77 m from the centre along the wall.
                    var o = c + along * sign * (half + 0.32f) + inward * 0.6f; o.y = floorY + 1.2f;
                    bool blocked = false;
                    foreach ((string Name, Vector3 Hinge, Vector3 Centre, Vector3 Normal) x in Doors.AllWithHinge())
                    {
                        if (x.Name == best.Name) continue;
                        var d = x.Centre - o; d.y = 0;
                        // Another door whose centre is within half + 0.45 m of the probe
                        // horizontally and within 0.5 m in height rules this side out.
                        if (d.magnitude < half + 0.45f && Mathf.Abs(x.Centre.y - c.y) < 0.5f) blocked = true;
                    }
                    // Casts 1 m back out toward the wall; the hit must face inward within about 45
                    // degrees (dot above 0.7) and must not be a door leaf.
                    if (blocked || !Physics.Raycast(o, -inward, out var hit, 1f, WallMask, QueryTriggerInteraction.Ignore)) continue;
                    if (Vector3.Dot(hit.normal, inward) <= 0.7f || IsLeaf(hit.collider)) continue;
                    u.sw.transform.rotation = WallRotation(hit.normal);
                    // Set 4 mm off the surface along the normal.
                    u.sw.transform.position = hit.point + hit.normal * 0.004f;
                    u.switchNormal = hit.normal;
                    u.switchReport = $"by the door '{best.Name}' ({(sign > 0 ? "latch" : "hinge")} side) at {Util.V(u.sw.transform.position)}";
                    ok = true; break;
                }
            }
            if (!ok) // wall nearest the arrival point
            {
                // Sixteen horizontal rays, 22.5 degrees apart, from 1.2 m above the arrival point,
                // each up to 4 m. The nearest hit with a near-horizontal normal (|y| under 0.3)
                // wins.
                var o = u.interiorSpawn + Vector3.up * 1.2f;
                var bestHit = default(RaycastHit); float bestDist = float.MaxValue;
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    if (Physics.Raycast(o, d, out var hit, 4f, WallMask, QueryTriggerInteraction.Ignore) && hit.distance < bestDist && Mathf.Abs(hit.normal.y) < 0.3f) { bestDist = hit.distance; bestHit = hit; }
                }
                // Any hit is within 4 m, so bestDist below 100 means some ray found a wall.
                if (bestDist < 100f)
                {
                    u.sw.transform.rotation = WallRotation(bestHit.normal);
                    u.sw.transform.position = bestHit.point + bestHit.normal * 0.004f;
                    u.switchNormal = bestHit.normal;
                    u.switchReport = $"on the wall nearest the arrival point ({bestDist:F1} m) at {Util.V(u.sw.transform.position)}";
                    ok = true;
                }
                else u.switchReport = "no wall found near the interior spawn";
            }
            if (ok) placed++;
        }
        // Emptied so that each light's unit is looked up afresh on its next gate call.
        gateCache.Clear();
        NightLights.Refresh();
        SwitchReport = $"light switches: {placed} of {Units.Count} placed; {SwitchModel}";
        BreakwaterMod.Log.Msg(SwitchReport);
    }

    // "Realtor_SellProperty": one choice per purchasable unit, inserted before the last
    // choice and linked to the node the existing choices confirm with. Choice GUIDs are
    // derived so every client agrees.
    private static void AddToRealtor()
    {
        // Captured by both local functions, which are called only after the search below has
        // assigned it.
        Il2CppScheduleOne.Dialogue.Conversation conv = null;
        // Returns the target node of the first labelled choice that has a link; null when none has
        // one.
        string Target(Il2CppScheduleOne.Dialogue.DialogueNodeData node)
        {
            foreach (var ch in node.choices)
                if (!string.IsNullOrEmpty(ch.ChoiceLabel))
                {
                    var link = conv.GetLink(ch.Guid);
                    if (link != null) return link.TargetNodeGuid;
                }
            return null;
        }
        bool Insert(Il2CppScheduleOne.Dialogue.DialogueNodeData node, string target, Unit u)
        {
            // A unit whose code is already a choice label is skipped, so the same choice is never
            // added twice.
            if (node.choices.Any(c => c.ChoiceLabel == u.code)) return false;
            var arr = node.choices; int n = arr.Length;
            // The new choice is a copy of the node's first choice, with a derived GUID, the unit
            // code as label and its own text.
            var ch = arr[0].GetCopy();
            ch.Guid = GuidFor("realtor", u.code);
            ch.ChoiceLabel = u.code;
            // ", Breakwater" is added unless the name already contains that word; the "<PRICE>"
            // token stays in the text as written.
            ch.ChoiceText = u.name + (u.name.Contains("Breakwater") ? "" : ", Breakwater") + " (<PRICE>)";
            var outArr = new Il2CppReferenceArray<Il2CppScheduleOne.Dialogue.DialogueChoiceData>(n + 1);
            int last = n - 1;
            // Copies the choices, putting the new one just before the last: [A, B, C] becomes [A,
            // B, new, C].
            for (int i = 0, o = 0; i < n; i++) { if (i == last) outArr[o++] = ch; outArr[o++] = arr[i]; }
            node.choices = outArr;
            // The link sends the new choice to the same node the existing choices lead to.
            var link = new Il2CppScheduleOne.Dialogue.NodeLinkData();
            link.BaseDialogueOrBranchNodeGuid = node.Guid;
            link.BaseChoiceOrOptionGUID = ch.Guid;
            link.TargetNodeGuid = target;
            conv.NodeLinks.Add(link);
            return true;
        }
        foreach (var c in UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Dialogue.Conversation>())
            if (c != null && c.name == "Realtor_SellProperty") conv = c;
        if (conv == null) { RealtorReport = "realtor conversation not found"; return; }
        var property = conv.GetDialogueNodeByLabel("PROPERTY_CHOICE");
        var business = conv.GetDialogueNodeByLabel("BUSINESS_CHOICE");
        if (property == null || business == null) { RealtorReport = "realtor nodes not found"; return; }
        var propTarget = Target(property);
        var bizTarget = Target(business);
        if (propTarget == null || bizTarget == null) { RealtorReport = "realtor confirmation links not found"; return; }
        int added = 0;
        foreach (var u in Units)
        {
            // Units owned from the start, or with no positive price, get no choice.
            if (u.ownedByDefault || u.price <= 0) continue;
            // businesses go to BUSINESS_CHOICE, the rest to PROPERTY_CHOICE
            var (node, target) = u.business ? (business, bizTarget) : (property, propTarget);
            if (Insert(node, target, u)) added++;
        }
        RealtorReport = $"realtor: {added} choices added (property list {property.choices.Length}, business list {business.choices.Length})";
    }

    public static void OnMainSceneUnloaded()
    {
        // Units, the gate cache and Report are cleared, and the indoor gate is removed; NotBuilt
        // and the other reports keep their values.
        Blunder.Clear(); Scamazon.Clear();
        Units.Clear(); gateCache.Clear();
        NightLights.IndoorGate = null; Report = "properties not built";
    }

    // Each unit of properties.json becomes a copy of the game's Storage Unit (or of the Laundromat
    // for a business), stripped of its contents, with its own grids, bounds, sale sign and light
    // switch. The copies wake outside the holder, join the game's property lists and the realtor's
    // lists, and are spawned on the server.
    public static void Build(string islandDir)
    {
        // Resets all shared state, so a second Build starts empty.
        Units.Clear(); NotBuilt.Clear(); gateCache.Clear();
        SpawnReport = "not spawned yet"; SwitchesSpawned = 0;
        var file = System.IO.Path.Combine(islandDir, "properties.json");
        if (!System.IO.File.Exists(file)) { Report = "properties: no properties.json"; BreakwaterMod.Log.Msg(Report); return; }
        var su = Native("storageunit");
        var shop = Native("laundromat");
        // Both the grid and tile templates come from the Storage Unit's first grid, so a first
        // grid with at least one tile is required.
        if (su == null || su.Grids == null || su.Grids.Count == 0 || su.Grids[0].Tiles.Count == 0)
        { Report = "properties: the game's Storage Unit (with a grid) was not found"; BreakwaterMod.Log.Msg(Report); return; }
        // The Laundromat is used only if it is a Business; without it, every business unit is
        // skipped.
        if (shop?.TryCast<Il2CppScheduleOne.Property.Business>() == null) shop = null;

        // The templates wait under an inactive holder, so nothing of them wakes.
        holder = new GameObject("BW property templates");
        holder.SetActive(false);
        var gridTemplate = Object.Instantiate(su.Grids[0].gameObject, holder.transform).transform;
        var tileTemplate = Object.Instantiate(su.Grids[0].Tiles[0].gameObject, holder.transform).transform;
        // The grid copy keeps none of the Storage Unit's tiles; BuildGrids lays its own.
        for (int i = gridTemplate.childCount - 1; i >= 0; i--)
            if (gridTemplate.GetChild(i).GetComponent<Tile>() != null) Object.DestroyImmediate(gridTemplate.GetChild(i).gameObject);
        // The first ModularSwitch under the Storage Unit, inactive ones included; with none, units
        // get no switch.
        var suSwitch = su.GetComponentInChildren<ModularSwitch>(true);
        switchTemplate = suSwitch != null ? Object.Instantiate(suSwitch.gameObject, holder.transform).GetComponent<ModularSwitch>() : null;
        signTemplate = su.ForSaleSign != null ? Object.Instantiate(su.ForSaleSign, holder.transform) : null;
        signHeight = 0;
        // Casts down from 1 m above the sign, up to 5 m: a sign at y 3.4 over ground at 2.0 gives
        // 1.4 m.
        if (su.ForSaleSign != null && Physics.Raycast(su.ForSaleSign.transform.position + Vector3.up, Vector3.down, out var ground, 5f))
            signHeight = su.ForSaleSign.transform.position.y - ground.point.y;
        // Layer of the Storage Unit's bounding box, or 0 without one; the units' trigger boxes use
        // it.
        int boundsLayer = su.BoundingBox != null ? su.BoundingBox.gameObject.layer : 0;

        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(file));
        var units = doc.RootElement.GetProperty("units");
        var sb = new StringBuilder();
        foreach (var entry in units.EnumerateObject())
        {
            var id = entry.Name; var el = entry.Value;
            // The roof is handled after every unit is built, because it needs its owner.
            if (id == RoofUnit) continue;
            if (Held.TryGetValue(id, out var why)) { NotBuilt[id] = why; continue; }
            var code = CodeOf(id);
            // An id whose code already names a game property is skipped.
            if (Native(code) != null) { NotBuilt[id] = "the game already has a property " + code; continue; }
            bool business = el.TryGetProperty("business", out var b) && b.ValueKind == JsonValueKind.True;
            if (business && shop == null) { NotBuilt[id] = "no business of the game's to copy"; continue; }
            var u = new Unit
            {
                id = id, code = code, kind = Str(el, "kind"),
                name = GameName.TryGetValue(id, out var gn) ? gn : Str(el, "name"),
                price = Num(el, "price"), launder = Num(el, "launder"), staff = (int)Num(el, "staff"),
                business = business,
                ownedByDefault = el.TryGetProperty("ownedByDefault", out var o) && o.ValueKind == JsonValueKind.True,
            };
            // Without an "interior_spawn" anchor, the root, spawn point and switch all start at
            // the world origin.
            Anchor(el, "interior_spawn", out u.interiorSpawn, out var inYaw);
            u.hasOutside = Anchor(el, "spawn", out u.outsideSpawn, out var outYaw);
            u.hasSign = Anchor(el, "sign", out u.signGround, out var signYaw);
            u.signFacing = Facing(signYaw) * Vector3.forward;

            // The copy, parked in the holder while it is stripped and renamed
            var src = business ? shop : su;
            var go = Object.Instantiate(src.gameObject, holder.transform);
            go.name = id;
            // Every child of the copy is destroyed before any field is set, so only the root's
            // components are left.
            for (int i = go.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            go.transform.position = u.interiorSpawn; go.transform.rotation = Quaternion.identity;
            var p = go.GetComponent<Il2CppScheduleOne.Property.Property>();
            p.propertyCode = code; p.propertyName = u.name; p.Price = u.price;
            p.EmployeeCapacity = u.staff; p.OwnedByDefault = u.ownedByDefault;
            var biz = p.TryCast<Il2CppScheduleOne.Property.Business>();
            if (biz != null) biz.LaunderCapacity = u.launder;
            p.InteriorSpawnPoint = Child(go.transform, "InteriorSpawnPoint", u.interiorSpawn, Facing(inYaw));
            // Without an outside anchor, the player and NPC spawn points are the interior spawn
            // point.
            p.SpawnPoint = u.hasOutside ? Child(go.transform, "SpawnPoint", u.outsideSpawn, Facing(outYaw)) : p.InteriorSpawnPoint;
            p.NPCSpawnPoint = p.SpawnPoint;
            // No "poi" anchor means no point of interest.
            p.PoI = Anchor(el, "poi", out var poi, out var poiYaw) ? Child(go.transform, "PoI", poi, Facing(poiYaw)).gameObject : null;
            p.ListingPoster = null; p.Container = null;
            p.ForSaleSign = null;
            if (u.hasSign && signTemplate != null)
            {
                var sign = Object.Instantiate(signTemplate, go.transform);
                sign.name = "ForSaleSign";
                // Raised by the measured height, so the sign stands as high above its ground
                // anchor as the Storage Unit's does.
                sign.transform.position = u.signGround + Vector3.up * signHeight;
                sign.transform.rotation = Facing(signYaw);
                p.ForSaleSign = sign;
            }
            if (switchTemplate != null)
            {
                var sgo = Object.Instantiate(switchTemplate.gameObject, go.transform);
                sgo.name = "Light switch";
                // A starting spot only; PlaceSwitches moves it to a wall.
                sgo.transform.position = u.interiorSpawn + Vector3.up * 1.2f;
                u.sw = sgo.GetComponent<ModularSwitch>();
            }
            // A fresh list, so the copy holds only the grids BuildGrids lays.
            p.Grids = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid>();
            BuildGrids(el, "", u, go, gridTemplate, tileTemplate, p, p.Grids);
            ReadBounds(el, u.bounds);
            u.prop = p; u.root = go;
            Units.Add(u);
        }

        // The roof terrace is the penthouse's: its grids and its volume go to that unit.
        var roofOwner = Find(RoofOwner);
        if (units.TryGetProperty(RoofUnit, out var roof))
        {
            // The roof's reason is recorded only when the JSON has a roof entry.
            if (roofOwner == null) NotBuilt[RoofUnit] = RoofOwner + " is not built";
            else
            {
                // The roof's grids go under the penthouse's root and into its Grids list, with
                // GUIDs seeded by the penthouse's id.
                BuildGrids(roof, "roof ", roofOwner, roofOwner.root, gridTemplate, tileTemplate, roofOwner.prop, roofOwner.prop.Grids);
                ReadBounds(roof, roofOwner.bounds);
            }
        }

        foreach (var u in Units)
        {
            var boxes = new List<BoxCollider>();
            foreach (var (min, max) in u.bounds)
            {
                // One trigger box per volume, centred on it and sized max - min; the first becomes
                // the Property's BoundingBox.
                var box = Child(u.root.transform, "BoundingBox", (min + max) * 0.5f, Quaternion.identity).gameObject.AddComponent<BoxCollider>();
                box.gameObject.layer = boundsLayer;
                box.size = max - min; box.isTrigger = true;
                boxes.Add(box);
            }
            u.prop.BoundingBox = boxes.Count > 0 ? boxes[0] : null;
            u.prop.propertyBoundsColliders = boxes.ToArray();
            // Out of the holder: the copy wakes and joins the game's property lists.
            u.root.transform.SetParent(null, true);
            sb.Append($"\n  {u.id} '{u.name}' ({u.code}, {u.kind}{(u.business ? $", business laundering ${u.launder:N0}" : "")}) ${u.price:N0}, {u.bounds.Count} volumes{(u.hasSign ? "" : ", no sign")}");
            // Called straight after unparenting, once the copy has woken.
            AfterAwake(u, sb);
            if (u.signReport.Length > 0) sb.Append(" | " + u.signReport);
        }

        // From here on, lights inside units follow their unit's switch.
        NightLights.IndoorGate = LightGate;
        AddToRealtor();
        // The spawn waits in a coroutine, because the network may not be running yet.
        MelonLoader.MelonCoroutines.Start(SpawnWhenServer());
        Report = $"properties: {Units.Count} units built from the Storage Unit{(shop != null ? " and the " + shop.PropertyName : "")}"
            + (NotBuilt.Count > 0 ? $"; not built: {string.Join(", ", NotBuilt.Keys)}" : "") + sb;
        BreakwaterMod.Log.Msg(Report);
        BreakwaterMod.Log.Msg(RealtorReport);
        // Failures in either setup are logged and not rethrown, so Build still returns normally.
        try { Blunder.Setup(islandDir); } catch (Exception ex) { BreakwaterMod.Log.Error("blunder: " + ex); }
        try { Scamazon.Setup(islandDir); } catch (Exception ex) { BreakwaterMod.Log.Error("scamazon: " + ex); }
    }
}
