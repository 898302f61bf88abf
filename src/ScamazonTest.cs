/*
 * Runs the company test as a coroutine, with the steps chosen by the configured phase. It waits
 * for the island and its NPCs, then phase 1 does three things. First it checks the company model
 * offline on throwaway ScamazonModel objects. Then it checks the crew's look and placement. Then
 * it drives the live game: buying the property, using the terminal, advancing days, the courier
 * delivery, the locker, and a save checked on disk. Each check writes one PASS or FAIL line
 * through Util.R. Phase 2 only checks the state a fresh save starts in. Several steps share global
 * switches: ScamazonModel.CountAllPaidDays, Scamazon.DayOffset and Scamazon.DayOfWeekOffset. They
 * are set and reset in a fixed order.
 */
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using static Breakwater.PropertyTest;

namespace Breakwater
{
    /// <summary>
    /// Automated test for the Scamazon company (phase 1): the company model, the crew, the native business and its
    /// purchase, the terminal and its fund buttons, the Scamazon section in the phone's Delivery shop, the paid and
    /// unpaid days, the courier, the cash locker and the save. Phase 2 (Phase2), in a fresh save: the company's
    /// state after the fresh start.
    /// </summary>
    public static class ScamazonTest
    {
        /// <summary>
        /// Read on every access, with "1" as the default when no phase is configured, so any value
        /// other than "2" runs phase 1.
        /// </summary>
        static string Phase => AutoTest.Cfg("phase", "1");

        /// <summary>
        /// Teleports the player to eye, facing at on the horizontal plane only. The vertical part
        /// of the direction is dropped so the camera does not tilt.
        /// </summary>
        static void Tp(Vector3 eye, Vector3 at)
        {
            // Points that are nearly straight above each other leave a near-zero direction, so
            // Vector3.forward is used instead of normalizing it. Any exception from the teleport
            // is swallowed, so a failed move only shows up in later checks.
            var f = at - eye; f.y = 0f;
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(eye, Quaternion.LookRotation(f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward), true); }
            catch { }
        }

        public static IEnumerator Run()
        {
            // The island may already be loaded, in which case the load is skipped. The poll then
            // gives up after 400 real seconds even if loading never finishes, and the test goes on
            // anyway.
            var t0 = Time.realtimeSinceStartup;
            if (Island.Root == null) yield return Island.Load();
            while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
            // A fixed settle time after the island reports ready, before anything is measured.
            yield return Util.Wait(5f);
            Util.R("phase " + Phase);
            Util.R(Scamazon.Report);
            // Phase 2 runs instead of every phase 1 step, not in addition to them.
            if (Phase == "2") { yield return Phase2(); yield break; }
            int on, want;
            var rest = Graffiti.NetCheck(out on, out want);
            // Passes only when at least one item is on and every wanted one is on, for example 12
            // of 12. Both 0 of 0 and 11 of 12 fail.
            Util.R((on > 0 && want == on ? "PASS" : "FAIL") + " " + rest);
            // The model check runs first because it is pure computation on new objects and does
            // not depend on the game world.
            ModelCheck();
            yield return People();
            yield return InGame();
        }

