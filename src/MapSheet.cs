using System.IO;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.MapApp;
using UnityEngine;
using UnityEngine.UI;

namespace Breakwater;

/// <summary>An island sheet on the game's map, with the tabs "Hyland Point" (0) and "Breakwater" (1).</summary>
public static class MapSheet
{
    public static string Report = "map: no island sheet";
    public static bool HasTabs;
    public static bool ShowsIsland;

    static readonly string[] TabNames = { "Hyland Point", "Breakwater" };
    /// <summary>The island's sheet is drawn darker than this until the island is discovered.</summary>
    static readonly Color Grey = new Color(0.3f, 0.3f, 0.3f, 1f);

    static RectTransform island;
    static Text hidden;
    static GameObject tabBar;
    static Texture2D picture;
    static readonly Button[] tabs = new Button[2];
    static int tab;
    static bool? shown;
    static float nextBuild;

    static MapApp App()
    {
        try { return PlayerSingleton<MapApp>.InstanceExists ? PlayerSingleton<MapApp>.Instance : null; }
        catch { return null; }
    }

    /// <summary>
    /// Builds the sheet once the map app and its sheet exist (tried every 2 s), then keeps the island
    /// greyed until it is discovered.
    /// </summary>
    public static void Update(string islandDir)
    {
        // The sheet belongs to a loaded island; Unload clears it.
        if (Island.Root == null) return;
        var app = App();
        if (app == null) { Report = "map: no map app yet"; return; }
        if (island == null)
        {
            if (Time.unscaledTime < nextBuild) return;
            nextBuild = Time.unscaledTime + 2f;
            Build(app, islandDir);
            if (island == null) return;
        }
        bool discovered = Gate.S.discovered;
        // The colours are written only when the discovery changes.
        if (shown != discovered)
        {
            shown = discovered;
            var img = island.GetComponent<RawImage>();
            if (img != null) img.color = discovered ? Color.white : Grey;
            if (hidden != null) hidden.gameObject.SetActive(!discovered);
            ShowsIsland = discovered;
            Describe();
        }
    }

    static void Describe()
    {
        Report = $"island sheet: tabs {TabNames[0]} / {TabNames[1]}, showing {TabNames[tab]}, the island "
            + (ShowsIsland ? "shown" : "greyed until discovered") + (picture == null ? " (no map.png, drawn plain)" : "");
    }

    /// <summary>
    /// The island's sheet goes on the map's content north of the game's own sheet, the picture
    /// <c>map.png</c> from the island's folder on it; a tab bar over the map switches between the two.
    /// </summary>
    static void Build(MapApp app, string islandDir)
    {
        try
        {
            var sheet = app.MapImage;
            if (app.ContentRect == null || sheet == null) { Report = "map: the map app has no sheet yet"; return; }
            var own = sheet.rectTransform;
            string path = Path.Combine(islandDir, "map.png");
            if (File.Exists(path))
            {
                picture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(picture, File.ReadAllBytes(path))) picture = null;
            }

            var go = new GameObject("Breakwater sheet");
            island = go.AddComponent<RectTransform>();
            island.SetParent(app.ContentRect, false);
            // As wide as the game's sheet, as tall as the picture's shape gives, its bottom edge on
            // the game's top edge.
            float w = own.sizeDelta.x;
            float h = picture != null ? w * picture.height / picture.width : w * 0.5f;
            island.sizeDelta = new Vector2(w, h);
            island.anchoredPosition = own.anchoredPosition + new Vector2(0f, (own.sizeDelta.y + h) * 0.5f);
            var img = go.AddComponent<RawImage>();
            img.texture = picture;
            var label = new GameObject("Undiscovered");
            label.transform.SetParent(island, false);
            hidden = label.AddComponent<Text>();
            hidden.text = "Not yet discovered";
            hidden.fontSize = 48;
            hidden.alignment = TextAnchor.MiddleCenter;
            hidden.rectTransform.sizeDelta = island.sizeDelta;

            tabBar = new GameObject("Map tabs");
            var bar = tabBar.AddComponent<RectTransform>();
            bar.SetParent(app.transform, false);
            bar.sizeDelta = new Vector2(400f, 40f);
            for (int i = 0; i < TabNames.Length; i++)
            {
                var b = new GameObject(TabNames[i]);
                var rt = b.AddComponent<RectTransform>();
                rt.SetParent(bar, false);
                rt.sizeDelta = new Vector2(200f, 40f);
                rt.anchoredPosition = new Vector2((i - 0.5f) * 200f, 0f);
                b.AddComponent<Image>();
                tabs[i] = b.AddComponent<Button>();
                int which = i;
                tabs[i].onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(() => ShowTab(which))));
                var t = new GameObject("Text");
                t.transform.SetParent(rt, false);
                var text = t.AddComponent<Text>();
                text.text = TabNames[i];
                text.alignment = TextAnchor.MiddleCenter;
            }
            shown = null;
            HasTabs = tabs[0] != null && tabs[1] != null && island != null && sheet != null;
            ShowTab(0);
            BreakwaterMod.Log.Msg($"map: island sheet {w:F0} x {h:F0} north of the game's sheet, tabs {TabNames[0]} / {TabNames[1]}");
        }
        catch (Exception e) { Report = "map: " + e.Message.Split('\n')[0]; BreakwaterMod.Log.Warning(Report); }
    }

    /// <summary>Opens or closes the phone on its map app, as the player would.</summary>
    public static void OpenForTest(bool open)
    {
        try { PlayerSingleton<Phone>.Instance.SetIsOpen(open); } catch { }
        var app = App();
        if (app == null) return;
        app.SetOpen(open);
    }

    /// <summary>Shows the island's tab with the map panned so that the island's sheet is in the middle.</summary>
    public static void FocusIsland() { ShowTab(1); }

    /// <summary>Shows one sheet and hides the other, panning the map onto the one shown.</summary>
    public static void ShowTab(int which)
    {
        var app = App();
        if (app == null || island == null || which < 0 || which >= TabNames.Length) return;
        tab = which;
        if (app.MapImage != null) app.MapImage.gameObject.SetActive(which == 0);
        island.gameObject.SetActive(which == 1);
        var on = which == 1 ? island : app.MapImage != null ? app.MapImage.rectTransform : null;
        if (on != null && app.ContentRect != null) app.ContentRect.anchoredPosition = -on.anchoredPosition;
        Describe();
    }

    public static void Clear()
    {
        // The game's own sheet is put back on show before the island's is destroyed.
        var app = App();
        if (app != null && app.MapImage != null)
        {
            app.MapImage.gameObject.SetActive(true);
            if (app.ContentRect != null) app.ContentRect.anchoredPosition = -app.MapImage.rectTransform.anchoredPosition;
        }
        if (island != null) UnityEngine.Object.Destroy(island.gameObject);
        if (tabBar != null) UnityEngine.Object.Destroy(tabBar);
        if (picture != null) UnityEngine.Object.Destroy(picture);
        island = null; hidden = null; tabBar = null; picture = null;
        tabs[0] = tabs[1] = null;
        tab = 0; shown = null; nextBuild = 0f;
        HasTabs = false; ShowsIsland = false;
        Report = "map: no island sheet";
    }
}
