/*
 * Runs the mod through MelonLoader. At start it finds the data folder and checks the environment,
 * and only if that check passes does it patch content and maybe start the test harness. The scene
 * hooks build the island systems when "Main" loads and clear them when it unloads. The frame hooks
 * run each system through T, which times it and catches its errors. Enabled gates every hook
 * except OnGUI. Util holds shared helpers for the test report, screenshots, Blender coordinates
 * and placing a Scamazon order.
 */
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using System.IO;
using System.Text;

namespace Breakwater;

public class BreakwaterMod : MelonMod
{
    public static BreakwaterMod I;
    public static string Dir;
    public static MelonLogger.Instance Log;
    public static bool Enabled;

    public override void OnInitializeMelon()
    {
        I = this;
        Log = LoggerInstance;
        Dir = FindDataDir();
        // This runs even when no data was found, because FindDataDir then returns the expected
        // path under UserData.
        Directory.CreateDirectory(Dir);
        // When this is false, no patches are applied and every scene and frame hook below returns
        // at once.
        Enabled = Safety.CheckEnvironment(out var why);
        Log.Msg((Enabled ? "ENABLED" : "DISABLED") + ": " + why);
        if (!Enabled) return;
        // Always-on content patches, applied once at startup.
        try { IslandRegion.Patch(); } catch (System.Exception e) { Log.Error("patches: " + e); }
        // An autotest.cfg makes this a test run: the harness starts at the main menu.
        if (File.Exists(Path.Combine(Dir, "autotest.cfg"))) MelonCoroutines.Start(AutoTest.Run());
    }

    // The mod data lives in a Breakwater folder in UserData, or near it.
    static string FindDataDir()
    {
        // A folder counts as data only when it has both island/manifest.json and an overpass
        // subfolder.
        bool IsData(string r) =>
            File.Exists(Path.Combine(r, "island", "manifest.json"))
            && Directory.Exists(Path.Combine(r, "overpass"));
        string userData = MelonEnvironment.UserDataDirectory;
        string adjacent = Path.Combine(userData, "Breakwater");
        if (IsData(adjacent)) return adjacent;
        // Not where we expected: look a few folders up from the mod and its data
        // folder (someone may have put Breakwater somewhere else).
        var starts = new System.Collections.Generic.List<string> { userData };
        // Both the location MelonLoader reports and the runtime's own location are tried; a null
        // or empty one is skipped.
        foreach (string loc in new[] { I?.MelonAssembly?.Location, typeof(BreakwaterMod).Assembly.Location })
        {
            try
            {
                if (string.IsNullOrEmpty(loc)) continue;
                var d = new DirectoryInfo(Path.GetDirectoryName(loc) ?? "");
                // Checks the assembly's own folder and up to four of its parents. For a dll in
                // Game/Mods, this finds Game/UserData when i is 1.
                for (int i = 0; i < 5 && d != null; i++, d = d.Parent)
                {
                    string u = Path.Combine(d.FullName, "UserData");
                    // Contains keeps a folder that is reached from both locations from being
                    // searched twice.
                    if (Directory.Exists(u) && !starts.Contains(u)) starts.Add(u);
                }
            }
            catch { }
        }
        // Each start is searched two levels deep: the folder itself, its children, then its
        // grandchildren. The first match in enumeration order wins. If a folder can't be read, the
        // search moves on to the next start.
        foreach (string start in starts)
        {
            try
            {
                if (IsData(start)) return start;
                foreach (string d in Directory.GetDirectories(start))
                {
                    if (IsData(d)) return d;
                    foreach (string e in Directory.GetDirectories(d))
                        if (IsData(e)) return e;
                }
            }
            catch { }
        }
        return adjacent; // nothing found: report where it should be
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        if (!Enabled) return;
        Log.Msg($"Scene loaded: {sceneName} ({buildIndex})");
        Safety.CheckSavePaths();
        // Each system is built in its own try, so one failing build doesn't stop the ones after
        // it.
        if (sceneName == "Main")
        {
            // This runs before the builds, so NetCopies.Report at the end counts only this scene's
            // copies.
            NetCopies.Clear();          // new scene = new objects
            try { OverpassCollision.Apply(); } catch (System.Exception e) { Log.Error("overpass collision: " + e); }
            try { Properties.Build(Island.IslandDir); } catch (System.Exception e) { Log.Error("properties: " + e); }
            try { IslandNpcs.Build(Island.IslandDir); } catch (System.Exception e) { Log.Error("island npcs: " + e); }
            // Graffiti is skipped only in a test run whose config sets graffiti to "0". Outside a
            // test run it is always built.
            try { if (!File.Exists(Path.Combine(Dir, "autotest.cfg")) || AutoTest.Cfg("graffiti", "1") != "0") Graffiti.Build(Island.IslandDir); } catch (System.Exception e) { Log.Error("graffiti: " + e); }
            try { IslandRegion.Build(); } catch (System.Exception e) { Log.Error("island region: " + e); }
            try { LowTide.Build(); } catch (System.Exception e) { Log.Error("low tide: " + e); }
            try { ScamazonShop.Build(); } catch (System.Exception e) { Log.Error("scamazon shop: " + e); }
            Log.Msg(NetCopies.Report);
            // This call is outside any try, so an exception here reaches MelonLoader.
            Island.OnMainSceneLoaded();
        }
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        if (!Enabled) return;
        if (sceneName == "Main")
        {
            Island.OnMainSceneUnloaded();
            OverpassCollision.Restore();
            Properties.OnMainSceneUnloaded();
            IslandNpcs.Clear();
            Graffiti.Clear();
            IslandRegion.Clear();
            Gangs.Clear();
            Birds.Clear();
            LowTide.Clear();
            ScamazonShop.Clear();
            Visitors.Clear();
            BridgeWalkers.Clear();
            Courier.Clear();
        }
    }

