using System.Collections;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Variables;
using UnityEngine;

namespace Breakwater;

/// <summary>AutoTest modes "coophost" and "coopguest".</summary>
// The two halves of a co-op run, one in the host's game and one in a guest's. The guest asks the
// host through the probe's own request; the host answers in the probe's own shared record, which
// the guest reads back. Each half also checks its side of the network copies.
public static class CoopProbe
{
    // The host's answer: how many of the probe's requests it has taken, and the last value asked.
    public class Answer
    {
        public int taken { get; set; }
        public int value { get; set; }
    }
    static readonly SharedRecord<Answer> Rec = new SharedRecord<Answer>("Probe");
    static readonly string Req = Coop.Req("probe");
    static int answered;

    static void Serve()
    {
        int v = (int)Coop.Take(Req);
        if (v > 0) Rec.Push(new Answer { taken = ++answered, value = v });
    }

    static IEnumerator IslandReady()
    {
        float t0 = Time.realtimeSinceStartup;
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready || !NativeState.Ready) && Time.realtimeSinceStartup - t0 < 400f)
            yield return Util.Wait(1f);
        yield return Util.Wait(2f);
    }

    public static IEnumerator Host()
    {
        yield return IslandReady();
        // A guest's request comes in the memo of an online transaction. The host takes it once,
        // however often it comes, and the game books none of it.
        var mm = NetworkSingleton<MoneyManager>.Instance;
        int got = Coop.Received;
        float balance = mm.onlineBalance;
        string line = Coop.Mark + Req + "|7|probe:1|guest";
        try { mm.CreateOnlineTransaction(line, 1f, 1f, ""); mm.CreateOnlineTransaction(line, 1f, 1f, ""); }
        catch (System.Exception e) { Util.R("request: " + e.Message.Split('\n')[0]); }
        Serve();
        var back = Rec.Pull();
        Util.R((Coop.Received - got == 1 && mm.onlineBalance == balance && back != null && back.value == 7 ? "PASS" : "FAIL")
            + $" a guest's request sent twice: taken {Coop.Received - got} ({Coop.LastReceived}), online balance {balance:F0} -> {mm.onlineBalance:F0}; "
            + $"the answer in the shared record {(back != null ? back.value + " (request " + back.taken + ")" : "none")}");
        // Every shared record's variables are in the game's database, so the host can send them.
        var db = NetworkSingleton<VariableDatabase>.Instance;
        int have = 0;
        foreach (var n in Coop.RecordNames) if (db.GetVariable(n) != null) have++;
        Util.R((have == Coop.RecordNames.Count ? "PASS" : "FAIL") + $" shared records: {have} of {Coop.RecordNames.Count} variables in the game's database");
        string net = Graffiti.NetCheck(out int total, out int whole);
        Util.R((total > 0 && whole == total ? "PASS" : "FAIL") + " " + net);

        // Then it serves a guest: the requests are answered as they come, and once a guest is in
        // the host sends its records and shows its copies to them for two minutes.
        float end = Time.realtimeSinceStartup + float.Parse(AutoTest.Cfg("guestwait", "180"));
        int guests = 0, asked = Coop.Received, sent = Coop.Replicated, shown = NetCopies.Shown, answers = answered;
        while (Time.realtimeSinceStartup < end)
        {
            Serve();
            int n = 0;
            try { n = InstanceFinder.ServerManager.Clients.Count - 1; } catch { }
            if (guests == 0 && n > 0) end = Time.realtimeSinceStartup + 120f;
            if (n > guests) guests = n;
            yield return Util.Wait(1f);
        }
        if (guests == 0) { Util.R("no guest joined: what a guest is sent and shown is not checked"); yield break; }
        Util.R((Coop.Replicated > sent && NetCopies.Shown > shown ? "PASS" : "FAIL")
            + $" {guests} guest(s): {Coop.Received - asked} requests taken, {answered - answers} answered; {Coop.Replicated - sent} variable values sent; {NetCopies.Shown - shown} copies shown");
        Util.R(NetCopies.Report);
    }

    static bool Joined
    {
        get
        {
            try { return Singleton<LoadManager>.Instance.IsGameLoaded && Player.Local != null; }
            catch { return false; }
        }
    }

    public static IEnumerator Guest()
    {
        // Started at the menu: waits for the player to join a host's game. Naming the record first
        // makes its variables known before the world loads, so the guest's database has them.
        Util.R("waiting for a host's game; its answers come in " + Rec.Prefix + "*");
        float wait = float.Parse(AutoTest.Cfg("hostwait", "600")), t0 = Time.realtimeSinceStartup;
        while (!Joined && Time.realtimeSinceStartup - t0 < wait) yield return Util.Wait(1f);
        if (!Joined || !Coop.IsGuest) { Util.R($"FAIL not a guest in a host's game after {wait:F0} s (joined {Joined})"); yield break; }
        Util.R($"joined a host's game as a guest after {Time.realtimeSinceStartup - t0:F0} s");
        yield return IslandReady();
        Util.R((NetCopies.Guest && NetCopies.Registered > 0 ? "PASS" : "FAIL") + " " + NetCopies.Report);
        Util.R("as the guest sees them: " + Graffiti.NetCheck(out _, out _));

        // A request to the host, and the host's answer in its record.
        int sent = Coop.Sent, before = Rec.Pull()?.taken ?? 0;
        Coop.Ask(Req, 9f);
        Answer a = null;
        t0 = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - t0 < 60f)
        {
            var r = Rec.Pull();
            if (r != null && r.value == 9 && r.taken > before) { a = r; break; }
            yield return Util.Wait(1f);
        }
        Util.R((Coop.Sent - sent == 1 && a != null ? "PASS" : "FAIL") + $" a request to the host: sent {Coop.Sent - sent} ({Coop.LastAsk}); "
            + (a != null ? $"answered as request {a.taken} in {Time.realtimeSinceStartup - t0:F0} s" : "no answer in 60 s"));
        Util.R($"shared records from the host: Low Tide {LowTide.Rec.Has()}, Scamazon {Scamazon.Rec.Has()}, Blunder {Blunder.Rec.Has()}");
    }
}
