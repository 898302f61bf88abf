/*
 * Developer hotkeys F5 to F11 that shift game time, bring a car, teleport the player, load or
 * unload the island and flip the gate flags. Update reads key presses with wasPressedThisFrame, so
 * it has to run once per frame to catch them. Everything is switched off unless a file named
 * dev.flag sits in the mod directory. The game clock is looked up lazily and cached, with failed
 * lookups retried at most every five seconds.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Breakwater;

/// <summary>Shortcuts that let one person test things that usually take a real wait.</summary>
public static class DevKeys
{
    /// <summary>
    /// Null until the first Update checks for dev.flag, then fixed; nothing shown here resets it,
    /// so adding or removing the file later has no effect.
    /// </summary>
    static bool? on;
    static TimeManager clock;
    static float nextClockSearch;

    static TimeManager Clock()
    {
        if (clock != null) return clock;
        // Throttles the costly FindObjectOfType: if a search at unscaled time 10 finds nothing,
        // the next one happens at 15 or later.
        if (Time.unscaledTime < nextClockSearch) return null;
        nextClockSearch = Time.unscaledTime + 5f;
        clock = UnityEngine.Object.FindObjectOfType<TimeManager>();
        return clock;
    }

    /// <summary>True from 19:00 to 06:00 game time.</summary>
    public static bool IsNight()
    {
        var t = Clock();
        // CurrentTime is read as hhmm, so 19:30 is 1930. Without a clock the 1200 fallback makes
        // this report day.
        var h = t != null ? t.CurrentTime : 1200;
        return h >= 1900 || h < 600;
    }

    public static string ToggleDayNight()
    {
        nextClockSearch = 0f;   // search again right away if the clock was lost
        var t = Clock();
        if (t == null) return "no TimeManager";
        bool night = IsNight();
        // Jumps to noon from night and to 23:00 from day, so a run at 2030 sets 1200, and a second
        // press sets 2300.
        int to = night ? 1200 : 2300;
        t.SetTime(to);
        string why = $"time {(night ? "night -> day" : "day -> night")} ({to:0000}), clock now {t.CurrentTime}";
        BreakwaterMod.Log.Msg(why);
        return why;
    }

    /// <summary>Put a car in front of whoever is playing, spawning one if they own none.</summary>
    public static string CarToPlayer()
    {
        var p = Player.Local;
        if (p == null) return "no player";
        var vm = UnityEngine.Object.FindObjectOfType<VehicleManager>();
        if (vm == null) return "no VehicleManager";
        var pt = p.transform;
        var fwd = pt.forward;
        // Flattening the facing keeps the car level; looking straight up or down leaves almost no
        // horizontal part, so world forward is used instead of normalizing a near-zero vector.
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        fwd.Normalize();
        // Five units ahead and 0.8 up, so the car is not placed inside the ground.
        var at = pt.position + fwd * 5f + Vector3.up * 0.8f;
        var face = Quaternion.LookRotation(fwd);

        LandVehicle car = null;
        var owned = vm.PlayerOwnedVehicles;
        // Only the first owned vehicle is moved; the others stay where they are.
        if (owned != null && owned.Count > 0) car = owned[0];
        string how;
        if (car == null) { car = vm.SpawnAndReturnVehicle("shitbox", at, face, true); how = "spawned"; }
        else { car.SetTransform(at, face); how = "moved"; }

        string why = $"car {how}: {(car != null ? car.VehicleCode : "null")} at {Util.V(at)}";
        BreakwaterMod.Log.Msg(why);
        return why;
    }

    public static int OwnedCars()
    {
        var vm = UnityEngine.Object.FindObjectOfType<VehicleManager>();
        // Returns -1 when there is no manager or list, so that case is not confused with owning
        // zero cars.
        return vm != null && vm.PlayerOwnedVehicles != null ? vm.PlayerOwnedVehicles.Count : -1;
    }

    public static void Update()
    {
        if (!on.HasValue) on = System.IO.File.Exists(System.IO.Path.Combine(BreakwaterMod.Dir, "dev.flag"));
        if (!on.Value) return;
        var kb = Keyboard.current;
        if (kb == null) return;

        // Each key is checked separately, so several can fire in one frame, and a throw in one
        // handler is logged without skipping the keys after it.
        if (kb.f5Key.wasPressedThisFrame) { try { ToggleDayNight(); } catch (Exception e) { BreakwaterMod.Log.Warning("day/night: " + e.Message); } }
        if (kb.f6Key.wasPressedThisFrame) { try { CarToPlayer(); } catch (Exception e) { BreakwaterMod.Log.Warning("car: " + e.Message); } }

        if (kb.f7Key.wasPressedThisFrame)
        {
            try
            {
                PlayerSingleton<PlayerMovement>.Instance.Teleport(
                    new Vector3(-3f, 0.2f, -38.0f), Quaternion.LookRotation(Vector3.back), true);
            }
            catch (Exception e) { BreakwaterMod.Log.Warning(e.Message); }
        }
        if (kb.f8Key.wasPressedThisFrame)
        {
            // F8 toggles: if the island is loaded it is unloaded, otherwise loading starts as a
            // coroutine and takes more than one frame.
            if (Island.Root != null) Island.Unload("F8");
            else MelonLoader.MelonCoroutines.Start(Island.Load());
        }
        if (kb.f9Key.wasPressedThisFrame)
        {
            Gate.DevBypass = !Gate.DevBypass;
            BreakwaterMod.Log.Msg("dev lock bypass " + Gate.DevBypass);
        }
        if (kb.f11Key.wasPressedThisFrame)
        {
            // Toggles so it can be checked both ways, and so the island can be put back closed by hand.
            Gate.SetRepaired(!Gate.S.bridgeRepaired);
            BreakwaterMod.Log.Msg("bridge repaired " + Gate.S.bridgeRepaired);
        }
        if (kb.f10Key.wasPressedThisFrame)
        {
            var inside = Util.FromBlender(new Vector3(-18.5f, 360f, -3.2f));
            try
            {
                PlayerSingleton<PlayerMovement>.Instance.Teleport(
                    inside, Quaternion.identity, true);
            }
            catch (Exception e) { BreakwaterMod.Log.Warning(e.Message); }
        }
    }
}
