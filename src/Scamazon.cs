using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;

namespace Breakwater;

// One business: Scamazon. Five levels, paid for out of a development pool and settled
// each in-game morning.

public class ScamazonModel
{
    public const int MaxLevel = 5;
    // A level is reached when the development fund has paid the next level's cost, at least
    // the given days have passed at this level and enough service days were worked.
    public static readonly float[] StageCost = { 8000f, 32000f, 20000f, 30000f };    // into levels 2..5
    /// <summary>
    /// StageCost and StageDays are read at level-1 for levels 1..4; every lookup checks MaxLevel
    /// first, because level 5 has no entry.
    /// </summary>
    public static readonly int[] StageDays = { 7, 7, 7, 14 };
    // [level-1]
    public static readonly float[] LevelLaunder = { 1000f, 2000f, 3000f, 4000f, 7500f };
    public const int ServiceDaysNeeded = 3;
    public static readonly string[] LevelName = { "Garage start-up", "Garage with a courier", "Warehouse", "Warehouse, two trucks", "Full logistics" };
    // Supplier credit limit by level.
    public static readonly float[] CreditLimit = { 0, 0, 10000f, 20000f, 30000f };
    /// <summary>
    /// With staff listed, the wage is the sum over everyone hired at or below the level; otherwise
    /// 600, 800, 1200, or 1600 from level 4 up.
    /// </summary>
    public static Func<int, float> WageTable = l => { if (IslandNpcs.ScamazonStaff.Count > 0) { float sum = 0; foreach (var s in IslandNpcs.ScamazonStaff) if (s.hireLevel <= l) sum += s.wage; return sum; } return l >= 4 ? 1600f : l == 3 ? 1200f : l == 2 ? 800f : 600f; };   // fixed fallback table when no staff are listed

    public int level { get; set; } = 1;
    public int stageStart { get; set; }
    public int serviceDays { get; set; }
    public int purchaseDay { get; set; } = -1;
    public float payroll { get; set; }
    public float devPool { get; set; }
    public float devFunded { get; set; }
    public float totalWages { get; set; }
    public float totalDev { get; set; }

    public float Wages => WageTable(level);
    public float LaunderCap => LevelLaunder[Mathf.Clamp(level, 1, MaxLevel) - 1];
    public float StageCostNow => level >= MaxLevel ? 0 : StageCost[level - 1];
    public int StageDaysNow => level >= MaxLevel ? 0 : StageDays[level - 1];
    /// <summary>
    /// Spreads the stage cost over its minimum days, rounded up: level 1 is 8000/7 = 1142.86, so
    /// 1143 a day; level 4 is 30000/14, so 2143.
    /// </summary>
    public float DailyDevLimit => level >= MaxLevel ? 0 : Mathf.Ceil(StageCostNow / StageDaysNow);
    public int unpaidDays { get; set; }
    public int lastSettledDay { get; set; } = -1;
    public bool staffedToday { get; set; } = true;   // payroll this morning paid the wages: the crew worked
    public int levelAnnounced { get; set; } = 1;

    // Shop ledger.
    public int deliveries { get; set; }
    public int courier { get; set; }
    public int lastDeliveryDay { get; set; } = -1;
    // Supplier credit and the cash locker (the illegal-supplies book).
    public float premiumPaid { get; set; }
    public float lockerCash { get; set; }   // cash for the locker: pays off credit, then buys supplies
    public float debt { get; set; }   // supplies on credit awaiting the Wednesday statement
    public float Credit => CreditLimit[Mathf.Clamp(level, 1, MaxLevel) - 1];
    public float CreditLeft => Mathf.Max(0, Credit - debt);
    public int statementDueDay { get; set; } = -1;
    public int lastStatementDay { get; set; } = -1;
    public float statement { get; set; }   // delivered statement waiting for payment
    // Cash into the locker: debt first (which re-opens the credit line), then lockerCash.
    public void LockerDeposit(float a) { float r = Mathf.Min(a, debt); debt -= r; statement = Mathf.Max(0, statement - r); lockerCash += a - r; }

