/*
 * Adds meeting places, a police-station rule, NPC walk handling and a contacts-app tab for the
 * Breakwater island by patching game methods with Harmony and keeping shared state in static
 * fields. Patch installs the hooks once. Build clones a game DeliveryLocation per entry in Spots,
 * and Place later moves each clone beside its building and publishes it in Places. Pick, the
 * meeting postfix and Tick then steer islander customers to those places. ContactsTick builds a
 * Breakwater tab in the contacts app, and ShowTab, HideTab and LateTick switch it on and off.
 * Clear resets all of this so Build can run again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using UnityEngine.AI;
using UnityEngine.UI;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using Il2CppScheduleOne.UI.Relations;

namespace Breakwater;

public static class IslandRegion
{
    /// <summary>
    /// Diagnostic counters: the Hits fields count every call of the patched method, and the Island
    /// fields count only the calls whose result was replaced.
    /// </summary>
    public static int MeetHits, MeetIsland, StationHits, StationIsland;
    /// <summary>
    /// Places are only added here by Place, so Pick and IsOurs see nothing until Place has run
    /// after Build.
    /// </summary>
    public static readonly List<DeliveryLocation> Places = new();
    /// <summary>
    /// Clones made by Build, each with its Spots tag, waiting for Place to position them; the tag
    /// is also the key for the GUID and for IslandNpcs.FrontOf.
    /// </summary>
    private static readonly List<(DeliveryLocation loc, string spot)> pending = new();
    public static string Report = "island meeting places: none";
    /// <summary>
    /// Each tag feeds Guid, so changing a tag changes that place's GUID; the name and description
    /// are copied onto the cloned DeliveryLocation.
    /// </summary>
    private static readonly (string tag, string name, string desc)[] Spots =
    {
        ("diner",   "Spanner Diner",           "outside the Spanner Diner on Breakwater"),
        ("canteen", "Foundry Canteen",         "by the Foundry canteen on Breakwater"),
        ("stage",   "Slipway stage",           "at the Slipway stage on Breakwater"),
        ("terrace", "Pilot's Terrace",         "outside Pilot's Terrace on Breakwater"),
        ("motel",   "Last Stop Motor Lodge",   "in front of the Last Stop Motor Lodge on Breakwater"),
        ("market",  "Signal Hill Market",      "by Signal Hill Market on Breakwater"),
        ("arcade",  "Penny Tide Arcade",       "next to the Penny Tide Arcade on Breakwater"),
        ("ferryhouse","Ferry house",           "at the ferry house on Breakwater"),
        ("neptune", "Neptune Pavilion",        "by the Neptune Pavilion on Breakwater"),
        ("tools",   "Soundside Tool Supply",   "outside Soundside Tool Supply on Breakwater"),
    };

    private static readonly System.Random rng = new();
    private static bool patched;
    /// <summary>
    /// Cached on first use in WalkPre so one converted Il2Cpp delegate is reused for every escorted
    /// walk.
    /// </summary>
    private static Il2CppSystem.Action<NPCMovement.WalkResult> NoOpWalk;
    public static string PatchReport = "patches: not set";
    public static int MoveErrors, LinkErrorsQuiet;
    /// <summary>
    /// Keyed by GameObject name and capped at 12 entries by MoveUpdateFin, so a repeating error
    /// from one walker is logged only once.
    /// </summary>
    public static readonly Dictionary<string, string> MoveErrorAt = new();

    public static void Patch()
    {
        // Guards against installing every hook a second time when Patch is called again.
        if (patched) return;
        patched = true;
        var rep = new System.Text.StringBuilder("patches:");
        var h = new Harmony("breakwater.island");
        // Each hook has its own try, so a method that is missing or fails to patch only adds a
        // FAILED note to the report and the later hooks still install.
        try
        {
            var m = AccessTools.Method(typeof(Customer), "GetDeliveryLocation");
            h.Patch(m, postfix: new HarmonyMethod(typeof(IslandRegion).GetMethod("MeetPost")));
            rep.Append(" meeting place set;");
        }
        catch (Exception e) { rep.Append(" meeting place FAILED " + e.Message.Split('\n')[0] + ";"); }

        try
        {
            var m = AccessTools.Method(typeof(NPCHealth), "TakeDamage");
            h.Patch(m, prefix: new HarmonyMethod(typeof(IslandRegion).GetMethod("NpcDamagePre")));
            rep.Append(" challenge damage set;");
        }
        catch (Exception e) { rep.Append(" challenge damage FAILED " + e.Message.Split('\n')[0] + ";"); }

        try
        {
            var m = AccessTools.Method(typeof(Il2CppScheduleOne.Equipping.Equippable_RangedWeapon), "Fire");
            h.Patch(m, prefix: new HarmonyMethod(typeof(IslandRegion).GetMethod("FirePre")));
            rep.Append(" challenge gun rule set;");
        }
        catch (Exception e) { rep.Append(" challenge gun rule FAILED " + e.Message.Split('\n')[0] + ";"); }

        try
        {
            int n = 0; var pre = new HarmonyMethod(typeof(IslandRegion).GetMethod("WalkPre"));
            // SetDestination has several overloads. Only those with at least four parameters and a
            // Vector3 first are patched, because WalkPre takes the first parameter as a ref
            // Vector3.
            foreach (var m in typeof(NPCMovement).GetMethods())
                if (m.Name == "SetDestination")
                {
                    var ps = m.GetParameters();
                    if (ps.Length >= 4 && ps[0].ParameterType == typeof(UnityEngine.Vector3))
                    { h.Patch(m, prefix: pre); n++; }
                }
            rep.Append($" bridge walkers set ({n} overloads);");
        }
        catch (Exception e) { rep.Append(" bridge walkers FAILED " + e.Message.Split('\n')[0] + ";"); }

        try
        {
            var m = AccessTools.Method(typeof(NPCMovement), "Update");
            // A finalizer runs even when Update throws, and what it returns decides whether the
            // exception is rethrown.
            h.Patch(m, finalizer: new HarmonyMethod(typeof(IslandRegion).GetMethod("MoveUpdateFin")));
            rep.Append(" movement watch set;");
        }
        catch (Exception e) { rep.Append(" movement watch FAILED " + e.Message.Split('\n')[0] + ";"); }


        try
        {
            // Coop and ScamazonShop add their own hooks to the same Harmony instance and write
            // their results into the same report.
            Coop.Patch(h, rep);
        }
        catch (Exception e) { rep.Append(" co-op requests FAILED " + e.Message.Split('\n')[0] + ";"); }
        try
        {
            ScamazonShop.Patch(h, rep);
        }
        catch (Exception e) { rep.Append(" scamazon shop FAILED " + e.Message.Split('\n')[0] + ";"); }

        try
        {
            var m = AccessTools.Method(typeof(PoliceStation), "GetClosestPoliceStation");
            h.Patch(m, postfix: new HarmonyMethod(typeof(IslandRegion).GetMethod("StationPost")));
            rep.Append(" closest station set");
        }
        catch (Exception e) { rep.Append(" closest station FAILED " + e.Message.Split('\n')[0]); }

        PatchReport = rep.ToString();
        BreakwaterMod.Log.Msg(PatchReport);
    }

    /// <summary>
    /// True inside a circle of radius 260 (260² = 67600) around x 40, z 410, restricted to z above
    /// 300. For example, (40, y, 600) gives dz 190, and 190² = 36100 is under the limit, so it is
    /// true. (40, y, 200) fails the z test even though it is inside the circle.
    /// </summary>
    public static bool OnIsland(UnityEngine.Vector3 p)
    {
        float dx = p.x - 40f;
        float dz = p.z - 410f;
        return p.z > 300f && dx * dx + dz * dz < 67600f;
    }

    public static bool WalkPre(global::Il2CppScheduleOne.NPCs.NPCMovement __instance,
        ref UnityEngine.Vector3 __0, ref Il2CppSystem.Action<NPCMovement.WalkResult> __1)
    {
        // Returning false makes Harmony skip the original SetDestination, so a walker that Courier
        // steers gets no new destination from the game.
        if (Courier.Steers(__instance)) return false;
        try
        {
            bool escorted = false;
            // BridgeWalkers may rewrite the destination through the ref, and it sets escorted when
            // it takes charge of the walk.
            BridgeWalkers.OnSetDestination(__instance, ref __0, ref escorted);
            if (escorted)
            { // give the walk a callback that does nothing
                // The game's callback is replaced so the caller's walk-result handler is not run
                // for an escorted walk.
                __1 = NoOpWalk ??= DelegateSupport
                    .ConvertDelegate<Il2CppSystem.Action<NPCMovement.WalkResult>>(
                        new Action<NPCMovement.WalkResult>(_ => { }));

            }
        }
        catch { }
        // Any error above is swallowed and the original method still runs with whatever
        // destination was set.
        return true;
    }

    public static System.Exception MoveUpdateFin(
        global::Il2CppScheduleOne.NPCs.NPCMovement __instance, System.Exception __exception)
    {
        // No exception: returning null keeps the normal flow.
        if (__exception == null) return null;
        // An error while the agent is on an off-mesh link is only counted and swallowed;
        // any other is counted and, for the first dozen walkers, remembered with the
        // agent's state in MoveErrorAt.
        try
        {
            // An error during an off-mesh link returns null, which suppresses the exception
            // entirely.
            var agent = __instance.GetComponentInChildren<NavMeshAgent>();
            if (agent != null && agent.isOnOffMeshLink)
            { LinkErrorsQuiet++; return null; }
        }
        catch { }
        MoveErrors++;
        try
        {
            string name = __instance.gameObject.name;
            // Only the first error per walker name is recorded, and at most 12 names in total;
            // MoveErrors still counts every error.
            if (!MoveErrorAt.ContainsKey(name) && MoveErrorAt.Count < 12)
            {
                var agent = __instance.GetComponentInChildren<NavMeshAgent>();
                string a = agent == null ? "no agent"
                    : $"agent enabled {agent.enabled}, on navmesh {agent.isOnNavMesh}, on link {agent.isOnOffMeshLink}, path {agent.hasPath}/{agent.pathPending}";
                // The snapshot holds the position, the NavMeshAgent flags and the first line of
                // the exception message.
                MoveErrorAt[name] = Util.V(__instance.transform.position) + " " + a + "; "
                    + __exception.GetType().Name + ": " + __exception.Message.Split('\n')[0];
                BreakwaterMod.Log.Warning("movement error " + name + ": " + MoveErrorAt[name]);
            }
        }
        catch { }
        return __exception; // let it propagate
    }

    /// <summary>
    /// The damage amount and the flag are passed by ref, so LowTideExport.OnDamage can change them
    /// before the game applies the damage.
    /// </summary>
    public static void NpcDamagePre(global::Il2CppScheduleOne.NPCs.NPCHealth __instance,
        ref float __0, ref bool __1)
    { try { LowTideExport.OnDamage(__instance, ref __0, ref __1); } catch { } }

    /// <summary>
    /// Returning false from this prefix cancels the shot. If the check throws, firing is allowed.
    /// </summary>
    public static bool FirePre()
    {
        try { return LowTideExport.AllowFire(); }
        catch { return true; }
    }

    /// <summary>
    /// A postfix on Customer.GetDeliveryLocation: for customers that IslandNpcs marks as islanders,
    /// the game's choice is replaced by one of the island places. Everyone else keeps the game's
    /// choice.
    /// </summary>
    public static void MeetPost(global::Il2CppScheduleOne.Economy.Customer __instance,
        ref DeliveryLocation __result)
    {
        MeetHits++;
        try
        {
            if (Places.Count == 0 || __instance == null || __instance.NPC == null) return;
            if (!IslandNpcs.IsIslander(__instance.NPC.ID)) return;
            var mine = Pick();
            if (mine != null) { __result = mine; MeetIsland++; }
        }
        catch { }
    }

    /// <summary>
    /// A postfix on GetClosestPoliceStation. When an island station exists, positions that pass
    /// OnIsland get it and all others get the mainland station if one is set. When there is no
    /// island station, the game's answer stands.
    /// </summary>
    public static void StationPost(UnityEngine.Vector3 __0, ref PoliceStation __result)
    {
        StationHits++;
        try
        {
            if (IslandPolice.Station == null) return;
            if (OnIsland(__0)) { __result = IslandPolice.Station; StationIsland++; }
            else if (IslandPolice.Mainland != null) __result = IslandPolice.Mainland;
        }
        catch { }
    }

    /// <summary>
    /// Hashes a fixed prefix plus the tag and sets fixed bits in bytes 6 and 8. The string depends
    /// only on the tag, so each rebuild gives a place the same GUID.
    /// </summary>
    private static string Guid(string key)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        byte[] h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("breakwater:meet:" + key));
        h[6] = (byte)((h[6] & 0x0F) | 0x40);
        h[8] = (byte)((h[8] & 0x3F) | 0x80);
        return new System.Guid(h).ToString();
    }

    public static void Build()
    {
        // Clear destroys any earlier copies first, so calling Build again never leaves duplicate
        // places.
        Clear();
        try
        {
            // The first delivery location of the first map region that has any is used as the
            // template. If no region has one, any DeliveryLocation in the scene is used instead.
            var map = global::Il2CppScheduleOne.DevUtilities.Singleton<Map>.Instance;
            DeliveryLocation prefab = null;
            if (map != null && map.Regions != null)
                foreach (var r in map.Regions)
                    if (r != null && r.RegionDeliveryLocations != null && r.RegionDeliveryLocations.Length > 0)
                    { prefab = r.RegionDeliveryLocations[0]; break; }
            if (prefab == null)
            {
                var all = UnityEngine.Object.FindObjectsOfType<DeliveryLocation>();
                if (all != null && all.Length > 0) prefab = all[0];
            }
            if (prefab == null) { Report = "island meeting places: the game has none to copy"; return; }

            root = new GameObject("Breakwater meeting places");
            var holder = new GameObject("BW holder (meet)");
            holder.SetActive(false); // copies stay inactive until we give them a home
            foreach (var (tag, name, desc) in Spots)
            {
                // Each clone is created under the inactive holder, so it starts inactive while its
                // fields are overwritten.
                var go = UnityEngine.Object.Instantiate(prefab.gameObject, holder.transform);
                go.name = "BW " + name;
                var loc = go.GetComponent<DeliveryLocation>();
                loc.StaticGUID = Guid(tag);
                loc.LocationName = name;
                loc.LocationDescription = desc;
                // A fresh empty list, so the clone does not carry the template's contracts; Pick
                // relies on this list to tell a free place from a busy one.
                loc.ScheduledContracts = new Il2CppSystem.Collections.Generic.List<Contract>();
                go.transform.position = new UnityEngine.Vector3(40f, -3.5f, 410f); // parked out of the way until Place runs
                pending.Add((loc, tag));
            }
            // Each clone is moved under the active root with its world position kept, and then the
            // holder is destroyed.
            foreach (var (loc, _) in pending) loc.transform.SetParent(root.transform, true);
            UnityEngine.Object.Destroy(holder);
            // SetGUID runs only after the copies have left the holder. A failure for one place is
            // ignored and the loop moves on to the next.
            foreach (var (loc, tag) in pending) { try { loc.SetGUID(Il2CppSystem.Guid.Parse(Guid(tag))); } catch { } }
            Report = $"island meeting places: {pending.Count} made (copies of '{prefab.LocationName}')";
        }
        catch (Exception e) { Report = "island meeting places: " + e.Message.Split('\n')[0]; }
        BreakwaterMod.Log.Msg(Report);
    }

    // Called once positions are known: each place goes on a spot beside the front of
    // its building, facing out, on floor level with that front.
    public static void Place()
    {
        // Places is rebuilt from the pending list, so a place whose FrontOf lookup fails is left
        // out of Pick until a later Place call succeeds.
        Places.Clear();
        int snapped = 0;
        foreach (var (loc, tag) in pending)
        {
            if (loc == null) continue;
            try
            {
                var (pos, facing, ok) = IslandNpcs.FrontOf(tag);
                if (!ok) continue; // stays where Build parked it
                // across is the horizontal direction along the building front, which is
                // perpendicular to facing.
                var across = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, facing).normalized;
                UnityEngine.Vector3 spot = pos;
                bool clear = false;
                // Tries sideways offsets in this order, each half a metre out from the front. A
                // hit counts only if the NavMesh lies within 0.7 of the probe and within 0.06 in
                // height of the front. If all six fail, the front point itself is used and snapped
                // is not counted.
                foreach (float off in new[] { 4f, -4f, 5.5f, -5.5f, 2.8f, -2.8f })
                {
                    if (NavMesh.SamplePosition(pos + across * off + facing * 0.5f, out var h, 0.7f, -1) &&
                        UnityEngine.Mathf.Abs(h.position.y - pos.y) < 0.06f)
                    { spot = h.position; clear = true; break; }
                }
                loc.transform.position = spot;
                loc.transform.rotation = UnityEngine.Quaternion.LookRotation(facing);
                if (loc.CustomerStandPoint != null)
                { loc.CustomerStandPoint.position = spot;
                  loc.CustomerStandPoint.rotation = UnityEngine.Quaternion.LookRotation(facing); }
                if (loc.TeleportPoint != null)
                {
                    // The teleport point is 1.6 ahead of the spot, moved onto the NavMesh when a
                    // point lies within 1.5. It is turned back to face the spot.
                    UnityEngine.Vector3 tp = spot + facing * 1.6f;
                    if (NavMesh.SamplePosition(tp, out var hp, 1.5f, -1)) tp = hp.position;
                    loc.TeleportPoint.position = tp;
                    loc.TeleportPoint.rotation = UnityEngine.Quaternion.LookRotation(-facing);
                }
                Places.Add(loc);
                if (clear) snapped++;
            }
            catch { }
        }
        Report = $"island meeting places: {Places.Count} in place ({snapped} on a spot of their own beside the front)";
        BreakwaterMod.Log.Msg(Report);
    }

    /// <summary>
    /// Picks at random among places with no scheduled contracts. When every place is busy, it picks
    /// from all of them, so the result is null only while Places is empty.
    /// </summary>
    public static DeliveryLocation Pick()
    {
        if (Places.Count == 0) return null;
        var free = new List<DeliveryLocation>();
        foreach (var loc in Places)
        {
            try
            {
                if (loc == null) continue;
                if (loc.ScheduledContracts == null || loc.ScheduledContracts.Count == 0) free.Add(loc);
            }
            catch { }
        }
        var pool = free.Count > 0 ? free : Places;
        return pool[rng.Next(pool.Count)];
    }

    /// <summary>
    /// Case-insensitive comparison against the GUID string of each current place. Places that throw
    /// are skipped.
    /// </summary>
    public static bool IsOurs(string guid)
    {
        foreach (var loc in Places)
            try { if (loc != null && string.Equals(loc.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
        return false;
    }

    private static float nextCheck;
    public static void Tick()
    {
        // Runs at most every 3 seconds of unscaled time, so it keeps working while the game is
        // paused or slowed.
        if (Places.Count == 0 || Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 3f;
        // Any islander whose offered contract names a delivery GUID that is not one of ours gets
        // redirected to a place from Pick. This catches offers that were not made through the
        // postfix. Empty GUIDs are left alone.
        foreach (var n in IslandNpcs.All)
        {
            if (n.npc == null) continue;
            try
            {
                var c = n.customer;
                if (c == null) continue;
                var info = c.OfferedContractInfo;
                if (info == null) continue;
                string g = info.DeliveryLocationGUID;
                if (string.IsNullOrEmpty(g) || IsOurs(g)) continue;
                var place = Pick();
                if (place == null) continue;
                info.DeliveryLocationGUID = place.GUID.ToString();
                Rewritten++;
            }
            catch { }
        }
        try { ContactsTick(); } catch { }
    }

    private static ContactsApp App()
    {
        // The contacts app may not exist yet, for example before a player is loaded. Callers treat
        // null as "try again later".
        try { return PlayerSingleton<ContactsApp>.InstanceExists ? PlayerSingleton<ContactsApp>.Instance : null; }
        catch { return null; }
    }

    private static void ContactsTick()
    {
        var app = App();
        if (app == null) return;
        // Until the tab exists, building is retried every 2 seconds, and only once IslandNpcs is
        // ready and has records.
        if (tabContainer == null)
        {
            if (Time.unscaledTime < nextTab) return;
            nextTab = Time.unscaledTime + 2f;
            if (IslandNpcs.Ready && IslandNpcs.All.Count > 0) BuildTab(app);
            return;
        }
        if (!tabShown) return;
        bool open = false;
        try { open = app.isOpen; } catch { }
        // Once shown, the tab is hidden when the app closes or when the selected region differs
        // from the one recorded by ShowTab.
        if (!open || app.SelectedRegion != shownOver) HideTab();
    }

    /// <summary>
    /// Parent of every cloned meeting place; destroying it in Clear removes them all.
    /// </summary>
    private static GameObject root;
    public static int Rewritten;
    private static float nextTab;
    private static RectTransform tabContainer;
    private static Button tabButton;
    private static bool tabShown;
    private static EMapRegion shownOver;
    public static string ContactsReport = "contacts: no tab yet";
    /// <summary>
    /// Each circle is paired with its NPC record so that ShowTab can assign that NPC later.
    /// </summary>
    private static readonly List<(RelationCircle circle, IslandNpcs.Rec rec)> circles = new();

    private static void BuildTab(ContactsApp app)
    {
        try
        {
            if (app.RegionUIs == null || app.RegionUIs.Length == 0 || app.RelationCircles == null || app.RelationCircles.Count == 0)
                return;
            var donor = app.RegionUIs[0];
            RelationCircle proto = null;
            foreach (var rc in app.RelationCircles)
                if (rc != null && rc.transform.parent != null && rc.transform.parent.Pointer == donor.Container.Pointer) { proto = rc; break; }
            if (proto == null) proto = app.RelationCircles[0];

            var btn = UnityEngine.Object.Instantiate(donor.Button.gameObject, donor.Button.transform.parent);
            btn.name = "Breakwater";
            tabButton = btn.GetComponent<Button>();
            // The cloned button gets a fresh click event, so it runs only ShowTab and not the
            // listeners copied from the region it was cloned from.
            tabButton.onClick = new Button.ButtonClickedEvent();
            tabButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(ShowTab))); // ShowTab
            foreach (var t in btn.GetComponentsInChildren<Il2CppTMPro.TMP_Text>(true)) t.text = "Breakwater";
            foreach (var t in btn.GetComponentsInChildren<Text>(true)) t.text = "Breakwater";
            // Every real region button also hides our tab, so switching to a region leaves it.
            foreach (var other in app.RegionUIs)
                if (other != null && other.Button != null)
                    other.Button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(HideTab))); // HideTab

            var go = new GameObject("Breakwater");
            tabContainer = go.AddComponent<RectTransform>();
            // Copies the layout of the first region's container, so the tab takes the same place
            // in the app.
            tabContainer.SetParent(donor.Container.parent, false);
            tabContainer.anchorMin = donor.Container.anchorMin;
            tabContainer.anchorMax = donor.Container.anchorMax;
            tabContainer.pivot = donor.Container.pivot;
            tabContainer.anchoredPosition = donor.Container.anchoredPosition;
            tabContainer.sizeDelta = donor.Container.sizeDelta;
            tabContainer.localScale = donor.Container.localScale;
            go.SetActive(false);

            // Set out by job rather than in one arbitrary line: who pays, who does the
            // work, who lives on the island.
            var ordered = new List<IslandNpcs.Rec>();
            // Only these five roles are listed, in this order. Records with any other role get no
            // circle.
            foreach (var role in new[] { "customer", "dealer", "staff", "ambient", "office" })
                foreach (var n in IslandNpcs.All)
                    if (n.npc != null && n.role == role) ordered.Add(n);
            // Eleven to a row, scaled down, so the whole list fits.
            int cols = 11;
            tabContainer.localScale = donor.Container.localScale * 0.72f;
            for (int i = 0; i < ordered.Count; i++)
            {
                var n = ordered[i];
                var circ = UnityEngine.Object.Instantiate(proto.gameObject, tabContainer).GetComponent<RelationCircle>();
                circ.name = n.id;
                try { circ.NPC = n.npc._defaultNPCData; } catch { }
                // Column offsets are centred on zero, 110 apart, and rows step down 140 from 2.5
                // rows up. For example, i = 0 gives (-550, 350), and i = 12 gives column 1, row 1,
                // which is (-440, 210).
                circ.Rect.anchoredPosition = new UnityEngine.Vector2((i % cols - (cols - 1) * 0.5f) * 110f, (2.5f - i / cols) * 140f);
                circles.Add((circ, n));
            }
            ContactsReport = $"contacts: Breakwater tab with {circles.Count} circles";
            BreakwaterMod.Log.Msg(ContactsReport);
        }
        catch (Exception e) { ContactsReport = "contacts: " + e.Message.Split('\n')[0]; BreakwaterMod.Log.Warning(ContactsReport); }
    }

    public static void ShowTab()
    {
        var app = App();
        if (app == null || tabContainer == null) return;
        try
        {
            // Hides every region's circles so that only the Breakwater circles show.
            foreach (var r in app.RegionUIs)
                if (r != null && r.Container != null) r.Container.gameObject.SetActive(false);
            // The connection lines belong to the game's own regions and would cross our circles.
            foreach (var r in app.RegionUIs)
                if (r != null && r.ConnectionsContainer != null) r.ConnectionsContainer.gameObject.SetActive(false);
            tabContainer.gameObject.SetActive(true);
            tabShown = true;
            // Recorded so that ContactsTick can hide the tab as soon as the user selects another
            // region.
            shownOver = app.SelectedRegion;

            foreach (var (circle, rec) in circles)
            {
                if (circle == null || rec.npc == null) continue;
                try
                {
                    // First show assigns the NPC and hooks the click; later shows only reload.
                    if (circle.AssignedNPC == null)
                    {
                        circle.AssignNPC(rec.npc);
                        var mine = circle;
                        circle.onClicked = DelegateSupport.ConvertDelegate<global::Il2CppSystem.Action>(new System.Action(() => { try { App().CircleClicked(mine); } catch { } }));
                        // The circle is added to the app's RelationCircles once, guarded by
                        // Contains, so repeated shows never add it twice.
                        if (!app.RelationCircles.Contains(circle)) app.RelationCircles.Add(circle);
                    }
                    else circle.LoadNPCData();
                }
                catch { }
            }

            // The circle selection indicator is hidden while the tab is open, and HideTab turns it
            // back on.
            try { if (app.SelectionIndicator != null) app.SelectionIndicator.gameObject.SetActive(false); }
            catch { }
            try
            {
                if (app.InfluenceContainer != null)    app.InfluenceContainer.gameObject.SetActive(false);
                if (app.RegionLockedContainer != null) app.RegionLockedContainer.gameObject.SetActive(false);
            }
            catch { }
            // ZoomToRect frames our rect the same way it does for a real region.
            try { app.ZoomToRect(tabContainer); } catch { }
        }
        catch (Exception e) { ContactsReport = "contacts tab: " + e.Message.Split('\n')[0]; }
    }

    // Keeps the region selection indicator over our tab button while the tab is shown.
    public static void LateTick()
    {
        // Runs every frame while the tab is shown and moves only the x of the region indicator, so
        // it stays under the Breakwater button.
        if (!tabShown || tabButton == null) return;
        try
        {
            var app = App();
            if (app == null || app.RegionSelectionIndicator == null) return;
            var tp = app.RegionSelectionIndicator.position;
            tp.x = tabButton.transform.position.x; // keep its own Y
            app.RegionSelectionIndicator.position = tp;
        }
        catch { }
    }

    public static void HideTab()
    {
        if (tabContainer == null) return;
        try
        {
            // The selection indicator is restored even if the tab was never marked as shown.
            tabContainer.gameObject.SetActive(false);
            try
            {
                var app = App();
                if (app != null && app.SelectionIndicator != null)
                    app.SelectionIndicator.gameObject.SetActive(true);
            }
            catch { }
            if (tabShown)
            {
                tabShown = false;
                var app = App();
                // The app reselects its current region so its own container and view come back.
                // This runs only when the tab was actually shown, so a redundant HideTab call does
                // not reset the view.
                if (app != null) { try { app.SetSelectedRegion(app.SelectedRegion, true); } catch { } }
            }
        }
        catch { }
    }

    /// <summary>
    /// Clicks the first Breakwater circle through the app. It does nothing when the app or the
    /// circles do not exist yet.
    /// </summary>
    public static void ClickFirst()
    {
        var app = App();
        if (app != null && circles.Count > 0 && circles[0].circle != null) app.CircleClicked(circles[0].circle);
    }
    public static bool TabShown => tabShown;
    public static int Circles => circles.Count;
    public static int CirclesAssigned
    {
        // Counts the circles that ShowTab has already given an NPC to. Circles that throw are
        // skipped.
        get { int n = 0; foreach (var (c, _) in circles) try { if (c != null && c.AssignedNPC != null) n++; } catch { } return n; }
    }

    public static void Clear()
    {
        // Nulling tabContainer makes ContactsTick build a new tab on a later tick, and clearing
        // Places stops Pick and the postfix until Build and Place run again.
        Places.Clear(); pending.Clear(); circles.Clear();
        tabContainer = null; tabButton = null; tabShown = false;
        // Destroying root removes every cloned meeting place along with it.
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        Report = "island meeting places: none";
        ContactsReport = "contacts: no tab yet";
    }
}