        /// <summary>
        /// Drives ScamazonModel.PassDay directly, day by day, with large or zero funds to pin down
        /// the company's pace. It leaves CountAllPaidDays false on exit, which the live part relies
        /// on until it sets the switch itself.
        /// </summary>
        static void ModelCheck()
        {
            // With this switch on, the model counts every paid day as a service day even without a
            // delivery. The "quiet" case further down shows the other behaviour.
            ScamazonModel.CountAllPaidDays = true;
            // Ten million in each fund means money never runs out during the 60 days, so only the
            // plan's schedule decides the level-ups.
            var m = new ScamazonModel { purchaseDay = 0, lastSettledDay = 0, stageStart = 0, payroll = 10000000f, devPool = 10000000f };
            // Indexed by level, 0 to 5. Each slot keeps the first day that level was seen, and
            // stays 0 if it was never reached. Level 1 is the start and is never recorded.
            var seen = new int[6];
            for (int d = 1; d <= 60; d++)
            {
                m.PassDay(d);
                if (seen[m.level] == 0 && m.level > 1) seen[m.level] = d;
            }
            // The expected days 7, 14, 21 and 35 and the $90,000 of development come from the plan
            // quoted in the report text. A difference of more than $1 in total development fails
            // the check.
            Util.R((seen[2] == 7 && seen[3] == 14 && seen[4] == 21 && seen[5] == 35 && Mathf.Abs(m.totalDev - 90000f) < 1f ? "PASS" : "FAIL")
                + $" company model fully funded: level 2 day {seen[2]}, 3 day {seen[3]}, 4 day {seen[4]}, 5 day {seen[5]} (plan 7/14/21/35); development ${m.totalDev:N0} (plan $90,000; with the $25,000 purchase $115,000)");
            // Without wages there are no development days and nothing gets built.
            var unpaid = new ScamazonModel { purchaseDay = 0, lastSettledDay = 0, stageStart = 0, payroll = 0f, devPool = 1000000f };
            // Thirty days with no payroll must leave every day unpaid, so unpaidDays equals the
            // day count exactly.
            for (int d = 1; d <= 30; d++) unpaid.PassDay(d);
            Util.R((unpaid.level == 1 && unpaid.totalDev == 0f && unpaid.unpaidDays == 30 ? "PASS" : "FAIL")
                + $" company model without wages: level {unpaid.level} after 30 days, development spent ${unpaid.totalDev:N0}, unpaid days {unpaid.unpaidDays}");
            // A lump sum is still spent at the plan's pace: $8,000 over 7 days.
            var lump = new ScamazonModel { purchaseDay = 0, lastSettledDay = 0, stageStart = 0, payroll = 1000000f, devPool = 1000000f };
            // With a million in payroll, one day's development is capped at the plan's rate. For
            // level 1 that is 8,000 / 7 ≈ 1,142.857 a day, however much sits in the pool.
            lump.PassDay(1);
            Util.R((Mathf.Abs(lump.devFunded - 1142.8572f) < 1f && lump.level == 1 ? "PASS" : "FAIL")
                + $" company model lump sum: $1,000,000 in the fund spends ${lump.devFunded:N2} on day 1 (plan $8,000 over 7 days)");
            // No deliveries, no service days.
            ScamazonModel.CountAllPaidDays = false;
            // Same funding as the fully funded case but with the switch off. No lastDeliveryDay is
            // ever set, so no day counts as a service day.
            var quiet = new ScamazonModel { purchaseDay = 0, lastSettledDay = 0, stageStart = 0, payroll = 10000000f, devPool = 10000000f };
            for (int d = 1; d <= 30; d++) quiet.PassDay(d);
            var busy = new ScamazonModel { purchaseDay = 0, lastSettledDay = 0, stageStart = 0, payroll = 10000000f, devPool = 10000000f };
            // Setting lastDeliveryDay to the day before each PassDay makes every day follow a
            // delivery. The check then expects level 2 by day 8.
            for (int d = 1; d <= 8; d++) { busy.lastDeliveryDay = d - 1; busy.PassDay(d); }
            Util.R((quiet.level == 1 && quiet.serviceDays == 0 && busy.level == 2 ? "PASS" : "FAIL")
                + $" service days need deliveries: 30 paid days without one -> level {quiet.level}, service days {quiet.serviceDays}; a delivery every day -> level {busy.level} on day 8");
            // The cash locker and the supplier's credit (level 3, a $10,000 limit).
            var cr = new ScamazonModel { level = 3 };
            // Trace: $4,000 on credit gives debt 4,000. Depositing $5,000 clears it and leaves
            // 1,000 cash. The $11,000 charge uses the 1,000 cash and 10,000 credit, so debt is
            // 10,000. A further $4,000 is over the limit and refused. Depositing $8,000 leaves
            // debt 2,000 and cash 0. Bought in total is 4,000 + 11,000 = 15,000.
            var bought = cr.ChargeIllegal(4000f, out var why);
            cr.LockerDeposit(5000f);                                    // the debt is paid first, the rest becomes cash
            var larger = cr.ChargeIllegal(11000f, out _);               // $1,000 cash and $10,000 credit
            var refused = cr.ChargeIllegal(4000f, out var why2);        // the credit is out
            cr.LockerDeposit(8000f);                                    // $8,000 more in the locker pays the debt down to $2,000
            Util.R((bought && larger && !refused && Mathf.Abs(cr.debt - 2000f) < 0.5f && cr.lockerCash < 0.5f && Mathf.Abs(cr.illegalBought - 15000f) < 0.5f ? "PASS" : "FAIL")
                + $" cash locker and credit (L3, $10,000): $4,000 on credit, $5,000 paid in (pays the debt, $1,000 left), $11,000 bought ($1,000 cash + $10,000 credit), a further $4,000 refused ('{why2}'), $8,000 paid in -> debt ${cr.debt:N0} (want $2,000), locker cash ${cr.lockerCash:N0}");
            // Informational only: wages for levels 1 to 5, read from the static table without a
            // model instance.
            Util.R($"INFO wages by level: {ScamazonModel.WageTable(1):N0} / {ScamazonModel.WageTable(2):N0} / {ScamazonModel.WageTable(3):N0} / {ScamazonModel.WageTable(4):N0} / {ScamazonModel.WageTable(5):N0}");
        }