    public bool suspended { get; set; }   // late Wednesday statement: no new illegal orders until paid
    public float illegalBought { get; set; }   // supplies charged as illegal orders

    // Illegal supplies, open from level 3 (the warehouse): paid out of the cash locker first,
    // the rest charged to the credit line (the per-level credit limit).
    public bool ChargeIllegal(float cost, out string why)
    {
        why = "";
        if (level < 3) { why = "Illegal supplies open at level 3 (the warehouse)."; return false; }
        if (suspended) { why = $"The supplier statement (${statement:N0}) is overdue: pay it into the cash locker first."; return false; }
        var fromLocker = Mathf.Min(lockerCash, cost);
        var fromCredit = cost - fromLocker;
        // The 0.5 allows for float rounding. A refusal changes nothing: locker 100, credit left
        // 300 and cost 500 needs 400 on credit, so it is refused.
        if (fromCredit > CreditLeft + 0.5f) { why = $"Not enough in the cash locker (${lockerCash:N0}) and credit left (${CreditLeft:N0}) for ${cost:N0}."; return false; }
        // The locker is drained before any credit is used.
        lockerCash -= fromLocker; debt += fromCredit; illegalBought += cost;
        return true;
    }

    // One in-game day passing: the payroll is paid first, then the development pool funds
    // the current level (capped at the daily development-fund limit and the cost still
    // open), then the service days are counted and the level may go up.
    public (bool, bool) PassDay(int day)
    {
        // The caller loops until lastSettledDay reaches Today, so it must be advanced here on
        // every call.
        lastSettledDay = day;
        bool upgraded = false;
        // This reads the staffing of the previous morning, so it has to be taken before
        // staffedToday is overwritten below.
        bool workedYesterday = staffedToday && lastDeliveryDay == day - 1;
        float wages = Wages;
        // The 0.005 lets a payroll that equals the wages after float rounding still pay.
        staffedToday = payroll + 0.005f >= wages;
        if (staffedToday) { payroll -= wages; totalWages += wages; unpaidDays = 0; }
        else unpaidDays++;
        if (level < MaxLevel)
        {
            if (staffedToday)
            {
                // Development only moves on paid mornings, and never past the daily limit or the
                // cost still open; whatever is left stays in devPool for later stages.
                float funding = Mathf.Min(devPool, DailyDevLimit, StageCostNow - devFunded);
                if (funding > 0) { devPool -= funding; devFunded += funding; totalDev += funding; }
            }
            if (workedYesterday || ScamazonModel.CountAllPaidDays && staffedToday) serviceDays++;
            // At most one level per day. devFunded and serviceDays restart at zero, and the day
            // count restarts from this day.
            if (devFunded >= StageCostNow - 0.5f && day - stageStart >= StageDaysNow && serviceDays >= ServiceDaysNeeded)
            {
                level++; stageStart = day; devFunded = 0; serviceDays = 0; upgraded = true;
            }
        }
        return (staffedToday, upgraded);
    }

    // Progress towards the next level, for display.
    public string NextLevel() => level >= MaxLevel ? "fully grown" : $"level {level + 1} ({LevelName[level]}): development ${devFunded:N0} of ${StageCostNow:N0}, service days {Math.Min(serviceDays, ServiceDaysNeeded)} of {ServiceDaysNeeded}, at least {StageDaysNow} days at this level";
    // Count every paid morning as a service day.
    public static bool CountAllPaidDays = false;
}

public static class Scamazon
{
    public const string UnitId = "procurement";
    public const string GarageUnit = "scamazon-house";
    public const float Price = 25000f;

    public static ScamazonModel M;
    // The save key the record was loaded for.
    private static string loadedKey;
    private static Properties.Unit unit;
    private static bool wasSaving;

