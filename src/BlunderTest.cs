/*
 * Runs the Blunder Misfits office test as a coroutine that writes each PASS, FAIL or INFO line
 * through Util.R. Run waits for the island and its NPCs, then branches on the configured phase.
 * Phase 2 only checks the reloaded company. Any other phase runs the network check, an arithmetic
 * check on fresh BlunderModel objects, and then InGame. InGame is one ordered script in which each
 * step relies on state the step before left behind: Blunder.M exists only after the purchase, and
 * the payout and save checks expect the single growth tranche made by the completed laundering.
 */
using System.Collections;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;
namespace Breakwater;

/// <summary>
/// Phase 1 of Blunder Misfits: checks the company model, buys the office through the
/// estate agent, opens the company terminal on the property's computer, launders through
/// the game's own screen, lets the morning payout come in, looks at the staff at their
/// desks and around the office, then saves. Phase 2 checks the company after a reload.
/// </summary>
public static class BlunderTest
{
    /// <summary>
    /// Any value other than "2", including the default "1", runs phase 1.
    /// </summary>
    static string Phase => AutoTest.Cfg("phase", "1");

    const string Pass = "PASS";
    const string Fail = "FAIL";

    public static IEnumerator Run()
    {
        // Waits at most 400 real seconds for the island to be loaded and idle with its NPCs ready.
        // After that it carries on anyway, so a slow load shows up as failed checks rather than a
        // hang.
        float t0 = Time.realtimeSinceStartup;
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) &&
               Time.realtimeSinceStartup - t0 < 400f)
            yield return Util.Wait(1f);
        yield return Util.Wait(5f);
        Util.R("phase " + Phase);
        Util.R(Properties.Report.Split('\n')[0]);
        Util.R(Blunder.Report);
        // Phase 2 skips the model check and the purchase, because it relies on the save that phase
        // 1 wrote.
        if (Phase == "2") { yield return Phase2(); yield break; }
        int items, whole;
        string net = Graffiti.NetCheck(out items, out whole);
        // Passes only when at least one item was checked and every one of them is whole.
        Util.R(((items > 0 && whole == items) ? Pass : Fail) + " " + net);
        ModelCheck();
        yield return InGame();
    }

    /// <summary>
    /// Simulates 56 days on a fresh model. Each day it reserves from an effectively unlimited $1e9
    /// at 100%, completes that reservation, then passes the day. Payouts are bucketed by week
    /// d/7+1, so days 0 to 6 fall in week 1 and days 49 to 55 in week 8. lvl[n] keeps the first day
    /// number (d+1) on which level n was seen, so the plan 14/21/28/35/42 means a level step every
    /// seven days after the first two weeks.
    /// </summary>
    static void ModelCheck()
    {
        var m = new BlunderModel { purchaseDay = 0, lastPaidDay = 0 };
        int[] lvl = new int[7]; lvl[1] = 0;
        float[] growth = new float[9];
        float spent = 0f;
        for (int d = 0; d < 8 * 7; d++)
        {
            var op = m.Reserve(d, 1e9f, 100f); spent += m.Complete(op);
            float paid = m.PassDay(d + 1);
            int wk = d / 7 + 1; if (wk <= 8) growth[wk] += paid;
            int lv = m.Level;
            // Only levels above 1 are recorded, and only the first time each is reached; a level
            // never reached stays 0, which fails the steps check.
            if (lvl[lv] == 0 && lv > 1) lvl[lv] = d + 1;
        }
        var payouts = new System.Text.StringBuilder();
        float wsum = 0f;
        for (int w = 1; w <= 8; w++) { wsum += growth[w]; payouts.Append($" w{w} ${growth[w]:N0}"); }
        bool steps = lvl[2] == 14 && lvl[3] == 21 && lvl[4] == 28 && lvl[5] == 35 && lvl[6] == 42;
        // Funding passes only when completed growth totals $40,000 and weekly revenue ends at
        // $100,000, each within $1.
        bool funded = Mathf.Abs(spent - 40000f) < 1f && Mathf.Abs(m.revenue - 100000f) < 1f;
        Util.R((steps && funded ? Pass : Fail)
            + $" company model fully funded: level days 2:{lvl[2]} 3:{lvl[3]} 4:{lvl[4]} 5:{lvl[5]} 6:{lvl[6]} (plan 14/21/28/35/42), growth spent ${spent:N0} (plan $40,000), revenue ${m.revenue:N0}/week; payouts{payouts}; 8 weeks ${wsum:N0} (plan $176,000); invested $165,000");

        // Unfunded: a long run comes out level 1, paying $1,143 a day: $8,000 a week.
        var u = new BlunderModel { purchaseDay = 0, lastPaidDay = 0 };
        for (int d = 0; d < 60; d++) u.PassDay(d + 1);
        // $8,000 a week is 8000/7 = $1,142.857 a day, and 60 days of that is $68,571.43, which is
        // the total compared here.
        Util.R((u.Level == 1 && Mathf.Abs(u.totalPaid - 68571.43f) < 1f ? Pass : Fail)
            + $" company model unfunded: level {u.Level} after 60 days, paid ${u.totalPaid:N0} ($1,143/day)");

        // Owner's lump sum at 100% reserves once for the day's work, not seven times.
        var lump = new BlunderModel { purchaseDay = 0, lastPaidDay = 0 }.Reserve(0, 1e6f, 100f);
        // One day of a $5,000 week is 5000/7 = $714.29, so anything under $715 shows a single day
        // was reserved; seven days would have reserved the full $5,000.
        Util.R((lump.reserved < 715f ? Pass : Fail) + $" company model lump sum: $1,000,000 at 100% on day 0 reserves ${lump.reserved:N0} (one day of a $5,000 week)");
    }

    static IEnumerator InGame()
    {
        var prop = Properties.Find("channel");
        if (prop == null) { Util.R(Fail + " the office is not a property"); yield break; }
        // TryCast yields null when the property is not a game Business, which ends the in-game
        // part after the report.
        var business = prop.prop.TryCast<Business>();
        Util.R((business != null ? Pass : Fail) + $" office is a native business: code {prop.code}, price ${prop.prop.Price:N0}, staff slots {prop.prop.EmployeeCapacity}, capacity ${business?.LaunderCapacity:N0}");
        // Everything after this reads and drives the business.
        if (business == null) yield break;

        var agent = UnityEngine.Object.FindObjectOfType<DialogueHandler_EstateAgent>();
        var realtor = PropertyTest.Realtor();
        // The account is topped up by the shortfall only, so it ends at exactly the price plus a
        // $1,000 margin. A failed top-up is swallowed, and the purchase check then reports the
        // result.
        float budget = prop.price + 1000f;
        float have = PropertyTest.Balance();
        if (have < budget)
        {
            // Only when the account falls short of the price and a margin.
            try { NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("Breakwater test funds", budget - have, 1f, "autotest"); }
            catch { }
        }
        yield return Util.Wait(1.5f);

        // The player is placed 1.6 units in front of the estate agent's NPC, or of the handler
        // when it has no NPC, and turned to face it before the purchase dialogue.
        var anchor = agent.NPC != null ? agent.NPC.transform : agent.transform;
        var spot = anchor.position + anchor.forward * 1.6f;
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(spot + Vector3.up * 0.2f, Quaternion.LookRotation(-anchor.forward)); }
        catch { }
        yield return Util.Wait(2.5f);
        yield return PropertyTest.Buy(agent, realtor, prop, "purchase a business");
        yield return Util.Wait(3f);

        // ----------------------------------------------------------- owned ---
        var m = Blunder.M;
        // Blunder.M is read only after the purchase; if it is still null, no later step has a
        // model to check.
        Util.R((m != null && business.IsOwned ? Pass : Fail) + $" company started: owned {business.IsOwned}, level {m?.Level}, revenue ${m?.revenue:N0}/week, capacity ${business.LaunderCapacity:N0} (plan $6,600), purchase day {m?.purchaseDay}");
        if (m == null) yield break;

        // -------------------------------------------------- the terminal ---
        var term = BlunderTerminal.UI;
        Util.R((BlunderTerminal.Root != null && BlunderTerminal.Root.activeSelf && term != null ? Pass : Fail)
            + $" {BlunderTerminal.Report}; shown after purchase {BlunderTerminal.Root?.activeSelf}");
        if (term == null) yield break;

        // The player stands at the computer facing its screen.
        var seat = term.cameraPosition.position - Vector3.up * 1f;
        var outward = -BlunderTerminal.Root.transform.forward; outward.y = 0f;
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(seat + Vector3.up * 0.05f, Quaternion.LookRotation(outward.normalized)); }
        catch { }
        yield return Util.Wait(3f);
        yield return Util.ScreenShot("blunder-terminal");

        // Use it: stock the account, open the game's own laundering screen, every tab, pay.
        try { NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(6000f, networkSync: false, visualizeChange: false); } catch { }
        yield return Util.Wait(1f);
        try { term.Open(); } catch (System.Exception e) { Util.R(Fail + " open: " + e.Message); }
        yield return Util.Wait(2.5f);
        Util.R((term.IsOpen ? Pass : Fail) + $" the laundering screen opens: open {term.IsOpen}, capacity label '{term.launderCapacityLabel?.text}'");
        yield return Util.ScreenShot("blunder-tab-laundering");
        // Shows tabs 1 to 3 for screenshots, then returns to tab 0 before the amount dialog.
        for (int t = 1; t <= 3; t++)
        {
            BlunderTerminal.ShowTab(t);
            yield return Util.Wait(1f);
            yield return Util.ScreenShot("blunder-tab-" + t);
        }
        BlunderTerminal.ShowTab(0);
        yield return Util.Wait(0.5f);

        // The game's own operation: 5,000 at 20%, through its amount dialog.
        float cash0 = Blunder.Cash;
        float online0 = PropertyTest.Balance();
        int ops0 = business.LaunderingOperations?.Count ?? 0;
        try { term.OpenAmountSelector(); } catch (System.Exception e) { Util.R("amount selector: " + e.Message); }
        yield return Util.Wait(1f);
        BlunderTerminal.SetPct(20);
        try { term.amountSlider.value = 5000f; } catch (System.Exception e) { Util.R("slider: " + e.Message); }
        yield return Util.Wait(1.5f);
        yield return Util.ScreenShot("blunder-new-operation");
        Util.R($"dialog: amount {term.selectedAmountToLaunder}, slider max {term.amountSlider.maxValue}, operations {BlunderTerminal.Pct}%");
        try { term.ConfirmAmount(); } catch (System.Exception e) { Util.R(Fail + " confirm: " + e.Message); }
        yield return Util.Wait(3f);
        try
        {
            var net = business.GetComponent<Il2CppFishNet.Object.NetworkObject>();
            Util.R($"INFO business after confirm: on the network {net.IsSpawned}, client side {net.IsClientInitialized}, server side {net.IsServerInitialized}, object id {net.ObjectId}, owned {business.IsOwned}, the screen's business is ours {term.Business != null && term.Business.Pointer == business.Pointer}, operations {business.LaunderingOperations?.Count}, launder total {business.currentLaunderTotal}");
        }
        catch (System.Exception e) { Util.R("INFO business: " + e.Message); }
        // The newest entry in m.ops is the model's side of this operation. At 20%, $5,000 would
        // reserve $1,000, but the check accepts only 700 to 715, the day-0 allowance of about
        // $714. Cash must also drop by exactly $5,000 and the game must gain exactly one
        // operation.
        var own = m.ops.Count > 0 ? m.ops[m.ops.Count - 1] : null;
        Util.R(((own != null && Mathf.Abs(cash0 - Blunder.Cash - 5000f) < 1f &&
                 (business.LaunderingOperations?.Count ?? 0) == ops0 + 1 &&
                 own.reserved > 700f && own.reserved < 715f) ? Pass : Fail)
            + $" laundered $5,000 through the game's screen at 20%: cash {cash0:N0} -> {Blunder.Cash:N0}, game operations {ops0} -> {business.LaunderingOperations?.Count}, reserved for operations ${own?.reserved:N2} (day 0 allows $714)");
        yield return Util.ScreenShot("blunder-after-confirm");
        try { term.OnClose(); } catch { }
        yield return Util.Wait(1.5f);

        // The business's own clock completes it the way the game counts laundering.
        try { business.MinsPass(1440); } catch (System.Exception e) { Util.R("MinsPass: " + e.Message); }
        yield return Util.Wait(3f);
        float online1 = PropertyTest.Balance();
        Util.R(((m.ops.Count == 0 && Mathf.Abs(m.totalGrowth - (own?.reserved ?? -1f)) < 0.01f &&
                 m.pending.Count == 1 && m.pending[0].matures == m.purchaseDay + 14) ? Pass : Fail)
            + $" laundering completed by the game: online {online0:N0} -> {online1:N0} (+5,000 clean - ${m.totalGrowth:N2} operations), growth tranche +${(m.pending.Count > 0 ? m.pending[0].add : 0f):N2}/week maturing day {(m.pending.Count > 0 ? m.pending[0].matures : -1)}");

        // --------------------------------------------------------- payday ---
        float paid0 = PropertyTest.Balance();
        // Moving the day forward by one triggers the morning payout: level 1 pays 8000/7 =
        // $1,142.86, and lastPaidDay must become the purchase day plus one.
        Blunder.DayOffset = 1;
        yield return Util.Wait(3f);
        float added = PropertyTest.Balance() - paid0;
        Util.R(((Mathf.Abs(added - 1142.8572f) < 1f) && m.lastPaidDay == m.purchaseDay + 1 ? Pass : Fail)
            + $" morning payout: +${added:N2} (plan $1,142.86 a day at level 1), paid up to day {m.lastPaidDay}");
        yield return Util.ScreenShot("blunder-morning");

        var daily = NetworkSingleton<DailySummary>.Instance;
        try { daily.Open(); } catch (System.Exception e) { Util.R("summary open: " + e.Message); }
        yield return Util.Wait(3f);
        Util.R((Blunder.SummaryText.StartsWith("Paper sales: +$") ? Pass : Fail) + $" the morning summary shows '{Blunder.SummaryText}'");
        yield return Util.ScreenShot("blunder-summary");
        try { daily.Close(); } catch { }
        yield return Util.Wait(2f);
        daily = null;

        // ------------------------------------------------------- the staff ---
        PeopleTest.Clock(1100);
        yield return Util.Wait(4f);
        int atLevel1 = IslandNpcs.StaffIn;
        float revenue0 = m.revenue;
        m.revenue = 100000f;            // the fully funded revenue: level 6
        yield return Util.Wait(24f);
        int funded = IslandNpcs.StaffIn;
        int seated = IslandNpcs.Count("office", IslandNpcs.Seated);
        Util.R((atLevel1 == 2 && funded == 14 ? Pass : Fail) + $" staff in the office: level 1 {atLevel1} (plan 2), level 6 {funded} (plan 14)");
        Util.R((seated >= 10 ? Pass : Fail) + $" staff sitting at their desks at 11:00: {seated} of 13 desks");
        Util.R("INFO seat heights above the floor (chair seat 0.47):" + IslandNpcs.HipHeights());
        // The floating-NPC audit: a figure with its feet on the floor has its hip and
        // shoulders above it; everyone standing still must read as sitting or standing.
        string gap = IslandNpcs.SurfaceCheck(out int below, out int total);
        Util.R((below == 0 && total > 0 ? Pass : Fail) + " character surfaces (everyone drawn, staff included): " + gap);
        // The bullpen point is the average of the listed staff seats. A zero seat means not found
        // and is left out; if none are found, the point stays at the origin.
        var bullpen = Vector3.zero; int desks = 0;
        foreach (var sit in new[] { "Jamie Halberd", "Dwain Shroot", "Felicity Vance", "Stanford Huxley",
                                    "Marla Palmer", "Riley Howard", "Clyde Bracken", "Trevor Flendell" })
        { var at = IslandNpcs.SeatOf(sit); if (at != Vector3.zero) { bullpen += at; desks++; } }
        if (desks > 0) bullpen /= desks;
        try { prop.sw?.SwitchOn(); } catch { }
        // Two level views: the bullpen from behind, and reception from in front of its desk.
        float yaw = IslandNpcs.SeatYaw("Penny Beasley") * Mathf.Deg2Rad;
        // The yaw is turned into a flat direction on the XZ plane, and the reception camera stands
        // 1.9 units along it from the seat.
        var seatDir = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
        var reception = IslandNpcs.SeatOf("Penny Beasley");
        foreach (var cam in new[] {
            ("blunder-staff-bullpen", bullpen + new Vector3(-4.5f, 0.05f, 2.5f)),
            ("blunder-staff-reception", reception + seatDir * 1.9f + Vector3.up * 0.05f) })
        {
            // The target is picked by the shot's name suffix and flattened, so the view stays
            // level.
            var to = (cam.Item1.EndsWith("bullpen") ? bullpen : reception) - cam.Item2;
            to.y = 0f;
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(cam.Item2, Quaternion.LookRotation(to.normalized)); }
            catch { }
            yield return Util.Wait(3f);
            yield return Util.ScreenShot(cam.Item1);
        }
        // The clock is set just before 12:55 and the player is returned to the bullpen view, so
        // the walk to the talks is seen as it starts.
        PeopleTest.Clock(1253);
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(bullpen + new Vector3(-4.5f, 0.05f, 2.5f), Quaternion.LookRotation((bullpen - (bullpen + new Vector3(-4.5f, 0f, 2.5f))).normalized)); }
        catch { }

        int walking = 0, talking = 0;
        float loopEnd = Time.realtimeSinceStartup + 45f;
        bool pictured = false;
        // Samples every half second for 45 seconds and keeps the peak counts of moving office
        // staff and conversing NPCs.
        while (Time.realtimeSinceStartup < loopEnd)
        {
            int moving = IslandNpcs.Count("office", IslandNpcs.Moving);
            walking = Mathf.Max(walking, moving);
            talking = Mathf.Max(talking, IslandNpcs.Conversing);
            // The expression is the time elapsed since the loop began; one screenshot is taken
            // once it passes 25 seconds.
            if (!pictured && Time.realtimeSinceStartup - loopEnd + 45f > 25f)
            {
                pictured = true;
                yield return Util.ScreenShot("blunder-staff-talking");
            }
            yield return Util.Wait(0.5f);
        }
        Util.R((walking > 0 ? Pass : Fail) + $" office life: staff walking to a talk after 12:55, up to {walking} at once; in the game's own conversation at once: {talking} ({IslandNpcs.TalkPlaces} talks for two planned)");
        Util.R("INFO staff:" + IslandNpcs.Detail());

        // -------------------------------------------- save and reload ------
        m.revenue = revenue0;
        yield return Util.Wait(1.5f);
        try { Singleton<SaveManager>.Instance.Save(); }
        catch (System.Exception e) { Util.R(Fail + " save: " + e.Message); }
        float tSave = Time.realtimeSinceStartup;
        yield return Util.Wait(2f);   // let the manager flip its own saving flag first
        // Waits up to 30 seconds for the saving flag to clear, then gives the file a moment to
        // settle.
        while (Singleton<SaveManager>.Instance.IsSaving && Time.realtimeSinceStartup - tSave < 30f)
            yield return Util.Wait(0.5f);
        yield return Util.Wait(2f);
        string folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
        string path = System.IO.Path.Combine(folder, "Variables.json");
        // A missing file reads as an empty string, which fails both key checks.
        string all = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
        bool kept = all.Contains("Breakwater_BM_revenue") && all.Contains("Breakwater_BM_p0add");
        // Also requires the file to have been written in the last 60 seconds, so an old save with
        // the same keys fails.
        Util.R((kept && (System.DateTime.Now - System.IO.File.GetLastWriteTime(path)).TotalSeconds < 60 ? Pass : Fail)
            + $" company saved in the game's own save (Variables.json has the Blunder Misfits record: {kept})");
        // The day offset is reset only after the save, so the saved record already includes the
        // day-1 payout.
        Blunder.DayOffset = 0;

    }

    /// <summary>
    /// Checks the reloaded state against what phase 1 saved: owned, growth above $700, one pending
    /// tranche, paid up to the day after purchase, and the $6,600 capacity.
    /// </summary>
    static IEnumerator Phase2()
    {
        // The reloaded company must match what phase 1 left in the save.
        yield return Util.Wait(3f);
        var biz = Properties.Find("channel")?.prop?.TryCast<Business>();
        var m = Blunder.M;
        Util.R((biz != null && biz.IsOwned && m != null && m.totalGrowth > 700f && m.pending.Count == 1 && m.lastPaidDay == m.purchaseDay + 1 && Mathf.Abs(biz.LaunderCapacity - 6600f) < 1f ? Pass : Fail)
            + $" after a fresh start: owned {biz?.IsOwned}, level {m?.Level}, growth spent ${m?.totalGrowth:N2}, tranches {m?.pending.Count}, paid up to day {m?.lastPaidDay}, capacity ${biz?.LaunderCapacity:N0}");
    }
}
