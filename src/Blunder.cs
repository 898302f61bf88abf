/*
 * Runs a simulated paper company tied to an owned laundering business: a deposit can set aside a
 * share that, once the game's laundering operation finishes, becomes weekly revenue growth
 * maturing two weeks later, and the owner is paid a share of revenue for each game day.
 * BlunderModel holds the economics, and BlunderFlat flattens it into fixed fields for Blunder.Rec.
 * The static Blunder class drives it from the game, polling about once a second. Each poll loads
 * or creates the model for the current save, forces the business's launder capacity to the model's
 * level, pairs game operations with model reservations, pays missed days and, on the host, pushes
 * a snapshot. Setup must run before Update does anything, and Clear drops the UI clones and
 * per-world state; a guest replaces its model from Rec.Pull on every poll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using Il2CppSteamworks;
using MelonLoader;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Breakwater;

/// <summary>The paper company as a money machine: laundering deposits fund growth, the office grows its
/// own owner income, new levels bring hires, and weekly growth compounds up to a ceiling.</summary>
public class BlunderModel
{
    public float revenue { get; set; } = LevelRevenue[0];  // weekly revenue; the owner's share is paid out daily
    /// <summary>
    /// Running sum of owner income returned by PassDay.
    /// </summary>
    public float totalPaid { get; set; }
    /// <summary>
    /// Sum of reserved dollars of completed operations, not the doubled revenue they add.
    /// </summary>
    public float totalGrowth { get; set; }
    /// <summary>
    /// Growth share in percent used for the last deposit; restored into the terminal on open and on
    /// load.
    /// </summary>
    public int lastPct { get; set; }
    public List<Tranche> pending { get; set; } = new();     // growth on its way: add arrives on the matures day
    /// <summary>
    /// Keyed by week index as a string; once a week's base is stored it stays, even if revenue
    /// grows during that week.
    /// </summary>
    public Dictionary<string, float> weekBase { get; set; } = new();   // ops allowance per week (revenue x 25%, fixed)
    /// <summary>
    /// Reserved dollars of completed operations, summed under the week the operation started in.
    /// </summary>
    public Dictionary<string, float> committed { get; set; } = new();  // ops pool committed per week
    public List<Op> ops { get; set; } = new();                         // ops funding in flight (reserved lives HERE)
    /// <summary>
    /// Day whose income was last paid; a new company sets it to its purchase day, so the first
    /// payout covers the next day.
    /// </summary>
    public int lastPaidDay { get; set; } = -1;
    public int levelAnnounced { get; set; } = 1;

    /// <summary>
    /// All level tables are indexed by level minus one; each launder cap is 33% of that level's
    /// revenue, e.g. 6600 / 20000 and 33000 / 100000.
    /// </summary>
    public static readonly float[] LevelRevenue = { 20000, 30000, 40000, 55000, 75000, 100000 };
    public static readonly float[] LevelLaunder = { 6600, 9900, 13200, 18150, 24750, 33000 };
    public static readonly int[] LevelStaff = { 2, 4, 6, 10, 12, 14 };
    public static readonly string[] LevelName = { "Small Branch", "Growing Branch", "Established Branch",
        "Regional Office", "Major Branch", "Flagship Office" };
    /// <summary>
    /// PayDays reads the entry for each level it announces.
    /// </summary>
    public static readonly string[][] Hires = { new[] { "Penny Beasley (reception)", "Mitchell Scarf (branch manager)" },
        new[] { "Jamie Halberd", "Dwain Shroot" }, new[] { "Omar Martinez", "Agnes Martin" },
        new[] { "Stanford Huxley", "Felicity Vance", "Gavin Mallone", "Marla Palmer" },
        new[] { "Trevor Flendell", "Callie Kapoor" }, new[] { "Riley Howard", "Clyde Bracken" } };
    /// <summary>
    /// Each reserved dollar adds GrowthPerDollar (2) to weekly revenue; AbsorbShare sets the weekly
    /// ops allowance; OwnerShare is the owner's cut of weekly revenue.
    /// </summary>
    public const float Ceiling = 100000f, AbsorbShare = 0.25f, GrowthPerDollar = 2f, OwnerShare = 0.4f;

    public int purchaseDay { get; set; } = -1;
    /// <summary>
    /// Integer division gives whole weeks since purchase, e.g. purchase day 10, day 23: 13 / 7 =
    /// week 1; days before purchase clamp to week 0.
    /// </summary>
    public int Week(int day) => Math.Max(0, (day - purchaseDay) / 7);
    /// <summary>
    /// Highest level whose threshold is reached, with half a dollar of slack for float drift:
    /// revenue 54999.7 passes 55000 - 0.5 and gives level 4.
    /// </summary>
    public int Level { get { int lv = 1; for (int i = 0; i < LevelRevenue.Length; i++) if (revenue >= LevelRevenue[i] - 0.5f) lv = i + 1; return lv; } }
    public float LaunderCap => LevelLaunder[Level - 1];
    public int Staff => LevelStaff[Level - 1];
    /// <summary>
    /// Example: 20000 * 0.4 / 7 is about 1142.86 per day.
    /// </summary>
    public float DailyIncome => revenue * OwnerShare / 7f;
    public float PendingAdd { get { float s = 0; foreach (var t in pending) s += t.add; return s; } }

    /// <summary>
    /// A growth payment: add is dollars of weekly revenue, matures the day it is applied by
    /// PassDay.
    /// </summary>
    public class Tranche { public float add { get; set; } public int matures { get; set; } }
    /// <summary>
    /// One deposit's funding: amount is the deposit, reserved the dollars set aside for growth,
    /// week the week index at deposit, pct the requested share.
    /// </summary>
    public class Op { public float amount { get; set; } public float reserved { get; set; } public int week { get; set; } public float pct { get; set; } }

    public float WeekAllowance(int day)
    {
        string w = Week(day).ToString();
        // Revenue 20000 gives a base of 5000 for the week, stored on first use.
        if (!weekBase.TryGetValue(w, out float b)) { b = revenue * AbsorbShare; weekBase[w] = b; }  // fixed for the week
        return b;
    }

    /// <summary>
    /// Only reservations still in flight count here; completed ones have moved into committed.
    /// </summary>
    public float Reserved(int week) { float s = 0; foreach (var o in ops) if (o.week == week) s += o.reserved; return s; }

    /// <summary>What a new deposit may reserve: the ops pot (the week's allowance, spread over the
    /// week's 7 days) minus what it already funded and what this week's other live ops hold, further
    /// capped by the growth head-room left under the ceiling.</summary>
    public float Available(int day)
    {
        if (purchaseDay < 0) return 0f;
        // dayInWeek counts from 0 on the week's first day, e.g. purchase day 10, day 12 gives week
        // 0, dayInWeek 2.
        int w = Week(day), dayInWeek = day - purchaseDay - w * 7;
        // The allowance unlocks a seventh per day: base 5000 on dayInWeek 2 gives 5000 * 3 / 7,
        // about 2142.86; before purchase it goes negative and the result clamps to 0.
        float allowance = WeekAllowance(day) * Mathf.Min(7, dayInWeek + 1) / 7f;
        float used = committed.TryGetValue(w.ToString(), out float u) ? u : 0f;
        // Head-room under the ceiling in reserved dollars, after live reservations: revenue 20000
        // with nothing pending gives 80000 / 2 = 40000.
        float absorb = (Ceiling - revenue - PendingAdd) / GrowthPerDollar - Reserved(w);
        return Mathf.Max(0f, Mathf.Min(allowance - used - Reserved(w), absorb));
    }

    public Op Reserve(int day, float amount, float pct)
    {
        // Example: a 1000 deposit at 50% wants 500, which is kept if at most the available amount.
        float want = amount * Mathf.Clamp(pct, 0f, 100f) / 100f;
        // The reservation is floored to whole cents and never exceeds Available; an op is added
        // even when it reserves 0, so the caller can still track and remove it.
        Op op = new Op { amount = amount, pct = pct, week = Week(day), reserved = Mathf.Floor(Mathf.Min(want, Available(day)) * 100f) / 100f };
        ops.Add(op);
        return op;
    }

    /// <summary>Laundering finished: the ops funding goes out and its growth matures two weeks after
    /// the start of the operation's week.</summary>
    public float Complete(Op op)
    {
        // Removing first releases the reservation from Reserved() before the spend is committed.
        ops.Remove(op);
        if (op.reserved <= 0f) return 0f;
        string w = op.week.ToString();
        committed.TryGetValue(w, out float used);
        // The spend counts against the op's own week, not the week it completed in.
        committed[w] = used + op.reserved;
        // Matures on the first day of the week after next: purchase day 10, week 0 gives day 24;
        // 500 reserved becomes a tranche of 1000 weekly revenue.
        pending.Add(new Tranche { add = op.reserved * GrowthPerDollar, matures = purchaseDay + 7 * (op.week + 2) });
        totalGrowth += op.reserved;
        return op.reserved;
    }

    /// <summary>A launder aborted before completing returns its reservation to the ops pot.</summary>
    public void Cancel(Op op) => ops.Remove(op);

    /// <summary>New day after lastPaidDay: owner income for that day; matured growth added, up to the ceiling.</summary>
    public float PassDay(int day)
    {
        // Income is taken before matured growth is applied, so growth maturing today raises pay
        // from the following day.
        float inc = DailyIncome;
        totalPaid += inc;
        lastPaidDay = day;
        // Walks backwards so RemoveAt does not skip the element that shifts into the freed slot.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            if (pending[i].matures <= day)
            {
                // Revenue is capped at Ceiling; growth above it is dropped.
                revenue = Mathf.Min(Ceiling, revenue + pending[i].add);
                pending.RemoveAt(i);
            }
        }
        return inc;
    }

    public string NextLevel()
    {
        int lv = Level;
        // Level 6 is the last entry of the tables.
        if (lv >= 6) return "flagship - fully grown";
        // LevelRevenue[lv] is the next level's threshold because the table is zero-based.
        float gap = LevelRevenue[lv] - revenue;
        return $"level {lv + 1} ({LevelName[lv]}) at ${LevelRevenue[lv]:N0}/week revenue, ${gap:N0} to go";
    }
}

/// <summary>Flat, fixed-field snapshot of the company, shared and saved through Blunder.Rec.</summary>
public class BlunderFlat
{
    public int purchaseDay { get; set; } = -1;
    public float revenue { get; set; }
    public int lastPaidDay { get; set; } = -1;
    public float totalPaid { get; set; }
    public float totalGrowth { get; set; }
    public int lastPct { get; set; }
    public int levelAnnounced { get; set; } = 1;
    /// <summary>
    /// Only the current week's allowance and committed spend survive a save round trip.
    /// </summary>
    public int wbWeek { get; set; } = -1; public float wbBase { get; set; }
    public int cmWeek { get; set; } = -1; public float cmAmt { get; set; }
    /// <summary>
    /// Three pending slots; the third also holds every later maturity merged.
    /// </summary>
    public float p0add { get; set; } public int p0mat { get; set; }
    public float p1add { get; set; } public int p1mat { get; set; }
    public float p2add { get; set; } public int p2mat { get; set; }
    /// <summary>
    /// Four operation slots; pct is stored as a whole number.
    /// </summary>
    public float o0amt { get; set; } public float o0res { get; set; } public int o0week { get; set; } public int o0pct { get; set; }
    public float o1amt { get; set; } public float o1res { get; set; } public int o1week { get; set; } public int o1pct { get; set; }
    public float o2amt { get; set; } public float o2res { get; set; } public int o2week { get; set; } public int o2pct { get; set; }
    public float o3amt { get; set; } public float o3res { get; set; } public int o3week { get; set; } public int o3pct { get; set; }

    public static BlunderFlat? From(BlunderModel? m, int day)
    {
        if (m == null) return null;
        var f = new BlunderFlat { purchaseDay = m.purchaseDay, revenue = m.revenue, lastPaidDay = m.lastPaidDay,
            totalPaid = m.totalPaid, totalGrowth = m.totalGrowth, lastPct = m.lastPct, levelAnnounced = m.levelAnnounced };
        // weekBase: the current week's allowance
        { int wk = m.Week(day); f.wbWeek = wk; f.wbBase = m.WeekAllowance(day); }
        // committed: the current week's pool spend
        { int wk = m.Week(day); f.cmWeek = wk; f.cmAmt = m.committed.TryGetValue(wk.ToString(), out float c) ? c : 0f; }
        // pending growth: grouped per distinct maturity, earliest three
        var byDay = new SortedDictionary<int, float>();
        // Tranches with the same maturity day are summed; SortedDictionary iterates keys in
        // ascending day order.
        foreach (var t in m.pending) { byDay.TryGetValue(t.matures, out float cur); byDay[t.matures] = cur + t.add; }
        int slot = 0;
        foreach (var kv in byDay)
        {
            // Maturities 24, 31, 38 and 45 give slots 24, 31, and the sum of the last two at day
            // 45, the latest of those merged.
            if (slot == 0) { f.p0add = kv.Value; f.p0mat = kv.Key; }
            else if (slot == 1) { f.p1add = kv.Value; f.p1mat = kv.Key; }
            else { f.p2add += kv.Value; f.p2mat = Math.Max(f.p2mat, kv.Key); }
            slot++;
        }
        // ops in flight: the first four
        for (int i = 0; i < Math.Min(4, m.ops.Count); i++)
        {
            var op = m.ops[i];
            // Casting truncates the share, e.g. 37.9 becomes 37.
            if (i == 0) { f.o0amt = op.amount; f.o0res = op.reserved; f.o0week = op.week; f.o0pct = (int)op.pct; }
            else if (i == 1) { f.o1amt = op.amount; f.o1res = op.reserved; f.o1week = op.week; f.o1pct = (int)op.pct; }
            else if (i == 2) { f.o2amt = op.amount; f.o2res = op.reserved; f.o2week = op.week; f.o2pct = (int)op.pct; }
            else { f.o3amt = op.amount; f.o3res = op.reserved; f.o3week = op.week; f.o3pct = (int)op.pct; }
        }
        return f;
    }

    public BlunderModel To()
    {
        // Builds a fresh model; lists left out of the snapshot come back empty.
        var m = new BlunderModel { purchaseDay = purchaseDay, revenue = revenue, lastPaidDay = lastPaidDay,
            totalPaid = totalPaid, totalGrowth = totalGrowth, lastPct = lastPct, levelAnnounced = levelAnnounced };
        // Minus one marks an unset week, so it is not restored.
        if (wbWeek >= 0) m.weekBase[wbWeek.ToString()] = wbBase;
        if (cmWeek >= 0 && cmAmt > 0f) m.committed[cmWeek.ToString()] = cmAmt;
        // Empty slots are zero, so zero or negative amounts are skipped rather than restored as
        // entries.
        if (p0add > 0f) m.pending.Add(new BlunderModel.Tranche { add = p0add, matures = p0mat });
        if (p1add > 0f) m.pending.Add(new BlunderModel.Tranche { add = p1add, matures = p1mat });
        if (p2add > 0f) m.pending.Add(new BlunderModel.Tranche { add = p2add, matures = p2mat });
        // An operation is restored only if its deposit amount is above zero.
        if (o0amt > 0f) m.ops.Add(new BlunderModel.Op { amount = o0amt, reserved = o0res, week = o0week, pct = o0pct });
        if (o1amt > 0f) m.ops.Add(new BlunderModel.Op { amount = o1amt, reserved = o1res, week = o1week, pct = o1pct });
        if (o2amt > 0f) m.ops.Add(new BlunderModel.Op { amount = o2amt, reserved = o2res, week = o2week, pct = o2pct });
        if (o3amt > 0f) m.ops.Add(new BlunderModel.Op { amount = o3amt, reserved = o3res, week = o3week, pct = o3pct });
        return m;
    }
}

public static class BlunderModelExt
{
    /// <summary>
    /// Example result: "level 2, Growing Branch".
    /// </summary>
    public static string LevelNameNow(this BlunderModel m) => $"level {m.Level}, {BlunderModel.LevelName[m.Level - 1]}";
}

public static class Blunder
{
    /// <summary>
    /// Id of the property unit that is the office, passed to Properties.Find.
    /// </summary>
    public const string UnitId = "channel";

    /// <summary>
    /// Null while no company exists for the loaded world; every path reading it checks for null
    /// first.
    /// </summary>
    public static BlunderModel M = null!;
    /// <summary>
    /// Save key whose state is loaded; null means nothing loaded, so SaveState does nothing.
    /// </summary>
    private static string? loadedKey;
    private static Properties.Unit? unit;
    /// <summary>
    /// Maps a game laundering operation's native pointer to its model reservation, or to null when
    /// it funds nothing.
    /// </summary>
    private static readonly Dictionary<IntPtr, BlunderModel.Op?> live = new();
    private static bool wasSaving;
    /// <summary>
    /// Terminal position and facing, read from the unit's anchors in Setup.
    /// </summary>
    internal static Vector3 terminal, terminalLook;
    internal static bool hasTerminal;

    public static bool Near, Open;
    /// <summary>
    /// Share and deposit amount the terminal offers; SetOpen and Launder keep the amount within
    /// what can be deposited.
    /// </summary>
    private static int pct = 0;
    private static float amount = 1000f;
    private static string message = "";
    private static float nextPoll;
    public static string Report = "blunder not set up";
    /// <summary>
    /// Lets the day count be shifted without touching the game clock.
    /// </summary>
    public static int DayOffset = 0;  // added to the game's day count

    public static readonly SharedRecord<BlunderFlat> Rec = new("BM", null);
    public static string LoadReport = "";
    public static string SummaryText = "";
    private static GUIStyle? box, title, line;
    private static TextMeshProUGUI? paperLine;

    private static Business? Biz => unit?.prop?.TryCast<Business>();
    /// <summary>
    /// Falls back to the offset alone when the time manager is not available.
    /// </summary>
    public static int Today { get { try { return NetworkSingleton<TimeManager>.Instance.ElapsedDays + DayOffset; } catch { return DayOffset; } } }
    /// <summary>
    /// Falls back to 1200, past the 700 payout threshold, when the time manager is not available.
    /// </summary>
    private static int ClockTime { get { try { return NetworkSingleton<TimeManager>.Instance.CurrentTime; } catch { return 1200; } } }
    private static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;

    public static void Setup(string islandDir)
    {
        // Reset of per-world state: loadedKey null forces the next LoadState to read the save
        // again.
        unit = Properties.Find(UnitId);
        M = null!;
        loadedKey = null;
        live.Clear();
        Open = false;
        Near = false;
        hasTerminal = false;
        // Without the unit, Update returns at once, so the company never runs.
        if (unit == null) { Report = "blunder: the office is not a property"; return; }

        // The laundering terminal sits at the unit's anchor laundering_terminal.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(islandDir, "properties.json")));
            // A missing key throws, is logged below, and leaves hasTerminal false.
            foreach (JsonElement a in doc.RootElement.GetProperty("units").GetProperty(UnitId).GetProperty("anchors").EnumerateArray())
            {
                if (a.GetProperty("name").GetString() != "laundering_terminal") continue;
                JsonElement p = a.GetProperty("position");
                // Position is converted through Util.FromBlender before use.
                terminal = Util.FromBlender(new Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle()));
                float yaw = a.GetProperty("yawDeg").GetSingle() * Mathf.Deg2Rad;
                // Yaw becomes a flat direction in the X-Z plane: 0 degrees faces +X, 90 faces +Z.
                terminalLook = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
                hasTerminal = true;
            }
        }
        catch (Exception ex) { BreakwaterMod.Log.Warning("blunder terminal: " + ex.Message); }

        // The terminal is built only if the unit's property is a Business.
        try { Business? b = Biz; if (b != null) BlunderTerminal.Build(b); }
        catch (Exception ex) { BreakwaterMod.Log.Error("blunder terminal: " + ex); }

        Report = "blunder: office ready; " + BlunderTerminal.Report;
    }

    // ---- persist the company, per world -------------------------------------------

    /// <summary>Stable per-world key: a hash of the loaded save folder path (world names can repeat).
    /// Falls back to "guest" on a guest client, null on the host with no world loaded.</summary>
    public static string? SaveKey()
    {
        string? folder = null;
        try { folder = Singleton<LoadManager>.Instance?.LoadedGameFolderPath; } catch { }
        if (string.IsNullOrEmpty(folder)) return Coop.IsHost ? null : "guest";
        using var md5 = System.Security.Cryptography.MD5.Create();
        // Normalised so the same folder written with different slashes or letter case gives the
        // same key.
        string s = folder!.Replace('\\', '/').ToLowerInvariant();
        // Takes the first 8 of the 16 MD5 bytes, giving 16 lowercase hex characters.
        return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0, 8).Replace("-", "")
            .ToLowerInvariant();
    }

    public static void RecInit() { }  // state load/save goes through Blunder.Rec (native persistence)

    private static void LoadState()
    {
        string? key = SaveKey();
        if (key == null || !NativeState.Ready) return;
        // A guest reloads on every poll, so its model follows the host's latest snapshot.
        if (!Coop.IsHost)
        {
            // guest mirrors the host's blob; no file
            loadedKey = key;
            M = Rec.Pull()?.To();
            return;
        }
        // The host loads once per save key, so a running model is not overwritten every second.
        if (key == loadedKey) return;
        loadedKey = key;
        live.Clear();
        // A missing snapshot leaves M null here.
        M = Rec.Pull()?.To();
        string src = "the game's save variables";
        if (M == null && File.Exists(StatePath(key)))  // one-time migration of the old save-folder file
        {
            // src records which source supplied the model for the load report; a parse failure
            // keeps M null.
            try { M = JsonSerializer.Deserialize<BlunderModel>(File.ReadAllText(StatePath(key))); src = "the old file beside the save"; }
            catch (Exception ex) { BreakwaterMod.Log.Warning("blunder state: " + ex.Message); }
        }
        Rec.Resend();
        // The freshly loaded state is pushed straight away.
        Rec.Push(BlunderFlat.From(M, Today));
        if (M != null) BlunderTerminal.SetPct(M.lastPct);
        LoadReport = M != null
            ? $"blunder: company loaded from {src} - level {M.Level}, revenue ${M.revenue:N0}/week, {M.pending.Count} growth tranches maturing, {M.ops.Count} operations"
            : "blunder: no company in this save";
        BreakwaterMod.Log.Msg(LoadReport);
    }

    public static void SaveState()
    {
        // Only the host writes, and only once a save has been loaded.
        if (!Coop.IsHost || loadedKey == null) return;
        Rec.Push(BlunderFlat.From(M, Today));
    }

    public static string StatePath(string key) => Path.Combine(BreakwaterMod.Dir, "saves", key, "blunder.json");

    private static void Notify(string title, string text)
    {
        // Shows the notification for six seconds; a failure is ignored but the message still goes
        // to the log.
        try { Singleton<NotificationsManager>.Instance.SendNotification(title, text, null, 6.0f, true); } catch { }
        BreakwaterMod.Log.Msg("blunder: " + title + " - " + text);
    }

    public static void Update()
    {
        Properties.Unit? u = unit;
        // Does nothing until Setup has found a unit with a property.
        if (u?.prop == null) return;

        // ~1 s: ownership, the launder ceiling, operations and the daily pay.
        if (Time.unscaledTime >= nextPoll)
        {
            // Unscaled time keeps the poll at about once a second whatever the game's time scale.
            nextPoll = Time.unscaledTime + 1f;
            LoadState();
            Business? biz = Biz;
            bool loaded = false;
            try { loaded = Singleton<LoadManager>.Instance.IsGameLoaded; } catch { }
            if (Coop.IsHost && loaded && biz != null && !biz.IsOwned && M != null && loadedKey != null)
            {
                // the save does not own the office: the record is stale
                BreakwaterMod.Log.Msg("blunder: the office is not owned in this save - company record dropped");
                M = null!;
            }
            if (Coop.IsHost && loaded && biz != null && biz.IsOwned && M == null && loadedKey != null)
            {
                // owned but no record yet: the company starts today at level 1
                M = new BlunderModel { purchaseDay = Today, lastPaidDay = Today };
                Notify("Blunder Misfits Paper Company", "The branch is yours. Paper sales pay out every morning.");
            }
            if (M != null && biz != null && Coop.IsHost)
            {
                // The half-dollar tolerance avoids rewriting capacity on every poll for float
                // noise.
                if (Mathf.Abs(biz.LaunderCapacity - M.LaunderCap) > 0.5f) biz.LaunderCapacity = M.LaunderCap;
                TrackOperations(biz);
                // Pays once the clock reaches 700, or at once if more than one day is owed:
                // lastPaidDay 5, day 6 at 650 waits; day 7 pays days 6 and 7.
                if (Today > M.lastPaidDay && (ClockTime >= 700 || Today > M.lastPaidDay + 1)) PayDays();
            }
            // The host pushes a snapshot every poll.
            SaveState();
        }

        // every frame: the terminal and the summary line.
        BlunderTerminal.Update();
        // Failures of the summary line are swallowed so Near is still updated.
        try { SummaryLine(); } catch { }
        // Near mirrors whether the terminal interface is open.
        Near = BlunderTerminal.UI != null && BlunderTerminal.UI.IsOpen;
    }

    public static void SetOpen(bool open)
    {
        Open = open;
        message = "";
        // The player cannot walk or look around while the terminal is open.
        try { PlayerSingleton<PlayerMovement>.Instance.CanMove = !open; PlayerSingleton<PlayerCamera>.Instance.SetCanLook(!open); } catch { }
        // On open the amount is at least 100 but never more than cash or today's room; with less
        // than 100 available it drops to that maximum.
        if (open && M != null) { pct = M.lastPct; amount = Mathf.Clamp(Mathf.Max(amount, 100f), 0f, MaxDeposit()); }
    }

    public static float RoomToday()
    {
        Business? b = Biz;
        if (b == null) return 0f;
        float used = 0; try { used = b.currentLaunderTotal; } catch { }
        // Room is capacity minus what is already laundering, never below zero.
        return Mathf.Max(0f, b.LaunderCapacity - used);
    }
    public static float Cash { get { try { return Money.cashBalance; } catch { return 0f; } } }
    private static float MaxDeposit() => Mathf.Floor(Mathf.Min(Cash, RoomToday()));

    /// <summary>One laundering deposit: the game runs the 24 h operation and hands the clean money over;
    /// we reserve the share now (it funds growth when the operation completes) and track the operation
    /// to settle the real outcome.</summary>
    public static bool Launder(float amt, int share)
    {
        Business? biz = Biz;
        if (biz == null || M == null) { message = "The office is not yours."; return false; }
        int min = 1;
        try { min = LaunderingInterface.MinLaunderAmount; } catch { }
        // Floored before checks, so 999.9 is tested and charged as 999.
        amt = Mathf.Floor(amt);
        if (amt < min) { message = $"Deposit at least ${min:N0}."; return false; }
        if (amt > Cash) { message = "Not enough cash on you."; return false; }
        if (amt > RoomToday()) { message = $"The branch can take ${RoomToday():N0} more today."; return false; }

        // Reserve the growth share, capped by what the ops pot allows today.
        BlunderModel.Op reservation = M.Reserve(Today, amt, share);
        M.lastPct = share;
        // The reservation exists before money moves, so if charging or starting the operation
        // throws, Cancel returns it to the pot.
        try
        {
            Money.ChangeCashBalance(-amt, visualizeChange: true, playCashSound: true);
            biz.StartLaunderingOperation(amt, 0);
        }
        catch (Exception ex) { M.Cancel(reservation); message = "Laundering failed: " + ex.Message; return false; }

        // Example: 1000 at 50% asks for 500; a reservation of 300 triggers the capped message, and
        // the half-dollar slack covers the cent flooring in Reserve.
        float requested = amt * share / 100f;
        message = $"${amt:N0} is being laundered (24 h)." + (share > 0
            ? (reservation.reserved + 0.5f < requested
                ? $" Operations: ${reservation.reserved:N0} of the ${requested:N0} asked for - the branch can take no more growth funding today; the rest is paid out."
                : $" ${reservation.reserved:N0} goes to business operations when it completes.")
            : "");
        // The remembered amount shrinks to what can still be deposited after this one.
        amount = Mathf.Min(amount, MaxDeposit());
        return true;
    }

    /// <summary>Detect laundering ops starting / finishing and settle their reservation with the real outcome.</summary>
    private static void TrackOperations(Business biz)
    {
        var ops = biz.LaunderingOperations;
        HashSet<IntPtr> alive = new();
        if (ops != null)
            foreach (LaunderingOperation? op in ops)
            {
                if (op == null) continue;
                alive.Add(op.Pointer);
                // Each game operation is examined once; later polls only check that it still
                // exists.
                if (live.ContainsKey(op.Pointer)) continue;
                BlunderModel.Op? mine = null;
                foreach (BlunderModel.Op o in M.ops)
                    if (Math.Abs(o.amount - op.amount) < 0.5f && !live.ContainsValue(o)) { mine = o; break; }
                // The ten-minute limit keeps an operation that was already running, such as one
                // found after a load, from being funded by the current box setting.
                if (mine == null && op.minutesSinceStarted < 10 && BlunderTerminal.Pct > 0)  // a start outside Launder(): fund by the box setting
                {
                    mine = M.Reserve(Today, op.amount, BlunderTerminal.Pct);
                    M.lastPct = BlunderTerminal.Pct;
                }
                // Null is stored too, so an unfunded operation is not re-examined each poll.
                live[op.Pointer] = mine;
            }
        // Iterates a copy of the keys because entries are removed inside the loop.
        foreach (IntPtr p in new List<IntPtr>(live.Keys))
        {
            if (alive.Contains(p)) continue;
            BlunderModel.Op? mine = live[p];
            live.Remove(p);
            if (mine != null)
            {
                // A reservation of 0 completes without spending or growth.
                float reserved = M.Complete(mine);
                if (reserved > 0f)
                {
                    // the reservation leaves the balance as an operations expense
                    try { Money.CreateOnlineTransaction("Blunder Misfits - business operations", -reserved, 1f,
                        $"growth funding from a laundering deposit"); } catch { }
                    Notify("Blunder Misfits", $"${reserved:N0} spent on business operations - growth in progress");
                }
            }
        }
    }

    private static void PayDays()
    {
        int lv0 = M.Level;
        float total = 0f; int days = 0;
        // Pays each missed day in turn: lastPaidDay 5 and today 7 run PassDay(6) and PassDay(7),
        // days = 2.
        while (M.lastPaidDay < Today) { total += M.PassDay(M.lastPaidDay + 1); days++; }
        if (total > 0f)
        {
            try { Money.CreateOnlineTransaction("Blunder Misfits paper sales", total, 1f, $"{days} day(s) of owner income"); } catch { }
            Notify("Blunder Misfits paper sales", $"+${total:N0} owner income ({M.LevelNameNow()})");
        }
        // Every level crossed is announced, so a jump from 1 to 3 sends notices for 2 and 3.
        if (M.Level > lv0)
            for (int lv = lv0 + 1; lv <= M.Level; lv++)
            {
                Notify($"Blunder Misfits - level {lv}: {BlunderModel.LevelName[lv - 1]}",
                    "New hires: " + string.Join(", ", BlunderModel.Hires[lv - 1]) + $". Laundering ${BlunderModel.LevelLaunder[lv - 1]:N0}/day.");
                M.levelAnnounced = lv;
            }
    }

    /// <summary>The 24-hour summary sheet grows one extra line for the company. It is cloned from the
    /// dealer-earnings line and hidden when the canvas closes.</summary>
    private static void SummaryLine()
    {
        DailySummary s = NetworkSingleton<DailySummary>.Instance;
        if (s == null || s.Canvas == null) return;
        bool show = s.Canvas.enabled && M != null;
        // The label is cloned once, under the same parent as the dealer-earnings label.
        if (show && paperLine == null && s.DealerEarningsLabel != null)
        {
            TextMeshProUGUI src = s.DealerEarningsLabel;
            GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
            copy.name = "BW paper sales";
            paperLine = copy.GetComponent<TextMeshProUGUI>();
            // Placed one label height plus 6 units below the source label.
            paperLine.rectTransform.anchoredPosition =
                src.rectTransform.anchoredPosition - new Vector2(0f, src.rectTransform.rect.height + 6f);
        }
        if (paperLine == null) return;
        // Hidden while the summary canvas is closed or there is no company.
        paperLine.gameObject.SetActive(show);
        // Shows one day's income at current revenue.
        if (show) { SummaryText = $"Paper sales: +${M.DailyIncome:N0}"; paperLine.text = SummaryText; }
    }

    public static void OnGUI()
    {
    }

    public static void Clear()
    {
        BlunderTerminal.Clear();  // kills our UI clones and forgets their references before the world drops
        // Forgetting the clone makes the next world create its own line.
        paperLine = null;
        unit = null;
        M = null!;
        loadedKey = null;
        live.Clear();
        Open = false;
        Near = false;
    }

}