    /// <summary>
    /// Not gated by Enabled. Exceptions are swallowed without logging, and a throw ends the
    /// remaining GUI calls for that frame.
    /// </summary>
    public override void OnGUI()
    {
        try
        {
            Doors.OnGUI();
            Shops.OnGUI();
            Lift.OnGUI();
            Blunder.OnGUI();
            Gangs.OnGUI();
            LowTide.OnGUI();
            Courier.OnGUI();
        }
        catch { }
    }

    public override void OnUpdate()
    {
        if (!Enabled) return;
        // Each index must match that system's position in partNames. Index 0 times both DevKeys
        // and Island under the name "island".
        T(0, () => { DevKeys.Update(); Island.Update(); }, "Update");
        T(1, Blunder.Update, "Blunder");
        T(2, Scamazon.Update, "Scamazon");
        T(3, Courier.Frame, "courier");
        T(4, IslandNpcs.Tick, "islanders");
        T(5, IslandPolice.Update, "police");
        T(6, Gangs.Update, "gangs");
        T(7, LowTide.Update, "low tide");
        T(8, IslandRegion.Tick, "region");
        T(9, NetCopies.HostTick, "net copies");
        T(10, BridgeWalkers.Tick, "bridge walkers");
        T(11, Visitors.Tick, "visitors");
        T(12, Coop.HostTick, "co-op");
    }

    public override void OnLateUpdate()
    {
        if (!Enabled) return;
        try { LoadHold.LateUpdate(); } catch (System.Exception e) { Log.Error("load hold: " + e); }
        try { IslandRegion.LateTick(); } catch { }
        try { Courier.LateTick(); } catch { }
    }

    // Per-system frame timing: the worst time and the count of slow frames.
    static readonly string[] partNames = { "island", "blunder", "scamazon", "courier",
        "islanders", "police", "gangs", "low tide", "region", "net copies",
        "bridge walkers", "visitors", "co-op" };
    /// <summary>
    /// Both arrays are sized 13 to match partNames and the indices 0 to 12 used in OnUpdate.
    /// </summary>
    static readonly double[] partMax = new double[13];
    static readonly int[] partSlow = new int[13];
    static readonly System.Diagnostics.Stopwatch partSw = new System.Diagnostics.Stopwatch();

    /// <summary>
    /// All calls share one stopwatch, so T must not be called from inside another T. A failing call
    /// is still timed. For example, a run of 5.2 ms raises that part's max to 5.2 if it was lower
    /// and counts as one slow frame.
    /// </summary>
    static void T(int i, System.Action a, string what)
    {
        partSw.Restart();
        try { a(); }
        catch (System.Exception e) { Log.Error($"{what}: {e}"); }
        double ms = partSw.Elapsed.TotalMilliseconds;
        if (ms > partMax[i]) partMax[i] = ms;
        if (ms > 4) partSlow[i]++;
    }

    /// <summary>
    /// Call this to start a fresh measuring window; the maxima and counts otherwise build up for
    /// the whole session.
    /// </summary>
    public static void ResetParts()
    {
        System.Array.Clear(partMax, 0, partMax.Length);
        System.Array.Clear(partSlow, 0, partSlow.Length);
    }

    /// <summary>
    /// Lists only parts whose worst time went over 1 ms, such as " gangs max 6.3 ms (2 frames &gt;
    /// 4 ms);".
    /// </summary>
    public static string PartsReport()
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < partNames.Length; i++)
            if (partMax[i] > 1.0) sb.Append($" {partNames[i]} max {partMax[i]:F1} ms ({partSlow[i]} frames > 4 ms);");
        return sb.Length == 0 ? " all parts under 1 ms" : sb.ToString();
    }
}

