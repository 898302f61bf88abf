using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;

namespace Breakwater;

/// <summary>The Scamazon bicycle courier: a small order rides in to the dock on the courier's bicycle
/// instead of the van, and waits there until its items are taken.</summary>
public static class Courier
{
    public static string Report = "courier not loaded";
    public static string Last = "";
    public static bool Busy;
    public static string State = "Idle";
    public static string RiderName = "";
    public static string RideReport = "";
    public static string BoneReport = "";
    public static Vector3 BikePos;

    public const string BikeName = "BW courier bicycle";
    // Riding speed in m/s, and how near the player must stand to open the backpack.
    private const float Speed = 6f, Reach = 2.5f;
    // Where every ride begins: the island end of the bridge, where a rider from the mainland
    // comes onto the island.
    private static readonly Vector3 Landing = new Vector3(-18.5f, 10f, 170f);

    private static GameObject bike;
    private static Transform saddle;
    private static IslandNpcs.Rec rider;
    private static DeliveryInstance order;
    // The vans hidden for this ride, shown again when it ends.
    private static readonly List<LandVehicle> hidden = new List<LandVehicle>();
    private static readonly List<Vector3> route = new List<Vector3>();
    private static int leg;
    private static float ridden, length, started;
    private static Vector3 hipRest;
    private static bool near;
    private static GUIStyle style;

    /// <summary>Finds the rider (the Scamazon staffer whose role is the courier) and makes his
    /// bicycle under the island, put away until a ride.</summary>
    public static void Load(Transform root)
    {
        Clear();
        foreach (var s in IslandNpcs.ScamazonStaff) if (s.role == "courier") RiderName = s.name;
        if (RiderName == "") { Report = "courier: no Scamazon staffer is the courier"; BreakwaterMod.Log.Msg(Report); return; }
        bike = new GameObject(BikeName);
        bike.transform.SetParent(root, false);
        // A blank placeholder: the frame, two wheels and the saddle he sits on.
        Part("frame", new Vector3(0f, 0.62f, 0f), new Vector3(0.06f, 0.06f, 1.05f));
        Part("front wheel", new Vector3(0f, 0.34f, 0.52f), new Vector3(0.04f, 0.68f, 0.68f));
        Part("back wheel", new Vector3(0f, 0.34f, -0.52f), new Vector3(0.04f, 0.68f, 0.68f));
        saddle = Part("saddle", new Vector3(0f, 0.92f, -0.25f), new Vector3(0.14f, 0.05f, 0.24f)).transform;
        bike.SetActive(false);
        Report = $"courier: {RiderName} on '{BikeName}', waiting for an order";
        BreakwaterMod.Log.Msg(Report);
    }

    private static GameObject Part(string name, Vector3 at, Vector3 size)
    {
        var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Only visual: the collider would push the rider off.
        var col = p.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
        p.name = name;
        p.transform.SetParent(bike.transform, false);
        p.transform.localPosition = at;
        p.transform.localScale = size;
        return p;
    }

    /// <summary>A Scamazon order of 3 stacks or fewer at level 2 or above is the courier's.</summary>
    public static bool IsCourierOrder(DeliveryInstance d)
    {
        var m = Scamazon.M;
        return d != null && m != null && m.level >= 2 && d.StoreName == ScamazonShop.ShopName
            && d.Items != null && d.Items.Length <= 3;
    }

