namespace Breakwater;

/// <summary>An island sheet on the game's map, with the tabs "Hyland Point" (0) and "Breakwater" (1).</summary>
public static class MapSheet
{
    public static string Report;
    public static bool HasTabs;
    public static bool ShowsIsland;

    public static void Update(string islandDir) { throw new NotImplementedException(); }
    public static void Clear() { throw new NotImplementedException(); }
    public static void OpenForTest(bool open) { throw new NotImplementedException(); }
    public static void FocusIsland() { throw new NotImplementedException(); }
    public static void ShowTab(int tab) { throw new NotImplementedException(); }
}
