using UnityEngine;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;

namespace Breakwater;

/// <summary>The game's laundering screen for the Blunder Misfits office, at its laundering_terminal anchor,
/// with the operations percentage.</summary>
public static class BlunderTerminal
{
    public static string Report;
    public static int Pct;
    public static LaunderingInterface UI;
    public static GameObject Root;

    public static void Build(Business business) { throw new NotImplementedException(); }
    public static void Update() { throw new NotImplementedException(); }
    public static void Clear() { throw new NotImplementedException(); }
    public static void SetPct(int pct) { throw new NotImplementedException(); }
    public static void ShowTab(int tab) { throw new NotImplementedException(); }
}