    // The day is the game's own clock (days elapsed), plus a test offset.
    public static int DayOffset = 0;
    /// <summary>
    /// Null when there is no unit or property, or when the property is not a Business.
    /// </summary>
    public static Business Biz => unit?.prop?.TryCast<Business>();
    public static int Today
    {
        get
        {
            // Without a time manager, the day is just the test offset.
            try { return NetworkSingleton<TimeManager>.Instance.ElapsedDays + DayOffset; } catch { return DayOffset; }
        }
    }
    private static int ClockTime { get { try { return NetworkSingleton<TimeManager>.Instance.CurrentTime; } catch { return 1200; } } }
    private static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;
    public static float Cash { get { try { return Money.cashBalance; } catch { return 0; } } }

    // The company's physical presence: the house garage at levels 1-2, the warehouse from level 3.
    private static readonly Dictionary<string, (Vector3 pos, float yaw)> garage = new();
    private static readonly Dictionary<string, (Vector3 pos, float yaw)> depot = new();
    public static bool AtWarehouse => M != null && M.level >= 3;

    // Finds the company's unit and reads the garage and warehouse anchors from properties.json.
    public static void Setup(string islandDir)
    {
        unit = Properties.Find(UnitId);
        // Clearing the record and key makes the next poll load the save afresh; -99 is never a
        // real placement key, so Place runs again.
        M = null;
        loadedKey = null;
        placedKey = -99;
        garage.Clear(); depot.Clear();
        if (unit == null) { Report = "scamazon: the company is not a property (" + (Properties.NotBuilt.TryGetValue(UnitId, out var w) ? w : "?") + ")"; return; }
        try
        {
            // A missing or broken file only warns; the anchor maps stay empty and Post falls back
            // to fixed or zero spots.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(islandDir, "properties.json")));
            var us = doc.RootElement.GetProperty("units");
            Read(us, GarageUnit, garage);
            Read(us, UnitId, depot);
        }
        catch (Exception e) { BreakwaterMod.Log.Warning("scamazon anchors: " + e.Message); }
        try { var b = Biz; if (b != null) ScamazonTerminal.Build(b); } catch (Exception e) { BreakwaterMod.Log.Error("scamazon terminal: " + e); }
        try { ScamazonShop.SetupDocks(unit, garage, depot); } catch (Exception e) { BreakwaterMod.Log.Error("scamazon docks: " + e); }
        Report = $"scamazon: company '{unit.name}' ({unit.code}) for ${unit.price:N0}; garage anchors {garage.Count}, warehouse anchors {depot.Count}, staff {IslandNpcs.ScamazonStaff.Count}, wages L1 ${ScamazonModel.WageTable(1):N0} L4 ${ScamazonModel.WageTable(4):N0}; {ScamazonTerminal.Report}";
        BreakwaterMod.Log.Msg(Report);
    }

