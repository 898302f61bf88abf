/*
 * Checks the loaded island's interiors and its lobby lift, logging PASS or FAIL lines through
 * Util.R. It first waits for the island and its NPCs. It then reads properties.json from the
 * island folder and, for each unit, walks the '#' cells of its grids to test floor height and
 * headroom. If the unit has an interior_spawn anchor, it teleports the player there and checks
 * that he stays put. Finally it rides the lobby lift up and back down, then moves the player to a
 * fixed point.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Breakwater
{
    public static class InteriorTest
    {
        /// <summary>
        /// Every physics query here uses this mask, which hits all layers except 4, 6 and 11.
        /// </summary>
        const int Mask = ~((1 << 4) | (1 << 6) | (1 << 11));

        public static IEnumerator Run()
        {
            float t0 = Time.realtimeSinceStartup;
            // The load is started only when no root exists. The loop then polls once a second
            // until the island is loaded and NPCs are ready, or until 400 s have passed since t0,
            // and it carries on either way.
            if (Island.Root == null) { yield return Island.Load(); }
            while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready)
                && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
            Util.R("island load: " + Island.LastLoadSummary);
            yield return Util.Wait(5f);

            Util.R($"swing doors {Doors.Count}; {Lift.Report}");

            // ---- every interior in the file: count its build tiles and check that each
            // one has floor at grid height and nothing standing over it.
            string props = Path.Combine(Island.IslandDir, "properties.json");
            if (!File.Exists(props)) { Util.R("FAIL no properties.json in the island folder"); yield break; }
            JsonDocument doc = null;
            // A parse failure is logged here and leaves doc null, so the null check below ends the
            // run.
            try { doc = JsonDocument.Parse(File.ReadAllText(props)); }
            catch (Exception e) { Util.R("FAIL properties.json: " + e.Message); }
            if (doc == null) yield break;

            int interiorsOk = 0, interiors = 0, totalTiles = 0, gapTiles = 0;
            // Each property of "units" is one interior, keyed by its name. Every counter below is
            // reset per unit.
            foreach (var entry in doc.RootElement.GetProperty("units").EnumerateObject())
            {
                interiors++;
                string name = entry.Name;
                JsonElement unit = entry.Value;
                bool standing = true;
                string detail = "";

                int tiles = 0, gaps = 0, over = 0;
                // Counts covered tiles by the name of the first collider found over them, for the
                // report.
                var overWho = new System.Collections.Generic.Dictionary<string, int>();
                string gapWhere = "";
                // Gap and covered-tile notes share this counter, so at most ten locations are
                // listed per unit in total.
                int gapShown = 0;
                if (unit.TryGetProperty("grids", out var grids) && grids.ValueKind == JsonValueKind.Array)
                {
                    foreach (var g in grids.EnumerateArray())
                    {
                        var org = g.GetProperty("origin");
                        var xa = g.GetProperty("xAxis");
                        var ya = g.GetProperty("yAxis");
                        var rows = g.GetProperty("rows");
                        float ox = org[0].GetSingle(), oy = org[1].GetSingle(), oz = org[2].GetSingle();
                        int row = 0;
                        string gname = g.GetProperty("name").GetString();
                        // Orients the headroom box along the grid's yAxis, taking its two
                        // components as a horizontal direction.
                        var back = Quaternion.LookRotation(new Vector3(ya[0].GetSingle(), 0f, ya[1].GetSingle()), Vector3.up);
                        foreach (var r in rows.EnumerateArray())
                        {
                            string line = r.GetString();
                            for (int col = 0; col < line.Length; col++)
                            {
                                if (line[col] != '#') continue;
                                tiles++;
                                // Cells lie 0.5 m apart along xAxis per column and yAxis per row,
                                // starting at origin, and all share the origin's third coordinate.
                                // For example, with xAxis (1,0) and yAxis (0,1), column 3 of row 2
                                // sits at origin plus (1.5, 1.0).
                                Vector3 b = new Vector3(
                                    ox + 0.5f * col * xa[0].GetSingle() + 0.5f * row * ya[0].GetSingle(),
                                    oy + 0.5f * col * xa[1].GetSingle() + 0.5f * row * ya[1].GetSingle(),
                                    oz);
                                Vector3 at = Util.FromBlender(b);
                                // The ray starts 0.6 m above the tile and runs 1 m, so it only
                                // finds surfaces from 0.6 m above to 0.4 m below. A hit more than
                                // 0.08 m off the tile height still counts as a gap.
                                bool under = Physics.Raycast(at + Vector3.up * 0.6f, Vector3.down, out var gh, 1f, Mask, QueryTriggerInteraction.Ignore);
                                if (!under || Mathf.Abs(gh.point.y - at.y) > 0.08f)
                                {
                                    gaps++;
                                    if (gapShown++ < 10) gapWhere += $" [{gname} {col},{row}: "
                                        + (under ? $"surface {gh.point.y - at.y:+0.00;-0.00} m" : "nothing under it") + "]";
                                }
                                // The box spans 0.25 m to 2.15 m above the tile and is 0.36 m
                                // square, so a low floor bump is not counted but anything at body
                                // height is.
                                var blockers = Physics.OverlapBox(at + Vector3.up * 1.2f, new Vector3(0.18f, 0.95f, 0.18f),
                                    back, Mask, QueryTriggerInteraction.Ignore);
                                if (blockers != null && blockers.Length > 0)
                                {
                                    over++;
                                    if (gapShown++ < 10) gapWhere += $" [{gname} {col},{row}: something over it]";
                                    string who = blockers[0] != null ? blockers[0].name : "?";
                                    overWho[who] = overWho.TryGetValue(who, out int n) ? n + 1 : 1;
                                }
                            }
                            row++;
                        }
                    }
                }
                totalTiles += tiles;
                gapTiles += gaps;
                // This one unit is reported but never fails on gaps or covered tiles, and its
                // locations are not listed.
                bool plain = name == "signal-penthouse";
                if (gaps > 0) { if (!plain) standing = false; detail += $" {gaps} tiles without a free floor at grid height" + (plain ? " (furniture stands on them);" : ";"); }
                // a few covered tiles are allowed; more than about two percent is an obstruction
                if (over > 0 && !plain && over > tiles / 50 + 2) standing = false;
                // Only the first four entries the dictionary enumerates are named. Each is
                // followed by ", ", including the last.
                if (over > 0) { detail += $" {over} tiles with something over them ("; int wn = 0; foreach (var who in overWho) { if (wn++ >= 4) break; detail += $"{who.Key} {who.Value}, "; } detail += ")" + (plain ? " - furnished on purpose;" : ";"); }
                if (gapWhere != "" && !plain) detail += " first:" + gapWhere + ";";

                // authored interior marker, in world coordinates
                Vector3 spawn = Vector3.zero;
                float yaw = 0f;
                bool has = false;
                // If several anchors are named interior_spawn, the last one wins. A unit without
                // one is judged on its tiles alone.
                if (unit.TryGetProperty("anchors", out var anchors) && anchors.ValueKind == JsonValueKind.Array)
                    foreach (var an in anchors.EnumerateArray())
                        if (an.GetProperty("name").GetString() == "interior_spawn")
                        {
                            var pos = an.GetProperty("position");
                            spawn = Util.FromBlender(new Vector3(pos[0].GetSingle(), pos[1].GetSingle(), pos[2].GetSingle()));
                            yaw = an.GetProperty("yawDeg").GetSingle();
                            has = true;
                        }
                if (has)
                {
                    float yr = yaw * Mathf.Deg2Rad;
                    // The wait stays outside this try, because C# forbids yield return inside a
                    // try that has a catch.
                    try
                    {
                        // The yaw is turned into a horizontal facing as (cos, 0, sin). For
                        // example, yawDeg 90 gives (0, 0, 1).
                        PlayerSingleton<PlayerMovement>.Instance.Teleport(spawn + Vector3.up * 0.1f,
                            Quaternion.LookRotation(new Vector3(Mathf.Cos(yr), 0f, Mathf.Sin(yr))), true);
                    }
                    catch (Exception e) { detail += " teleport: " + e.Message; }
                    yield return Util.Wait(2.2f);

                    // he should have stayed on this interior's floor
                    Vector3 now = Player.Local.transform.position;
                    Vector2 from = new Vector2(now.x - spawn.x, now.z - spawn.z);
                    float moved = from.magnitude;
                    // A miss within 3 m below gives -99, which always fails the 0.25 m tolerance
                    // below.
                    float ground = Physics.Raycast(now + Vector3.up * 0.2f, Vector3.down, out var gf, 3f, Mask, QueryTriggerInteraction.Ignore)
                        ? gf.point.y - spawn.y : -99f;
                    // Passing needs the player to end within 1 m horizontally of the marker, with
                    // ground within 0.25 m of its height.
                    if (Mathf.Abs(ground) > 0.25f || moved > 1.0f) { standing = false; detail += $" player did not stay at the interior spawn (moved {moved:F2} m, ground under him {ground:F2} m off the marker);"; }
                    else detail += $" stands at the interior spawn (ground {ground:+0.00;-0.00} m);";
                    yield return Util.ScreenShot("interior-" + name);
                }

                Util.R((standing ? "PASS" : "FAIL") + $" interior {name}: {tiles} build tiles;" + detail);
                if (standing) interiorsOk++;
            }
            // Releases the pooled buffers that JsonDocument holds.
            doc.Dispose();
            // The overall line passes only when every unit passed. With no units it passes with 0
            // of 0.
            Util.R((interiorsOk == interiors ? "PASS" : "FAIL")
                + $" interiors standing: {interiorsOk} of {interiors}; build tiles {totalTiles}, without floor {gapTiles}");

            // ---- the lobby lift: one ride up and one ride down, then confirm he is
            // really on that level.
            bool atTop = false;
            bool atBottom = false;
            string liftLog = "";

            // Only entries tagged "lobby" are exercised. If there is none, both flags stay false
            // and the lift reports FAIL. If there are several, the last one decides.
            foreach (var (where, at, _, _) in Lift.All())
            {
                if (where != "lobby") continue;
                try { PlayerSingleton<PlayerMovement>.Instance.Teleport(at + Vector3.up * 0.1f, Quaternion.identity, true); } catch { }
                yield return Util.Wait(2f);
                Vector3 top = Player.Local.transform.position;
                liftLog += $"at the lobby lift {Util.V(top)} (prompt for: '{Lift.Near}'); ";
                yield return Util.ScreenShot("lift-lobby");
                bool up = Lift.RideFrom("lobby");
                yield return Util.Wait(2.5f);
                Vector3 now = Player.Local.transform.position;
                // Going up counts only if RideFrom succeeded, the player rose more than 60 m, and
                // there is a surface within 2 m below him.
                atTop = up && now.y - top.y > 60f
                    && Physics.Raycast(now + Vector3.up * 0.2f, Vector3.down, 2f, Mask, QueryTriggerInteraction.Ignore);
                liftLog += "rode up to " + Util.V(now) + "; ";
                yield return Util.ScreenShot("lift-penthouse");
                bool back = Lift.RideFrom("penthouse");
                yield return Util.Wait(2.5f);
                Vector3 down = Player.Local.transform.position;
                // Coming down counts if the player is back within 2.5 m of where he stood before
                // riding up.
                atBottom = back && Vector3.Distance(down, top) < 2.5f;
                liftLog += "rode down to " + Util.V(down);
            }
            Util.R((atTop && atBottom ? "PASS" : "FAIL") + " lift: " + liftLog);
            // Returns the player to a fixed spot so later steps start from a known place.
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(Util.FromBlender(new Vector3(-6.5f, -29f, 0.4f)), Quaternion.identity, true); } catch { }
            yield return Util.Wait(2f);
        }
    }
}