        /// <summary>The Scamazon staff made and at their spots; Geoff Bozos bald and Nina Bellamy a woman; and Geoff
        /// photographed from a short distance and close up, so a hair mesh left in the look shows.</summary>
        static IEnumerator People()
        {
            // Sets the game clock to 10:00 so the staff are in their daytime places. The following
            // wait gives them time to walk there.
            PeopleTest.Clock(1000);   // 10:00
            yield return Util.Wait(6f);
            var sb = new StringBuilder();
            var made = 0;
            // The tuple's unused fields are skipped. The check demands both that every listed
            // staff member was created and that the list has exactly seven entries.
            foreach (var (nm, _, level, _, _) in IslandNpcs.ScamazonStaff)
            {
                var rec = IslandNpcs.FindRec(nm);
                var ok = rec?.npc != null;
                if (ok) made++;
                // The ! after rec is only reached when ok is true, which already means rec and its
                // npc are not null.
                sb.Append($" [{nm} L{level}: made {ok}, at {(ok ? Util.V(rec!.go.transform.position) : "-")}, spot {Util.V(Scamazon.SpotOf(nm))}]");
            }
            Util.R((made == IslandNpcs.ScamazonStaff.Count && made == 7 ? "PASS" : "FAIL") + $" Scamazon people made: {made} of {IslandNpcs.ScamazonStaff.Count};{sb}");
            var geoff = IslandNpcs.FindRec("Geoff Bozos");
            var bald = true;
            // Bald is judged from the avatar object ids in the stored look, which are matched
            // against hair-like substrings. A record without a look leaves bald true, so that case
            // cannot fail this part of the check.
            if (geoff != null && geoff.hasLook)
            {
                foreach (var av in geoff.naked.GetProperty("AvatarObjects").EnumerateArray())
                {
                    var id = av.GetProperty("Id").GetString();
                    // String.Contains is case-sensitive here, so an id is matched only in lower
                    // case.
                    if (id.Contains("hair") || id.Contains("cut") || id.Contains("bun") || id.Contains("bob") || id.Contains("peaked")) bald = false;
                }
            }
            var nina = IslandNpcs.FindRec("Nina Bellamy");
            Util.R((geoff?.npc != null && bald && nina != null && nina.female ? "PASS" : "FAIL")
                + $" Geoff Bozos is bald ({bald}), Nina Bellamy is a woman ({nina?.female}); Geoff before the sale: {Scamazon.PlaceReport}");
            if (geoff?.npc != null)
            {
                // A short pause so he has reached his spot and stopped before the camera is
                // placed.
                yield return Util.Wait(2f);   // walked onto his spot and standing
                var place = geoff.go.transform.position;
                var f = geoff.go.transform.forward; f.y = 0f;
                // If he faces straight up or down, world forward is used instead, so the camera
                // offset never becomes zero.
                if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
                // A view from 1.6 m, then the face close up.
                Tp(place + f.normalized * 1.6f + Vector3.up * 0.05f, place);
                yield return Util.Wait(3f);
                yield return Util.ScreenShot("scamazon-geoff");
                Tp(place + f.normalized * 0.9f + Vector3.up * 0.05f, place);
                yield return Util.Wait(2f);
                yield return Util.ScreenShot("scamazon-geoff-face");
            }
        }

