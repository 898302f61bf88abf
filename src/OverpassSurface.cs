using UnityEngine;

namespace Breakwater;

/// <summary>Lowers the overpass deck slabs to the visible road bed and gives the ramp profile.</summary>
public static class OverpassSurface
{
    public static List<(Vector3 a, Vector3 b)> RampSegments;
    public static int SlabsLowered;

    public static void Apply(Transform root) { throw new NotImplementedException(); }
    public static void Restore() { throw new NotImplementedException(); }
}
