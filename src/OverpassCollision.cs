namespace Breakwater;

/// <summary>The overpass collision from the data folder's overpass/; resurfaced only while the island reaches
/// below z 100.</summary>
public static class OverpassCollision
{
    public static string ResurfaceReport;

    public static void Apply() { throw new NotImplementedException(); }
    public static void Restore() { throw new NotImplementedException(); }
    public static void SetResurfaced(bool on) { throw new NotImplementedException(); }
}
