// Stand-in for the game's IL2CPP assemblies: the delivery app's orders. A listing may be gated
// behind a variable, the app has an entry for each shop that delivers, and a delivery's van stands
// at the dock with the order in its storage until that is emptied.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopListing
    {
        /// <summary>The variable that must be true for it to be bought; none means always.</summary>
        public string GateVariable = "";

        public bool IsUnlocked
        {
            get
            {
                if (string.IsNullOrEmpty(GateVariable)) return true;
                var db = NetworkSingleton<Variables.VariableDatabase>.Instance;
                return db != null && db.GetValue<bool>(GateVariable);
            }
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    public partial class DeliveryApp
    {
        /// <summary>An entry, with its rows, for each shop of the scene that has a van.</summary>
        public override void Awake()
        {
            base.Awake();
            foreach (var shop in FindObjectsOfType<Shop.ShopInterface>(true))
            {
                if (shop == null || shop.DeliveryVehicle == null) continue;
                var go = new GameObject(shop.ShopName);
                go.transform.SetParent(transform, false);
                var entry = go.AddComponent<DeliveryShop>();
                entry.MatchingShopInterfaceName = shop.ShopName;
                var rows = new GameObject("Listings");
                rows.transform.SetParent(go.transform, false);
                entry.ListingContainer = rows.transform;
                deliveryShops.Add(entry);
                entry.Initialize();
            }
        }
    }
}

namespace Il2CppScheduleOne.Delivery
{
    public partial class DeliveryVehicle
    {
        /// <summary>The order it stands at the dock with; none while parked.</summary>
        public DeliveryInstance ActiveDelivery;
        Vector3 parkedAt;
        Quaternion parkedRot;

        /// <summary>The order is at the dock: the van stands there with the order's items in its storage.</summary>
        internal void Arrive(DeliveryInstance d)
        {
            if (ActiveDelivery == null) { parkedAt = transform.position; parkedRot = transform.rotation; }
            ActiveDelivery = d;
            if (d.Destination != null) transform.SetPositionAndRotation(d.Destination.transform.position, d.Destination.transform.rotation);
            var s = Vehicle != null ? Vehicle.Storage : null;
            if (s == null) return;
            s.ClearContents();
            if (s.SlotCount < d.Items.Length) s.SlotCount = d.Items.Length;
            foreach (var item in d.Items) s.InsertItem(item);
        }

        /// <summary>The order is done: the van goes back where it was parked.</summary>
        internal void Leave(DeliveryInstance d)
        {
            if (ActiveDelivery != d) return;
            ActiveDelivery = null;
            transform.SetPositionAndRotation(parkedAt, parkedRot);
        }

        // Once its storage has been emptied at the dock, the order is done.
        public override void Update()
        {
            if (ActiveDelivery == null || ActiveDelivery.Status != EDeliveryStatus.InProgress) return;
            var s = Vehicle != null ? Vehicle.Storage : null;
            if (s != null && s.ItemCount > 0) return;
            NetworkSingleton<DeliveryManager>.Instance?.CompleteDelivery(ActiveDelivery.DeliveryID);
        }
    }
}
