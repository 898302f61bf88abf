using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;

namespace Breakwater;

// Dev helper: teleports the local player.
public static class RegionTest
{
    // Puts the player's feet at a point, facing level towards another.
    private static void Go(Vector3 feet, Vector3 at)
    {
        // Any failure, such as no local player yet, is swallowed and the player stays put.
        try
        {
            var b = PlayerSingleton<PlayerMovement>.Instance;
            // The look direction drops its height, so the player turns only around the vertical
            // axis.
            b.Teleport(feet, Quaternion.LookRotation(new Vector3(at.x - feet.x, 0, at.z - feet.z).normalized), true);
        }
        catch {}
    }

    public static System.Collections.IEnumerator Run() { throw new NotImplementedException(); }
}
