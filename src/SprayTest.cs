/*
 * Checks the island's spray walls. It waits for the island and NPCs for up to 400 s, then logs the
 * Graffiti reports. It then checks that each wall in Graffiti.Made is in GraffitiManager's surface
 * list and that its NetworkObject is spawned. Next it teleports in front of at most four walls,
 * takes a screenshot, paints three strokes through AddStrokes_Server, confirms the stroke count
 * rose, and takes another screenshot. Last, it triggers the game's save and looks for each wall's
 * BakedGUID in Graffiti.json.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Graffiti;
using UnityEngine;

namespace Breakwater
{
    public static class SprayTest
    {
        public static System.Collections.IEnumerator Run()
        {
            float t0 = Time.realtimeSinceStartup;
            while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready)
                && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
            yield return Util.Wait(2f);
            Util.R(Graffiti.Report);
            Util.R(Graffiti.SpawnReport);

            // the spawned walls should be registered with the game's manager and on the
            // network, like the shipped spray walls
            var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<GraffitiManager>.Instance;
            int onList = 0, onNet = 0;
            // Any exception for a wall is swallowed, so that wall counts toward neither total.
            foreach (var ws in Graffiti.Made)
            {
                try
                {
                    if (mgr.WorldSpraySurfaces.Contains(ws)) onList++;
                    if (ws.GetComponent<Il2CppFishNet.Object.NetworkObject>().IsSpawned) onNet++;
                }
                catch { }
            }
            // Passing needs at least one made wall, with every wall on both the manager's list and
            // the network. A null manager prints an empty list size.
            Util.R(((Graffiti.Made.Count > 0 && onList == Graffiti.Made.Count && onNet == Graffiti.Made.Count) ? "PASS" : "FAIL")
                + $" island spray walls: {Graffiti.Made.Count} made, {onList} in the game's list of {mgr?.WorldSpraySurfaces.Count}, {onNet} on the network");
            string netLine = Graffiti.NetCheck(out int netRows, out int netSpawned);
            // Passes only if NetCheck returned at least one row and every row is spawned.
            Util.R(((netRows > 0 && netSpawned == netRows) ? "PASS" : "FAIL") + " " + netLine);

            int shot = 0;
            foreach (var ws in Graffiti.Made)
            {
                // Uses continue rather than break, so null walls are skipped and only the first
                // four non-null walls are photographed and painted.
                if (ws == null || shot >= 4) continue;
                shot++;
                Vector3 p = ws.CenterPoint;
                Vector3 n = ws.transform.forward;
                // The player stands 3.2 m out along the wall's forward and faces back at it. The
                // height falls back to 1.5 m below the wall's centre, unless ground is found
                // within 8 m below a point 2 m above that spot.
                Vector3 stand = p + n * 3.2f;
                stand.y = p.y - 1.5f;
                if (Physics.Raycast(p + n * 3.2f + Vector3.up * 2f, Vector3.down, out var hit, 8f, ~((1 << 4) | (1 << 6) | (1 << 11)), QueryTriggerInteraction.Ignore))
                    stand.y = hit.point.y + 0.05f;
                try
                {
                    Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance
                        .Teleport(stand, Quaternion.LookRotation(-n), true);
                }
                catch { }
                yield return Util.Wait(2.5f);
                yield return Util.ScreenShot($"spray-{shot}-blank");

                // a single small pixel is invisible from three metres, so paint big
                int before = -1, after = -1;
                try
                {
                    before = ws.DrawingStrokeCount;
                    // The strokes are placed in the wall's pixel grid. For a 600x300 wall, the
                    // white diagonals run (100,50)-(500,250) and (100,250)-(500,50), and the
                    // orange line runs (75,150)-(525,150).
                    ushort w = (ushort)ws.Width, h = (ushort)ws.Height;
                    var strokes = new Il2CppSystem.Collections.Generic.List<SprayStroke>();
                    strokes.Add(new SprayStroke(new UShort2((ushort)(w / 6), (ushort)(h / 6)),
                        new UShort2((ushort)(w * 5 / 6), (ushort)(h * 5 / 6)), ESprayColor.WhiteWhite, 12));
                    strokes.Add(new SprayStroke(new UShort2((ushort)(w / 6), (ushort)(h * 5 / 6)),
                        new UShort2((ushort)(w * 5 / 6), (ushort)(h / 6)), ESprayColor.WhiteWhite, 12));
                    strokes.Add(new SprayStroke(new UShort2((ushort)(w / 8), (ushort)(h / 2)),
                        new UShort2((ushort)(w * 7 / 8), (ushort)(h / 2)), ESprayColor.FireOrange, 8));
                    ws.AddStrokes_Server(strokes, 1);
                }
                catch (System.Exception e) { Util.R("paint: " + e.Message.Split('\n')[0]); }
                yield return Util.Wait(2f);
                // If either read failed, the value stays -1, and -1 > -1 reports FAIL.
                try { after = ws.DrawingStrokeCount; } catch { }
                yield return Util.ScreenShot($"spray-{shot}-painted");
                Util.R((after > before ? "PASS" : "FAIL")
                    + $" paint on '{ws.gameObject.name}': strokes {before} -> {after}, size {ws.Width}x{ws.Height} px at {Util.V(p)}");
                // Finalizes the drawing after the painted screenshot.
                try { ws.MarkDrawingFinalized(); } catch { }
            }

            // and it goes through the game's own save path, graffiti.json included
            try
            {
                Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save();
            }
            catch (System.Exception e) { Util.R("save: " + e.Message); }
            // Gives the save six seconds to write before the file is read.
            yield return Util.Wait(6f);
            try
            {
                string js = System.IO.Path.Combine(Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>
                    .Instance.LoadedGameFolderPath, "Graffiti.json");
                // A missing file leaves the text empty, so no GUID is found.
                string text = System.IO.File.Exists(js) ? System.IO.File.ReadAllText(js) : "";
                int found = 0;
                foreach (var ws in Graffiti.Made)
                {
                    try { if (text.Contains(ws.BakedGUID)) found++; } catch { }
                }
                // Since shot is never above the made count, this needs at least as many walls
                // found in the save as were painted, and at least one painted.
                Util.R((found >= Mathf.Min(shot, Graffiti.Made.Count) && shot > 0 ? "PASS" : "FAIL")
                    + $" the game's save has the painted walls: {found} (painted {shot})");
            }
            catch (System.Exception e) { Util.R("FAIL save check: " + e.Message); }
        }
    }
}
