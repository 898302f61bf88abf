/*
 * Runs an in-game test of the island's custom properties as one coroutine. Run waits for the
 * island and its NPCs, then logs the Properties reports through Util.R. It then either runs only
 * the second-round checks, or runs these steps in a fixed order: grids, bounds and lift, buying
 * two units through the estate agent's dialogue, light switches, placing items, and saving. Later
 * steps rely on earlier ones: the lift check expects nothing bought yet, and the save check
 * expects the cottage and motel to be owned and to hold placed objects. Results are written as
 * PASS, FAIL or INFO lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using MelonLoader;
using Il2Cppcom.rlabrecque.steamworks.net.Interop;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Cleaning;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Menus;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ConfigurationApp;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Vehicles;

namespace Breakwater;

public static class PropertyTest
{
    /// <summary>
    /// Item ids probed in the registry; PlaceItems uses only those that Def resolves. The three
    /// laundering spellings are alternatives, and for each unit the first id in its list that the
    /// registry knows is the one placed.
    /// </summary>
    private static readonly string[] Candidates = { "growtent", "plasticpot", "packagingstation", "mixingstation",
        "dryingrack", "smallstoragerack", "mediumstoragerack", "bed",
        "launderingstation", "laundering_station", "laundrystation" };

    /// <summary>
    /// Filled by PlaceItems with each created grid item and the unit and item id it was made for;
    /// nothing here clears it, so running again in the same session appends to it.
    /// </summary>
    public static readonly List<(string unit, string item, GridItem gi)> Placed = new();

    /// <summary>
    /// Read through AutoTest.Cfg on every access, with "1" as the default when no phase is
    /// configured.
    /// </summary>
    private static string Phase => AutoTest.Cfg("phase", "1");

    public static IEnumerator Run()
    {
        // Loads the island if needed, then polls once a second until the root exists, loading has
        // finished and the island NPCs are ready, or 400 real seconds pass; a timeout does not
        // stop the test, it carries on after the extra 5 s wait.
        float t0 = UnityEngine.Time.realtimeSinceStartup;
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready)
            && Time.realtimeSinceStartup - t0 < 400f)
            yield return Util.Wait(1f);
        yield return Util.Wait(5f);
        Util.R("phase " + Phase);

        Util.R(Properties.Report);
        Util.R(Properties.RealtorReport);
        Util.R("network: " + Properties.SpawnReport);
        foreach (var n in Properties.NotBuilt) Util.R($"INFO not a property this round: {n.Key} - {n.Value}");
        // Phase "2" runs only the checks after a fresh start and ends the run there.
        if (Phase == "2") { yield return Phase2(); yield break; }

        yield return CheckGrids();
        yield return Fixtures();
        yield return Purchases();
        yield return Switches();
        yield return PlaceItems();
        yield return SaveAndRead();
    }

    private static IEnumerator CheckGrids()
    {
        // The plan file holds a "units" object keyed by unit id, each with a "grids" array of
        // entries carrying name, origin, xAxis and yAxis.
        var file = Path.Combine(Island.IslandDir, "properties.json");
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var units = doc.RootElement.GetProperty("units");
        int ok = 0, n = 0;
        foreach (var u in Properties.Units)
        {
            n++;
            // A unit passes only if it is in the game's property list, keeps its code, and the
            // PropertyManager returns this same instance for that code.
            bool good = Property.Properties.Contains(u.prop) && u.prop.PropertyCode == u.code;
            string why = "";
            var mgr = Singleton<PropertyManager>.Instance;
            if (mgr == null || mgr.GetProperty(u.code) != u.prop) { good = false; why += " PropertyManager does not find it;"; }
            foreach (var (name, tiles, grid, guid) in u.grids)
            {
                JsonElement g = default; bool found = false;
                // Looks in the unit's own entry first and then in the shared "signal-roof" entry,
                // whose grid names are matched with a "roof " prefix; when several entries match,
                // the last one wins.
                foreach (var id in new[] { u.id, "signal-roof" })
                    if (units.TryGetProperty(id, out var unit))
                        foreach (var x in unit.GetProperty("grids").EnumerateArray())
                            if (((id == u.id ? "" : "roof ") + x.GetProperty("name").GetString()) == name) { g = x; found = true; }
                if (!found) { good = false; why += $" {name}: not in properties.json;"; continue; }
                var o = g.GetProperty("origin");
                var xAxis = g.GetProperty("xAxis");
                var yAxis = g.GetProperty("yAxis");
                float worst = 0;
                int present = 0, inGrid = 0;
                foreach (var t in grid.Tiles)
                {
                    if (t == null) continue;
                    present++;
                    // Expected tile centre in plan coordinates: origin plus half a unit per tile
                    // index along each axis, using only the x and y parts of the axes, with height
                    // from the origin alone. For example, origin (10, 4, 3), xAxis (1, 0) and
                    // yAxis (0, 1) put tile (2, 3) at (11, 5.5, 3), which is then converted by
                    // Util.FromBlender.
                    Vector3 expect = Util.FromBlender(new Vector3(
                        o[0].GetSingle() + (0.5f * t.x) * xAxis[0].GetSingle() + (0.5f * t.y) * yAxis[0].GetSingle(),
                        o[1].GetSingle() + (0.5f * t.x) * xAxis[1].GetSingle() + (0.5f * t.y) * yAxis[1].GetSingle(),
                        o[2].GetSingle()));
                    // Keeps the largest distance in metres. It must stay under 0.01 (10 mm) to
                    // pass, and it is printed in millimetres.
                    worst = Mathf.Max(worst, (t.transform.position - expect).magnitude);
                    // A lookup that throws just leaves the tile uncounted, so it shows up as a
                    // shortfall in inGrid rather than stopping the test.
                    try { if (grid.GetTile(new Il2CppScheduleOne.Tiles.Coordinate(t.x, t.y)) == t) inGrid++; } catch { }
                }
                // The grid fails if tiles are missing, if any tile is not returned by its own
                // coordinate, if it drifts 10 mm or more, or if its parent property or GUID
                // differs from the unit's.
                if (present != tiles || inGrid != present || worst >= 0.01f
                    || grid.ParentProperty != u.prop || grid.GUID.ToString() != guid) good = false;
                why += $" {name}: {present}/{tiles} tiles, {inGrid} found by coordinate, worst {worst * 1000:F1} mm off the plan,"
                     + $" parent ok {grid.ParentProperty == u.prop}, guid ok {grid.GUID.ToString() == guid};";
            }
            bool net = false;
            try { net = u.prop.NetworkObject.IsSpawned; } catch { }
            Util.R((good ? "PASS" : "FAIL") + $" property {u.id} ({u.code}, owned {u.prop.IsOwned}, network {net}):{why}");
            if (good) ok++;
            yield return null;
        }
        // The summary passes only when every unit passed and there was at least one.
        Util.R((ok == n && n > 0 ? "PASS" : "FAIL") + $" properties registered with their grids: {ok} of {n}");
    }

    private static IEnumerator Fixtures()
    {
        // Bounds colliders must all be triggers. solid counts the enabled, active non-trigger
        // ones. layers collects each distinct layer once as a "/n/" token, e.g. layers 0 and 8
        // give "/0//8/".
        int solid = 0, n = 0;
        string layers = "";
        foreach (var u in Properties.Units)
            if (u.prop.propertyBoundsColliders != null)
                foreach (var c in u.prop.propertyBoundsColliders)
                {
                    if (c == null) continue;
                    n++;
                    if (!c.isTrigger && c.enabled && c.gameObject.activeInHierarchy) solid++;
                    if (!layers.Contains("/" + c.gameObject.layer + "/")) layers += "/" + c.gameObject.layer + "/";
                }
        Util.R(solid == 0 && n > 0 ? $"PASS bounding boxes: {n}, solid {solid} (must be triggers), layers {layers}"
                                   : $"FAIL bounding boxes: {n}, solid {solid} (must be triggers), layers {layers}");
        // Runs before Purchases, so going up from the lobby must be refused while going down from
        // the penthouse is allowed.
        bool blocked = !Lift.AllowedFrom("lobby");          // no access to the penthouse
        bool down = Lift.AllowedFrom("penthouse");
        Util.R(blocked && down ? $"PASS penthouse lift before purchase: up refused {blocked}, down allowed {down}"
                               : $"FAIL penthouse lift before purchase: up refused {blocked}, down allowed {down}");

        // where each for-sale sign stands now
        foreach (var id in new[] { "arcade", "bay3" })
        {
            var u = Properties.Find(id);
            if (u == null || !u.hasSign || u.prop.ForSaleSign == null) continue;
            var sign = u.prop.ForSaleSign.transform;
            // The camera stands 3.5 m out along the sign's facing and 1.2 m above its ground
            // point, then looks horizontally back at a point 0.8 m above that ground.
            Vector3 ground = u.signGround + Vector3.up * 0.8f;
            Vector3 pos = ground + u.signFacing * 3.5f + Vector3.up * 0.4f;
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(pos,
                Quaternion.LookRotation(new Vector3(ground.x - pos.x, 0, ground.z - pos.z).normalized), true); } catch { }
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("sign-" + id);
            Util.R($"for-sale sign of {id} at {Util.V(sign.position)} rotY {sign.eulerAngles.y:F0}, active {sign.gameObject.activeSelf}, {u.signReport}");
        }
    }

    // the realtor's conversation
    public static Conversation Realtor()
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets. The first conversation
        // with this exact name is used, and null means none exists.
        foreach (var c in Resources.FindObjectsOfTypeAll<Conversation>())
            if (c != null && c.name == "Realtor_SellProperty") return c;
        return null;
    }
    /// <summary>
    /// Formats the handler's current choices as " [label: text]" items for the log, or "(none)"
    /// when there is no list.
    /// </summary>
    private static string Choices(DialogueHandler h)
    {
        var sb = new StringBuilder();
        var list = h.CurrentChoices;
        if (list == null) return "(none)";
        foreach (var c in list) sb.Append($" [{c.ChoiceLabel}: {c.ChoiceText}]");
        return sb.ToString();
    }
    /// <summary>
    /// Returns the position of the first current choice the predicate accepts, which is the index
    /// ChoiceSelected expects, or -1 when there is none or no list.
    /// </summary>
    private static int Index(DialogueHandler h, Func<DialogueChoiceData, bool> f)
    {
        var list = h.CurrentChoices;
        if (list == null) return -1;
        for (int i = 0; i < list.Count; i++) if (f(list[i])) return i;
        return -1;
    }
    public static float Balance()
    {
        // Any exception, such as a missing MoneyManager, yields -1 instead of stopping the caller.
        try { return NetworkSingleton<MoneyManager>.Instance.onlineBalance; }
        catch { return -1; }
    }

    private static IEnumerator Purchases()
    {
        var agent = UnityEngine.Object.FindObjectOfType<DialogueHandler_EstateAgent>();
        var conv = Realtor();
        if (agent == null || conv == null) { Util.R($"FAIL realtor: agent {agent != null}, conversation {conv != null}"); yield break; }
        var cottage = Properties.Find("cottage");
        var motel = Properties.Find("motel");
        if (cottage == null || motel == null) { Util.R("FAIL cottage or motel not built"); yield break; }
        // Tops the online balance up to both prices plus 500. For example, prices 2000 and 5000
        // with a balance of 3000 create a 4500 transaction, giving 7500.
        float price = cottage.price + motel.price;
        float before = Balance();
        if (before < price + 500)
        {
            try { NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("Breakwater test funds", (price + 500) - before, 1f, "autotest"); }
            catch (Exception e) { Util.R("funds: " + e.Message); }
        }
        yield return Util.Wait(1.5f);
        Util.R($"online balance {before:F0} -> {Balance():F0}");

        // stand beside the realtor, facing him
        var t = agent.NPC != null ? agent.NPC.transform : agent.transform;
        // Stands 1.6 m in front of the agent's NPC (or the agent itself) and faces back along its
        // forward axis.
        Vector3 spot = t.position + t.forward * 1.6f;
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(spot + Vector3.up * 0.2f, Quaternion.LookRotation(-t.forward), true); } catch { }
        yield return Util.Wait(2.5f);

        // The cottage is reached through the choice containing "purchase a property" and the motel
        // through "purchase a business"; the wait between them lets the first dialogue close.
        yield return Buy(agent, conv, cottage, "purchase a property");
        yield return Util.Wait(2f);
        yield return Buy(agent, conv, motel, "purchase a business");
    }

    /// <summary>
    /// Drives the dialogue in three steps: an entry choice found by lowercase substring of its
    /// text, then the unit whose label equals its property code, then the CONFIRM_CHOICE label. It
    /// waits 2 s after each selection so the next choices are shown. Any missing step ends the
    /// dialogue and stops without a PASS line.
    /// </summary>
    public static IEnumerator Buy(DialogueHandler_EstateAgent agent, Conversation conv, Properties.Unit u, string entry)
    {
        float before = Balance();
        string res = "";
        try { agent.StartDialogue(conv); }
        catch (Exception e) { Util.R($"FAIL buy {u.id}: StartDialogue {e.Message}"); yield break; }
        yield return Util.Wait(2f);
        res += " entry:" + Choices(agent);
        int i = Index(agent, c => (c.ChoiceText ?? "").ToLower().Contains(entry));
        if (i < 0) { Util.R($"FAIL buy {u.id}: no '{entry}' choice;" + res); try { agent.EndDialogue(); } catch { } yield break; }
        agent.ChoiceSelected(i);
        yield return Util.Wait(2f);
        string list = Choices(agent);
        Util.R($"realtor list for '{entry}':" + list);
        yield return Util.ScreenShot("realtor-" + u.id);
        i = Index(agent, c => c.ChoiceLabel == u.code);
        if (i < 0) { Util.R($"FAIL buy {u.id}: not in Ray's list"); try { agent.EndDialogue(); } catch { } yield break; }
        agent.ChoiceSelected(i);
        yield return Util.Wait(2f);
        res += " confirm:" + Choices(agent);
        yield return Util.ScreenShot("realtor-confirm-" + u.id);

        i = Index(agent, c => c.ChoiceLabel == "CONFIRM_CHOICE");
        if (i < 0) { Util.R($"FAIL buy {u.id}: no confirm choice;" + res); try { agent.EndDialogue(); } catch { } yield break; }
        agent.ChoiceSelected(i);
        yield return Util.Wait(2.5f);
        try { if (agent.IsDialogueInProgress) agent.EndDialogue(); } catch { }

        // Passes when the unit is owned and the balance fell by its price to within 1, e.g. 7500
        // before and 5500 after with a price of 2000.
        float spent = before - Balance();
        bool ok = u.prop.IsOwned && Mathf.Abs(spent - u.price) < 1;
        Util.R((ok ? "PASS" : "FAIL") + $" bought {u.id} through Ray: owned {u.prop.IsOwned}, paid {spent:F0} of price {u.price:F0}, sign hidden {u.prop.ForSaleSign == null || !u.prop.ForSaleSign.activeSelf};{res}");
    }

    // the indoor lights that stand inside the unit, and how many of them are on
    private static int LitIn(Properties.Unit u, out int all)
    {
        // Counts indoor lights whose position Properties.UnitAt places in this unit. all receives
        // the total and the return value is how many are enabled.
        int lit = 0; all = 0;
        foreach (var l in NightLights.IndoorLights())
            if (Properties.UnitAt(l.transform.position, 0.2f) == u)
            { all++; if (l.enabled) lit++; }
        return lit;
    }
    private static IEnumerator LookAtSwitch(Properties.Unit u, string shot)
    {
        // The switch normal is flattened to the horizontal. If almost nothing is left, world
        // forward is used instead so the normalise and LookRotation still get a usable direction.
        Vector3 n = u.switchNormal; n.y = 0;
        if (n.sqrMagnitude < 0.01f) n = Vector3.forward;
        n.Normalize();
        Vector3 wall = u.sw.transform.position;
        Vector3 pos = wall + n * 1.3f;            // just off the wall
        // Sets the feet 1.15 m below the switch so it sits in view while facing the wall.
        pos.y = (wall.y - 1.2f) + 0.05f;
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(pos, Quaternion.LookRotation(-n), true); } catch { }
        yield return Util.Wait(2.5f);
        yield return Util.ScreenShot(shot);
    }
    private static IEnumerator Switches()
    {
        Util.R(Properties.SwitchReport);
        foreach (var u in Properties.Units) Util.R($"INFO light switch {u.id}: {u.switchReport}");
        foreach (var id in new[] { "cottage", "motel" })
        {
            var u = Properties.Find(id);
            if (u?.sw == null) { Util.R($"FAIL light switch {id}: none"); continue; }
            yield return LookAtSwitch(u, "switch-" + id);
            // Records the switch state and a refreshed lamp count before toggling, giving the
            // before values for the log.
            bool on0 = u.sw.isOn;
            NightLights.Refresh();
            yield return Util.Wait(1f);
            int all; int lit0 = LitIn(u, out all);
            try { u.sw.Interacted(); } catch (Exception e) { Util.R($"FAIL light switch {id}: Interacted {e.Message}"); continue; }
            yield return Util.Wait(1.2f);            // the lamps come up over a second
            NightLights.Refresh();
            yield return Util.Wait(1f);
            bool on1 = u.sw.isOn;
            int lit1 = LitIn(u, out _);
            yield return Util.ScreenShot("switch-" + id + "-after");
            // Passes when the state flipped, the unit has at least one lamp, and either all its
            // lamps are lit after switching on or none are after switching off.
            bool ok = on1 != on0 && all > 0 && (on1 ? lit1 == all : lit1 == 0);
            Util.R($"{(ok ? "PASS" : "FAIL")} light switch {id}: {(on0 ? "on" : "off")} -> {(on1 ? "on" : "off")}, room lamps lit {lit0} -> {lit1} of {all}");
        }
    }

    private static ItemDefinition Def(string id)
    {
        // Returns null for an id the registry rejects by throwing, so unknown ids are simply
        // skipped.
        try { return Registry.GetItem(id); } catch { return null; }
    }
    private static IEnumerator PlaceItems()
    {
        var found = new List<string>();
        foreach (var id in Candidates)
            if (Def(id) != null) found.Add(id);
        Util.R("items in the registry: " + string.Join(", ", found));
        var bm = NetworkSingleton<BuildManager>.Instance;
        if (bm == null) { Util.R("FAIL no BuildManager"); yield break; }

        // one item per property, on its first grid
        var todo = new[] { ("cottage", new[]{ "growtent", "packagingstation", "mixingstation", "dryingrack", "smallstoragerack" }),
                           ("motel",   new[]{ "launderingstation", "laundering_station", "laundrystation", "smallstoragerack", "packagingstation" }) };
        foreach (var (unitId, wanted) in todo)
        {
            var u = Properties.Find(unitId);
            if (u == null || u.grids.Count == 0) continue;
            string item = null;
            foreach (var id in wanted) if (found.Contains(id)) { item = id; break; }
            if (item == null) { Util.R("FAIL place on " + unitId + ": none of the items found"); continue; }
            var grid = u.grids[0].grid;
            GridItem gi = null;
            string err = "";
            // Creates a single item at grid coordinate (2, 2), rotation 0, with a new GUID. On
            // failure, only the first line of the exception message is kept for the log.
            try { gi = bm.CreateGridItem(Def(item).GetDefaultInstance(1), grid, new Vector2(2f, 2f), 0, Guid.NewGuid().ToString(), null); }
            catch (Exception e) { err = e.Message; int nl = err.IndexOf('\n'); if (nl > 0) err = err.Substring(0, nl); }
            yield return Util.Wait(2f);
            if (gi == null) { Util.R($"FAIL place {item} on {unitId}/{u.grids[0].gameName}: {err}"); continue; }
            bool inBounds = false;
            // Tests a point 0.3 m above the item's origin against the property bounds; a throw
            // leaves it counted as outside.
            try { inBounds = u.prop.DoBoundsContainPoint(gi.transform.position + Vector3.up * 0.3f); } catch { }
            // Grid-local (1, 0, 1) is printed beside the item position as the reference point for
            // comparison; it does not affect the result.
            Vector3 centre = grid.transform.TransformPoint(new Vector3(1f, 0f, 1f));
            Util.R((gi.OwnerGrid == grid && inBounds ? "PASS" : "FAIL")
                + $" placed {item} on {unitId}/{u.grids[0].gameName}: at {Util.V(gi.transform.position)} (tile [2,2] centre {Util.V(centre)}), owner grid ok {gi.OwnerGrid == grid}, inside the property {inBounds}");
            Placed.Add((unitId, item, gi));
            // Moves to the unit's interior spawn and turns horizontally toward the item for the
            // screenshot.
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(u.interiorSpawn + Vector3.up * 0.1f,
                Quaternion.LookRotation(new Vector3(gi.transform.position.x - u.interiorSpawn.x, 0, gi.transform.position.z - u.interiorSpawn.z).normalized), true); } catch { }
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("placed-" + unitId);
        }
    }

    private static string SaveFile(Properties.Unit u)
    {
        // Builds the path as the loaded game folder, then "Businesses" or "Properties", then the
        // unit name plus ".json"; with no LoadManager the folder part is empty and the path is
        // relative.
        return Path.Combine(Singleton<LoadManager>.Instance?.LoadedGameFolderPath ?? "",
            u.business ? "Businesses" : "Properties", u.name + ".json");
    }

    private static IEnumerator SaveAndRead()
    {
        try { Singleton<SaveManager>.Instance.Save(); }
        catch (Exception e) { Util.R("FAIL save: " + e.Message); yield break; }
        float t0 = UnityEngine.Time.realtimeSinceStartup;
        // Waits at least 2 s, then polls IsSaving every half second until 30 s have passed since
        // before the wait.
        yield return Util.Wait(2f);
        while (Singleton<SaveManager>.Instance.IsSaving && Time.realtimeSinceStartup - t0 < 30f)
            yield return Util.Wait(0.5f);
        foreach (var id in new[] { "cottage", "motel" })
        {
            var u = Properties.Find(id);
            if (u == null) continue;
            string file = SaveFile(u);
            if (!File.Exists(file)) { Util.R($"FAIL saved {id}: no file {file}"); continue; }
            string json = File.ReadAllText(file);
            // A plain text match, so it only succeeds when the saved JSON spells the field with
            // exactly this spacing.
            bool owned = json.Contains("\"IsOwned\": true");
            int items = 0;
            // The object count is the length of the top-level "Objects" array; a missing field or
            // unparsable JSON leaves it at 0 and fails the check.
            try { using var d = JsonDocument.Parse(json); items = d.RootElement.GetProperty("Objects").GetArrayLength(); } catch { }
            Util.R($"{(owned && items > 0 ? "PASS" : "FAIL")} saved {id}: '{Path.GetFileName(file)}' owned {owned}, objects {items}");
        }
    }

    // round 2, after a fresh start: the properties come back, their rooms read as built,
    // and the light switch comes back on
    private static IEnumerator Phase2()
    {
        yield return Util.Wait(3f);
        foreach (var id in new[] { "cottage", "motel" })
        {
            var u = Properties.Find(id);
            if (u == null) { Util.R($"FAIL {id} not built"); continue; }
            // Counts tiles across all the unit's grids that have at least one buildable occupant;
            // any count above zero shows placed items came back.
            int covered = 0;
            foreach (var (_, _, grid, _) in u.grids)
                foreach (var t in grid.Tiles)
                    if (t != null && t.BuildableOccupants != null && t.BuildableOccupants.Count > 0) covered++;
            Util.R($"{(u.prop.IsOwned && covered > 0 ? "PASS" : "FAIL")} after a fresh start {id}: owned {u.prop.IsOwned}, tiles under placed items {covered}");
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(u.interiorSpawn + Vector3.up * 0.1f, Quaternion.identity, true); } catch { }
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("reloaded-" + id);
        }
        var cot = Properties.Find("cottage");
        if (cot?.sw != null)
            Util.R((cot.sw.isOn ? "PASS" : "FAIL") + $" after a fresh start the cottage's light switch is {(cot.sw.isOn ? "on" : "off")} (left on before saving)");
        var arc = Properties.Find("arcade");
        // The arcade is only reported, never passed or failed, since round one does not buy it.
        if (arc != null) Util.R($"INFO arcade (not bought) owned {arc.prop.IsOwned}");
    }
}
