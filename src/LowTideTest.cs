/*
 * Drives Low Tide's island storyline from start to finish as one Unity coroutine and reports each
 * step through Util.R as a PASS or FAIL line, with screenshots along the way. Run waits for the
 * island and its NPCs, then works through Sal's lead, Ballast's conversation, one mailbox order
 * delivered and paid, a hostile check and the save files. In the middle it hands off to Export,
 * which plays the export storyline. Game time is moved forward by setting LowTide.DayOffset,
 * Scamazon.DayOfWeekOffset and the clock, so each step relies on the state that the earlier steps
 * left in LowTide.S and in the quests. Run puts both day offsets back to zero when it ends.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Breakwater;

// End-to-end check of Low Tide's business on the island, each step reported as a PASS or FAIL line.
public static class LowTideTest {
    /// <summary>
    /// Places the player at eye and turns them toward at on the horizontal plane only. If at is
    /// straight above or below eye, the flattened direction is almost zero, so the player faces
    /// Vector3.forward instead. A failed teleport is ignored, and later checks will then fail on
    /// their own.
    /// </summary>
    static void Tp(Vector3 eye, Vector3 at) {
        var f = at - eye; f.y = 0f;
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(eye, Quaternion.LookRotation(f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward), true); } catch { }
    }

    /// <summary>
    /// Formats a quest for the report as its title and state, followed by each entry's title and
    /// state. A null quest gives "null", so report lines can still be built when a lookup found
    /// nothing.
    /// </summary>
    static string Q(Quest q) {
        if (q == null) return "null";
        var s = new System.Text.StringBuilder($"'{q.title}' {q.State}:");
        try { foreach (var e in q.Entries) s.Append($" [{e.EntryTitle}: {e.State}]"); } catch { }
        return s.ToString();
    }

    // Fills a container with packages of a product until the units are in, at most 20 to a stack.
    static void Put(StorageEntity st, Il2CppScheduleOne.Product.ProductDefinition def, int units) {
        int put = 0;
        while (put < units) {
            var pkg = def.GetDefaultInstance(1).TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
            if (pkg == null) break;
            // Packages per stack are the units still needed divided by units per package, rounded
            // up, with at most 20. For example, 60 units at 5 per package gives (60+4)/5 = 12
            // packages in one stack. At 1 per package it gives stacks of 20, 20 and 20. An Amount
            // of 0 or less is counted as 1, so the loop always moves forward.
            int per = Math.Max(1, pkg.Amount), q = Math.Min(20, (units - put + per - 1) / per);
            pkg.SetQuantity(q);
            st.InsertItem(pkg);
            put += q * per;
        }
    }

    /// <summary>
    /// Counts product units across a container's slots as units per package times stack quantity.
    /// Slots that are empty or hold anything other than a product are skipped, so an empty
    /// container gives 0.
    /// </summary>
    static int Units(StorageEntity st) {
        int n = 0;
        foreach (var slot in st.ItemSlots) {
            var pkg = slot?.ItemInstance?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
            if (pkg != null) n += Math.Max(1, pkg.Amount) * slot.Quantity;
        }
        return n;
    }

    /// <summary>
    /// Returns the first Low Tide member whose name contains part, or null if none does.
    /// </summary>
    static IslandNpcs.Rec Mc(string part) {
        foreach (var r in Gangs.Members("lowtide")) if (r.Name.Contains(part)) return r;
        return null;
    }

    // Walks up to a Low Tide member, opens the conversation, skips to the choices and picks.
    static IEnumerator Talk(string who, Action pick) {
        // If the member is missing, this reports a FAIL and ends only this coroutine, so the
        // caller keeps going and its own checks then fail.
        var r = Mc(who);
        if (r == null) { Util.R("FAIL no " + who); yield break; }
        var tp = r.go.transform.position;
        // Stands the player 1.6 m in front of the member, facing them, so they are in range to
        // talk. The 2 s wait lets the teleport settle before the conversation opens.
        Tp(tp + r.go.transform.forward * 1.6f + Vector3.up * 0.1f, tp);
        yield return Util.Wait(2f);
        LowTide.StartConversation(r);
        yield return Util.Wait(0.5f);
        LowTide.SkipLines();
        // pick may be null. Callers that pass null make their choice themselves after Talk
        // returns.
        pick?.Invoke();
    }

    public static IEnumerator Run() {
        var t0 = Time.realtimeSinceStartup;
        if (Island.Root == null) {
            yield return Island.Load();
        }
        // Polls once a second until the island is loaded and its NPCs are ready, and gives up
        // after 400 s counted from t0. After a timeout the run carries on, and the checks that
        // need the island fail.
        for (; ; ) { if (Island.Root != null && !Island.Loading && IslandNpcs.Ready) break; if (Time.realtimeSinceStartup - t0 >= 400f) break; yield return Util.Wait(1f); }
        yield return Util.Wait(8f);
        Util.R(LowTide.Report);
        Util.R(LowTide.SnapReport);
        int m, n;
        var net = Graffiti.NetCheck(out m, out n);
        // Passes only when NetCheck found at least one item and every one it found was good (n
        // equals m). Finding nothing counts as a failure.
        Util.R((m > 0 && n == m ? "PASS" : "FAIL") + " " + net);
        var qSal = LowTide.QuestMeet;
        var qRun = LowTide.QuestBusiness;
        // The business quest is expected to have exactly three entries. Later checks read
        // Entries[1] and Entries[2] by index.
        Util.R((qSal != null && qRun != null && qRun.Entries.Count == 3 ? "PASS" : "FAIL")
            + $" quests made from the game's own: {Q(qSal)} | {Q(qRun)}");
        // The mailbox, where the order is delivered and the cash is paid.
        Util.R((LowTide.Mailbox != null && LowTide.Mailbox.Storage != null ? "PASS" : "FAIL")
            + $" Low Tide's mailbox: {(LowTide.Mailbox != null ? Util.V(LowTide.Mailbox.transform.position) : "none")}, storage '{LowTide.Mailbox?.Storage?.StorageEntityName}', slots {LowTide.Mailbox?.Storage?.ItemSlots?.Count}");
        // Takes two screenshots of the mailbox, one from 6 m along +z and one from the side.
        if (LowTide.Mailbox != null) {
            var mp = LowTide.Mailbox.transform.position;
            Tp(mp + new Vector3(0, 0.2f, 6f), mp);
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("lowtide-mailbox");
            Tp(mp + new Vector3(3.5f, 0.2f, 4f), mp);
            yield return Util.Wait(2f);
            yield return Util.ScreenShot("lowtide-mailbox-side");
        }
        // The first island sale brings Sal's lead.
        LowTide.OnIslandSale();
        yield return Util.Wait(1.5f);
        // qSal must already exist and be Active after the sale. LowTide.Last adds the module's
        // latest message to the report.
        Util.R((LowTide.S.led && qSal != null && qSal.State == EQuestState.Active ? "PASS" : "FAIL")
            + $" Sal's lead after the first island sale: {Q(qSal)}; {LowTide.Last}");
        PeopleTest.Clock(2130);
        yield return Util.Wait(25f);

        // Ballast's conversation: business, then Slip's order.
        IslandNpcs.Rec ballast = null;
        // Unlike Mc, this loop keeps the last matching member instead of the first.
        foreach (var r in Gangs.Members("lowtide")) if (r.Name.Contains("Ballast")) ballast = r;
        if (ballast == null) { Util.R("FAIL no Ballast"); yield break; }
        var bp = ballast.go.transform.position;
        Tp(bp + ballast.go.transform.forward * 1.6f + Vector3.up * 0.1f, bp);
        yield return Util.Wait(2f);
        // Checks the talk prompt from proximity alone, before any conversation is started.
        Util.R((LowTide.NearName != null && LowTide.NearName.Contains("Ballast") ? "PASS" : "FAIL")
            + $" the talk prompt next to Ballast: '{LowTide.NearName}'");
        LowTide.StartConversation(ballast);
        yield return Util.Wait(1f);
        yield return Util.ScreenShot("lowtide-ballast-talk");
        LowTide.SkipLines();
        yield return Util.Wait(0.5f);
        yield return Util.ScreenShot("lowtide-answers");
        // Choice counts are read after SkipLines, once the answers are showing. Pick(2) picks the
        // business answer, Pick(0) accepts the offer, and the last Pick(0) closes the order. The
        // test expects 4 answers and 3 offer choices.
        var answers = LowTide.ChoiceCount;
        LowTide.Pick(2);
        LowTide.SkipLines();
        yield return Util.Wait(0.5f);
        var offered = LowTide.ChoiceCount;
        yield return Util.ScreenShot("lowtide-offer");
        LowTide.Pick(0);
        LowTide.SkipLines();
        yield return Util.Wait(0.5f);
        LowTide.Pick(0);
        yield return Util.Wait(1.5f);
        // qSal and qRun are read here without a null check. The quest check above them only
        // reported a FAIL and did not stop the run.
        Util.R((answers == 4 && offered == 3 && LowTide.S.order == "open" && qSal.State == EQuestState.Completed && qRun.State == EQuestState.Active ? "PASS" : "FAIL")
            + $" Ballast's conversation, business, Slip's order accepted: answers {answers}, offer choices {offered}, order {LowTide.S.qty} x {LowTide.S.drug} for ${LowTide.S.pay:N0}, due day {LowTide.S.dueDay}; {Q(qSal)} | {Q(qRun)}");

        // The delivery, in the mailbox.
        // The export further down takes meth, whatever Slip's order is for.
        Il2CppScheduleOne.Product.ProductDefinition prod = null, meth = null;
        // Any drug other than "meth" is treated as cocaine. meth is looked up separately because
        // Export always ships meth.
        var want = LowTide.S.drug == "meth"
            ? Il2CppScheduleOne.Product.EDrugType.Methamphetamine : Il2CppScheduleOne.Product.EDrugType.Cocaine;
        foreach (var p in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Product.ProductDefinition>()) {
            try {
                // Keeps the first definition of each wanted type. Definitions that throw while
                // being read are skipped.
                if (p != null && p.DrugType == want && prod == null) prod = p;
                if (p != null && p.DrugType == Il2CppScheduleOne.Product.EDrugType.Methamphetamine && meth == null) meth = p;
            } catch { }
        }
        if (prod == null) { Util.R($"FAIL no product definition of {LowTide.S.drug}"); yield break; }
        int put = 0;
        try {
            while (put < LowTide.S.qty) {
                var pkg = prod.GetDefaultInstance(1).TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                if (pkg == null) break;
                // Fills the mailbox the same way Put does, but with at most 10 packages per stack.
                // Exceptions are reported as a plain "insert:" line, and the check below then
                // shows what was counted.
                int per = Math.Max(1, pkg.Amount), q = Math.Min(10, (LowTide.S.qty - put + per - 1) / per);
                pkg.SetQuantity(q);
                LowTide.Mailbox.Storage.InsertItem(pkg);
                put += q * per;
            }
        } catch (Exception e) { Util.R("insert: " + e.Message); }
        // The false argument is passed to Delivered as shown here. The check then expects the
        // order to be "delivered" and the second entry of the business quest to be Active.
        var counted = LowTide.Delivered(LowTide.S.drug, LowTide.S.qty, false);
        yield return Util.Wait(3f);
        Util.R((LowTide.S.order == "delivered" && qRun.Entries[1].State == EQuestState.Active ? "PASS" : "FAIL")
            + $" delivery: {put} units of '{prod.Name}' put in, {counted} counted, order {LowTide.S.order}; {Q(qRun)}; {LowTide.Last}");

        // The cash the next morning, and the first order done.
        LowTide.DayOffset = 1;
        PeopleTest.Clock(800);
        yield return Util.Wait(3f);
        var gotCash = false;
        foreach (var slot in LowTide.Mailbox.Storage.ItemSlots)
            if (slot?.ItemInstance?.TryCast<Il2CppScheduleOne.ItemFramework.CashInstance>() != null) gotCash = true;
        Util.R((LowTide.S.order == "paid" && gotCash && qRun.Entries[2].State == EQuestState.Active ? "PASS" : "FAIL")
            + $" payment in the mailbox the next morning: cash {gotCash}, order {LowTide.S.order}; {Q(qRun)}; {LowTide.Last}");
        // Emptying the mailbox stands in for the player collecting the cash. After that, the order
        // is expected to be cleared, the streak to be 1 and the business quest to be Completed.
        try { LowTide.Mailbox.Storage.ClearContents(); } catch { }
        yield return Util.Wait(3f);
        Util.R((LowTide.S.order == "" && LowTide.S.streak == 1 && qRun.State == EQuestState.Completed ? "PASS" : "FAIL")
            + $" payment collected: streak {LowTide.S.streak}/5, orders {LowTide.S.orders}; {Q(qRun)}; {LowTide.Last}");

        // With the stance flipped hostile the crew comes for the player.
        var stanceBefore = LowTide.S.stance;
        LowTide.S.stance = "hostile";
        PeopleTest.Clock(1600);
        yield return Util.Wait(25f);
        IslandNpcs.Rec member = null;
        foreach (var r in Gangs.Members("lowtide")) { member = r; break; }
        var memberPos = member.go.transform.position;
        // Puts the player 8 m in front of the first member, facing them, so the crew can see the
        // player.
        Tp(memberPos + member.go.transform.forward * 8f + Vector3.up * 0.1f, memberPos);
        yield return Util.Wait(4f);
        var inFight = 0;
        foreach (var r in Gangs.Members("lowtide"))
            try { if ((r.npc.Behaviour.activeBehaviour?.Name ?? "").Contains("Combat")) inFight++; } catch { }
        // Members count as fighting when the name of their active behaviour contains "Combat". The
        // test accepts one to three fighters, and the report names 3 as the cap.
        Util.R((inFight >= 1 && inFight <= 3 ? "PASS" : "FAIL")
            + $" a hostile club comes for the player on sight: {inFight} in combat (cap 3); {Gangs.Incident}");
        // Stops every member's combat before the stance is restored, so no fight carries on into
        // the export steps.
        foreach (var r in Gangs.Members("lowtide"))
            try { r.npc.Behaviour.CombatBehaviour.Deactivate(); } catch { }
        LowTide.S.stance = stanceBefore;

        // The export business.
        yield return Export(meth);

        // Low Tide's record and the export container must reach the game's own save files.
        try { SaveManager.Instance.Save(); } catch (Exception e) { Util.R("FAIL save: " + e.Message); }
        t0 = Time.realtimeSinceStartup;
        yield return Util.Wait(2f);
        while (SaveManager.Instance.IsSaving && Time.realtimeSinceStartup - t0 < 30f) yield return Util.Wait(0.5f);
        yield return Util.Wait(2f);
        var saves = LoadManager.Instance.LoadedGameFolderPath;
        var vp = System.IO.Path.Combine(saves, "Variables.json");
        var vars = System.IO.File.Exists(vp) ? System.IO.File.ReadAllText(vp) : "";
        var right = vars.Contains("Breakwater_LT_streak") && vars.Contains("Breakwater_LT_leader");
        // Variables.json must contain both Low Tide keys and must have been written within the
        // last 60 s. A file left over from an earlier save fails this check.
        Util.R((right && (DateTime.Now - System.IO.File.GetLastWriteTime(vp)).TotalSeconds < 60 ? "PASS" : "FAIL")
            + $" Low Tide's record saved in the game's own save (Variables.json: {right})");
        var wp = System.IO.Path.Combine(saves, "WorldStorageEntities.json");
        var world = System.IO.File.Exists(wp) ? System.IO.File.ReadAllText(wp) : "";
        var expGuid = LowTide.GuidOf("export-stock:storage");
        // The container's GUID from GuidOf must appear in WorldStorageEntities.json. Whether the
        // mailbox's GUID appears is only shown in the report and does not affect the result.
        Util.R((world.Contains(expGuid) ? "PASS" : "FAIL")
            + $" the game's own storage save keeps the export container's leftover stock ({world.Contains(expGuid)}); the (empty) mailbox listed: {world.Contains(LowTide.GuidOf("mailbox:storage"))}");
        // Back to day zero for whatever runs next in this save.
        LowTide.DayOffset = 0;
        Scamazon.DayOfWeekOffset = 0;
    }

    // The export business step by step: the invitation, the partner, the first load and its
    // payment, the potential, the challenge, its forfeit and rematch, and the last quest.
    static IEnumerator Export(Il2CppScheduleOne.Product.ProductDefinition meth) {
        var s = LowTide.S;
        // Starting the streak at 4 means the next paid order is the fifth in a row, which should
        // bring Slip's invitation.
        s.streak = 4;
        s.stance = "business";
        // The fifth order, delivered to the mailbox.
        LowTide.AcceptOrder("meth", 10, 350f);
        Put(LowTide.Mailbox.Storage, meth, 10);
        yield return Util.Wait(3f);

        // Each step moves the day forward relative to the current offset, which Run has already
        // set to 1.
        LowTide.DayOffset++;
        PeopleTest.Clock(800);
        yield return Util.Wait(3f);
        try { LowTide.Mailbox.Storage.ClearContents(); } catch { }
        yield return Util.Wait(3f);
        var qEx = LowTideExport.QuestBig;
        // Checks that the streak reached 5, export moved to stage 1 and QuestBig is Active.
        Util.R((s.export == 1 && s.streak == 5 && qEx != null && qEx.State == EQuestState.Active ? "PASS" : "FAIL")
            + $" five orders in a row: Slip's invitation, '{qEx?.title}' {qEx?.State}; export {s.export}; {LowTide.Last}");
        PeopleTest.Clock(1000);
        yield return Util.Wait(25f);

        // Mooring at the dock office becomes the export partner.
        var mooring = Mc("Mooring");
        // Mooring's distance to her spot at the dock office, which is given in Blender coordinates
        // and converted. The check needs her within 4 m, and -1 means she was not found.
        var nearSlot = mooring != null ? (mooring.go.transform.position - Util.FromBlender(new Vector3(61.2f, 340.8f, -4.3f))).magnitude : -1f;
        yield return Talk("Mooring", null);
        yield return Util.ScreenShot("lowtide-mooring");
        var nearOffice = LowTide.NearName != null && LowTide.NearName.Contains("Mooring");
        LowTide.Pick(0);
        yield return Util.Wait(1.5f);
        // Picking choice 0 makes Mooring the partner. The test expects export stage 2 and the
        // quest's second entry to be Active.
        Util.R((s.export == 2 && nearSlot >= 0 && nearSlot < 4 && qEx.Entries[1].State == EQuestState.Active ? "PASS" : "FAIL")
            + $" Mooring at the dock office ({nearSlot:F1} m from her spot, talk prompt {nearOffice}): export partner {s.export == 2}; {Q(qEx)}");

        // The outgoing load goes into the export container.
        var exStock = LowTideExport.Stock?.Storage;
        if (exStock == null) { Util.R("FAIL no export container"); yield break; }
        // Loads 60 units into the container. After the boat, the check expects 50 shipped and 10
        // left behind.
        Put(exStock, meth, 60);
        yield return Util.Wait(1f);
        var cpos = exStock.transform.position;
        // The camera offset is given in Blender axes and converted, then raised 0.3 m.
        Tp(cpos + Util.FromBlender(new Vector3(0f, 2.4f, 0f)) + Vector3.up * 0.3f, cpos);
        yield return Util.Wait(2.5f);
        yield return Util.ScreenShot("lowtide-export-container");

        // The whiteboard wall inside the office.
        Tp(Util.FromBlender(new Vector3(64.8f, 341.4f, -4.3f)) + Vector3.up * 0.2f, Util.FromBlender(new Vector3(64.8f, 338.5f, -3f)));
        yield return Util.Wait(2f);
        yield return Util.ScreenShot("lowtide-whiteboard");

        // The boat, then the payment two days later.
        var dow = Scamazon.DayOfWeek;
        // Sets the offset that brings DayOfWeek round to 0, which the report calls the Monday
        // boat. For example, a current day of 5 gives (7-5)%7 = 2, and day 0 gives 0.
        Scamazon.DayOfWeekOffset = (7 - dow) % 7;
        PeopleTest.Clock(1205);
        yield return Util.Wait(3f);
        var left = Units(exStock);
        // The boat should ship 50 of the 60 units, set a payment amount in payA and move the
        // tutorial to stage 2.
        Util.R((s.shipments == 1 && s.methShipped == 50 && left == 10 && s.payA > 0 && s.tutorial == 2 ? "PASS" : "FAIL")
            + $" Monday boat: {LowTideExport.LastDispatch}; left in the container {left}; credit meth {s.methCredit:F0}; {Q(qEx)}");
        // Moving both offsets two more days gives the Wednesday on which cash is expected on the
        // office table.
        LowTide.DayOffset += 2;
        Scamazon.DayOfWeekOffset += 2;
        PeopleTest.Clock(930);
        yield return Util.Wait(3f);
        // The pending cash is read before the table is cleared, so the check can show both that
        // cash was there and that it was collected.
        var pend = s.cashReady;
        var cp = LowTideExport.Cash.Storage.transform.position;
        Tp(cp + Util.FromBlender(new Vector3(0f, 1.6f, 0f)) + Vector3.up * 0.3f, cp);
        yield return Util.Wait(2.5f);
        yield return Util.ScreenShot("lowtide-cash-table");
        try { LowTideExport.Cash.Storage.ClearContents(); } catch { }
        yield return Util.Wait(3f);
        Util.R((pend > 0 && s.cashReady < 0.5f && s.tutorial == 3 && qEx.State == EQuestState.Completed ? "PASS" : "FAIL")
            + $" payment: ${pend:N0} on the office table on Wednesday (50% of value), collected; {Q(qEx)}; manifest: {LowTideExport.Manifest().Replace("\n", " | ")}");

        // A combined potential high enough for Ballast's text.
        s.methCredit = 3100f; s.cokeCredit = 100f;
        yield return Util.Wait(2f);
        Util.R((s.eligibleSent && LowTideExport.Eligible ? "PASS" : "FAIL")
            + $" 75% combined potential ({LowTideExport.Potential:P0}): Ballast's text sent {s.eligibleSent}; meth {LowTideExport.Allowance(s.methCredit)} a boat, coke {LowTideExport.Allowance(s.cokeCredit)}");

        // A challenge started and accepted, then left: a forfeit with a week's lock.
        PeopleTest.Clock(2130);
        yield return Util.Wait(20f);
        int offered = 0;
        // Inside Talk, the number of choices is recorded and then three choices are picked to
        // start and accept the challenge. The test expects 2 choices.
        yield return Talk("Ballast", () => {
            offered = LowTide.ChoiceCount;
            LowTide.Pick(0); LowTide.SkipLines(); LowTide.Pick(0); LowTide.SkipLines(); LowTide.Pick(0);
        });
        yield return Util.Wait(6f);
        yield return Util.ScreenShot("lowtide-challenge-yard");
        var ballast = Mc("Ballast");
        var bstate = "";
        try { bstate = ballast.npc.Behaviour.activeBehaviour?.Name ?? ""; } catch { }
        var crewFighting = 0;
        foreach (var r in Gangs.Members("lowtide"))
            if (r != ballast) try { if ((r.npc.Behaviour.activeBehaviour?.Name ?? "").Contains("Combat")) crewFighting++; } catch { }
        // The challenge passes as a one-on-one fight only if Ballast is in combat and no other
        // member is.
        Util.R((LowTideExport.ChallengeOn && bstate.Contains("Combat") && crewFighting == 0 && offered == 2 ? "PASS" : "FAIL")
            + $" the challenge begins: Ballast '{bstate}', crew fighting {crewFighting}; {LowTideExport.ChallengeReport}");
        var yardC = Util.FromBlender(new Vector3(8.39f, 372.28f, -3.55f));
        // Moving the player 40 m along x from the yard centre takes them out of the yard. The 14 s
        // wait gives the forfeit time to register.
        Tp(yardC + new Vector3(40f, 0.5f, 0f), yardC);
        yield return Util.Wait(14f);
        // A forfeit should clear leadership, lock the rematch until seven days from today, set the
        // penalty and lower the boat allowance for 3100 credit to 900.
        Util.R((!LowTideExport.ChallengeOn && !s.leader && s.lockUntilDay == LowTide.Today + 7 && LowTideExport.Penalty && LowTideExport.Allowance(3100f) == 900 ? "PASS" : "FAIL")
            + $" leaving the yard forfeits: {LowTideExport.ChallengeReport}; rematch from day {s.lockUntilDay}, boat room now {LowTideExport.Allowance(3100f)} (was 1,000)");

        // The rematch a week later: Ballast beaten.
        LowTide.DayOffset += 7; Scamazon.DayOffset = 0;
        yield return Util.Wait(2f);
        yield return Talk("Ballast", () => { LowTide.Pick(0); LowTide.SkipLines(); LowTide.Pick(0); });
        yield return Util.Wait(5f);
        var rematchOn = LowTideExport.ChallengeOn;
        // A 40-point blow must leave more than 75 health, which the report puts down to Ballast
        // being 2.5 times tougher in the rematch. The 500-point blow then kills him.
        try { ballast.npc.Health.TakeDamage(40f, true); } catch { }
        float hpLeft = 0f;
        try { hpLeft = ballast.npc.Health.Health; } catch { }
        try { ballast.npc.Health.TakeDamage(500f, true); } catch { }
        yield return Util.Wait(4f);
        var qChange = LowTideExport.QuestChange;
        var qKeep = LowTideExport.QuestKeep;
        // Winning should make the player leader, complete the change quest and leave the keep
        // quest Active.
        Util.R((rematchOn && hpLeft > 75f && s.leader && !LowTideExport.ChallengeOn && qChange != null && qChange.State == EQuestState.Completed && qKeep != null && qKeep.State == EQuestState.Active ? "PASS" : "FAIL")
            + $" the rematch: a 40 blow leaves Ballast at {hpLeft:F0} (2.5x tougher), then he dies: leader {s.leader}; {Q(qChange)} | {Q(qKeep)}; {LowTideExport.ChallengeReport}");
        yield return Util.ScreenShot("lowtide-challenge-won");

        // And the last quest, finished at Mooring.
        PeopleTest.Clock(1000);
        yield return Util.Wait(25f);
        yield return Talk("Mooring", null);
        LowTide.Pick(0);
        yield return Util.Wait(1.5f);
        var ballastGone = ballast != null && !ballast.go.activeSelf;
        var died = false; try { died = ballast.npc.Health.IsDead; } catch { }
        // Finishing with Mooring should set keepMoving to 2, complete the keep quest and give a
        // pay rate of 0.85. Ballast must also be dead or inactive in the world.
        Util.R((s.keepMoving == 2 && qKeep.State == EQuestState.Completed && Mathf.Abs(LowTideExport.Rate - 0.85f) < 0.001f && (ballastGone || died) ? "PASS" : "FAIL")
            + $" Keep It Moving: {Q(qKeep)}; pay rate {LowTideExport.Rate:P0}; Ballast dead {died} / gone from the world {ballastGone}");
    }
}
