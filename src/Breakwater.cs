/*
 * Keeps players off Breakwater Island until a saved "bridge repaired" flag is set, and builds
 * extra graffiti walls from a JSON list. Gate.Update runs per frame: it re-reads the flags from
 * NativeState, keeps the bridge span and blockers in step with them, and either teleports a player
 * inside the island box back to the bridge head or, once the bridge is repaired, records the first
 * visit. Graffiti.Build clones a game spray wall for each listed spot, sizes and places the
 * copies, and moves them into the main scene. It then starts a coroutine that, on the host, spawns
 * the copies on the network and adds them to the graffiti manager's list. OnMainSceneLoaded must
 * run before Update so the region and the cached state start fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;

namespace Breakwater;

/// <summary>
/// The gate. While the bridge isn't repaired, a player who walks into the island's region is put back at the bridge head.
/// Once the bridge is repaired, the first visit marks the island as discovered and announces it.
/// The flags live in the save's native variables (NativeState).
/// </summary>
public static class Gate
{
    /// <summary>
    /// The island is a box in X and Z only; Y is never tested. With the defaults, minZ equals maxZ,
    /// so Inside matches almost nothing until region.json supplies bounds.
    /// </summary>
    public class Region
    {
        /// <summary>
        /// Read as [x, y, z], so it needs at least three entries; while it is null, Update never
        /// returns the player.
        /// </summary>
        public float[] safePoint { get; set; } // fallback: the point on the bridge side to return the player to
        public float minX { get; set; } = -9999f;
        public float maxX { get; set; } = 9999f;
        public float minZ { get; set; } = 99999f;
        public float maxZ { get; set; } = 99999f;
        /// <summary>
        /// Degrees about the Y axis, used as the player's facing after a return.
        /// </summary>
        public float safeYaw { get; set; } = 180f;
    }
    /// <summary>
    /// Cached flags, rewritten by Refresh and replaced by Reset.
    /// </summary>
    public class View
    {
        public bool bridgeRepaired;
        public bool discovered;
    }

    public static View S = new();
    public static Region R = new();
    /// <summary>
    /// cooldown holds the unscaled time before which no further return happens; nextBlockerCheck
    /// limits EnforceBlockers to one call per second.
    /// </summary>
    static float cooldown;
    static float nextBlockerCheck;
    /// <summary>
    /// Count of returns since the last Reset; LastReturn describes the latest one.
    /// </summary>
    public static int Returns;
    public static string LastReturn = "";
    /// <summary>
    /// Unlocks the gate without a repaired bridge, but discovery still needs the real repaired
    /// flag.
    /// </summary>
    public static bool DevBypass;
    /// <summary>
    /// Also stops Update from writing the discovered variable while a test value is forced.
    /// </summary>
    public static int TestDiscovered = -1; // -1 = real; 0/1 forces a copy for screenshots

    /// <summary>
    /// A missing region.json keeps the current R; a parse failure is logged and also keeps it.
    /// Reset then runs in either case.
    /// </summary>
    public static void OnMainSceneLoaded()
    {
        try
        {
            var p = Path.Combine(BreakwaterMod.Dir, "island", "region.json");
            if (File.Exists(p)) R = JsonSerializer.Deserialize<Region>(File.ReadAllText(p));
        }
        catch (Exception e) { BreakwaterMod.Log.Warning("region.json: " + e.Message); }
        Reset();
    }
    /// <summary>
    /// The cooldown is left alone, so a pending one still applies after a reset.
    /// </summary>
    public static void Reset() { S = new View(); Returns = 0; readySince = -1f; NativeState.Reset(); }

    // True only once the game is loaded and the native variables have been restored this session, after a two-second settle; false between loads.
    static float readySince = -1f;
    /// <summary>
    /// S is filled as soon as the variables are restored, but true is returned only once they have
    /// stayed ready for more than two seconds. Example: ready first at t=10, Refresh returns false
    /// until after t=12.
    /// </summary>
    static bool Refresh()
    {
        var lm = Singleton<LoadManager>.Instance;
        // Any failed check clears readySince, so the two-second settle starts over on the next
        // success.
        if (lm == null || !lm.IsGameLoaded || !NativeState.TryRestore() || !NativeState.Ready)
        {
            readySince = -1f;
            return false;
        }
        if (readySince < 0f) readySince = Time.unscaledTime;
        S.bridgeRepaired = NativeState.Get("Breakwater_Bridge_Repaired");
        S.discovered = NativeState.Get("Breakwater_Island_Discovered");
        if (TestDiscovered >= 0) S.discovered = TestDiscovered == 1;
        return Time.unscaledTime - readySince > 2f;
    }
    public static void EnsureFresh() { Refresh(); }

    public static string StatePathPublic() => "native variable Breakwater_Bridge_Repaired";
    /// <summary>
    /// The variable is written first, re-read into S, and only then is the bridge span shown or
    /// hidden to match.
    /// </summary>
    public static void SetRepaired(bool v)
    {
        NativeState.Set("Breakwater_Bridge_Repaired", v);
        Refresh();
        Bridge.Apply(v);
    }

    /// <summary>
    /// Bounds are inclusive on both ends.
    /// </summary>
    public static bool Inside(Vector3 p)
        => p.x >= R.minX && p.x <= R.maxX && p.z >= R.minZ && p.z <= R.maxZ;
    public static bool Locked => !S.bridgeRepaired && !DevBypass;

    // Put the player just off the bridge head. Raycast finds the deck thereabouts; fall back to the region's recorded point.
    static Vector3 SafePoint()
    {
        // Casts straight down 20 units from y=14 on every layer except 4, 6 and 11, ignoring
        // triggers. A hit counts only above y=8 and puts the player 0.1 above it; otherwise the
        // recorded safePoint is used, which Update has already checked is not null.
        if (Physics.Raycast(new Vector3(-15.5f, 14f, 136f), Vector3.down, out var h, 20f, ~((1 << 4) | (1 << 6) | (1 << 11)), QueryTriggerInteraction.Ignore)
            && h.point.y > 8f)
            return h.point + Vector3.up * 0.1f;
        return new Vector3(R.safePoint[0], R.safePoint[1], R.safePoint[2]);
    }

    public static void Update()
    {
        var pl = Player.Local;
        if (pl == null) return;

        // Re-read every frame, so the bridge and the gate follow the restored variables.
        bool refreshed = Refresh();
        // Runs before the settle test, because Refresh has already filled S even when it returns
        // false.
        if (Bridge.Span != null && Bridge.Span.activeSelf != S.bridgeRepaired) Bridge.Apply(S.bridgeRepaired);
        // Blockers are enforced only after the settle and at most once per second.
        if (refreshed && Time.unscaledTime >= nextBlockerCheck)
        {
            nextBlockerCheck = Time.unscaledTime + 1f;
            Bridge.EnforceBlockers(!S.bridgeRepaired);
        }
        // Nothing is gated until the flags have settled, so a loading save never triggers a
        // return.
        if (!refreshed) return;
        var p = pl.transform.position;
        if (!Inside(p)) return;

        // Unlocked either by a real repair or by DevBypass.
        if (!Locked)
        {
            // Needs the real repaired flag and no test override; since the variable is saved, this
            // runs once per save.
            if (!S.discovered && S.bridgeRepaired && TestDiscovered < 0)
            {
                NativeState.Set("Breakwater_Island_Discovered", true);
                S.discovered = true;
                try { Singleton<NotificationsManager>.Instance.SendNotification("New area unlocked", "Breakwater Island", null, 8f, true); } catch { }
                BreakwaterMod.Log.Msg("Breakwater discovered (whole island reveal)");
            }
            return;
        }

        // While the player stays inside, they are returned at most once per second.
        if (Time.unscaledTime < cooldown || R.safePoint == null) return;
        cooldown = Time.unscaledTime + 1f;
        var pm = PlayerSingleton<PlayerMovement>.Instance;

        Vector3 dest = SafePoint();
        try
        {
            // Leaving the vehicle first; a failure there is ignored and the teleport is still
            // tried.
            if (pm.CurrentVehicle != null)
            {
                try { pm.CurrentVehicle.ExitVehicle(); } catch { }
            }
            // If Teleport throws, the catch sets the transform directly to the same point.
            pm.Teleport(dest, Quaternion.Euler(0f, R.safeYaw, 0f), true);
        }
        catch (Exception e) { pl.transform.position = dest; BreakwaterMod.Log.Warning("gate teleport fallback: " + e.Message); }
        Returns++;
        // p is the position before the return, so the message shows where the player was caught.
        LastReturn = "returned from " + Util.V(p) + " to bridge head " + Util.V(dest);
        BreakwaterMod.Log.Msg("gate: " + LastReturn);
        try
        {
            var nm = Singleton<NotificationsManager>.Instance;
            if (nm != null) nm.SendNotification("Bridge closed", "Breakwater is cut off until the bridge is repaired.", null, 4f, true);
        }
        catch { }
    }
}

public static class Graffiti
{
    /// <summary>
    /// Surfaces from the latest Build; root is the scene holder that Clear destroys.
    /// </summary>
    public static readonly List<WorldSpraySurface> Made = new();
    public static string Report = "graffiti: not built";
    public static string SpawnReport = "";
    static GameObject root;

    /// <summary>
    /// MD5 of the prefixed key with the version nibble set to 4 and the variant bits to binary 10,
    /// so a given spot name always yields the same GUID, and two spots with the same name share
    /// one.
    /// </summary>
    static string Guid(string key)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("breakwater:graffiti:" + key));
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new System.Guid(bytes).ToString();
    }

    public static void Build(string islandDir)
    {
        Made.Clear();
        try
        {
            var path = Path.Combine(islandDir, "graffiti.json");
            if (!File.Exists(path)) { Report = "graffiti: no graffiti.json"; return; }
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Takes either a top-level array or an object with a "spots" array; anything else
            // throws into the outer catch and ends up in Report.
            var spots = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : doc.RootElement.GetProperty("spots");

            // The wall to copy: the game's own "Spray surfaces" holder.
            var holder = GameObject.Find("@Managers/@Graffiti/Spray surfaces");
            // First surface under the holder, inactive ones included; otherwise the first active
            // surface anywhere in the scene.
            WorldSpraySurface proto = null;
            if (holder != null) proto = holder.GetComponentInChildren<WorldSpraySurface>(true);
            if (proto == null)
            {
                var anyWall = UnityEngine.Object.FindObjectsOfType<WorldSpraySurface>();
                if (anyWall != null && anyWall.Length > 0) proto = anyWall[0];
            }
            if (proto == null) { Report = "graffiti: the game has no graffiti wall to copy"; return; }
            var src = proto.gameObject;

            // Copy under an inactive holder, so the copies stay asleep until they are placed and sized.
            var inactiveHolder = new GameObject("BW holder (graffiti)");
            // Size, GUID and SceneId are all set on the copies before they ever become active.
            inactiveHolder.SetActive(false);
            var placed = new List<GameObject>();
            int n = 0, skipped = 0;
            var issues = new System.Text.StringBuilder();

            // Each spot has its own try, so one bad entry adds a note to issues and the rest still
            // build.
            foreach (var s in spots.EnumerateArray())
            {
                try
                {
                    string name = s.GetProperty("name").GetString();
                    var c = s.GetProperty("centre");
                    var nr = s.GetProperty("normal");

                    // Leave out spots with no room in front of the wall for the player to stand, and walls that are not plain walls.
                    if (s.TryGetProperty("freeAheadM", out var af) && af.ValueKind == JsonValueKind.Number && af.GetSingle() < 0.9f)
                    { skipped++; issues.Append($" [{name}: no room in front]"); continue; }
                    // Case-insensitive match anywhere in the material name.
                    if (s.TryGetProperty("wallMaterial", out var wm) && wm.ValueKind == JsonValueKind.String
                        && System.Text.RegularExpressions.Regex.IsMatch(wm.GetString(), "window|glass|pipe", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    { skipped++; issues.Append($" [{name}: no plain wall behind ({wm.GetString()})]"); continue; }

                    var pos = Util.FromBlender(new Vector3(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle()));
                    var nrm = Util.FromBlender(new Vector3(nr[0].GetSingle(), nr[1].GetSingle(), nr[2].GetSingle()));
                    // The normal is flattened so the surface stands upright. One that is nearly
                    // vertical (under 0.1 horizontal length) is dropped without being counted in
                    // skipped.
                    nrm.y = 0f;
                    if (nrm.sqrMagnitude < 0.01f) { issues.Append($" [{name}: no wall normal]"); continue; }

                    // When the spot records a point on the wall close by, the surface stands on that point (keeping the recorded height).
                    if (s.TryGetProperty("wallPoint", out var wp) && wp.ValueKind == JsonValueKind.Array
                        && s.TryGetProperty("wallDistance", out var wd) && wd.ValueKind == JsonValueKind.Number
                        && wd.GetSingle() < 0.3f)
                    {
                        var onWall = Util.FromBlender(new Vector3(wp[0].GetSingle(), wp[1].GetSingle(), wp[2].GetSingle()));
                        pos = new Vector3(onWall.x, pos.y, onWall.z);
                    }
                    // Normalised after flattening, so the 0.012 offset below is measured in world
                    // units.
                    nrm.Normalize();

                    // Size: clamped, then rounded to the game's pixel grid in steps of 25 pixels, at least 100.
                    float w = Mathf.Clamp(s.GetProperty("width").GetSingle(), 0.8f, 4.0f);
                    float h = Mathf.Clamp(s.GetProperty("height").GetSingle(), 0.6f, 3.0f);
                    int pw = Mathf.Max(100, Mathf.RoundToInt(w / SpraySurface.PIXEL_SIZE / 25f) * 25);
                    int ph = Mathf.Max(100, Mathf.RoundToInt(h / SpraySurface.PIXEL_SIZE / 25f) * 25);
                    w = pw * SpraySurface.PIXEL_SIZE; h = ph * SpraySurface.PIXEL_SIZE;

                    var go = UnityEngine.Object.Instantiate(src, inactiveHolder.transform);
                    go.name = "BW spray surface " + name;
                    var surf = go.GetComponent<WorldSpraySurface>();
                    // Set 0.012 off the wall along the normal, with the surface's forward axis
                    // pointing out of the wall.
                    go.transform.position = pos + nrm * 0.012f;
                    go.transform.rotation = Quaternion.LookRotation(nrm, Vector3.up);
                    go.transform.localScale = Vector3.one;
                    // Width and Height are in pixels; w and h are the matching world sizes.
                    surf.Width = pw;
                    surf.Height = ph;
                    surf.CanBeSprayedByNPCs = false;

                    // Fit the copy's parts to the new size.
                    if (surf.BottomLeftPoint != null)
                        surf.BottomLeftPoint.localPosition = new Vector3(w * 0.5f, -h * 0.5f, 0.01f);
                    foreach (var child in new[] { "IntObj", "Canvas" })
                    {
                        var t = go.transform.Find(child);
                        if (t != null) t.localPosition = new Vector3(0f, 0f, 0.01f);
                    }
                    var intObj = go.transform.Find("IntObj");
                    // The interaction box covers the whole face and is 0.4 deep.
                    if (intObj != null) intObj.localScale = new Vector3(w, h, 0.4f);
                    var cam = go.transform.Find("Camera");
                    // The camera backs off by 1.05 times the larger side, but never less than 1.7.
                    if (cam != null) cam.localPosition = new Vector3(0f, -0.1f, Mathf.Max(1.7f, Mathf.Max(w, h) * 1.05f));
                    var stand = go.transform.Find("NPC Stand Point");
                    if (stand != null) stand.localPosition = new Vector3(0f, -1.5f, 0.8f);

                    surf.BakedGUID = Guid(name);
                    var no = go.GetComponent<NetworkObject>();
                    // Fixed high prefix plus a counter that starts at 1 and rises only for copies
                    // that have a NetworkObject. The same file therefore gives the same ids in the
                    // same order.
                    if (no != null) no.SceneId = 0xB0ED000000000000UL + (ulong)++n;
                    placed.Add(go);
                }
                catch (Exception e) { issues.Append(" [" + e.Message.Split('\n')[0] + "]"); }
            }

            // Parent under one holder in the main scene.
            root = new GameObject("Breakwater spray walls");
            // The holder goes to NetCopies.IntoMain before any copy is moved under it.
            NetCopies.IntoMain(root);
            // The copies keep their world placement when moved. They must leave inactiveHolder before
            // it is destroyed, or they would be destroyed with it.
            foreach (var g in placed) g.transform.SetParent(root.transform, true);
            UnityEngine.Object.Destroy(inactiveHolder);

            foreach (var g in placed)
            {
                var surf = g.GetComponent<WorldSpraySurface>();
                // The GUID is applied from the baked string; a failure is ignored and the surface
                // is still listed.
                try { surf.SetGUID(Il2CppSystem.Guid.Parse(surf.BakedGUID)); } catch { }
                try { surf.ResizeProjector(); }
                catch (Exception e) { if (issues.Length < 300) issues.Append(" [projector: " + e.Message.Split('\n')[0] + "]"); }
                Made.Add(surf);
            }
            foreach (var m in Made) NetCopies.GuestRegister(m.GetComponent<NetworkObject>(), true);

            // Counts only surfaces already in the manager's list at this moment; SpawnWhenServer
            // adds the missing ones later.
            int inList = 0;
            try
            {
                var gm = NetworkSingleton<GraffitiManager>.Instance;
                if (gm != null)
                    foreach (var m in Made) if (gm.WorldSpraySurfaces.Contains(m)) inList++;
            }
            catch { }
            Report = $"graffiti: {Made.Count} spray walls made from '{src.name}' ({inList} in the game's list so far; {skipped} spots left out)" + issues;
            MelonCoroutines.Start(SpawnWhenServer());   // the network copy: host spawns
        }
        catch (Exception e) { Report = "graffiti: " + e; }
        // Logs the report whether Build finished or failed.
        BreakwaterMod.Log.Msg(Report);
    }

    /// <summary>The host spawns the spray walls on the network; a guest leaves it to the host.</summary>
    static System.Collections.IEnumerator SpawnWhenServer()
    {
        float t0 = Time.realtimeSinceStartup;
        while (!InstanceFinder.IsServer && !InstanceFinder.IsClient && Time.realtimeSinceStartup - t0 < 180f) yield return null;
        if (!InstanceFinder.IsServer) { SpawnReport = "graffiti: guest - the host spawns the spray walls"; yield break; }
        // Gives the network four more seconds before spawning.
        yield return Util.Wait(4f);
        int ok = 0; string errs = "";
        foreach (var m in Made)
        {
            if (m == null) continue;
            NetworkObject no = null;
            try
            {
                no = m.GetComponent<NetworkObject>();
                // Only unspawned objects are spawned; a missing NetworkObject throws here and the
                // message is added to errs.
                if (!no.IsSpawned)
                    InstanceFinder.ServerManager.Spawn(m.gameObject);
            }
            catch (Exception e) { if (errs.Length < 200) errs += " [" + e.Message.Split('\n')[0] + "]"; }
            // ok also counts surfaces that were already spawned.
            try { if (no != null && no.IsSpawned) ok++; } catch { }
            // One surface per frame.
            yield return null;
        }
        try
        {
            // Make sure every surface is in the game's list of spray walls.
            var gm = NetworkSingleton<GraffitiManager>.Instance;
            if (gm != null)
                foreach (var m in Made)
                    if (m != null && !gm.WorldSpraySurfaces.Contains(m)) gm.WorldSpraySurfaces.Add(m);
        }
        catch { }

        SpawnReport = $"graffiti: {ok} of {Made.Count} spray walls on the network" + errs;
        BreakwaterMod.Log.Msg(SpawnReport);
    }

    /// <summary>For debugging: how many of the mod's network objects are spawned and initialised on both sides.</summary>
    public static string NetCheck(out int total, out int whole)
    {
        // Property units are walked twice: once for their roots, once for their light switches.
        total = 0; whole = 0;
        var bad = new System.Text.StringBuilder();
        var listed = new List<(string kind, GameObject go)>();
        foreach (var pu in Properties.Units) if (pu.root != null) listed.Add(("property", pu.root));
        foreach (var npc in IslandNpcs.All) if (npc.go != null) listed.Add(("person", npc.go));
        foreach (var o in IslandNpcs.Officers) if (o != null) listed.Add(("officer", o.gameObject));
        foreach (var m in Made) if (m != null) listed.Add(("spray wall", m.gameObject));
        foreach (var m in LowTide.NetObjects) if (m != null) listed.Add(("mailbox", m));
        foreach (var pu in Properties.Units) if (pu.sw != null) listed.Add(("light switch", pu.sw.gameObject));
        var bads = new Dictionary<string, int>();
        foreach (var (kind, go) in listed)
        {
            total++;
            bool wholeIt = false;
            // Whole means spawned and initialised on both server and client; an exception counts
            // as not whole.
            try { var no = go.GetComponent<NetworkObject>(); wholeIt = no != null && no.IsSpawned && no.IsServerInitialized && no.IsClientInitialized; } catch { }
            // Failures are tallied per kind, e.g. "5 of 7 network objects whole on both sides; not
            // whole: 2 mailbox".
            if (wholeIt) whole++; else bads[kind] = bads.TryGetValue(kind, out var c) ? c + 1 : 1;
        }
        foreach (var kv in bads)
            bad.Append($" {kv.Value} {kv.Key}");
        return $"{whole} of {total} network objects whole on both sides" + (bad.Length > 0 ? "; not whole:" + bad : "");
    }

    public static void Clear()
    {
        // Destroying root takes every copy under it; Unity carries out the destroy at the end of
        // the frame.
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        Made.Clear();
        Report = "graffiti: not built";
        SpawnReport = "";
    }
}