        static IEnumerator InGame()
        {
            // The company is registered as a property under the code "procurement". If it is
            // missing, the reason recorded in NotBuilt is reported, or "?" when none was recorded.
            var prop = Properties.Find("procurement");
            if (prop == null)
            {
                Util.R("FAIL the company is not a property: " + (Properties.NotBuilt.TryGetValue("procurement", out var why) ? why : "?"));
                yield break;
            }
            var biz = prop.prop.TryCast<Business>();
            // Both conditions are required: the property must cast to the game's Business type,
            // and its price must be $25,000 to within $1.
            var bizOk = biz != null && Mathf.Abs(prop.prop.Price - 25000f) < 1f;
            Util.R((bizOk ? "PASS" : "FAIL") + $" Scamazon is a native business: code {prop.code}, name '{prop.name}', price ${prop.prop.Price:N0}, staff slots {prop.prop.EmployeeCapacity}");
            // The capacity checks below read the business.
            if (biz == null) yield break;

            var agent = UnityEngine.Object.FindObjectOfType<DialogueHandler_EstateAgent>();
            var conv = Realtor();
            // The player's balance is topped up to the price plus $1,000 through an online
            // transaction, and only when it is short. A failure there is swallowed and shows up as
            // a failed purchase.
            var budget = prop.price + 1000f;
            var bal = Balance();
            if (bal < budget)
            {
                try { NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("Breakwater test funds", budget - bal, 1f, "autotest"); }
                catch { }
            }
            yield return Util.Wait(1.5f);
            // Walk to the realtor and buy Scamazon natively.
            var npc = agent!.NPC != null ? agent.NPC.transform : agent.transform;
            Tp(npc.position + npc.forward * 1.6f + Vector3.up * 0.2f, npc.position);
            yield return Util.Wait(2.5f);
            // Buy and the dialogue choice come from PropertyTest through the static using. The
            // wait that follows gives the game time to transfer ownership and create the company.
            yield return Buy(agent, conv!, prop, "purchase a business");
            yield return Util.Wait(4f);
            var m = Scamazon.M;
            // Laundering capacity is expected to follow the level: $1,000 at level 1, $2,000 at 2
            // and $3,000 at 3, as checked later.
            var bought = m != null && prop.prop.IsOwned && Mathf.Abs(biz.LaunderCapacity - 1000f) < 1f;
            Util.R((bought ? "PASS" : "FAIL") + $" company started: owned {prop.prop.IsOwned}, level {m?.level}, capacity ${biz.LaunderCapacity:N0} (plan $1,000), purchase day {m?.purchaseDay}");
            if (m == null) yield break;

            // The terminal on the garage CRT at level 1.
            var ui = ScamazonTerminal.UI;
            // At level 1 the terminal must be shown in the garage, not at the warehouse, with six
            // fund buttons. The button indices pressed below depend on that count.
            var terminalOk = ScamazonTerminal.Root != null && ScamazonTerminal.Root.activeSelf && ui != null && !ScamazonTerminal.AtDepot
                && ScamazonTerminal.FundButtons.Count == 6;
            Util.R((terminalOk ? "PASS" : "FAIL") + $" {ScamazonTerminal.Report}; shown {ScamazonTerminal.Root?.activeSelf}, at the warehouse {ScamazonTerminal.AtDepot}");
            if (ui == null) yield break;

            // Player at the desk facing the screen: the terminal, its tabs, the fund buttons.
            PeopleTest.Clock(1000);   // 10:00, garage hours
            yield return Util.Wait(3f);
            // The player is placed one metre below the UI's camera anchor, facing opposite the
            // terminal's forward, so they stand at the desk looking at the screen.
            var aim = ui.cameraPosition.position - Vector3.up * 1f;
            var lookDir = -ScamazonTerminal.Root!.transform.forward; lookDir.y = 0f;
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(aim + Vector3.up * 0.05f, Quaternion.LookRotation(lookDir.normalized), true); }
            catch { }
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("scamazon-garage-desk");
            // $60,000 of cash is added so the $55,000 that the fund buttons move can come out of
            // cash.
            try { NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(60000f, false, false); } catch { }
            yield return Util.Wait(1f);
            try { ui.Open(); } catch (System.Exception e) { Util.R("FAIL open: " + e.Message); }
            yield return Util.Wait(2.5f);
            Util.R((ui.IsOpen ? "PASS" : "FAIL") + $" the laundering screen opens on the garage CRT: capacity label '{ui.launderCapacityLabel?.text}'");
            yield return Util.ScreenShot("scamazon-tab-laundering");
            // Tabs 1 and 2 are only photographed. Tab 3 holds the fund buttons used next.
            for (var t = 1; t <= 2; t++)
            {
                ScamazonTerminal.ShowTab(t);
                yield return Util.Wait(1f);
                yield return Util.ScreenShot($"scamazon-tab-{t}");
            }
            // Fund payroll $10,000 and the development pool $45,000 from cash.
            ScamazonTerminal.ShowTab(3);
            yield return Util.Wait(0.8f);
            var cash0 = Scamazon.Cash;
            // The checks expect $5,000 per press. Button 1 is pressed twice for $10,000 of
            // payroll, and button 3 nine times for $45,000 of development. Cash must fall by
            // exactly the $55,000 sum.
            try { ScamazonTerminal.FundButtons[1].onClick.Invoke(); ScamazonTerminal.FundButtons[1].onClick.Invoke(); }
            catch (System.Exception e) { Util.R("payroll button: " + e.Message); }
            for (int i = 0; i < 9; i++) try { ScamazonTerminal.FundButtons[3].onClick.Invoke(); } catch { }
            yield return Util.Wait(1f);
            yield return Util.ScreenShot("scamazon-tab-funds");
            // Cash is compared as a difference from the snapshot taken before the presses, so
            // whatever balance was already there does not matter.
            var moved = Mathf.Abs(m.payroll - 10000f) < 1f && Mathf.Abs(m.devPool - 45000f) < 1f && Mathf.Abs(cash0 - Scamazon.Cash - 55000f) < 1f;
            Util.R((moved ? "PASS" : "FAIL") + $" fund buttons: payroll ${m.payroll:N0} (want $10,000), development ${m.devPool:N0} (want $45,000), cash {cash0:N0} -> {Scamazon.Cash:N0}; '{ScamazonTerminal.Message}'");
            try { ui.OnClose(); } catch { }
            yield return Util.Wait(1f);

