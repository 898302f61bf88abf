/*
 * Keeps a registry of door leaves that the player opens by aiming and pressing E, and that nearby
 * NPC feet open on their own. Register stores each leaf's hinge, centre and facing, and may mirror
 * the hinge to the handle-free side by scanning the mesh. LoadFootprints fills the building
 * rectangles that AccessOf uses to decide, and cache, whether a door is open, public, a property
 * or private. Update runs each frame and picks the aimed door, closes doors left open and eases
 * every leaf toward its target angle. OnGUI then draws the prompt for whatever Update left in
 * aimed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Interaction;

namespace Breakwater;

/// <summary>Doors you walk up to, aim at and open with E, with an eased swing about the hinge
/// and a prompt on the HUD. Access comes from the building footprint the door stands in.</summary>
public static class Doors
{
    static readonly List<D> doors = new List<D>();
    /// <summary>Footprints: building key, display name, min and max corner.</summary>
    static readonly List<(string key, string name, Vector2 lo, Vector2 hi)> footprints = new();
    /// <summary>
    /// Building keys whose doors anyone may open, whatever other checks say.
    /// </summary>
    static readonly HashSet<string> PublicKeys = new HashSet<string> { "diner", "canteen", "market", "chandlery", "police", "pump", "beacon", "ferryhouse", "ferry", "town-cafe" };

    /// <summary>
    /// Speed is in degrees per second, so a full 95 degree swing takes about 0.4 s.
    /// </summary>
    public const float Reach = 2.6f, OpenAngle = 95f, Speed = 240f;
    public const float CloseAfter = 4f;
    public const float CloseDistance = 5.5f;   // out of the doorway, we shut it

    /// <summary>
    /// Set by Update and read by OnGUI in the same frame; null when no door is in reach and view.
    /// </summary>
    static D aimed;
    static GUIStyle style;
    public static int Flipped;
    public static int HandleFound;
    /// <summary>
    /// Unscaled time of the last refused E press; OnGUI shows the short "Locked" text for 1.5 s
    /// after it.
    /// </summary>
    static float lockedAt;
    public static int NpcOpened;
    public static string AccessReport = "";

    public class D
    {
        public Transform t;                 // the leaf
        public Vector3 hinge, centre, normal;
        /// <summary>
        /// Degrees about the vertical axis: angle is the current pose and target the goal.
        /// Throughout the class a target with magnitude above 1 counts as open.
        /// </summary>
        public float angle, target;
        public string name;
        public bool npcNear;                // NPC near it — don't shut it on them
        public string access;
        public bool flipped;
        public float leftAt = -1f;          // when the player walked away from the open door
        public string building = "";
    }

    public static int Count => doors.Count;

    // ------------------------------------------------------------------ the doors

    public static void Register(GameObject go, string name, float[] hinge, float[] centre, float[] normal)
    {
        // Each array needs at least three elements. The normal keeps only x and z, so a tilted
        // normal is flattened before normalizing.
        if (go == null || hinge == null || centre == null || normal == null) return;
        var d = new D
        {
            t = go.transform, name = name,
            hinge  = new Vector3(hinge[0],  hinge[1],  hinge[2]),
            centre = new Vector3(centre[0], centre[1], centre[2]),
            normal = new Vector3(normal[0], 0f, normal[2]).normalized,
        };
        try { HingeByHandle(d, go); } catch { /* the standing hinge stands */ }
        doors.Add(d);
    }

    /// <summary>The handle sits on the free side of the leaf: vertices standing proud of the
    /// leaf's face at handle height. If they lie on the hinge's side, the hinge is mirrored
    /// across the leaf centre.</summary>
    static void HingeByHandle(D d, GameObject go)
    {
        // Names ending in door_ plus digits and a or b, with an optional closing bracket, keep the
        // hinge they were registered with.
        if (Regex.IsMatch(NameOrEmpty(d.name), "door_\\d+[ab]\\]?$")) return;
        var mesh = go.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null || !mesh.isReadable) return;
        // The axis is the horizontal unit vector from the centre toward the hinge, and half is
        // that distance.
        var axis = d.hinge - d.centre;
        axis.y = 0f;
        if (axis.sqrMagnitude < 0.01f) return;
        var half = axis.magnitude;
        axis /= half;
        var verts = mesh.vertices;
        var m = go.transform.localToWorldMatrix;
        var baseY = d.hinge.y;
        var depth = new List<float>(verts.Length);
        foreach (var v in verts)
        {
            var w = m.MultiplyPoint3x4(v);
            // Each vertex's distance from the leaf's mid-plane through the centre.
            depth.Add(Mathf.Abs(Vector3.Dot(w - d.centre, d.normal)));
        }
        var sorted = new List<float>(depth);
        sorted.Sort();
        // The 60th-percentile distance stands for the flat face, so only parts sticking out past
        // it count as hardware. An empty vertex array makes this index throw, which Register
        // catches.
        var face = sorted[(int)(sorted.Count * 0.6f)];
        var sum = 0f;
        var n = 0;
        for (int i = 0; i < verts.Length; i++)
        {
            var w = m.MultiplyPoint3x4(verts[i]);
            var up = w.y - baseY;
            // Handle candidates sit 0.75 to 1.3 m above the hinge base and at least 1.2 cm proud
            // of the face.
            if (up < 0.75f || up > 1.3f || depth[i] < face + 0.012f) continue;
            var along = Vector3.Dot(w - d.centre, axis);
            // Skips the middle 35 percent of the half-width on either side of centre, so only the
            // outer portion of the leaf counts.
            if (Mathf.Abs(along) < half * 0.35f) continue;
            sum += along;
            n++;
        }
        if (n < 3) return;
        HandleFound++;
        // Since the axis points toward the hinge, a positive sum puts the handle on the hinge
        // side. With the hinge 0.45 m along the axis, off is 0.45 and the hinge moves to -0.45,
        // the opposite edge.
        if (sum > 0f)
        {
            var off = Vector3.Dot(d.hinge - d.centre, axis);
            d.hinge = d.hinge - 2f * off * axis;
            d.flipped = true;
            Flipped++;
        }
    }

    static string NameOrEmpty(string n) => n ?? "";

    // ------------------------------------------------------------------ access

    public static void LoadFootprints(string islandDir)
    {
        footprints.Clear();
        try
        {
            // Reads island-buildings.json from the given folder. A missing file leaves no
            // footprints, so every door later resolves to open.
            var f = Path.Combine(islandDir, "island-buildings.json");
            if (!File.Exists(f)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            var root = doc.RootElement;
            // The building entries may sit at the root or under a "buildings" property.
            if (root.TryGetProperty("buildings", out var buildings)) root = buildings;
            foreach (var p in root.EnumerateObject())
            {
                var b = p.Value;
                if (b.ValueKind != JsonValueKind.Object) continue;
                if (!b.TryGetProperty("lo", out var lo) || !b.TryGetProperty("hi", out var hi)) continue;
                // lo and hi are read as x and z pairs; name falls back to the key. On an
                // exception, entries added before it stay and the message lands in AccessReport.
                footprints.Add((p.Name,
                    b.TryGetProperty("name", out var nm) ? nm.GetString() : p.Name,
                    new Vector2(lo[0].GetSingle(), lo[1].GetSingle()),
                    new Vector2(hi[0].GetSingle(), hi[1].GetSingle())));
            }
        }
        catch (Exception e) { AccessReport = "footprints: " + e.Message; }
    }

    static string AccessOf(D d)
    {
        // Access is computed once per door and cached, so footprints loaded after the first query
        // do not change it.
        if (d.access != null) return d.access;
        string key = null;
        var name = "";
        var best = 1e9f;
        foreach (var f in footprints)
        {
            // A door counts as inside a footprint up to 1.2 m beyond its edges.
            var m = 1.2f;
            if (d.centre.x < f.lo.x - m || d.centre.x > f.hi.x + m ||
                d.centre.z < f.lo.y - m || d.centre.z > f.hi.y + m) continue;
            var ar = (f.hi.x - f.lo.x) * (f.hi.y - f.lo.y);
            // The smallest area wins. A door inside both a 40 by 30 lot (1200) and a 10 by 8 shop
            // (80) belongs to the shop.
            if (ar < best) { best = ar; key = f.key; name = f.name; }
        }
        d.building = name;
        // The smallest footprint it stands in decides: public buildings and shops open,
        // a property is ours to unlock, any other building is private, and no building is open.
        if (key == null) d.access = "open";
        else if (PublicKeys.Contains(key) || Shops.CounterIn(PaddedFootprint(key))) d.access = "public";
        else if (Properties.Find(key) != null) d.access = "property:" + key;
        else d.access = "private";
        return d.access;
    }

    static (UnityEngine.Vector2, UnityEngine.Vector2) PaddedFootprint(string key)
    {
        foreach (var f in footprints)
            if (f.key == key) return (f.lo - UnityEngine.Vector2.one * 0.5f, f.hi + UnityEngine.Vector2.one * 0.5f);
        return (UnityEngine.Vector2.zero, UnityEngine.Vector2.zero);
    }

    public static bool MayOpen(D d)
    {
        var a = AccessOf(d);
        if (a == "open" || a == "public") return true;
        // "property:" is 9 characters long, so Substring(9) yields the building key.
        return a.StartsWith("property:") && Properties.IsOwned(a.Substring(9));
    }

    public static IEnumerable<(string, string, string, bool, bool)> Access()
    {
        // Each tuple holds name, building, access, whether it may open and whether the hinge was
        // mirrored. AccessOf runs first, which fills building.
        foreach (var d in doors)
            yield return (d.name, d.building, AccessOf(d), MayOpen(d), d.flipped);
    }

    // ------------------------------------------------------------------ the swing

    /// <summary>Swing away from whoever opens it.</summary>
    static float SwingFor(D d, Vector3 from)
    {
        var rel = from - d.centre;
        rel.y = 0f;
        // side is +1 when the opener stands on the normal's side of the leaf.
        var side = Vector3.Dot(rel, d.normal) >= 0f ? 1f : -1f;
        var leaf = d.centre - d.hinge;
        leaf.y = 0f;
        // hand folds in which edge holds the hinge. With normal +z and the leaf running +x from
        // hinge to centre, the cross product points down, so hand is +1, and an opener on +z gets
        // +95, which swings the leaf toward -z.
        var hand = Vector3.Cross(leaf, d.normal).y >= 0f ? -1f : 1f;
        return OpenAngle * side * hand;
    }

    /// <summary>Opens or shuts the door, and its twin leaf of a double door with it.</summary>
    public static void Toggle(D d, Vector3 from)
    {
        // Only this leaf's state decides: if it is open every matched leaf shuts, otherwise each
        // swings away from the same point.
        var open = Mathf.Abs(d.target) > 1f;
        foreach (var o in doors)
        {
            if (o != d)
            {
                // Twin leaves have centres within 2.2 m (4.84 squared), heights within 0.3 m and
                // nearly parallel normals. The door itself skips the test and is always included.
                if (!((o.centre - d.centre).sqrMagnitude < 4.84f) ||
                    !(Mathf.Abs(o.centre.y - d.centre.y) < 0.3f) ||
                    !(Mathf.Abs(Vector3.Dot(o.normal, d.normal)) > 0.98f)) continue;
            }
            o.target = open ? 0f : SwingFor(o, from);
            // Clearing leftAt restarts the auto-close wait.
            o.leftAt = -1f;
        }
    }

    /// <summary>NPCs walk up to it: a door with someone within 1.5 m opens away from them.</summary>
    public static void Passers(List<Vector3> feet)
    {
        foreach (var d in doors)
        {
            if (d.t == null) continue;
            var near = false;
            var who = default(Vector3);
            foreach (var f in feet)
            {
                // Height is measured from 1.2 m below the centre, and feet from 1.5 m under it to
                // 2.2 m over it count. Update uses the same band for the player.
                var rise = f.y - (d.centre.y - 1.2f);
                if (rise < -1.5f || rise > 2.2f) continue;
                var dx = d.centre.x - f.x;
                var dz = d.centre.z - f.z;
                if (dx * dx + dz * dz < 2.25f) { near = true; who = f; break; }
            }
            // Update reads npcNear to keep an open door from auto-closing while someone is beside
            // it.
            d.npcNear = near;
            // Only shut doors are opened, so one already open keeps its direction.
            if (near && Mathf.Abs(d.target) < 1f)
            {
                d.target = SwingFor(d, who);
                NpcOpened++;
            }
        }
    }

    public static bool Leaf(string nameContains, out Transform t, out Vector3 hinge, out Vector3 centre, out Vector3 normal)
    {
        foreach (var d in doors)
        {
            // Returns the first registered leaf whose name contains the text.
            if (d.t != null && d.name.Contains(nameContains))
            {
                t = d.t;
                hinge = d.hinge;
                centre = d.centre;
                normal = d.normal;
                return true;
            }
        }
        t = null;
        hinge = centre = normal = Vector3.zero;
        return false;
    }

    public static float MaxAngleNear(Vector3 p, float r)
    {
        var max = 0f;
        foreach (var d in doors)
        {
            var dx = d.centre.x - p.x;
            var dz = d.centre.z - p.z;
            // Horizontal radius check, plus a vertical band within 2 m of a point 1.1 m below the
            // centre.
            if (dx * dx + dz * dz < r * r && Mathf.Abs(d.centre.y - 1.1f - p.y) < 2f)
                max = Mathf.Max(max, Mathf.Abs(d.angle));
        }
        return max;
    }

    public static IEnumerable<Transform> Leaves()
    {
        foreach (var d in doors)
            if (d.t != null) yield return d.t;
    }

    public static void OpenAllNear(Vector3 p, float r)
    {
        foreach (var d in doors)
        {
            // Uses full 3D distance, unlike the horizontal checks elsewhere, and opens only shut
            // doors, swinging them away from p.
            if ((d.centre - p).sqrMagnitude < r * r && Mathf.Abs(d.target) < 1f)
            {
                d.target = SwingFor(d, p);
                d.leftAt = -1f;
            }
        }
    }

    public static void ShutAllNear(Vector3 p, float r)
    {
        foreach (var d in doors)
        {
            if ((d.centre - p).sqrMagnitude < r * r)
            {
                // Snaps shut at once rather than easing. Identity rotation at the origin matches
                // the rest pose that Update's hinge formula gives at angle zero.
                d.target = 0f;
                d.angle = 0f;
                d.leftAt = -1f;
                if (d.t != null)
                {
                    d.t.rotation = Quaternion.identity;
                    d.t.position = Vector3.zero;
                }
            }
        }
    }

    // ------------------------------------------------------------------ per frame

    public static void Update()
    {
        if (doors.Count == 0) return;
        var player = Player.Local;
        if (player == null) return;
        var feet = player.transform.position;
        // Clamping the step to 0.05 s caps one frame's swing at 12 degrees after a stall.
        var dt = Mathf.Min(Time.deltaTime, 0.05f);
        var cam = Camera.main;
        aimed = null;
        // A door must lie within about 57 degrees of the view direction to be aimed at; among
        // those in reach, the one nearest the centre of view wins.
        var bestDot = 0.55f;
        foreach (var d in doors)
        {
            if (d.t == null) continue;
            var to = d.centre - feet;
            var rise = feet.y - (d.centre.y - 1.2f);
            to.y = 0f;
            var dist = to.magnitude;
            if (cam != null && dist < Reach && rise > -1.5f && rise < 2.2f)
            {
                var look = d.centre - cam.transform.position;
                var dot = Vector3.Dot(look.normalized, cam.transform.forward);
                if (dot > bestDot) { bestDot = dot; aimed = d; }
            }
            if (Mathf.Abs(d.target) > 1f)
            {
                // The first frame beyond 5.5 m with no NPC near stamps leftAt; after 4 more
                // seconds the door is set to shut. Coming back in range resets the wait.
                if (dist > CloseDistance && !d.npcNear)
                {
                    if (d.leftAt < 0f) d.leftAt = Time.time;
                    else if (Time.time - d.leftAt > CloseAfter) { d.target = 0f; d.leftAt = -1f; }
                }
                else d.leftAt = -1f;
            }
            if (!Mathf.Approximately(d.angle, d.target))
            {
                d.angle = Mathf.MoveTowards(d.angle, d.target, Speed * dt);
                var rot = Quaternion.AngleAxis(d.angle, Vector3.up);
                d.t.rotation = rot;
                // Rotating the leaf about the hinge rather than its pivot: a rest-pose point p
                // ends at hinge + rot * (p - hinge), which assumes the leaf rests at identity at
                // the origin.
                d.t.position = d.hinge - rot * d.hinge;
            }
        }
        // Another interactable in the line of sight takes the E press.
        if (aimed != null && cam != null &&
            Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, Reach, -2129, QueryTriggerInteraction.Collide) &&
            hit.collider != null && hit.collider.GetComponentInParent<InteractableObject>() != null)
            aimed = null;
        var kb = Keyboard.current;
        if (aimed != null && kb != null && kb.eKey.wasPressedThisFrame)
        {
            // An open door can always be closed; a shut one opens only if MayOpen allows it.
            if (Mathf.Abs(aimed.target) > 1f || MayOpen(aimed))
            {
                Toggle(aimed, feet);
                return;
            }
            // A refused press only records the time for the prompt.
            lockedAt = Time.unscaledTime;
        }
    }

    public static void OnGUI()
    {
        if (aimed == null) return;
        if (style == null)
        {
            // The style is built lazily because GUI.skin is only available inside OnGUI.
            style = new GUIStyle(GUI.skin.label);
            style.fontSize = 22;
            style.alignment = TextAnchor.MiddleCenter;
            style.normal.textColor = Color.white;
        }
        var text = Mathf.Abs(aimed.target) > 1f ? "E   Close door"
                 : MayOpen(aimed) ? "E   Open door"
                 : Time.unscaledTime - lockedAt < 1.5f ? "Locked" : "Locked (not yours)";
        var r = new Rect(Screen.width / 2f - 200f, Screen.height * 0.58f, 400f, 36f);
        var old = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        // A 75 percent black copy offset by 1.5 pixels is drawn first as a drop shadow.
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
        GUI.color = old;
        GUI.Label(r, text, style);
    }

    // ------------------------------------------------------------------ queries

    public static IEnumerable<(string, Vector3, Vector3)> All()
    {
        foreach (var d in doors)
            yield return (d.name, d.centre, d.normal);
    }

    public static float AngleOf(string name)
    {
        foreach (var d in doors)
            if (d.name == name) return d.angle;
        // NaN marks an unknown name, since zero is a valid angle.
        return float.NaN;
    }

    public static Vector3 LeafCentreOf(string name)
    {
        foreach (var d in doors)
        {
            if (d.name == name)
            {
                var rot = Quaternion.AngleAxis(d.angle, Vector3.up);
                // The leaf centre rotated about the hinge by the current angle, which is where the
                // leaf is now; Vector3.zero when the name is unknown.
                return d.hinge + rot * (d.centre - d.hinge);
            }
        }
        return Vector3.zero;
    }

    public static IEnumerable<(string, Vector3, Vector3, Vector3)> AllWithHinge()
    {
        foreach (var d in doors)
            yield return (d.name, d.hinge, d.centre, d.normal);
    }

    public static void Clear()
    {
        doors.Clear();
        aimed = null;
        // Footprints, NpcOpened and lockedAt are left as they are.
        Flipped = HandleFound = 0;
    }
}
