/*
 * Runs an unattended test session driven by key=value settings in autotest.cfg. It waits for the
 * main menu, reuses or creates a disposable world in the chosen slot, waits for the game to load
 * and the intro to finish, then runs the test coroutine picked by mode. It can quit the
 * application at the end. Coop guest mode skips loading the world entirely. Each test body runs
 * inside Guard, which drives nested coroutines itself so that an exception at any depth is logged
 * as a failure.
 */
using System.Collections;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Cutscenes;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.CharacterCreator;

namespace Breakwater;

public static class AutoTest
{
    public const string WorldName = "Breakwater Test";
    public static bool Quiet;

    static Dictionary<string, string> cfg;
    /// <summary>
    /// Reads the file once and caches it. A line without '=', or with '=' as its first character,
    /// is ignored, and a repeated key keeps the last value. The line is split at the first '=', so
    /// "mode = probe" gives key "mode" and value "probe", and a value may itself contain '='.
    /// </summary>
    public static string Cfg(string key, string def)
    {
        if (cfg == null)
        {
            cfg = new();
            foreach (var l in File.ReadAllLines(Path.Combine(BreakwaterMod.Dir, "autotest.cfg")))
            {
                var i = l.IndexOf('=');
                if (i > 0) cfg[l[..i].Trim()] = l[(i + 1)..].Trim();
            }
        }
        return cfg.TryGetValue(key, out var v) ? v : def;
    }

    public static IEnumerator Run()
    {
        Util.Report.Clear();
        Util.R("autotest start " + DateTime.Now.ToString("s") + " mode=" + Cfg("mode", "probe"));
        int slot = int.Parse(Cfg("slot", "0"));
        string mode = Cfg("mode", "probe");
        // Coop modes keep running while the window is unfocused.
        if (mode.StartsWith("coop")) Application.runInBackground = true;
        if (mode == "coopguest")
        {
            yield return Guard(CoopProbe.Guest());
            Util.R("autotest done"); if (Cfg("quit", "1") == "1") { yield return Util.Wait(2f); Application.Quit(); }
            yield break;
        }
        float t0 = Time.realtimeSinceStartup;
        SetupScreen setup = null;
        // Polls once a second for up to 180 s until a SetupScreen exists and LoadManager has an
        // instance.
        while (Time.realtimeSinceStartup - t0 < 180f)
        {
            var all = Resources.FindObjectsOfTypeAll<SetupScreen>();
            if (all != null && all.Length > 0 && Singleton<LoadManager>.Instance != null) { setup = all[0]; break; }
            yield return Util.Wait(1f);
        }
        if (setup == null) { Util.R("FAIL: SetupScreen not found"); yield break; }
        yield return Util.Wait(4f);
        Safety.CheckSavePaths();
        // The run stops here if the mod is not enabled after the save-path check.
        if (!BreakwaterMod.Enabled) yield break;
        var lm = Singleton<LoadManager>.Instance;
        bool fresh = true;
        try
        {
            var saves = LoadManager.SaveGames;
            if (saves != null && slot < saves.Length && saves[slot] != null)
            {
                // A save in the slot is reused only if its organisation name is the test world's
                // name; any other save makes the run stop without loading it.
                if (saves[slot].OrganisationName != WorldName) { Util.R($"FAIL: slot {slot} is '{saves[slot].OrganisationName}', refusing"); yield break; }
                fresh = false;
                Util.R("reusing disposable world: " + saves[slot].SavePath);
                lm.StartGame(saves[slot], false, false);
            }
            else
            {
                // An empty slot gets a new world named WorldName with the skip-intro toggle set.
                setup.Initialize(slot);
                if (setup.InputField != null) setup.InputField.text = WorldName;
                if (setup.SkipIntroToggle != null) setup.SkipIntroToggle.isOn = true;
                Util.R($"creating disposable world in isolated slot {slot}");
                // StartGame runs the loading coroutine itself.
                setup.StartGame();
            }
        }
        catch (Exception e) { Util.R("FAIL starting game: " + e); yield break; }
        t0 = Time.realtimeSinceStartup;
        // Waits up to 300 s for the loaded game, the local player and the player movement
        // singleton.
        while (Time.realtimeSinceStartup - t0 < 300f)
        {
            if (lm.IsGameLoaded && Player.Local != null && PlayerSingleton<PlayerMovement>.Instance != null) break;
            yield return Util.Wait(1f);
        }
        // The failure test checks only the loaded flag and the local player, not the movement
        // singleton.
        if (!lm.IsGameLoaded || Player.Local == null) { Util.R("FAIL: game did not load"); yield break; }
        Util.R("game loaded (" + (fresh ? "new" : "reused") + ") at " + lm.LoadedGameFolderPath);
        if (LoadHold.Showing) { Util.R("the loading screen is being held for the island: " + Island.ProgressText); yield return Util.ScreenShot("load-hold"); }
        Safety.CheckSavePaths();
        if (!BreakwaterMod.Enabled) yield break;
        yield return FinishIntro();
        // The settle time in seconds comes from the config and defaults to 8.
        yield return Util.Wait(float.Parse(Cfg("settle", "8")));
        IEnumerator body = null;
        try
        {
            // An unknown mode leaves body null, so the run goes straight to "autotest done". An
            // exception while getting the body is logged, and the run ends the same way.
            switch (mode)
            {
                case "probe": body = Probe.Run(); break;
                case "navprobe": body = Probe.NavProbe(); break;
                case "builders": body = BuildersTests.Run(); break;
                case "navdebug": body = Probe.NavDebug(); break;
                case "route": body = BuildersTests.RunRoute(); break;
                case "overpass": body = OverpassTests.Run(); break;
                case "slice": body = SliceTests.Run(); break;
                case "drive": body = DriveTest.Run(); break;
                case "shops": body = ShopTest.Run(); break;
                case "interiors": body = InteriorTest.Run(); break;
                case "propprobe": body = PropertyProbe.Run(); break;
                case "propexp": body = PropertyProbe.Experiment(); break;
                case "properties": body = PropertyTest.Run(); break;
                case "blunder": body = BlunderTest.Run(); break;
                case "scamazon": body = ScamazonTest.Run(); break;
                case "people": body = PeopleTest.Run(); break;
                case "police": body = PoliceTest.Run(); break;
                case "launderprobe": body = LaunderProbe.Run(); break;
                case "npcprobe": body = NpcProbe.Run(); break;
                case "actionprobe": body = ActionProbe.Run(); break;
                case "gangs": body = GangTest.Run(); break;
                case "lowtide": body = LowTideTest.Run(); break;
                case "bridge": body = BridgeTest.Run(); break;
                case "lookprobe": body = LookProbe.Run(); break;
                case "sprayprobe": body = SprayProbe.Run(); break;
                case "gapprobe": body = GapProbe.Run(); break;
                case "region": body = RegionTest.Run(); break;
                case "coophost": body = CoopProbe.Host(); break;
                case "spray": body = SprayTest.Run(); break;
                case "gasprobe": body = GasProbe.Run(); break;
                default: Util.R("unknown mode " + mode); break;
            }
        }
        catch (Exception e) { Util.R("FAIL mode setup: " + e); }
        if (body != null) yield return Guard(body);
        Util.R("autotest done");
        // The application quits only when quit is exactly "1", which is the default, after a 2 s
        // pause.
        if (Cfg("quit", "1") == "1") { yield return Util.Wait(2f); Application.Quit(); }
    }

