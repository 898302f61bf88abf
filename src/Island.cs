/*
 * Builds a walkable island into the running game scene from an exported manifest of materials,
 * binary mesh chunks and capsules, and keeps it working frame by frame. OnMainSceneLoaded reads
 * runtime.json and decides whether to load. Load then runs as a coroutine through materials, chunk
 * meshes and colliders, subsystems, the nav mesh and people, yielding whenever its time slice runs
 * out and reporting Progress and ProgressText along the way. After loading, Update runs a fixed
 * list of part updaters each frame, times each one, and restores a saved position that lies on the
 * island. Unload tears the subsystems down and destroys every runtime asset recorded in the shared
 * owned list, and the scene-unload hook resets the per-scene state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Breakwater
{
    /// <summary>
    /// All state is static, so there is only ever one island; Root and the name check in Load stop
    /// a second one being built while the first exists.
    /// </summary>
    public static class Island
    {
        /// <summary>
        /// Name of the single top-level island object; Load refuses to run if an object with this
        /// name is found, and CountRoots counts objects carrying it.
        /// </summary>
        public const string RootName = "Breakwater_Island";
        /// <summary>
        /// Created at the start of Load and cleared only by Unload; most per-frame parts return
        /// early while it is null.
        /// </summary>
        public static GameObject Root;
        /// <summary>
        /// True from the start of Load until its last step; SpawnHold, RefreshLinks and WaterRescue
        /// wait while it is set, and a second Load during it exits at once.
        /// </summary>
        public static bool Loading;
        /// <summary>
        /// Handle of the island nav mesh added in BuildNav; Unload removes it only when it is
        /// valid, then resets it to default.
        /// </summary>
        static NavMeshDataInstance navInstance;
        static NavMeshData navData;
        /// <summary>
        /// Runtime-created assets that must be destroyed by hand: cloned materials, decoded
        /// textures, chunk meshes and nav area meshes. Own lets other classes add theirs, and
        /// Unload destroys and empties the list.
        /// </summary>
        static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Defaults hold until runtime.json is read; deserialization replaces the whole object, and
        /// System.Text.Json matches the lower-case property names case-sensitively by default.
        /// </summary>
        public static RuntimeConfig Config = new RuntimeConfig();
        /// <summary>
        /// Union of all chunk renderer bounds in world space, set once the chunks are built; the
        /// nav build, WaterRescue and the overpass check all read it.
        /// </summary>
        public static Bounds WorldBounds;
        /// <summary>
        /// Set false when a scene loads, then true once the decision is final: either no load is
        /// planned or LoadWhenReady has finished.
        /// </summary>
        public static bool LoadEnded;
        /// <summary>
        /// Set by NativesWhenPlayer whether or not the native objects loaded, so Load's final wait
        /// always ends.
        /// </summary>
        public static bool NativesDone;
        /// <summary>
        /// Percentage written by Step, from 0 up to 99 during Load.
        /// </summary>
        public static int Progress;
        /// <summary>
        /// Auto-test modes in which the island is not loaded automatically, even when autoLoad is
        /// on.
        /// </summary>
        private static readonly string[] BareModes = new string[]{"probe", "navprobe", "navdebug", "builders", "route", "overpass", "slice", "npcprobe", "propprobe", "propexp", "launderprobe"};
        public static string ProgressText = "";
        /// <summary>
        /// Measures work done since the last yield in Load; SliceDue compares it against the frame
        /// budget, and every yield restarts it.
        /// </summary>
        private static readonly Stopwatch sliceSw = new Stopwatch();

        /// <summary>
        /// Ensures the saved player file is read only once per scene; OnMainSceneUnloaded clears it
        /// so the next scene reads the file again.
        /// </summary>
        static bool holdChecked;
        /// <summary>
        /// Holds the saved position only when Gate.Inside accepted it, and is cleared once the
        /// player has been moved there.
        /// </summary>
        static Vector3? holdPos;
        static float holdYaw;
        public static string HoldReport = "";

        /// <summary>
        /// Unscaled time before which RefreshLinks does nothing.
        /// </summary>
        static float nextLinkRefresh;
        public static string LinkReport = "";
        public static int LinkRefreshes;
        /// <summary>
        /// Labels for Parts, index for index; both arrays hold 17 entries in the same order, and
        /// Update uses PerfNames[i] when logging an exception from Parts[i].
        /// </summary>
        private static readonly string[] PerfNames = new string[]{"gate","builders","links","linkTraverser","water","wheel","shops","cullFar","map","natives","doors","night","bridge","ambience","club","lift","gasmarts"};
        /// <summary>
        /// Worst and summed milliseconds for each part since PerfReset, sized from PerfNames so
        /// they line up with Parts.
        /// </summary>
        private static readonly double[] perfMax = new double[PerfNames.Length];
        private static readonly double[] perfSum = new double[PerfNames.Length];
        /// <summary>
        /// perfFrames counts Update calls, perfSlowFrames counts frames in which all parts together
        /// took over 2 ms, and hitchFrames counts frames flagged by the test in Update.
        /// </summary>
        private static int perfFrames, perfSlowFrames, hitchFrames;
        /// <summary>
        /// Smoothed frame time in seconds, starting at 16 ms.
        /// </summary>
        private static float frameAvg = 0.016f;
        private static double perfWorstFrame;
        public static int VegetationColliders;
        /// <summary>
        /// Tallies kept by MakeMaterial for the load summary; Unload resets both to zero.
        /// </summary>
        static int normalMapped, toned;

        static float nextFar;
        /// <summary>
        /// Distance in world units beyond which detail chunks are hidden; CullFar compares squared
        /// distances against 190 squared, which is 36100.
        /// </summary>
        public const float DetailDistance = 190f;
        public static int DetailHidden;
        /// <summary>
        /// Detail chunk renderers, each paired with the centre of its manifest bounds; CullFar
        /// walks this list, and Unload empties it.
        /// </summary>
        private static readonly List<(MeshRenderer mr, Vector3 centre)> far = new List<(MeshRenderer, Vector3)>();

        /// <summary>
        /// Number of foliage materials in which Calm zeroed at least one wind property.
        /// </summary>
        static int calmed;
        /// <summary>
        /// Last spot found under a player standing above the water threshold; hasDry says whether
        /// it may be used, and nextDry spaces out the ground raycasts.
        /// </summary>
        static Vector3 lastDry;
        static bool hasDry;
        static float nextDry;
        public static int WaterRescues;

        /// <summary>
        /// Game water material found by NativeWater; waterLooked makes the search run once per
        /// load, and Unload resets both.
        /// </summary>
        static Material nativeWater;
        static bool waterLooked;
        public static int waterMats;
        public static string WaterReport = "no water material looked for";
        /// <summary>
        /// Matches names that end in "water" either as the whole name or after a space or slash,
        /// optionally as "pool water": "Pool Water" and "tiles/water" match, while "saltwater" and
        /// "Waterfall" do not.
        /// </summary>
        private static readonly Regex WaterName = new Regex(@"(^|[ /])(pool )?water$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Cost given to the fallback road area; RoadSources applies it only when the game defines
        /// no area named Road.
        /// </summary>
        public const float RoadCost = 5f;

        /// <summary>
        /// Run in this order by Update every frame. MapSheet and Bridge are wrapped in lambdas
        /// because they take arguments, and the Bridge wrapper skips the call while there is no
        /// island.
        /// </summary>
        private static readonly System.Action[] Parts = new System.Action[]{Gate.Update,Builders.Update,RefreshLinks,LinkTraverser.Update,WaterRescue,Wheel.Update,Shops.Update,CullFar,()=>MapSheet.Update(IslandDir),Natives.Update,Doors.Update,NightLights.Update,()=>{ if(Root!=null)Bridge.Update(Root.transform); },Ambience.Update,Club.Update,Lift.Update,GasMarts.Update};
        static readonly Stopwatch perfSw = new Stopwatch();

        /// <summary>
        /// Mesh instance id mapped to that chunk's per-submesh material array. Chunk colliders
        /// share the renderer's mesh, so MaterialAt can map a raycast hit back to a material name.
        /// </summary>
        static readonly Dictionary<int, Material[]> meshMats = new Dictionary<int, Material[]>();

        /// <summary>
        /// Names matched here are left out of the palette toning in MakeMaterial.
        /// </summary>
        static readonly Regex Vivid = new Regex(@"sand|beach|grass|leaf|frond|wood|timber|plank|deck|brick|paint|awning|canvas|sign|neon|Halley|stand|arcade|atlas|shopfront|WHEEL16|container|hull", RegexOptions.IgnoreCase);

        /// <summary>
        /// Names matched here keep their own smoothness and specular highlights in MakeMaterial.
        /// </summary>
        static readonly Regex Shiny = new Regex(@"glass|glaz|window|metal|steel|chrome|alumin|brass|water|neon|screen|mirror|polish|car paint|enamel|tile", RegexOptions.IgnoreCase);

        /// <summary>
        /// A textured material whose name matches is treated as a cutout and rendered with alpha
        /// blending.
        /// </summary>
        static readonly Regex DecalName = new Regex(@"graffiti_", RegexOptions.IgnoreCase);

        public static string IslandDir { get { return Path.Combine(BreakwaterMod.Dir, "island"); } }

        /// <summary>
        /// Entry point for each main-scene load. It reads the runtime config, resets Gate, works
        /// out whether the island should load, and tells LoadHold before starting the load
        /// coroutine.
        /// </summary>
        public static void OnMainSceneLoaded()
        {
            try
            {
                var p = Path.Combine(IslandDir, "runtime.json");
                // A missing file keeps the current Config; a parse error is only logged and also
                // leaves the current Config in place.
                if (File.Exists(p)) Config = JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(p));
            }
            catch (Exception ex) { BreakwaterMod.Log.Warning("runtime.json: " + ex.Message); }
            Gate.OnMainSceneLoaded();
            bool planned = Config.autoLoad;
            // When an auto-test config exists, a mode listed in BareModes cancels the automatic
            // load; other modes keep it.
            if (planned && File.Exists(Path.Combine(BreakwaterMod.Dir, "autotest.cfg")))
            {
                string mode = AutoTest.Cfg("mode", "probe");
                planned = Array.IndexOf(BareModes, mode) < 0;
            }
            // Cleared before LoadHold is told, so LoadEnded stays false until the coroutine
            // finishes or no load is planned.
            LoadEnded = false;
            LoadHold.OnMainSceneLoaded(planned);
            if (planned) MelonCoroutines.Start(LoadWhenReady());
            else LoadEnded = true;
        }

        /// <summary>
        /// Budget per slice: 45 ms while LoadHold.Showing is true and 8 ms otherwise, so frames
        /// during a visible game stay short.
        /// </summary>
        static bool SliceDue()
        {
            return sliceSw.ElapsedMilliseconds > (LoadHold.Showing ? 45 : 8);
        }

        /// <summary>
        /// Records the percentage and builds the text shown for it, for example "Breakwater Island:
        /// starting (0%)".
        /// </summary>
        static void Step(int pct, string what)
        {
            Progress = pct;
            ProgressText = "Breakwater Island: " + what + " (" + pct + "%)";
        }

        /// <summary>
        /// GasMarts and LoadHold are reset before Unload destroys the island; Gate, Builders and
        /// the saved-position state follow, so the next scene starts clean.
        /// </summary>
        public static void OnMainSceneUnloaded()
        {
            GasMarts.Clear();
            LoadHold.Reset();
            Unload("scene unloaded");
            Gate.Reset();
            Builders.Reset();
            holdChecked = false;
            holdPos = null;
            HoldReport = "";
        }

        /// <summary>
        /// Runs at the start of every Update. Once the player exists and the game reports it is
        /// loaded, it reads the saved player file a single time. If the saved position is on the
        /// island, the position is held until the island is built and not loading, then the player
        /// is moved there.
        /// </summary>
        static void SpawnHold()
        {
            var player = Player.Local;
            var lm = Singleton<LoadManager>.Instance;
            if (player == null || lm == null || !lm.IsGameLoaded) return;
            if (!holdChecked)
            {
                holdChecked = true;
                try
                {
                    // A null save folder gives a relative path, which normally does not exist, so
                    // nothing is held.
                    var file = Path.Combine(lm.LoadedGameFolderPath ?? "", "Players", "Player_0", "Player.json");
                    if (File.Exists(file))
                    {
                        using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
                        {
                            // A save without Position throws and is only logged; because
                            // holdChecked is already true, the file is not read again in this
                            // scene.
                            var p = doc.RootElement.GetProperty("Position");
                            var v = new Vector3(p.GetProperty("x").GetSingle(), p.GetProperty("y").GetSingle(), p.GetProperty("z").GetSingle());
                            // Rotation is read as a single number and used as the yaw angle; it
                            // falls back to 0 when absent.
                            holdYaw = doc.RootElement.TryGetProperty("Rotation", out var rot) ? rot.GetSingle() : 0f;
                            if (Gate.Inside(v)) { holdPos = v; HoldReport = "saved position " + Util.V(v) + " is on Breakwater (game placed player at " + Util.V(player.transform.position) + ")"; BreakwaterMod.Log.Msg(HoldReport); }
                        }
                    }
                }
                catch (Exception ex) { BreakwaterMod.Log.Warning("saved position read: " + ex.Message); }
            }
            // Waits frame after frame until the island exists, so the player is not placed over
            // empty water.
            if (!holdPos.HasValue || Root == null || Loading) return;
            // Pushes freshly created collider transforms into physics before the teleport, so the
            // player lands on ground that queries can see.
            Physics.SyncTransforms();
            var mvP = PlayerSingleton<PlayerMovement>.Instance;
            // Lifted 0.1 units so the player does not start inside the floor; if Teleport throws,
            // the transform is set directly and the rotation is not applied.
            try { mvP.Teleport(holdPos.Value + Vector3.up * 0.1f, Quaternion.Euler(0f, holdYaw, 0f)); }
            catch { player.transform.position = holdPos.Value; }
            HoldReport += "; restored after island load";
            BreakwaterMod.Log.Msg("restored saved island position " + Util.V(holdPos.Value));
            // Cleared so the restore happens only once per scene.
            holdPos = null;
        }

        /// <summary>
        /// True when both points lie within 3 units of the humanoid nav mesh and a complete path
        /// joins the sampled points; it reuses the shared linkProbe path.
        /// </summary>
        static bool Connected(Vector3 a, Vector3 b)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = 0, areaMask = ~0 };
            NavMeshHit ha, hb;
            if (!NavMesh.SamplePosition(a, out ha, 3f, filter)) return false;
            if (!NavMesh.SamplePosition(b, out hb, 3f, filter)) return false;
            return NavMesh.CalculatePath(ha.position, hb.position, filter, linkProbe) && linkProbe.status == NavMeshPathStatus.PathComplete;
        }

        static readonly NavMeshPath linkProbe = new NavMeshPath();
        /// <summary>
        /// Runs at most every 30 seconds of unscaled time, and retries in 3 seconds while
        /// LinkTraverser is busy. It re-adds the ramp links, reapplies the bridge state for the
        /// current repair flag, and logs only the first three refreshes.
        /// </summary>
        static void RefreshLinks()
        {
            if (Root == null || Loading) return;
            if (Time.unscaledTime < nextLinkRefresh) return;
            nextLinkRefresh = Time.unscaledTime + 30f;
            if (LinkTraverser.Busy) { nextLinkRefresh = Time.unscaledTime + 3f; return; }
            var rampInfo = Approach.AddRampLinks();
            Bridge.Apply(Gate.S.bridgeRepaired);
            LinkRefreshes++;
            LinkReport = rampInfo + "; bridge links " + Bridge.LinkCount() + " (repaired=" + Gate.S.bridgeRepaired + ")";
            if (LinkRefreshes <= 3) BreakwaterMod.Log.Msg("nav links re-attached: " + LinkReport);
        }

        /// <summary>
        /// Clears all timing tallies; frameAvg is kept so hitch detection stays calibrated.
        /// </summary>
        public static void PerfReset()
        {
            Array.Clear(perfMax, 0, perfMax.Length);
            Array.Clear(perfSum, 0, perfSum.Length);
            hitchFrames = perfSlowFrames = perfFrames = 0;
            perfWorstFrame = 0;
        }

        /// <summary>
        /// Parts whose worst time stayed below 0.2 ms are left out of the per-part list.
        /// </summary>
        public static string PerfReport()
        {
            var sb = new System.Text.StringBuilder(perfFrames + " frames, average frame " + (frameAvg * 1000f).ToString("F1") + " ms, hitches (frame > 2x average and > 12 ms longer) " + hitchFrames + ", our own work worst " + perfWorstFrame.ToString("F2") + " ms, frames where it took > 2 ms: " + perfSlowFrames + "; worst per part:");
            for (int i = 0; i < PerfNames.Length; i++) if (perfMax[i] >= 0.2) sb.Append(" " + PerfNames[i] + " " + perfMax[i].ToString("F2"));
            return sb.ToString();
        }

        public static void Update()
        {
            // Average the incoming frame time the way a watcher feels it: long frames count,
            // damped over about a second, so a one-off background stall shows as one spike.
            float dt = Time.unscaledDeltaTime;
            // Example: with an average of 16 ms, a 40 ms frame counts, since it is over 32 ms and
            // 24 ms longer, while a 30 ms frame does not.
            if (dt > frameAvg * 2f && dt - frameAvg > 0.012f) hitchFrames++;
            // Each frame pulls the average 2% toward the frame time, with the frame capped at 100
            // ms, so a two-second stall raises a 16 ms average by only about 1.7 ms.
            frameAvg = Mathf.Lerp(frameAvg, Mathf.Min(dt, 0.1f), 0.02f);
            double total = 0;
            // The saved-position restore runs before the parts and is not included in their
            // timing.
            SpawnHold();
            for (int i = 0; i < Parts.Length; i++)
            {
                perfSw.Restart();
                // An exception in one part is logged under its name and the remaining parts still
                // run; the part's time is recorded either way.
                try { Parts[i](); } catch (Exception ex) { BreakwaterMod.Log.Error(PerfNames[i] + ": " + ex); }
                double ms = perfSw.Elapsed.TotalMilliseconds;
                if (ms > perfMax[i]) perfMax[i] = ms;
                perfSum[i] += ms;
                total += ms;
            }
            perfFrames++;
            if (total > perfWorstFrame) perfWorstFrame = total;
            if (total > 2) perfSlowFrames++;
        }

        /// <summary>
        /// Called from Load while Root exists. Counts materials that are null, lack a shader, use
        /// an unsupported shader, or use a shader whose name contains "Error". It logs the first
        /// nine on the island and the first fourteen on game renderers near the bridge foot.
        /// </summary>
        public static void DiagnoseShaders()
        {
            int bad = 0;
            foreach (var r in Root.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m == null || m.shader == null || !m.shader.isSupported || m.shader.name.Contains("Error"))
                    {
                        bad++;
                        if (bad < 10) BreakwaterMod.Log.Warning("island bad shader " + r.name + ": " + (m != null ? m.name + "/" + (m.shader != null ? m.shader.name : "null") : "null mat"));
                    }
            int badNative = 0;
            // Scans every active renderer in the scene and skips those under the island root.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r.transform.IsChildOf(Root.transform)) continue;
                var bc = r.bounds.center;
                if (Mathf.Abs(bc.x + 10f) > 30f || Mathf.Abs(bc.z - 150f) > 30f) continue; // only look at the bridge foot
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null || !m.shader.isSupported || m.shader.name.Contains("Error"))
                    {
                        badNative++;
                        if (badNative < 15) BreakwaterMod.Log.Warning("native bad shader near bridge foot " + Util.Path(r.transform) + ": " + (m != null ? m.name + "/" + (m.shader != null ? m.shader.name : "null") : "null mat"));
                    }
                }
            }
            BreakwaterMod.Log.Msg("shader diagnosis: island bad=" + bad + ", native-near-bridge bad=" + badNative);
        }

        /// <summary>
        /// Waits one frame after the scene load before building. LoadEnded is set even when Load
        /// gave up early.
        /// </summary>
        static IEnumerator LoadWhenReady()
        {
            yield return null;
            yield return Load();
            LoadEnded = true;
        }

        public static string LastLoadSummary = "";

        /// <summary>
        /// Builds the island in phases: materials (0 to 35%), chunks with colliders (35 to 85%),
        /// subsystems and vegetation colliders, the nav mesh (90%), then people (95%). Each phase
        /// records its duration for the summary. The natives are loaded in parallel, and Loading is
        /// cleared only after the summary is logged.
        /// </summary>
        public static IEnumerator Load()
        {
            // Checks both the static root and a scene object by name, so a second island is never
            // built on top of the first.
            if (Root != null || GameObject.Find(RootName) != null) { BreakwaterMod.Log.Msg("island already loaded; Load() ignored"); yield break; }
            if (Loading) yield break;
            string manifest = Path.Combine(IslandDir, "manifest.json");
            if (!File.Exists(manifest)) { BreakwaterMod.Log.Warning("no island export at " + manifest); yield break; }
            Loading = true;
            NativesDone = false;
            Step(0, "starting");
            // Cache counters are reset here so the summary counts only this load.
            TexFromCache = TexDecoded = 0;
            var sw = Stopwatch.StartNew();
            var phase = Stopwatch.StartNew();
            long tMat = 0, tChunks = 0, tRest = 0, tNav = 0, tPeople = 0;
            sliceSw.Restart();
            Manifest man;
            // On a parse error Loading is cleared before leaving, so a later Load can try again.
            try { man = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifest)); }
            catch (Exception ex) { BreakwaterMod.Log.Error("manifest: " + ex); Loading = false; yield break; }

            // Must run before the chunks, because their layers come from Config.groundLayer and
            // Config.solidLayer.
            DiscoverLayers();
            Root = new GameObject(RootName);
            // Kept across scene loads; only Unload destroys it.
            UnityEngine.Object.DontDestroyOnLoad(Root);
            var visualRoot = new GameObject("Visual"); visualRoot.transform.SetParent(Root.transform, false);
            var collisionRoot = new GameObject("Collision"); collisionRoot.transform.SetParent(Root.transform, false);

            // May be null, in which case MakeMaterial builds from the configured shader instead.
            var template = FindTemplateMaterial();
            // Indexed like the manifest's material list; each chunk submesh picks its material by
            // this index.
            var mats = new Material[man.materials.Count];
            // Textures shared across materials, keyed by file name, holding null for files that
            // failed so they are not tried twice.
            var texCache = new Dictionary<string, Texture2D>();
            int nativeBound = 0;
            for (int i = 0; i < mats.Length; i++)
            {
                var md = man.materials[i];
                // A material that names a game material by exact name reuses it instead of being
                // built from textures.
                var nat = md.native != null ? FindNativeMaterial(md.native) : null;
                if (nat != null)
                {
                    bool lit = NightLights.Wants(md.name);
                    bool sway = Foliage.IsMatch(md.name) || HasWind(nat);
                    // The game's material is copied only when it must change, for night lights or
                    // to stop swaying, so the shared original stays untouched; otherwise it is
                    // used as is.
                    if (lit || sway)
                    {
                        var own = new Material(nat); own.name = "BW_" + md.name;
                        owned.Add(own);
                        if (sway) calmed += Calm(own);
                        if (lit) NightLights.Register(md.name, own);
                        mats[i] = own;
                    }
                    else mats[i] = nat;
                    nativeBound++;
                    continue;
                }
                // Water-named materials without a native binding become copies of the game's water
                // material when one is found; otherwise they fall through to a normal built
                // material.
                if (md.name != null && WaterName.IsMatch(md.name))
                {
                    var nw = NativeWater();
                    if (nw != null) { var own = new Material(nw); own.name = "BW_" + md.name; owned.Add(own); mats[i] = own; waterMats++; continue; }
                }
                mats[i] = MakeMaterial(template, md, texCache);
                NightLights.Register(md.name, mats[i]);
                // Progress over this phase runs from 0 to 34% by integer division; for example,
                // material 50 of 200 reports 35 * 50 / 200 = 8%.
                if (SliceDue()) { Step(35 * i / mats.Length, "materials and textures"); yield return null; sliceSw.Restart(); }
            }
            tMat = phase.ElapsedMilliseconds; phase.Restart();

            int tris = 0, verts = 0, colliders = 0, chunkN = 0;
            bool any = false; Bounds wb = default;
            foreach (var ch in man.chunks)
            {
                Mesh mesh = null; int[] cm = null;
                // A chunk whose file fails to read is logged and skipped, and no object is created
                // for it.
                try { mesh = ReadBwm(Path.Combine(IslandDir, ch.file), out cm); }
                catch (Exception ex) { BreakwaterMod.Log.Error("chunk " + ch.id + ": " + ex.Message); continue; }
                mesh.name = "BW_" + ch.id; owned.Add(mesh);

                var go = new GameObject(ch.id);
                go.transform.SetParent(visualRoot.transform, false);
                // Chunks of class "ground" go on the ground layer; every other class goes on the
                // solid layer.
                go.layer = ch.@class == "ground" ? Config.groundLayer : Config.solidLayer;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                var ms = new Material[cm.Length];
                // Each submesh's manifest material index selects from the materials built above.
                for (int j = 0; j < cm.Length; j++) ms[j] = mats[cm[j]];
                mr.sharedMaterials = ms;
                // Recorded so MaterialAt can name the material under a raycast hit on this mesh.
                meshMats[mesh.GetInstanceID()] = ms;
                mr.shadowCastingMode = ch.@class == "detail" ? ShadowCastingMode.Off : ShadowCastingMode.On;

                // Doors, spinning parts and wheel cabins move at runtime, so they are left
                // non-static; everything else is marked static.
                bool movable = ch.@class == "door" || ch.@class == "spin" || ch.@class == "cabin";
                go.isStatic = !movable;
                if (ch.@class == "spin") Wheel.RegisterSpin(go);
                if (ch.@class == "cabin") Wheel.RegisterCabin(go, ch.pivot);

                // Collider chunks are never drawn; they only get the collision copy created
                // further down.
                if (ch.@class == "collider") mr.enabled = false;
                // The cull centre is the midpoint of the manifest bounds; for example, min (0,0,0)
                // and max (10,4,20) give (5,2,10).
                if (ch.@class == "detail" && ch.boundsMin != null && ch.boundsMax != null)
                    far.Add((mr, new Vector3((ch.boundsMin[0] + ch.boundsMax[0]) * 0.5f, (ch.boundsMin[1] + ch.boundsMax[1]) * 0.5f, (ch.boundsMin[2] + ch.boundsMax[2]) * 0.5f)));
                // A door's collider sits on the visual object itself, so it moves with the door
                // leaf; BuildNav later leaves these leaves out of the nav mesh.
                if (ch.@class == "door")
                {
                    go.isStatic = false;
                    go.layer = Config.solidLayer;
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    colliders++;
                    Doors.Register(go, (ch.door ?? "door") + " [" + ch.id + "]", ch.hinge, ch.centre, ch.normal);
                }
                // Static collision goes on separate objects under Collision that share the chunk
                // mesh: solid chunks use the solid layer, while ground and collider chunks use the
                // ground layer.
                if (ch.@class == "ground" || ch.@class == "solid" || ch.@class == "collider")
                {
                    var cgo = new GameObject(ch.id + "_col");
                    cgo.transform.SetParent(collisionRoot.transform, false);
                    cgo.layer = ch.@class == "solid" ? Config.solidLayer : Config.groundLayer;
                    cgo.AddComponent<MeshCollider>().sharedMesh = mesh;
                    colliders++;
                }

                tris += mesh.triangles.Length / 3;
                verts += mesh.vertexCount;
                // World bounds grow from renderer bounds, so they cover every chunk that loaded,
                // including invisible collider chunks.
                if (!any) { wb = mr.bounds; any = true; } else wb.Encapsulate(mr.bounds);
                chunkN++;
                // Progress over this phase runs from 35 to 85%; for example, chunk 40 of 80
                // reports 35 + 50 * 40 / 80 = 60%.
                if (SliceDue()) { Step(35 + 50 * chunkN / man.chunks.Count, "streets and buildings"); yield return null; sliceSw.Restart(); }
            }
            tChunks = phase.ElapsedMilliseconds; phase.Restart();

            Step(86, "doors, lights and sound");
            WorldBounds = wb;

            // Wheel setup needs the spin and cabin objects registered during the chunk pass.
            if (man.wheel != null) Wheel.Setup(man.wheel.centre, man.wheel.axis, man.wheel.secondsPerTurn);
            Shops.Load(IslandDir);
            Lift.Load(IslandDir);
            Doors.LoadFootprints(IslandDir);
            try { Properties.PlaceSwitches(); }
            catch (Exception ex) { BreakwaterMod.Log.Error("light switches: " + ex); }
            // Started in parallel; it waits for the player by itself, and Load waits on
            // NativesDone before its summary.
            MelonCoroutines.Start(NativesWhenPlayer());

            int caps = 0;
            if (man.capsules != null)
            {
                var vg = new GameObject("VegetationColliders"); vg.transform.SetParent(collisionRoot.transform, false);
                foreach (var cap in man.capsules)
                {
                    // The manifest point is the capsule's base, so the collider centre is raised
                    // by half the height.
                    if (cap.p == null) continue;
                    var go = new GameObject("veg"); go.transform.SetParent(vg.transform, false);
                    go.layer = Config.solidLayer;
                    go.transform.position = new Vector3(cap.p[0], cap.p[1] + cap.h * 0.5f, cap.p[2]);
                    var c = go.AddComponent<CapsuleCollider>();
                    // Direction 1 is the Y axis. The height is never less than the diameter; for
                    // example, r 0.5 and h 0.6 give a height of 1.
                    c.direction = 1; c.radius = cap.r; c.height = Mathf.Max(cap.h, cap.r * 2f);
                    caps++;
                    if (SliceDue()) { yield return null; sliceSw.Restart(); }
                }
            }
            VegetationColliders = caps;

            Physics.SyncTransforms(); // fresh colliders are not in the scene query results yet

            // Built now that every collider is in place, before loading is reported done.
            Bridge.RequestBuild();
            // Each subsystem loads in its own try block, so one failure is logged without stopping
            // the rest of the load.
            try { NightLights.Build(Root.transform, IslandDir); } catch (Exception ex) { BreakwaterMod.Log.Error("night lights: " + ex); }
            try { Club.Load(IslandDir); } catch (Exception ex) { BreakwaterMod.Log.Error("club: " + ex); }
            try { Ambience.Load(IslandDir, Root.transform); } catch (Exception ex) { BreakwaterMod.Log.Error("ambience: " + ex); }
            BreakwaterMod.Log.Msg(WaterReport + " (" + waterMats + " water materials)");
            DiagnoseShaders();
            // Runs after the shader check and only when Config.staticBatch is set; a failure is
            // logged as a warning and the load goes on.
            if (Config.staticBatch)
            {
                try { StaticBatchingUtility.Combine(visualRoot); }
                catch (Exception ex) { BreakwaterMod.Log.Warning("static batch: " + ex.Message); }
            }
            tRest = phase.ElapsedMilliseconds; phase.Restart();

            Step(90, "walking routes");
            yield return null; // let the ground settle before people spawn on it
            // Gas marts and shop clerks are added before the nav mesh is built.
            try { GasMarts.Build(Root.transform); Shops.AddClerks(); } catch (Exception ex) { BreakwaterMod.Log.Warning("gas marts: " + ex); }
            // Runs as a nested coroutine, so Load resumes only after the nav mesh and approach are
            // done.
            if (Config.buildNavMesh) yield return BuildNav();
            tNav = phase.ElapsedMilliseconds; phase.Restart();

            Step(95, "people and police");
            yield return IslandNpcs.OnIslandReady();
            try { IslandPolice.Setup(IslandDir); } catch (Exception ex) { BreakwaterMod.Log.Error("island police: " + ex); }
            try { Gangs.Setup(Root.transform); } catch (Exception ex) { BreakwaterMod.Log.Error("gangs: " + ex); }
            try { Courier.Load(Root.transform); } catch (Exception ex) { BreakwaterMod.Log.Error("courier: " + ex); }
            // Birds are skipped only when an auto-test config exists and sets birds to 0.
            try { if (!File.Exists(Path.Combine(BreakwaterMod.Dir, "autotest.cfg")) || AutoTest.Cfg("birds", "1") != "0") Birds.Setup(Root.transform); } catch (Exception ex) { BreakwaterMod.Log.Error("birds: " + ex); }
            try { LowTide.SnapMailbox(); } catch (Exception ex) { BreakwaterMod.Log.Error("mailbox: " + ex); }
            try { BridgeWalkers.Setup(); } catch (Exception ex) { BreakwaterMod.Log.Error("bridge walkers: " + ex); }
            try { Visitors.Setup(); } catch (Exception ex) { BreakwaterMod.Log.Error("visitors: " + ex); }
            tPeople = phase.ElapsedMilliseconds;

            // The summary counts the natives, so it waits for their load, which has run meanwhile.
            while (!NativesDone) yield return null;
            // A full garbage collection runs once at the end of loading; any error from it is
            // ignored.
            Step(99, "finishing");
            try { GC.Collect(); } catch { }
            sw.Stop();
            // Single log line with the counts and phase durations, kept in LastLoadSummary for
            // other readers.
            LastLoadSummary = "island r" + man.revision + " loaded: " + man.chunks.Count + " chunks, " + verts + " verts, " + tris + " tris, " + colliders
                + " colliders, " + Doors.Count + " doors, " + Wheel.Cabins + " wheel cabins, " + Shops.Count + " shop counters, " + VegetationColliders + " tree/bush colliders, "
                + calmed + " foliage materials calmed, "
                + normalMapped + " with a relief map, " + toned + " toned to the game's palette, "
                + Natives.Count + " native objects cloned, "
                + mats.Length + " materials (" + nativeBound + " native-bound), "
                + texCache.Count + " textures (" + TexFromCache + " from the cache, " + TexDecoded + " decoded), bounds " + Util.V(wb.min) + "-" + Util.V(wb.max)
                + ", layers ground=" + Config.groundLayer + " solid=" + Config.solidLayer + ", " + sw.ElapsedMilliseconds + " ms (materials and textures " + tMat + ", meshes and colliders " + tChunks + ", lights and the rest " + tRest + ", navmesh " + tNav + ", people and police " + tPeople + ")";
            BreakwaterMod.Log.Msg(LastLoadSummary);
            try
            {
                // Called with true when the island's bounds reach below z = 100 and false
                // otherwise; Unload always resets it to false.
                OverpassCollision.SetResurfaced(WorldBounds.min.z < 100f);
            }
            catch (Exception ex) { BreakwaterMod.Log.Warning("overpass resurface: " + ex.Message); }
            // Cleared last, so per-frame parts start acting on the island only once everything
            // above has run.
            Loading = false;
        }

        public static int TexFromCache;
        public static int TexDecoded;
        /// <summary>
        /// Shared by cache reads and writes, so at most one cache warning is logged per process.
        /// </summary>
        static bool texCacheWarned;

        /// <summary>
        /// Checks each frame, for up to 300 seconds of real time, whether the local player exists
        /// and the game reports it is loaded. An exception during the check counts as not ready.
        /// After the wait ends, or times out, it pauses 0.6 seconds and loads the natives only if
        /// the island still exists.
        /// </summary>
        static IEnumerator NativesWhenPlayer()
        {
            float begun = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - begun < 300f)
            {
                bool player = false;
                try
                {
                    player = Player.Local != null
                        && Singleton<LoadManager>.Instance.IsGameLoaded;
                }
                catch { }
                if (player) break;
                yield return null;
            }
            yield return Util.Wait(0.6f);
            if (Root != null)
            {
                try { Natives.Load(IslandDir, Root.transform); }
                catch (Exception ex) { BreakwaterMod.Log.Warning("natives: " + ex.Message); }
            }
            // Set even if loading failed or the island is gone, so Load's wait cannot hang.
            NativesDone = true;
        }

        /// <summary>
        /// Maps a raycast hit on an island mesh collider to the name of the material drawn there.
        /// Triangle index times three gives a position in the index buffer, and the submesh whose
        /// index range holds it is chosen. For example, with submesh 1 covering indices 300 to 899,
        /// triangle 120 gives 360 and picks submesh 1. Non-mesh colliders, meshes not recorded at
        /// load, and errors return null.
        /// </summary>
        public static string MaterialAt(RaycastHit h)
        {
            try
            {
                var mc = h.collider != null ? h.collider.TryCast<MeshCollider>() : null;
                Mesh mesh = mc != null ? mc.sharedMesh : null;
                if (mesh == null || h.triangleIndex < 0) return null;
                if (!meshMats.TryGetValue(mesh.GetInstanceID(), out var mats)) return null;
                int vert = h.triangleIndex * 3;
                for (int s = 0; s < mesh.subMeshCount && s < mats.Length; s++)
                {
                    var sub = mesh.GetSubMesh(s);
                    if (vert >= sub.indexStart && vert < sub.indexStart + sub.indexCount)
                        return mats[s] != null ? mats[s].name : null;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs every 0.4 seconds of unscaled time and shows each detail renderer only within
        /// DetailDistance of the main camera. The enabled flag is set only when it changes, and
        /// destroyed renderers are skipped.
        /// </summary>
        static void CullFar()
        {
            if (Time.unscaledTime < nextFar || far.Count == 0) return;
            nextFar = Time.unscaledTime + 0.4f;
            var cam = Camera.main;
            if (cam == null) return;
            var cp = cam.transform.position;
            int hidden = 0;
            foreach (var (mr, c) in far)
            {
                if (mr == null) continue;
                bool show = (c - cp).sqrMagnitude < DetailDistance * DetailDistance;
                if (mr.enabled != show) mr.enabled = show;
                if (!show) hidden++;
            }
            DetailHidden = hidden;
        }

        public static string IslandDirPublic => IslandDir;

        /// <summary>
        /// Substring match on material names; "fir " needs a trailing space, so "fire" and
        /// "firewood" do not match.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Foliage = new System.Text.RegularExpressions.Regex(@"grass|leaves|leaf|foliage|shrub|hedge|bush|bark|palm|flower|fir ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Matched against shader property names and keyword names, not against material names.
        /// </summary>
        static readonly Regex WindProp = new Regex(@"wind|sway|bend|wave|wobble|flutter|gust|turbul|motion|displace|swing", RegexOptions.IgnoreCase);

        /// <summary>
        /// True when any property of the material's shader has a wind-like name; any error counts
        /// as false.
        /// </summary>
        static bool HasWind(Material m)
        {
            try
            {
                var sh = m.shader;
                int n = sh.GetPropertyCount();
                for (int i = 0; i < n; i++) if (WindProp.IsMatch(sh.GetPropertyName(i))) return true;
            }
            catch { }
            return false;
        }

        static readonly HashSet<string> windLogged = new HashSet<string>();
        /// <summary>
        /// Zeroes every float, range and vector shader property with a wind-like name on the given
        /// material and disables matching keywords. It logs the property list once per shader name.
        /// It returns 1 only if a property was zeroed; disabling keywords alone returns 0. It is
        /// applied to the copy made in Load, never to the game's own material.
        /// </summary>
        static int Calm(Material m)
        {
            int hit = 0;
            try
            {
                var sh = m.shader;
                int n = sh.GetPropertyCount();
                var names = new System.Text.StringBuilder();
                for (int i = 0; i < n; i++)
                {
                    string pn = sh.GetPropertyName(i);
                    var pt = sh.GetPropertyType(i);
                    if (!WindProp.IsMatch(pn)) continue;
                    names.Append(pn).Append('(').Append(pt.ToString()).Append(") ");
                    if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range) { m.SetFloat(pn, 0f); hit++; }
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector) { m.SetVector(pn, Vector4.zero); hit++; }
                }
                // A keyword can be what gates the sway.
                foreach (var kw in m.shaderKeywords)
                {
                    if (!WindProp.IsMatch(kw)) continue;
                    m.DisableKeyword(kw);
                }
                if (windLogged.Add(sh.name)) BreakwaterMod.Log.Msg("foliage shader '" + sh.name + "' wind properties switched off: " + names);
            }
            catch (Exception ex) { BreakwaterMod.Log.Warning("calm foliage: " + ex.Message); }
            return hit > 0 ? 1 : 0;
        }

        /// <summary>
        /// Runs each frame and works only inside the island's area. While the player is above one
        /// height, it samples the ground underfoot every 0.3 seconds. Once the player falls below a
        /// lower height, it teleports them back to the last ground found. The band between the two
        /// heights does neither.
        /// </summary>
        static void WaterRescue()
        {
            var player = Player.Local;
            if (player == null || Root == null || Loading) return;
            var p = player.transform.position;
            // Only within the island and its waters.
            if (p.x < WorldBounds.min.x - 30 || p.x > WorldBounds.max.x + 30 || p.z < Mathf.Max(WorldBounds.min.z, 150) - 5 || p.z > WorldBounds.max.z + 30) { hasDry = false; return; }
            if (p.y > -5.6f)
            {
                if (Time.time < nextDry) return;
                nextDry = Time.time + 0.3f;
                // The ray starts 0.6 units above the feet and reaches 2 units below them, ignores
                // triggers and three excluded layers, and keeps hits above -6.3, raised by 0.15
                // units.
                if (Physics.Raycast(p + Vector3.up * 0.6f, Vector3.down, out var hit, 2.6f, ~((1 << 4) | (1 << 6) | (1 << 11)), QueryTriggerInteraction.Ignore))
                {
                    if (hit.point.y > -6.3f) { lastDry = hit.point + Vector3.up * 0.15f; hasDry = true; }
                }
            }
            else if (p.y < -5.85f && hasDry)
            {
                try
                {
                    var mv = PlayerSingleton<PlayerMovement>.Instance;
                    mv.Teleport(lastDry, player.transform.rotation, true);
                    WaterRescues++;
                    BreakwaterMod.Log.Msg("out of the water: back to " + Util.V(lastDry));
                }
                catch (Exception ex) { BreakwaterMod.Log.Warning("water rescue: " + ex.Message); }
            }
        }

        /// <summary>
        /// Lets other classes hand their runtime assets to Unload for destruction.
        /// </summary>
        public static void Own(UnityEngine.Object o) { owned.Add(o); }

        /// <summary>
        /// Clears every subsystem, then removes the nav mesh instance before destroying its data,
        /// destroys the root, and finally destroys the owned assets. It is called on scene unload
        /// and can be called directly; the log line appears only when assets existed.
        /// </summary>
        public static void Unload(string why)
        {
            Bridge.Destroy();
            try { OverpassCollision.SetResurfaced(false); } catch { }
            Club.Clear();
            Ambience.Clear();
            Lift.Clear();
            IslandPolice.Clear();
            waterLooked = false; nativeWater = null; waterMats = 0;
            NightLights.Clear();
            Doors.Clear(); Wheel.Clear(); Shops.Clear();
            Natives.Clear(); MapSheet.Clear(); far.Clear(); normalMapped = 0; toned = 0;
            Approach.Remove();
            LinkTraverser.Clear();
            // Resetting the handle makes a second Unload skip the removal.
            if (navInstance.valid) NavMesh.RemoveNavMeshData(navInstance);
            navInstance = default;
            meshMats.Clear();
            if (navData != null) { UnityEngine.Object.Destroy(navData); navData = null; }
            if (Root != null) { UnityEngine.Object.Destroy(Root); Root = null; }
            // Entries already destroyed elsewhere compare equal to null in Unity and are skipped.
            foreach (var o in owned) if (o != null) UnityEngine.Object.Destroy(o);
            int n = owned.Count;
            owned.Clear();
            if (n > 0) BreakwaterMod.Log.Msg("island unloaded (" + why + "); destroyed " + n + " runtime assets");
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets; only top-level transforms
        /// named RootName that belong to a valid scene are counted.
        /// </summary>
        public static int CountRoots()
        {
            int n = 0;
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
                if (t != null && t.parent == null && t.name == RootName && t.gameObject.scene.IsValid()) n++;
            return n;
        }

        /// <summary>
        /// Fills in only the layers still negative in Config. It starts from the layer named
        /// "Terrain", or 0 if there is none. When nativeGroundSample gives an x and z, it casts a
        /// ray down from y = 500 over 1000 units and takes the layer of the collider hit. Both
        /// missing layers then get the same value.
        /// </summary>
        static void DiscoverLayers()
        {
            if (Config.groundLayer >= 0 && Config.solidLayer >= 0) return;
            int found = LayerMask.NameToLayer("Terrain");
            if (found < 0) found = 0;
            if (Config.nativeGroundSample != null && Config.nativeGroundSample.Length == 2)
            {
                var o = new Vector3(Config.nativeGroundSample[0], 500f, Config.nativeGroundSample[1]);
                if (Physics.Raycast(o, Vector3.down, out var rh, 1000f, ~0, QueryTriggerInteraction.Ignore))
                    found = rh.collider.gameObject.layer;
            }
            if (Config.groundLayer < 0) Config.groundLayer = found;
            if (Config.solidLayer < 0) Config.solidLayer = found;
        }

        /// <summary>
        /// Searches scene objects by path, from the narrowest anchor to the broadest, and takes the
        /// first renderer material whose shader name contains "water" or whose name contains
        /// "stylizedwater", excluding names containing "bottle". The result, found or null, is
        /// cached until Unload.
        /// </summary>
        private static Material NativeWater()
        {
            if (waterLooked) return nativeWater;
            waterLooked = true;
            try
            {
                foreach (var anchor in new[] { "Map/Hyland Point/Region_Downtown/TownCenter/Fountain/fountain", "Map/Hyland Point/Region_Downtown/TownCenter/Fountain", "Map/Hyland Point" })
                {
                    var go = GameObject.Find(anchor);
                    if (go == null) continue;
                    foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var m = mr.sharedMaterial; if (m == null || m.shader == null) continue;
                        string sh = m.shader.name.ToLowerInvariant();
                        string n = m.name.ToLowerInvariant();
                        if ((sh.Contains("water") || n.Contains("stylizedwater")) && !n.Contains("bottle")) { nativeWater = m; WaterReport = "pool water uses the game's '" + m.name + "' (shader " + m.shader.name + ") from " + mr.name; return nativeWater; }
                    }
                    if (anchor.EndsWith("Hyland Point")) break;
                }
                // Reached only when no anchor gave a match; built materials then keep their own
                // colour.
                WaterReport = "the game's water material was not found: pools keep a plain blue surface";
            }
            catch (Exception ex) { WaterReport = "water material: " + ex.Message; }
            return nativeWater;
        }

        /// <summary>
        /// Scans every loaded material using the configured shader; it stops at the first one with
        /// a _BaseMap property, otherwise it returns the last match, or null if none uses that
        /// shader.
        /// </summary>
        static Material FindTemplateMaterial()
        {
            Material typed = null;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || m.shader.name != Config.templateShader) continue;
                typed = m;
                if (m.HasProperty("_BaseMap")) break;
            }
            if (typed == null) BreakwaterMod.Log.Warning("no native material with shader " + Config.templateShader);
            return typed;
        }

        static Dictionary<string, Material> nativeByName;
        /// <summary>
        /// The name index is built on first use from every loaded material, with the first material
        /// of each name winning; it is static, and Unload does not rebuild it.
        /// </summary>
        static Material FindNativeMaterial(string name)
        {
            if (nativeByName == null)
            {
                nativeByName = new Dictionary<string, Material>();
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && !nativeByName.ContainsKey(m.name)) nativeByName[m.name] = m;
            }
            return nativeByName.TryGetValue(name, out var v) ? v : null;
        }

        // A decoded mip chain is kept under the mod directory, stamped with the PNG's
        // length and write time. Anything that does not match the stamp is decoded again.
        const int TexCacheMagic = 0x31545742; // 'BWT1'

        /// <summary>
        /// Returns a mip-mapped, compressed, non-readable texture, or null if the PNG cannot be
        /// decoded. The cache file name adds ".n" for linear maps, so the same file used as colour
        /// and as a normal map gets two entries. A stamp mismatch, a short read or any read error
        /// falls through to decoding the PNG again.
        /// </summary>
        static Texture2D LoadTex(string path, string name, bool linear)
        {
            var fi = new FileInfo(path);
            var cacheDir = Path.Combine(BreakwaterMod.Dir, "texcache");
            var cache = Path.Combine(cacheDir, name + (linear ? ".n" : "") + ".bwt");
            try
            {
                if (File.Exists(cache))
                    using (var s = File.OpenRead(cache))
                    using (var rd = new BinaryReader(s))
                    {
                        // The header is read in order: marker, source length, then source write
                        // time; any mismatch skips to decoding.
                        if (rd.ReadInt32() == TexCacheMagic && rd.ReadInt64() == fi.Length && rd.ReadInt64() == fi.LastWriteTimeUtc.Ticks)
                        {
                            int w = rd.ReadInt32(), h = rd.ReadInt32(), fmt = rd.ReadInt32(), mips = rd.ReadInt32(), len = rd.ReadInt32();
                            var data = rd.ReadBytes(len);
                            // A truncated file yields fewer bytes than recorded and falls through
                            // to decoding.
                            if (data.Length == len)
                            {
                                var t = new Texture2D(w, h, (TextureFormat)fmt, mips > 1, linear);
                                // LoadRawTextureData wants a native pointer: pin the bytes for the call.
                                var handle = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
                                try { t.LoadRawTextureData(handle.AddrOfPinnedObject(), len); }
                                finally { handle.Free(); }
                                // The final Apply drops the CPU-side copy, so the returned texture
                                // cannot be read back.
                                t.name = "BW_" + name; t.wrapMode = TextureWrapMode.Repeat; t.Apply(false, true);
                                TexFromCache++;
                                return t;
                            }
                        }
                    }
            }
            catch (Exception ex) { if (!texCacheWarned) { texCacheWarned = true; BreakwaterMod.Log.Warning("texture cache (read): " + ex.Message); } }
            // The 2×2 size is replaced by the image size when LoadImage succeeds.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            // A PNG that fails to decode returns null, and the caller caches that null; the empty
            // texture goes.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
            { UnityEngine.Object.Destroy(tex); return null; }
            tex.name = "BW_" + name;
            tex.wrapMode = TextureWrapMode.Repeat;
            // A compression failure is ignored, and the cache then records whatever format the
            // texture actually has.
            try { tex.Compress(true); } catch { }
            // Builds mips while keeping the texture readable, because GetRawTextureData below
            // needs the CPU copy.
            tex.Apply(true, false);
            try
            {
                Directory.CreateDirectory(cacheDir);
                var data = (byte[])tex.GetRawTextureData();
                using (var s = File.Create(cache))
                using (var wr = new BinaryWriter(s))
                {
                    wr.Write(TexCacheMagic); wr.Write(fi.Length); wr.Write(fi.LastWriteTimeUtc.Ticks);
                    // The layout written here must match the read order above: width, height,
                    // format, mip count, byte length, then the bytes.
                    wr.Write(tex.width); wr.Write(tex.height); wr.Write((int)tex.format); wr.Write(tex.mipmapCount);
                    wr.Write(data.Length); wr.Write(data);
                }
            }
            catch (Exception ex) { if (!texCacheWarned) { texCacheWarned = true; BreakwaterMod.Log.Warning("texture cache (write): " + ex.Message); } }
            // Makes the texture non-readable only after the cache write, releasing its CPU memory.
            tex.Apply(false, true);
            TexDecoded++;
            return tex;
        }

        /// <summary>
        /// Builds an owned material from the template for one manifest entry. It binds the diffuse
        /// texture, clears inherited maps, and scales and tones the colour. It then sets metal,
        /// smoothness, normal map, emission, culling and blending. The order matters, because
        /// toning reads the colour after the scale step.
        /// </summary>
        static Material MakeMaterial(Material template, Mat md, Dictionary<string, Texture2D> texCache)
        {
            var m = template != null ? new Material(template) : new Material(Shader.Find(Config.templateShader));
            owned.Add(m);
            m.name = "BW_" + md.name;
            foreach (var kw in m.shaderKeywords) m.DisableKeyword(kw); // clear texture/variant keywords from the clone source
            // White is used when the colour is missing or has fewer than four components.
            var col = md.color != null && md.color.Length >= 4 ? new Color(md.color[0], md.color[1], md.color[2], md.color[3]) : Color.white;
            Texture2D tex = null;
            if (md.texture != null)
            {
                if (!texCache.TryGetValue(md.texture, out tex))
                {
                    string p = Path.Combine(IslandDir, "textures", md.texture);
                    if (File.Exists(p))
                    {
                        tex = LoadTex(p, md.texture, false);
                        if (tex != null) { tex.anisoLevel = 4; owned.Add(tex); }
                    }
                    texCache[md.texture] = tex; // negative results cached too
                }
            }
            // Bind the diffuse map to every name the template might read.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null); // never inherit a stale normal map
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            if (m.HasProperty("_OcclusionMap")) m.SetTexture("_OcclusionMap", null);
            // Colours on textures whose name starts with "WX_" are scaled by customAlbedoScale;
            // with the default 0.5, (0.8, 0.6, 0.4, 1) becomes (0.4, 0.3, 0.2, 1).
            if (md.texture != null && md.texture.StartsWith("WX_"))
            {
                float scribbleScale = Config.customAlbedoScale;
                col = new Color(col.r * scribbleScale, col.g * scribbleScale, col.b * scribbleScale, col.a);
            }
            else if (md.name != null && System.Text.RegularExpressions.Regex.IsMatch(md.name, @"concrete (pale|warm)|warm paving", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { const float paving = 0.68f; col = new Color(col.r * paving, col.g * paving, col.b * paving, col.a); }
            // Toning needs a three-value average texture colour, an opaque material, no meaningful
            // emission, and a name not matched by Vivid.
            if (md.avg != null && md.avg.Length == 3 && !md.transparent && (md.emission == null || md.emission[0] + md.emission[1] + md.emission[2] < 0.01f) && (md.name == null || !Vivid.IsMatch(md.name)))
            {
                // Recovers the factor already applied to the colour above, so the average colour
                // is scaled the same way; it is 1 when the manifest red is near zero.
                float st = (md.color != null && md.color.Length >= 3 && md.color[0] > 0.0001f) ? col.r / md.color[0] : 1f;
                float r0 = md.avg[0] * st, g0 = md.avg[1] * st, b0 = md.avg[2] * st;
                // Luminance with the Rec. 709 weights.
                float lum = 0.2126f * r0 + 0.7152f * g0 + 0.0722f * b0;
                if (lum > 0.0001f)
                {
                    float nmax = Mathf.Max(r0, Mathf.Max(g0, b0));
                    float sat = (nmax - Mathf.Min(r0, Mathf.Min(g0, b0))) / nmax;
                    // Ground materials blend 0.8 toward grey-balanced when saturation is under
                    // 0.45 and 0.3 otherwise. Other materials blend 0.35 only when red exceeds
                    // blue by 20%, luminance is over 0.35 and saturation is under 0.4; otherwise
                    // they do not blend.
                    float blend = md.ground ? (sat < 0.45f ? 0.8f : 0.3f)
                        : (r0 > b0 * 1.2f && lum > 0.35f && sat < 0.4f ? 0.35f : 0f);
                    float cap = md.ground ? 0.33f : 0.6f;
                    // Luminance above the cap is scaled down to it: 0.33 for ground and 0.6 for
                    // everything else.
                    float drop = lum > cap ? cap / lum : 1f;
                    // Each channel moves toward luminance divided by that channel, clamped to 0.6
                    // to 1.6, with a 0.97 bias on red and 1.05 on blue. Example: ground average
                    // (0.6, 0.5, 0.4) gives luminance 0.514, saturation 0.33, blend 0.8 and drop
                    // 0.642, so the colour is multiplied by about 0.56, 0.66 and 0.82.
                    float tr = Mathf.Lerp(1f, Mathf.Clamp(lum / r0 * 0.97f, 0.6f, 1.6f), blend);
                    float tg = Mathf.Lerp(1f, Mathf.Clamp(lum / g0, 0.6f, 1.6f), blend);
                    float tb = Mathf.Lerp(1f, Mathf.Clamp(lum / b0 * 1.05f, 0.6f, 1.6f), blend);
                    col = new Color(col.r * tr * drop, col.g * tg * drop, col.b * tb * drop, col.a);
                    // Counted as toned only when it changed the hue or the brightness.
                    if (blend > 0f || drop < 1f) toned++;
                }
            }
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Clamp01(md.metallic));
            bool shiny = md.transparent || md.metallic > 0.4f || (md.name != null && Shiny.IsMatch(md.name));
            // Shiny materials keep their smoothness up to 0.8; others get 30% of it, clamped to
            // 0.02 to 0.2, so 0.5 becomes 0.15 and 0.9 becomes 0.2.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", shiny ? Mathf.Clamp(md.smoothness, 0f, 0.8f) : Mathf.Clamp(md.smoothness * 0.3f, 0.02f, 0.2f));
            if (!shiny && m.HasProperty("_SpecularHighlights")) { m.SetFloat("_SpecularHighlights", 0f); m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); }
            // Normal maps are loaded as linear textures and share the same cache dictionary, where
            // a failed file is also stored as null.
            if (md.normal != null && m.HasProperty("_BumpMap"))
            {
                if (!texCache.TryGetValue(md.normal, out var nt))
                {
                    string p = Path.Combine(IslandDir, "textures", md.normal);
                    nt = null;
                    if (File.Exists(p)) { nt = LoadTex(p, md.normal, true); if (nt != null) owned.Add(nt); }
                    texCache[md.normal] = nt;
                }
                if (nt != null) { m.SetTexture("_BumpMap", nt); m.EnableKeyword("_NORMALMAP"); if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0.9f); normalMapped++; }
            }
            // Emission is turned on only when the RGB sum exceeds 0.001; otherwise the emission
            // colour is forced to black so the template's glow is not inherited.
            if (md.emission != null && md.emission.Length == 3 && md.emission[0] + md.emission[1] + md.emission[2] > 0.001f && m.HasProperty("_EmissionColor"))
            { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(md.emission[0], md.emission[1], md.emission[2])); }
            else if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", md.doubleSided ? (float)CullMode.Off : (float)CullMode.Back);

            // Cutout materials go down the same alpha-blended transparent path as transparent
            // ones.
            bool cutout = md.cutout || (md.texture != null && md.name != null && DecalName.IsMatch(md.name));
            if (md.transparent || cutout)
            {
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetOverrideTag("RenderType", "Transparent");
                m.renderQueue = (int)RenderQueue.Transparent;
                // glass stays see-through
                if (!cutout && col.a > 0.95f && m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(col.r, col.g, col.b, 0.35f));
            }
            else
            {
                // Opaque setup writes depth and uses plain one/zero blending, undoing any
                // transparent state from the template.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.One);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.Zero);
                m.SetOverrideTag("RenderType", "Opaque");
                m.renderQueue = -1; // let the shader decide the queue
            }
            return m;
        }

        /// <summary>
        /// Reads the chunk format: a four-character marker, vertex and submesh counts, then all
        /// positions, all normals and all UVs. Each submesh follows as a material index, an index
        /// count and its indices. Any other marker throws, and Load skips the chunk.
        /// </summary>
        static Mesh ReadBwm(string path, out int[] matIdx)
        {
            using (var fs = File.OpenRead(path))
            using (var rd = new BinaryReader(fs))
            {
                if (new string(rd.ReadChars(4)) != "BWM1") throw new Exception("bad magic");
                int vcount = rd.ReadInt32(), scount = rd.ReadInt32();
                var poss = new Vector3[vcount]; var nrms = new Vector3[vcount]; var uvs = new Vector2[vcount];
                for (int i = 0; i < vcount; i++) poss[i] = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
                for (int i = 0; i < vcount; i++) nrms[i] = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
                for (int i = 0; i < vcount; i++) uvs[i] = new Vector2(rd.ReadSingle(), rd.ReadSingle());
                // 32-bit indices allow chunks with more than 65535 vertices.
                var mesh = new Mesh(); mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = poss; mesh.normals = nrms; mesh.uv = uvs;
                mesh.subMeshCount = scount;
                matIdx = new int[scount];
                for (int s = 0; s < scount; s++)
                {
                    matIdx[s] = rd.ReadInt32();
                    int n = rd.ReadInt32();
                    var tris = new int[n];
                    for (int i = 0; i < n; i++) tris[i] = rd.ReadInt32();
                    // Bounds are not computed per submesh; one RecalculateBounds after the loop
                    // covers them all.
                    mesh.SetTriangles(tris, s, false);
                }
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                // Keeps the mesh readable, which RoadSources needs to read submesh triangles and
                // which the nav area copies rely on.
                mesh.UploadMeshData(false);
                return mesh;
            }
        }

        /// <summary>
        /// Road names are tried only after WalkMat, so a name matching both counts as pavement.
        /// </summary>
        static readonly Regex RoadMat = new Regex(@"road|intersection|asphalt|tarmac", RegexOptions.IgnoreCase);
        static readonly Regex WalkMat = new Regex(@"sidewalk|pavement|paving|kerb|curb|boardwalk|deck boards|quay", RegexOptions.IgnoreCase);
        public static string RoadReport = "";
        public static int RoadArea = -1;
        /// <summary>
        /// Adds nav build sources that mark road and pavement triangles of ground-layer chunks with
        /// the game's Road and Path areas. It also logs the available areas and whether the game's
        /// own people may walk on roads.
        /// </summary>
        static void RoadSources(Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> sources)
        {
            int road = NavMesh.GetAreaFromName("Road");
            string source = "the game's Road area";
            // Without a named Road area, area 3 is used and given RoadCost.
            if (road < 0) { road = 3; source = "area 3 (unnamed)"; NavMesh.SetAreaCost(road, RoadCost); }
            RoadArea = road;
            // When there is no Path area this is negative and pavement pieces are skipped.
            int path = NavMesh.GetAreaFromName("Path");
            int roadN = 0, roadTris = 0, pathN = 0, pathTris = 0;
            foreach (var mf in Root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                var mesh = mf.sharedMesh;
                // Non-readable meshes are skipped, because their triangles cannot be read.
                if (mr == null || mesh == null || !mesh.isReadable) continue;
                if (mf.gameObject.layer != Config.groundLayer) continue;
                var mats = mr.sharedMaterials;
                var roadIndices = new List<int>();
                var pathIndices = new List<int>();
                for (int s = 0; s < mesh.subMeshCount && s < mats.Length; s++)
                {
                    var m = mats[s]; if (m == null) continue;
                    if (WalkMat.IsMatch(m.name)) pathIndices.AddRange(mesh.GetTriangles(s));
                    else if (RoadMat.IsMatch(m.name)) roadIndices.AddRange(mesh.GetTriangles(s));
                }
                if (roadIndices.Count == 0 && pathIndices.Count == 0) continue;
                foreach (var pieces in new[] { (roadIndices, road), (pathIndices, path) })
                {
                    var tri = pieces.Item1;
                    // Skips empty sets and the missing Path area.
                    if (tri.Count == 0 || pieces.Item2 < 0) continue;
                    var sub = new Mesh { name = "BW nav area " + pieces.Item2 + " " + mf.name, indexFormat = mesh.indexFormat };
                    // The full vertex array is copied, but only the matching triangles are used;
                    // the chunk's index format lets every vertex be reached.
                    sub.SetVertices(mesh.vertices);
                    sub.SetTriangles(tri.ToArray(), 0);
                    sub.RecalculateBounds();
                    owned.Add(sub);
                    // The chunk's local-to-world matrix places the copied mesh exactly over the
                    // chunk.
                    sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = sub, transform = mf.transform.localToWorldMatrix, area = pieces.Item2 });
                    if (pieces.Item2 == road) { roadN++; roadTris += tri.Count / 3; }
                    else { pathN++; pathTris += tri.Count / 3; }
                }
            }
            // The area mask the game's own people walk with, to show whether the road is open to them.
            int peopleMask = -1;
            try
            {
                // Takes the area mask from the first registered person that has a nav agent; if
                // none is found it stays -1, every bit is set, and the road reads as allowed.
                foreach (var npc in NPCManager.NPCRegistry)
                {
                    var agent = npc?.GetComponentInChildren<NavMeshAgent>();
                    if (agent != null) { peopleMask = agent.areaMask; break; }
                }
            }
            catch { }
            var areas = new System.Text.StringBuilder();
            foreach (var areaName in new[] { "Walkable", "Not Walkable", "Jump", "Road", "Sidewalk", "Pavement", "Crosswalk", "Grass", "Vehicle", "Path" })
            {
                int area = NavMesh.GetAreaFromName(areaName);
                if (area >= 0) areas.Append(" " + areaName + "=" + area + " (cost " + NavMesh.GetAreaCost(area) + ")");
            }
            RoadReport = "road area: " + source + ", cost " + RoadCost + ", game areas:" + areas + "; " + roadN + " road pieces (" + roadTris + " triangles), " + pathN + " pavement pieces as the game's Path area " + path + " (" + pathTris + " triangles); people's area mask " + peopleMask + " (road " + (((peopleMask >> road) & 1) == 1 ? "allowed" : "NOT in the mask") + ")";
            BreakwaterMod.Log.Msg(RoadReport);
        }

        /// <summary>
        /// Collects physics colliders on the ground and solid layers under the island root,
        /// excluding door leaves so open or closed doors do not cut the nav mesh, then adds the
        /// road and path sources. It yields one frame, builds nav data for the first agent settings
        /// over the island bounds, and adds it. Finally it builds the approach.
        /// </summary>
        static IEnumerator BuildNav()
        {
            var sw = Stopwatch.StartNew();
            var sources = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
            var markups = new Il2CppSystem.Collections.Generic.List<NavMeshBuildMarkup>();
            int mask = (1 << Config.groundLayer) | (1 << Config.solidLayer);
            // Expand grows the box size by 4, 20 and 4 units, so geometry at the edges and heights
            // near the bounds are included.
            var bounds = WorldBounds; bounds.Expand(new Vector3(4f, 20f, 4f));
            foreach (var leaf in Doors.Leaves())
                markups.Add(new NavMeshBuildMarkup { root = leaf, ignoreFromBuild = true });
            NavMeshBuilder.CollectSources(Root.transform, mask, NavMeshCollectGeometry.PhysicsColliders, 0, markups, sources);
            // no-nav-areas.flag: debug switch for A/B proofs.
            if (File.Exists(Path.Combine(BreakwaterMod.Dir, "no-nav-areas.flag")))
                RoadReport = "road area: off (flag file)";
            else try { RoadSources(sources); } catch (Exception ex) { RoadReport = "road area: " + ex.Message; }
            yield return null;

            var settings = NavMesh.GetSettingsByIndex(0); // the humanoid agent type
            navData = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
            // A failed build leaves navData null and the instance invalid, which the log line
            // shows as valid=False.
            if (navData != null) navInstance = NavMesh.AddNavMeshData(navData);
            sw.Stop();
            BreakwaterMod.Log.Msg("island navmesh: " + sources.Count + " sources, agent " + settings.agentTypeID + ", valid=" + navInstance.valid + ", " + sw.ElapsedMilliseconds + " ms");
            yield return null;
            // Approach is built after the island nav mesh has been added.
            try { Approach.Build(); } catch (Exception ex) { BreakwaterMod.Log.Error("approach navmesh: " + ex); }
        }

        /// <summary>
        /// Settings read from runtime.json. A layer of -1 means DiscoverLayers picks it at load
        /// time.
        /// </summary>
        public class RuntimeConfig
        {
            /// <summary>
            /// Optional x and z of a point on the game's ground, used by DiscoverLayers to copy
            /// that ground's layer.
            /// </summary>
            public float[] nativeGroundSample { get; set; }
            public int groundLayer { get; set; } = -1;
            public int solidLayer { get; set; } = -1;
            /// <summary>
            /// Colour factor for "WX_" textures in MakeMaterial.
            /// </summary>
            public float customAlbedoScale { get; set; } = 0.5f;
            public bool autoLoad { get; set; } = true;
            public bool buildNavMesh { get; set; } = true;
            public bool staticBatch { get; set; } = true;
            public string templateShader { get; set; } = "Universal Render Pipeline/Lit";
        }

        /// <summary>
        /// Shape of manifest.json; the chunk and material lists are required by Load, while
        /// capsules and wheel may be absent.
        /// </summary>
        private class Manifest
        {
            public int revision { get; set; }
            public List<Chunk> chunks { get; set; }
            public List<Capsule> capsules { get; set; }
            public WheelRec wheel { get; set; }
            public List<Mat> materials { get; set; }
            public JsonElement stats { get; set; }
        }

        /// <summary>
        /// One mesh file with its role; Load acts on the classes ground, solid, collider, detail,
        /// door, spin and cabin.
        /// </summary>
        private class Chunk
        {
            public string id { get; set; }
            public string file { get; set; }
            public string @class { get; set; }
            public int vertices { get; set; }
            public int triangles { get; set; }
            /// <summary>
            /// Three-value world corners; only detail chunks use them, for the cull centre.
            /// </summary>
            public float[] boundsMin { get; set; }
            public float[] boundsMax { get; set; }
            public string door { get; set; }
            /// <summary>
            /// Door data passed unchanged to Doors.Register.
            /// </summary>
            public float[] hinge { get; set; }
            public float[] centre { get; set; }
            public float[] normal { get; set; }
            public float width { get; set; }
            public bool slide { get; set; }
            /// <summary>
            /// Cabin pivot passed to Wheel.RegisterCabin.
            /// </summary>
            public float[] pivot { get; set; }
        }

        private class WheelRec
        {
            public float[] centre { get; set; }
            public float[] axis { get; set; }
            public float secondsPerTurn { get; set; }
        }

        private class Capsule
        {
            /// <summary>
            /// Base point of a vegetation capsule as three values, with radius r and total height
            /// h.
            /// </summary>
            public float[] p { get; set; }
            public float r { get; set; }
            public float h { get; set; }
        }

        /// <summary>
        /// One material entry: colour is RGBA, avg is the three-value average texture colour used
        /// by toning, emission is RGB, and native names a game material to reuse.
        /// </summary>
        private class Mat
        {
            public string name { get; set; }
            public float[] color { get; set; }
            public string texture { get; set; }
            public float[] avg { get; set; }
            public bool ground { get; set; }
            public string normal { get; set; }
            public float metallic { get; set; }
            public float smoothness { get; set; }
            public float[] emission { get; set; }
            public bool transparent { get; set; }
            public bool doubleSided { get; set; }
            public string native { get; set; }
            public bool cutout { get; set; }
        }
    }
}
