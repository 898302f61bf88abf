using UnityEngine;

namespace Breakwater;

/// <summary>The island's two gangs, Low Tide MC and the Street Rats: their members, the Low Tide bikes,
/// the product-for-protection demand, the Rats' robbery and Low Tide defending their own.</summary>
public static class Gangs
{
    public enum Phase { Idle, Attack }

    public static string Report;
    public static string Incident;
    public static Phase State;
    public static int Bikes;
    public static int Witnessed, Attacks, Paid, Robbed, McDefences;
    public static bool TestAnyHurt;

    public static void Setup(Transform root) { throw new NotImplementedException(); }
    public static void Update() { throw new NotImplementedException(); }
    public static void OnGUI() { throw new NotImplementedException(); }
    public static void Clear() { throw new NotImplementedException(); }
    public static IEnumerable<IslandNpcs.Rec> Members(string gang) { throw new NotImplementedException(); }
    public static Vector3 BikeAt(int i) { throw new NotImplementedException(); }
    public static bool Sale(Vector3 at) { throw new NotImplementedException(); }
    public static bool PayBribe(int cash, int product) { throw new NotImplementedException(); }
    public static void ResetQuiet() { throw new NotImplementedException(); }
    public static (float took, int n) Rob() { throw new NotImplementedException(); }
}