            // 10:00 garage hours, so the people are at their posts when the pictures are taken.
            yield return Util.Wait(20f);
            // The two people in the garage at 10:00: Geoff Bozos and Ellis Quay.
            Util.R(Near("Geoff Bozos", 3f, out var g0) && Near("Ellis Quay", 3f, out var e0)
                ? "PASS level 1 crew in the garage at 10:00: " + g0 + "; " + e0
                : "FAIL level 1 crew in the garage at 10:00: " + Scamazon.PlaceReport);
            // Util.FromBlender converts these coordinates into game space. The view looks across
            // the garage towards where the crew stands.
            Tp(Util.FromBlender(new Vector3(-58.4f, 397.5f, -3.4f)), Util.FromBlender(new Vector3(-58.6f, 391.5f, -3.4f)));
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("scamazon-garage-crew");

            // The Scamazon section in the phone's Delivery app.
            Util.R((ScamazonShop.Shop != null && ScamazonShop.Listings > 10 && ScamazonShop.Docks == 3 ? "PASS" : "FAIL") + $" {ScamazonShop.Report}; {ScamazonShop.Last}");
            Util.R((ScamazonShop.AppShop != null ? "PASS" : "FAIL") + $" Scamazon in the phone's Delivery app: {ScamazonShop.AppReport}");

            // The record kept in the game's own save variables follows the company.
            var rec = Scamazon.Rec.Pull();
            // The record is read back from the game's save variables and must match the live
            // model's payroll and level.
            var recOk = rec != null && Mathf.Abs(rec.payroll - m.payroll) < 1f && rec.level == m.level;
            Util.R((recOk ? "PASS" : "FAIL") + $" the company in the game's save variables: payroll ${rec?.payroll:N0} (company ${m.payroll:N0}), level {rec?.level}; {Scamazon.LoadReport}");
            // A paid day: wages out of payroll, development funded.
            ScamazonModel.CountAllPaidDays = true;
            var pay0 = m.payroll;
            // The check expects that raising DayOffset makes the company settle the new day within
            // the wait. Day 1 costs $600 in wages and funds 8,000 / 7 of development.
            Scamazon.DayOffset = 1;
            yield return Util.Wait(3f);
            var paidDay = Mathf.Abs(pay0 - m.payroll - 600f) < 1f && Mathf.Abs(m.devFunded - 1142.8572f) < 1f && m.serviceDays == 1;
            Util.R((paidDay ? "PASS" : "FAIL") + $" first morning: wages ${pay0 - m.payroll:N0} (plan $600), development ${m.devFunded:N2} of $8,000, service days {m.serviceDays}");
            // Jumping from offset 1 to 7 expects the days in between to be settled too, reaching
            // level 2 on day 7 as ModelCheck found with full funding.
            Scamazon.DayOffset = 7;   // level 2 on its own day
            yield return Util.Wait(3f);
            var lvl2 = m.level == 2 && Mathf.Abs(biz.LaunderCapacity - 2000f) < 1f;
            Util.R((lvl2 ? "PASS" : "FAIL") + $" level 2 on day 7: level {m.level}, capacity ${biz.LaunderCapacity:N0} (plan $2,000), payroll ${m.payroll:N0}");

            // Level 3 on day 14 takes the warehouse: the terminal moves to the depot desk.
            Scamazon.DayOffset = 14;
            yield return Util.Wait(4f);
            var lvl3 = m.level == 3 && Mathf.Abs(biz.LaunderCapacity - 3000f) < 1f && ScamazonTerminal.AtDepot;
            Util.R((lvl3 ? "PASS" : "FAIL") + $" level 3 on day 14 - the warehouse: level {m.level}, capacity ${biz.LaunderCapacity:N0} (plan $3,000), terminal at the warehouse {ScamazonTerminal.AtDepot}; {Scamazon.PlaceReport}");
            // From here on, service days again need deliveries, so the courier run below starts
            // under the same rule as normal play.
            ScamazonModel.CountAllPaidDays = false;   // the wait for a delivery starts, like a fresh save

            // The first delivery, then the cash locker and the supplier's credit.
            m.payroll += 20000f;
            yield return Delivery(m);
            yield return LockerInGame(m);

            PeopleTest.Clock(1400);   // 14:00
            // A long wait after moving the clock to 14:00 lets all five level 3 staff walk to
            // their warehouse posts. Each must end within 3.5 m of its spot.
            yield return Util.Wait(25f);
            int atPosts = 0;
            var posts = new StringBuilder();
            foreach (var who in new[] { "Geoff Bozos", "Ellis Quay", "Fran Lyle", "Joss Flint", "Toby Nash" })
            {
                var ok = Near(who, 3.5f, out var where);
                if (ok) atPosts++;
                posts.Append($" {where}");
            }
            Util.R((atPosts == 5 ? "PASS" : "FAIL") + $" level 3 crew at the warehouse at 14:00 ({atPosts} of 5 at their posts):{posts}");

