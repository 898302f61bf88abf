// Stand-in for the game's IL2CPP assemblies: the delivery content the mod copies or reads in Main,
// in its plainest form. Dan's Hardware (a shop that delivers, with its listings and its van), a
// supplier with a shop of his own, the items they sell, and a loading dock of the Storage Unit.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static partial class MainContent
    {
        /// <summary>The item made once in the registry (it outlives the scene), and a listing of it at the price.</summary>
        static ShopListing DeliveryListing(string id, string name, float price)
        {
            var def = Registry.GetItem(id);
            if (def == null)
            {
                def = new ItemDefinition { ID = id, Name = name };
                Registry.Instance.ItemRegistry.Add(def);
            }
            return new ShopListing { Item = def, Price = price };
        }

        static partial void BuildDelivery();
        static partial void BuildDelivery()
        {
            // Dan's Hardware: its shop and the van parked beside it, a storage of 8 slots.
            var dan = new GameObject("Dan's Hardware");
            dan.transform.position = new Vector3(-120f, 0f, -60f);
            var shop = MapNode(dan.transform, "Shop", Vector3.zero).AddComponent<ShopInterface>();
            shop.ShopName = "Dan's Hardware"; shop.ShopCode = "dans_hardware"; shop.ShopDescription = "Tools, soil and pots";
            foreach (var (id, name, price) in new[] { ("soil", "Soil", 10f), ("plantpot", "Plant pot", 20f), ("wateringcan", "Watering can", 15f),
                ("trashbag", "Trash bag", 2f), ("fertilizer", "Fertilizer", 30f), ("lamp", "Grow lamp", 80f), ("shelf", "Shelf", 60f),
                ("table", "Work table", 120f), ("scale", "Scale", 45f) })
                shop.Listings.Add(DeliveryListing(id, name, price));
            var van = MapNode(dan.transform, "Dan's Van", new Vector3(0f, 0f, -8f));
            van.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var lv = van.AddComponent<Vehicles.LandVehicle>();
            lv.VehicleCode = "van";
            var storage = van.AddComponent<Storage.StorageEntity>();
            storage.StorageEntityName = "Dan's Van";
            storage.SlotCount = 8;
            var dv = van.AddComponent<Delivery.DeliveryVehicle>();
            dv.Vehicle = lv;
            shop.DeliveryVehicle = dv;

            // A supplier the player already deals with, and his shop (no van: he doesn't deliver).
            var sup = PeopleNpc<Economy.Supplier>("rex_calder", "Rex", "Calder", new NPCs.Framework.NPCData(), null,
                new Vector3(-140f, 0f, -60f), new GameObject("Suppliers").transform, null);
            sup.RelationData.Unlocked = true;
            var supShop = MapNode(sup.transform, "Shop", Vector3.zero).AddComponent<ShopInterface>();
            supShop.ShopName = "Rex's supplies"; supShop.ShopCode = "rex_supplies";
            foreach (var (id, name, price) in new[] { ("seeds", "Seeds", 40f), ("precursor", "Precursor", 90f), ("additive", "Additive", 25f) })
                supShop.Listings.Add(DeliveryListing(id, name, price));
            sup.Shop = supShop;

            // The Storage Unit's loading dock, in front of its door.
            var unit = GameObject.Find("Storage Unit")?.GetComponent<Property.Property>();
            if (unit == null) return;
            var dock = MapNode(unit.transform, "Loading Dock", new Vector3(0f, 0f, -7f)).AddComponent<Delivery.LoadingDock>();
            dock.ParentProperty = unit;
            dock.BakedGUID = "3f1c2a40-5d6e-4b7a-9c8d-0e1f2a3b4c5d";
            unit.LoadingDocks = new[] { dock };
        }
    }
}
