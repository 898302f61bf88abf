using Il2CppScheduleOne.DevUtilities;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Variables;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Breakwater;

/// <summary>
/// The whole catalogue in one shop, on the phone.
///
/// The shop: a copy of Dan's Hardware's shop with every entry the other
/// delivery shops and the suppliers sell in it.
///
/// The app: a copy of Dan's delivery entry, pointed at the Scamazon shop,
/// added at startup, and IsAvailable toggled per host state. It lists next to
/// Dan's. Its deliveries are watched, and every arrival is answered.
/// </summary>
public static partial class ScamazonShop
{
    public const string ShopName = "Scamazon";
    public static ShopInterface Shop;
    public static DeliveryShop AppShop;

    /// <summary>every catalogue entry is gated behind this; nothing is for sale until the host opens Scamazon.</summary>
    public const string LegalVar = "Breakwater_SC_shop";
    /// <summary>supplier name -> the variable that lights their entries up (a relation can't be set on a client, so the host reads it and publishes).</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> supplierVar = new();
    /// <summary>what every entry sells for: item id -> price.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, float> price = new();

    public static int Listings, IllegalListings;
    public static int Docks;
    /// <summary>the docks made, to take down.</summary>
    private static readonly System.Collections.Generic.List<UnityEngine.GameObject> madeDocks = new();
    public static string Report = "scamazon shop not built";
    public static string AppReport = "";
    public static string Last = "";
    private static bool appTried;
    private static float nextApp;
    private static bool appOwned;
    private static float pendingIllegal;
    private static float pendingPremium;
    private static bool pending;

    public readonly static System.Collections.Generic.HashSet<string> Illegal = new();

    private struct Pack { public System.Collections.Generic.HashSet<string> seen; public Il2CppSystem.Collections.Generic.List<ShopListing> list; }

    public static void Build()
    {
        // Destroys the previous copy and app entry and empties every table, so a rebuild can't
        // double any listing or watched order.
        ClearShop();
        var sb = new System.Text.StringBuilder();

        ShopInterface dan = null;
        var danAndHank = new System.Collections.Generic.List<ShopInterface>();
        var others = new System.Collections.Generic.List<(string supplier, ShopInterface shop)>();
        foreach (var s in Resources.FindObjectsOfTypeAll<ShopInterface>())
        {
            if (s == null || s.gameObject.scene.name != "Main") continue;
            string nm = s.ShopName ?? "";
            bool deliveries = s.DeliveryVehicle != null;
            // If several shops match, the last one found is copied.
            if (nm.Contains("Dan") && deliveries) dan = s;
            if (deliveries && (nm.Contains("Dan") || nm.Contains("Hank"))) danAndHank.Add(s);
        }
        // the other shops the world has: the suppliers have theirs.
        // Everything they sell goes on Scamazon's shelves.
        foreach (var sup in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Economy.Supplier>())
        {
            try
            {
                if (sup == null || sup.gameObject.scene.name != "Main" || sup.Shop == null) continue;
                others.Add((sup.FirstName + " " + sup.LastName, sup.Shop));
            }
            catch { }
        }
        // Shop stays null here, so the app entry and availability steps do nothing.
        if (dan == null) { Report = "scamazon shop: no delivery shop to copy (Dan's Hardware)"; return; }

        // Inactive holder, so the copy doesn't wake while it still carries Dan's name and
        // listings.
        var holder = new UnityEngine.GameObject("BW holder (scamazon shop)");
        holder.SetActive(false);
        var go = UnityEngine.Object.Instantiate(dan.gameObject, holder.transform);
        go.name = "Scamazon shop";
        var shop = go.GetComponent<ShopInterface>();
        shop.ShopName = ScamazonShop.ShopName;
        shop.ShopCode = "bw_scamazon";
        shop.ShopDescription = "Everything you can already buy, delivered. Plus 5%.";
        // One pack is passed by ref through every shop, so its seen set spans them all.
        var pack = new Pack { list = new Il2CppSystem.Collections.Generic.List<ShopListing>(), seen = new System.Collections.Generic.HashSet<string>() };
        foreach (var d in danAndHank)
            foreach (var l in d.Listings)
                try { Add(l, LegalVar, false, ref pack); } catch { }
        // every entry the other shops have, each under its own supplier's variable
        supplierVar.Clear();
        foreach (var (sup, o) in others)
        {
            // The supplier's full name without spaces, e.g. "A B" -> "Breakwater_SC_sup_AB";
            // suppliers with the same name share one variable.
            string v = "Breakwater_SC_sup_" + sup.Replace(" ", "");
            supplierVar[sup] = v;
            foreach (var l in o.Listings)
                try { Add(l, v, true, ref pack); } catch { }
        }
        shop.Listings = pack.list;
        Listings = pack.list.Count;
        go.transform.SetParent(dan.transform.parent, false);
        // Only after the copy has moved out; destroying the holder earlier would take the copy
        // with it.
        UnityEngine.Object.Destroy(holder);
        Shop = shop;
        sb.Append($"scamazon shop: copy of '{dan.ShopName}' with {Listings} listings ({IllegalListings} illegal from {others.Count} suppliers: {string.Join(", ", supplierVar.Keys)}); van '{(shop.DeliveryVehicle != null ? shop.DeliveryVehicle.name : "none")}'");
        Report = sb.ToString();
        BreakwaterMod.Log.Msg(Report);
    }

