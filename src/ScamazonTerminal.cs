using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;

namespace Breakwater;

/// <summary>A copy of the game's laundering-station screen bound to the Scamazon business: on the garage desk
/// at levels 1-2, at the depot's dispatch desk from level 3.</summary>
public static class ScamazonTerminal
{
    public static string Report;
    public static string Message;
    public static LaunderingInterface UI;
    public static GameObject Root;
    public static bool AtDepot;
    public static List<Button> FundButtons;

    public static void Build(Business business) { throw new NotImplementedException(); }
    public static void Update() { throw new NotImplementedException(); }
    public static void Place(bool atWarehouse) { throw new NotImplementedException(); }
    public static void Clear() { throw new NotImplementedException(); }
    public static void ShowTab(int tab) { throw new NotImplementedException(); }
}
