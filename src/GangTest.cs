/*
 * Runs an in-game check as a coroutine that waits for the island and its NPCs, then sets the game
 * clock to chosen times and teleports the player beside gang members, spots, gulls and bikes. Each
 * result goes out through Util.R as a PASS, FAIL or INFO line, with screenshots along the way. At
 * counts members near spots by calling the Key-based resolver it is given, and Dist measures the
 * distance. Run's sections depend on their order: the demand section uses the Rat found at lamp A
 * at noon, and its sale, bribe, reset and unpaid sale act one after another on the shared Gangs
 * state.
 */
using System.Collections.Generic;
using System.Text;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;

namespace Breakwater;

/// <summary>
/// Gangs, birds and the new stand idles: members made and where they stand
/// (cafe 16:00, docks 10:00, clubhouse 21:30, home at 23:30), the Rats' two
/// lamps overnight, the varied stand actions, gulls in two spots, the seven
/// bikes, the product-for-protection demand (witnessed sale, paid bribe works,
/// unpaid attack escalates, escape ends it), the Low Tide defend-own and the
/// Rats' robbery.
/// </summary>
public static class GangTest
{
    /// <summary>
    /// Turns the player to face only horizontally, because the height difference is dropped. If eye
    /// and target are within 0.1 m horizontally (sqrMagnitude 0.01), it faces Vector3.forward. For
    /// eye (0,5,0) and target (3,0,4), the view is (0.6,0,0.8). A failed teleport is swallowed, so
    /// the player stays put and the later checks simply fail.
    /// </summary>
    static void Tp(Vector3 eye, Vector3 at)
    {
        var f = at - eye; f.y = 0;
        try
        { PlayerSingleton<PlayerMovement>.Instance.Teleport(eye,
            Quaternion.LookRotation(f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward), true); }
        catch { }
    }

    /// <summary>
    /// Gives the horizontal distance only. Points (1,10,1) and (4,0,5) give 5. A missing record,
    /// object or spot returns 999, so that member falls outside any radius used here.
    /// </summary>
    static float Dist(IslandNpcs.Rec r, Transform t)
    {
        if (r?.go == null || t == null) return 999f;
        var a = r.go.transform.position; var b = t.position;
        return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }

    /// <summary>The spot-name segment for a member: the local name, whichever it is.</summary>
    static string Key(IslandNpcs.Rec r)
    {
        // Searches the lowercased name for each key in array order, so a name holding two keys
        // gets the earlier one. No match returns null, which At turns into a null spot and a 999 m
        // miss.
        var n = r.Name.ToLowerInvariant();
        foreach (var k in new[] { "ballast", "slip", "rook", "spanner", "mooring", "buoy", "pitch" })
            if (n.Contains(k)) return k;
        return null;
    }

    /// <summary>Is every member of a gang within <paramref name="r"/> m of the spot its resolver names?</summary>
    static string At(string gang, System.Func<IslandNpcs.Rec, string> spot, float r, out int ok, out int all)
    {
        // Returns the misses as text for the log, while ok and all are handed back through the out
        // parameters for the PASS rule.
        ok = 0; all = 0;
        var bad = new StringBuilder();
        foreach (var m in Gangs.Members(gang))
        {
            all++;
            var key = spot(m);
            var t = key == null ? null : IslandNpcs.SpotT(key);
            var d = Dist(m, t);
            var inside = false;
            // The indoors flag only annotates the miss message; a failed read leaves it false.
            try { inside = m.npc.isInBuilding; } catch { }
            // The radius is inclusive, so a member exactly 3 m away with r = 3 counts as placed.
            if (d <= r) ok++;
            else bad.Append($" [{m.Name} {d:F0} m from {key}{(inside ? ", indoors" : "")}]");
        }
        return bad.ToString();
    }