    /// <summary>makes every boolean variable this feature uses that the database doesn't have yet.</summary>
    public static void CreateVariables(VariableDatabase db)
    {
        foreach (string v in AllVars())
            try
            {
                // Created only when missing, so calling this every host frame is harmless; one
                // failure doesn't stop the rest.
                if (db.GetVariable(v) == null)
                    db.CreateVariable(v, VariableDatabase.EVariableType.Boolean, "False", false,
                        Il2CppScheduleOne.Variables.EVariableMode.Literal, null,
                        Il2CppScheduleOne.Variables.EVariableReplicationMode.All);
            }
            catch { }
    }
    /// <summary>every variable this feature reads or sets.</summary>
    public static System.Collections.Generic.IEnumerable<string> VariableNames() { return AllVars(); }
    /// <summary>
    /// Reads supplierVar lazily, so supplier variables exist only after Build has filled it.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> AllVars()
    {
        yield return LegalVar;
        foreach (string s in supplierVar.Values) yield return s;
    }

    /// <summary>
    ///  the app entry: a copy of Dan's DeliveryShop, wearing the Scamazon shop,
    ///  added to the app's deliveryShops list and initialized.
    /// </summary>
    private static void MakeAppEntry()
    {
        // Tried at most once every 5 unscaled seconds, so a pause doesn't stall it; the wait is
        // set before trying, so failures also wait.
        if (AppShop != null || Shop == null || UnityEngine.Time.unscaledTime < nextApp) return;
        nextApp = UnityEngine.Time.unscaledTime + 5f;
        DeliveryApp app = null;
        try { app = PlayerSingleton<DeliveryApp>.Instance; } catch { }
        if (app == null) { return; }
        DeliveryShop dan = null;
        foreach (var ds in app.deliveryShops)
            if (ds != null && (ds.MatchingShopInterfaceName ?? "").Contains("Dan")) dan = ds;
        // Falls back to the first entry when none is named for Dan.
        if (dan == null && app.deliveryShops.Count > 0) dan = app.deliveryShops[0];
        if (dan == null) { AppReport = "delivery app: no shop entry to copy"; return; }
        UnityEngine.GameObject go = null;
        try
        {
            go = UnityEngine.Object.Instantiate(dan.gameObject, dan.transform.parent);
            go.name = ScamazonShop.ShopName;
            var entry = go.GetComponent<DeliveryShop>();
            entry.MatchingShopInterfaceName = ScamazonShop.ShopName;
            entry.AvailableByDefault = false;               // the host decides
            entry.ShopColor = new UnityEngine.Color(1f, 0.6f, 0.1f);   // off-brand, so it reads as a different vendor
            // "Dan's" anywhere it shows as text
            foreach (var t in go.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                if (t.text != null && t.text.Contains("Dan")) t.text = t.text.Replace("Dan's Hardware", ScamazonShop.ShopName).Replace("Dan's", ScamazonShop.ShopName);
            foreach (var t in go.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.text != null && t.text.Contains("Dan")) t.text = t.text.Replace("Dan's Hardware", ScamazonShop.ShopName).Replace("Dan's", ScamazonShop.ShopName);
            // the copied rows point at Dan's entries, so clear them before Initialize
            if (entry.ListingContainer != null)
                for (int i = entry.ListingContainer.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(entry.ListingContainer.GetChild(i).gameObject);
            try { entry.listingEntries.Clear(); } catch { }
            app.deliveryShops.Add(entry);
            entry.Initialize();
            AppShop = entry;
            AppReport = $"delivery app: Scamazon entry made from '{dan.MatchingShopInterfaceName}', {entry.listingEntries?.Count} listing rows";
        }
        catch (System.Exception e)
        {
            AppReport = "delivery app: " + e.Message.Split('\n')[0];
            // A half-made copy leaves the app and the scene, so the next try starts clean.
            if (go != null) { try { app.deliveryShops.Remove(go.GetComponent<DeliveryShop>()); } catch { } UnityEngine.Object.Destroy(go); }
        }
        BreakwaterMod.Log.Msg("scamazon " + AppReport);
    }

    /// <summary>
    /// Docks: copies of a game loading dock, one in the garage and one on each
    /// bay of the warehouse where those spots exist, parented under the unit's
    /// property and set as its LoadingDocks. A property that already has docks
    /// keeps them.
    /// </summary>
    public static void SetupDocks(Breakwater.Properties.Unit unit,
        System.Collections.Generic.Dictionary<string, (UnityEngine.Vector3 pos, float yawDeg)> garage,
        System.Collections.Generic.Dictionary<string, (UnityEngine.Vector3 pos, float yawDeg)> depot)
    {
        Docks = 0;
        var np = unit?.prop;
        if (np == null) return;
        // An empty array counts as no docks, so a run with no spots given tries again next time.
        if (np.LoadingDocks != null && np.LoadingDocks.Length > 0)
        {
            Docks = np.LoadingDocks.Length;
            return;
        }
        Il2CppScheduleOne.Delivery.LoadingDock src = null;
        foreach (var d in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Delivery.LoadingDock>())
            if (d != null && d.gameObject.scene.name == "Main" && d.ParentProperty != null && !d.name.StartsWith("BW")) { src = d; break; }
        if (src == null) { Last = "no game loading dock to copy"; return; }
        // one in the garage and one on each bay of the warehouse, where the spot is given
        var spots = new System.Collections.Generic.List<(string where, UnityEngine.Vector3 p, float yaw)>();
        if (garage.TryGetValue("loading_dock", out var gp)) spots.Add(("garage", gp.pos, gp.yawDeg));
        if (depot.TryGetValue("loading_dock_1", out var dp)) spots.Add(("warehouse bay 1", dp.pos, dp.yawDeg));
        if (depot.TryGetValue("loading_dock_2", out var dp2)) spots.Add(("warehouse bay 2", dp2.pos, dp2.yawDeg));
        var docks = new Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock>(spots.Count);
        // parked under an inactive holder, so a copy doesn't wake before it is
        // parented to the property and given its GUID
        var holder = new UnityEngine.GameObject("BW holder (docks)");
        holder.SetActive(false);
        for (int s = 0; s < spots.Count; s++)
        {
            var go = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
            go.name = "BW Scamazon dock (" + spots[s].where + ")";
            var ld = go.GetComponent<Il2CppScheduleOne.Delivery.LoadingDock>();
            ld.ParentProperty = np;
            // one GUID per copy, derived from its slot, so the copies don't share the original's
            ld.BakedGUID = LowTide.GuidOf("scamazon-dock-" + s);
            // the copy's own network objects go
            foreach (var no in go.GetComponentsInChildren<NetworkObject>(true)) UnityEngine.Object.DestroyImmediate(no);
            // placed at the spot, turned by its heading
            go.transform.position = spots[s].p;
            // The heading maps to a Y rotation of 90 minus it, e.g. heading 0 -> 90°, heading 90
            // -> 0°.
            go.transform.rotation = UnityEngine.Quaternion.Euler(0f, 90f - spots[s].yaw, 0f);
            // Keeps the world pose just set while moving under the property.
            go.transform.SetParent(np.transform, true);
            try { ld.SetGUID(Il2CppSystem.Guid.Parse(ld.BakedGUID)); } catch { }
            docks[s] = ld;
            madeDocks.Add(go);
        }
        // After every copy has moved to the property, so none goes with the holder.
        UnityEngine.Object.Destroy(holder);
        np.LoadingDocks = docks;
        Docks = spots.Count;
        Last = "docks: " + Docks + " copies of '" + src.name + "' (" + src.ParentProperty?.PropertyName + ") at " + string.Join(", ", spots.ConvertAll(s => s.where + " " + Util.V(s.p)));
        BreakwaterMod.Log.Msg("scamazon " + Last);
    }

    /// <summary>
    /// Called from BreakwaterMod.OnUpdate. The app entry is handled for
    /// everyone; the variables and the deliveries are host only.
    /// </summary>
    public static void Update()
    {
        var m = Scamazon.M;
        bool on = m != null;
        MakeAppEntry();
        // the app entry is available while Scamazon runs
        try
        {
            var app = PlayerSingleton<DeliveryApp>.Instance;
            // appOwned holds the last state sent, so SetIsAvailable runs only on a change;
            // ClearShop resets it so a rebuilt entry is sent again.
            if (app != null && Shop != null && AppShop != null && appOwned != on)
            {
                app.SetIsAvailable(Shop, on);
                appOwned = on;
            }
        }
        catch { }
        if (!Coop.IsHost) return;
        var db = NetworkSingleton<VariableDatabase>.InstanceExists ? NetworkSingleton<VariableDatabase>.Instance : null;
        if (db != null && NativeState.Ready)
        {
            CreateVariables(db);
            SetBool(db, LegalVar, on);
            foreach (var kv in supplierVar)
                SetBool(db, kv.Value, on && m.level >= 3 && !m.suspended && SupplierUnlocked(kv.Key));
        }
        DeliveryManager dm = null;
        try { dm = NetworkSingleton<DeliveryManager>.Instance; } catch { }
        // While Scamazon is off, watched is left as it is and nothing is counted.
        if (dm == null || m == null) return;
        var live = new System.Collections.Generic.HashSet<string>();
        foreach (var d in dm.Deliveries)
        {
            if (d == null || d.StoreName != ShopName) continue;
            live.Add(d.DeliveryID);
            if (!watched.TryGetValue(d.DeliveryID, out var before))
            {
                int n = d.Items != null ? d.Items.Length : 0;
                // Decided once, on first sighting, and only while still Pending: level 2 or above
                // and at most 3 stacks.
                if (m.level >= 2 && n <= 3 && d.Status == Il2CppScheduleOne.Delivery.EDeliveryStatus.Pending)
                {
                    // a short basket goes by bicycle courier, in half the time (10 minutes at least)
                    d.TimeUntilArrival = UnityEngine.Mathf.Max(10, d.TimeUntilArrival / 2);
                    DeliveryReport = $"order {d.DeliveryID}: {n} stack(s) by bicycle courier, {d.TimeUntilArrival} min";
                }
                else DeliveryReport = $"order {d.DeliveryID}: {n} stack(s) by van, {d.TimeUntilArrival} min";
                // Seeds the baseline with the current status, so an order first seen already
                // InProgress or Delivered is never counted as an arrival here.
                before = d.Status;
            }
            // an order that moves into InProgress or Delivered has arrived
            if (d.Status != before)
            {
                bool arrived = d.Status == Il2CppScheduleOne.Delivery.EDeliveryStatus.InProgress
                    || d.Status == Il2CppScheduleOne.Delivery.EDeliveryStatus.Delivered;
                bool wasArrived = before == Il2CppScheduleOne.Delivery.EDeliveryStatus.InProgress
                    || before == Il2CppScheduleOne.Delivery.EDeliveryStatus.Delivered;
                // Counts only the step from not-arrived to arrived, so InProgress then Delivered
                // is one arrival, not two.
                if (arrived && !wasArrived)
                    Arrived(d);
            }
            watched[d.DeliveryID] = d.Status;
        }
        // retire the ones the game put away
        foreach (var id in new System.Collections.Generic.List<string>(watched.Keys))
            if (!live.Contains(id))
            {
                // An order that disappears while Pending or InTransit never showed an arrival, so
                // it is counted now; one that left after InProgress or Delivered was already
                // counted.
                if (watched[id] == Il2CppScheduleOne.Delivery.EDeliveryStatus.Pending || watched[id] == Il2CppScheduleOne.Delivery.EDeliveryStatus.InTransit)
                    ArrivedId(id);
                watched.Remove(id);
            }
    }
    private static readonly System.Collections.Generic.Dictionary<string, Il2CppScheduleOne.Delivery.EDeliveryStatus> watched = new();
    /// <summary>every arrival answered here; a courier order also starts its ride.</summary>
    private static void Arrived(Il2CppScheduleOne.Delivery.DeliveryInstance d)
    {
        ArrivedId(d.DeliveryID);
        // The arrival is counted either way; a ride starts only while InProgress and the courier
        // is free.
        if (Courier.IsCourierOrder(d) && d.Status == Il2CppScheduleOne.Delivery.EDeliveryStatus.InProgress
            && !Courier.Busy)
        {
            if (!Courier.Begin(d)) BreakwaterMod.Log.Msg("scamazon: courier order " + d.DeliveryID + " - no ride (" + Courier.Last + "); the van is seen");
        }
    }
    private static void ArrivedId(string id)
    {
        var m = Scamazon.M; if (m == null) return;
        m.lastDeliveryDay = Scamazon.Today;
        m.deliveries++;
        DeliveryReport = $"order {id} arrived on day {Scamazon.Today}: a service day (deliveries {m.deliveries})";
        BreakwaterMod.Log.Msg("scamazon: " + DeliveryReport);
    }
    public static string DeliveryReport = "";

    private static void SetBool(VariableDatabase db, string n, bool v)
    {
        try
        {
            bool cur = false;
            // A failed read counts as false, so true is still written.
            try { cur = db.GetValue<bool>(n); } catch { }
            // Written only on a change, not every frame.
            if (cur != v) db.SetVariableValue(n, v ? "True" : "False", true);
        }
        catch { }
    }
    /// <summary>has this supplier been unlocked?</summary>
    private static bool SupplierUnlocked(string name)
    {
        foreach (var sup in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Economy.Supplier>())
            try
            {
                // Matched on the same "First Last" key Build used; no match means locked.
                if (sup == null || sup.FirstName + " " + sup.LastName != name) continue;
                return sup.RelationData != null && sup.RelationData.Unlocked;
            }
            catch { }
        return false;
    }

    public static void Patch(HarmonyLib.Harmony h, System.Text.StringBuilder sb)
    {
        // SubmitPre is looked up by name without binding flags, so it must stay public.
        h.Patch(HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop), "SubmitOrder"),
            prefix: new HarmonyLib.HarmonyMethod(typeof(ScamazonShop).GetMethod("SubmitPre")),
            postfix: new HarmonyLib.HarmonyMethod(typeof(ScamazonShop).GetMethod(nameof(SubmitPost))));
        sb.Append(" scamazon orders set;");
    }