            // The warehouse desk and the docks.
            var deskGeoff = Util.FromBlender(new Vector3(-104.5f, 321f, -3.3f));
            Tp(deskGeoff, Util.FromBlender(new Vector3(-109f, 323.8f, -3.3f)));
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("scamazon-warehouse-desk");
            Tp(Util.FromBlender(new Vector3(-82.2f, 314f, -3.4f)), Util.FromBlender(new Vector3(-82.2f, 319.5f, -3.4f)));
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("scamazon-warehouse-docks");

            // Unpaid day: payroll off, nothing is built and the crew goes home.
            float dev0 = m.totalDev;
            // With payroll at zero, the next settled day is unpaid. The check expects no staffing,
            // no change to total development, and the staff member's spot more than 20 m from the
            // desk post.
            m.payroll = 0f;
            Scamazon.DayOffset++;
            yield return Util.Wait(5f);
            var deskNow = Scamazon.Post("desk", 0).pos;
            var geoffNow = Scamazon.SpotOf("Geoff Bozos");
            bool atHome = (geoffNow - deskNow).magnitude > 20f;
            var tail = $"spot {Util.V(geoffNow)}, desk {Util.V(deskNow)}";
            Util.R((!m.staffedToday && Mathf.Abs(m.totalDev - dev0) < 0.01f && atHome ? "PASS" : "FAIL") + $" unpaid day: staffed {m.staffedToday}, development unchanged {Mathf.Abs(m.totalDev - dev0) < 0.01f}, Geoff's spot moved home {atHome} ({tail})");
            // Payroll is paid again so the record written by the save carries a non-zero value.
            m.payroll = 5000f;   // paid again for the save below