    /// <summary>
    /// The order is at the dock: its van is hidden, its storage becomes the rider's backpack, and he
    /// rides in from the bridge to the dock on his bicycle. False, with the reason in Last, when no
    /// ride can start; the van is then seen as usual.
    /// </summary>
    public static bool Begin(DeliveryInstance d)
    {
        if (Busy) { Last = "the courier is out with order " + order?.DeliveryID; return false; }
        if (d == null) { Last = "no order"; return false; }
        rider = IslandNpcs.FindRec(RiderName);
        if (bike == null || rider?.npc == null) { Last = "no rider (" + (RiderName == "" ? "no courier on the staff" : RiderName + " not made") + ")"; return false; }
        var van = d.ActiveVehicle != null ? d.ActiveVehicle.Vehicle : null;
        var storage = van != null ? van.Storage : null;
        if (storage == null) { Last = "the order's van has no storage to carry"; return false; }
        // The order's own dock, or the company's dock post.
        var dock = d.Destination != null ? d.Destination.transform.position : Scamazon.Post("dock", 0).pos;
        if (dock == Vector3.zero) { Last = "no dock to ride to"; return false; }

        var start = NavMesh.SamplePosition(Landing, out var h, 5f, NavMesh.AllAreas) ? h.position : Landing;
        route.Clear();
        var path = new NavMeshPath();
        if (NavMesh.CalculatePath(start, dock, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete && path.corners.Length > 1)
            route.AddRange(path.corners);
        else { route.Add(start); route.Add(dock); }
        length = 0f;
        for (int i = 1; i < route.Count; i++) length += (route[i] - route[i - 1]).magnitude;

        // The van is not seen while the bicycle brings the order.
        hidden.Clear();
        if (van.IsVisible) { van.IsVisible = false; hidden.Add(van); }
        // The rider leaves his schedule: his own walks are skipped (Steers) and his agent stops.
        riderMovement = rider.npc.Movement;
        try { riderMovement.Stop(); } catch { }
        try { rider.sched?.DisableSchedule(); } catch { }
        try { if (rider.npc.isInBuilding) rider.npc.ExitBuilding(rider.npc.CurrentBuilding); } catch { }
        var agent = riderMovement.Agent;
        if (agent != null) agent.enabled = false;
        var hip = rider.npc.Avatar != null ? rider.npc.Avatar.HipBone : null;
        if (hip != null) hipRest = hip.localPosition;

        order = d;
        leg = 1; ridden = 0f; started = Time.time;
        bike.SetActive(true);
        Face(route[0], route[1]);
        Busy = true; State = "In";
        var m = Scamazon.M;
        if (m != null) { m.courier = 1; Scamazon.SaveState(); }
        Report = $"courier: order {d.DeliveryID} loaded - {d.Items.Length} stack(s), {storage.ItemCount} item(s) in {RiderName}'s backpack; he rides {length:F0} m in from the bridge to the dock at {Util.V(dock)}";
        Last = $"order {d.DeliveryID}: {RiderName} rides it in";
        BreakwaterMod.Log.Msg(Report);
        return true;
    }

    private static void Face(Vector3 at, Vector3 toward)
    {
        var f = toward - at; f.y = 0f;
        bike.transform.SetPositionAndRotation(at, f.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(f.normalized) : bike.transform.rotation);
        BikePos = at;
    }

    /// <summary>Rides on along the route, waits at the dock, and ends the ride once the backpack has
    /// been emptied (or the order is done otherwise).</summary>
    public static void Frame()
    {
        near = false;
        var m = Scamazon.M;
        // The record follows the courier: 1 while he is out, 0 otherwise (a save made mid-ride included).
        if (m != null && Coop.IsHost && m.courier != (Busy ? 1 : 0)) { m.courier = Busy ? 1 : 0; Scamazon.SaveState(); }
        if (!Busy) return;
        var storage = Backpack();
        bool done = order == null || order.Status == EDeliveryStatus.Delivered || !Listed(order);
        if (done || storage == null || storage.ItemCount == 0)
        {
            End(done ? "the order was done" : "its items were taken from the backpack");
            return;
        }
        if (State == "In")
        {
            float step = Speed * Time.deltaTime;
            var at = BikePos;
            // Several corners may pass in one step.
            while (step > 0f && leg < route.Count)
            {
                var to = route[leg];
                float d = (to - at).magnitude;
                if (d > step) { at += (to - at) / d * step; ridden += step; step = 0f; }
                else { at = to; ridden += d; step -= d; leg++; }
            }
            Face(at, leg < route.Count ? route[leg] : at + bike.transform.forward);
            if (leg >= route.Count)
            {
                State = "Waiting";
                Last = $"order {order.DeliveryID}: {RiderName} waits at the dock with it in his backpack";
                BreakwaterMod.Log.Msg("courier: " + Last);
            }
        }
        else
        {
            var p = Player.Local;
            near = p != null && (p.transform.position - BikePos).magnitude < Reach;
            var kb = Keyboard.current;
            if (near && kb != null && kb.eKey.wasPressedThisFrame) OpenBackpack();
        }
        RideReport = $"ride {ridden:F0} of {length:F0} m in {Time.time - started:F0} s, at {Util.V(BikePos)} ({State})";
    }

    private static StorageEntity Backpack()
    {
        var van = order?.ActiveVehicle != null ? order.ActiveVehicle.Vehicle : null;
        return van != null ? van.Storage : null;
    }

    private static bool Listed(DeliveryInstance d)
    {
        DeliveryManager dm = null;
        try { dm = NetworkSingleton<DeliveryManager>.Instance; } catch { }
        if (dm == null) return false;
        foreach (var x in dm.Deliveries) if (x != null && x.DeliveryID == d.DeliveryID) return true;
        return false;
    }

    private static void End(string why)
    {
        foreach (var v in hidden) if (v != null) v.IsVisible = true;
        hidden.Clear();
        var storage = Backpack();
        try
        {
            var menu = Singleton<StorageMenu>.Instance;
            if (menu != null && menu.IsOpen && storage != null && menu.OpenedStorageEntity == storage) menu.CloseMenu();
        }
        catch { }
        if (bike != null) bike.SetActive(false);
        // He is handed back to his schedule where he stands, at the dock.
        if (rider?.npc != null)
        {
            var hip = rider.npc.Avatar != null ? rider.npc.Avatar.HipBone : null;
            if (hip != null) hip.localPosition = hipRest;
            var agent = rider.npc.Movement.Agent;
            if (agent != null) agent.enabled = true;
            riderMovement = null;
            try { rider.npc.Movement.Warp(rider.go.transform.position); } catch { }
            try { rider.sched?.EnableSchedule(); } catch { }
            IslandNpcs.Refresh(rider);
        }
        riderMovement = null;
        var id = order?.DeliveryID;
        order = null;
        Busy = false; State = "Idle";
        var m = Scamazon.M;
        if (m != null) { m.courier = 0; Scamazon.SaveState(); }
        Last = $"order {id}: {why}; {RiderName} goes back to work and the vans show again";
        Report = $"courier: {RiderName} on '{BikeName}', waiting for an order";
        BreakwaterMod.Log.Msg("courier: " + Last);
    }

    /// <summary>Sits him on the bicycle after the frame's movement: the body where the bicycle is,
    /// the hips on the saddle.</summary>
    public static void LateTick()
    {
        if (!Busy || bike == null || rider?.go == null) return;
        rider.go.transform.SetPositionAndRotation(bike.transform.position, bike.transform.rotation);
        var hip = rider.npc.Avatar != null ? rider.npc.Avatar.HipBone : null;
        if (hip == null) { BoneReport = "no hip bone"; return; }
        hip.position = saddle.position;
        BoneReport = $"hips {Util.V(hip.position)} on the saddle {Util.V(saddle.position)}, body {Util.V(rider.go.transform.position)} facing {Util.V(rider.go.transform.forward)}";
    }

    public static void OnGUI()
    {
        if (!Busy) return;
        // Built lazily because GUI.skin is only usable inside OnGUI.
        if (style == null) { style = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter }; style.normal.textColor = Color.white; }
        string text = near ? "E   Open " + RiderName + "'s backpack (Scamazon order)"
            : State == "In" ? $"Scamazon courier: {RiderName} is riding in, {Mathf.Max(0f, length - ridden):F0} m to go"
            : $"Scamazon courier: {RiderName} waits at the dock with your order";
        // A 600 x 36 box, centred horizontally, 63% of the way down the screen, with its shadow.
        var r = new Rect(Screen.width / 2f - 300f, Screen.height * 0.63f, 600f, 36f);
        var prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
        GUI.color = prev;
        GUI.Label(r, text, style);
    }