    /// <summary>after an order is submitted: the pending illegal bill is charged
    /// and the premium booked, 20% of it to development.</summary>
    public static void SubmitPost(DeliveryShop __instance)
    {
        if (!pending) return;
        // Cleared before the try, so a throw below can't charge the same bill on a later submit.
        pending = false;
        var m = Scamazon.M;
        if (m == null) return;
        try
        {
            // the illegal bill, as a recorded online transaction
            if (pendingIllegal > 0f)
            {
                NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("Scamazon - paid from the cash locker",
                    pendingIllegal, 1f, "illegal supplies: cash locker and supplier credit");
            }
            m.premiumPaid += pendingPremium;
            // 20% of the premium goes to development, e.g. $12.50 premium -> $2.50.
            m.devPool += pendingPremium * 0.2f;
            // A client books the amounts on its own copy and also asks the host to book them. The
            // illegal bill is only sent when above zero; the premium is always sent, even at zero.
            if (!Coop.IsHost)
            {
                if (pendingIllegal > 0f) Coop.Ask(Scamazon.ReqIllegal, pendingIllegal);
                Coop.Ask(Scamazon.ReqPremium, pendingPremium);
            }
            Last = $"order placed: illegal ${pendingIllegal:N0} from the locker/credit (locker ${m.lockerCash:N0}, debt ${m.debt:N0}), premium ${pendingPremium:N2} (20% to development)";
            BreakwaterMod.Log.Msg("scamazon: " + Last);
            Scamazon.SaveState();
        }
        catch (System.Exception e) { Last = "submit post: " + e.Message; }
    }

