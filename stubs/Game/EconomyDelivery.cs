// Stand-in for the game's IL2CPP assemblies: shops and their listings, and deliveries: orders
// placed from the phone's delivery app that count down, arrive at a loading dock and are done.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopInterface
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new Il2CppSystem.Collections.Generic.List<ShopInterface>();

        public string ShopName = "", ShopCode = "", ShopDescription = "";
        public bool IsOpen { get; private set; }
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new Il2CppSystem.Collections.Generic.List<ShopListing>();
        /// <summary>The van that brings its deliveries; none for a shop that does not deliver.</summary>
        public Delivery.DeliveryVehicle DeliveryVehicle;

        public override void Awake()
        {
            base.Awake();
            if (!AllShops.Contains(this)) AllShops.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Listings = Listings != null ? new Il2CppSystem.Collections.Generic.List<ShopListing>(Listings) : null;
            IsOpen = false;
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            AllShops.Remove(this);
            base.OnDestroyed();
        }

        public void SetIsOpen(bool open) => IsOpen = open;
    }

    public partial class ShopListing { }
}

namespace Il2CppScheduleOne.Delivery
{
    public partial class DeliveryVehicle
    {
        public Vehicles.LandVehicle Vehicle;
    }

    public partial class DeliveryInstance
    {
        public string DeliveryID = "";
        public string StoreName = "";
        public EDeliveryStatus Status = EDeliveryStatus.Pending;
        /// <summary>Game minutes until it reaches the dock.</summary>
        public int TimeUntilArrival;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ItemFramework.ItemInstance> Items =
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<ItemFramework.ItemInstance>(0);
        public LoadingDock Destination;
        public DeliveryVehicle ActiveVehicle;

        public void SetStatus(EDeliveryStatus status)
        {
            Status = status;
            if (status == EDeliveryStatus.InProgress) ActiveVehicle?.Arrive(this);
            else if (status == EDeliveryStatus.Delivered) ActiveVehicle?.Leave(this);
        }
    }

    public partial class DeliveryManager
    {
        public Il2CppSystem.Collections.Generic.List<DeliveryInstance> Deliveries = new Il2CppSystem.Collections.Generic.List<DeliveryInstance>();
        float minuteClock;

        public void SendDelivery(DeliveryInstance d)
        {
            if (d != null && !Deliveries.Contains(d)) Deliveries.Add(d);
        }

        /// <summary>Game minutes pass: an order on its way counts down and, at zero, is at the dock.</summary>
        public void MinsPass(int mins)
        {
            foreach (var d in Deliveries)
            {
                if (d == null || (d.Status != EDeliveryStatus.Pending && d.Status != EDeliveryStatus.InTransit)) continue;
                d.TimeUntilArrival = Math.Max(0, d.TimeUntilArrival - mins);
                if (d.TimeUntilArrival == 0) d.SetStatus(EDeliveryStatus.InProgress);
            }
        }

        /// <summary>The order is unloaded: it is done and leaves the list.</summary>
        public void CompleteDelivery(string id)
        {
            foreach (var d in Deliveries.ToArray())
                if (d != null && d.DeliveryID == id) { d.SetStatus(EDeliveryStatus.Delivered); Deliveries.Remove(d); }
        }

        // One game minute a simulated second, as the clock runs.
        public override void Update()
        {
            int mins = GameTime.TimeManager.WholeMinutes(ref minuteClock);
            if (mins > 0) MinsPass(mins);
        }
    }
}