    public static System.Collections.IEnumerator Run()
    {
        var t0 = Time.realtimeSinceStartup;
        // A load is only started when no island root exists; otherwise the loop below just waits
        // on the one already running.
        if (Island.Root == null) yield return Island.Load();
        while (Island.Root == null || Island.Loading || !IslandNpcs.Ready)
        {
            // Gives up after 400 real seconds and carries on anyway, so an unready island shows up
            // as FAILs rather than a hang.
            if (Time.realtimeSinceStartup - t0 >= 400f) break;
            yield return Util.Wait(1f);
        }
        yield return Util.Wait(5f);
        Util.R(Gangs.Report);

        // Needs at least one checked item and every one of them OK; zero items is a FAIL.
        var wp = Graffiti.NetCheck(out var wpAll, out var wpOk);
        Util.R((wpAll > 0 && wpOk == wpAll ? "PASS" : "FAIL") + " " + wp);

        int mc = 0, rats = 0; var made = new StringBuilder();
        foreach (var r in Gangs.Members("lowtide")) { mc++; made.Append($" [{r.Name}: {(r.npc != null)}]"); }
        foreach (var r in Gangs.Members("rats")) { rats++; made.Append($" [{r.Name}: {(r.npc != null)}]"); }
        // The PASS needs the exact counts; the per-member true/false for a spawned NPC is only
        // logged.
        Util.R((mc == 7 && rats == 8 ? "PASS" : "FAIL") + $" gang members made: Low Tide {mc} of 7, Street Rats {rats} of 8;{made}");

        // The stand-bench idles vary, rather than all sitting with a coffee.
        var spread = new StringBuilder(); int vary = 0, drink = 0;
        // Sums every action kind into vary and picks out the "drink" count. With 10 in total, 4
        // drinks pass (4 < 5) but 5 fail, and at least three kinds must appear.
        foreach (var kv in IslandNpcs.VaryCount) { spread.Append($" {kv.Key} {kv.Value}"); vary += kv.Value; if (kv.Key == "drink") drink = kv.Value; }
        Util.R((vary > 0 && IslandNpcs.VaryCount.Count >= 3 && drink < vary * 0.5f ? "PASS" : "FAIL") + $" stand actions varied (no more coffee for all):{spread} of {vary}");

        // Seagulls: a count over the docks and the beach, a shot of each flock.
        yield return Util.Wait(12f);
        var bc = Birds.Count(out var flock);
        Util.R((flock >= 10 ? "PASS" : "FAIL") + $" seagulls over the docks and the beach: {flock} birds;{bc}; {Birds.Report}");
        // Vector3.zero stands for a flock with no centre, and its screenshot is skipped. The
        // camera sits 6 m to the side, 20 m back and below the flock.
        var d1 = Birds.Centre(0);
        if (d1 != Vector3.zero)
        { Tp(new Vector3(d1.x - 6f, d1.y - 9f, d1.z - 20f), d1); yield return Util.Wait(3f); yield return Util.ScreenShot("gulls-docks"); }
        var d2 = Birds.Centre(1);
        if (d2 != Vector3.zero)
        { Tp(new Vector3(d2.x - 6f, d2.y - 7f, d2.z - 20f), d2); yield return Util.Wait(3f); yield return Util.ScreenShot("gulls-beach"); }

        // The gang's bikes, parked by the cafe.
        int onGround = 0;
        // A bike counts as grounded when its y is within 1.2 of -3.55. For example, y = -2.5
        // differs by 1.05 and counts.
        for (int i = 0; i < Gangs.Bikes; i++) if (Mathf.Abs(Gangs.BikeAt(i).y - -3.55f) < 1.2f) onGround++;
        Util.R((Gangs.Bikes == 7 && onGround == 7 ? "PASS" : "FAIL") + $" Low Tide bikes parked at the cafe: {Gangs.Bikes} of 7, on the ground {onGround} (first at {Util.V(Gangs.BikeAt(0))})");
        var b0 = Gangs.BikeAt(0);
        if (b0 != Vector3.zero)
        {
            Tp(b0 + new Vector3(5f, 0.2f, 6f), b0 + new Vector3(0f, 0f, 6f));
            yield return Util.Wait(3f); yield return Util.ScreenShot("gangs-mc-bikes");
        }

        // The clock: where the Low Tide men are at each hour.
        foreach (var (minutes, place, label) in new[] { (1600, "cafe", "cafe table 16:00"), (1000, "dock", "docks 10:00"), (2130, "club", "clubhouse 21:30") })
        {
            // Clock values are written as HHMM, so 1600 is 16:00. The 30 s wait gives members time
            // to walk to their spots.
            PeopleTest.Clock(minutes);
            yield return Util.Wait(30f);
            // The spot name is built from the place and the member's Key. A member with no key
            // gets a null spot and is reported as a miss.
            var misses = At("lowtide", m => $"bw.gang.mc.{place}.{Key(m)}", 3f, out var ok1, out var all1);
            // Allows one member to miss, but only when exactly seven were found; six of six would
            // fail.
            Util.R((ok1 >= all1 - 1 && all1 == 7 ? "PASS" : "FAIL") + $" Low Tide at the {label}: {ok1} of {all1} within 3 m{misses}");
            // One man in the shot, for a look at the spot itself.
            IslandNpcs.Rec shot = null; foreach (var r in Gangs.Members("lowtide")) { shot = r; break; }
            // The clubhouse is left out of the screenshots, though its positions are still checked
            // above.
            if (shot != null && place != "club")
            {
                var sp = IslandNpcs.SpotT($"bw.gang.mc.{place}.{Key(shot)}");
                if (sp != null) { Tp(sp.position + new Vector3(4f, 0.1f, 4f), sp.position); yield return Util.Wait(3f); yield return Util.ScreenShot("gangs-mc-" + place); }
            }
        }
        PeopleTest.Clock(2330);
        yield return Util.Wait(30f);
        int gone = 0, whereGone = 0;
        // A member counts as gone home if it is indoors or still moving. The PASS again tolerates
        // one member being neither.
        foreach (var r in Gangs.Members("lowtide")) { whereGone++; bool ins = false; try { ins = r.npc.isInBuilding; } catch { } if (ins || r.npc.Movement.IsMoving) gone++; }
        Util.R((gone >= whereGone - 1 ? "PASS" : "FAIL") + $" Low Tide gone home at 23:30 (indoors or on the way): {gone} of {whereGone}");

        // The overnight lamps: both manned, Receipt at A at 01:00 and at B two in-game hours later.
        foreach (var (minutes, label) in new[] { (100, "01:00"), (300, "03:00") })
        {
            PeopleTest.Clock(minutes);
            yield return Util.Wait(40f);
            var ds = new StringBuilder(); int aOk = 0, bOk = 0;
            var spotA = IslandNpcs.SpotT("bw.gang.rats.A.0");
            var spotB = IslandNpcs.SpotT("bw.gang.rats.B.0");
            foreach (var r in Gangs.Members("rats"))
            {
                // Uses full 3D distance, unlike Dist. A Rat within 5 m of both lamps counts for
                // both, but is labelled A.
                var da = spotA != null ? (r.go.transform.position - spotA.position).magnitude : 999f;
                var db = spotB != null ? (r.go.transform.position - spotB.position).magnitude : 999f;
                var ina = da < 5f; var inb = db < 5f;
                if (ina) aOk++; if (inb) bOk++;
                ds.Append($" [{r.Name} {(ina ? "A" : inb ? "B" : $"{Mathf.Min(da, db):F0} m off")}]");
            }
            bool recBoth = false;
            var rec = IslandNpcs.FindRec("Receipt");
            if (rec != null && spotA != null && spotB != null)
                recBoth = label == "01:00" ? (rec.go.transform.position - spotA.position).magnitude < 5f : (rec.go.transform.position - spotB.position).magnitude < 5f;
            Util.R((aOk >= 3 && bOk >= 3 & recBoth ? "PASS" : "FAIL") + $" Street Rats at {label}: lamp A {aOk}, lamp B {bOk}, Receipt at the right lamp {recBoth};{ds}");
            if (spotA != null && label == "01:00") { Tp(spotA.position + new Vector3(5f, 0.1f, 3f), spotA.position); yield return Util.Wait(3f); yield return Util.ScreenShot("gangs-rats-lamp-a"); }
        }

        // The demand. Noon: money, a witnessed sale, the Rats' approach, the
        // bribe paid, the Rats back off; a second unpaid sale; an attack; escape.
        PeopleTest.Clock(1200);
        yield return Util.Wait(35f);
        IslandNpcs.Rec rat = null; var lampA = IslandNpcs.SpotT("bw.gang.rats.A.0");
        // Takes the first Rat within 5 m of lamp A. If none is there, yield break ends the whole
        // run, skipping the demand, defence and robbery checks.
        foreach (var r in Gangs.Members("rats")) if (lampA != null && (r.go.transform.position - lampA.position).magnitude < 5f) { rat = r; break; }
        if (rat == null) { Util.R("FAIL no Rat at lamp A at 12:00"); yield break; }
        var fwd = rat.go.transform.forward; fwd.y = 0;
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
        // Places the player 4 m ahead along the Rat's flattened facing, so the sale happens where
        // the Rat is looking.
        var spot = rat.go.transform.position + fwd * 4f;
        Tp(spot + Vector3.up * 0.1f, rat.go.transform.position);      // in front of the Rat
        yield return Util.Wait(2f);
        // Cash for the bribe, then a sale in front of the Rat.
        try { NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(2000f, false, false); } catch { }
        yield return Util.Wait(1f);
        // The starting cash is read after the 2000 is added, so only the bribe shows in the
        // difference.
        var cash0 = NetworkSingleton<MoneyManager>.Instance.cashBalance;
        var seen = Gangs.Sale(Player.Local.transform.position);
        yield return Util.Wait(1f);
        yield return Util.ScreenShot("gangs-rats-demand");
        var bribePaid = Gangs.PayBribe(1, 0);
        var cash1 = NetworkSingleton<MoneyManager>.Instance.cashBalance;
        // Needs the sale seen, the bribe accepted, the phase back to Idle and a drop of 350 within
        // 1. For example, 2500 going to 2150 passes.
        Util.R((seen && bribePaid && Gangs.State == Gangs.Phase.Idle && Mathf.Abs((cash0 - cash1) - 350f) < 1f ? "PASS" : "FAIL") + $" witnessed sale + $350 bribe that works: seen by {rat.Name} {seen}, backed off {bribePaid}, cash {cash0:N0} -> {cash1:N0}; {Gangs.Incident}");
        // With the bribe paid, the next sale passes unseen.
        Util.R((!Gangs.Sale(Player.Local.transform.position) ? "PASS" : "FAIL") + $" after a paid bribe the Rats leave the next sale alone (6 hours)");
        // And an unpaid sale, witnessed then not bought off: the attack comes.
        Gangs.ResetQuiet();
        Tp(spot + Vector3.up * 0.1f, rat.go.transform.position);
        yield return Util.Wait(1.5f);
        var seen2 = Gangs.Sale(Player.Local.transform.position);
        // 6.5 s after the sale leaves a margin past the 5 s grace for the phase to become Attack.
        yield return Util.Wait(6.5f);                                   // the 5 s grace, then the attack
        Util.R((seen2 && Gangs.State == Gangs.Phase.Attack ? "PASS" : "FAIL") + $" unpaid: after 5 s the Rats attack - state {Gangs.State}; {Gangs.Incident}");
        var start = new Dictionary<string, float>();
        // Starting distances are keyed by name and read back below to show who closed in.
        foreach (var r in Gangs.Members("rats")) start[r.Name] = (r.go.transform.position - Player.Local.transform.position).magnitude;
        yield return Util.Wait(4f);
        yield return Util.ScreenShot("gangs-rats-attack");
        // In the game: a Rat fighting with the game's own combat.
        int inCombat = 0; var moving = new StringBuilder();
        foreach (var r in Gangs.Members("rats"))
        {
            var dist = (r.go.transform.position - Player.Local.transform.position).magnitude;
            // "?" means the behaviour could not be read and "none" means no active behaviour;
            // combat is detected by "Combat" in the name.
            string doing = "?"; try { doing = r.npc.Behaviour.activeBehaviour?.Name ?? "none"; } catch { }
            if (doing.Contains("Combat")) inCombat++;
            moving.Append($" [{r.Name} {start[r.Name]:F0}->{dist:F0} m, {doing}]");
        }
        Util.R((inCombat >= 1 ? "PASS" : "FAIL") + $" Rats in the game's combat: {inCombat} (at most 5);{moving}");
        // If health cannot be read, the player is assumed alive and the escape is tried.
        var alive = true; try { alive = Player.Local.Health.IsAlive; } catch { }
        if (alive)
        {
            // Takes a point 70 m further out on the line from the Rat through the player's spot,
            // snapped to the NavMesh when a point lies within 10 m.
            var far = spot + (spot - rat.go.transform.position).normalized * 70f;
            if (NavMesh.SamplePosition(far, out var nh, 10f, NavMesh.AllAreas)) far = nh.position;
            // 24 one-second teleports keep the player away past the 20 s the log line names.
            for (int i = 0; i < 24; i++) { Tp(far + Vector3.up * 0.2f, spot); yield return Util.Wait(1f); }
            Util.R((Gangs.State == Gangs.Phase.Idle ? "PASS" : "FAIL") + $" escape: 40 m+ for 20 s ends it - state {Gangs.State}; {Gangs.Incident}");
        }
        else Util.R($"INFO the player went down in the fight; robbed {Gangs.Robbed}, state {Gangs.State}; {Gangs.Incident}");
        // Heals after the fight so the later sections do not start with a hurt or downed player.
        try { Player.Local.Health.RecoverHealth(100); } catch { }

        // Low Tide: hurt one of them, and at most three come to defend.
        PeopleTest.Clock(1600);
        yield return Util.Wait(30f);
        IslandNpcs.Rec victim = null;
        // The first Low Tide member is the victim. The noon fight's state is not reset first; the
        // clock is only moved to 16:00.
        foreach (var r in Gangs.Members("lowtide")) { victim = r; break; }
        if (victim != null)
        {
            Tp(victim.go.transform.position + victim.go.transform.forward * 3f + Vector3.up * 0.1f, victim.go.transform.position);
            yield return Util.Wait(2f);
            var before = Gangs.McDefences;
            // TestAnyHurt is on only for the damage and the 3 s after it, and is switched off
            // before the count.
            Gangs.TestAnyHurt = true;
            try { victim.npc.Health.TakeDamage(10f, false); } catch (System.Exception e) { Util.R("damage: " + e.Message); }
            yield return Util.Wait(3f);
            Gangs.TestAnyHurt = false;
            int fighting = 0;
            foreach (var r in Gangs.Members("lowtide")) try { if ((r.npc.Behaviour.activeBehaviour?.Name ?? "").Contains("Combat")) fighting++; } catch { }
            // Needs the defence counter to rise and one to three members in combat.
            Util.R((Gangs.McDefences > before && fighting >= 1 && fighting <= 3 ? "PASS" : "FAIL") + $" Low Tide defend their own: {fighting} in combat (cap 3); {Gangs.Incident}");
            yield return Util.ScreenShot("gangs-mc-defend");
            // Ends every Low Tide combat so the robbery below runs without fighting nearby.
            foreach (var r in Gangs.Members("lowtide")) try { r.npc.Behaviour.CombatBehaviour.Deactivate(); } catch { }
        }

        // Robbery: give product (or not), give cash, then the Rats rob.
        int giveN = 0;
        try
        {
            ProductDefinition prod = null;
            // Uses whichever ProductDefinition is found first. If there is none, the null use
            // below throws into the catch.
            foreach (var p in Resources.FindObjectsOfTypeAll<ProductDefinition>()) { prod = p; break; }
            var pack = Il2CppScheduleOne.Registry.GetItem("baggie")?.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>();
            var item = prod.GetDefaultInstance(3).TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
            item.SetPackaging(pack);
            PlayerSingleton<PlayerInventory>.Instance.AddItemToInventory(item);
            // giveN becomes 3 only if every step succeeds; any failure leaves it 0 and logs INFO
            // instead.
            giveN = 3;
        }
        catch (System.Exception e) { Util.R("INFO give product: " + e.Message); }
        try { NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(1000f, false, false); } catch { }
        yield return Util.Wait(1f);
        var (took, n) = Gangs.Rob();
        // With no product given, only the cash take of at least 1 decides the result; otherwise at
        // least the three given items must be taken.
        Util.R(((giveN == 0 || n >= giveN) && took >= 1f ? "PASS" : "FAIL") + $" Rats' robbery: ${took:N0} of the cash and {n} packaged product taken ({giveN} given)");

        // Logs the counters accumulated across the whole run, not just this last section.
        Util.R($"INFO gang counters: witnessed {Gangs.Witnessed}, attacks {Gangs.Attacks}, paid {Gangs.Paid}, robbed {Gangs.Robbed}, MC defences {Gangs.McDefences}");
    }
}
