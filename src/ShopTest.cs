/*
 * Runs an in-game check of the island as a coroutine and writes each result through Util.R as a
 * PASS, FAIL or INFO line, taking screenshots along the way. Run first waits for the island and
 * its NPCs to be ready, then checks the doors from both sides with floor raycasts and capsule
 * casts. It then opens each native shop, measures the wheel's turning, works the map sheet through
 * its discovered states, visits graffiti walls and tests the water rescue. Every move is a
 * teleport whose exceptions are swallowed, followed by a wait so physics and scripts can settle
 * before anything is measured. Every physics query uses the shared Mask and ignores triggers.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using System;
using System.Collections;
using UnityEngine;

namespace Breakwater
{
    // Automated in-game proof: walks the island, logs PASS/FAIL lines and
    // takes screenshots along the way.
    public static class ShopTest
    {
        /// <summary>
        /// Layer mask shared by every raycast and capsule cast in this class.
        /// </summary>
        private const int Mask = -2129;

        /// <summary>
        /// Casts a ray down from 1.2 m above p over 2.6 m, so it finds floor only between 1.2 m
        /// above and 1.4 m below p; y is 0 when it fails.
        /// </summary>
        private static bool Floor(Vector3 p, out float y)
        {
            y = 0f;
            if (!Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out var hit, 2.6f, Mask, QueryTriggerInteraction.Ignore))
                return false;
            y = hit.point.y;
            return true;
        }

        /// <summary>
        /// Converts both points from Blender coordinates and flattens the look direction, so the
        /// player only turns about the vertical axis. Then it waits 3.5 s before the screenshot.
        /// </summary>
        private static IEnumerator GoShot(string name, Vector3 blender, Vector3 lookBlender)
        {
            Vector3 p = Util.FromBlender(blender), d = Util.FromBlender(lookBlender) - p;
            d.y = 0f;
            try
            {
                PlayerSingleton<PlayerMovement>.Instance.Teleport(p, Quaternion.LookRotation(d.normalized), true);
            }
            catch { }
            yield return Util.Wait(3.5f);
            yield return Util.ScreenShot(name);
        }

        public static IEnumerator Run()
        {
            float t0 = Time.realtimeSinceStartup;
            // Load is started only when no root exists yet. The poll below gives up after 400 s of
            // real time and the tests run anyway.
            if (Island.Root == null) yield return Island.Load();
            while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready)
                   && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
            Util.R("island load: " + Island.LastLoadSummary);
            yield return Util.Wait(5f); // let item scripts and doors finish waking up
            Util.R($"swing doors {Doors.Count}, tree/bush colliders {Island.VegetationColliders}");

            // Every swing door must open AWAY from the player from either side,
            // and when an upright blocker stands between the player and the
            // shut frame the player has to get in.
            int ok = 0, bad = 0, i = 0;
            // Each door is tested from both faces; one failing face fails the whole door, but the
            // other face is still tested and reported.
            foreach (var (name, centre, normal) in Doors.All())
            {
                i++;
                // The door's centre sits about 1.25 m above this base point.
                Vector3 baseP = new Vector3(centre.x, centre.y - 1.25f, centre.z);
                string res = "";
                bool pass = true;
                foreach (float side in new[] { 1f, -1f })
                {
                    // Stands 1.15 m out along the normal on this side and faces back through the
                    // door, toward -normal*side.
                    Vector3 stand = (baseP + normal * side * 1.15f);
                    // The second try starts 1.5 m lower, so floor down to 2.9 m below the stand
                    // point is accepted.
                    if (!Floor(stand, out float fy) && !Floor(stand + Vector3.down * 1.5f, out fy))
                    {
                        res += $" no floor on side {side:+0;-0}";
                        pass = false;
                        continue;
                    }
                    stand.y = fy + 0.05f;
                    try
                    {
                        PlayerSingleton<PlayerMovement>.Instance.Teleport(stand,
                            Quaternion.LookRotation(-normal * side), true);
                    }
                    catch (Exception e) { res += " teleport: " + e.Message; }
                    // All nearby doors are shut first and given a frame, so the opening below
                    // starts from closed and is triggered from the player's side.
                    Doors.ShutAllNear(centre, 3f);
                    yield return null;
                    Doors.OpenAllNear(stand, 3f);
                    yield return Util.Wait(1.6f);
                    Vector3 lc = Doors.LeafCentreOf(name) - centre;
                    lc.y = 0f;
                    // Horizontal offset of the open leaf toward the player's side. It must be at
                    // most -0.15, so at least 0.15 m away. For example, a leaf centre 0.4 m behind
                    // the frame from side +1 gives -0.40 and passes.
                    float lean = Vector3.Dot(lc, normal * side);
                    if (lean > -0.15f)
                    {
                        res += $" from side {side:+0;-0} the leaf swings towards the player ({lean:+0.00;-0.00} m)";
                        pass = false;
                    }
                    // the passable test uses the floor the player actually
                    // stands on (a re-meshed walk deck must be detectable)
                    if (Floor(baseP - normal * side * 1.15f, out float fB) && fB > fy + 0.1f && fB < fy + 1.5f) fy = fB;
                    // A floor 0.1 to 1.5 m higher on the far side, or 0.1 to 0.6 m higher 0.45 m
                    // out on this side, replaces fy as the player's level.
                    if (Floor(baseP + normal * side * 0.45f, out float fC) && fC > fy + 0.1f && fC < fy + 0.6f) fy = fC;
                    Vector3 a = (baseP + normal * side * 1.3f);
                    // The capsule's spheres centre at fy+0.62 and fy+1.52 with radius 0.28, so it
                    // spans fy+0.34 to fy+1.8. It is cast 2.6 m from 1.3 m out, which reaches 1.3
                    // m past the frame.
                    a.y = fy + 0.62f;
                    Vector3 b = a + Vector3.up * 0.9f;
                    bool blocked = Physics.CapsuleCast(a, b, 0.28f, -normal * side, out var hit, 2.6f, Mask, QueryTriggerInteraction.Ignore);
                    // A solid leaf or wall up to 0.3 m further out is in reach
                    // once it is open (the player climbs it): try there.
                    if (blocked && hit.collider != null && (hit.collider.name.StartsWith("collider_") || hit.collider.name.StartsWith("ground_") || hit.point.y < a.y - 0.08f))
                        blocked = Physics.CapsuleCast(a + Vector3.up * 0.3f, b + Vector3.up * 0.3f, 0.28f, -normal * side, out hit, 2.6f, Mask, QueryTriggerInteraction.Ignore);
                    // If the raised cast ran, hit now describes that cast, and the message below
                    // reports it.
                    if (blocked)
                    {
                        // The upright blocker counts only when it lines up
                        // with this door's leaf: try a little to either side.
                        Vector3 lat = Vector3.Cross(Vector3.up, normal).normalized;
                        // Offsets are tried nearest first. The first clear one unblocks the door
                        // and is noted in the result, while hit keeps the central cast's data
                        // because these casts discard theirs.
                        foreach (float off in new[] { 0.12f, -0.12f, 0.22f, -0.22f })
                        {
                            if (Physics.CapsuleCast(a + lat * off, b + lat * off, 0.28f, -normal * side, out _, 2.6f, Mask, QueryTriggerInteraction.Ignore)) continue;
                            blocked = false;
                            res += $" (clear {off:+0.00;-0.00} m off the leaf's middle from side {side:+0;-0})";
                            break;
                        }
                    }
                    if (blocked)
                    {
                        res += $" blocked from side {side:+0;-0} after {hit.distance:F2} m by {(hit.collider != null ? Util.Path(hit.collider.transform) : "?")} (leaf at {Doors.AngleOf(name):F0} deg)";
                        pass = false;
                    }
                    // Only the +1 side is photographed, giving one screenshot per door.
                    if (side > 0f) yield return Util.ScreenShot($"door-{i:00}");
                }
                Util.R((pass ? "PASS" : "FAIL") + $" door {i:00} {name} at {Util.V(centre)}:"
                    + (pass ? " opens away from the player, passable both ways, floor both sides" : res));
                if (pass) ok++; else bad++;
            }
            // Summary passes only when no door failed.
            Util.R((bad == 0 ? "PASS" : "FAIL") + $" doors passable {ok} of {ok + bad}");

            // Every shop counter opens an actual shop UI: open its native
            // shop by name and check that it reports open.
            Util.R(Shops.Resolve());
            int sOk = 0, sN = 0;
            foreach (var (name, pos, native) in Shops.All())
            {
                // Counters without a native shop are logged as INFO and not counted, so they
                // cannot fail the summary.
                if (!native) { Util.R("INFO shop counter '" + name + "' has no native shop (by design or not found)"); continue; }
                sN++;
                try
                {
                    PlayerSingleton<PlayerMovement>.Instance.Teleport(
                        pos + Vector3.up * 0.3f, Quaternion.identity, true);
                }
                catch { }
                yield return Util.Wait(1.5f);
                bool opened = Shops.OpenByName(name);
                yield return Util.Wait(1.5f);
                bool isOpen = Shops.IsOpen(name);
                // Only the first two native shops are photographed.
                if (sN <= 2) yield return Util.ScreenShot("shop-" + name.Replace(' ', '-'));
                Shops.CloseAll();
                yield return Util.Wait(0.8f);
                Util.R((opened && isOpen ? "PASS" : "FAIL") + $" shop counter '{name}' at {Util.V(pos)}: native shop UI open={isOpen}, player on floor y {Player.Local.transform.position.y:F2}");
                if (opened && isOpen) sOk++;
            }
            // With no native shop at all (sN 0) the summary reports FAIL.
            Util.R((sN > 0 && sOk == sN ? "PASS" : "FAIL") + $" shop counters opening a native shop: {sOk} of {sN}");

            // The Sea Wheel really turns and can be boarded.
            float a0 = Wheel.Angle;
            yield return Util.Wait(3.0f);
            // Needs at least one cabin and more than 0.5 degrees of change over the 3 s wait.
            Util.R((Wheel.Cabins > 0 && Mathf.Abs(Wheel.Angle - a0) > 0.5f ? "PASS" : "FAIL")
                + $" {Wheel.Report}; cabins {Wheel.Cabins}; turned {Wheel.Angle - a0:F1} deg in 3 s");

            // A picture tour for the eye, day only.
            yield return GoShot("wheel-day", new Vector3(190, 402, -3.2f), new Vector3(208, 420, 12));
            yield return GoShot("promenade-stands-day", new Vector3(150, 474, -2.5f), new Vector3(170, 456, -3));
            yield return GoShot("club-in-union-day", new Vector3(-4, 418, -3.2f), new Vector3(-4.5f, 404, -2));
            yield return GoShot("footbridge-day", new Vector3(-55, 240, -1.5f), new Vector3(-66, 285, -2));
            yield return Util.Wait(3.0f);
            // Passes when the map report mentions the island sheet.
            Util.R((MapSheet.Report.Contains("island sheet") ? "PASS " : "FAIL ") + MapSheet.Report);
            MapSheet.OpenForTest(true);
            yield return Util.Wait(2f);
            MapSheet.OpenForTest(true);
            yield return Util.Wait(2.5f);
            yield return Util.ScreenShot("map-opened");
            MapSheet.FocusIsland();
            yield return Util.Wait(1.5f);
            yield return Util.ScreenShot("map-island");
            MapSheet.OpenForTest(false);
            yield return Util.Wait(1.0f);
            // The sheet has two tabs (Hyland Point, Breakwater);
            // both panels must be built, and the tabs switch which one shows.
            Util.R((MapSheet.HasTabs ? "PASS" : "FAIL") + " map tabs Hyland Point / Breakwater built");
            // The island panel is greyed out until the paper has been picked up.
            Gate.TestDiscovered = 0;
            yield return Util.Wait(2f);
            // Read with the sheet still closed, after 2 s in the undiscovered state.
            bool isGrey = !MapSheet.ShowsIsland;
            MapSheet.OpenForTest(true);
            yield return Util.Wait(2f);
            MapSheet.OpenForTest(true);
            yield return Util.Wait(2f);
            MapSheet.ShowTab(1);
            yield return Util.Wait(1.5f);
            yield return Util.ScreenShot("map-grey-before-discovery");
            Gate.TestDiscovered = 1;
            yield return Util.Wait(2f);
            // Read 2 s after switching to discovered, with the island tab showing.
            bool noGrey = MapSheet.ShowsIsland;
            yield return Util.ScreenShot("map-tab-breakwater");
            MapSheet.ShowTab(0);
            yield return Util.Wait(1.5f);
            yield return Util.ScreenShot("map-tab-hyland-point");
            // Passes only when the panel was grey before discovery and shows the island after it.
            Util.R((isGrey && noGrey ? "PASS" : "FAIL") + $" map: grey before discovery {isGrey}, the island after {noGrey}");
            MapSheet.OpenForTest(false);
            Gate.TestDiscovered = -1;
            yield return Util.Wait(1.5f);

            // Graffiti on the first few walls.
            Util.R("natives: " + Natives.Report);
            int gN = 0;
            foreach (var (n, at, normal) in Natives.Walls)
            {
                // The counter rises before the test, so the fourth wall breaks the loop and only
                // three are visited.
                if (++gN > 3) break;
                // Stands 5 m out from the wall, dropped onto any floor found from 3 m above down
                // to 5 m below, and faces the wall.
                Vector3 c = at + normal * 5f;
                if (Physics.Raycast(c + Vector3.up * 3f, Vector3.down, out var rh, 8f, Mask, QueryTriggerInteraction.Ignore))
                    c.y = rh.point.y + 0.05f;
                try
                {
                    PlayerSingleton<PlayerMovement>.Instance.Teleport(c, Quaternion.LookRotation(-normal), true);
                }
                catch { }
                yield return Util.Wait(3f);
                yield return Util.ScreenShot("graffiti-" + gN);
            }

            // Water rescue: drop into the sea outside the breakwater wall
            // and the player must be put back near where they stood.
            try
            {
                PlayerSingleton<PlayerMovement>.Instance.Teleport(
                    Util.FromBlender(new Vector3(35f, 355f, -3.2f)), Quaternion.identity, true);
            }
            catch { }
            yield return Util.Wait(2.5f);
            // The dry position and rescue count are taken after the 2.5 s settle, as the baseline
            // for the jump into the sea.
            Vector3 dry = Player.Local.transform.position;
            int r0 = Island.WaterRescues;
            try
            {
                PlayerSingleton<PlayerMovement>.Instance.Teleport(
                    Util.FromBlender(new Vector3(34f, 340f, -5f)), Quaternion.identity, true);
            }
            catch { }
            yield return Util.Wait(4.0f);
            Vector3 rest = Player.Local.transform.position;
            // Passes when the player ends within 6 m of the dry spot and the rescue counter has
            // risen.
            Util.R((((rest - dry).magnitude < 6f && Island.WaterRescues > r0) ? "PASS" : "FAIL")
                + $" water: stood at {Util.V(dry)}, jumped in, now at {Util.V(rest)} ({(rest - dry).magnitude:F1} m away), rescues {Island.WaterRescues - r0}");

            // Trees and palms keep their colliders, bushes and shrubs have none.
            int vc = 0;
            var veg = GameObject.Find("VegetationColliders");
            // Without the VegetationColliders object the count stays 0 and the check fails; more
            // than 200 children are needed.
            if (veg != null) vc = veg.transform.childCount;
            Util.R((vc > 200 ? "PASS" : "FAIL")
                + $" tree, palm and hedge colliders in the scene: {vc} (bushes and shrubs have none since round 15)");

            // Put the player back at the start point.
            try
            {
                // Returns the player to the start point, given in Blender coordinates like the
                // other fixed spots.
                PlayerSingleton<PlayerMovement>.Instance.Teleport(
                    Util.FromBlender(new Vector3(-6.5f, -29f, 0.4f)), Quaternion.identity, true);
            }
            catch { }
            yield return Util.Wait(2f);
        }
    }
}
