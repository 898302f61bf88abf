/*
 * Runs a side storyline in which a motorcycle club buys meth or coke from the player through a
 * copied dead-drop mailbox. Build clones a plain game quest twice and a game dead drop once, sets
 * the mailbox against a fixed wall point, registers its network parts and starts a coroutine that
 * spawns them on the server; Clear tears all of that down and resets the shared State. Update
 * redraws static-batched meshes and handles talk keys. Once a second it reloads the record and, on
 * the host only, applies queued client actions, advances the open order and saves. Clients never
 * change State themselves: Do forwards their choices to the host, and they follow the host's
 * record, rebuilding quests only when a summary signature changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Breakwater
{
    /// <summary>Low Tide MC: a club that buys meth and coke from the player through a mailbox outside its clubhouse.</summary>
    public static class LowTide
    {
        /// <summary>
        /// Each list holds every value this class assigns to that State field, with the empty
        /// string first to match State's empty defaults.
        /// </summary>
        public static readonly SharedRecord<State> Rec = new("LT", new() {
            ["stance"] = new[] { "", "acquainted", "tolerated", "business", "hostile" },
            ["drug"] = new[] { "", "meth", "coke" },
            ["order"] = new[] { "", "open", "delivered", "paid" } });
        /// <summary>
        /// Request name shared by both sides: clients post actions under it through Coop.AskAct in
        /// Do, and the host drains it with Coop.TakeAct in Update.
        /// </summary>
        public static readonly string ReqAct = Coop.Req("LT_act");
        /// <summary>
        /// Actions travel as their int value, so the order of members must stay the same on host
        /// and client; None is 0, which Update reads as "nothing queued".
        /// </summary>
        public enum Act { None, Acquainted, Tolerated, Business, Hostile, AcceptOffer, MetMooring, BeginChallenge, KeepMoving }
        /// <summary>
        /// The whole storyline record. Days are game day numbers, with -1 meaning unset; times are
        /// hhmm integers, so 18 * 100 is 18:00. Property names double as JSON keys when an old file
        /// is read in LoadState.
        /// </summary>
        public class State
        {
            /// <summary>
            /// Set once by OnIslandSale; with an empty stance it keeps the introduction quest
            /// active in RestoreQuests.
            /// </summary>
            public bool led { get; set; }
            /// <summary>
            /// One of "", "acquainted", "tolerated", "business" or "hostile"; see Meet and
            /// AcceptOrder for how it may change.
            /// </summary>
            public string stance { get; set; } = "";
            public string drug { get; set; } = "";
            public int qty { get; set; }
            public float pay { get; set; }
            /// <summary>
            /// Due day and time of the open order; AcceptOrder sets them to two days ahead at
            /// 18:00.
            /// </summary>
            public int dueDay { get; set; } = -1;
            public int dueTime { get; set; } = 18 * 100;
            /// <summary>
            /// Set once the due time passes; it halves the payment and resets the streak when the
            /// order is collected.
            /// </summary>
            public bool late { get; set; }
            /// <summary>
            /// Order cycle: "" (none), "open", "delivered", "paid", then back to "" once the cash
            /// is taken from the mailbox.
            /// </summary>
            public string order { get; set; } = "";
            public int payDay { get; set; } = -1;
            /// <summary>
            /// On-time orders in a row. OfferNow sizes orders from it, and reaching 5 sends the
            /// export invitation once.
            /// </summary>
            public int streak { get; set; }
            /// <summary>
            /// Completed orders in total; its parity decides whether the next offer is meth or
            /// coke.
            /// </summary>
            public int orders { get; set; }
            public int nextOfferDay { get; set; } = -1;
            public int lastDispatchDay { get; set; } = -1;
            public bool docksHint { get; set; }
            /// <summary>
            /// Amount last put in the mailbox, reused if the cash has to be put back after a load.
            /// </summary>
            public float mailCash { get; set; }
            // export
            public int export { get; set; }
            /// <summary>
            /// Grows by the quality-weighted credit that Delivered returns each time an order is
            /// taken from the mailbox.
            /// </summary>
            public float methCredit { get; set; }
            public float cokeCredit { get; set; }
            public int methShipped { get; set; }
            public int cokeShipped { get; set; }
            public int methCarry { get; set; }
            public int cokeCarry { get; set; }
            public bool wedBoats { get; set; }
            public float payA { get; set; }
            public float payB { get; set; }
            public float cashReady { get; set; }
            public int payADay { get; set; } = -1;
            public int payBDay { get; set; } = -1;
            public int lockUntilDay { get; set; } = -1;
            public int penaltyUntilDay { get; set; } = -1;
            public int shipments { get; set; }
            public int tutorial { get; set; }
            public bool eligibleSent { get; set; }
            public bool leader { get; set; }
            public int challenges { get; set; }
            public int keepMoving { get; set; }
            public int m0d { get; set; } = -1;
            public int m1d { get; set; } = -1;
            public int m2d { get; set; } = -1;
            public int m3d { get; set; } = -1;
            public int m4d { get; set; } = -1;
            public int m5d { get; set; } = -1;
            public int m6d { get; set; } = -1;
            public int m0m { get; set; } public int m0c { get; set; } public float m0p { get; set; }
            public int m1m { get; set; } public int m1c { get; set; } public float m1p { get; set; }
            public int m2m { get; set; } public int m2c { get; set; } public float m2p { get; set; }
            public int m3m { get; set; } public int m3c { get; set; } public float m3p { get; set; }
            public int m4m { get; set; } public int m4c { get; set; } public float m4p { get; set; }
            public int m5m { get; set; } public int m5c { get; set; } public float m5p { get; set; }
            public int m6m { get; set; } public int m6c { get; set; } public float m6p { get; set; }
            public bool vendetta { get; set; }
            public bool challengeOn { get; set; }
        }
        /// <summary>
        /// Replaced wholesale on every load or client pull, so other code should read it through
        /// this field rather than hold an old instance.
        /// </summary>
        public static State S = new();
        /// <summary>
        /// Save key the host last loaded. While it is null, SaveState and the host tick in Update
        /// do nothing.
        /// </summary>
        private static string loadedKey;
        private static bool wasSaving;
        /// <summary>
        /// Status text for display: Report describes the last Build, Last the latest notification
        /// or error.
        /// </summary>
        public static string Report = "low tide not built", Last = "";
        private static Quest qMeet, qBiz;
        public static Quest QuestMeet => qMeet;
        public static Quest QuestBusiness => qBiz;
        public static Il2CppScheduleOne.Economy.DeadDrop Mailbox;   // shared by meeting and track
        private static GameObject root;
        /// <summary>
        /// GameObjects holding the copies' NetworkObjects, filled by CopyDrop and MakeMailbox and
        /// spawned by SpawnWhenServer.
        /// </summary>
        private static readonly System.Collections.Generic.List<GameObject> net = new();
        public static IEnumerable<GameObject> NetObjects => net;
        // Meshes baked into static batches do not follow a copy: they are drawn directly, each with its own matrix.
        private static readonly System.Collections.Generic.List<(Mesh, int, Material, Matrix4x4, int)> draws = new();
        internal static int Today
        {
            // Falls back to DayOffset alone while the time manager is not available.
            get { try { return NetworkSingleton<TimeManager>.Instance.ElapsedDays + DayOffset; } catch { return DayOffset; } }
        }
        internal static int Clock
        {
            // hhmm clock; noon is returned while the time manager is not available.
            get { try { return NetworkSingleton<TimeManager>.Instance.CurrentTime; } catch { return 1200; } }
        }
        public static int DayOffset;
        private static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;
        /// <summary>
        /// A point on the clubhouse wall and the direction out of it, both in the coordinates that
        /// Util.FromBlender converts.
        /// </summary>
        private static readonly Vector3 MailWallB = new Vector3(24.4f, 373.85f, -2.55f), MailOutB = new Vector3(0, 1, 0);
        /// <summary>
        /// Distance kept between the mailbox and the wall. MakeMailbox measures it from the source
        /// drop, and SnapMailbox reuses it.
        /// </summary>
        private static float mailGap = 0.03f;
        public static string SnapReport = "", LoadReport = "";
        /// <summary>
        /// True from a host load until the next CheckOrder pass, which lets CheckOrderInner refill
        /// missing cash exactly once.
        /// </summary>
        private static bool afterLoad;
        /// <summary>
        /// Last client signature from LoadState; an empty value forces a quest rebuild on the next
        /// pull.
        /// </summary>
        private static string pulledSig = "";
        /// <summary>
        /// Built lazily inside OnGUI, because Unity's GUI.skin can only be read during an OnGUI
        /// call.
        /// </summary>
        private static GUIStyle boxS, nameS, textS, choiceS;
        /// <summary>
        /// Refreshed by FindBob at most every 10 seconds.
        /// </summary>
        private static Il2CppScheduleOne.NPCs.NPC bob;
        internal static UnityEngine.Transform Root => root ? root.transform : null;

        public static void RecInit() { }

        public static void Build()
        {
            // Clear comes first, so a repeated Build replaces the earlier quests and mailbox
            // instead of adding second copies.
            Clear();
            var sb = new System.Text.StringBuilder();
            try
            {
                // Both quests are cloned from the same source; without one, Mailbox and export
                // still get built below.
                var src = QuestSource();
                if (src == null) sb.Append("no plain game quest to copy; ");
                else
                {
                    sb.Append($"quests copied from '{src.title}' ({src.Entries.Count} entries); ");
                    qMeet = MakeQuest(src, "bw-lowtide-meet", "Get acquainted with Low Tide",
                        "Sal thinks the local motorcycle club should hear about your business from you, not from somebody else.",
                        new[] { "Introduce yourself at Low Tide's clubhouse on Foundry Row" });
                    qBiz = MakeQuest(src, "bw-lowtide-business", "Regular Business",
                        "Slip buys meth and coke for Low Tide. Fill orders on time and the club will take you seriously.",
                        new[] { "Deliver the order to Low Tide's mailbox", "Wait for Low Tide's payment", "Collect your payment from the mailbox" });
                }
            }
            catch (Exception e) { sb.Append("quests: " + e.Message.Split('\n')[0] + "; "); }
            // Each part has its own try, so a failure in one still lets the others build, and only
            // the first line of each error goes into the report.
            try { MakeMailbox(sb); }
            catch (Exception e) { sb.Append("mailbox: " + e.Message.Split('\n')[0] + "; "); }
            try { LowTideExport.Build(sb); }
            catch (Exception e)
            {
                sb.Append("export: " + e.Message.Split('\n')[0] + "; ");
                BreakwaterMod.Log.Error("low tide export build: " + e);
            }
            Report = "low tide: " + sb;
            BreakwaterMod.Log.Msg(Report);
        }

        internal static void Redraw(UnityEngine.GameObject g, UnityEngine.Matrix4x4 delta) { }
        /// <summary>
        /// Picks the Main-scene quest of exactly the base Quest type with the fewest entries, among
        /// those with at least three, because the business quest needs three. For example, with
        /// candidates of 5, 3 and 4 entries the one with 3 wins; derived quest types are skipped by
        /// the full-name check.
        /// </summary>
        internal static Il2CppScheduleOne.Quests.Quest QuestSource()
        {
            Il2CppScheduleOne.Quests.Quest src = null; int best = -1;
            foreach (var q in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Quests.Quest>())
                if (q != null && q.gameObject.scene.name == "Main" && q.Entries != null
                    && q.GetIl2CppType().FullName is "ScheduleOne.Quests.Quest" or "Il2CppScheduleOne.Quests.Quest")
                { int n = q.Entries.Count; if (n >= 3 && (best < 0 || n < best)) { src = q; best = n; } }
            return src;
        }
        internal static Il2CppScheduleOne.Quests.Quest MakeQuest(Il2CppScheduleOne.Quests.Quest src, string id, string title, string desc, string[] entries)
        {
            // The clone is made under an inactive holder, so Unity does not run its components'
            // Awake or OnEnable before the fields below are set.
            var holder = new GameObject("BW holder (quest)"); holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
            go.name = title;
            var q = go.GetComponent<Il2CppScheduleOne.Quests.Quest>();
            q.title = title; q.Description = desc;
            // A GUID derived from the id gives the quest the same identity in every session.
            q.StaticGUID = GuidOf(id);
            q.AutoStartFirstEntry = false;
            q.AutoCompleteOnAllEntriesComplete = false;
            q.TrackOnBegin = true;
            var keep = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Quests.QuestEntry>();
            var mine = new System.Collections.Generic.List<Il2CppScheduleOne.Quests.QuestEntry>();
            // Entries are first copied to a managed list, because the loop below destroys some of
            // them while it runs.
            foreach (var x in q.Entries) if (x != null) mine.Add(x);
            for (int i = 0; i < mine.Count; i++)
            {
                // Source entries beyond the given titles are destroyed: a 4-entry source with 3
                // titles loses its fourth entry.
                if (i >= entries.Length) { UnityEngine.Object.DestroyImmediate(mine[i].gameObject); continue; }
                var e = mine[i];
                e.EntryTitle = entries[i];
                e.gameObject.name = $"({i}) {entries[i]}";
                e.AutoComplete = false;
                e.CompleteParentQuest = false;
                e.AutoCreatePoI = true;
                e.AutoUpdatePoILocation = true;
                // The source entry's PoI belongs to the game's own quest: our location goes on our own
                // child, or a plain entry moves the game's marker.
                var loc = new UnityEngine.GameObject($"BW poi {i}");
                loc.transform.SetParent(go.transform, false);
                e.PoILocation = loc.transform;
                // keep ends up holding only the renamed entries, in the same order as the titles.
                keep.Add(e);
            }
            q.Entries = keep;
            // Moving the clone next to the source puts it in the Main scene and activates it once
            // it leaves the inactive holder, which is then destroyed.
            go.transform.SetParent(src.transform.parent, false);
            UnityEngine.Object.Destroy(holder);
            // Applies the stable GUID to the live quest; an error here is ignored and the
            // StaticGUID set above remains.
            try { q.SetGUID(Il2CppSystem.Guid.Parse(q.StaticGUID)); } catch { }
            return q;
        }
        /// <summary>
        /// Hashes a fixed prefix plus the id, so the same id always yields the same GUID string,
        /// and ids used elsewhere give different strings.
        /// </summary>
        internal static string GuidOf(string s)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("breakwater:quest:" + s));
            h[6] = (byte)(h[6] & 0x0F | 0x40);
            h[8] = (byte)(h[8] & 0x3F | 0x80);
            return new Guid(h).ToString();
        }
        /// <summary>A dead drop whose mailbox the client can open: network identity and baked GUID.</summary>
        internal static Il2CppScheduleOne.Economy.DeadDrop CopyDrop(string id, string name, UnityEngine.Vector3 at,
            UnityEngine.Quaternion facing, int slots, ulong sceneBase, UnityEngine.Transform parent, System.Text.StringBuilder sb)
        {
            // Prefers a Main-scene drop whose name contains "bank" and falls back to any
            // Main-scene drop.
            Il2CppScheduleOne.Economy.DeadDrop src = null;
            foreach (var d in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Economy.DeadDrop>())
                if (d != null && d.gameObject.scene.name == "Main" && d.name.Contains("bank")) { src = d; break; }
            if (src == null) foreach (var d in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Economy.DeadDrop>())
                if (d != null && d.gameObject.scene.name == "Main") { src = d; break; }
            if (src == null) { sb.Append($"{name}: no dead drop to copy; "); return null; }
            var holder = new GameObject($"BW holder ({id})"); holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
            go.name = $"BW {name}";
            // Only the heading is changed; the copy keeps the source's own tilt.
            var t = go.transform;
            // Undoes the source's level heading and then applies facing, so the copy keeps the
            // source's tilt. A source facing east that leans slightly ends up facing the requested
            // direction with the same lean.
            t.rotation = facing * UnityEngine.Quaternion.Inverse(
                UnityEngine.Quaternion.LookRotation(new Vector3(src.transform.forward.x, 0, src.transform.forward.z).normalized))
                * src.transform.rotation;
            go.transform.position = at;
            var drop = go.GetComponent<Il2CppScheduleOne.Economy.DeadDrop>();
            drop.DeadDropName = name; drop.DeadDropDescription = name;
            drop.BakedGUID = GuidOf(id);
            try { if (drop.Storage != null) { drop.Storage.StorageEntityName = name; if (slots > 0) drop.Storage.SlotCount = slots; } }
            catch { }
            // Scene ids run from sceneBase + 1 in child order, so each copy needs its own
            // sceneBase to keep ids apart, and every machine that builds the copy gets the same
            // ids.
            int n = 0;
            foreach (var no in go.GetComponentsInChildren<NetworkObject>(true))
                no.SceneId = sceneBase + (ulong)(++n);
            // The holder keeps it inactive until it is in place.
            go.transform.SetParent(parent, true);
            UnityEngine.Object.Destroy(holder);
            try { drop.SetGUID(Il2CppSystem.Guid.Parse(drop.BakedGUID)); } catch { }
            try { var we = drop.Storage?.TryCast<Il2CppScheduleOne.Storage.WorldStorageEntity>();
                // The storage gets a GUID from a separate id, so it never shares one with the
                // drop.
                if (we != null) we.SetGUID(Il2CppSystem.Guid.Parse(GuidOf(id + ":storage"))); } catch { }
            try { if (drop.Storage != null) drop.Storage.StorageEntityName = name; } catch { }
            // Takes the copy out of the game's static list of dead drops.
            try { var r = Il2CppScheduleOne.Economy.DeadDrop.DeadDrops; if (r != null && r.Contains(drop)) r.Remove(drop); }
            catch { }
            // Its meshes may be baked into the scene's static batches, which the copy does not reach.
            try
            {
                // Static batching bakes these meshes into a combined mesh in world space at the
                // source's place. Multiplying by this matrix maps source-world positions to the
                // copy's place, and subMeshStartIndex selects the renderer's part of the combined
                // mesh.
                var m = go.transform.localToWorldMatrix * src.transform.worldToLocalMatrix;
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true)) if (mr.isPartOfStaticBatch)
                {
                    var mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    var mats = mr.sharedMaterials;
                    for (int j = 0; j < mats.Length; j++)
                        if (mats[j] != null) draws.Add((mf.sharedMesh, mr.subMeshStartIndex + j, mats[j], m, mr.gameObject.layer));
                    // The copy's own renderer is switched off, and the draws entries stand in for
                    // it.
                    mr.enabled = false;
                }
            }
            catch (Exception e) { sb.Append($"redraw: {e.Message}; "); }
            // Only from here on is the copy known to the network code and queued for spawning.
            foreach (var no in go.GetComponentsInChildren<NetworkObject>(true))
            { net.Add(no.gameObject); NetCopies.GuestRegister(no, true); }
            sb.Append($"{name} at {Util.V(go.transform.position)} ({drop.Storage?.SlotCount} slots); ");
            return drop;
        }
        /// <summary>
        /// Builds the club's mailbox by the same copy steps as CopyDrop, but places it against a
        /// fixed wall point instead of a given position.
        /// </summary>
        private static void MakeMailbox(System.Text.StringBuilder sb)
        {
            Il2CppScheduleOne.Economy.DeadDrop src = null;
            foreach (var d in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Economy.DeadDrop>())
                if (d != null && d.gameObject.scene.name == "Main" && d.name.Contains("bank")) { src = d; break; }
            if (src == null) foreach (var d in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Economy.DeadDrop>())
                if (d != null && d.gameObject.scene.name == "Main") { src = d; break; }
            if (src == null) { sb.Append("no dead drop to copy; "); return; }
            // Positions are taken from the storage part when there is one, because that is the
            // piece meant to sit against the wall.
            var st = src.Storage != null ? src.Storage.transform : src.transform;
            // The wall the source hangs on: the nearest hit among its four level sides.
            var faced = Vector3.zero; float wall = 9f;
            foreach (var dir in new[] { st.forward, -st.forward, st.right, -st.right })
            {
                var flat = new Vector3(dir.x, 0, dir.z);
                // Axes whose level part is shorter than 0.5 (squared 0.25) point mostly up or down
                // and are skipped.
                if (flat.sqrMagnitude < 0.25f) continue;
                flat.Normalize();
                // Starts 5 cm behind the storage's centre, so a wall touching the back is still
                // hit; faced becomes the direction pointing out of that wall.
                if (Physics.Raycast(st.position - flat * 0.05f, flat, out var hit, 1.2f, -2129, QueryTriggerInteraction.Ignore)
                    && hit.distance < wall)
                { wall = hit.distance; faced = -flat; }
            }
            // With no wall hit, the source is assumed to face out along its own forward axis.
            if (faced == Vector3.zero) faced = -st.forward;
            var holder = new GameObject("BW holder (mailbox)"); holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
            go.name = "BW Low Tide mailbox";
            var outB = Util.FromBlender(MailOutB).normalized;
            var wallAt = Util.FromBlender(MailWallB);
            // Rotates the source's outward direction onto the wall's outward direction. A source
            // facing +X placed on a wall facing +Z is turned 90 degrees about the vertical axis.
            var turn = Quaternion.FromToRotation(new Vector3(faced.x, 0, faced.z).normalized, outB);
            go.transform.rotation = turn * src.transform.rotation;
            var offset = st.position - src.transform.position;
            // Puts the storage part, not the root, at the wall point plus the source's own gap (at
            // least 0.05 m, or 0.15 m if none was measured). With a 0.3 m gap the storage sits 0.3
            // m out from the wall.
            go.transform.position = wallAt + outB * Mathf.Max(0.05f, wall < 9f ? wall : 0.15f) - turn * offset;
            var drop = go.GetComponent<Il2CppScheduleOne.Economy.DeadDrop>();
            drop.DeadDropName = "Low Tide's mailbox";
            drop.DeadDropDescription = "outside the Low Tide clubhouse";
            drop.BakedGUID = GuidOf("mailbox");
            int n = 0;
            foreach (var no in go.GetComponentsInChildren<NetworkObject>(true))
                no.SceneId = 12749127595132452864UL + (ulong)(++n);
            // Everything built here hangs under this root, and Clear destroys it.
            root = new GameObject("Breakwater Low Tide");
            NetCopies.IntoMain(root);
            go.transform.SetParent(root.transform, true);
            UnityEngine.Object.Destroy(holder);
            try { drop.SetGUID(Il2CppSystem.Guid.Parse(drop.BakedGUID)); } catch { }
            try { var we = drop.Storage?.TryCast<Il2CppScheduleOne.Storage.WorldStorageEntity>();
                if (we != null) we.SetGUID(Il2CppSystem.Guid.Parse(GuidOf("mailbox:storage"))); } catch { }
            try { if (drop.Storage != null) drop.Storage.StorageEntityName = "Low Tide's mailbox"; } catch { }
            try { var r = Il2CppScheduleOne.Economy.DeadDrop.DeadDrops; if (r != null && r.Contains(drop)) r.Remove(drop); }
            catch { }
            try
            {
                var m = go.transform.localToWorldMatrix * src.transform.worldToLocalMatrix;
                int baked = 0, all = 0;
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    all++;
                    if (!mr.isPartOfStaticBatch) continue;
                    var mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    var mats = mr.sharedMaterials;
                    for (int j = 0; j < mats.Length; j++)
                        if (mats[j] != null) draws.Add((mf.sharedMesh, mr.subMeshStartIndex + j, mats[j], m, mr.gameObject.layer));
                    mr.enabled = false;
                    baked++;
                }
                // Diagnostic text only; nothing below changes the copy.
                sb.Append($"renderers {all}, baked {baked} redrawn; ");
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    var mf = r.GetComponent<MeshFilter>();
                    string mesh = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name + " v" + mf.sharedMesh.vertexCount : "-";
                    sb.Append($"[{r.name}: mesh '{mesh}' static {r.isPartOfStaticBatch} on {r.enabled} active {r.gameObject.activeInHierarchy} at {Util.V(r.transform.position)} src-bounds {Util.V(m.MultiplyPoint3x4(r.bounds.center))}] ");
                }
            }
            catch (Exception e) { sb.Append($"redraw: {e.Message}; "); }
            // Set only after all steps succeed or are caught, so later code sees a finished drop.
            Mailbox = drop;
            foreach (var no in go.GetComponentsInChildren<NetworkObject>(true))
            { net.Add(no.gameObject); NetCopies.GuestRegister(no, true); }
            // Keeps the measured gap between 2 and 20 cm: 0.35 m becomes 0.20 m, and no wall gives
            // 0.05 m.
            mailGap = Mathf.Clamp(wall < 9f ? wall : 0.05f, 0.02f, 0.20f);
            sb.Append($"mailbox from '{src.name}' at {Util.V(go.transform.position)} (source faced {Util.V(faced)}, wall {wall:F2} m), network parts {net.Count}; ");
            MelonCoroutines.Start(SpawnWhenServer());
        }
        /// <summary>Put the mailbox back flush on the wall behind it, and move its redrawn meshes with it.</summary>
        public static void SnapMailbox()
        {
            // Moves the mailbox only sideways so its storage part sits mailGap in front of the
            // wall, found by a raycast from 2 m out back toward the wall.
            if (Mailbox == null) return;
            var st = Mailbox.Storage != null ? Mailbox.Storage.transform : Mailbox.transform;
            var outB = Util.FromBlender(MailOutB).normalized;
            if (!Physics.Raycast(st.position + outB * 2f, -outB, out var h, 4f, Properties.WallMask, QueryTriggerInteraction.Ignore))
            { SnapReport = "mailbox: no wall found"; return; }
            // y is zeroed so the snap never changes the height.
            var delta = h.point + outB * mailGap - st.position; delta.y = 0;
            Mailbox.transform.position += delta;
            // Applies the moved transform to physics at once, so casts and colliders see the new
            // place without waiting for the next simulation step.
            Physics.SyncTransforms();
            var shift = Matrix4x4.Translate(delta);
            // Every draws entry is shifted by the same delta, since those meshes are drawn by
            // matrix and do not follow the transform.
            for (int k = 0; k < draws.Count; k++) { var d = draws[k]; d.Item4 = shift * d.Item4; draws[k] = d; }
            SnapReport = $"mailbox moved {delta.magnitude:F2} m onto the wall face '{h.collider?.name}' at {Util.V(h.point)}";
            BreakwaterMod.Log.Msg(SnapReport);
            // The business quest's markers follow the mailbox, so they are placed again.
            PlacePoIs();
        }
        /// <summary>
        /// Waits up to 180 real-time seconds for networking to start in either role. Clients stop
        /// there; the server waits six more seconds and then spawns each unspawned copy one frame
        /// apart.
        /// </summary>
        private static System.Collections.IEnumerator SpawnWhenServer()
        {
            float t0 = UnityEngine.Time.realtimeSinceStartup;
            while (!InstanceFinder.IsServer && !InstanceFinder.IsClient && UnityEngine.Time.realtimeSinceStartup - t0 < 180)
                yield return null;
            if (!InstanceFinder.IsServer) yield break;
            yield return Util.Wait(6f);
            foreach (var go in net)
            {
                try
                {
                    var no = go.GetComponent<NetworkObject>();
                    // Only objects with no NetworkObject above them are spawned; nested ones are
                    // left to their parent's spawn.
                    if (no != null && !no.IsSpawned && no.transform.parent != null
                        && no.transform.parent.GetComponentInParent<NetworkObject>() == null)
                        InstanceFinder.ServerManager.Spawn(go, null, default(Scene));
                }
                catch (Exception e) { BreakwaterMod.Log.Warning("mailbox spawn: " + e.Message); }
                yield return null;
            }
        }
        /// <summary>
        /// Per-save JSON file under the mod folder; it is only read, as a fallback in LoadState.
        /// </summary>
        private static string StatePath(string key) =>
            System.IO.Path.Combine(BreakwaterMod.Dir, "saves", key, "lowtide.json");
        /// <summary>
        /// Called on every poll. Clients copy the host's record each time, while the host loads
        /// only when the save key changes. The source order is the record, then the old file, then
        /// a fresh State.
        /// </summary>
        private static void LoadState()
        {
            var key = Blunder.SaveKey();
            // Nothing happens until a save is known and the native state layer is ready.
            if (key == null || !NativeState.Ready) return;
            if (!Coop.IsHost) // clients follow the host's record
            {
                loadedKey = key;
                var r = Rec.Pull() ?? new State();
                // Signature of the fields that affect quest display. For example, a change of
                // order from "open" to "delivered" alters it, while a change in streak alone does
                // not.
                string basis = $"{r.stance}|{r.order}|{r.led}|{r.export}|{r.tutorial}|{r.leader}|{r.keepMoving}|{r.cashReady > 0}";
                S = r;
                // Only rebuild the quests when the visible state actually moves.
                if (basis != pulledSig) { pulledSig = basis; RestoreQuests(); }
                return;
            }
            if (key == loadedKey) return;
            loadedKey = key;
            S = Rec.Pull();
            string from = "the game's save variables";
            if (S == null && System.IO.File.Exists(StatePath(key)))
                try { S = JsonSerializer.Deserialize<State>(System.IO.File.ReadAllText(StatePath(key))); from = "the old file beside the save"; }
                catch (Exception e) { BreakwaterMod.Log.Warning("low tide state: " + e.Message); }
            if (S == null) { S = new State(); from = "nothing saved yet"; }
            // Pushes the loaded state straight back, so the record holds it even when it came from
            // the file or was newly created.
            Rec.Resend(); Rec.Push(S);
            // Lets the next CheckOrder pass refill cash once and tells the export tick that a load
            // just happened.
            afterLoad = true;
            LoadReport = $"low tide: record from {from} - stance '{S.stance}', order '{S.order}', streak {S.streak}, export {S.export}, leader {S.leader}";
            BreakwaterMod.Log.Msg(LoadReport);
            RestoreQuests();
        }
        /// <summary>
        /// Only the host writes, and only after a load, so an empty State is never pushed over a
        /// saved one.
        /// </summary>
        public static void SaveState() { if (Coop.IsHost && loadedKey != null) Rec.Push(S); }
        public static void Do(Act a)
        {
            // Clients send the action's number to the host, which applies it in a later Update;
            // the host applies it at once.
            if (!Coop.IsHost) { Coop.AskAct(ReqAct, (int)a); return; }
            Apply(a);
        }
        private static void Apply(Act a)
        {
            switch (a)
            {
                case Act.Acquainted: Meet("acquainted"); break;
                case Act.Tolerated: Meet("tolerated"); break;
                case Act.Business: Meet("tolerated"); break;
                case Act.Hostile: Meet("hostile"); break;
                case Act.AcceptOffer:
                    // The host recomputes the offer from its own current State, so the order
                    // follows OfferNow at that moment.
                    var (drug, qty, pay) = OfferNow();
                    AcceptOrder(drug, qty, pay); break;
                case Act.MetMooring: LowTideExport.MetMooring(); break;
                case Act.BeginChallenge: LowTideExport.BeginChallenge(); break;
                case Act.KeepMoving: LowTideExport.KeptMoving(); break;
            }
            // Every action is saved straight away instead of waiting for the next poll.
            SaveState();
        }
        /// <summary>
        /// Brings quest UI in line with State: the introduction is active while led with no stance
        /// and completed once a stance exists. The business quest's active entry is 0, 1 or 2 for
        /// "open", "delivered" or "paid", and it is completed when no order is left.
        /// </summary>
        private static void RestoreQuests()
        {
            try { LowTideExport.RestoreQuests(); } catch (Exception e) { BreakwaterMod.Log.Warning("low tide export quests: " + e.Message); }
            try
            {
                if (qMeet != null && S.led && S.stance == "" && qMeet.State != EQuestState.Active) Begin(qMeet, 0);
                if (qMeet != null && S.stance != "" && qMeet.State == EQuestState.Active) qMeet.Complete(true);
                if (qBiz != null && S.order != "" && qBiz.State != EQuestState.Active) Begin(qBiz, S.order == "open" ? 0 : S.order == "delivered" ? 1 : 2);
                if (qBiz != null && S.order != "") Step(S.order == "open" ? 0 : S.order == "delivered" ? 1 : 2);
                if (qMeet != null && S.stance != "" && qMeet.State == EQuestState.Active) qMeet.Complete(Coop.IsHost);
                if (qBiz != null && S.order == "" && qBiz.State == EQuestState.Active)
                {
                    try { qBiz.SetQuestEntryState(2, EQuestState.Completed, Coop.IsHost); qBiz.Complete(Coop.IsHost); } catch { }
                }
            }
            catch (Exception e) { BreakwaterMod.Log.Warning("low tide quests: " + e.Message); }
        }
        /// <summary>Starts a quest with every entry before the given one completed and the given one active.</summary>
        internal static void Begin(Il2CppScheduleOne.Quests.Quest q, int entry)
        {
            try { q.Begin(Coop.IsHost); } catch { }
            // For entry 1 of three, states become Completed, Active, Inactive. Each call is caught
            // separately, so one failing entry does not stop the rest.
            for (int i = 0; i < q.Entries.Count; i++)
                try { q.SetQuestEntryState(i, i < entry ? EQuestState.Completed : i == entry ? EQuestState.Active : EQuestState.Inactive, Coop.IsHost); } catch { }
            try { q.SetIsTracked(true); } catch { }
            PlacePoIs();
        }
        /// <summary>
        /// Like Begin for the business quest, without starting it, and it also refreshes the
        /// subtitle.
        /// </summary>
        private static void Step(int entry)
        {
            if (qBiz == null) return;
            for (int i = 0; i < qBiz.Entries.Count; i++)
                try { qBiz.SetQuestEntryState(i, i < entry ? EQuestState.Completed : i == entry ? EQuestState.Active : EQuestState.Inactive, Coop.IsHost); } catch { }
            try { qBiz.SetSubtitle(Subtitle()); } catch { }
            PlacePoIs();
        }
        private static string Subtitle()
        {
            if (S.order == "") return "";
            // Shows days left rather than the day number. For 15 coke at $1,125 due tomorrow at
            // 18:00 with a streak of 1, the text reads "15 x coke, $1,125 - due day 1  18:00 -
            // orders in a row 1/5".
            return $"{S.qty} x {S.drug}, ${S.pay:N0} - due day {S.dueDay - Today} {(S.dueDay - Today <= 0 ? "(today)" : "")} {S.dueTime / 100:00}:{S.dueTime % 100:00}{(S.late ? " - LATE: half pay" : "")} - orders in a row {S.streak}/5";
        }
        private static void PlacePoIs()
        {
            // Introduction marker at a fixed clubhouse point; business markers follow the mailbox,
            // or the same point while no mailbox exists.
            var mail = Util.FromBlender(new UnityEngine.Vector3(26.4f, 375.20f, -3.55f));
            var fromMailbox = Mailbox != null ? Mailbox.transform.position : mail;
            try { if (qMeet != null && qMeet.Entries.Count > 0) { qMeet.Entries[0].PoILocation.position = mail; qMeet.Entries[0].UpdatePoI(); } } catch { }
            try { if (qBiz != null) for (int i = 0; i < qBiz.Entries.Count; i++) { qBiz.Entries[i].PoILocation.position = fromMailbox; qBiz.Entries[i].UpdatePoI(); } } catch { }
        }
        internal static void Notify(string title, string text)
        {
            try { Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance.SendNotification(title, text, null, 8f, true); } catch { }
            // Last and the log are always updated, even when the notification call fails.
            Last = title + ": " + text;
            BreakwaterMod.Log.Msg("low tide: " + title + " - " + text);
        }
        public static void OnIslandSale()
        {
            // Runs only once: after the hint, or once any stance exists, further sales do nothing.
            if (S.led || S.stance != "") return;
            S.led = true;
            Notify("Sal Mercer", "Might be a good idea to introduce yourself at Low Tide's clubhouse. Better they hear about your business from you than from somebody else.");
            if (qMeet != null) Begin(qMeet, 0);
        }
        #region Conversation
        /// <summary>
        /// A conversation is a queue of lines, with shown as the index of the line on screen,
        /// followed by up to four numbered choices.
        /// </summary>
        private class Line { public string who, text; public Line(string w, string t) { who = w; text = t; } }
        private static readonly System.Collections.Generic.List<Line> talk = new();
        private static readonly System.Collections.Generic.List<(string label, Action act)> choices = new();
        private static int shown;
        private static float lineAt;
        /// <summary>
        /// True while lines or choices remain; it switches Update and OnGUI between talk handling
        /// and the proximity prompt.
        /// </summary>
        public static bool Talking => talk.Count > 0 || choices.Count > 0;
        internal static void Say(string who, string text) => talk.Add(new Line(who, text));
        /// <summary>
        /// Replaces the current choices rather than adding to them.
        /// </summary>
        internal static void Choose(params (string, Action)[] c) { choices.Clear(); choices.AddRange(c); }
        internal static void Close()
        {
            talk.Clear(); choices.Clear(); shown = 0;
            // Undoes the movement lock that StartConversation, Open and TalkToBob set.
            try { PlayerSingleton<PlayerMovement>.Instance.CanMove = true; } catch { }
        }
        /// <summary>
        /// Picks the opening by priority: vendetta, then hostile stance, then anything the export
        /// code handles, then the first meeting, then the standing supply offer, and otherwise the
        /// status of the current order.
        /// </summary>
        public static void StartConversation(IslandNpcs.Rec with)
        {
            partner = with; talk.Clear(); choices.Clear(); shown = 0; lineAt = UnityEngine.Time.unscaledTime;
            try { PlayerSingleton<PlayerMovement>.Instance.CanMove = false; } catch { }
            if (S.vendetta)
            {
                Say(with.first, "You killed one of ours. There's nothing to talk about.");
                Choose(("Leave", Close));
                return;
            }
            if (S.stance == "hostile")
            {
                Say(with.first, "You made your choice. Get off our property.");
                Choose(("Leave", Close));
                return;
            }
            if (LowTideExport.Conversation(with)) return;
            if (S.stance == "")
            {
                Say("Ballast", "Looking for somebody?");
                Say("You", "Thought I should introduce myself. I'm new on the island.");
                Say("Ballast", "Bridge opens and suddenly everybody's new on the island. You visiting, or planning to stick around?");
                Say("You", "Depends what I find.");
                Say("Ballast", "Then here's something worth knowing. Low Tide was here while the mainland was pretending this place didn't exist. Shops still needed deliveries. People still needed work. We kept things moving.");
                Say("You", "With the ferries?");
                Say("Ballast", "Road was shut. Water wasn't. We've got people over there who've been working those crossings for years. A bridge doesn't make those connections disappear.");
                Say("Ballast", "So. What brings you through our door?");
                Answers();
                return;
            }
            // With no order and no export progress, the player is offered the standing order
            // again.
            if (S.order == "" && S.export == 0)
            {
                Say("Slip", "Back again. What can we do for you?");
                Choose(("You said to come back if I wanted to supply the club.", () =>
                {
                    Say("You", "You said to come back if I wanted to supply the club.");
                    Say("Slip", "Offer still stands. Meth and coke. Start with a small order, show us we can count on you, and we'll take it from there.");
                    Offer();
                }), ("Just passing.", () =>
                {
                    Say("You", "Just passing.");
                    Say("Slip", "Then keep passing.");
                    Choose(("Leave", Close));
                }));
                return;
            }
            Say("Slip", S.order == "open" ? $"{S.qty} of {S.drug}. Mailbox outside. Don't make me chase you."
                : S.order == "delivered" ? "We've got it. Money's in the mailbox in the morning."
                : "Your money's in the mailbox. Go get it.");
            Choose(("Leave", Close));
        }
        private static void Answers()
        {
            // Four choices, matching the four digit keys TalkKeys reads; a menu with more would
            // leave the extra entries unselectable.
            Choose(("\"I'm here to sell. And I don't intend to leave much business for you.\"", Hostile),
                ("\"I sell a little. My own customers. I'm not here to pick a fight.\"", Coexist),
                ("\"I can supply meth and coke. Looking for somebody who buys regularly.\"", Business),
                ("\"Just getting to know the neighbours.\"", () =>
                {
                    Say("You", "Just getting to know the neighbours.");
                    Say("Ballast", "Now you know one. If you've got something else to discuss later, come back.");
                    Do(Act.Acquainted);
                    Choose(("Leave", Close));
                }));
        }
        private static void Hostile()
        {
            Say("You", "I'm here to sell. And I don't intend to leave much business for you.");
            Say("Ballast", "You walk into our clubhouse, tell us you're taking our customers, and expect what? A handshake?");
            Choose(("\"I came in wrong. I'm not looking for a fight.\"", () =>
            {
                Say("You", "I came in wrong. I'm not looking for a fight.");
                Say("Ballast", "Then start again. Tell me what you actually want.");
                Answers();
            }), ("\"Keep out of my way and there won't be a problem.\"", () =>
            {
                Say("You", "Keep out of my way and there won't be a problem.");
                Say("Ballast", "Our people live here. Their money comes from here. You make a point of taking that away, you've made a problem. Get out. Next time we meet, you'll know where we stand.");
                Do(Act.Hostile);
                Choose(("Leave", Close));
            }));
        }
        private static void Coexist()
        {
            Say("You", "I sell a little. My own customers. I'm not here to pick a fight.");
            Say("Ballast", "Then don't make one. The Rats already spend enough time trying to turn every customer into an argument.");
            Say("You", "I'm not joining anybody.");
            Say("Ballast", "Didn't ask you to. Find your feet. Keep clear of our people. We'll see how we get along.");
            Say("You", "And if business grows?");
            Say("Ballast", "Then we talk again. You start taking a serious bite out of our business, 'keeping to yourself' won't cover it. Make it worth our while and there's room for both of us.");
            Say("You", "Fair enough.");
            Say("Ballast", "Slip handles buying if you change your mind. You know where we are.");
            Do(Act.Tolerated);
            Choose(("Leave", Close));
        }
        private static void Business()
        {
            Say("You", "I can supply meth and coke. Looking for somebody who buys regularly.");
            Say("Ballast", "We buy both. Right now, I don't know whether you can deliver. Slip has an order you can start with.");
            Say("You", "How do I stop being a stranger?");
            Say("Ballast", "Fill an order. Then another. Plenty of people can talk about supply. Slip needs people who actually turn up with it.");
            Do(Act.Business);
            Offer();
        }
        /// <summary>
        /// Drug alternates by completed orders, and size grows by 5 per streak step up to 30. With
        /// streak 2 and the meth fallback price of 70, qty is 20 and pay is round(20 * 70 * 0.5) =
        /// 700.
        /// </summary>
        private static (string, int, float) OfferNow()
        {
            string drug = S.orders % 2 == 0 ? "meth" : "coke";
            int qty = 10 + Math.Min(S.streak, 4) * 5;
            return (drug, qty, Mathf.Round(qty * UnitValue(drug) * 0.5f));
        }
        private static void Offer()
        {
            (offDrug, offQty, offPay) = OfferNow();
            // At streak 4 this is the fifth order in a row; collecting it on time raises the
            // streak to 5 and triggers the export invitation.
            if (S.streak == 4)
                Say("Slip", "Get this one to us at the quality we expect and there's something else I'd like to show you. Bigger things at play.");
            // Today + 2 matches the due day that AcceptOrder sets.
            Say("Slip", $"I've got a small order you can start with. {offQty} of {offDrug}, by {DayName(Today + 2)} 18:00. Mailbox outside the clubhouse.");
            Say("You", "What does it pay?");
            Say("Slip", $"Wholesale. ${offPay:N0} for the agreed order.");
            Say("Slip", "Same mailbox. We take the order, leave your money. I'll text when it's there. Check the request before you load it. We want what we asked for.");
            Choose(("\"Send me the details.\"", () =>
            {
                Say("You", "Send me the details.");
                Say("Slip", "You'll have them on your phone.");
                Do(Act.AcceptOffer);
                Choose(("Leave", Close));
            }), ("\"Let me check what I can supply first.\"", () =>
            {
                Say("You", "Let me check what I can supply first.");
                Say("Slip", "Come back when you know. Don't promise a load you can't bring.");
                Choose(("Leave", Close));
            }), ("\"I'll stick with my own customers.\"", () =>
            {
                Say("You", "I'll stick with my own customers.");
                Say("Ballast", "Then we're clear. Keep it civil.");
                Choose(("Leave", Close));
            }));
        }
        private static string DayName(int day)
        {
            // 0 or less reads "today", 1 reads "tomorrow" and 3 reads "in 3 days".
            int ahead = day - Today;
            if (ahead <= 0) return "today";
            return ahead == 1 ? "tomorrow" : $"in {ahead} days";
        }
        /// <summary>
        /// Starts an empty conversation with the movement lock, for callers that add their own
        /// lines and choices.
        /// </summary>
        internal static void Open(IslandNpcs.Rec with)
        {
            partner = with; talk.Clear(); choices.Clear(); shown = 0; lineAt = UnityEngine.Time.unscaledTime;
            try { PlayerSingleton<PlayerMovement>.Instance.CanMove = false; } catch { }
        }
        public static float UnitValue(string drug)
        {
            // Any drug string other than "meth" is priced as cocaine.
            var t = drug == "meth" ? EDrugType.Methamphetamine : EDrugType.Cocaine;
            float best = 0f;
            foreach (var p in Resources.FindObjectsOfTypeAll<ProductDefinition>())
            { try { if (p != null && p.DrugType == t && p.MarketValue > 0 && (best == 0f || p.MarketValue < best)) best = p.MarketValue; } catch { } }
            return best > 0f ? best : drug == "meth" ? 70f : 150f; // only if the asset is not loaded yet
        }
        private static void Meet(string stance)
        {
            // The first stance sticks, except that hostile always overrides: acquainted followed
            // by tolerated stays acquainted, but acquainted followed by hostile becomes hostile.
            if (S.stance == "" || stance == "hostile") S.stance = stance;
            if (qMeet != null && qMeet.State == EQuestState.Active)
            {
                try { qMeet.SetQuestEntryState(0, EQuestState.Completed, true); qMeet.Complete(true); } catch { }
            }
            if (stance == "hostile") Notify("Low Tide MC", "Low Tide considers you a rival.");
        }
        public static void AcceptOrder(string drug, int qty, float pay)
        {
            S.drug = drug; S.qty = qty; S.pay = pay;
            // Due two game days ahead at 18:00 regardless of the current time.
            S.dueDay = Today + 2;
            S.dueTime = 1800;
            S.order = "open";
            S.late = false;
            // Accepting an order lifts an empty, acquainted or tolerated stance to business; a
            // hostile or business stance is kept.
            S.stance = S.stance == "" || S.stance == "tolerated" || S.stance == "acquainted" ? "business" : S.stance;
            if (qBiz != null)
            {
                if (qBiz.State != EQuestState.Active) Begin(qBiz, 0);
                else Step(0);
            }
            Notify("Slip", $"Order: {qty} x {drug} in the mailbox outside the clubhouse by {DayName(S.dueDay)} 18:00. ${pay:N0} wholesale.");
        }

        /// <summary>
        /// Person being talked to, the offer last shown, the time of the next once-a-second poll,
        /// and the nearest club member who can be talked to.
        /// </summary>
        private static IslandNpcs.Rec partner;
        private static string offDrug; private static int offQty; private static float offPay;
        private static float nextPoll;
        private static IslandNpcs.Rec near;

        public static void Update()
        {
            // Graphics.DrawMesh draws for the current frame only, so these meshes vanish unless
            // this runs every frame.
            foreach (var d in draws)
                if (d.Item1 != null && d.Item3 != null) Graphics.DrawMesh(d.Item1, d.Item4, d.Item3, d.Item5, null, d.Item2);
            var pl = Player.Local;
            if (pl == null) return;
            if (Talking) TalkKeys(); else NearKeys(pl);
            // The heavier work runs at most once per real-time second, independent of game time
            // scale.
            if (UnityEngine.Time.unscaledTime >= nextPoll)
            {
                nextPoll = UnityEngine.Time.unscaledTime + 1f;
                LoadState();
                if (Coop.IsHost && loadedKey != null)
                {
                    // At most one queued client action is applied per poll.
                    int act = Coop.TakeAct(ReqAct);
                    if (act > 0) Apply((Act)act);
                    // Read before CheckOrder, which clears afterLoad.
                    bool justLoaded = afterLoad;
                    try { CheckOrder(); } catch (Exception e) { Last = "order: " + e.Message; }
                    try { LowTideExport.Tick(justLoaded); }
                    catch (Exception e)
                    {
                        Last = "export: " + e.Message;
                        BreakwaterMod.Log.Warning("low tide export: " + e);
                    }
                    SaveState();
                }
            }
            LowTideExport.Frame();
        }
        public static string NearName => near?.Name;
        private static void NearKeys(Player pl)
        {
            near = null;
            float best = 2.5f;
            foreach (var r in Gangs.Members("lowtide"))
            {
                if (!(r.Name.Contains("Ballast") && r.go.activeInHierarchy
                      || S.stance != "" && (r.Name.Contains("Slip") || r.Name.Contains("Mooring") || S.leader))) continue;
                float dist = (r.go.transform.position - pl.transform.position).magnitude;
                if (dist < best) { best = dist; near = r; }
            }
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (near != null && kb != null && kb.tKey.wasPressedThisFrame) StartConversation(near);
            FindBob(pl);
            // Bob only answers the key when no club member is near.
            if (near == null && NearBob && kb != null && kb.tKey.wasPressedThisFrame) TalkToBob();
        }
        private static void TalkKeys()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            // Lines advance on Space or Enter, or on their own after six seconds; choices are read
            // only after the last line.
            if (shown < talk.Count)
            {
                if (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || UnityEngine.Time.unscaledTime - lineAt > 6f)
                { shown++; lineAt = UnityEngine.Time.unscaledTime; }
                return;
            }
            var digits = new[] { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key };
            for (int i = 0; i < choices.Count && i < 4; i++)
                if (digits[i].wasPressedThisFrame) { Pick(i); return; }
            // Escape ends the conversation only once the choices are showing.
            if (kb.escapeKey.wasPressedThisFrame) Close();
        }
        /// <summary>
        /// Clears lines and choices before running the action, so whatever it adds starts fresh; an
        /// action that adds nothing ends the conversation.
        /// </summary>
        public static void Pick(int i)
        {
            if (i < 0 || i >= choices.Count) return;
            var c = choices[i];
            talk.Clear(); shown = 0; lineAt = UnityEngine.Time.unscaledTime;
            choices.Clear();
            c.act();
            if (talk.Count == 0 && choices.Count == 0) Close();
        }
        /// <summary>
        /// Jumps to the choices.
        /// </summary>
        public static void SkipLines() => shown = talk.Count;
        public static int ChoiceCount => choices.Count;
        public static void OnGUI()
        {
            if (boxS == null)
            {
                boxS = new GUIStyle(GUI.skin.box);
                nameS = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
                nameS.normal.textColor = new Color(1f, 0.64f, 0.24f);
                textS = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
                textS.normal.textColor = Color.white;
                choiceS = new GUIStyle(textS) { fontSize = 19 };
            }
            LowTideExport.OnGUI();
            if (!Talking)
            {
                var prompt = new Rect(Screen.width / 2f - 160f, Screen.height * 0.62f, 320f, 30f);
                if (near != null) GUI.Label(prompt, "[T] Talk to " + near.first + " " + near.last.Split(' ')[0], textS);
                else if (NearBob) GUI.Label(prompt, "[T] Talk to Bob", textS);
                return;
            }
            // Dialogue box up to 1100 px wide, 140 px above the bottom edge; choices are 46 px
            // apart.
            float w = Mathf.Min(1100f, Screen.width - 80f), h = 250f;
            float x = (Screen.width - w) / 2f, y = Screen.height - h - 140f;
            GUI.Box(new Rect(x, y, w, h), "");
            GUI.Box(new Rect(x, y, w, h), "");
            if (shown < talk.Count)
            {
                var line = talk[shown];
                GUI.Label(new Rect(x + 24f, y + 18f, w - 48f, 30f), line.who, nameS);
                GUI.Label(new Rect(x + 24f, y + 56f, w - 48f, h - 90f), line.text, textS);
                GUI.Label(new Rect(x + w - 260f, y + h - 34f, 240f, 26f), "[Space] continue", choiceS);
                return;
            }
            GUI.Label(new Rect(x + 24f, y + 14f, w - 48f, 30f), "Your answer", nameS);
            for (int i = 0; i < choices.Count; i++)
                GUI.Label(new Rect(x + 24f, y + 52f + i * 46f, w - 48f, 44f), $"[{i + 1}] {choices[i].label}", choiceS);
        }
        #endregion

        #region Bob (bridge under construction)
        private static float nextBobScan;
        public static bool NearBob;
        private static void FindBob(Player pl)
        {
            // Scanning the NPC registry is limited to once every 10 seconds; the distance check
            // below runs every call.
            if (UnityEngine.Time.unscaledTime >= nextBobScan)
            {
                nextBobScan = UnityEngine.Time.unscaledTime + 10f;
                bob = null;
                try
                {
                    foreach (var npc in Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry)
                    {
                        if (npc == null) continue;
                        var info = npc.NPCData?.BasicInfo;
                        // Matches an active NPC whose first name is exactly "Bob" and whose last
                        // name is empty.
                        if (info != null && info.FirstName == "Bob" && string.IsNullOrEmpty(info.LastName) && npc.gameObject.activeInHierarchy)
                        { bob = npc; break; }
                    }
                }
                catch { }
            }
            // 6.25 is 2.5 squared, so this is the same 2.5 m reach used for club members.
            NearBob = bob != null && (bob.transform.position - pl.transform.position).sqrMagnitude < 6.25f;
        }
        public static void TalkToBob()
        {
            talk.Clear(); choices.Clear(); shown = 0; lineAt = UnityEngine.Time.unscaledTime;
            try { PlayerSingleton<PlayerMovement>.Instance.CanMove = false; } catch { }
            if (Gate.S.bridgeRepaired)
            {
                Say("Bob", "Still standing? Good. That's the guarantee dealt with.");
                Choose(("Leave", Close));
                return;
            }
            BobQuestions();
        }
        /// <summary>
        /// Each answer shows the same menu again, so the talk goes on until Leave is picked.
        /// </summary>
        private static void BobQuestions()
        {
            Choose(("What are you doing here?", () =>
            {
                Say("Bob", "Finally fixing that bridge. Council found the paperwork. We found the bridge.");
                BobQuestions();
            }), ("Can I help?", () =>
            {
                Say("Bob", "You can keep out of the wet concrete. The job's already paid for.");
                BobQuestions();
            }), ("When does it open?", () =>
            {
                Say("Bob", "When we pack up. You'll wake up with a road again.");
                BobQuestions();
            }), ("Leave", () =>
            {
                Say("Bob", "No worries. Road still opens.");
                Choose(("Leave", Close));
            }));
        }
        #endregion

        #region Orders
        /// <summary>
        /// Unit count only; the float is truncated.
        /// </summary>
        public static int Delivered(string drug, int min, bool take) => (int)Delivered(drug, min, take, false);
        /// <summary>
        /// Counts units of the drug in the mailbox at Standard quality or better, as item amount
        /// times stack size. With take and at least min units, it removes whole items until min is
        /// covered, and with credits it returns the quality-weighted credit instead of the count.
        /// </summary>
        public static float Delivered(string drug, int min, bool take, bool credits)
        {
            if (Mailbox == null || Mailbox.Storage == null) return 0f;
            var type = drug == "meth" ? EDrugType.Methamphetamine : EDrugType.Cocaine;
            int have = 0;
            var found = new System.Collections.Generic.List<(ItemSlot slot, int per)>();
            foreach (var slot in Mailbox.Storage.ItemSlots)
            {
                var p = slot?.ItemInstance?.TryCast<ProductItemInstance>();
                if (p == null) continue;
                var def = p.Definition?.TryCast<ProductDefinition>();
                if (def == null || def.DrugType != type || p.Quality < EQuality.Standard) continue;
                // An amount below 1 still counts as one unit per item.
                int per = Math.Max(1, p.Amount);
                have += per * slot.Quantity;
                found.Add((slot, per));
            }
            if (take && have >= min)
            {
                int left = min;
                float credit = 0f;
                foreach (var (slot, per) in found)
                {
                    float mult = 1f;
                    // Credit per unit is 0.8 plus 0.1 times the quality's enum value; if the cast
                    // fails, the multiplier stays 1.
                    try { mult = 0.8f + 0.1f * (int)slot.ItemInstance.TryCast<ProductItemInstance>().Quality; } catch { }
                    // Whole items are removed, so the take can overshoot. For 15 units in items of
                    // 10, two items go, and 20 units are credited.
                    while (left > 0 && slot.Quantity > 0)
                    {
                        slot.ChangeQuantity(-1, false);
                        left -= per;
                        credit += per * mult;
                    }
                    if (left <= 0) break;
                }
                try { Mailbox.Storage.ContentsChanged(); } catch { }
                if (credits) return credit;
            }
            // Without a completed take, the result is the unit count found before any removal.
            return have;
        }
        /// <summary>
        /// True if any cash item is in the mailbox; the amount is not checked.
        /// </summary>
        private static bool CashIn()
        {
            if (Mailbox == null || Mailbox.Storage == null) return false;
            foreach (var slot in Mailbox.Storage.ItemSlots)
                if (slot?.ItemInstance?.TryCast<CashInstance>() != null) return true;
            return false;
        }
        public static bool PutCash(float amount)
        {
            try
            {
                var def = Il2CppScheduleOne.Registry.GetItem("cash");
                if (def == null || Mailbox == null || Mailbox.Storage == null) return false;
                var cash = def.GetDefaultInstance(1).TryCast<CashInstance>();
                if (cash == null) return false;
                // One cash item carries the whole amount as its balance.
                cash.SetBalance(amount, false);
                Mailbox.Storage.InsertItem(cash, true);
                return true;
            }
            catch (Exception e) { Last = "cash: " + e.Message; return false; }
        }
        private static void CheckOrder()
        {
            // afterLoad lasts for exactly one order pass, even if that pass returns early.
            CheckOrderInner();
            afterLoad = false;
        }
        /// <summary>
        /// Moves the order along: open to delivered when the goods are in the mailbox, delivered to
        /// paid once cash is placed, and paid to none when the cash is gone. An open order fails
        /// one day after its due time.
        /// </summary>
        private static void CheckOrderInner()
        {
            if (S.order == "open")
            {
                // Day times as day * 2400 + hhmm, so comparisons work across midnight. Due day 5
                // at 18:00 gives 13800, and day 6 at 09:30 gives 15330, which counts as late.
                int now = Today * 2400 + Clock;
                int due = S.dueDay * 2400 + S.dueTime;
                if (!S.late && now > due)
                {
                    S.late = true;
                    Notify("Slip", "You're late. You've got a day. Half pay.");
                    Step(0);
                }
                // Fails a full day after the deadline, at 18:00 the next day; the failure check
                // runs before the delivery check.
                if (S.late && now > due + 2400)
                {
                    S.order = "";
                    S.streak = 0;
                    S.stance = "hostile";
                    try { qBiz?.Fail(true); } catch { }
                    Notify("Low Tide MC", "Slip: \"We waited. You didn't show. Don't come back.\" Low Tide considers you a rival.");
                    return;
                }
                // Checked after lateness, so goods found after the deadline still complete the
                // order, at half pay.
                if (Delivered(S.drug, S.qty, false) >= S.qty)
                {
                    float credit = Delivered(S.drug, S.qty, true, true);
                    if (S.drug == "meth") S.methCredit += credit; else S.cokeCredit += credit;
                    S.order = "delivered";
                    S.payDay = Today + 1;
                    Step(1);
                    Notify("Slip", "Got it. Money's in the mailbox in the morning.");
                }
                return;
            }
            // Payment arrives from 07:00 on the pay day, or at any time on a later day.
            if (S.order == "delivered" && (Today > S.payDay || Today == S.payDay && Clock >= 700))
            {
                float amount = S.late ? Mathf.Round(S.pay * 0.5f) : S.pay;
                // If the cash cannot be placed, the order stays delivered and is tried again on
                // the next poll.
                if (!PutCash(amount)) return;
                S.order = "paid";
                S.mailCash = amount;
                Step(2);
                Notify("Slip", $"${amount:N0} in the mailbox.");
                return;
            }
            // Right after a load, a paid order whose cash is missing gets the cash put back
            // instead of counting as collected.
            if (S.order == "paid" && !CashIn() && afterLoad)
            {
                PutCash(S.mailCash > 0f ? S.mailCash : S.pay);
                return;
            }
            if (S.order == "paid" && !CashIn())
            {
                S.order = "";
                S.orders++;
                // A late order resets the streak to 0 even though it was paid.
                S.streak = S.late ? 0 : S.streak + 1;
                S.late = false;
                try { qBiz?.SetQuestEntryState(2, EQuestState.Completed, true); qBiz?.Complete(true); } catch { }
                // The first time the streak reaches 5 the export invitation is sent instead of the
                // usual next-order message, and nextOfferDay is left unchanged.
                if (S.streak >= 5 && !S.docksHint)
                {
                    S.docksHint = true;
                    LowTideExport.Invite();
                    return;
                }
                S.nextOfferDay = Today + 1;
                Notify("Slip", "Good. Come see me for the next one.");
            }
        }
        #endregion

        /// <summary>
        /// Undoes everything Build and play have set up, including the loaded key, so the next poll
        /// loads State again.
        /// </summary>
        public static void Clear()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            net.Clear();
            draws.Clear();
            Mailbox = null;
            if (qMeet != null) UnityEngine.Object.Destroy(qMeet.gameObject);
            if (qBiz != null) UnityEngine.Object.Destroy(qBiz.gameObject);
            qBiz = null; qMeet = null;
            LowTideExport.Clear();
            S = new State();
            loadedKey = null;
            pulledSig = "";
            talk.Clear();
            choices.Clear();
            near = null;
            Report = "low tide not built";
        }
    }
}
