using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using Object = UnityEngine.Object;

namespace Breakwater;

/// <summary>The game's laundering screen for the Blunder Misfits office, at its laundering_terminal anchor,
/// with the operations percentage.</summary>
public static class BlunderTerminal
{
    public static string Report = "blunder terminal not built";
    public static int Pct;
    public static LaunderingInterface UI;
    public static GameObject Root;

    // Tab 0 is the game's own laundering screen with the operations share beside it; tabs 1-3 are ours.
    private static readonly string[] TabNames = { "Laundering", "Company", "Operations", "Staff" };
    private static readonly List<GameObject> pages = new();
    private static readonly List<GameObject> native = new();
    private static TextMeshProUGUI share, company, operations, staff;
    // One press of the share buttons moves the percentage this much.
    private const int PctStep = 10;
    private static float nextText;

    public static void Build(Business business)
    {
        Clear();
        UI = CopyScreen("BW Blunder terminal", business, out Root);
        if (UI == null) { Report = "blunder terminal: no laundering station screen to copy"; return; }
        Tabs(UI.canvas != null ? UI.canvas.transform : UI.transform);
        Root.SetActive(false);
        if (Blunder.hasTerminal)
        {
            Root.transform.position = Blunder.terminal;
            Root.transform.rotation = Quaternion.LookRotation(Blunder.terminalLook);
            Report = $"blunder terminal: the game's laundering screen at the laundering_terminal anchor {Util.V(Blunder.terminal)}";
        }
        else
        {
            Root.transform.position = business.transform.position;
            Report = "blunder terminal: no laundering_terminal anchor, the screen stands at the office's origin";
        }
        SetPct(Pct);
        ShowTab(0);
    }

    private static void Tabs(Transform canvas)
    {
        var font = TabStrip(UI, canvas, TabNames, native, pages, ShowTab);
        // The share of each deposit that funds the branch's operations, set before confirming.
        var box = Node(canvas, "BW operations share", new Vector2(0f, -250f), new Vector2(600f, 50f));
        native.Add(box);
        Btn(box.transform, "Share down", $"-{PctStep}%", new Vector2(-220f, 0f), font, () => SetPct(Pct - PctStep));
        share = Label(box.transform, "Share", Vector2.zero, new Vector2(300f, 44f), font);
        share.alignment = TextAlignmentOptions.Center;
        Btn(box.transform, "Share up", $"+{PctStep}%", new Vector2(220f, 0f), font, () => SetPct(Pct + PctStep));
        company = Label(pages[0].transform, "Text", Vector2.zero, new Vector2(560f, 400f), font);
        operations = Label(pages[1].transform, "Text", Vector2.zero, new Vector2(560f, 400f), font);
        staff = Label(pages[2].transform, "Text", Vector2.zero, new Vector2(560f, 400f), font);
    }

    /// <summary>A copy of the screen on the game's laundering station, bound to the business, under a new
    /// root of the given name; null when the game has no station to copy.</summary>
    internal static LaunderingInterface CopyScreen(string rootName, Business business, out GameObject root)
    {
        root = null;
        // The station the players build carries the screen (see LaunderProbe).
        var def = Registry.GetItem("launderingstation")?.TryCast<BuildableItemDefinition>();
        var station = def?.BuiltItem != null ? def.BuiltItem.transform : null;
        var li = station != null ? station.GetComponentInChildren<LaunderingInterface>(true) : null;
        if (li == null) return null;
        root = new GameObject(rootName);
        // The copy keeps the height and turn the screen has on the game's station, which stands on
        // the floor as the anchor does.
        var copy = Object.Instantiate(li.gameObject, root.transform);
        copy.name = li.gameObject.name;
        copy.transform.localPosition = station.InverseTransformPoint(li.transform.position);
        copy.transform.localRotation = Quaternion.Inverse(station.rotation) * li.transform.rotation;
        var ui = copy.GetComponent<LaunderingInterface>();
        ui.Business = business;
        return ui;
    }

