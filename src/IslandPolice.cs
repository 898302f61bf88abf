using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.AI;

namespace Breakwater;

/// <summary>
///     The island's police: one station building, cloned from the mainland
///     station, staffed by the island's own officers. They walk patrol routes
///     along the island's roads by shift, go back to their posts when a shift
///     ends, and are dispatched at the player when a pursuit runs on the island.
/// </summary>
public static partial class IslandPolice
{
    public static PoliceStation? Station;
    private static PoliceStation? mainland;
    private static GameObject? root;
    private static float next;
    private static bool ready;
    public static int Dispatches;
    public static int StationSwaps;

    /// <summary>
    ///     The island's own officers, taken off the mainland's pool.
    /// </summary>
    public static readonly List<PoliceOfficer> Moved = new();
    public static readonly List<FootPatrolRoute> Routes = new();
    /// <summary>
    /// Each plan entry is a route, its shift start and end in minutes past midnight (end may pass
    /// 1440), and its head count.
    /// </summary>
    private static readonly List<(FootPatrolRoute route, int start, int end, int heads)> plan = new();
    private static readonly Dictionary<FootPatrolRoute, PatrolGroup> groups = new();
    /// <summary>Where each island officer must sit when its watch is off.</summary>
    private static readonly List<Vector3> posts = new();
    /// <summary>The route each officer on a patrol is walking.</summary>
    private static readonly Dictionary<nint, FootPatrolRoute> assigned = new();
    /// <summary>
    /// This starts far in the past so the first dispatch is never held back by its own limit.
    /// </summary>
    private static float lastDispatch = -100f;
    public static string Report = "island police not set up";


    public static PoliceStation? Mainland => mainland;
    public static int OfficersOnIsland => Moved.Count;

    private static bool Anchor(JsonElement unit, string name, out Vector3 p, out float yaw)
    {
        p = Vector3.zero; yaw = 0;
        if (!unit.TryGetProperty("anchors", out var anchors) || anchors.ValueKind != JsonValueKind.Array) return false;
        foreach (var a in anchors.EnumerateArray())
            if (a.GetProperty("name").GetString() == name)
            {
                var op = a.GetProperty("position");
                p = Util.FromBlender(new Vector3(op[0].GetSingle(), op[1].GetSingle(), op[2].GetSingle()));
                yaw = a.TryGetProperty("yawDeg", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetSingle() : 0;
                return true;
            }
        return false;
    }

    public static void Setup(string islandDir)
    {
        Clear();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(islandDir, "properties.json")));
            if (!doc.RootElement.GetProperty("units").TryGetProperty("police", out var unit))
            { Report = "island police: no police unit in properties.json"; return; }
            if (!Anchor(unit, "interior_spawn", out var interior, out _) ||
                !Anchor(unit, "spawn", out var exterior, out _))
            { Report = "island police: the police unit has no spawn / interior_spawn"; return; }
            // Without an officer_spawn_1 anchor, the station's spawn point goes to the interior
            // spawn.
            if (!Anchor(unit, "officer_spawn_1", out var officerSpawn, out _)) officerSpawn = interior;

            var stations = PoliceStation.PoliceStations;
            if (stations == null || stations.Count == 0) { Report = "island police: no native station"; return; }
            // The mainland is whatever sits at index 0 when Setup runs.
            mainland = stations[0];

            // ---- the building: a separate copy of the mainland station --------
            var holder = new GameObject("BW holder (police)");
            // The clone is made under an inactive parent so its components stay dormant while it
            // is stripped and its lists replaced. They wake only when it is unparented below.
            holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(mainland.gameObject, holder.transform);
            go.name = "Breakwater Police Department";
            var station = go.GetComponent<PoliceStation>();

