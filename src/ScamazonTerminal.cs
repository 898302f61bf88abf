using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using Object = UnityEngine.Object;

namespace Breakwater;

/// <summary>A copy of the game's laundering-station screen bound to the Scamazon business: on the garage desk
/// at levels 1-2, at the depot's dispatch desk from level 3.</summary>
public static class ScamazonTerminal
{
    public static string Report = "scamazon terminal not built";
    public static string Message = "";
    public static LaunderingInterface UI;
    public static GameObject Root;
    public static bool AtDepot;
    public static List<Button> FundButtons = new();

    // Tab 0 is the game's own laundering screen; tabs 1-3 are ours, laid over its canvas.
    private static readonly string[] TabNames = { "Laundering", "Company", "Crew", "Funds" };
    private static readonly List<GameObject> pages = new();
    private static readonly List<GameObject> native = new();
    private static TextMeshProUGUI company, crew, funds, answer;
    // The six fund buttons: a small and a large payment into each fund.
    private static readonly (Scamazon.Fund fund, float amount)[] Plan =
    {
        (Scamazon.Fund.Payroll, 1000f), (Scamazon.Fund.Payroll, 5000f),
        (Scamazon.Fund.Development, 1000f), (Scamazon.Fund.Development, 5000f),
        (Scamazon.Fund.Locker, 1000f), (Scamazon.Fund.Locker, 5000f),
    };
    // The screen stands this far past the desk worker's spot, on the desk top.
    private const float DeskReach = 0.6f;
    private static float nextText;

    public static void Build(Business business)
    {
        Clear();
        UI = BlunderTerminal.CopyScreen("BW Scamazon terminal", business, out Root);
        if (UI == null) { Report = "scamazon terminal: no laundering station screen to copy"; return; }
        Tabs(UI.canvas != null ? UI.canvas.transform : UI.transform);
        Root.SetActive(false);
        Place(Scamazon.AtWarehouse);
        ShowTab(0);
    }

    private static void Tabs(Transform canvas)
    {
        var font = BlunderTerminal.TabStrip(UI, canvas, TabNames, native, pages, ShowTab, 260f);
        company = Label(pages[0].transform, "Text", new Vector2(0f, 0f), new Vector2(560f, 400f), font);
        crew = Label(pages[1].transform, "Text", new Vector2(0f, 0f), new Vector2(560f, 400f), font);
        funds = Label(pages[2].transform, "Text", new Vector2(0f, 120f), new Vector2(560f, 160f), font);
        for (int i = 0; i < Plan.Length; i++)
        {
            var (fund, amount) = Plan[i];
            var b = Btn(pages[2].transform, $"Fund {fund} {amount:F0}", $"{fund} +${amount:N0}",
                new Vector2(i % 2 == 0 ? -140f : 140f, 10f - 60f * (i / 2)), font, () => Pay(fund, amount));
            FundButtons.Add(b);
        }
        answer = Label(pages[2].transform, "Answer", new Vector2(0f, -180f), new Vector2(560f, 50f), font);
    }

    private static TextMeshProUGUI Label(Transform parent, string name, Vector2 at, Vector2 size, TMP_FontAsset font) =>
        BlunderTerminal.Label(parent, name, at, size, font);

    // The fund buttons carry their amount, so every button here is wider than Blunder's.
    private static Button Btn(Transform parent, string name, string text, Vector2 at, TMP_FontAsset font, Action click) =>
        BlunderTerminal.Btn(parent, name, text, at, font, click, 260f);

    private static void Pay(Scamazon.Fund fund, float amount)
    {
        Message = Scamazon.Deposit(fund, amount);
        if (answer != null) answer.text = Message;
        Texts();
    }

    public static void ShowTab(int tab)
    {
        if (UI == null) return;
        BlunderTerminal.ShowPage(native, pages, Mathf.Clamp(tab, 0, TabNames.Length - 1));
        Texts();
    }

    // What tabs 1-3 say about the company, as it stands now.
    private static void Texts()
    {
        var m = Scamazon.M;
        if (company == null || m == null) return;
        company.text = $"Scamazon - level {m.level}, {ScamazonModel.LevelName[m.level - 1]}\n"
            + $"Laundering ${m.LaunderCap:N0} a day\nNext: {m.NextLevel()}\n"
            + $"Deliveries {m.deliveries}, wages paid ${m.totalWages:N0}, development spent ${m.totalDev:N0}";
        var sb = new System.Text.StringBuilder($"Wages ${m.Wages:N0} a day; {(m.staffedToday ? "the crew is at work" : "the crew stayed home (payroll unpaid)")}\n");
        foreach (var s in IslandNpcs.ScamazonStaff)
            sb.Append($"{s.name}, {s.role}: {(Scamazon.Hired(s.hireLevel) ? $"${s.wage:N0} a day" : $"joins at level {s.hireLevel}")}\n");
        crew.text = sb.ToString();
        funds.text = $"Payroll locker ${m.payroll:N0} ({m.payroll / Mathf.Max(1f, m.Wages):F1} days of wages)\n"
            + $"Development fund ${m.devPool:N0} waiting (up to ${m.DailyDevLimit:N0} a day)\n"
            + (m.level >= 3 ? $"Cash locker ${m.lockerCash:N0}, supplier debt ${m.debt:N0}" : "The cash locker opens with the warehouse (level 3)")
            + $"\nCash on you ${Scamazon.Cash:N0}";
    }

    // On the desk where the desk worker stands: the garage workbench, or the depot's dispatch desk.
    public static void Place(bool atWarehouse)
    {
        if (Root == null) return;
        var (pos, face) = Scamazon.Post("desk", 0);
        if (pos == Vector3.zero) { Report = "scamazon terminal: no desk to stand on"; return; }
        face.y = 0f; face.Normalize();
        Root.transform.position = pos + face * DeskReach;
        // The screen faces the worker: its forward points back at the desk spot.
        Root.transform.rotation = Quaternion.LookRotation(-face);
        AtDepot = atWarehouse;
        Report = $"scamazon terminal: the game's laundering screen on the {(atWarehouse ? "depot's dispatch desk" : "garage desk")} at {Util.V(Root.transform.position)}, {FundButtons.Count} fund buttons";
    }

    public static void Update()
    {
        if (Root == null || UI == null) return;
        // Shown while the company is the player's; it follows the company to the depot.
        bool show = Scamazon.M != null;
        if (Root.activeSelf != show) Root.SetActive(show);
        if (!show) { if (UI.IsOpen) UI.OnClose(); return; }
        if (AtDepot != Scamazon.AtWarehouse) Place(Scamazon.AtWarehouse);
        if (UI.IsOpen && Time.unscaledTime >= nextText) { nextText = Time.unscaledTime + 0.5f; Texts(); }
    }

    public static void Clear()
    {
        if (Root != null) Object.Destroy(Root);
        Root = null; UI = null; AtDepot = false;
        FundButtons = new List<Button>();
        pages.Clear(); native.Clear();
        company = crew = funds = answer = null;
        Message = "";
        Report = "scamazon terminal not built";
    }
}
