namespace Breakwater;

/// <summary>The club in the Union building.</summary>
public static class Club
{
    public static string Report;

    public static void Load(string islandDir) { throw new NotImplementedException(); }
    public static void Update() { throw new NotImplementedException(); }
    public static void Clear() { throw new NotImplementedException(); }
}
