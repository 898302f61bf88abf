/*
 * Runs a scripted test drive as one long coroutine and logs each result line through Util.R,
 * marked PASS, WARN or FAIL. Run loads the island if needed and measures frame times with and
 * without it. It then teleports the player through a fixed list of viewpoints, taking a screenshot
 * at each one, and casts rays and a capsule along the road, bridge deck, overpass and stair path.
 * Go handles each teleport, wait and screenshot, and Frames samples frame durations. Frames raises
 * AutoTest.Quiet while it samples and resets Island's per-frame counters first. The day/night
 * toggle is flipped twice, so the run ends in the time of day it started with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;

namespace Breakwater;

// A scripted trip around the finished island with a screenshot at each viewpoint, frame time
// measurements and collider probes along the bridge and the overpass.
public static class DriveTest
{
    /// <summary>
    /// Teleports the player to a point given in Blender coordinates, facing another Blender point,
    /// then waits, logs where the player actually is and saves a screenshot under the given name.
    /// </summary>
    static IEnumerator Go(string name, Vector3 blender, Vector3 lookBlender)
    {
        var pos = Util.FromBlender(blender);
        var look = Util.FromBlender(lookBlender) - pos;
        // Zeroing the height keeps the facing level, so a target above or below the position only
        // sets the heading.
        look.y = 0;
        // A failed teleport is only logged; the wait, position readout and screenshot still run
        // wherever the player is.
        try
        {
            PlayerSingleton<PlayerMovement>.Instance.Teleport(pos, Quaternion.LookRotation(look.normalized), true);
        }
        catch (Exception e) { Util.R("teleport " + name + " failed: " + e.Message); }
        // The position is read after this wait, so the log shows where the player came to rest
        // rather than the requested point.
        yield return Util.Wait(4f);
        Util.R(name + ": player at " + Util.V(Player.Local.transform.position));
        yield return Util.ScreenShot(name);
    }

    // How smoothly frames are drawn for a while: median, 99th percentile, worst, and the
    // frames that take more than twice the median.
    static IEnumerator Frames(string label, float seconds)
    {
        // Quiet is raised for the whole sample and cleared at the end, so after any Frames call it
        // is false, whatever it was before.
        AutoTest.Quiet = true;
        yield return Util.Wait(1.5f);
        // The counters are reset after the settle wait, so the PerfReport at the end covers
        // roughly the same window as the sampled frames.
        Island.PerfReset();
        var times = new List<float>();
        var at = new List<float>();
        float t1 = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - t1 < seconds)
        {
            // Durations in milliseconds and their offsets in seconds go into parallel lists that
            // share an index, which the hitch listing relies on.
            times.Add(Time.unscaledDeltaTime * 1000f);
            at.Add(Time.realtimeSinceStartup - t1);
            yield return null;
        }
        var sorted = new List<float>(times);
        sorted.Sort();
        // With 900 frames the median is index 450, the 99th percentile index (int)891.0 = 891 and
        // the worst index 899. seconds must be positive so that at least one frame is sampled; an
        // empty list would make these indexes throw.
        float median = sorted[sorted.Count / 2], p99 = sorted[(int)(sorted.Count * 0.99f)], worst = sorted[sorted.Count - 1];
        int hitches = 0;
        var where = new System.Text.StringBuilder();
        for (int i = 0; i < times.Count; i++)
        {
            // Both conditions must hold. With a median of 8 ms, a 17 ms frame is a hitch (over 16
            // and 9 ms longer). With a median of 3 ms, a 10 ms frame is not, because it is only 7
            // ms longer.
            if (times[i] > median * 2f && times[i] - median > 8f)
            {
                hitches++;
                // Only the first 14 hitch times are listed, but every hitch is counted.
                if (hitches <= 14) where.Append($"{at[i]:F2}s({times[i]:F0}ms) ");
            }
        }
        // Allows one hitch per four seconds: over 15 s the limit is 3.75, so 3 hitches pass and 4
        // give WARN.
        Util.R((hitches <= seconds * 0.25f ? "PASS" : "WARN") + $" frame times {label}, {seconds:F0} s: median {median:F1} ms, "
            + $"99th percentile {p99:F1} ms, worst {worst:F1} ms, frames more than twice the median and 8 ms longer: {hitches}; at {where}");
        Util.R("   our own work per frame: " + Island.PerfReport());
        AutoTest.Quiet = false;
    }

    /// <summary>
    /// Must be started as a coroutine; it yields across many waits and teleports.
    /// </summary>
    public static IEnumerator Run()
    {
        // First, before the island is built, the frame times of the game alone; then the
        // island is loaded and waited for.
        float t0 = Time.realtimeSinceStartup;
        // The baseline measurement runs only when no island exists yet; if one is already loaded,
        // it is skipped.
        if (Island.Root == null) { yield return Util.Wait(6f); yield return Frames("at the ramp foot, island NOT loaded (the game alone)", 15f); }
        // Checked again after the baseline, so Load starts only if the island is still absent.
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
        Util.R("island load: " + Island.LastLoadSummary);
        Util.R(Island.Root != null
            ? $"PASS island root present after {Time.realtimeSinceStartup - t0:F0}s, children {Island.Root.transform.childCount}"
            : "FAIL island did not load");

        yield return Util.Wait(6f);
        yield return Frames("at the ramp foot, island loaded", 15f);

        // EnsureFresh comes before Gate.S is read. An unrepaired bridge in the save is repaired
        // for the test instead of failing it.
        Gate.EnsureFresh();
        if (!Gate.S.bridgeRepaired) { Gate.SetRepaired(true); Util.R("bridge set repaired for the drive test"); }
        else Util.R("PASS bridge repaired in the save");
        int cars = DevKeys.OwnedCars();
        Util.R(cars > 0 ? $"PASS owned cars loaded from the save: {cars}" : $"WARN owned cars loaded from the save: {cars}");
        Util.R("start: player at " + Util.V(Player.Local.transform.position));
        yield return Util.ScreenShot("01-start-at-car-day");
        // With no owned car, one is brought to the player and shown in an extra screenshot.
        if (cars <= 0)
        {
            Util.R(DevKeys.CarToPlayer());
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("01b-car-spawned");
        }

        yield return Go("02a-overpass-join-day", new Vector3(-16, 132f, 10.4f), new Vector3(-18.5f, 260f, 6f));
        yield return Util.Wait(3f);
        Util.R("bridge: " + Bridge.Report);
        {
            // The old overpass's road blockers must all be switched off.
            int blockersOn = 0;
            // If the object is not found, the count stays 0 and the check passes.
            var oldOverpass = GameObject.Find("Map/Hyland Point/Overpass");
            if (oldOverpass != null)
                foreach (var t in oldOverpass.GetComponentsInChildren<Transform>(true))
                    if (t != null && t.name.StartsWith("RoadBlocker4_LOD") && t.gameObject.activeInHierarchy) blockersOn++;
            Util.R(blockersOn == 0 ? "PASS vanilla road blockers still active: 0" : $"FAIL vanilla road blockers still active: {blockersOn}");
        }
        // A scan along the road surface for holes and steps.
        foreach (float lx in new float[] { -21f, -16f })
        {
            // NaN marks that no earlier hit exists yet. These probes use world coordinates
            // directly, not FromBlender.
            float prevY = float.NaN, worstStep = 0f, wzStep = 0f; int holes = 0;
            // Steps of 0.25 m from 120 to 185 give about 261 samples per lane.
            for (float z = 120f; z <= 185f; z += 0.25f)
            {
                // The ray runs from height 14 down to 2. A miss, or a hit at or below height 6,
                // counts as a hole.
                if (!Physics.Raycast(new Vector3(lx, 14f, z), Vector3.down, out RaycastHit rh, 12f, -2129, QueryTriggerInteraction.Ignore) || rh.point.y <= 6f)
                { holes++; continue; }
                // A step is measured against the last hit, so across a hole it compares with the
                // sample before the hole.
                if (!float.IsNaN(prevY) && Mathf.Abs(rh.point.y - prevY) > worstStep) { worstStep = Mathf.Abs(rh.point.y - prevY); wzStep = z; }
                prevY = rh.point.y;
            }
            // PASS needs no holes and a largest step under 12 cm.
            Util.R((holes == 0 && worstStep < 0.12f ? "PASS" : "FAIL")
                + $" road surface lane X {lx}: Z 120..185, holes {holes}, largest step {worstStep * 100f:F1} cm at Z {wzStep:F2}");
        }
        yield return Go("02-bridge-day", new Vector3(-18.5f, 200f, 9.2f), new Vector3(-18.5f, 400f, 0f));
        // Counting frames over four seconds gives the average rate: 200 frames in 4.0 s is 50 fps,
        // which passes the 45 fps mark.
        int crossFrames = 0; float t1 = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - t1 < 4f) { crossFrames++; yield return null; }
        float fps = crossFrames / (Time.realtimeSinceStartup - t1);
        Util.R((fps >= 45 ? "PASS" : "WARN") + $" frame rate on the bridge looking at the island: {fps:F0} fps (small props hidden beyond {Island.DetailDistance:F0} m: {Island.DetailHidden} pieces)");

        // Frame times on the overpass, then the bridge deck lanes sampled finely for holes,
        // jumps off the slope and slope changes.
        yield return Go("02c-overpass-frame-times", new Vector3(-15.5f, 60, 10.4f), new Vector3(-15.5f, 140f, 10.4f));
        yield return Frames("on the overpass, island loaded", 20f);

        foreach (float lx in new[] { -20f, -17f })
        {
            // Highest collider under the lane, stepped in fine, and where it changes.
            float prevY = float.NaN, prevSlope = float.NaN, worstStep = 0f, worstChange = 0f, wzStep = 0f, wzChange = 0f;
            int holes = 0, colliders = 0, casts = 0; string prevName = null;
            var names = new Dictionary<string, int>();
            // Steps of 0.05 m from 168 to 358 give about 3800 casts per lane.
            for (float z = 168f; z <= 358f; z += 0.05f)
            {
                // This ray reaches from height 14 down to -8.
                if (!Physics.Raycast(new Vector3(lx, 14f, z), Vector3.down, out RaycastHit r, 22f, -2129, QueryTriggerInteraction.Ignore))
                { holes++; continue; }
                casts++;
                string nm = r.collider != null ? r.collider.name : "?";
                // colliders counts switches between consecutive hits, while the names dictionary
                // counts distinct collider names.
                if (nm != prevName) { colliders++; prevName = nm; }
                names[nm] = 1;
                if (!float.IsNaN(prevY))
                {
                    // The step is the deviation from the height the previous slope predicts. With
                    // a previous slope of 0.04 and a rise of 3 mm over 0.05 m, the prediction is 2
                    // mm, so the step is 1 mm. The new slope is 0.06, a change reported as 2 %.
                    float slope = (r.point.y - prevY) / 0.05f;
                    float step = Mathf.Abs((r.point.y - prevY) - (float.IsNaN(prevSlope) ? 0f : prevSlope) * 0.05f);
                    // Steps and slope changes are compared only from the third hit on, once a
                    // previous slope exists.
                    if (!float.IsNaN(prevSlope))
                    {
                        if (step > worstStep) { worstStep = step; wzStep = z; }
                        if (Mathf.Abs(slope - prevSlope) > worstChange) { worstChange = Mathf.Abs(slope - prevSlope); wzChange = z; }
                    }
                    prevSlope = slope;
                }
                prevY = r.point.y;
            }
            // Only holes and jumps of 10 mm or more turn the result to WARN; the slope change is
            // reported but not judged.
            Util.R((holes == 0 && worstStep < 0.010f ? "PASS" : "WARN")
                + $" bridge deck lane X {lx}: {casts} samples, holes {holes}, largest jump off the slope {worstStep * 1000f:F1} mm at Z {wzStep:F1}, largest slope change {worstChange * 100f:F1} % at Z {wzChange:F1}, collider changes {colliders} over {names.Count} colliders");
        }
        // The resurfaced overpass: a hole in the new surface's colliders, or a lane sample that
        // is not on the new surface.
        Util.R((OverpassCollision.ResurfaceReport.StartsWith("overpass resurfaced") ? "PASS " : "FAIL ") + OverpassCollision.ResurfaceReport);
        // Steps of 0.25 m from -160 to 166 give about 1305 casts per lane. The 8 m ray reaches
        // down to height 6.
        foreach (float lx in new[] { -20f, -17f })
        {
            float prevY = float.NaN, worstStep = 0f, wzStep = 0f;
            int holes = 0, onIsland = 0, casts = 0;
            for (float z = -160f; z <= 166f; z += 0.25f)
            {
                if (!Physics.Raycast(new Vector3(lx, 14f, z), Vector3.down, out RaycastHit r, 8f, -2129, QueryTriggerInteraction.Ignore))
                { holes++; continue; }
                casts++;
                // The result passes only if every hit lands on a collider whose name starts with
                // ground_.
                if (r.collider != null && r.collider.name.StartsWith("ground_")) onIsland++;
                if (!float.IsNaN(prevY) && Mathf.Abs(r.point.y - prevY) > worstStep) { worstStep = Mathf.Abs(r.point.y - prevY); wzStep = z; }
                prevY = r.point.y;
            }
            // PASS needs no holes, a largest step under 3 cm and every sample on the new surface.
            Util.R((holes == 0 && worstStep < 0.03f && onIsland == casts ? "PASS" : "FAIL")
                + $" overpass lane X {lx}: Z -160..166, {casts} samples, holes {holes}, on the new surface {onIsland}, largest step {worstStep * 100f:F1} cm at Z {wzStep:F1}");
        }

        // The centre wall of the old overpass: casting across the lane at its height checks
        // that nothing is left there.
        {
            int hits = 0;
            // From -150 to 110 in steps of 10 there are 27 casts, the count named in the message.
            // Each cast runs 10 m sideways at height 10.75.
            for (float z = -150; z <= 110; z += 10)
                if (Physics.Raycast(new Vector3(-23.5f, 10.75f, z), Vector3.right, out _, 10f, -2129, QueryTriggerInteraction.Ignore)) hits++;
            Util.R((hits == 0 ? "PASS" : "FAIL") + $" centre wall of the old overpass in the way at {hits} of 27 places");
        }

        // A walk from the stair top to the bridge footway, leg by leg: a floor under both ends,
        // and a capsule 0.56 m wide cast from eye height along each leg.
        {
            // Points are in Blender coordinates and are converted leg by leg.
            Vector3[] path = new[]
            {
                new Vector3(-27.45f, 166.75f, 10.2f), new Vector3(-26.7f, 167.6f, 10.2f), new Vector3(-26.45f, 174.5f, 10.2f),
                new Vector3(-23.6f, 174.5f, 10.2f),
            };
            string how = "";
            bool ok = true;
            for (int i = 0; i + 1 < path.Length; i++)
            {
                var from = Util.FromBlender(path[i]);
                var to = Util.FromBlender(path[i + 1]);
                // The floor is found by casting down 3 m from 1.2 m above each end. A leg without
                // a floor at both ends skips the capsule test.
                if (!Physics.Raycast(from + Vector3.up * 1.2f, Vector3.down, out RaycastHit fromFloor, 3f, -2129, QueryTriggerInteraction.Ignore)
                    || !Physics.Raycast(to + Vector3.up * 1.2f, Vector3.down, out RaycastHit toFloor, 3f, -2129, QueryTriggerInteraction.Ignore))
                { ok = false; how += $" no floor on leg {i + 1};"; continue; }
                // The capsule spheres sit 0.62 and 1.52 m above the floor with a radius of 0.28 m,
                // so the body spans 0.34 to 1.80 m. Lower steps do not block it.
                var eyes = fromFloor.point + Vector3.up * 0.62f;
                var delta = toFloor.point + Vector3.up * 0.62f - eyes;
                // Casting along the floor-to-floor vector makes the capsule follow the rise of the
                // stair.
                if (Physics.CapsuleCast(eyes, eyes + Vector3.up * 0.9f, 0.28f, delta.normalized, out RaycastHit hit, delta.magnitude, -2129, QueryTriggerInteraction.Ignore))
                { ok = false; how += $" leg {i + 1} blocked after {hit.distance:F2} m by {(hit.collider != null ? hit.collider.name : "?")};"; }
                how += $" floor {fromFloor.point.y:F2}->{toFloor.point.y:F2}";
            }
            Util.R((ok ? "PASS" : "FAIL") + " stair top to bridge footway, body 0.56 m wide:" + how);
        }
        yield return Go("02d-overpass-ramp-junction-day", new Vector3(-7, -89f, 11.7f), new Vector3(-19f, -70f, 10f));
        yield return Go("02e-overpass-mid-day", new Vector3(-18.5f, 20f, 11.8f), new Vector3(-18.5f, 120f, 10f));
        yield return Go("02f-overpass-curve-day", new Vector3(-18.5f, -150, 11.8f), new Vector3(-8f, -205f, 10f));
        yield return Go("02g-stair-top-day", new Vector3(-22.5f, 163.5f, 12f), new Vector3(-26.5f, 174.5f, 10.2f));
        yield return Go("02h-overpass-to-island-day", new Vector3(-17f, 100f, 11.9f), new Vector3(-18.5f, 160f, 10f));

        Util.R(Island.WaterReport + $" ({Island.waterMats} water materials)");

        Util.R(Ambience.Report);
        Util.R(Club.Report);
        yield return Go("03-island-landing-day", new Vector3(-18.5f, 366f, -3.2f), new Vector3(10f, 420f, 0f));
        yield return Go("03b-pool-water-day", new Vector3(31.8f, 489.5f, 0.2f), new Vector3(31.8f, 483.6f, -3.55f));
        yield return Go("03c-docks-apron-day", new Vector3(56f, 352f, -3f), new Vector3(75f, 358f, -4.3f));
        yield return Go("03d-beach-arcade-day", new Vector3(134f, 455f, -2.6f), new Vector3(134f, 466f, -2.4f));

        // The ambience read out at the Strip, the docks and the beach.
        yield return Go("03e-strip-east-ambience", new Vector3(120f, 412f, -3.2f), new Vector3(160f, 412f, -2f));
        // The state is read after Go's wait and screenshot, with the player already in place.
        Util.R("ambience on the Strip: " + Ambience.State());
        yield return Go("03f-docks-ambience", new Vector3(80f, 350f, -4.2f), new Vector3(110f, 345f, -3f));
        Util.R("ambience at the docks: " + Ambience.State());
        yield return Go("03g-beach-ambience", new Vector3(200f, 450f, -3.2f), new Vector3(230f, 470f, -3f));
        Util.R("ambience at the beach: " + Ambience.State());

        // Standing on the docks apron: the player must stay above the dock level.
        {
            var mv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
            var p = Breakwater.Util.FromBlender(new Vector3(60f, 356f, -3.2f));
            // A failed teleport is ignored here without logging, so the height check then reports
            // wherever the player already was.
            try { mv.Teleport(p, Quaternion.identity, true); } catch { }
            yield return Breakwater.Util.Wait(3f);
            var h = Player.Local.transform.position.y;
            // Passes when the player's height stays above -5.6, between the dock level and the
            // sea.
            Util.R((h > -5.6f ? "PASS" : "FAIL") + $" standing on the docks apron at X 60 Z 356: player height {h:F2} (dock level about -4.3 + 1, sea -6.5), water rescues {Island.WaterRescues}");
        }

        yield return Go("zf-union-tower-windows", new Vector3(14f, 380f, 6f), new Vector3(14f, 395f, 22f));
        yield return Go("zf-beacon-shopfront", new Vector3(70.5f, 440f, -2.4f), new Vector3(77f, 440f, -2.4f));
        yield return Go("zf-warehouse-ceiling", new Vector3(4, 351f, -2.6f), new Vector3(12f, 356f, 2.6f));
        yield return Go("zf-beach-house-windows", new Vector3(66f, 470.5f, -2.2f), new Vector3(66.2f, 475.5f, 0.9f));
        yield return Go("zf-square-podium", new Vector3(40, 420.5f, -2f), new Vector3(47.3f, 420.7f, -3.65f));
        yield return Go("04-warehouse-yard-day", new Vector3(30, 360f, -3.2f), new Vector3(5f, 348f, -2f));
        yield return Go("04b-sidewalk-furniture-day", new Vector3(60f, 416.2f, -3.3f), new Vector3(90f, 416.6f, -3.4f));
        yield return Go("04c-square-day", new Vector3(-15.5f, 414.5f, -3.3f), new Vector3(30f, 430f, -1f));
        yield return Go("04e-tower-doors-day", new Vector3(41.5f, 424.6f, -3.3f), new Vector3(46f, 423.2f, -2.4f));
        yield return Go("04f-fountain-day", new Vector3(19.5f, 426f, -3.3f), new Vector3(26, 430.85f, -2.6f));
        yield return Go("04g-row-houses-day", new Vector3(-75f, 384f, -3.3f), new Vector3(-80f, 388f, -0.5f));
        yield return Go("04h-terrace-day", new Vector3(-81.9f, 393.5f, -3.3f), new Vector3(-81.9f, 403f, -1f));
        yield return Go("04i-union-east-day", new Vector3(11, 399f, -3.3f), new Vector3(3f, 400f, -1.5f));
        yield return Go("04j-neptune-shops-day", new Vector3(115f, 414f, -3.3f), new Vector3(115f, 406f, -2f));
        yield return Go("04k-planter-cone-day", new Vector3(58f, 416.5f, -3.3f), new Vector3(62f, 419f, -3.4f));
        yield return Go("04d-keeper-street-day", new Vector3(-104f, 380.5f, -3.2f), new Vector3(-30f, 382f, 0f));

        // Day to night and back, on the keyboard
        bool nightBefore = DevKeys.IsNight();
        // The state before the toggle is kept so the return toggle can be checked against it.
        Util.R(DevKeys.ToggleDayNight());
        yield return Util.Wait(5f);
        bool night = DevKeys.IsNight();
        // PASS means the state changed within five seconds of the toggle.
        Util.R((nightBefore != night ? "PASS" : "FAIL") + $" day/night toggle: night {nightBefore} -> {night}");
        Util.R(NightLights.Report + $"; lamps enabled near the camera: {NightLights.Enabled}");

        yield return Go("05-bridge-night", new Vector3(-18.5f, 215f, 8.5f), new Vector3(40f, 420f, 20f));
        Util.R($"lamps enabled on the bridge view: {NightLights.Enabled}");
        yield return Go("05b-skyline-night", new Vector3(-17.5f, 300f, 2.5f), new Vector3(45f, 425f, 22f));
        yield return Go("05c-warehouse-night", new Vector3(6.3f, 353f, -3.2f), new Vector3(-4, 328f, -2f));
        yield return Go("06-strip-night", new Vector3(24f, 410.5f, -3.2f), new Vector3(100f, 413f, 0f));
        yield return Go("06b-keeper-street-night", new Vector3(-104f, 380.5f, -3.2f), new Vector3(-30f, 382f, 0f));
        yield return Go("06c-bridge-street-night", new Vector3(-18.5f, 366f, -3.2f), new Vector3(-18.5f, 420f, 0f));
        yield return Go("06d-sidewalk-furniture-night", new Vector3(60f, 416.2f, -3.3f), new Vector3(90f, 416.6f, -3.4f));
        Util.R($"lamps enabled on the street views: {NightLights.Enabled}");
        yield return Go("06j-lamp-heads-night", new Vector3(-18.5f, 384f, -3.2f), new Vector3(-18.5f, 410f, 3f));
        yield return Go("06k-union-windows-night", new Vector3(-28f, 420f, -3.2f), new Vector3(-4.5f, 400f, 14f));
        yield return Go("06l-tower-night", new Vector3(20f, 432f, -3.2f), new Vector3(56f, 434f, 30f));
        yield return Go("06e-square-shops-night", new Vector3(28f, 436f, -3.2f), new Vector3(46f, 434f, -1f));
        yield return Go("06f-club-night", new Vector3(-4, 419f, -3.2f), new Vector3(-4.5f, 404f, -1.5f));
        Util.R("ambience at the club by night: " + Ambience.State());
        yield return Util.Wait(0.9f);
        // A second screenshot from the same spot, without teleporting again, 0.9 s after the
        // ambience readout.
        yield return Util.ScreenShot("06f2-club-night-other-pose");
        yield return Go("06m-bridge-lamps-night", new Vector3(-15.5f, 240f, 9.6f), new Vector3(-18.5f, 340f, 0f));
        yield return Go("06n-overpass-lamps-night", new Vector3(-18.5f, 20, 11.8f), new Vector3(-18.5f, 120f, 10f));
        yield return Go("06o-union-dark-window-edges-night", new Vector3(-28f, 420f, -3.2f), new Vector3(-4.5f, 400f, 14f));
        yield return Go("06g-promenade-night", new Vector3(150f, 474f, -2.5f), new Vector3(170f, 456f, -3f));
        yield return Go("06h-footbridge-night", new Vector3(-55, 240f, -1.5f), new Vector3(-66f, 285f, -2f));
        yield return Go("06i-houses-night", new Vector3(-67f, 388f, -3.2f), new Vector3(-68.5f, 450f, -1f));

        Util.R(DevKeys.ToggleDayNight());
        yield return Util.Wait(3f);
        // Compared with the state before the first toggle, so PASS means the run ends in its
        // starting time of day.
        Util.R((DevKeys.IsNight() == nightBefore ? "PASS" : "FAIL") + " toggled back");
        // The last viewpoint is taken in daylight, after the toggle back.
        yield return Go("07-back-at-car-day", new Vector3(-6.5f, -29, 0.4f), new Vector3(-3f, -45f, 0.4f));
    }
}