    public static void Clear()
    {
        foreach (var v in hidden) if (v != null) v.IsVisible = true;
        hidden.Clear();
        if (bike != null) UnityEngine.Object.Destroy(bike);
        bike = null; saddle = null; rider = null; order = null; riderMovement = null;
        route.Clear();
        Busy = false; near = false; State = "Idle"; RiderName = "";
        Report = "courier not loaded"; Last = ""; RideReport = ""; BoneReport = "";
        BikePos = Vector3.zero;
    }

    // The rider's own movement, while a ride is on; nothing else is steered here.
    static NPCMovement riderMovement;

    public static bool Steers(NPCMovement movement) => riderMovement != null && movement == riderMovement;

    /// <summary>The courier's order on its way (placed with Util.Consignment) is at the dock now, and
    /// his ride begins.</summary>
    public static bool Try()
    {
        DeliveryManager dm = null;
        try { dm = NetworkSingleton<DeliveryManager>.Instance; } catch { }
        if (dm == null) { Last = "no delivery manager"; return false; }
        foreach (var d in dm.Deliveries)
        {
            if (!IsCourierOrder(d) || (d.Status != EDeliveryStatus.Pending && d.Status != EDeliveryStatus.InTransit)) continue;
            d.TimeUntilArrival = 0;
            d.SetStatus(EDeliveryStatus.InProgress);
            return Begin(d);
        }
        Last = "no courier order on its way";
        return false;
    }

    public static string RiderDiag()
    {
        var r = rider ?? IslandNpcs.FindRec(RiderName);
        if (r?.npc == null) return RiderName + ": not made";
        var agent = r.npc.Movement.Agent;
        return $"{RiderName} at {Util.V(r.go.transform.position)}, agent on {agent != null && agent.enabled}, schedule on {r.sched != null && r.sched.ScheduleEnabled}, "
            + $"steered {Steers(r.npc.Movement)}, moving {r.npc.Movement.IsMoving}, in a building {r.npc.isInBuilding}, bicycle at {Util.V(BikePos)} ({State})";
    }

    /// <summary>Opens the rider's backpack (the order's storage) in the game's storage menu, once he
    /// waits at the dock.</summary>
    public static bool OpenBackpack()
    {
        var storage = Backpack();
        if (!Busy || State != "Waiting" || storage == null) { Last = "no backpack to open (" + State + ")"; return false; }
        try { Singleton<StorageMenu>.Instance.Open(storage); }
        catch (System.Exception e) { Last = "backpack: " + e.Message; return false; }
        Last = $"order {order.DeliveryID}: {RiderName}'s backpack is open ({storage.ItemCount} item(s))";
        return true;
    }
}