    /// <summary>point the copied shop's van at one of Dan's or Hank's vans that isn't driving, when there is one; false if they are all out.</summary>
    public static bool PickVan()
    {
        return FreeVan(null);
    }
    private static bool FreeVan(DeliveryShop _)
    {
        var dm = NetworkSingleton<DeliveryManager>.Instance;
        // With no manager or no shop copy this reports success, and the current van stays.
        if (dm == null || Shop == null) return true;
        // Vans are compared by native pointer, because two interop wrappers of one object are not
        // equal as references.
        var busy = new System.Collections.Generic.HashSet<nint>();
        foreach (var d in dm.Deliveries)
            try
            {
                var v = d?.ActiveVehicle;
                if (v != null) busy.Add(v.Pointer);
            }
            catch { }
        foreach (var other in Resources.FindObjectsOfTypeAll<ShopInterface>())
        {
            if (other == null || other == Shop || other.DeliveryVehicle == null) continue;
            if (other.gameObject.scene.name != "Main") continue;
            string nm = other.ShopName ?? ""; if (!nm.Contains("Dan") && !nm.Contains("Hank")) continue;
            if (busy.Contains(other.DeliveryVehicle.Pointer)) continue;
            bool driving = false;
            foreach (var d in dm.Deliveries)
                if (d != null && d.StoreName == other.ShopName && d.Status != Il2CppScheduleOne.Delivery.EDeliveryStatus.Delivered) driving = true;
            if (driving) continue;
            // The first free van wins, and the copy keeps it until the next pick.
            Shop.DeliveryVehicle = other.DeliveryVehicle;
            return true;
        }
        return false;
    }