    /// <summary>Keeps the canvas's own children as tab 0, adds a strip of tab buttons that call show and
    /// an empty page for each further tab, and gives the font of the screen's labels.</summary>
    internal static TMP_FontAsset TabStrip(LaunderingInterface ui, Transform canvas, string[] names, List<GameObject> native, List<GameObject> pages, Action<int> show, float width = 120f)
    {
        native.Clear();
        for (int i = 0; i < canvas.childCount; i++) native.Add(canvas.GetChild(i).gameObject);
        var font = ui.launderCapacityLabel != null ? ui.launderCapacityLabel.font : null;
        var strip = Node(canvas, "BW tabs", new Vector2(0f, 230f), new Vector2(600f, 40f));
        for (int i = 0; i < names.Length; i++)
        {
            int t = i;
            Btn(strip.transform, "Tab " + names[i], names[i], new Vector2(-225f + 150f * i, 0f), font, () => show(t), width);
        }
        for (int i = 1; i < names.Length; i++) pages.Add(Node(canvas, "BW " + names[i], new Vector2(0f, -20f), new Vector2(600f, 420f)));
        return font;
    }

    /// <summary>Shows the game's own screen for tab 0, else the page of that tab.</summary>
    internal static void ShowPage(List<GameObject> native, List<GameObject> pages, int tab)
    {
        foreach (var go in native) if (go != null) go.SetActive(tab == 0);
        for (int i = 0; i < pages.Count; i++) pages[i].SetActive(tab == i + 1);
    }

    internal static GameObject Node(Transform parent, string name, Vector2 at, Vector2 size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchoredPosition = at; rt.sizeDelta = size;
        return go;
    }

    internal static TextMeshProUGUI Label(Transform parent, string name, Vector2 at, Vector2 size, TMP_FontAsset font)
    {
        var t = Node(parent, name, at, size).AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.fontSize = 20; t.alignment = TextAlignmentOptions.TopLeft; t.color = Color.white;
        return t;
    }

    internal static Button Btn(Transform parent, string name, string text, Vector2 at, TMP_FontAsset font, Action click, float width = 120f)
    {
        var go = Node(parent, name, at, new Vector2(width, 44f));
        go.AddComponent<Image>().color = new Color(0.16f, 0.2f, 0.28f, 1f);
        var b = go.AddComponent<Button>();
        var l = Label(go.transform, "Label", Vector2.zero, new Vector2(width - 10f, 40f), font);
        l.text = text; l.alignment = TextAlignmentOptions.Center;
        b.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(click));
        return b;
    }

    /// <summary>The share of the next deposits that goes to business operations, 0-100%.</summary>
    public static void SetPct(int pct)
    {
        Pct = Mathf.Clamp(pct, 0, 100);
        if (share != null) share.text = $"Operations: {Pct}% of each deposit";
    }

    public static void ShowTab(int tab)
    {
        if (UI == null) return;
        ShowPage(native, pages, Mathf.Clamp(tab, 0, TabNames.Length - 1));
        Texts();
    }

    // What tabs 1-3 say about the branch, as it stands now.
    private static void Texts()
    {
        var m = Blunder.M;
        if (company == null || m == null) return;
        company.text = $"Blunder Misfits Paper Company - {m.LevelNameNow()}\n"
            + $"Revenue ${m.revenue:N0} a week, owner income ${m.DailyIncome:N0} a day\n"
            + $"Laundering ${m.LaunderCap:N0} a day, ${Blunder.RoomToday():N0} of it free now\nNext: {m.NextLevel()}";
        var sb = new System.Text.StringBuilder($"Operations: {Pct}% of each deposit, ${m.Available(Blunder.Today):N0} can be taken today\n");
        foreach (var o in m.ops) sb.Append($"${o.amount:N0} laundering, ${o.reserved:N0} for operations ({o.pct:F0}%)\n");
        foreach (var t in m.pending) sb.Append($"+${t.add:N0} a week of revenue on day {t.matures}\n");
        sb.Append($"Spent on operations so far ${m.totalGrowth:N0}");
        operations.text = sb.ToString();
        var roster = new System.Text.StringBuilder($"{m.Staff} staff\n");
        for (int lv = 0; lv < m.Level; lv++) roster.Append(string.Join(", ", BlunderModel.Hires[lv])).Append('\n');
        staff.text = roster.ToString();
    }

    public static void Update()
    {
        if (Root == null || UI == null) return;
        // Shown while the branch is the player's.
        bool show = Blunder.M != null;
        if (Root.activeSelf != show) Root.SetActive(show);
        if (!show) { if (UI.IsOpen) UI.OnClose(); return; }
        if (UI.IsOpen && Time.unscaledTime >= nextText) { nextText = Time.unscaledTime + 0.5f; Texts(); }
    }

    public static void Clear()
    {
        if (Root != null) Object.Destroy(Root);
        Root = null; UI = null;
        pages.Clear(); native.Clear();
        share = company = operations = staff = null;
        Report = "blunder terminal not built";
    }
}
