using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

namespace Breakwater;

/// <summary>
/// The island's background sound: area fields, point sources and gull calls, read from
/// the pack's ambience.json.
/// </summary>
public static class Ambience
{
    /// <summary>One source from ambience.json: a WAV inside the pack, or a clip the game
    /// already loaded.</summary>
    class Rec
    {
        /// <summary>
        /// Property names are lowercase to match the JSON keys, because System.Text.Json matches
        /// names case-sensitively by default. Initialisers are the values used when a key is
        /// absent.
        /// </summary>
        public string id { get; set; }
        public string kind { get; set; }       // "field", "point", "gulls"
        public string clip { get; set; }       // a name the game already loaded
        public List<string> clips { get; set; }// rotation pool for gulls: any of the game's loaded seagull clips
        public string file { get; set; }       // or a WAV inside the pack
        public float[] rect { get; set; }      // field, x1 z1 x2 z2
        public float[] pos { get; set; }       // point, x y z
        public float fade { get; set; } = 25f; // field: distance over which it comes back in
        public float maxDistance { get; set; } = 14f;
        public float minDistance { get; set; } = 2f;
        public bool nightOnly { get; set; }
        public bool music { get; set; }        // routes through the music mixer group
        public float[] interval { get; set; }  // gulls: seconds between calls
        public float volume { get; set; } = 0.5f;
        public float fadeSeconds { get; set; } = 4f; // fields + music crossfade — a jump is never a wall
    }

    static readonly List<Src> srcs = new();
    static GameObject root;
    public static string Report = "no ambience";

