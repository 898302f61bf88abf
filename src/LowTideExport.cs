/*
 * Runs the Low Tide export storyline. Build creates three quests, two storage drops and a
 * whiteboard, and Tick, Frame, OnGUI and the conversation and damage hooks drive everything after
 * that. On boat days Dispatch empties the export container up to a per-drug allowance derived from
 * accumulated credit, then books the payout two days later in one of two slots. Tick puts that
 * payout into the office cash drop, and any cash that leaves the drop counts as collected. The
 * leadership challenge gathers the crew at the yard, is checked on every tick, and ends in a win,
 * loss or call-off that changes standing and terms. Story progress lives in LowTide.S, while the
 * quest, drop and board references and the challenge timers are static and reset by Clear.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppFishNet.Managing.Server;
using Il2CppScheduleOne;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Breakwater
{
    /// <summary>The export agreement: a physical stock handoff container, a cash counter for
    /// the briefcases, a whiteboard with the standing, and the tenure fight. South Quay.</summary>
    public static class LowTideExport
    {
        /// <summary>
        /// Anchor points are stored unconverted and passed through Util.FromBlender wherever they
        /// are used. StockB and CashB also place quest markers, and ManifestB and CashB decide
        /// where the manifest panel opens.
        /// </summary>
        static readonly Vector3 StockB = new(68.14f, 338.30f, -2.92f);
        static readonly Vector3 CashB = new(62.00f, 337.18f, -3.12f);
        static readonly Vector3 BoardB = new(64.80f, 338.5325f, -2.8f);
        static readonly Vector3 ManifestB = new Vector3(60.22f, 336.50f, -2.41f);
        static readonly Vector3 MooringB = new(61.20f, 340.80f, -4.30f);
        /// <summary>
        /// Credit thresholds for standing steps 0 to 3. Step returns the highest index whose
        /// threshold the credit reaches, so these must stay ascending and as long as PerBoat.
        /// </summary>
        public static readonly int[] Steps = { 0, 100, 700, 3100 };
        /// <summary>
        /// Units allowed per boat at each step before the penalty cut; step 2 gives 400, or 360
        /// while the penalty runs.
        /// </summary>
        public static readonly int[] PerBoat = { 50, 150, 400, 1000 };
        /// <summary>
        /// Combined meth and coke units shipped, after which Dispatch adds the Wednesday boat.
        /// </summary>
        public const int WedBoatsAfter = 500;

        /// <summary>
        /// Stock is the container Dispatch takes product from; Cash is the drop whose cash balance
        /// is compared with S.cashReady.
        /// </summary>
        public static DeadDrop Stock, Cash;
        static Quest qBig, qChange, qKeep;
        static TextMeshPro board;
        /// <summary>
        /// Report keeps the Build log, Last the latest error text from starting a challenge or
        /// inserting cash, and BoardText the whiteboard content last composed by Draw.
        /// </summary>
        public static string Report = "", Last = "", BoardText = "";
        public static Quest QuestBig => qBig;
        public static Quest QuestChange => qChange;
        public static Quest QuestKeep => qKeep;

        static readonly Vector3 YardB = new(8.39194f, 372.28195f, -3.55f);

        /// <summary>
        /// Shorthand for the shared persistent state; every story flag, credit, payout slot and
        /// manifest entry read here comes from it.
        /// </summary>
        static LowTide.State S => LowTide.S;

        public static void Build(StringBuilder sb)
        {
            // The quests are cloned from a template supplied by LowTide. Without a template all
            // three stay null, and the later quest calls check for null before using them.
            Quest template = LowTide.QuestSource();
            if (template != null)
            {
                // The entry order matters: Entry, RestoreQuests and PlacePoIs address index 0 as
                // meeting Mooring, 1 as the container and 2 as the cash table.
                qBig = LowTide.MakeQuest(template, "bw-lowtide-bigger", "Bigger Things at Play", "Low Tide ships product off the island. Mooring runs the dock side.", new[]
                {
                    "Meet Mooring at the South Quay dock office",
                    "Leave meth or coke in the export container for the next boat",
                    "Collect your cash from the dock office table"
                });
                qChange = LowTide.MakeQuest(template, "bw-lowtide-change", "Change of Management", "You called Ballast out in front of the club. Fists and melee only. The crew watches; one of you stays boss.", new[]
                {
                    "Defeat Ballast in the leadership challenge - he has to die"
                });
                qKeep = LowTide.MakeQuest(template, "bw-lowtide-keep", "Keep It Moving", "The club is yours. The boats still have to sail.", new[] { "Talk to Mooring at the docks" });
            }
            Vector3 up = Util.FromBlender(new Vector3(0, 1, 0));
            Transform root = LowTide.Root;
            // The container is lowered 0.6 units below its anchor and the cash drop 0.45, and both
            // are turned to face along the converted up axis.
            Stock = LowTide.CopyDrop("export-stock", "Export container", Util.FromBlender(StockB) - Vector3.up * 0.6f, Quaternion.LookRotation(up), 10, 12_749_127_595_132_518_400UL, root, sb);
            Cash = LowTide.CopyDrop("export-cash", "Dock office cash", Util.FromBlender(CashB) - Vector3.up * 0.45f, Quaternion.LookRotation(up), 4, 12_749_127_595_132_583_936UL, root, sb);
            // A failing whiteboard only adds a note to the log; the quests and drops already
            // exist, and Draw skips a null board.
            try { MakeBoard(root); } catch (Exception ex) { sb.Append("board: " + ex.Message + "; "); }
            // The log includes whatever the caller had already written into sb.
            Report = sb.ToString();
        }

        static void MakeBoard(Transform parent)
        {
            // any real font asset in the game, preferring a few known ones
            TMP_FontAsset font = null;
            // The loop keeps the last non-null font it sees and stops early at the first name
            // containing Liberation, Roboto or Open. With no preferred name it ends on the last
            // font in the list.
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue; // il2cpp list has nulls
                font = f;
                if (f.name.Contains("Liberation") || f.name.Contains("Roboto")) break;
                if (f.name.Contains("Open")) break;
            }
            var go = new GameObject("BW Low Tide whiteboard text");
            go.transform.SetParent(parent, false);
            board = go.AddComponent<TextMeshPro>();
            // With no font found, the TextMeshPro default stays in place.
            if (font != null) board.font = font;
            // Auto-sizing between 0.05 and 0.9 fits the text into a 1.36 by 0.86 area. Word
            // wrapping is off so each line of BoardText stays one line.
            board.rectTransform.sizeDelta = new Vector2(1.36f, 0.86f);
            board.enableAutoSizing = true;
            board.fontSizeMin = 0.05f;
            board.fontSizeMax = 0.9f;
            board.color = new Color(0.12f, 0.14f, 0.32f);
            board.alignment = TextAlignmentOptions.TopLeft;
            board.richText = true;
            board.enableWordWrapping = false;
            Vector3 up = Util.FromBlender(new Vector3(0, 1, 0));
            // The text is moved 0.03 units off the board along the converted up axis and turned to
            // look along its negative, with world up as its top.
            go.transform.position = Util.FromBlender(BoardB) + up * 0.03f;
            go.transform.rotation = Quaternion.LookRotation(-up, Vector3.up);
        }

        // ---------------------------------------------------------------- standing

        public static int Step(float credit)
        {
            // Takes the last threshold reached. Credit 650 passes 0 and 100 but not 700, so the
            // step is 1; negative credit gives 0.
            int best = 0;
            for (int i = 0; i < Steps.Length; i++) if (credit >= Steps[i]) best = i;
            return best;
        }

        /// <summary>
        /// A negative penaltyUntilDay means no penalty. Otherwise the penalty holds on every day
        /// before that day and lifts on the day itself.
        /// </summary>
        public static bool Penalty => S.penaltyUntilDay >= 0 && LowTide.Today < S.penaltyUntilDay;
        /// <summary>
        /// Rounded down after the 10% cut; step 1 under penalty gives floor(150 * 0.9) = 135.
        /// </summary>
        public static int Allowance(float credit) => Mathf.FloorToInt(PerBoat[Step(credit)] * (Penalty ? 0.9f : 1f));
        /// <summary>
        /// Averages (step + 1) / 4 over both drugs, so it ranges from 0.25 to 1. Reaching 0.749
        /// means the two steps sum to at least 4, for example both at step 2, or meth at 3 and coke
        /// at 1.
        /// </summary>
        public static float Potential => ((Step(S.methCredit) + 1) / 4f + (Step(S.cokeCredit) + 1) / 4f) / 2f;
        /// <summary>
        /// The share of market value paid per boat: 50% as supplier, 85% as leader, times 0.95
        /// during the penalty (0.50 becomes 0.475).
        /// </summary>
        public static float Rate => (S.leader ? 0.85f : 0.50f) * (Penalty ? 0.95f : 1f);
        /// <summary>
        /// Only an export partner who is not yet leader, has enough combined standing, is not
        /// hostile and has no vendetta can challenge.
        /// </summary>
        public static bool Eligible => S.export == 2 && !S.leader && Potential >= 0.749f && S.stance != "hostile" && !S.vendetta;

        static string More(float credit)
        {
            int step = Step(credit);
            // Gives the distance to the next threshold, rounded up; credit 650 at step 1 gives "50
            // more". At step 3 it gives "MAX".
            return step < 3 ? $"{Mathf.CeilToInt(Steps[step + 1] - credit)} more" : "MAX";
        }

        public static void Invite()
        {
            // Only the first call, from export 0, does anything; later calls leave the quest and
            // state untouched.
            if (S.export > 0) return;
            S.export = 1;
            LowTide.Notify("Slip", "You've earned a bigger arrangement. Meet Mooring at the docks. Mooring will show you where to leave the stock.");
            if (qBig != null) LowTide.Begin(qBig, 0);
            PlacePoIs();
        }

        public static void MetMooring()
        {
            // Only moves export from 1 to 2. Tutorial 0 then waits for the first non-empty boat,
            // which Dispatch turns into tutorial 2.
            if (S.export != 1) return;
            S.export = 2;
            S.tutorial = 0;
            if (qBig != null) Entry(qBig, 1);
            LowTide.Notify("Bigger Things at Play", "Leave meth or coke in the export container (the terminal inside). Boats leave Monday 12:00.");
        }

        public static void KeptMoving()
        {
            // Acts only on the move from 1 to 2. The state is advanced before the quest calls, so
            // an error inside them is swallowed without undoing it.
            if (S.keepMoving != 1) return;
            S.keepMoving = 2;
            try
            {
                qKeep?.SetQuestEntryState(0, EQuestState.Completed, true);
                qKeep?.Complete(true);
            }
            catch { }
        }

        static void Entry(Quest q, int entry)
        {
            // Entries before the index are completed, the one at it is active and the rest
            // inactive; Entry(q, 1) on three entries gives Completed, Active, Inactive. The
            // network flag follows Coop.IsHost, and each entry's errors are swallowed separately.
            for (int i = 0; i < q.Entries.Count; i++)
            {
                try { q.SetQuestEntryState(i, i < entry ? EQuestState.Completed : (i == entry ? EQuestState.Active : EQuestState.Inactive), Coop.IsHost); } catch { }
            }
            PlacePoIs();
        }

        /// <summary>Put a shared quest back in its recorded state; a finished step stays finished even if a
        /// replicated copy of the quest brought it back.</summary>
        public static void RestoreQuests()
        {
            // Maps saved progress onto the quests. Export 1 restarts at entry 0. Export 2 with
            // tutorial 0 or 1 points at entry 1, tutorial 2 at entry 2, and tutorial 3 or more
            // completes the quest.
            bool host = Coop.IsHost;
            if (qBig != null)
            {
                if (S.export == 1 && qBig.State != EQuestState.Active) LowTide.Begin(qBig, 0);
                if (S.export == 2 && S.tutorial < 3)
                {
                    // An inactive quest is begun at the right entry; an active one has every entry
                    // state asserted again, which undoes a step brought back by a replicated copy.
                    if (qBig.State != EQuestState.Active) LowTide.Begin(qBig, S.tutorial >= 2 ? 2 : 1);
                    else Entry(qBig, S.tutorial >= 2 ? 2 : 1);
                }
                if (S.export == 2 && S.tutorial >= 3 && qBig.State == EQuestState.Active)
                {
                    try { qBig.Complete(host); } catch { }
                }
            }
            if (qKeep != null)
            {
                // Keep It Moving is active while keepMoving is 1 and completed once it is 2.
                if (S.keepMoving == 1 && qKeep.State != EQuestState.Active) LowTide.Begin(qKeep, 0);
                if (S.keepMoving == 2 && qKeep.State == EQuestState.Active)
                    try { qKeep.Complete(host); } catch { }
            }
            // Once the player leads, the challenge quest cannot stay open.
            if (qChange != null && S.leader && qChange.State == EQuestState.Active)
                try { qChange.Complete(host); } catch { }
            PlacePoIs();
        }

        static void PlacePoIs()
        {
            void Put(Quest q, int i, Vector3 p)
            {
                // Put silently skips a null quest, an index past the entry count, and any error
                // from moving the marker.
                try { if (q != null && i < q.Entries.Count) { q.Entries[i].PoILocation.position = p; q.Entries[i].UpdatePoI(); } }
                catch { }
            }

            // point at where the NPC actually is
            Vector3 mooringAt = Util.FromBlender(MooringB), stockAt = Util.FromBlender(StockB), cashAt = Util.FromBlender(CashB);
            var mooring = Mooring();
            // Mooring's live position replaces the anchor only within 40 units of it (1600 is 40
            // squared), so a far-off record leaves the marker at the dock office.
            if (mooring != null && mooring.go != null && (mooring.go.transform.position - mooringAt).sqrMagnitude < 1600f) mooringAt = mooring.go.transform.position;
            Put(qBig, 0, mooringAt);
            Put(qBig, 1, stockAt);
            Put(qBig, 2, cashAt);
            Put(qKeep, 0, mooringAt);
            // The challenge marker always points at the yard.
            Put(qChange, 0, Util.FromBlender(YardB));
        }

        // -------------------------------------------------------- people and their behaviour

        static IslandNpcs.Rec Member(string part)
        {
            // Returns the first crew member whose name contains the fragment, or null. Matching is
            // by substring, so a longer name containing it also matches.
            foreach (var r in Gangs.Members("lowtide")) if (r.Name.Contains(part)) return r;
            return null;
        }

        public static IslandNpcs.Rec Mooring() => Member("Mooring");
        public static IslandNpcs.Rec Ballast() => Member("Ballast");

        /// <summary>Conversations are taken over by story state. Returns true when Low Tide handled the
        /// actor.</summary>
        public static bool Conversation(IslandNpcs.Rec with)
        {
            // Checked in order: any crew member once the player leads, then Mooring, then Ballast
            // for an export partner. Anything else returns false and leaves the conversation to
            // the caller.
            bool isMooring = with.Name.Contains("Mooring"), isBallast = with.Name.Contains("Ballast");

            if (S.leader)
            {
                // Mooring gives the handover only while keepMoving is 1. After that he, like every
                // other member, gets a single line.
                if (isMooring && S.keepMoving == 1)
                {
                    LowTide.Say("Mooring", "Boss. Boats still leave Monday and Wednesday. Same container, same table.");
                    LowTide.Say("Mooring", "Only difference is whose cut it is now. Keep the stock coming and the crews keep loading.");
                    LowTide.Do(LowTide.Act.KeepMoving);
                    LowTide.Choose(("Leave", LowTide.Close));
                    return true;
                }
                // Edda and any name containing Slip get the business line; everyone else gets the
                // plain acknowledgement.
                LowTide.Say(with.first, with.first == "Edda" || with.Name.Contains("Slip") ? "Boss. We've still got business to run." : "All right, boss.");
                LowTide.Choose(("Leave", LowTide.Close));
                return true;
            }

            if (isMooring)
            {
                if (S.export == 1)
                {
                    // step one of the tutorial: cash in the case, and where the container is
                    LowTide.Say("Mooring", $"Monday boat. We need at least {PerBoat[0]} units a week. Leave meth or coke in that container - terminal's inside.");
                    LowTide.Say("Mooring", "Cash is ready Wednesday. I'll text you. Briefcases on the office table.");
                    LowTide.Do(LowTide.Act.MetMooring);
                    LowTide.Choose(("Leave", LowTide.Close));
                    return true;
                }
                if (S.export == 2)
                {
                    // With meth credit 650 this reads "Meth: 150 a boat (50 more)", and the boat
                    // days follow the wedBoats flag.
                    LowTide.Say("Mooring", $"Meth: {Allowance(S.methCredit)} a boat ({More(S.methCredit)}). Coke: {Allowance(S.cokeCredit)} a boat ({More(S.cokeCredit)}). Boats {(S.wedBoats ? "Monday and Wednesday" : "Monday")}, 12:00.");
                    LowTide.Say("Mooring", "Ferry crews kept sailing. Ballast tells it with a bit more Ballast in it.");
                    LowTide.Choose(("Leave", LowTide.Close));
                    return true;
                }
                // An empty stance points the player to Ballast; any other stance gets the refusal.
                LowTide.Say("Mooring", S.stance == "" ? "Talk to Ballast first." : "Nothing for you down here. Yet.");
                LowTide.Choose(("Leave", LowTide.Close));
                return true;
            }

            if (isBallast && S.export == 2)
            {
                // The lock after a lost fight shows the days left. Lost on day 10, the lock runs
                // to day 17, so on day 12 it shows 5.
                if (S.lockUntilDay >= 0 && LowTide.Today < S.lockUntilDay)
                {
                    LowTide.Say("Ballast", $"I said a week. You've still got business to take care of. ({S.lockUntilDay - LowTide.Today} day(s) left)");
                    LowTide.Choose(("Leave", LowTide.Close));
                    return true;
                }
                // The opening option changes once any challenge has been started, and Challenge
                // then skips the first-time speech.
                if (Eligible)
                {
                    LowTide.Say("Ballast", "Boats are full. Mooring's happy. What do you want?");
                    LowTide.Choose(
                        (S.challenges > 0 ? "\"Week's up. Same terms?\"" : "\"About who's running this club...\"", Challenge),
                        ("\"Nothing. Just checking in.\"", () => { LowTide.Say("Ballast", "Then keep the stock coming."); LowTide.Choose(("Leave", LowTide.Close)); }));
                    return true;
                }
                LowTide.Say("Ballast", "Mooring tells me the boats are filling. Keep it that way.");
                LowTide.Choose(("Leave", LowTide.Close));
                return true;
            }

            return false;
        }

        static void Challenge()
        {
            // A repeat challenge goes straight to the confirmation.
            if (S.challenges > 0)
            {
                LowTide.Say("You", "Week's up. Same terms?");
                LowTide.Say("Ballast", "Same terms. Let's see if you learned anything.");
                Confirm();
                return;
            }
            LowTide.Say("You", "My stock's keeping your buyers supplied. Your people do the loading. What are you doing for that cut?");
            LowTide.Say("Ballast", "You think a few full boats bought you this club? We were here before you. We'll be here after you.");
            LowTide.Say("You", "Then let's put that to the crew. I want your place.");
            LowTide.Say("Ballast", "You want my place? You'll have to kill me for it.");
            LowTide.Say("Slip", "Say it clear, Ballast. In front of everyone.");
            LowTide.Say("Ballast", "They beat me, they run it. Anyone here got a problem with that?");
            LowTide.Say("Slip", "You heard him. Fists and melee. No guns, no tricks. The rest of us stay out.");
            LowTide.Say("You", "And if I lose?");
            LowTide.Say("Ballast", "You keep supplying. For a week, we pay you less and take less. Then you can try your luck again.");
            LowTide.Choose(
                ("\"Let's do it.\"", Confirm),
                ("\"Not today.\"", () => { LowTide.Say("Ballast", "Then we've still got business."); LowTide.Choose(("Leave", LowTide.Close)); }));
        }

        static void Confirm()
        {
            // The terms stated here match the code: Rate is multiplied by 0.95, Allowance by 0.9,
            // and the lock lasts seven days.
            LowTide.Say("Challenge Ballast for leadership?",
                "Kill Ballast in the recognized fight to take leadership. Fists and vanilla melee weapons only. The crew watches. Losing keeps Export Partner but pays 5% less and takes 10% less per boat, and blocks another challenge, for seven in-game days. In co-op, victory grants shared leadership.");
            LowTide.Choose(
                ("Begin challenge", () => { LowTide.Do(LowTide.Act.BeginChallenge); LowTide.Close(); }),
                ("Not yet", () => { LowTide.Say("Ballast", "Then we've still got business."); LowTide.Choose(("Leave", LowTide.Close)); }));
        }

        /// <summary>
        /// ChallengeOn is set only where BeginChallenge ran; S.challengeOn is its shared copy,
        /// which guests read in AllowFire and OnDamage.
        /// </summary>
        public static bool ChallengeOn;
        /// <summary>
        /// challengeAt is the unscaled start time measured by WatchChallenge, and tauntAt limits
        /// gun taunts to one every four seconds.
        /// </summary>
        static float challengeAt, tauntAt;
        /// <summary>
        /// Holds -1 while a living player is in the yard, otherwise the time everyone was first
        /// seen outside.
        /// </summary>
        static float outsideSince = -1f;
        static Player challenger;
        /// <summary>
        /// Players near the yard at the start, at least 1; used only in ChallengeReport.
        /// </summary>
        static int fighters = 1;
        static float nextGuestHide;
        public static string ChallengeReport = "";

        public static void BeginChallenge()
        {
            // Refuses to start twice, to start while not eligible, and to start while the loss
            // lock lasts.
            if (ChallengeOn || !Eligible || (S.lockUntilDay >= 0 && LowTide.Today < S.lockUntilDay)) return;
            var ballast = Ballast();
            // No record or no NPC for Ballast means no fight, and nothing in the state changes.
            if (ballast?.npc == null) { Last = "challenge: no Ballast"; return; }
            ChallengeOn = true;
            S.challengeOn = true;
            challengeAt = Time.unscaledTime;
            outsideSince = -1f;
            // Counted at the start; a timeout takes it back, so only fights that were decided or
            // forfeited add to the count.
            S.challenges++;
            Vector3 yard = Util.FromBlender(YardB);
            // The yard is snapped to the navmesh within 3 units, or used as it is when no point is
            // found.
            if (NavMesh.SamplePosition(yard, out NavMeshHit hit, 3f, NavMesh.AllAreas)) yard = hit.position;
            // The challenger is fixed as the player nearest Ballast at the start, and
            // WatchChallenge keeps targeting that player.
            challenger = Nearest(ballast.go.transform.position);
            fighters = 0;
            // count the players near the yard
            foreach (var pl in Player.PlayerList)
            {
                if (pl != null && (pl.transform.position - yard).sqrMagnitude < 40f * 40f) fighters++;
            }
            fighters = Mathf.Max(1, fighters);

            foreach (var r in Gangs.Members("lowtide"))
            {
                try
                {
                    // Schedules are stopped so the crew stays at the yard; EndChallenge turns them
                    // back on.
                    r.sched?.DisableSchedule();
                    Vector3 p = yard;
                    if (!ReferenceEquals(r, ballast))
                    {
                        // Each spectator stand is chosen by name fragment, and the last matching
                        // key wins. A member matching none goes to the yard centre, like Ballast.
                        foreach (var kv in SpectatorB) if (r.Name.Contains(kv.Key)) p = Util.FromBlender(kv.Value);
                        if (NavMesh.SamplePosition(p, out NavMeshHit ph, 2f, NavMesh.AllAreas)) p = ph.position;
                    }
                    // A member more than 30 units away is warped, and a nearer one walks. Errors
                    // are caught per member so the rest still move.
                    if ((r.go.transform.position - p).sqrMagnitude > 30f * 30f) r.npc.Movement.Warp(p);
                    else r.npc.Movement.SetDestination(p);
                }
                catch { }
            }
            // Ballast starts the fight at full health.
            try { ballast.npc.Health.RestoreHealth(); } catch { }
            if (qChange != null) LowTide.Begin(qChange, 0);
            LowTide.Notify("Change of Management", "The crew steps back. Fists and melee only. Ballast has to die.");
            ChallengeReport = $"challenge {S.challenges} begun: {fighters} fighter(s), yard {Util.V(yard)}";
        }

        static Player Nearest(Vector3 at)
        {
            // 1e9 squared distance is larger than any real gap, so the first non-null player is
            // taken.
            Player best = null; float bestSq = 1e9f;
            foreach (var p in Player.PlayerList)
            {
                if (p == null) continue; // il2cpp list is full of nulls
                float d = (p.transform.position - at).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = p; }
            }
            // Falls back to the local player when the list holds no usable entry.
            return best ?? Player.Local;
        }

        static void WatchChallenge()
        {
            var ballast = Ballast();
            // Runs on every Tick while the challenge is on. A missing Ballast ends the fight as
            // called off, without a decision.
            if (ballast?.npc == null) { EndChallenge(null); return; }
            bool dead = false, ko = false;
            Vector3 yard = Util.FromBlender(YardB);
            float t = Time.unscaledTime - challengeAt;
            // If health cannot be read, both flags stay false and the fight goes on.
            try { dead = ballast.npc.Health.IsDead; ko = ballast.npc.Health.IsKnockedOut; } catch { }
            if (dead) { EndChallenge(true); return; }
            // A knockout is turned into death, because the challenge only ends in a win when
            // Ballast dies.
            if (ko) { try { ballast.npc.Health.Die(); } catch { } EndChallenge(true); return; }

            // re-goad every few seconds: hits don't always register in NPC aggression
            if (t > 4f)
            {
                try
                {
                    // From four seconds in, every call that finds Ballast's active behaviour not
                    // named for combat points him at the challenger again.
                    bool attacking = ballast.npc.Behaviour.activeBehaviour?.Name == "Combat" ||
                        (ballast.npc.Behaviour.activeBehaviour?.Name ?? "").Contains("Combat");
                    if (!attacking && challenger != null)
                        ballast.npc.Behaviour.CombatBehaviour.SetTargetAndEnable_Server(challenger.NetworkObject);
                }
                catch { }
            }

            bool anyAlive = false, anyInside = false;
            foreach (var pl in Player.PlayerList)
            {
                if (pl == null) continue;
                bool alive = true;
                // A player whose health cannot be read counts as alive.
                try { alive = pl.Health.IsAlive; } catch { }
                if (!alive) continue;
                anyAlive = true;
                // The yard is a 22-unit radius, smaller than the 30 used by AllowFire and the 40
                // used for the fighter count.
                if ((pl.transform.position - yard).sqrMagnitude < 22f * 22f) anyInside = true;
            }
            // With every player dead the fight is lost.
            if (!anyAlive) { EndChallenge(false); return; }
            // Any living player in the yard resets the clock. The first check with none inside
            // starts it and warns once.
            if (anyInside) outsideSince = -1f;
            else if (outsideSince < 0f) { outsideSince = Time.unscaledTime; LowTide.Notify("Slip", "Get back in the yard. Ten seconds."); }
            // After ten unscaled seconds outside, the fight is forfeited as a loss.
            if (outsideSince >= 0f && Time.unscaledTime - outsideSince > 10f)
            {
                LowTide.Notify("Slip", "You walked out of the yard. That's a forfeit.");
                EndChallenge(false);
                return;
            }
            // After five minutes the fight is called off, and the attempt is taken back, with no
            // lock and no penalty.
            if (t > 300f)
            {
                LowTide.Notify("Slip", "Enough. Nobody's winning this today. Come back when you mean it.");
                S.challenges--;
                EndChallenge(null);
            }
        }

        /// <summary>
        /// won is true for a win, false for a loss and null for a call-off.
        /// </summary>
        static void EndChallenge(bool? won)
        {
            ChallengeOn = false;
            S.challengeOn = false;
            var ballast = Ballast();
            foreach (var r in Gangs.Members("lowtide"))
            {
                try
                {
                    // Combat is switched off for every member, except Ballast after a win, when he
                    // is already dead.
                    if (!ReferenceEquals(r, ballast) || won != true) r.npc.Behaviour.CombatBehaviour.Deactivate();
                }
                catch { }
                // Schedules come back and each record is refreshed, whatever the outcome.
                try { r.sched?.EnableSchedule(); IslandNpcs.Refresh(r); } catch { }
            }
            if (won == true)
            {
                // Leading makes Eligible false and sends conversations to the leader branch;
                // keepMoving 1 sets up Mooring's handover.
                S.leader = true;
                S.keepMoving = 1;
                S.stance = "business";
                // Ballast is kept from reviving after the win.
                try { ballast.npc.Health._canRevive = false; } catch { }
                try { qChange?.SetQuestEntryState(0, EQuestState.Completed, true); qChange?.Complete(true); } catch { }
                if (qKeep != null) LowTide.Begin(qKeep, 0);
                LowTide.Notify("Low Tide MC", "Slip: \"You all heard him. You all saw it. Club's yours.\" Rook: \"He gave his word. So did we. All right, boss.\" Spanner: \"His bike's yours, too.\" Slip: \"Right. We've still got business to run.\"");
                ChallengeReport += "; won - you run the club";
            }
            else if (won == false)
            {
                // Both lock and penalty end seven days out. Lost on day 10, the lower terms and
                // the lock hold through day 16.
                S.lockUntilDay = LowTide.Today + 7;
                S.penaltyUntilDay = LowTide.Today + 7;
                // Ballast is healed so he can be challenged again after the lock.
                try { ballast?.npc.Health.RestoreHealth(); } catch { }
                try { qChange?.Fail(true); } catch { }
                LowTide.Notify("Ballast", "\"You wanted a bigger cut? For the next week, you're getting a smaller one. Show me you're still useful.\"");
                ChallengeReport += "; lost - seven days of lower terms, no rematch for a week";
            }
            else ChallengeReport += "; called off";
            // The state is saved after every outcome, a call-off included.
            LowTide.SaveState();
        }

        // ---------------------------------------------------------------- rule enforcement

        public static bool AllowFire()
        {
            // Firing is blocked only during a challenge, seen locally or, on a guest, through the
            // shared flag, and only within 30 units of the yard.
            if (!ChallengeOn && !(S.challengeOn && !Coop.IsHost)) return true;
            Player me = Player.Local;
            if (me == null || (me.transform.position - Util.FromBlender(YardB)).sqrMagnitude > 30f * 30f) return true;
            if (Time.unscaledTime - tauntAt > 4f)
            {
                tauntAt = Time.unscaledTime;
                // The taunt is picked at random between two lines.
                LowTide.Notify("Ballast", UnityEngine.Random.value < 0.5f ? "\"Don't bring a gun to a fistfight.\"" : "\"Put that away. You know the rules.\"");
            }
            return false;
        }

        // ---------------------------------------------------------------- dispatch and cash

        public static void Tick(bool afterLoad)
        {
            // With no challenge running here, a leftover shared flag is cleared.
            if (ChallengeOn) WatchChallenge();
            else if (S.challengeOn) S.challengeOn = false;

            if (S.leader)
            {
                var ballast = Ballast();
                // Once the player leads, Ballast's object is hidden and marked parked. A living
                // Ballast is always hidden, a dead one only right after a load, and never during a
                // challenge.
                if (ballast?.go != null && ballast.go.activeSelf && !ChallengeOn)
                {
                    bool dead = false;
                    try { dead = ballast.npc.Health.IsDead; } catch { }
                    if (!dead || afterLoad)
                    {
                        ballast.go.SetActive(false);
                        ballast.parked = true;
                    }
                }
            }

            // Boats, cash and the board apply only to an export partner.
            if (S.export < 2) return;
            int today = LowTide.Today, clock = LowTide.Clock;
            int weekday = Scamazon.DayOfWeek; // 0 Mon..6 Sun
            bool boatDay = weekday == 0 || (S.wedBoats && weekday == 2);
            // lastDispatchDay lets at most one boat leave per day, at or after 12:00.
            if (boatDay && clock >= 1200 && S.lastDispatchDay != today) Dispatch(today);

            // cash comes out on the right day at 09:00
            // A payout that could not be put on the table stays in A for the next try.
            if (S.payA > 0.5f && (today > S.payADay || (today == S.payADay && clock >= 900)) && Pay(S.payA))
            {
                // Slot B moves up to slot A after a successful payout. Boats on days 7 and 9 are
                // paid on day 9 from A, then on day 11 from B.
                S.payA = S.payB;
                S.payADay = S.payBDay;
                S.payB = 0f;
                S.payBDay = -1;
            }

            // the cash on the table is the state: whatever leaves it has been collected
            float table = TableCash();
            // Right after a load the drop may hold less than recorded, so the gap is put back. At
            // any other time a gap over 0.5 means cash was taken, and the record drops to what
            // remains.
            if (afterLoad && table < S.cashReady - 0.5f)
            {
                // right after a load, put back what the table is missing
                PutCash(S.cashReady - table);
            }
            else if (table < S.cashReady - 0.5f)
            {
                S.cashReady = table;
                // Emptying the table during tutorial step 2 finishes the first quest.
                if (S.tutorial == 2 && S.cashReady < 0.5f)
                {
                    S.tutorial = 3;
                    try { qBig?.SetQuestEntryState(2, EQuestState.Completed, true); qBig?.Complete(true); } catch { }
                    LowTide.Notify("Mooring", "That's how it works. Same again next week.");
                }
            }

            // one-off note when you qualify
            if (!S.eligibleSent && Eligible)
            {
                // The note is sent once; eligibleSent stays set even if eligibility is lost later.
                S.eligibleSent = true;
                LowTide.Notify("Ballast", "\"Mooring says our buyers are depending on your stock now. That's good business. Just remember: you supply this club. You don't run it.\"");
            }

            // The board is recomposed on every tick.
            Draw();
        }

        /// <summary>
        /// Runs each frame: the panel check every time, the guest-side hiding of Ballast at most
        /// every three seconds.
        /// </summary>
        public static void Frame()
        {
            NearPanels();
            // on a guest, keep the old boss hidden once the club is yours
            if (!Coop.IsHost && S.leader && Time.unscaledTime >= nextGuestHide)
            {
                nextGuestHide = Time.unscaledTime + 3f;
                var ballast = Ballast();
                if (ballast?.go != null && ballast.go.activeSelf)
                {
                    bool dead = false;
                    try { dead = ballast.npc.Health.IsDead; } catch { }
                    // As in Tick, only a living Ballast is hidden here.
                    if (!dead)
                    {
                        ballast.go.SetActive(false);
                        ballast.parked = true;
                    }
                }
            }
        }

        public static void Dispatch(int today)
        {
            // The day is marked first, so an early return still counts as that day's boat.
            S.lastDispatchDay = today;
            if (Stock?.Storage == null) { LastDispatch = "no container"; return; }
            // Last boat's overshoot is taken off this boat's allowance, never below zero.
            int methAllow = Math.Max(0, Allowance(S.methCredit) - S.methCarry);
            int cokeAllow = Math.Max(0, Allowance(S.cokeCredit) - S.cokeCarry);
            int m = 0, c = 0;
            float mCred = 0, cCred = 0, shipValue = 0;
            int mBefore = Step(S.methCredit), cBefore = Step(S.cokeCredit);

            foreach (var slot in Stock.Storage.ItemSlots)
            {
                var inst = slot?.ItemInstance?.TryCast<ProductItemInstance>();
                if (inst == null) continue;
                var pd = inst.Definition?.TryCast<ProductDefinition>();
                if (pd == null) continue;
                bool isMeth = pd.DrugType == EDrugType.Methamphetamine, isCoke = pd.DrugType == EDrugType.Cocaine;
                if (!isMeth && !isCoke) continue;

                // Each unit removed from a slot ships Amount units, at least 1.
                int amount = Math.Max(1, inst.Amount);
                // The credit multiplier is 0.8 at quality index 0 and rises by 0.1 per index.
                float quality = 0.80f + 0.10f * (int)inst.Quality;
                float mv = 0; try { mv = pd.MarketValue; } catch { }

                // The allowance is checked before each removal, so one pass can overshoot it. With
                // an allowance of 50 and Amount 20, passes at 0, 20 and 40 ship 60.
                while (slot.Quantity > 0 && (isMeth ? m < methAllow : c < cokeAllow))
                {
                    slot.ChangeQuantity(-1, false);
                    if (isMeth) { m += amount; mCred += amount * quality; }
                    else { c += amount; cCred += amount * quality; }
                    shipValue += amount * mv;
                }
            }
            // The storage is told once, after all removals.
            try { Stock.Storage.ContentsChanged(); } catch { }

            // The overshoot becomes the new carry and replaces the old one; in the example above
            // carry is 10, so the next allowance is 40.
            S.methCarry = Math.Max(0, m - methAllow);
            S.cokeCarry = Math.Max(0, c - cokeAllow);

            // An empty boat earns no credit or pay and adds no manifest entry.
            if (m + c == 0)
            {
                LastDispatch = $"day {today}: the boat left empty (room for {methAllow} meth, {cokeAllow} coke)";
                return;
            }
            // Pay is market value times Rate, rounded. 60 units worth 40 each at a rate of 0.5
            // gives 1200.
            float pay = Mathf.Round(shipValue * Rate);
            S.methCredit += mCred;
            S.cokeCredit += cCred;
            S.methShipped += m;
            S.cokeShipped += c;
            S.shipments++;
            // two payout slots; further boats add to the second
            if (S.payA < 0.5f) { S.payA = pay; S.payADay = today + 2; }
            else { S.payB += pay; S.payBDay = today + 2; }
            // record the shipment for the manifest panel (seven entries, most recent first)
            S.m6d = S.m5d;
            S.m6m = S.m5m;
            S.m6c = S.m5c;
            S.m6p = S.m5p;
            S.m5d = S.m4d;
            S.m5m = S.m4m;
            S.m5c = S.m4c;
            S.m5p = S.m4p;
            S.m4d = S.m3d;
            S.m4m = S.m3m;
            S.m4c = S.m3c;
            S.m4p = S.m3p;
            S.m3d = S.m2d;
            S.m3m = S.m2m;
            S.m3c = S.m2c;
            S.m3p = S.m2p;
            S.m2d = S.m1d;
            S.m2m = S.m1m;
            S.m2c = S.m1c;
            S.m2p = S.m1p;
            S.m1d = S.m0d;
            S.m1m = S.m0m;
            S.m1c = S.m0c;
            S.m1p = S.m0p;

            // The newest boat goes into entry 0 after the others have moved down; the old entry 6
            // is dropped.
            S.m0d = today;
            S.m0m = m;
            S.m0c = c;
            S.m0p = pay;
            // Diagnostic summary only; the player sees the notification below.
            LastDispatch = $"day {today}: shipped {m} meth + {c} coke for ${pay:N0} (rate {Rate:P0}), pays day {today + 2} 09:00; carry {S.methCarry}/{S.cokeCarry}";
            LowTide.Notify("Mooring", $"Boat's gone: {m} meth, {c} coke. ${pay:N0}, cash Wednesday-style: two days, 09:00, office table.");

            // The first non-empty boat moves the tutorial from 0 to 2 and points the quest at the
            // cash step.
            if (S.tutorial == 0)
            {
                S.tutorial = 2;
                if (qBig != null && qBig.State == EQuestState.Active) Entry(qBig, 2);
            }

            // threshold news
            if (Step(S.methCredit) > mBefore) LowTide.Notify("Mooring", $"Buyers want more meth. {Allowance(S.methCredit)} a boat from the next one.");
            // Steps are compared with those taken before this boat's credit was added, so only a
            // threshold crossed now is announced.
            if (Step(S.cokeCredit) > cBefore) LowTide.Notify("Mooring", $"Buyers want more coke. {Allowance(S.cokeCredit)} a boat from the next one.");
            // The Wednesday boat is switched on once and stays on.
            if (!S.wedBoats && (S.methShipped + S.cokeShipped) >= WedBoatsAfter)
            {
                S.wedBoats = true;
                LowTide.Notify("Mooring", "We're adding a Wednesday boat. Cash for that one is Friday.");
            }
        }

        static bool Pay(float amount)
        {
            // An amount below 0.5 counts as paid without inserting anything.
            if (amount < 0.5f) return true;
            if (PutCash(amount))
            {
                S.cashReady += amount;
                LowTide.Notify("Mooring", "Your money's ready. Briefcases on the table in the dock office.");
                return true;
            }
            // A failed insert returns false, so Tick leaves slot A in place and tries again on the
            // next tick.
            return false;
        }

        static float TableCash()
        {
            float a = 0;
            // Sums the balances of every cash item in the drop; without a drop it reports 0.
            if (Cash?.Storage == null) return 0;
            foreach (var slot in Cash.Storage.ItemSlots)
            {
                var ci = slot?.ItemInstance?.TryCast<CashInstance>();
                if (ci != null) a += ci.Balance;
            }
            return a;
        }

        static bool PutCash(float amount)
        {
            try
            {
                // The whole payout goes in as one cash item whose balance is set to the amount.
                // Any failure returns false, and an exception is recorded in Last.
                var def = Registry.GetItem("cash");
                if (def == null || Cash?.Storage == null) return false;
                var inst = def.GetDefaultInstance(1).TryCast<CashInstance>();
                if (inst == null) return false;
                inst.SetBalance(amount, false);
                Cash.Storage.InsertItem(inst, true);
                return true;
            }
            catch (Exception ex) { Last = "cash: " + ex.Message; return false; }
        }

        static string Bar(float credit)
        {
            int s = Step(credit);
            if (s >= 3) return "##########";
            // Progress towards the next step in tenths. Credit 400 at step 1 gives (400 - 100) /
            // 600 * 10 = 5, which draws five # and five -.
            int done = Mathf.Clamp(Mathf.RoundToInt((credit - Steps[s]) / (Steps[s + 1] - Steps[s]) * 10f), 0, 10);
            return new string('#', done) + new string('-', 10 - done);
        }

        static void Draw()
        {
            BoardText = $"<b>NOT AN ILLEGAL SHIPPING MANIFEST</b>\n<size=60%>just a joke between friends</size>" +
                $"\n\nMETH  {Allowance(S.methCredit), 4} / boat  [{Bar(S.methCredit)}]  {More(S.methCredit)}" +
                $"\nCOKE  {Allowance(S.cokeCredit), 4} / boat  [{Bar(S.cokeCredit)}]  {More(S.cokeCredit)}" +
                $"\n\n<size=70%>{(S.wedBoats ? "BOATS MON / WED  ·  CASH WED / FRI" : "BOATS MON  ·  CASH WED")}{(Penalty ? "   7-DAY TERMS" : "")}</size>";
            // only present once you're exporting
            if (board != null)
            {
                // The board is hidden until the player is an export partner, and the text is only
                // reassigned when it changed.
                board.gameObject.SetActive(S.export == 2);
                if (board.text != BoardText) board.text = BoardText;
            }
        }

        public static string Manifest()
        {
            var sb = new StringBuilder();
            var entries = new[] { (S.m0d, S.m0m, S.m0c, S.m0p), (S.m1d, S.m1m, S.m1c, S.m1p), (S.m2d, S.m2m, S.m2c, S.m2p), (S.m3d, S.m3m, S.m3c, S.m3p), (S.m4d, S.m4m, S.m4c, S.m4p), (S.m5d, S.m5m, S.m5c, S.m5p), (S.m6d, S.m6m, S.m6c, S.m6p) };
            int n = 0;
            foreach (var e in entries)
            {
                // Entries with a negative day are skipped.
                if (e.Item1 < 0) continue;
                n++;
                // A boat on day 7 counts as paid from 09:00 on day 9, matching the payout day
                // Dispatch sets.
                bool paid = e.Item1 + 2 < LowTide.Today || (e.Item1 + 2 == LowTide.Today && LowTide.Clock >= 900);
                sb.Append($"Day {e.Item1}: {e.Item2} meth, {e.Item3} coke - ${e.Item4:N0} - {(paid ? "cash ready / collected" : $"pays day {e.Item1 + 2} 09:00")}\n");
            }
            return n == 0 ? "Nothing shipped yet." : sb.ToString();
        }

        static bool nearManifest;

        static void NearPanels()
        {
            Player me = Player.Local;
            nearManifest = false;
            if (me == null || S.export < 2) return;
            // The panel opens within 2.2 units of the manifest point or 1.6 units of the cash
            // table, for export partners only.
            nearManifest = (me.transform.position - Util.FromBlender(ManifestB)).sqrMagnitude < 2.2f * 2.2f
                || (me.transform.position - Util.FromBlender(CashB)).sqrMagnitude < 1.6f * 1.6f;
        }

        static GUIStyle panelS;

        public static void OnGUI()
        {
            if (nearManifest && !LowTide.Talking)
            {
                // The style is built on the first draw, inside OnGUI, and reused after that; the
                // panel is hidden during conversations.
                panelS ??= new GUIStyle(UnityEngine.GUI.skin.box) { fontSize = 17, alignment = TextAnchor.UpperLeft, wordWrap = true };
                panelS.normal.textColor = Color.white;
                float w = 560f, h = 250f;
                // The box sits 30 pixels from the right edge and 120 from the top.
                UnityEngine.GUI.Box(new Rect(Screen.width - w - 30f, 120f, w, h),
                    "<b>Shipment manifest</b> (latest seven boats)\n\n" + Manifest() +
                    $"\nOn the table now: ${S.cashReady:N0}" + (S.payA > 0.5f ? $"; next cash ${S.payA:N0} on day {S.payADay}" : ""),
                    panelS);
            }
        }

        public static void Clear()
        {
            // Quest objects are destroyed and references and strings reset; the persistent state
            // in S is left as it is.
            foreach (var q in new[] { qBig, qChange, qKeep })
                if (q != null) UnityEngine.Object.Destroy(q.gameObject);
            ChallengeOn = false;
            Cash = null;
            Stock = null;
            board = null;
            qKeep = qChange = qBig = null;
            Report = "";
            Last = "";
            ChallengeReport = "";
            LastDispatch = "";
        }

        /// <summary>Where each crew member stands to watch the challenge, in Blender coordinates.</summary>
        static readonly Dictionary<string, Vector3> SpectatorB = new Dictionary<string, Vector3>
        {
            { "Slip", new Vector3(12.10274f, 373.31274f, -3.65f) },
            { "Rook", new Vector3(11.66617f, 371.56647f, -3.65f) },
            { "Spanner", new Vector3(10.89006f, 369.4928f, -3.65f) },
            { "Mooring", new Vector3(5.77256f, 374.99835f, -3.65f) },
            { "Buoy", new Vector3(5.0692f, 372.18494f, -3.65f) },
            { "Pitch", new Vector3(8.01601f, 369.5413f, -3.65f) },
        };
        /// <summary>
        /// Summary of the latest boat, written by Dispatch and reset by Clear.
        /// </summary>
        public static string LastDispatch = "";

        /// <summary>
        /// The prefix on the game's NPC damage. In the challenge Ballast takes 2.5 times less; any
        /// other blow to a Low Tide member is one the club sees (Gangs.Hurt).
        /// </summary>
        public static void OnDamage(NPCHealth health, ref float damage, ref bool isLethal)
        {
            // Only living Low Tide members are handled; any other NPC's damage passes through
            // unchanged.
            if (health == null || health.IsDead) return;
            IslandNpcs.Rec hurt = null;
            foreach (var r in Gangs.Members("lowtide")) if (r.npc != null && r.npc.Health == health) { hurt = r; break; }
            if (hurt == null) return;
            // Guests go by the shared flag, as AllowFire does.
            if ((ChallengeOn || S.challengeOn && !Coop.IsHost) && ReferenceEquals(hurt, Ballast())) { damage /= 2.5f; return; }
            // The hit counts as lethal only when the game marks it lethal and it meets or exceeds
            // the member's remaining health.
            Gangs.Hurt(hurt, isLethal && damage >= health.Health);
        }
    }
}