    private static void Read(JsonElement units, string id, Dictionary<string, (Vector3, float)> into)
    {
        if (!units.TryGetProperty(id, out var u) || !u.TryGetProperty("anchors", out var an)) return;
        foreach (var a in an.EnumerateArray())
        {
            var p = a.GetProperty("position");
            // Yaw is 0 when it is missing or not a number.
            var y = a.TryGetProperty("yawDeg", out var ya) && ya.ValueKind == JsonValueKind.Number ? ya.GetSingle() : 0f;
            // The name is the key, so a repeated name keeps the last anchor.
            into[a.GetProperty("name").GetString()] = (Util.FromBlender(new Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle())), y);
        }
    }

    public static readonly SharedRecord<ScamazonModel> Rec = new SharedRecord<ScamazonModel>("SC", null);
    public static void RecInit() { }

    // Host transfers the state to the guest when joining; guest changes are requests.
    public static readonly string ReqPayroll = Coop.Req("SC_payroll");
    public static readonly string ReqDev = Coop.Req("SC_dev");
    public static readonly string ReqLocker = Coop.Req("SC_locker");
    public static readonly string ReqIllegal = Coop.Req("SC_illegal");
    public static readonly string ReqPremium = Coop.Req("SC_premium");

    public static string StatePath(string key) => Path.Combine(BreakwaterMod.Dir, "saves", key, "scamazon.json");

    private static void LoadState()
    {
        var key = Blunder.SaveKey();
        if (key == null || !NativeState.Ready) return;
        // Guests pull on every poll, not once per key, so they follow the host's changes.
        if (!Coop.IsHost)
        {
            // A joiner reads the host's record and never writes its own.
            loadedKey = key;
            var j = Rec.Pull();
            var old = M;
            // Staff only need re-posting when the company appears, disappears or changes level.
            if ((j == null) != (old == null) || (j != null && j.level != old.level)) placedKey = -99;   // the staff moved
            M = j;
            return;
        }
        // The host loads once per save key.
        if (key == loadedKey) return;
        loadedKey = key;
        placedKey = -99;
        M = Rec.Pull();
        var from = "the game's save variables";
        // The old file is only read when the shared record holds nothing.
        if (M == null && File.Exists(StatePath(key)))
        {
            try { M = JsonSerializer.Deserialize<ScamazonModel>(File.ReadAllText(StatePath(key))); from = "the old file beside the save"; }
            catch (Exception e) { BreakwaterMod.Log.Warning("scamazon state: " + e.Message); }
        }
        // Pushes even a null record, so guests learn that this save has no company.
        Rec.Resend(); Rec.Push(M);
        LoadReport = M != null ? $"scamazon: company loaded from {from} - level {M.level}, payroll ${M.payroll:N0}, development ${M.devFunded:N0}+${M.devPool:N0}, locker ${M.lockerCash:N0}, debt ${M.debt:N0}"
            : "scamazon: no company in this save";
        BreakwaterMod.Log.Msg(LoadReport);
    }

    public static void SaveState()
    {
        // A guest, or a host before loading, must never overwrite the shared record.
        if (!Coop.IsHost || loadedKey == null) return;
        Rec.Push(M);
    }

    private static void Notify(string title, string text)
    {
        try { Singleton<NotificationsManager>.Instance.SendNotification(title, text, null, 6f, true); } catch { }
        BreakwaterMod.Log.Msg("scamazon: " + title + " - " + text);
    }

    private static float nextPoll;
    public static void Update()
    {
        if (unit?.prop == null) return;
        if (Time.unscaledTime >= nextPoll)
        {
            // Unscaled time keeps the one-second poll running while game time is paused or scaled.
            nextPoll = Time.unscaledTime + 1f;
            LoadState();
            var biz = Biz;
            var loaded = false;
            try { loaded = Singleton<LoadManager>.Instance.IsGameLoaded; } catch { }
            if (Coop.IsHost && loadedKey != null)
            {
                // A record left over for a company this save does not own is discarded.
                if (loaded && biz != null && !biz.IsOwned && M != null)
                { BreakwaterMod.Log.Msg("scamazon: the company is not owned in this save - record dropped"); M = null; }
                if (loaded && biz != null && biz.IsOwned && M == null)
                {
                    // Starts at level 1, in the garage.
                    M = new ScamazonModel { purchaseDay = Today, lastSettledDay = Today, stageStart = Today };
                    Notify("Scamazon", "The company is yours. Geoff runs it from the garage; fill the payroll locker at the dispatch desk. Order from Scamazon in the phone's Delivery app.");
                }
                if (M != null)
                {
                    float a;
                    if ((a = Coop.Take(ReqPayroll)) > 0) M.payroll += a;
                    if ((a = Coop.Take(ReqDev)) > 0) M.devPool += a;
                    if ((a = Coop.Take(ReqLocker)) > 0) M.LockerDeposit(a);
                    // The host re-checks a guest's order; if that fails the cost still goes on the
                    // credit line, so the order is never free.
                    if (Coop.Take(ReqIllegal) is { } ill && ill > 0 && !M.ChargeIllegal(ill, out _)) { M.debt += ill; M.illegalBought += ill; }   // insurance if a guest's order slipped past the station's check: lands on the credit line, never free
                    // A fifth of each premium feeds development: 1000 paid adds 200 to devPool.
                    if ((a = Coop.Take(ReqPremium)) > 0) { M.premiumPaid += a; M.devPool += a * 0.2f; }
                    // Waits for 700 on the next day, but settles at once when more than one day
                    // has been skipped.
                    if (Today > M.lastSettledDay && (ClockTime >= 700 || Today > M.lastSettledDay + 1)) Mornings();
                    // Upgrades settle as each morning passes (Mornings); ClockTime >= 700 waits for the morning.
                    try { Locker(); } catch (Exception e) { BreakwaterMod.Log.Warning("scamazon locker: " + e.Message); }
                }
                SaveState();
            }
            // The business's laundering capacity follows the level; the 0.5 margin avoids
            // rewriting it on float noise.
            if (M != null && biz != null && Coop.IsHost && Mathf.Abs(biz.LaunderCapacity - M.LaunderCap) > 0.5f) biz.LaunderCapacity = M.LaunderCap;
            try { ScamazonShop.Update(); } catch (Exception e) { BreakwaterMod.Log.Warning("scamazon shop: " + e.Message); }
        }
        // Placement runs on its own two-second timer, so a failed poll does not stop it.
        if (Time.unscaledTime >= nextPlace)
        {
            nextPlace = Time.unscaledTime + 2f;
            try { Place(); } catch (Exception e) { PlaceReport = "place: " + e.Message; }
        }
        ScamazonTerminal.Update();
    }
    private static float nextPlace;

    // Settles every morning since the last one: wages from the payroll locker, development
    // and level-ups, each announced as a notification.
    private static void Mornings()
    {
        int was = M.level; float wages = 0; int workedDays = 0, unpaidDays = 0;
        while (M.lastSettledDay < Today)
        {
            float before = M.payroll;
            // PassDay advances lastSettledDay, which ends the loop.
            bool staffed = M.PassDay(M.lastSettledDay + 1).Item1;
            if (staffed) { wages += before - M.payroll; workedDays++; } else unpaidDays++;
        }
        if (wages > 0) Notify("Scamazon payroll", $"-${wages:N0} wages from the payroll locker ({workedDays} day(s)); ${M.payroll:N0} left");
        if (unpaidDays > 0) Notify("Scamazon", $"The payroll locker could not cover ${M.Wages:N0} in wages: the crew stayed home ({unpaidDays} day(s)). Fill it at the dispatch desk.");
        // Several mornings can add several levels; each one is announced in turn.
        for (int l = was + 1; l <= M.level; l++)
        {
            var added = new List<string>();
            foreach (var s in IslandNpcs.ScamazonStaff) if (s.hireLevel == l) added.Add(s.name + " (" + s.role + ")");
            Notify($"Scamazon - level {l}: {ScamazonModel.LevelName[l - 1]}",
                (l == 3 ? "The company moves into the warehouse on Lantern Drive. " : "")
                + (added.Count > 0 ? "Joining: " + string.Join(", ", added) + ". " : "")
                + $"Laundering ${ScamazonModel.LevelLaunder[l - 1]:N0}/day.");
            M.levelAnnounced = l;
        }
        placedKey = -99;   // the staff may have moved: re-lay the spots
    }

    // ---- actions ------------------------------------------------------------

    // Payroll, development fund or cash locker top-up from the player's pocket, host-arbitrated.
    public enum Fund { Payroll, Development, Locker }
    public static string Deposit(bool payroll, float amount) => Deposit(payroll ? Fund.Payroll : Fund.Development, amount);
    public static string Deposit(Fund f, float amount)
    {
        if (M == null) return "Scamazon is not yours.";
        if (f == Fund.Locker && M.level < 3) return "The cash locker opens with the warehouse (level 3).";
        // Floored and capped by pocket cash: asking 250.7 with 100 on hand deposits 100.
        amount = Mathf.Floor(Mathf.Min(amount, Cash));
        if (amount < 1) return "No cash on you.";
        try { Money.ChangeCashBalance(-amount, true, true); } catch (Exception e) { return "Deposit failed: " + e.Message; }
        if (f == Fund.Payroll) M.payroll += amount;
        else if (f == Fund.Development) M.devPool += amount;
        else M.LockerDeposit(amount);
        // A guest applies the deposit locally for display and asks the host; the next pull
        // replaces it with the host's record.
        if (!Coop.IsHost) Coop.Ask(f == Fund.Payroll ? ReqPayroll : f == Fund.Development ? ReqDev : ReqLocker, amount);
        SaveState();
        return f == Fund.Development ? $"${amount:N0} into the development fund (${M.devPool:N0} waiting, up to ${M.DailyDevLimit:N0} a day is spent)"
            : f == Fund.Payroll ? $"${amount:N0} into the payroll locker (${M.payroll:N0}, {M.payroll / Mathf.Max(1, M.Wages):F1} days of wages)"
            : $"${amount:N0} into the cash locker: debt ${M.debt:N0}, locker cash ${M.lockerCash:N0}";
    }

    // Wednesday statement and the late-payment sanction; an overdue statement blocks the next
    // illegal order until it is paid.
    private static void Locker()
    {
        if (M.level < 3) return;   // the locker and the statement come with level 3
        int today = Today, t = ClockTime;
        // Issued at most once a day via lastStatementDay, and only when debt is owed; it falls due
        // two days later at 1200, unless a statement is still open, whose due day stands.
        if (DayOfWeek == 0 && t >= 1200 && M.lastStatementDay != today)
        { M.lastStatementDay = today; if (M.debt > 0.5f) { if (M.statement <= 0.5f) M.statementDueDay = today + 2; M.statement = M.debt; Notify("Scamazon supplier statement", $"${M.statement:N0} owed for last week's supplies. Due Wednesday 12:00 - pay into the cash locker at the dispatch desk."); } }
        // Overdue means an open statement after its due day, or on the due day from 1200 on.
        bool overdue = M.statement > 0.5f && (today > M.statementDueDay || (today == M.statementDueDay && t >= 1200));
        if (overdue && !M.suspended) { M.suspended = true; Notify("Scamazon", $"The supplier statement (${M.statement:N0}) is overdue: no new illegal orders until it is paid."); }
        // Lifted once deposits bring the statement down to 0.5 or less.
        if (!overdue && M.suspended) { M.suspended = false; Notify("Scamazon", "Statement settled: illegal supplies are open again."); }
    }

    public static int DayOfWeek { get { try { return ((int)NetworkSingleton<TimeManager>.Instance.CurrentDay + DayOfWeekOffset) % 7; } catch { return 0; } } }
    public static int DayOfWeekOffset = 0;

    // whether staff hired at this level are on the books
    public static bool Hired(int level) => M != null && M.level >= level;

    // Spot at a post; k spreads several workers at the same post
    public static (Vector3 pos, Vector3 facing) Post(string post, int k)   // (pos, facing)
    {
        bool w = AtWarehouse;
        var map = w ? depot : garage;
        Vector3 pos;
        var facing = Vector3.forward;   // the direction the staffer faces
        if (post == "desk")
        {
            if (w && depot.TryGetValue("dispatch_desk", out var dp)) { pos = dp.pos; facing = Util.FromBlender(new Vector3(0, 1, 0)); }
            else { pos = Util.FromBlender(new Vector3(-58.55f, 391.75f, -3.45f)); facing = Util.FromBlender(new Vector3(0, -1, 0)); }   // garage: front of the workbench desk
        }
        else if (post == "locker")
            pos = map.TryGetValue("cash_locker", out var lk) ? lk.pos : map.TryGetValue("packing_station", out var ps) ? ps.pos : Vector3.zero;
        else
        {
            // dock: the warehouse alternates its two docks; in the garage every second worker packs
            string a = w ? (k % 2 == 0 ? "loading_dock_1" : "loading_dock_2") : "loading_dock";
            if (!w && k % 2 == 1 && map.ContainsKey("packing_station")) a = "packing_station";
            pos = map.TryGetValue(a, out var d) ? d.pos : Vector3.zero;
        }
        // A zero position means no anchor was found; callers skip it.
        if (pos == Vector3.zero) return (pos, facing);
        // Each extra worker is set 0.9 m out, turned 137° further round: k=1 at 137°, k=2 at 274°.
        // The first worker stands on the spot.
        pos += Quaternion.Euler(0, 137f * k, 0) * Vector3.forward * (k == 0 ? 0f : 0.9f);   // spread the workers a little apart
        // Snaps to the navmesh within 1.5 m; if none is found, the raw point is kept.
        if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var h, 1.5f, UnityEngine.AI.NavMesh.AllAreas)) pos = h.position;
        return (pos, facing);
    }

    // Posts the staff NPCs at their work spots or at home, once per level and payroll state.
    private static int placedKey = -99;   // last level+staffed state posted
    public static string PlaceReport = "";
    private static void Place()
    {
        if (IslandNpcs.ScamazonWork.Count == 0 || !IslandNpcs.Ready) return;
        // Level and staffing packed into one number: level 3 staffed is 31, unstaffed 30, no
        // company -1.
        int key = M == null ? -1 : M.level * 10 + (M.staffedToday ? 1 : 0);
        if (key == placedKey) return;
        placedKey = key;
        var used = new Dictionary<string, int>();
        var log = new System.Text.StringBuilder();
        int moved = 0;
        foreach (var s in IslandNpcs.ScamazonStaff)
        {
            var r = IslandNpcs.FindRec(s.name);
            if (r == null || !IslandNpcs.ScamazonWork.TryGetValue(r.id, out var t)) continue;
            bool working = M != null && Hired(s.hireLevel) && M.staffedToday;
            var face = Vector3.forward;
            Vector3 pos; string where;
            if (working)
            {
                // The running count per post gives each worker its own spread index.
                int n = used.TryGetValue(s.post, out var c) ? c : 0; used[s.post] = n + 1;
                var pr = Post(s.post, n); pos = pr.pos; face = pr.facing; where = (AtWarehouse ? "warehouse " : "garage ") + s.post;
            }
            else
            {
                // off duty they are at home
                if (s.post == "desk" && M == null && depot.TryGetValue("poi", out var poi))
                { pos = poi.pos; if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var h2, 2f, UnityEngine.AI.NavMesh.AllAreas)) pos = h2.position; where = "by the warehouse (company not sold yet)"; }
                else { pos = IslandNpcs.HomeFront(r); where = M != null && Hired(s.hireLevel) ? "home (payroll unpaid)" : "home (not hired)"; }
            }
            if (pos == Vector3.zero) continue;
            log.Append(" [" + s.name + ": " + where + "]");
            // Only moves NPCs more than 0.5 m off (0.25 is the squared distance), so a re-run
            // leaves placed staff alone.
            if ((t.position - pos).sqrMagnitude > 0.25f)
            {
                t.position = pos;
                // A near-zero facing would give a bad LookRotation, so the rotation is kept.
                if (face.sqrMagnitude > 0.1f) t.rotation = Quaternion.LookRotation(face);
                IslandNpcs.Refresh(r);
                moved++;
            }
        }
        PlaceReport = $"staff spots ({moved} moved):" + log;
        ScamazonTerminal.Place(AtWarehouse);
    }

    // Current spot of a staffer's NPC.
    public static Vector3 SpotOf(string name)
    {
        var r = IslandNpcs.FindRec(name);
        return r != null && IslandNpcs.ScamazonWork.TryGetValue(r.id, out var t) ? t.position : Vector3.zero;
    }

    public static void Clear()
    {
        ScamazonTerminal.Clear();
        unit = null; M = null; loadedKey = null; placedKey = -99;
        garage.Clear(); depot.Clear();
    }
    public static string LoadReport = "";
    public static string Report = "scamazon not set up";
    // One stack: an order the courier brings.
    public static (string item, int quantity)[] ConsignmentSmall = { ("soil", 5) };
}