            // The company persists: the game's Variables.json holds the Scamazon record after a save.
            yield return Util.Wait(1f);
            try { Singleton<SaveManager>.Instance.Save(); } catch (System.Exception e) { Util.R("FAIL save: " + e.Message); }
            var sw0 = Time.realtimeSinceStartup;
            yield return Util.Wait(2f);
            while (Singleton<SaveManager>.Instance.IsSaving && Time.realtimeSinceStartup - sw0 < 30f) yield return Util.Wait(0.5f);
            yield return Util.Wait(2f);
            var varsPath = Path.Combine(Singleton<LoadManager>.Instance.LoadedGameFolderPath, "Variables.json");
            var varsText = File.Exists(varsPath) ? File.ReadAllText(varsPath) : "";
            // The save must contain both key names, and the file must have been written within the
            // last 60 seconds. This guards against passing on an older save that already held the
            // keys.
            var varsOk = varsText.Contains("Breakwater_SC_level") && varsText.Contains("Breakwater_SC_payroll");
            Util.R(((varsOk && (System.DateTime.Now - File.GetLastWriteTime(varsPath)).TotalSeconds < 60) ? "PASS" : "FAIL") + $" company saved in the game's own save (Variables.json has the Scamazon record: {varsOk})");
            // Resets the day offset so later code sees the real game day.
            Scamazon.DayOffset = 0;
        }

        /// <summary>The first delivery: a one-stack order that the courier brings in alone and holds at the dock
        /// for the player.</summary>
        static IEnumerator Delivery(ScamazonModel m)
        {
            // Fetched here only to be handed to CourierRide, which looks through its deliveries.
            var dm = NetworkSingleton<DeliveryManager>.Instance;

            // One stack: the courier, not a van.
            Util.Consignment(Scamazon.ConsignmentSmall);
            // A single-stack consignment is what the test expects the courier, not the van, to
            // take. CourierRide reports and stops if the courier does not become busy.
            Courier.Try();
            yield return CourierRide(m, dm);
        }

        static IEnumerator CourierRide(ScamazonModel m, DeliveryManager dm)
        {
            Util.R((Courier.Report.Contains("loaded") ? "PASS" : "FAIL") + " " + Courier.Report);
            // m.courier is the model's record of the run: 1 while the courier holds the order, and
            // 0 once it is handed over, as checked at the end.
            Util.R((Courier.Busy && m.courier == 1 ? "PASS" : "FAIL") + $" a one-stack order is the courier's: {Courier.RiderName} rides it in ({Courier.State}, record {m.courier}); {Courier.RideReport}; {Courier.Last}");
            if (!Courier.Busy) yield break;
            // No van seen while the courier brings the order in.
            bool vanSeen = false;
            try
            {
                // Any exception while walking the deliveries is swallowed and counts as no van
                // seen.
                foreach (var del in dm.Deliveries)
                    if (del != null && del.StoreName == "Scamazon" && del.ActiveVehicle != null && del.ActiveVehicle.Vehicle.IsVisible) vanSeen = true;
            }
            catch { }
            Util.R((!vanSeen ? "PASS" : "FAIL") + $" the delivery van is not seen while the courier brings the order (van seen {vanSeen})");
            // Let him ride a while for the screenshots.
            var t0 = Time.realtimeSinceStartup;
            var shots = 0;
            var last = Courier.BikePos;
            var moved = 0f;
            // Samples every half second for up to 150 s, while the courier state stays "In". The
            // distance is the sum of the steps between samples, so it measures the path ridden and
            // not the straight line.
            while (Time.realtimeSinceStartup - t0 < 150f && Courier.State == "In")
            {
                yield return Util.Wait(0.5f);
                moved += (Courier.BikePos - last).magnitude;
                last = Courier.BikePos;
                var elapsed = Time.realtimeSinceStartup - t0;
                // Exactly two photo stops: the first after 6 s from the side and 3.5 m out, the
                // second after 20 s from 2 m out. Both place the player 9 m ahead of the bicycle
                // and look back at it.
                if ((shots == 0 && elapsed > 6f) || (shots == 1 && elapsed > 20f))
                {
                    var pos = Courier.BikePos;
                    var fwd = Vector3.forward;
                    // If the bicycle object cannot be found, world forward is used for its
                    // direction.
                    try { fwd = GameObject.Find("BW courier bicycle").transform.forward; } catch { }
                    var side = Vector3.Cross(Vector3.up, fwd).normalized;
                    Tp(pos + side * (shots == 0 ? 3.5f : 2f) + fwd * 9f + Vector3.up * 1f, pos + fwd * 4f + Vector3.up * 0.9f);
                    yield return Util.Wait(0.5f);
                    yield return Util.ScreenShot(shots == 0 ? "courier-riding-side" : "courier-riding-front");
                    shots++;
                    var shotPos = Courier.BikePos;
                    // As above, the side and ahead found before stand when the bicycle cannot be found.
                    Vector3 bikeRight = side, bikeFwd = fwd;
                    try { var bike = GameObject.Find("BW courier bicycle").transform; bikeRight = bike.right; bikeFwd = bike.forward; } catch { }
                    Util.CamShot($"courier-cam-side-{shots}",
                        shotPos + bikeRight * 3.2f + bikeFwd * 0.6f + Vector3.up * 1.3f, shotPos + Vector3.up * 0.9f);
                    Util.CamShot($"courier-cam-front-{shots}",
                        shotPos + bikeFwd * 4.5f + bikeRight * 1.2f + Vector3.up * 1.6f, shotPos + Vector3.up * 0.9f);
                    Util.R("courier bones " + Courier.BoneReport);
                    Util.R("courier " + Courier.RiderDiag() + "; player at " + Util.V(Player.Local.transform.position));
                }
            }
            // Passes only if the courier ended in "Waiting" and rode more than 30 m. Timing out
            // while still "In" fails.
            Util.R((Courier.State == "Waiting" && moved > 30f ? "PASS" : "FAIL") + $" the courier rode {moved:F0} m in {Time.realtimeSinceStartup - t0:F0} s and waits at the dock ({Courier.State}, record {m.courier}); {Courier.RideReport}");
            // At the dock: open the backpack and take the order out.
            var pdock = Courier.BikePos;
            Tp(pdock + new Vector3(3f, 1.2f, 3f), pdock + Vector3.up * 0.8f);
            yield return Util.Wait(2f);
            yield return Util.ScreenShot("courier-at-dock");
            var opened = Courier.OpenBackpack();
            yield return Util.Wait(1.5f);
            yield return Util.ScreenShot("courier-backpack-open");
            var items = 0;
            try
            {
                foreach (var del in dm.Deliveries)
                {
                    // Only Scamazon deliveries with an active vehicle are unloaded. items keeps
                    // the item count of the last one visited, and clearing the slots stands in for
                    // the player taking the goods.
                    if (del == null || del.StoreName != "Scamazon" || del.ActiveVehicle == null) continue;
                    var box = del.ActiveVehicle.Vehicle.Storage;
                    items = box.ItemCount;
                    foreach (var slot in box.ItemSlots) if (slot?.ItemInstance != null) slot.ClearStoredInstance(false);
                }
                Singleton<StorageMenu>.Instance.CloseMenu();
            }
            catch (System.Exception e) { Util.R("unload: " + e.Message); }
            var w0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - w0 < 30f && Courier.Busy) yield return Util.Wait(0.5f);
            yield return Util.Wait(3f);
            // The vans are visible again.
            bool vansShown = true;
            try
            {
                foreach (var lv in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Vehicles.LandVehicle>())
                    if (lv != null && lv.gameObject.activeInHierarchy && !lv.IsVisible && (lv.name.Contains("Van") || lv.name.Contains("van"))) vansShown = false;
            }
            catch { }
            Util.R((opened && items > 0 && !Courier.Busy && m.courier == 0 && vansShown ? "PASS" : "FAIL") + $" the order is taken from the backpack (opened {opened}, {items} item(s)); the courier goes back to work ({Courier.State}, record {m.courier}); vans seen again {vansShown}; {Courier.Last}");
        }

        /// <summary>
        /// Exercises the live model's weekly statement, where closing on Monday makes the debt due,
        /// and suspension when it is overdue. Then a locker deposit clears the debt and lifts the
        /// suspension.
        /// </summary>
        static IEnumerator LockerInGame(ScamazonModel m)
        {
            // $2,000 into the cash locker.
            var dep = Scamazon.Deposit(Scamazon.Fund.Locker, 2000f);
            // $9,000 bought on the supplier's credit.
            m.ChargeIllegal(9000f, out _);
            // Monday: the statement; three days on, overdue and suspended.
            var toMon = (7 - Scamazon.DayOfWeek) % 7;
            Scamazon.DayOfWeekOffset = toMon;
            PeopleTest.Clock(1205);
            yield return Util.Wait(3f);
            // The statement must fall due two days after it closes. Moving day and week day on by
            // three then puts it past due, and a suspended account refuses even a $10 charge.
            var stmt = m.statement > 6999f && m.statementDueDay == Scamazon.Today + 2;
            Scamazon.DayOffset += 3;
            Scamazon.DayOfWeekOffset = (Scamazon.DayOfWeekOffset + 3) % 7;
            yield return Util.Wait(3f);
            var sus = m.suspended && !m.ChargeIllegal(10f, out _);
            // Cash again, then the locker pays the statement.
            try { NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(8000f, false, false); } catch { }
            yield return Util.Wait(0.5f);
            // The $8,000 of cash given before this lets the $7,000 locker deposit be drawn from
            // cash. The check expects the deposit to pay the statement, leaving no debt and no
            // suspension.
            var pay = Scamazon.Deposit(Scamazon.Fund.Locker, 7000f);
            yield return Util.Wait(3f);
            Util.R((stmt && sus && !m.suspended && m.debt < 0.5f ? "PASS" : "FAIL") + $" cash locker in the game: '{dep}'; statement ${m.statement:N0} closed Monday (ok {stmt}); overdue Thursday -> suspended {sus}; '{pay}' -> suspended {m.suspended}");
            Scamazon.DayOfWeekOffset = 0;
        }

        /// <summary>
        /// Checks whether a staff member stands within r metres of their assigned spot. Distance is
        /// measured on the ground plane only, ignoring height. A missing NPC, or a spot returned as
        /// the zero vector, counts as not near.
        /// </summary>
        static bool Near(string name, float r, out string s)
        {
            var rec = IslandNpcs.FindRec(name);
            var spot = Scamazon.SpotOf(name);
            if (rec?.npc == null || spot == Vector3.zero) { s = name + ": missing"; return false; }
            var p = rec.go.transform.position;
            float d = new Vector2(p.x - spot.x, p.z - spot.z).magnitude;
            s = $"{name} {d:F1} m from the spot {Util.V(spot)}";
            // Diagnostics are gathered only on a miss. Each read sits in its own try, so one
            // failing property still leaves the others in the report.
            if (d > r)
            {
                var b = "?"; var a = "?"; bool inB = false, mv = false;
                try { b = rec.npc.Behaviour.activeBehaviour?.Name ?? "none"; } catch { }
                try { inB = rec.npc.isInBuilding; mv = rec.npc.Movement.IsMoving; } catch { }
                try { a = rec.sched?.ActiveAction != null ? rec.sched.ActiveAction.gameObject.name : "none"; } catch { }
                s += $" (behaviour '{b}', action '{a}', in building {inB}, moving {mv}, parked {rec.parked}, schedule on {rec.sched != null && rec.sched.ScheduleEnabled})";
            }
            return d <= r;
        }

        // ---------------------------------------------------------------- phase 2 (fresh save)
        static IEnumerator Phase2()
        {
            yield return Util.Wait(3f);
            // The null-conditional chain makes a missing property, or one that is not a Business,
            // give null and fail the check.
            var biz = Properties.Find("procurement")?.prop?.TryCast<Business>();
            var m = Scamazon.M;
            // A fresh start comes in owned, at level 3 with $5,000 in payroll and the terminal at the warehouse.
            var ok = biz != null && biz.IsOwned && m != null && m.level == 3
                && Mathf.Abs(m.payroll - 5000f) < 1f && Mathf.Abs(biz.LaunderCapacity - 3000f) < 1f
                && ScamazonTerminal.AtDepot;
            Util.R((ok ? "PASS" : "FAIL") + $" after a fresh start: owned {biz?.IsOwned}, level {m?.level}, payroll ${m?.payroll:N0}, capacity ${biz?.LaunderCapacity:N0}, terminal at the warehouse {ScamazonTerminal.AtDepot}");
            yield break;
        }
    }
}
