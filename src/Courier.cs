using UnityEngine;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.NPCs;

namespace Breakwater;

/// <summary>The Scamazon bicycle courier: a small order rides in to the dock on the courier's bicycle
/// instead of the van, and waits there until its items are taken.</summary>
public static class Courier
{
    public static string Report;
    public static string Last;
    public static bool Busy;
    public static string State;
    public static string RiderName;
    public static string RideReport;
    public static string BoneReport;
    public static Vector3 BikePos;

    public static void Load(Transform root) { throw new NotImplementedException(); }
    public static void Frame() { throw new NotImplementedException(); }
    public static void LateTick() { throw new NotImplementedException(); }
    public static void OnGUI() { throw new NotImplementedException(); }
    public static void Clear() { throw new NotImplementedException(); }
    public static bool IsCourierOrder(DeliveryInstance d) { throw new NotImplementedException(); }
    public static bool Begin(DeliveryInstance d) { throw new NotImplementedException(); }
    // The rider's own movement, while a ride is on; nothing else is steered here.
    static NPCMovement riderMovement;

    public static bool Steers(NPCMovement movement) => riderMovement != null && movement == riderMovement;
    public static bool Try() { throw new NotImplementedException(); }
    public static string RiderDiag() { throw new NotImplementedException(); }
    public static bool OpenBackpack() { throw new NotImplementedException(); }
}
