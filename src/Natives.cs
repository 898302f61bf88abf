using UnityEngine;

namespace Breakwater;

/// <summary>The game's own ("native") objects cloned onto the island.</summary>
public static class Natives
{
    public static int Count;
    public static string Report;
    public static List<(string name, Vector3 at, Vector3 normal)> Walls;

    public static void Load(string islandDir, Transform root) { throw new NotImplementedException(); }
    public static void Update() { throw new NotImplementedException(); }
    public static void Clear() { throw new NotImplementedException(); }
}