    /// <summary>
    /// Calls Done on every open character creator and returns true if at least one call succeeded.
    /// A call that throws is logged and does not count.
    /// </summary>
    static bool CloseCreator()
    {
        bool did = false;
        foreach (var c in Resources.FindObjectsOfTypeAll<CharacterCreator>())
        {
            if (c != null && c.IsOpen) { try { c.Done(); did = true; } catch (Exception e) { Util.R("creator Done failed: " + e.Message); } }
        }
        return did;
    }

    static bool IntroPlaying()
    {
        foreach (var m in Resources.FindObjectsOfTypeAll<IntroManager>())
            if (m != null && m.IsPlaying) return true;
        return false;
    }

    // While the intro is playing, keep trying to close the character creator (up to 200 s), then start the background watcher.
    public static IEnumerator FinishIntro()
    {
        float t0 = Time.realtimeSinceStartup;
        bool did = false;
        bool intro = IntroPlaying();
        // The loop runs only if the intro was already playing on entry.
        while (intro && !did && Time.realtimeSinceStartup - t0 < 200f)
        {
            did = CloseCreator();
            if (!did) yield return Util.Wait(1f);
        }
        if (did)
        {
            Util.R($"character creator closed with Done() after {Time.realtimeSinceStartup - t0:F0}s");
            yield return Util.Wait(8f);
        }
        // The watcher starts whether or not the creator was closed here, and it runs on its own
        // after this method returns.
        MelonCoroutines.Start(CreatorWatch());
        Util.R($"intro={intro} creatorDone={did}; player at {Util.V(Player.Local.transform.position)}");
        yield return Util.Wait(2f);
    }

    // Background watcher: closes the character creator whenever it is open while a player is in the world, unless Quiet is set.
    static IEnumerator CreatorWatch()
    {
        // The watcher stops once there is no local player.
        while (Player.Local != null)
        {
            if (!Quiet && CloseCreator()) BreakwaterMod.Log.Msg("watcher closed character creator");
            yield return Util.Wait(1f);
        }
    }
    public static IEnumerator Guard(IEnumerator e)
    {
        // exception-safe wrapper: a nested coroutine that throws is logged and ends the run
        var stack = new Stack<IEnumerator>();
        stack.Push(e);
        while (stack.Count > 0)
        {
            // Steps the innermost coroutine on the stack. A finished one is popped, so its parent
            // continues. A yielded IEnumerator is pushed and driven here, and any other yielded
            // value is passed up to the scheduler. An exception at any depth abandons the whole
            // stack and ends Guard normally, so the caller carries on.
            var cur = stack.Peek();
            object yielded;
            bool more;
            try { more = cur.MoveNext(); yielded = more ? cur.Current : null; }
            catch (Exception ex) { Util.R("FAIL exception: " + ex); yield break; }
            if (!more) { stack.Pop(); continue; }
            if (yielded is IEnumerator n) stack.Push(n); else yield return yielded;
        }
    }
}