// Shared helpers
public static class Util
{
    /// <summary>
    /// Uses real time, so a change to Time.timeScale doesn't affect it. It yields once per frame
    /// until the time has passed.
    /// </summary>
    public static System.Collections.IEnumerator Wait(float seconds)
    {
        float end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end) yield return null;
    }

    public static string ReportPath => System.IO.Path.Combine(BreakwaterMod.Dir, "test_report.txt");
    public static StringBuilder Report = new StringBuilder();

    /// <summary>
    /// Rewrites the whole report file on every call, so the file always holds the full log so far.
    /// Write errors are ignored.
    /// </summary>
    public static void R(string s)
    {
        Report.AppendLine(s);
        BreakwaterMod.Log.Msg("[test] " + s);
        try { File.WriteAllText(ReportPath, Report.ToString()); } catch {}
    }

    public static string V(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";
    // Blender's export is z-up; Unity is y-up.
    public static Vector3 ToBlender(Vector3 u) => new Vector3(u.x, u.z, u.y);
    /// <summary>
    /// The y/z swap undoes itself, so FromBlender(ToBlender(v)) gives back v.
    /// </summary>
    public static Vector3 FromBlender(Vector3 b) => new Vector3(b.x, b.z, b.y);

    /// <summary>
    /// Builds the full hierarchy path, such as "Root/Child/Leaf", by putting each parent's name in
    /// front.
    /// </summary>
    public static string Path(Transform t)
    {
        var sb = new StringBuilder(t.name);
        for (var p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
        return sb.ToString();
    }

    public static string ShotDir => System.IO.Path.Combine(BreakwaterMod.Dir, "shots");

    public static System.Collections.IEnumerator ScreenShot(string name)
    {
        Directory.CreateDirectory(ShotDir);
        string p = System.IO.Path.Combine(ShotDir, name + ".png");
        yield return new WaitForEndOfFrame();
        // CaptureScreenshot defers the write to the end of the frame; let it flush.
        try { ScreenCapture.CaptureScreenshot(p); R("screenshot " + name); }
        catch (System.Exception e) { R("screenshot " + name + " failed: " + e.Message); }
        // Two more frames pass before the caller continues.
        yield return null; yield return null;
    }

    // Photograph a view we moved ourselves: a hidden camera cloned from the game's
    // main camera, so lighting and rendering match. Used when the player has to stay
    // put between shots (driving, say), where teleporting then shooting is not an option.
    public static void CamShot(string name, Vector3 from, Vector3 at)
    {
        Directory.CreateDirectory(ShotDir);
        string p = System.IO.Path.Combine(ShotDir, name + ".png");
        GameObject go = null;
        RenderTexture rt = null;
        Texture2D tex = null;
        try
        {
            go = new GameObject("BW shot camera");
            var cam = go.AddComponent<Camera>();
            var main = Camera.main;
            // Copies the main camera's settings first and then overrides field of view and near
            // clip. With no main camera, Unity's default camera settings are used.
            if (main != null) cam.CopyFrom(main);
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.05f;
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(at - from));
            // The image is always 1600x900 with a 24-bit depth buffer, whatever the screen size.
            rt = new RenderTexture(1600, 900, 24);
            cam.targetTexture = rt;
            cam.Render();
            // The active render texture is saved and put back so other rendering isn't pointed at
            // this one.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(p, ImageConversion.EncodeToPNG(tex));
            cam.targetTexture = null;
            R("camera shot " + name);
        }
        catch (System.Exception e) { R("camera shot " + name + " failed: " + e.Message); }
        // Cleanup runs whether the shot succeeded or failed; each object is destroyed only if it
        // was created.
        if (rt != null) UnityEngine.Object.Destroy(rt);
        if (tex != null) UnityEngine.Object.Destroy(tex);
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// A Scamazon order placed as the player would in the phone's Delivery app: each item's quantity
    /// put in the Scamazon entry's cart, the company's dock chosen, and the order submitted.
    /// </summary>
    public static void Consignment((string item, int quantity)[] items)
    {
        var entry = ScamazonShop.AppShop;
        if (entry == null) { R("consignment: no Scamazon entry in the Delivery app"); return; }
        var asked = new System.Collections.Generic.List<string>();
        // Only these items: whatever was left in the cart is taken out first.
        foreach (var e in entry.listingEntries) if (e != null) e.SelectedQuantity = 0;
        // Items are matched by ID. An item with no listing is left out of the order and out of the
        // report line.
        foreach (var (item, quantity) in items)
            foreach (var e in entry.listingEntries)
                if (e?.Listing?.Item != null && e.Listing.Item.ID == item) { e.SelectedQuantity = quantity; asked.Add(quantity + " x " + item); }
        // The dock of where the company is: the warehouse's from level 3, the garage's before.
        var docks = Properties.Find(Scamazon.UnitId)?.prop?.LoadingDocks;
        Il2CppScheduleOne.Delivery.LoadingDock dock = null;
        if (docks != null)
            foreach (var d in docks)
                if (d != null && (dock == null || d.name.Contains("warehouse") == Scamazon.AtWarehouse && dock.name.Contains("warehouse") != Scamazon.AtWarehouse)) dock = d;
        // dock stays null when the property or its docks can't be found, and the order is still
        // submitted.
        entry.DestinationDock = dock;
        entry.SubmitOrder();
        R($"consignment: {string.Join(", ", asked)} ordered from Scamazon to {(dock != null ? dock.name : "no dock")}; {ScamazonShop.Last}");
    }
}