    private static void Notify(string text)
    {
        Last = text;
        try { Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance.SendNotification(ShopName, text, null, 6f, true); }
        catch { }
    }

    /// <summary>take down the docks and the shop copy</summary>
    public static void Clear()
    {
        foreach (var g in madeDocks)
            if (g != null)
            {
                // The property lets go of the copies, so a later SetupDocks makes new ones.
                var np = g.GetComponent<Il2CppScheduleOne.Delivery.LoadingDock>()?.ParentProperty;
                if (np != null) np.LoadingDocks = new Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock>(0);
                UnityEngine.Object.Destroy(g);
            }
        madeDocks.Clear();
        Docks = 0;
        ClearShop();
    }

    private static void ClearShop()
    {
        if (Shop != null) UnityEngine.Object.Destroy(Shop.gameObject);
        Shop = null;
        if (AppShop != null)
        {
            try { PlayerSingleton<DeliveryApp>.Instance?.deliveryShops.Remove(AppShop); } catch { }
            UnityEngine.Object.Destroy(AppShop.gameObject);
        }
        AppShop = null;
        Illegal.Clear(); supplierVar.Clear(); price.Clear(); watched.Clear();
        Listings = IllegalListings = 0; appOwned = false;
        Report = "scamazon shop not built"; AppReport = ""; Last = ""; DeliveryReport = "";
    }

}
