/*
 * Caches and applies NPC looks: a far-view impostor texture and a mugshot sprite per island NPC,
 * stored as a PNG pair in a lookcache folder and named by a hash of the NPC's appearance. TryLoad
 * rebuilds both images from disk, and Give pushes them into the NPC's default data, live data and
 * avatar. FreeLayer, CreateCamera, BoothState, RevealBody and Read are helpers for rendering a
 * look: an isolated layer, a manual camera, a fully shown body and pixel readback.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace Breakwater;

public static class Portraits
{
    public static string Report = "portraits: none made";

    private static string Dir => Path.Combine(BreakwaterMod.Dir, "lookcache");

    /// <summary>
    /// Hashes every appearance input plus a fixed version tag and keeps 8 hex digits, giving names
    /// like id-xxxxxxxx, so any change to the look or the tag produces a new key.
    /// </summary>
    public static string Key(IslandNpcs.Rec r)
    {
        using var m = MD5.Create();
        var s = r.naked.GetRawText() + r.outfit.GetRawText() + string.Join(",", r.extra)
              + (r.female ? "f" : "m") + r.topHex + "v6";
        return r.id + "-" + BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(s)))
            .Replace("-", "").ToLowerInvariant()[..8];
    }

    public static bool TryLoad(IslandNpcs.Rec r, out Texture2D far, out Sprite mug)
    {
        far = null; mug = null;
        try
        {
            var key = Key(r);
            var farFile = Path.Combine(Dir, key + ".far.png");
            var mugFile = Path.Combine(Dir, key + ".mug.png");
            // Both files must exist, and a lone file counts as a miss.
            if (!File.Exists(farFile) || !File.Exists(mugFile)) return false;
            /* the look is the content hash: any other file for this id is from a
               look that has since changed. The superseded files are pruned here, so
               the cache does not grow a file per look ever seen. */
            try
            {
                // Errors while pruning are swallowed, so pruning never blocks loading.
                foreach (var old in Directory.GetFiles(Dir, r.id + "-*.png"))
                    if (!Path.GetFileName(old).StartsWith(key + '.')) File.Delete(old);
            }
            catch { }
            // The 2x2 size is a placeholder that LoadImage replaces with the PNG's dimensions; a
            // failed decode destroys what was created before returning.
            far = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(far, File.ReadAllBytes(farFile))) { Object.Destroy(far); far = null; return false; }
            far.name = "BW far " + r.id; far.filterMode = FilterMode.Bilinear; far.wrapMode = TextureWrapMode.Clamp;
            var mt = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(mt, File.ReadAllBytes(mugFile))) { Object.Destroy(mt); Object.Destroy(far); far = null; return false; }
            mt.name = "BW mugshot " + r.id; mt.wrapMode = TextureWrapMode.Clamp;
            // The sprite spans the whole texture, with its pivot centred and 100 pixels per unit.
            mug = Sprite.Create(mt, new Rect(0, 0, mt.width, mt.height), new Vector2(0.5f, 0.5f), 100f); mug.name = "BW mugshot " + r.id;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Each target gets its own try, so one failure still lets the others be updated.
    /// </summary>
    public static void Give(IslandNpcs.Rec r, Texture2D far, Sprite mug)
    {
        try { var ap = r.npc._defaultNPCData.GetOriginalData().Appearance; ap.Impostor = far; ap.Mugshot = mug; } catch { }
        try { var ap = r.npc.NPCData.Appearance; ap.Impostor = far; ap.Mugshot = mug; } catch { }
        try { r.npc.Avatar.SetImpostorTexture(far); } catch { }
    }

    private static int FreeLayer()
    {
        // Layers 0 to 7 are Unity's built-in ones, so the search takes the highest unnamed layer
        // from 31 down to 8, falling back to 31.
        for (int l = 31; l >= 8; l--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) return l;
        return 31;
    }

    private static Texture2D Read(RenderTexture rt, int outSize)
    {
        var old = RenderTexture.active;
        RenderTexture.active = rt;
        var full = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        full.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0); full.Apply();
        RenderTexture.active = old;
        // Equal sizes return the read texture itself. Otherwise outSize should divide the square
        // width, giving an f by f box filter.
        if (outSize == rt.width) return full;

        int f = rt.width / outSize;
        var src = full.GetPixels32();
        var dst = new Color32[outSize * outSize];
        for (int y = 0; y < outSize; y++)
            for (int x = 0; x < outSize; x++)
            {
                float r = 0, g = 0, b = 0, sa = 0;
                for (int dy = 0; dy < f; dy++)
                    for (int dx = 0; dx < f; dx++)
                    {
                        var c = src[((y * f + dy) * rt.width) + x * f + dx];
                        // Colour is averaged with alpha weights so that transparent background
                        // does not darken edges, and alpha is then thresholded on coverage. With f
                        // = 4, 7 opaque samples give 7/16 ≈ 0.44 and an opaque pixel, while 6 give
                        // 0.375 and full transparency.
                        float w = c.a / 255f;
                        r += c.r * w; g += c.g * w; b += c.b * w; sa += w;
                    }
                float n = f * (float)f;
                dst[y * outSize + x] = sa > 0.01f
                    ? new Color32((byte)(r / sa), (byte)(g / sa), (byte)(b / sa), (byte)(sa / n >= 0.42f ? 255 : 0))
                    : new Color32(0, 0, 0, 0);
            }
        Object.Destroy(full);
        var o = new Texture2D(outSize, outSize, TextureFormat.RGBA32, false);
        o.SetPixels32(dst); o.Apply();
        return o;
    }

    private struct BoothState
    {
        public GameObject booth;
        public int layer;
        public Avatar avatar;
        public GameObject av;
    }

    private static Camera CreateCamera(string n, RenderTexture rt, float size, ref BoothState st)
    {
        var go = new GameObject(n);
        go.transform.SetParent(st.booth.transform, false);
        var c = go.AddComponent<Camera>();
        // The camera is disabled so that it renders only on an explicit Render call. It sees only
        // the booth layer, and the transparent clear colour leaves alpha equal to the subject's
        // coverage.
        c.enabled = false;
        c.orthographic = true;
        c.orthographicSize = size;
        c.nearClipPlane = 0.05f;
        c.farClipPlane = 12f;
        c.cullingMask = 1 << st.layer;
        c.clearFlags = CameraClearFlags.SolidColor;
        c.backgroundColor = new Color(0, 0, 0, 0);
        c.allowHDR = false;
        c.targetTexture = rt;
        c.aspect = 1f;
        return c;
    }

    private static void RevealBody(ref BoothState st)
    {
        try
        {
            // The ranges are pushed far out (1e12 is 1e6 squared) so distance checks do not hide
            // the body. Any Impostor child is then disabled and BodyContainer is activated.
            if (st.avatar != null) { st.avatar._cullingRange = 1e6f; st.avatar._visibilityRangeSqr = 1e12f; }
            foreach (var t in st.av.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                if (t.name == "Impostor") { if (t.gameObject.activeSelf) t.gameObject.SetActive(false); }
                else if (t.name == "BodyContainer"
                         && !t.gameObject.activeSelf)
                    t.gameObject.SetActive(true);
            }
        }
        catch { }
    }
}