    /// A WAV is a few chunks: fmt , data, maybe LIST. Read the fmt and the data's offset
    /// and length, convert whatever the bit depth is to floats, and make a clip (BW_-named,
    /// owned by the island).
    static AudioClip LoadWav(string path)
    {
        var b = System.IO.File.ReadAllBytes(path);
        // 44 bytes is the size of the smallest canonical RIFF/WAVE header. Only the "RIFF" tag is
        // checked.
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
            throw new Exception("not a RIFF file");
        // These defaults (PCM, stereo, 48 kHz, 16-bit) are what is used when no fmt chunk comes
        // before the data chunk.
        int p = 12, format = 1, channels = 2, rate = 48000, bits = 16, dataPos = -1, dataLen = 0;
        while (p + 8 <= b.Length)
        {
            string id = Encoding.ASCII.GetString(b, p, 4);
            int size = BitConverter.ToInt32(b, p + 4);
            p += 8;
            if (id == "fmt ")
            {
                format = BitConverter.ToUInt16(b, p);
                channels = BitConverter.ToUInt16(b, p + 2);
                rate = BitConverter.ToInt32(b, p + 4);
                bits = BitConverter.ToUInt16(b, p + 14);
                // For WAVE_FORMAT_EXTENSIBLE, the real format code is the first two bytes of the
                // sub-format GUID at offset 24 of the chunk.
                if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, p + 24);
            }
            else if (id == "data") { dataPos = p; dataLen = Math.Min(size, b.Length - p); break; }
            // RIFF chunks are padded to even length; a 17-byte chunk occupies 18.
            p += size + (size & 1);
        }
        if (dataPos < 0) throw new Exception("no data chunk");
        // e.g. 96000 data bytes at 16 bits give 48000 samples, which in stereo is 24000 frames.
        int bytesPer = bits / 8, count = dataLen / bytesPer;
        var samples = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(count);
        for (int i = 0, q = dataPos; i < count; i++, q += bytesPer)
        {
            float f;
            // 32-bit samples are read as floats only when the format code is 3; otherwise they are
            // signed integers.
            if (format == 3 && bits == 32) f = BitConverter.ToSingle(b, q);
            else if (bits == 16) f = BitConverter.ToInt16(b, q) / 32768f;
            else if (bits == 24) f = ((b[q] | b[q + 1] << 8 | (sbyte)b[q + 2] << 16)) / 8388608f;
            else if (bits == 32) f = BitConverter.ToInt32(b, q) / 2147483648f;
            else f = (b[q] - 128) / 128f;
            samples[i] = f;
        }
        // The length is in frames, because the samples are interleaved across channels.
        var clip = AudioClip.Create("BW_" + System.IO.Path.GetFileNameWithoutExtension(path), count / channels, channels, rate, false);
        clip.SetData(samples, 0);
        Island.Own(clip);
        return clip;
    }

    public static void Load(string islandDir, Transform parent)
    {
        // Clearing first keeps a reload from stacking a second set of sources.
        Clear();
        var index = System.IO.Path.Combine(islandDir, "ambience.json");
        if (!System.IO.File.Exists(index)) { Report = "no ambience.json"; return; }
        List<Rec> recs;
        try { recs = System.Text.Json.JsonSerializer.Deserialize<List<Rec>>(System.IO.File.ReadAllText(index)); }
        catch (Exception e) { Report = "ambience.json: " + e.Message; BreakwaterMod.Log.Warning(Report); return; }

        var clips = new Dictionary<string, AudioClip>();
        try
        {
            foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (c != null && !clips.ContainsKey(c.name)) clips[c.name] = c;
        }
        catch (Exception e) { BreakwaterMod.Log.Warning("ambience clips: " + e.Message); }

        // The general background mixer group — the background volume answers to it. The
        // music mixer group is a separate slider, used for the game's own tracks.
        AudioMixerGroup group = null, musicGroup = null;
        string groupReport = "";
        try
        {
            foreach (var src in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (src == null) continue;
                var g = src.outputAudioMixerGroup;
                if (g == null) continue;
                var gn = g.name ?? "";
                if (group == null && (gn.ToLowerInvariant().Contains("ambient") || gn.ToLowerInvariant().Contains("ambience") ||
                                      (src.clip != null && src.clip.name == "Urban noise loop FIXED"))) group = g;
                if (musicGroup == null && gn.ToLowerInvariant().Contains("music")) musicGroup = g;
                // The search stops once both groups are found. Either one may stay null, and the
                // source then uses the default output.
                if (group != null && musicGroup != null) break;
            }
            var names = new HashSet<string>();
            foreach (var src in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (src != null && src.outputAudioMixerGroup != null) names.Add(src.outputAudioMixerGroup.name);
                // This name list caps at 15 and feeds only the report.
                if (names.Count > 14) break;
            }
            groupReport = $"mixer groups: ambient '{(group != null ? group.name : "-")}', music '{(musicGroup != null ? musicGroup.name : "-")}' (the game has: {string.Join(", ", names)})";
        }
        catch (Exception e) { groupReport = "mixer groups: " + e.Message; }

        root = new GameObject("BW_Ambience");
        root.transform.SetParent(parent, false);
        var sb = new StringBuilder();
        int made = 0;
        foreach (var r in recs)
        {
            try
            {
                var s = new Src { r = r };
                AudioClip loaded = null;
                // A file takes precedence; clip is not consulted when file is set.
                if (r.file != null)
                {
                    var fp = System.IO.Path.Combine(islandDir, r.file);
                    // A missing or failing record is noted in the report and skipped. The others
                    // still load.
                    if (!System.IO.File.Exists(fp)) { sb.Append($"{r.id}: file {r.file} missing; "); continue; }
                    loaded = LoadWav(fp);
                }
                else if (r.clip != null && !clips.TryGetValue(r.clip, out loaded))
                    { sb.Append($"{r.id}: the game has no clip '{r.clip}' loaded; "); continue; }
                // Pool names that are not loaded are dropped silently. A record needs a main clip
                // or at least one pool clip.
                if (r.clips != null) foreach (var n in r.clips) if (clips.TryGetValue(n, out var c)) s.pool.Add(c);
                // Gulls with no pool clips call their main clip.
                if (r.kind == "gulls" && s.pool.Count == 0 && loaded != null) s.pool.Add(loaded);
                if (loaded == null && s.pool.Count == 0) { sb.Append($"{r.id}: nothing to play; "); continue; }

                var go = new GameObject("BW_ambience_" + r.id);
                go.transform.SetParent(root.transform, false);
                if (r.pos != null && r.pos.Length == 3) go.transform.position = new Vector3(r.pos[0], r.pos[1], r.pos[2]);
                var a = go.AddComponent<AudioSource>();
                a.playOnAwake = false;
                a.clip = loaded;
                a.loop = r.kind != "gulls"; // gulls play a rotation of one-shots
                // Every source starts silent; Update fades it in.
                a.volume = 0f;
                a.dopplerLevel = 0;
                a.priority = 200; // these are landscape, not the game's foreground
                bool world = r.kind == "point" || r.kind == "gulls";
                // Fields are 2D. Their loudness comes from the rect distance in Update, not from
                // 3D rolloff.
                a.spatialBlend = world ? 1f : 0f;
                a.rolloffMode = AudioRolloffMode.Linear;
                a.minDistance = r.minDistance;
                a.maxDistance = r.maxDistance;
                a.spread = world ? 60f : 0f;
                // Music falls back to the ambient group when no music group was found.
                var g = r.music && musicGroup != null ? musicGroup : group;
                if (g != null) a.outputAudioMixerGroup = g;
                s.a = a;
                srcs.Add(s);
                made++;
            }
            catch (Exception e) { sb.Append($"{r.id}: {e.Message}; "); }
        }
        Report = $"ambience: {made} of {recs.Count} sources ready; {groupReport}; {sb}";
        BreakwaterMod.Log.Msg(Report);
    }

    static float nextNight;
    static bool night;

    public static void Update()
    {
        if (srcs.Count == 0) return;
        var cam = Camera.main;
        if (cam == null) return;
        var p = cam.transform.position;
        // dt is capped at 0.1 s so that a frame hitch cannot jump the volume.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        // The night check is polled at most every 2 s.
        if (Time.unscaledTime > nextNight) { nextNight = Time.unscaledTime + 2f; night = DevKeys.IsNight(); }

        foreach (var s in srcs)
        {
            var r = s.r;
            if (s.a == null) continue;
            float want = r.volume;
            if (r.nightOnly && !night) want = 0f;
            if (r.rect != null && r.rect.Length == 4)
            {
                // Inside the rect it plays; the fade distance lets it come back in; far above
                // (the player on the second level) it is a sound a hill away — most of it.
                float dx = Mathf.Max(r.rect[0] - p.x, 0f, p.x - r.rect[2]);
                float dz = Mathf.Max(r.rect[1] - p.z, 0f, p.z - r.rect[3]);
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                want *= Mathf.Clamp01(1f - d / Mathf.Max(r.fade, 1f));
                if (p.y > 45f) want *= 0.4f;
            }
            else if (r.pos != null)
            {
                // The source is world-position 3D; stop it physically once it is far out.
                if ((p - s.a.transform.position).sqrMagnitude > (r.maxDistance + 10f) * (r.maxDistance + 10f)) want = 0f;
            }
            // A full fade from 0 to volume takes fadeSeconds. With volume 0.5 and 4 s that is
            // 0.125 per second. fadeSeconds is floored at 0.2.
            s.vol = Mathf.MoveTowards(s.vol, want, r.volume * dt / Mathf.Max(r.fadeSeconds, 0.2f));

            if (r.kind == "gulls")
            {
                // A rotation of one-shots around the player, never the same call twice.
                if (s.vol < 0.05f || s.pool.Count == 0) { s.next = 0; continue; }
                if (s.next <= 0) s.next = Time.time + UnityEngine.Random.Range(3f, 9f);
                // A call waits for the previous one to finish.
                if (Time.time < s.next || s.a.isPlaying) continue;
                var iv = r.interval != null && r.interval.Length == 2 ? r.interval : new[] { 9f, 21f };
                s.next = Time.time + UnityEngine.Random.Range(iv[0], iv[1]);
                int ci = UnityEngine.Random.Range(0, s.pool.Count);
                // A repeated pick steps to the next clip. With a single clip, repeats are
                // unavoidable.
                if (ci == s.last && s.pool.Count > 1) ci = (ci + 1) % s.pool.Count;
                s.last = ci;
                float ang = UnityEngine.Random.Range(0f, 6.283f);
                float rad = UnityEngine.Random.Range(14f, 38f);
                // The call is placed 14–38 m away horizontally and 6–16 m up. 6.283 is about 2π.
                s.a.transform.position = p + new Vector3(Mathf.Cos(ang) * rad, UnityEngine.Random.Range(6f, 16f), Mathf.Sin(ang) * rad);
                // These fixed distances replace the record's own for every call.
                s.a.maxDistance = 90f;
                s.a.minDistance = 8f;
                s.a.clip = s.pool[ci];
                // Volume is set only when a call starts. A fade does not change a call already
                // playing.
                s.a.volume = s.vol * UnityEngine.Random.Range(0.7f, 1f);
                s.a.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                s.a.Play();
            }
            else
            {
                s.a.volume = s.vol;
                // Below 0.002 the source is stopped rather than left running silent.
                if (s.vol > 0.002f) { if (!s.a.isPlaying) s.a.Play(); }
                else if (s.a.isPlaying) s.a.Stop();
            }
        }
    }

    public static string State()
    {
        var sb = new StringBuilder();
        foreach (var s in srcs) sb.Append($"{s.r.id} {(s.a != null && s.a.isPlaying ? "playing" : "silent")} {s.vol:F2}; ");
        return sb.ToString();
    }

    public static void Clear()
    {
        srcs.Clear();
        // Destroy takes effect at the end of the frame. srcs is already empty, so Update no longer
        // touches the old sources.
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        Report = "no ambience";
    }

    /// <summary>
    /// vol is the faded level. next 0 means no call is scheduled, and last -1 means no clip has
    /// played yet.
    /// </summary>
    class Src
    {
        public Rec r;
        public AudioSource a;
        public float vol;
        public float next;
        public List<AudioClip> pool = new();
        public int last = -1;
    }
}