            // Only the spawn point, the doors and the entry point are kept;
            // every other child of the copy is destroyed.
            var spawnPoint = station.SpawnPoint;
            var keepers = new List<Transform>();
            if (spawnPoint != null) keepers.Add(spawnPoint);
            var doors = new List<StaticDoor>();
            foreach (var d in go.GetComponentsInChildren<StaticDoor>(true))
                { doors.Add(d); keepers.Add(d.transform); }
            var entry = go.transform.Find("EntryPoint");
            if (entry != null) keepers.Add(entry);
            // Keepers are lifted to direct children of the copy, keeping their world position.
            // Otherwise the sweep below would destroy them along with their old parents.
            foreach (var t in keepers) t.SetParent(go.transform, true);
            foreach (var d in doors)
            {
                // This walks backwards because DestroyImmediate removes the child at once and
                // shifts the later indices.
                for (var i = d.transform.childCount - 1; i >= 0; i--)
                {
                    var c = d.transform.GetChild(i);
                    if (c.name != "AccessPoint") UnityEngine.Object.DestroyImmediate(c.gameObject);
                }
                foreach (var c in d.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
                foreach (var c in d.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(c);
            }
            // the station's walls: its own interior shell and pieces
            for (var i = go.transform.childCount - 1; i >= 0; i--)
            {
                var c = go.transform.GetChild(i);
                if (!keepers.Contains(c)) UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            foreach (var comp in go.GetComponents<Component>())
            {
                if (comp == null) continue;
                // Components are matched by their Il2Cpp type name, because these types have no
                // managed wrapper here.
                var t = comp.GetIl2CppType().Name;
                if (t == "LODGroup" || t == "OptimizedColliderGroup" || t == "MaterialTag")
                    UnityEngine.Object.DestroyImmediate(comp);
            }
            foreach (var we in go.GetComponentsInChildren<WorldEnclosure>(true)) UnityEngine.Object.DestroyImmediate(we);
            // the copy's own lists, emptied of the mainland's cruisers and pool
            station.PoliceVehicles = new Il2CppReferenceArray<LandVehicle>(0);
            station.VehicleSpawnPoints = new Il2CppReferenceArray<Transform>(0);
            station.PossessedVehicleSpawnPoints = new Il2CppReferenceArray<Transform>(0);
            station.deployedVehicles = new Il2CppSystem.Collections.Generic.List<LandVehicle>();
            station.OfficerPool = new Il2CppSystem.Collections.Generic.List<PoliceOfficer>();
            // the station is a separate building with a guid of its own
            var guid = "b0e1a2c3-0000-4000-8000-0000000b01ce";
            station.BakedGUID = guid;
            station.BuildingName = "Breakwater Police Department";

            // ---- onto the island -----------------------------------------------
            go.transform.position = interior;
            go.transform.rotation = Quaternion.identity;
            if (station.SpawnPoint != null) station.SpawnPoint.position = officerSpawn;
            // outward from the interior spawn towards the front spawn, level
            var h = exterior - interior;
            h.y = 0f;
            // If the two spawns are under 0.1 m apart on the ground plane, the direction falls
            // back to world forward.
            h = h.sqrMagnitude > 0.01f ? h.normalized : Vector3.forward;
            if (entry != null) entry.position = exterior;
            // the doors stand in a row along the front
            for (var i = 0; i < doors.Count; i++)
            {
                doors[i].transform.rotation = Quaternion.LookRotation(h);
                // Each door sits 0.4 m in from the front spawn, spaced 1.1 m to the side: door 2
                // is 2.2 m over.
                doors[i].transform.position = exterior - h * 0.4f + Vector3.Cross(Vector3.up, h) * (i * 1.1f);
            }
            var doorArray = new Il2CppReferenceArray<StaticDoor>(doors.Count);
            for (var i = 0; i < doors.Count; i++)
            {
                doorArray[i] = doors[i];
                try { doors[i].Building = station; } catch { }
            }
            station.Doors = doorArray;
            // Unparenting makes the copy active with everything already stripped, moved and
            // re-listed. The holder is destroyed only after this, so the copy outlives it.
            go.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(holder);
            root = go;
            Station = station;
            try { station.SetGUID(Il2CppSystem.Guid.Parse(guid)); } catch (Exception e) { BreakwaterMod.Log.Warning($"police guid: {e.Message}"); }
            try { station.BuildingName = "Breakwater Police Department"; } catch { }

            // This records whether the copy registered itself in the station list once active, and
            // is shown in Report.
            var listed = PoliceStation.PoliceStations.Contains(station);
            // ---- the officers: off the mainland's own roster -------------------
            var pool = mainland.OfficerPool;
            var count = 0;
            var onNames = "";
            // The posts, sampled once onto the navmesh.
            var spotList = new List<Vector3>();
            for (var di = 1; di <= 4; di++)
                if (Anchor(unit, $"officer_spawn_{di}", out var sa, out _) &&
                    NavMesh.SamplePosition(sa, out var so, 1.5f, NavMesh.AllAreas))
                    spotList.Add(so.position);

            foreach (var o in IslandNpcs.Officers)
            {
                if (o == null) continue;
                try
                {
                    try
                    {
                        // Entries are matched by native pointer and removed back to front, so
                        // every entry for this officer leaves the mainland pool.
                        if (pool != null)
                            for (var i = pool.Count - 1; i >= 0; i--)
                                if (pool[i] != null && pool[i].Pointer == o.Pointer)
                                    pool.RemoveAt(i);
                    }
                    catch { }
                    try { if (o.isInBuilding) o.ExitBuilding(o.CurrentBuilding); } catch { }
                    try { o.Activate(); } catch { }
                    try { o.AutoDeactivate = false; o.SetVisible(true, false); } catch { }
                    Vector3 spot;
                    // The first two officers flank the front spawn, 1.5 m to either side. With no
                    // markers the rest continue outward: count 2 at -3 m, count 3 at +3 m, and so
                    // on.
                    if (count < 2 || spotList.Count == 0)
                        spot = exterior + Vector3.Cross(Vector3.up, h) * (1.5f * (count % 2 == 0 ? -1f : 1f) * (1 + count / 2));
                    else
                    {
                        // first lap: on the markers, then in a small ring around them
                        var lap = (count - 2) / spotList.Count;
                        var angle = lap * 2.1f;
                        spot = spotList[(count - 2) % spotList.Count] +
                               (lap == 0 ? Vector3.zero : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.85f);
                    }
                    // The navmesh point is used only if it is within 0.5 m of the front spawn's
                    // height. Otherwise the navmesh point nearest the front spawn is used. If
                    // neither is found, the raw spot stands.
                    if (NavMesh.SamplePosition(spot, out var hit, 1f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - exterior.y) < 0.5f)
                        spot = hit.position;
                    else if (NavMesh.SamplePosition(exterior, out hit, 1.5f, NavMesh.AllAreas))
                        spot = hit.position;
                    o.Movement.Warp(spot);
                    // posts[i] belongs to Moved[i]. Both are appended for the same officer, and
                    // the end-of-shift code looks a post up by the officer's index in Moved.
                    posts.Add(spot);
                    if (!station.OfficerPool.Contains(o)) station.OfficerPool.Add(o);
                    Moved.Add(o);
                    count++;
                    onNames += o.LastName + " ";
                }
                catch (Exception e) { BreakwaterMod.Log.Warning($"police officer: {e.Message}"); }
            }

            BuildRoutes(islandDir);
            ready = true;
            Report = $"island police: station '{station.BuildingName}' at {Util.V(exterior)} (listed {listed}, doors {doors.Count}), own officers {count} ({onNames.Trim()}), the mainland keeps its {pool?.Count} in the pool; patrol routes {Routes.Count}";
        }
        catch (Exception ex) { Report = $"island police: {ex.Message}"; BreakwaterMod.Log.Error("island police: " + ex); }
        BreakwaterMod.Log.Msg(Report);
    }

    /// <summary>
    ///     One patrol route per named road in island-people.json, with the shift
    ///     it is walked in. Update starts and stops them.
    /// </summary>
    private static void BuildRoutes(string islandDir)
    {
        var path = Path.Combine(islandDir, "island-people.json");
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // When each road is walked, in minutes past midnight, and by how many.
        var shifts = new Dictionary<string, (int start, int end, int heads)>
        {
            { "Breakwater Strip", (7 * 60, 23 * 60, 3) },
            { "Foundry Road", (17 * 60, 26 * 60, 2) },
            { "Cliff Road", (9 * 60, 17 * 60, 2) },
            { "Quay Street", (8 * 60, 18 * 60, 2) },
            { "Lantern Drive", (18 * 60, 27 * 60, 2) },
            { "Motel Mews", (10 * 60, 22 * 60, 2) },
            { "Dock Lane", (20 * 60, 29 * 60, 2) },
            { "North Crescent", (22 * 60, 30 * 60, 2) }
        };
        foreach (var road in doc.RootElement.GetProperty("roads").EnumerateArray())
        {
            var name = road.GetProperty("name").GetString()!;
            if (!shifts.TryGetValue(name, out var shift)) continue;
            var raw = new List<Vector3>();
            Vector3? prev = null;
            foreach (var p in road.GetProperty("points").EnumerateArray())
            {
                var v = new Vector3(p[0].GetSingle(), 0f, p[1].GetSingle());
                // the trace stores line vertices: each segment is cut into
                // steps of at most 14 m so a patrol follows the road's curve
                if (prev.HasValue)
                {
                    var seg = (v - prev.Value).magnitude;
                    // A 30 m segment gives k = 3 steps of 10 m, and a zero-length one gives k = 1.
                    // j starts at 1 so the previous vertex is not added twice.
                    var k = Mathf.Max(1, Mathf.CeilToInt(seg / 14f));
                    for (var j = 1; j <= k; j++) raw.Add(Vector3.Lerp(prev.Value, v, j / (float)k));
                }
                else raw.Add(v);
                prev = v;
            }
            // every point is pinned to the surface below it and then onto the navmesh
            var pts = new List<Vector3>();
            foreach (var r in raw)
            {
                // A ray cast from y 60 and 120 m long finds surfaces between y 60 and y -60.
                // Points with no hit are dropped from the route.
                if (!Physics.Raycast(new Vector3(r.x, 60f, r.z), Vector3.down, out var fh, 120f, IslandNpcs.GroundMask, QueryTriggerInteraction.Ignore)) continue;
                var at = fh.point.z > 300f ? IslandNpcs.OffRoad(fh.point) : fh.point;
                if (NavMesh.SamplePosition(at, out var hit, 3f, NavMesh.AllAreas) && fh.point.z > -100f)
                    pts.Add(hit.position);
            }
            // Roads left with fewer than 4 usable points get no route and never enter the plan.
            if (pts.Count < 4) continue;
            var holder = new GameObject($"Breakwater patrol {name}");
            // The holder stays inactive until Waypoints is assigned, so FootPatrolRoute's Awake
            // and OnEnable run with the waypoints in place.
            holder.SetActive(false);
            holder.transform.SetParent(root!.transform, false);
            var wps = new Il2CppReferenceArray<Transform>(pts.Count);
            for (var j = 0; j < pts.Count; j++)
            {
                var t = new GameObject($"Waypoint {j}").transform;
                t.SetParent(holder.transform, false);
                t.position = pts[j];
                wps[j] = t;
            }
            var route = holder.AddComponent<FootPatrolRoute>();
            route.RouteName = "Breakwater " + name;
            route.Waypoints = wps;
            route.StartWaypointIndex = 0;
            holder.SetActive(true);
            try { route.UpdateWaypoints(); } catch { }
            Routes.Add(route);
            plan.Add((route, shift.start, shift.end, shift.heads));
        }
    }

    /// <summary>
    ///     When set, the time of day in minutes past midnight used instead of
    ///     the game's clock.
    /// </summary>
    public static int ClockOverride = -1;

    private static int Now()
    {
        if (ClockOverride >= 0) return ClockOverride;
        // CurrentTime is read as hours times 100 plus minutes, so 1430 gives 14 * 60 + 30 = 870.
        // If the clock can't be read, noon (720) is used.
        try { var t = NetworkSingleton<TimeManager>.Instance.CurrentTime; return t / 100 * 60 + t % 100; }
        catch { return 720; }
    }

    /// <summary>
    ///     The routes now on patrol and how many officers walk each one.
    /// </summary>
    public static string PatrolReport = "";

    /// <summary>
    ///     Every two seconds: answer a pursuit on the island, then start and stop
    ///     the patrol groups with their shifts.
    /// </summary>
    public static void Update()
    {
        // Unscaled time keeps the two-second tick independent of the game's time scale.
        if (!ready || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 2f;
        try { OrderStations(); } catch { }
        try { AnswerOnIsland(); } catch { }
        var now = Now();
        var sb = new StringBuilder();
        foreach (var (route, start, end, heads) in plan)
        {
            // a shift running past midnight is read on the next day's clock
            var t = now < start && end > 1440 ? now + 1440 : now;
            var onShift = t >= start && t < end;
            groups.TryGetValue(route, out var group);
            if (onShift && group == null)
            {
                try
                {
                    group = new PatrolGroup(route);
                    var n = 0;
                    foreach (var o in Moved)
                    {
                        // The first free officers in Moved order are taken, up to heads. The group
                        // is stored only if someone joined, so an unstaffed shift is retried on
                        // the next tick.
                        if (n >= heads) break;
                        if (o == null || Busy(o) || Chasing(o)) continue;
                        try { if (o.isInBuilding) o.ExitBuilding(o.CurrentBuilding); } catch { }
                        try { o.Activate(); o.AutoDeactivate = false; } catch { }
                        o.StartFootPatrol(group, false);
                        assigned[o.Pointer] = route;
                        n++;
                    }
                    if (n > 0) groups[route] = group;
                }
                catch (Exception e) { sb.Append($" [{route.RouteName}: {e.Message}]"); }
            }
            else if (!onShift && group != null)
            {
                try { group.DisbandGroup(); } catch { }
                groups.Remove(route);
                // The keys are collected first because a Dictionary can't be changed while it is
                // being enumerated.
                var freed = new List<nint>();
                foreach (var kv in assigned)
                    if (kv.Value == route) freed.Add(kv.Key);
                foreach (var key in freed) assigned.Remove(key);
                // the shift is over: back to their posts, all but those chasing the player
                foreach (var o in Moved)
                    if (o != null && !Busy(o) && !Chasing(o))
                    {
                        var idx = Moved.IndexOf(o);
                        if (idx < posts.Count)
                            try { o.Movement.SetDestination(posts[idx]); } catch { }
                    }
            }
            if (groups.TryGetValue(route, out var active) && active != null)
                sb.Append($" [{route.RouteName}: {active.Members?.Count} on patrol]");
        }
        PatrolReport = sb.ToString();
    }

    /// <summary>
    ///     Whether the officer is walking one of the patrol routes.
    /// </summary>
    private static bool Busy(PoliceOfficer o) => assigned.ContainsKey(o.Pointer);

    /// <summary>
    ///     Whether the officer is in pursuit of the player, dispatched by AnswerOnIsland.
    /// </summary>
    private static bool Chasing(PoliceOfficer o) => o.PursuitBehaviour != null && o.PursuitBehaviour.Enabled;

    /// <summary>
    ///     Keep the station with the man: index 0 is the one the pursuit logic
    ///     dispatches from.
    /// </summary>
    private static void OrderStations()
    {
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        var list = PoliceStation.PoliceStations;
        if (player == null || Station == null || mainland == null || list == null || list.Count < 2) return;
        var want = IslandRegion.OnIsland(player.transform.position) ? Station : mainland;
        // Stations are compared by native pointer, since the wrappers can differ for the same
        // object.
        if (list[0] != null && list[0].Pointer == want.Pointer) return;
        // A swap moves the wanted station to index 0 and keeps every other entry in the list.
        for (var i = 1; i < list.Count; i++)
            if (list[i] != null && list[i].Pointer == want.Pointer)
            {
                var front = list[0];
                list[0] = list[i];
                list[i] = front;
                StationSwaps++;
                return;
            }
    }

    /// <summary>
    ///     A pursuit on the island is answered by the island's own officers: the
    ///     patrols are stood down and as many officers as the pursuit level are
    ///     dispatched from the island station, at most once every 30 seconds.
    /// </summary>
    private static void AnswerOnIsland()
    {
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        if (player == null || Station == null) return;
        var here = player.transform.position;
        // Pursuits are answered only within 260 m on the ground plane of x 40, z 410.
        if (new Vector2(here.x - 40f, here.z - 410f).magnitude > 260f) return;
        PlayerCrimeData.EPursuitLevel level;
        try { level = player.CrimeData.CurrentPursuitLevel; }
        catch { return; }
        // There are two limits: this class's own 30 s, and the station's TimeSinceLastDispatch
        // when it can be read. lastDispatch starts at -100, so the first pursuit is never held
        // back.
        if (level == PlayerCrimeData.EPursuitLevel.None || Time.unscaledTime - lastDispatch < 30f) return;
        try { if (Station.TimeSinceLastDispatch < 30f) return; }
        catch { }
        // The pursuit level's numeric value, kept at 1 or more and no higher than the number of
        // island officers.
        var heads = Mathf.Clamp((int)level, 1, OfficersOnIsland);
        // stand the patrols down first
        foreach (var o in Moved)
            if (o != null && Busy(o))
            {
                // Once any officer is on patrol, every group is disbanded and all assignments are
                // dropped, not only that officer's.
                foreach (var kv in new List<KeyValuePair<FootPatrolRoute, PatrolGroup>>(groups))
                { try { kv.Value.DisbandGroup(); } catch { } }
                groups.Clear();
                assigned.Clear();
                break;
            }
        // The officers are put back in the island pool because Dispatch draws from it.
        foreach (var o in Moved)
            if (o != null && !Station.OfficerPool.Contains(o)) Station.OfficerPool.Add(o);
        try
        {
            Station.Dispatch(heads, player, PoliceStation.EDispatchType.OnFoot, false);
            lastDispatch = Time.unscaledTime;
            Dispatches++;
            BreakwaterMod.Log.Msg($"island police: {heads} officers dispatched to the player (pursuit {level})");
        }
        catch (Exception e) { BreakwaterMod.Log.Warning($"island dispatch: {e.Message}"); }
    }
}
