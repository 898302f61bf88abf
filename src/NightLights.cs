// NightLights - the island glows when the sun goes down
//
// Island.cs makes the materials and registers them here by name. night.json,
// beside the island, lists the lamps and the materials that glow at night.
//
//  - materials: an emission colour scaled by the file's strength. Lit
//    materials that are not flat white get a warm tint picked per material.
//    A pane texture, where the file names one, becomes the emission map.
//  - lights: spot lamps built once and switched on after dark. Only those
//    near the camera stay on. Street lamps copy the game's own streetlamp
//    where it can be found. Indoor lamps become soft point lights.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.GameTime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Breakwater
{
    public static class NightLights
    {
        public const float IndoorIntensity = 1.5f, IndoorDistance = 45f;

        static readonly Dictionary<string, Material> byName =
            new Dictionary<string, Material>();

        static readonly List<Light> lights = new List<Light>();
        static readonly List<bool> indoor = new List<bool>();

        static readonly List<(Material m, Color emission, Texture2D tex)> glow =
            new List<(Material, Color, Texture2D)>();

        static readonly List<GameObject> bulbs = new List<GameObject>();
        static GameObject root;
        static bool? state;
        static float next;
        static Material bulbMat;
        public static string Report = "";
        public static string NativeLamp = "";
        public static string Urp = "";

        // Warm window tones, one picked per material from a hash of its name.
        static readonly Color[] Tints = {
            new Color(1.0f, 0.80f, 0.48f), new Color(1.0f, 0.86f, 0.60f),
            new Color(1.0f, 0.74f, 0.40f), new Color(1.0f, 0.92f, 0.78f),
            new Color(0.78f, 0.88f, 1.0f), new Color(1.0f, 0.68f, 0.42f),
        };

        // The streetlamp heads' unlit lens material: renderer, slot and the day
        // material, so the slot can be swapped to a lit copy at night.
        static readonly List<(MeshRenderer rend, int slot, Material day)>
            lenses = new List<(MeshRenderer, int, Material)>();

        static Material lensOn;
        static int urpBefore = -1;

        public const float StreetFallback = 45f, WarehouseIntensity = 9f, NearDistance = 110f;
        static HashSet<string> wanted;

        public static int Enabled;
        public static int IndoorCount;
        public static Func<Light, bool> IndoorGate;

        static Light FindNativeLamp()
        {
            // Roots are tried in order and the first match wins. Under Street Lights any light
            // counts; under the wider root the name must say street light.
            string[] roots = { "Map/Hyland Point/Street Lights", "Map/Hyland Point" };
            foreach (string path in roots) {
                GameObject root = GameObject.Find(path);
                if (root == null) continue;
                foreach (Light light in root.GetComponentsInChildren<Light>(true)) {
                    if (light == null) continue;
                    // The parent's name is included so a generically named light under a
                    // streetlight object still matches.
                    string full = light.transform.parent != null ? light.transform.parent.name + "/" + light.name : light.name;
                    if (path.EndsWith("Street Lights") || full.ToLowerInvariant().Contains("streetlight") || full.ToLowerInvariant().Contains("street light"))
                        return light;
                }
            }
            return null;
        }

        static void RaiseLightLimit()
        {
            try {
                var urp = GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
                if (urp == null) { Urp = "no URP asset"; return; }
                int limit = urp.maxAdditionalLightsCount;
                Urp = $"URP additional lights: mode {urp.additionalLightsRenderingMode}, per object {limit}";
                // The limit is only ever raised to 8, never lowered. The old value is saved only
                // when it was changed.
                if (limit < 8) {
                    urpBefore = limit;
                    urp.maxAdditionalLightsCount = 8;
                    Urp += " -> 8 while the island is loaded";
                }
            } catch (Exception e) { Urp = "URP limit: " + e.Message; }
        }

        // ---- load ---------------------------------------------------------
        class LightRec { public string kind { get; set; } public float[] pos { get; set; } public float[] color { get; set; } public float range { get; set; } public float spot { get; set; } public bool indoor { get; set; } }
        class MatRec     { public bool white { get; set; } public float strength { get; set; } public float[] color { get; set; } public string texture { get; set; } }
        class Data       { public List<LightRec> lights { get; set; } public Dictionary<string, MatRec> materials { get; set; } }

        /// <summary>Materials we are to make glow at night. Built from night.json so
        /// the list is the level's decision, not ours.</summary>
        public static bool Wants(string name)
        {
            // The file is read once and the result is kept until Clear. A missing or unreadable
            // file leaves the set empty, so Wants answers false for every name.
            if (wanted == null) {
                wanted = new HashSet<string>();
                try {
                    string path = Path.Combine(Island.IslandDirPublic, "night.json");
                    if (File.Exists(path)) {
                        var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
                        if (d.materials != null) foreach (var key in d.materials.Keys) wanted.Add(key);
                    }
                } catch {}
            }
            return name != null && wanted.Contains(name);
        }

        /// <summary>Island.cs registers each material it makes, by name.</summary>
        public static void Register(string name, Material m)
        {
            // Registering the same name again replaces the earlier material. Materials must be
            // registered before Build, or they count as missing.
            if (name != null && m != null) byName[name] = m;
        }

        public static Material Find(string name)
        {
            return name != null && byName.TryGetValue(name, out var m) ? m : null;
        }

        public static void Build(Transform parent, string islandDir)
        {
            string path = Path.Combine(islandDir, "night.json");
            // With no file, root stays null and Update does nothing.
            if (!File.Exists(path)) { Report = "no night.json"; return; }

            Data d;
            try { d = JsonSerializer.Deserialize<Data>(File.ReadAllText(path)); }
            catch (Exception e) { Report = "night.json: " + e.Message; BreakwaterMod.Log.Warning(Report); return; }

            // The root is made only after the file parses, so a bad file leaves nothing half
            // built.
            root = new GameObject("NightLights");
            root.transform.SetParent(parent, false);

            RaiseLightLimit();
            Light nativeLamp = null;
            try { nativeLamp = FindNativeLamp(); } catch (Exception e) { NativeLamp = "native lamp: " + e.Message; }
            if (nativeLamp != null) {
                NativeLamp = $"native lamp '{nativeLamp.name}': {nativeLamp.type}, intensity {nativeLamp.intensity:F2}, range {nativeLamp.range:F1}, cone {nativeLamp.spotAngle:F0}/{nativeLamp.innerSpotAngle:F0}, colour {nativeLamp.color}, shadows {nativeLamp.shadows}, enabled {nativeLamp.enabled}, active {nativeLamp.gameObject.activeInHierarchy}, local {Util.V(nativeLamp.transform.localPosition)}, down {Vector3.Dot(nativeLamp.transform.forward, Vector3.down):F2}";
            } else if (NativeLamp == "") NativeLamp = "native lamp light not found - own values used";

            foreach (var l in d.lights ?? new List<LightRec>())
            {
                var go = new GameObject("BW_" + l.kind + "_lamp");
                go.transform.SetParent(root.transform, false);
                // pos and color each need at least three entries.
                go.transform.position = new Vector3(l.pos[0], l.pos[1], l.pos[2]);

                // Points straight down.
                go.transform.rotation = Quaternion.Euler(90, 0, 0);

                var lamp = go.AddComponent<Light>();
                lamp.type       = LightType.Spot;
                lamp.spotAngle  = l.spot;
                // The inner cone is 55% of the outer one: a spot of 60 gives 33.
                lamp.innerSpotAngle = l.spot * 0.55f;
                lamp.range      = l.range;
                lamp.color      = new Color(l.color[0], l.color[1], l.color[2]);
                // Intensity is set by kind; the file carries none.
                lamp.intensity = l.kind == "warehouse" ? WarehouseIntensity : StreetFallback;
                // Accent lamps always get intensity 7 and a range of at least 6.
                if (l.kind == "accent") { lamp.intensity = 7f; lamp.range = Mathf.Max(l.range, 6f); lamp.bounceIntensity = 0f; }

                // Street lamps carry a visible head (an emissive sphere), shown at night.
                if (l.kind == "street") {
                    try {
                        var b = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        // The head is only visual, so its collider is removed.
                        var col = b.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
                        b.name = "BW_lamp_bulb";
                        b.transform.SetParent(root.transform, false);
                        b.transform.position = go.transform.position + Vector3.up * 0.02f;
                        b.transform.localScale = new Vector3(0.42f, 0.10f, 0.62f);
                        // One head material is made and shared by every bulb. Clear drops it.
                        if (bulbMat == null) {
                            // If the Unlit shader cannot be found, the Lit shader is used instead.
                            bulbMat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Universal Render Pipeline/Lit"));
                            bulbMat.name = "BW_lamp_bulb"; Island.Own(bulbMat);
                            // Over-bright so the head reads as a light source.
                            Color glow = new Color(1.0f, 0.82f, 0.50f) * 5f;
                            if (bulbMat.HasProperty("_BaseColor")) bulbMat.SetColor("_BaseColor", glow);
                            if (bulbMat.HasProperty("_EmissionColor")) { bulbMat.EnableKeyword("_EMISSION"); bulbMat.SetColor("_EmissionColor", glow); }
                        }
                        var mr = b.GetComponent<MeshRenderer>(); mr.sharedMaterial = bulbMat; mr.shadowCastingMode = ShadowCastingMode.Off;
                        // Heads stay hidden until Apply turns night on.
                        b.SetActive(false);
                        bulbs.Add(b);
                    } catch {}
                }

                // Street lamps take the game's own streetlamp where one was found:
                // its type, colour and cone, with more intensity and a little more
                // range.
                if (l.kind == "street" && nativeLamp != null) {
                    lamp.type = nativeLamp.type;
                    // IndoorIntensity is used here as a multiplier. A native intensity of 2 gives
                    // 3, and anything below 1 gives 1.5.
                    lamp.intensity  = Mathf.Max(nativeLamp.intensity, 1f) * IndoorIntensity;
                    // A native range of 10 gives 15, and a native range of 20 gives 23.
                    lamp.range      = Mathf.Max(nativeLamp.range, 12f) + 3f;
                    lamp.color      = nativeLamp.color;
                    lamp.bounceIntensity = 0f;
                    if (nativeLamp.type == LightType.Spot) { lamp.spotAngle = nativeLamp.spotAngle; lamp.innerSpotAngle = nativeLamp.innerSpotAngle; }
                }
                // Indoor lamps light the room evenly: a soft, paler point light.
                if (l.indoor) {
                    lamp.type = LightType.Point;
                    lamp.intensity = IndoorIntensity;
                    lamp.color = Color.Lerp(lamp.color, Color.white, 0.55f);
                    lamp.range = Mathf.Max(l.range, 7f);
                    lamp.bounceIntensity = 0f;
                }
                // Shadows stay off for every lamp. Lamps start disabled, and Update turns on only
                // the ones it wants.
                lamp.shadows = LightShadows.None;
                lamp.enabled = false;

                // lights and indoor are parallel lists. Index i in one always belongs with index i
                // in the other, so they are only added to together.
                lights.Add(lamp);
                indoor.Add(l.indoor);
            }

            int textured = 0, missing = 0;
            foreach (var kv in d.materials ?? new Dictionary<string, MatRec>())
            {
                // These are counted as missing: names never registered, destroyed materials, and
                // materials with no emission colour.
                if (!byName.TryGetValue(kv.Key, out var m) || m == null || !m.HasProperty("_EmissionColor")) { missing++; continue; }

                var mr = kv.Value;
                // Strength is limited to 0..4. A strength of 6 acts as 4, and a negative one gives
                // black. The colour needs at least three entries.
                float s = Mathf.Clamp(mr.strength, 0, 4);
                Color em = new Color(mr.color[0] * s, mr.color[1] * s, mr.color[2] * s);

                // Lit materials that are not flat white get a warm tint and a
                // brightness picked from a hash of the material name, so the
                // windows do not all glow alike.
                if (!mr.white && (kv.Key.StartsWith("NIGHT LIT") || mr.texture != null)) {
                    // FNV-1a over the name's chars gives a hash that is the same on every run,
                    // unlike string.GetHashCode, so each material keeps its tint and brightness
                    // between sessions.
                    uint h = 2166136261u; foreach (char c in kv.Key) h = (h ^ c) * 16777619u;
                    Color t = Tints[h % (uint)Tints.Length];
                    // Brightness runs from 0.75 up to about 1.34. If (h >> 8) % 100 is 50, v =
                    // 0.75 + 0.5 * 0.6 = 1.05.
                    float v = 0.75f + ((h >> 8) % 100) / 100f * 0.6f;
                    em = new Color(t.r * s * v, t.g * s * v, t.b * s * v);
                }

                Texture2D tex = null;
                if (mr.texture != null) {
                    string tp = Path.Combine(islandDir, "textures", mr.texture);
                    if (File.Exists(tp)) {
                        // The 2x2 size is replaced by LoadImage. Mipmaps are kept.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (ImageConversion.LoadImage(tex, File.ReadAllBytes(tp), false)) {
                            tex.name = "BW_night_" + mr.texture;
                            tex.wrapMode = TextureWrapMode.Repeat;
                            // This uploads the mipmaps and drops the CPU copy, so the texture can
                            // no longer be read.
                            tex.Apply(true, true);
                            Island.Own(tex);
                            textured++;
                        } else { UnityEngine.Object.Destroy(tex); tex = null; }
                    }
                }
                glow.Add((m, em, tex));
            }

            // ---- lamp-head / lens renderers ----------------------------------
            // Collect every renderer slot carrying the unlit streetlight lens. That
            // slot is swapped to a lit copy at night and back in the day.
            int lensRenderers = 0;
            try {
                foreach (var mr in parent.GetComponentsInChildren<MeshRenderer>(true)) {
                    var mats = mr.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) {
                        if (mats[i] == null) continue;
                        string n = mats[i].name.ToLowerInvariant();
                        // The match ignores case and checks for the text anywhere in the name. One
                        // renderer can add several slots.
                        if (n.Contains("streetlight_lightoff")) lenses.Add((mr, i, mats[i]));
                    }
                }
                if (lenses.Count > 0) {
                    // The lit copy is cloned from the first lens found and shared by every slot.
                    lensOn = new Material(lenses[0].day); lensOn.name = "BW_streetlight_lit"; Island.Own(lensOn);
                    Color warm = new Color(1f, 0.78f, 0.45f);
                    if (lensOn.HasProperty("_BaseColor")) lensOn.SetColor("_BaseColor", warm);
                    if (lensOn.HasProperty("_EmissionColor")) { lensOn.EnableKeyword("_EMISSION"); lensOn.SetColor("_EmissionColor", warm * 4f); lensOn.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; }
                }
            } catch (Exception e) { BreakwaterMod.Log.Warning("lamp lenses: " + e.Message); }

            // A null state makes the first Update call Apply whatever the time. A zero next makes
            // that first check happen at once.
            state = null;
            next = 0;
            Report = $"night data: {lights.Count} lamps, {glow.Count} glowing materials ({textured} with pane textures), {missing} not on the island, {lenses.Count} lamp-head renderers; {Urp}; {NativeLamp}";
            BreakwaterMod.Log.Msg(Report);
        }

        // ---- switching ----------------------------------------------------
        static void Apply(bool night)
        {
            foreach (var (m, color, tex) in glow)
            {
                if (m == null) continue;
                if (night) {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", color);
                    // Use the pane texture as the emission map where we have one.
                    if (tex != null && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
                    // Let the emission reach realtime global illumination.
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                } else {
                    // By day the emission is set to black and the keyword turned off. The emission
                    // map and GI flags stay as night set them.
                    m.SetColor("_EmissionColor", Color.black);
                    m.DisableKeyword("_EMISSION");
                }
            }
            if (lensOn != null) foreach (var (rend, slot, day) in lenses)
            {
                if (rend == null) continue;
                // sharedMaterials hands back an array, so the changed array has to be assigned
                // back. The slot test skips renderers that now have fewer materials.
                var mats = rend.sharedMaterials;
                if (slot < mats.Length) { mats[slot] = night ? lensOn : day; rend.sharedMaterials = mats; }
            }
            foreach (var b in bulbs) if (b != null) b.SetActive(night);
            BreakwaterMod.Log.Msg("island night lighting " + (night ? "ON" : "OFF"));
        }

        /// <summary>The indoor lamps.</summary>
        public static IEnumerable<Light> IndoorLights()
        {
            // The bound check keeps a shorter indoor list from throwing.
            for (int i = 0; i < lights.Count; i++)
                if (lights[i] != null && i < indoor.Count && indoor[i]) yield return lights[i];
        }

        /// <summary>Forces a re-check on the next Update.</summary>
        public static void Refresh() { next = 0; }

        public static void Update()
        {
            if (root == null || Time.unscaledTime < next) return;
            // Checks run at most twice a second on unscaled time, so pausing or a changed time
            // scale does not stall switching.
            next = Time.unscaledTime + 0.5f;

            bool night = DevKeys.IsNight();
            // Materials and lens slots are touched only when day turns to night or back, not on
            // every check.
            if (state != night) { state = night; Apply(night); }

            // Cull distant lamps: only those near the camera are enabled. Street
            // lamps are on at night only; indoor lamps day and night, when the
            // indoor gate allows them.
            var cam = Camera.main; Vector3 at = cam != null ? cam.transform.position : Vector3.zero;
            int enabled = 0;
            for (int i = 0; i < lights.Count; i++) {
                var l = lights[i]; if (l == null) continue;
                bool ind = i < indoor.Count && indoor[i];
                float cutoff = ind ? IndoorDistance : NearDistance;
                // Indoor lamps ignore the time of day, street lamps need night, and the gate only
                // judges indoor lamps. With no camera, every lamp passes the distance test.
                bool want = (night || ind)
                    && (!ind || IndoorGate == null || IndoorGate(l))
                    && (cam == null || (l.transform.position - at).sqrMagnitude < cutoff * cutoff);
                // Enabled is written only when it changes.
                if (l.enabled != want) l.enabled = want;
                if (want) enabled++;
            }
            Enabled = enabled;
        }

        public static void Clear()
        {
            // Emission is switched off first, while the glow and lens lists still exist. Otherwise
            // the shared materials would keep glowing after the lists are emptied.
            if (state == true) Apply(false);
            // Put the URP additional light limit back.
            if (urpBefore >= 0) {
                try {
                    var urp = GraphicsSettings.currentRenderPipeline?.TryCast<UniversalRenderPipelineAsset>();
                    if (urp != null) urp.maxAdditionalLightsCount = urpBefore;
                } catch {}
                urpBefore = -1;
            }
            lights.Clear(); indoor.Clear(); glow.Clear(); byName.Clear();
            lenses.Clear(); bulbs.Clear(); bulbMat = null; wanted = null; lensOn = null;
            root = null; state = null; Report = ""; NativeLamp = "";
        }
    }
}
