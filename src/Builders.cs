/*
 * Adds a repair-crew visitor group to the game's special-customer rotation by cloning an existing
 * group and renaming it and its members, and Update drives the group through its visit. Update
 * acts only on the host once NativeState is ready: it queues the group once Eligible holds, marks
 * the visit when the crew arrives, and when they leave it sets the bridge repaired, notifies the
 * player and removes the group. Progress is kept in the NativeState flags Queued, Visited and
 * Departed, set in that order. Data caches the cloned group so Register can add it again without
 * cloning. A loaded save whose current group is the crew gets the group registered at once through
 * EarlyRegisterFromSave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace Breakwater
{
    // The builder crew: a visitor group cloned from the game's "bikers" group and renamed. They are queued
    // once the story is finished and the businessmen have had their visit. When their visit ends the north
    // bridge counts as repaired and the group is taken out of the rotation again.
    public static class Builders
    {
        /// <summary>
        /// Group id searched for in the manager's list; when several entries match, the last one is
        /// cloned.
        /// </summary>
        public static string TemplateId = "bikers";

        // The first entry renames the template's leader, the rest its customers.
        public static readonly (string, string)[] Crew =
        {
            ("Bob", ""), ("Tess", "Rivet"), ("Mack", "Plumb"), ("Jo", "Calder"), ("Len", "Brace"),
        };

        /// <summary>
        /// Used both to find the group in the manager's list and to compare against the save's
        /// current GroupId.
        /// </summary>
        public const string GroupId = "breakwater_builders";

        /// <summary>
        /// StoryComplete compares quest titles against this exactly.
        /// </summary>
        public const string StoryQuestTitle = "Finishing the Job";

        public const string BusinessmenId = "businessmen";

        /// <summary>
        /// The cloned group, kept across scenes; Register reuses it instead of cloning again, and
        /// Reset drops it.
        /// </summary>
        public static SpecialCustomerData Data;

        // Diagnostic text.
        public static string Info = "";
        /// <summary>
        /// Last eligibility reason; Update compares against it so that a change is logged at once
        /// instead of waiting for the minute.
        /// </summary>
        public static string LastEligibility = "";
        /// <summary>
        /// Gathers one tag per renamed crew member plus the SetNPCs result; nothing here clears it,
        /// so repeated registrations append.
        /// </summary>
        public static string NamingInfo = "";

        private static SpecialCustomerManager Mgr
        {
            // Null until the game's manager exists, and every caller checks for that before using
            // it.
            get { return NetworkSingleton<SpecialCustomerManager>.InstanceExists ? NetworkSingleton<SpecialCustomerManager>.Instance : null; }
        }

        /// <summary>
        /// If the networking check throws, this instance is treated as the host.
        /// </summary>
        private static bool IsServer { get { try { return Il2CppFishNet.InstanceFinder.IsServer; } catch { return true; } } }

        /// <summary>
        /// Set once the save file has been checked for this load; Reset clears it for the next
        /// load.
        /// </summary>
        private static bool earlyChecked;

        public static void Reset() { earlyChecked = false; lastGid = null; Data = null; }

        private static string lastGid; private static SpecialCustomerPhase lastPhase; private static float nextLog;

        /// <summary>
        /// Finding the group also caches it in Data as a side effect.
        /// </summary>
        private static bool InList(SpecialCustomerManager m)
        {
            foreach (var d in m._specialCustomerGroups)
                if (d != null && d.GroupId == GroupId) { Data = d; return true; }
            return false;
        }

        public static bool Register()
        {
            var m = Mgr;
            if (m == null || m._specialCustomerGroups == null) return false;
            // Already listed, so nothing more is needed, and Data now points at the listed entry.
            if (InList(m)) return true;
            if (Data == null)
            {
                SpecialCustomerData template = null;
                foreach (var d in m._specialCustomerGroups)
                    if (d != null && d.GroupId == TemplateId) { template = d; }
                if (template == null) { Info = "template group '" + TemplateId + "' not found"; return false; }
                // The clone and the renamed member data are kept from unloading and from scene
                // destruction, so they outlive the scene they were made in.
                var clone = UnityEngine.Object.Instantiate(template);
                clone.name = "SCD_BreakwaterBuilders"; clone.hideFlags = HideFlags.DontUnloadUnusedAsset;
                UnityEngine.Object.DontDestroyOnLoad(clone);
                clone._groupName = "Builders"; clone._groupId = GroupId;
                clone.GroupDescription = "A repair crew hired to fix the old north bridge to Breakwater.";
                clone.IncomingMessage = "The {GroupName} are coming to town. A repair crew is here to reopen the bridge to Breakwater Island. They'll clear the road when their visit ends.";
                clone.ArrivalMessage = "The {GroupName} have arrived. Bob's crew is fixing the north bridge.";
                clone.GroupUIColor = new Color(1f, 0.62f, 0.12f);
                var pref = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Product.EDrugType>();
                pref.Add(Il2CppScheduleOne.Product.EDrugType.Methamphetamine);
                clone.DrugPreference = pref;
                // Trims the template's customers to the four names after the leader, so Crew[1 +
                // i] below stays in range.
                if (clone.Customers != null && clone.Customers.Count > Crew.Length - 1)
                    clone.Customers.RemoveRange(Crew.Length - 1, clone.Customers.Count - (Crew.Length - 1));
                if (clone.Leader != null) clone.Leader.Data = Renamed(clone.Leader.Data, Crew[0]);
                if (clone.Customers != null)
                    for (int i = 0; i < clone.Customers.Count; i++)
                        if (clone.Customers[i] != null) clone.Customers[i].Data = Renamed(clone.Customers[i].Data, Crew[1 + i]);
                Data = clone;
            }
            // Adds the cached group to the list, whether it was just cloned or kept from before an
            // Unregister.
            m._specialCustomerGroups.Add(Data);

            // SetNPCs runs after the add; its outcome only goes into the diagnostic text.
            try { m.SetNPCs(); NamingInfo += " setnpcs:ok"; } catch (Exception e) { NamingInfo = NamingInfo + " setnpcs:" + e.GetType().Name; }
            Info = $"registered (template {TemplateId}, leader+{(Data.Customers != null ? Data.Customers.Count : -1)} customers, {m._specialCustomerGroups.Count} groups, names:{NamingInfo})";
            BreakwaterMod.Log.Msg("builders " + Info);
            return true;
        }

        private static void Unregister()
        {
            var m = Mgr;
            if (m == null || m._specialCustomerGroups == null) return;
            // Walks backwards so RemoveAt does not skip the entry after a removed one, and every
            // matching entry is removed.
            for (int i = m._specialCustomerGroups.Count - 1; i >= 0; i--)
                if (m._specialCustomerGroups[i] != null && m._specialCustomerGroups[i].GroupId == GroupId)
                { m._specialCustomerGroups.RemoveAt(i); BreakwaterMod.Log.Msg("builders removed from visitor rotation"); }
        }

        // If the loaded save has the builders as the current group, register them before the manager reads it.
        private static void EarlyRegisterFromSave()
        {
            // Runs once per load: the flag is set only after the manager and save path exist, so
            // earlier calls keep retrying, but a failed read is not retried.
            if (earlyChecked) return;
            var lm = Singleton<LoadManager>.Instance;
            var m = Mgr;
            if (lm == null || m == null || string.IsNullOrEmpty(lm.LoadedGameFolderPath)) return;
            earlyChecked = true;
            try
            {
                var path = Path.Combine(lm.LoadedGameFolderPath, "SpecialCustomers.json");
                if (!File.Exists(path)) return;
                using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    // Only the root GroupId is read; a missing property or a different group
                    // leaves registration to Update.
                    if (doc.RootElement.TryGetProperty("GroupId", out var gid) && gid.GetString() == GroupId)
                    {
                        Register();
                        BreakwaterMod.Log.Msg("builders were current in the save; registered before load");
                    }
                }
            }
            catch (Exception e) { BreakwaterMod.Log.Warning("builders early register: " + e.Message); }
        }

        public static void Update()
        {
            var m = Mgr;
            if (m == null) return;
            // Called before the host check, so clients also register the group from the save.
            EarlyRegisterFromSave();
            if (!IsServer || !NativeState.Ready) return;  // the visitor rotation is the host's decision

            // Repaired: the crew leave the rotation.
            if (NativeState.Get("Breakwater_Builders_Departed") || Gate.S.bridgeRepaired)
            {
                // Departed or repaired always wins: the group is taken out, and while either holds
                // nothing else in Update runs.
                if (Data != null || InList(m)) Unregister();
                return;
            }

            var d = m._currentData;
            var gid = d != null ? d.GroupId : "";
            var phase = d?.Phase ?? SpecialCustomerPhase.NotVisiting;
            var ours = gid == GroupId;

            // Keeps the group in the list while it is current or queued, for example after a
            // reload; Register returns at once if it is already listed.
            if (ours || NativeState.Get("Breakwater_Builders_Queued"))
                Register();
            // Queue them once eligible, while no visit is under way and the current countdown is nearly over.
            if (!NativeState.Get("Breakwater_Builders_Queued"))
            {
                // The reason is logged when it changes, and otherwise at most once a minute.
                var eligible = Eligible(out var why);
                if (why != LastEligibility || UnityEngine.Time.unscaledTime > nextLog)
                { LastEligibility = why; nextLog = UnityEngine.Time.unscaledTime + 60f; BreakwaterMod.Log.Msg($"builders eligibility: {eligible} ({why})"); }
                // Queues only when nobody is visiting and at most one day is left in the current
                // phase, for example NotVisiting with DaysLeftInPhase 1.
                if (eligible && phase == SpecialCustomerPhase.NotVisiting && d != null && d.DaysLeftInPhase <= 1)
                    if (Register())
                    {
                        // The Queued flag is set only if QueueCustomerGroup did not throw, so a
                        // failure is retried on a later update.
                        try { m.QueueCustomerGroup(GroupId); NativeState.Set("Breakwater_Builders_Queued", true); var cd = m._currentData; BreakwaterMod.Log.Msg($"builders queued for the next visitor slot; data now {cd?.GroupId}/{cd?.Phase} days {cd?.DaysLeftInPhase}"); }
                        catch (System.Exception e) { BreakwaterMod.Log.Warning("builders queue: " + e.Message); }
                    }
            }
            if (ours && phase == SpecialCustomerPhase.Arrived)
            {
                // Visited is set on the first update with the crew arrived, and it is what later
                // marks their departure.
                if (!NativeState.Get("Breakwater_Builders_Visited")) { NativeState.Set("Breakwater_Builders_Visited", true); BreakwaterMod.Log.Msg("builders arrived: " + Status()); }
                // Renaming repeats on every update while the crew is here, because SetName skips
                // NPCs whose data is not filled in yet.
                NameCrew(m);
            }
            // Any update after arrival in which the crew is no longer the arrived group counts as
            // their departure, whatever the new group or phase.
            if (NativeState.Get("Breakwater_Builders_Visited") && (!ours || phase != SpecialCustomerPhase.Arrived))
            {
                NativeState.Set("Breakwater_Builders_Departed", true);
                BreakwaterMod.Log.Msg($"builders departed ({gid}/{phase}); bridge repaired");
                // From here on, the early branch at the top of Update handles every later call.
                Gate.SetRepaired(true);
                try
                {
                    var nm = Singleton<NotificationsManager>.Instance;
                    if (nm != null) nm.SendNotification("North bridge repaired", "The builders finished overnight. The road to Breakwater is open.", null, 6f, true);
                }
                catch { }
                Unregister();
            }
            lastGid = gid; lastPhase = phase;
        }

        public static bool Eligible(out string why)
        {
            var story = StoryComplete(out var storyWhy);
            var ended = BusinessmenEnded(out var endedWhy);
            why = storyWhy + "; " + endedWhy;
            // The non-short-circuit & runs both checks, so both reasons are always filled in.
            return story & ended;
        }

        public static bool StoryComplete(out string why)
        {
            try
            {
                // Titles are compared exactly, and the first matching quest is used.
                var q = Quest.Quests != null ? Quest.Quests.ToArray().FirstOrDefault(x => x != null && x.GetQuestTitle() == StoryQuestTitle) : null;
                if (q == null) { why = "story quest not found"; return false; }
                why = $"'{StoryQuestTitle}' {q.State}";
                return q.State == EQuestState.Completed;
            }
            catch (System.Exception e) { why = "story check failed: " + e.Message; return false; }
        }

        // The businessmen have visited at least once and are not the current visiting group.
        public static bool BusinessmenEnded(out string why)
        {
            var m = Mgr; var d = m != null ? m._currentData : null;
            if (d == null) { why = "visitor data not loaded"; return false; }
            int visits = 0;
            foreach (var g in d.GroupData)
                if (g != null && g.GroupId == BusinessmenId) visits = g.VisitCount;
            // Any phase other than NotVisiting counts as visiting, so the businessmen block
            // eligibility until they return to NotVisiting.
            var visiting = d.GroupId == BusinessmenId && d.Phase != SpecialCustomerPhase.NotVisiting;
            why = $"businessmen visits {visits}, current {d.GroupId}/{d.Phase}";
            return visits >= 1 && !visiting;
        }

        private static void NameCrew(SpecialCustomerManager m)
        {
            try
            {
                if (m._leaderInstance != null) SetName(m._leaderInstance, Crew[0].Item1, Crew[0].Item2);
                if (m._customerInstances != null)
                    for (int i = 0; i < m._customerInstances.Count; i++)
                        if (m._customerInstances[i] != null)
                        {
                            // Names cycle through the four customer entries: instance 5 gets 5 % 4
                            // = 1, so Crew[2].
                            var n = Crew[1 + i % (Crew.Length - 1)];
                            SetName(m._customerInstances[i], n.Item1, n.Item2);
                        }
            }
            catch { }
        }

        /// <summary>
        /// Returns a renamed copy of the member data, or the original unchanged when there is no
        /// data, no basic info, or the copy throws.
        /// </summary>
        private static BaseNPCDataObject Renamed(BaseNPCDataObject src, (string, string) n)
        {
            try
            {
                if (src == null) { NamingInfo = NamingInfo + " " + n.Item1 + ":no-data"; return src; }
                var copy = UnityEngine.Object.Instantiate(src);
                copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                UnityEngine.Object.DontDestroyOnLoad(copy);
                // Names are written into the copy's original data before Initialize runs; a failed
                // Initialize still returns the renamed copy.
                var data = copy.GetOriginalData();
                if (data == null || data.BasicInfo == null) { NamingInfo = NamingInfo + " " + n.Item1 + ":no-basicinfo"; return src; }
                data.BasicInfo.FirstName = n.Item1;
                data.BasicInfo.LastName = n.Item2;
                // An empty surname clears HasLastName, as with the leader's entry.
                data.BasicInfo.HasLastName = !string.IsNullOrEmpty(n.Item2);
                try { copy.Initialize(); NamingInfo = NamingInfo + " " + n.Item1 + ":ok+init"; }
                catch (Exception e) { NamingInfo += $" {n.Item1}:ok(init {e.GetType().Name})"; }
                return copy;
            }
            catch (Exception e) { NamingInfo = NamingInfo + " " + n.Item1 + ":" + e.GetType().Name; return src; }
        }

        private static void SetName(NPC npc, string first, string last)
        {
            try
            {
                var data = npc.NPCData;
                var info = data != null ? data.BasicInfo : null;
                // NPCs without basic info, or with an empty first name, are left alone for a later
                // update.
                if (info == null || string.IsNullOrEmpty(info.FirstName)) return;
                // Already named, so the write is skipped.
                if (info.FirstName == first && info.LastName == last) return;
                info.FirstName = first;
                info.LastName = last;
                info.HasLastName = !string.IsNullOrEmpty(last);
            }
            catch { }
        }

        public static string SafeName(NPC n)
        {
            try
            {
                var info = n.NPCData != null ? n.NPCData.BasicInfo : null;
                // Trim drops the trailing space when the last name is empty.
                return info != null ? (info.FirstName + " " + info.LastName).Trim() : "(no data)";
            }
            catch { return "(uninitialised)"; }
        }

        /// <summary>
        /// Builds a one-line summary of the manager for logs: current group, phase, days and
        /// chance, then the camp, the leader and the crew names. Most parts are guarded separately,
        /// so one failure does not lose the rest.
        /// </summary>
        public static string Status()
        {
            var m = Mgr;
            if (m == null) return "no manager";
            var sb = new StringBuilder();
            try
            {
                var d = m._currentData;
                sb.Append(d == null ? "data null" : $"data {d.GroupId}/{d.Phase} days {d.DaysLeftInPhase} chance {d.ChanceToAppear}");
            }
            catch (Exception e) { sb.Append("data err " + e.Message); }
            try { sb.Append($" | camp {(m._currentCamp != null ? m._currentCamp.name + " @" + Util.V(m._currentCamp.transform.position) : "-")}"); } catch { }
            sb.Append(" | leader " + (m._leaderInstance != null ? SafeName(m._leaderInstance) + " @" + Util.V(m._leaderInstance.transform.position) : "-"));
            try
            {
                if (m._customerInstances != null)
                {
                    sb.Append(" | crew");
                    foreach (var c in m._customerInstances)
                        if (c != null) sb.Append(" " + SafeName(c) + ";");
                }
            }
            catch { }
            return sb.ToString();
        }
    }
}
