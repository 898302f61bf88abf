// Stand-in for the game's IL2CPP assemblies: its screens. Notifications (printed), the daily
// summary, the storage menu, the laundering screen, and the phone's contacts and
// delivery apps. Nothing is drawn; each screen keeps its open state and the values it shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;

namespace Il2CppScheduleOne.UI
{
    public partial class NotificationsManager
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
            => Console.WriteLine($"[Notification] {title}: {subtitle}");
    }

    public partial class DailySummary
    {
        public Canvas Canvas;
        public TextMeshProUGUI DealerEarningsLabel;
        public bool IsOpen { get; private set; }

        public void Open() { IsOpen = true; if (Canvas != null) Canvas.enabled = true; }
        public void Close() { IsOpen = false; if (Canvas != null) Canvas.enabled = false; }
    }

    public partial class StorageMenu
    {
        public bool IsOpen { get; private set; }
        public Storage.StorageEntity OpenedStorageEntity { get; private set; }

        public void Open(Storage.StorageEntity entity) { OpenedStorageEntity = entity; IsOpen = entity != null; }
        public void CloseMenu() { IsOpen = false; OpenedStorageEntity = null; }
    }

    /// <summary>The laundering station's screen: it shows the business's room and starts operations.</summary>
    public partial class LaunderingInterface
    {
        public const int MinLaunderAmount = 10;
        /// <summary>The camera's field of view while the screen is in use.</summary>
        public const float FoV = 60f;

        public Property.Business Business;
        public Transform cameraPosition;
        public Interaction.InteractableObject intObj;
        public Canvas canvas;
        public Slider amountSlider;
        public TextMeshProUGUI launderCapacityLabel;
        public bool IsOpen { get; private set; }
        public bool AmountSelectorOpen { get; private set; }

        static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;
        float Room => Business != null ? Mathf.Max(0f, Business.LaunderCapacity - Business.currentLaunderTotal) : 0f;

        /// <summary>The amount the slider stands at, in whole dollars within its range.</summary>
        public float selectedAmountToLaunder
            => amountSlider != null ? Mathf.Round(Mathf.Clamp(amountSlider.value, amountSlider.minValue, amountSlider.maxValue)) : 0f;

        public void Open()
        {
            IsOpen = true;
            if (canvas != null) canvas.enabled = true;
            UpdateLabels();
        }

        public void OnClose()
        {
            IsOpen = false;
            AmountSelectorOpen = false;
            if (canvas != null) canvas.enabled = false;
        }

        public void UpdateLabels()
        {
            if (launderCapacityLabel != null)
                launderCapacityLabel.text = "$" + Room.ToString("N0", CultureInfo.InvariantCulture) + " / $"
                    + (Business != null ? Business.LaunderCapacity : 0f).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>The amount dialog: from the least to what the cash on hand and the room allow.</summary>
        public void OpenAmountSelector()
        {
            AmountSelectorOpen = true;
            if (amountSlider == null) return;
            float cash = Money != null ? Money.cashBalance : 0f;
            amountSlider.minValue = MinLaunderAmount;
            amountSlider.maxValue = Mathf.Max(MinLaunderAmount, Mathf.Floor(Mathf.Min(cash, Room)));
            amountSlider.value = amountSlider.minValue;
        }

        /// <summary>The cash leaves the player and a laundering operation of it starts.</summary>
        public void ConfirmAmount()
        {
            float amt = selectedAmountToLaunder;
            AmountSelectorOpen = false;
            if (Business == null || Money == null) return;
            if (amt < MinLaunderAmount || amt > Money.cashBalance || amt > Room) return;
            Money.ChangeCashBalance(-amt, true, true);
            Business.StartLaunderingOperation(amt, 0);
            UpdateLabels();
        }
    }
}

namespace Il2CppScheduleOne.UI.Relations
{
    public partial class RelationCircle
    {
        public string NPCId = "";
        /// <summary>The NPC data the circle shows.</summary>
        public NPCs.Framework.BaseNPCDataObject NPC;
        public NPCs.NPC AssignedNPC { get; private set; }
        public RectTransform Rect;
        public Il2CppSystem.Action onClicked;

        public override void Awake()
        {
            base.Awake();
            if (Rect == null) Rect = GetComponent<RectTransform>();
        }

        public void AssignNPC(NPCs.NPC npc)
        {
            AssignedNPC = npc;
            LoadNPCData();
        }

        /// <summary>Takes the shown data from the assigned NPC.</summary>
        public void LoadNPCData()
        {
            if (AssignedNPC == null) return;
            if (AssignedNPC._defaultNPCData != null) NPC = AssignedNPC._defaultNPCData;
            NPCId = AssignedNPC.ID;
        }

        public void Clicked() => onClicked?.Invoke();
    }
}

namespace Il2CppScheduleOne.UI.Phone.ContactsApp
{
    public partial class ContactsApp
    {
        /// <summary>A region's part of the app: its tab button and its container of circles.</summary>
        public class RegionUI
        {
            public Map.EMapRegion Region;
            public Button Button;
            public RectTransform Container;
            public RectTransform ConnectionsContainer;
        }

        public bool isOpen { get; private set; }
        public Map.EMapRegion SelectedRegion { get; private set; }
        public Relations.RelationCircle SelectedCircle { get; private set; }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RegionUI> RegionUIs =
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RegionUI>(0);
        public Il2CppSystem.Collections.Generic.List<Relations.RelationCircle> RelationCircles = new Il2CppSystem.Collections.Generic.List<Relations.RelationCircle>();
        public RectTransform ContentRect, RegionSelectionContainer, RegionSelectionIndicator, SelectionIndicator,
            InfluenceContainer, RegionLockedContainer;

        public void SetOpen(bool open) => isOpen = open;

        /// <summary>Shows the region's circles and hides the others'.</summary>
        public void SetSelectedRegion(Map.EMapRegion region, bool instant)
        {
            SelectedRegion = region;
            if (RegionUIs == null) return;
            foreach (var r in RegionUIs)
            {
                if (r == null) continue;
                if (r.Container != null) r.Container.gameObject.SetActive(r.Region == region);
                if (r.ConnectionsContainer != null) r.ConnectionsContainer.gameObject.SetActive(r.Region == region);
                if (r.Region == region && RegionSelectionIndicator != null && r.Button != null)
                {
                    var p = RegionSelectionIndicator.position;
                    p.x = r.Button.transform.position.x;
                    RegionSelectionIndicator.position = p;
                }
            }
        }

        /// <summary>Selects the circle: the indicator moves onto it.</summary>
        public void CircleClicked(Relations.RelationCircle circle)
        {
            SelectedCircle = circle;
            if (SelectionIndicator != null && circle != null)
            {
                SelectionIndicator.gameObject.SetActive(true);
                SelectionIndicator.position = circle.transform.position;
            }
        }

        /// <summary>Centres the content on the rect.</summary>
        public void ZoomToRect(RectTransform rect)
        {
            if (ContentRect == null || rect == null) return;
            ContentRect.anchoredPosition = -rect.anchoredPosition;
        }
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopListing
    {
        public ItemFramework.ItemDefinition Item;
        public float Price;
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    /// <summary>One row of a delivery shop: a listing and how many are in the cart.</summary>
    public partial class ListingEntry
    {
        public Shop.ShopListing Listing;
        public int SelectedQuantity;
    }

    public partial class DeliveryShop
    {
        public string MatchingShopInterfaceName = "";
        public bool AvailableByDefault = true;
        public bool IsAvailable { get; private set; }
        public Color ShopColor = Color.white;
        public Transform ListingContainer;
        public Il2CppSystem.Collections.Generic.List<ListingEntry> listingEntries = new Il2CppSystem.Collections.Generic.List<ListingEntry>();
        public Il2CppScheduleOne.Delivery.LoadingDock DestinationDock;
        /// <summary>Game minutes an order takes to arrive.</summary>
        public int DeliveryTime = 60;

        public Shop.ShopInterface MatchingShop
        {
            get
            {
                foreach (var s in Shop.ShopInterface.AllShops)
                    if (s != null && s.ShopName == MatchingShopInterfaceName) return s;
                // A shop that has not woken yet is not in the list.
                foreach (var s in FindObjectsOfType<Shop.ShopInterface>(true))
                    if (s != null && s.ShopName == MatchingShopInterfaceName) return s;
                return null;
            }
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            listingEntries = Il2CppScheduleOne.CloneMap.List(listingEntries, original as Component, this);
            ListingContainer = Il2CppScheduleOne.CloneMap.Counterpart(ListingContainer, original as Component, this);
            base.OnCloned(original);
        }

        /// <summary>A row for each listing of the matching shop; available as the shop's default says.</summary>
        public void Initialize()
        {
            listingEntries.Clear();
            var shop = MatchingShop;
            if (shop?.Listings != null)
                foreach (var l in shop.Listings)
                {
                    if (l == null) continue;
                    var row = new GameObject("Listing " + (l.Item != null ? l.Item.Name : ""));
                    row.transform.SetParent(ListingContainer != null ? ListingContainer : transform, false);
                    var e = row.AddComponent<ListingEntry>();
                    e.Listing = l;
                    listingEntries.Add(e);
                }
            SetIsAvailable(AvailableByDefault);
        }

        public void SetIsAvailable(bool available)
        {
            IsAvailable = available;
            gameObject.SetActive(available);
        }

        /// <summary>Orders what is in the cart: it is paid for online and a delivery sets off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitOrder()
        {
            var items = new List<ItemFramework.ItemInstance>();
            float total = 0f;
            foreach (var e in listingEntries)
            {
                if (e == null || e.Listing == null || e.SelectedQuantity <= 0 || !e.Listing.IsUnlocked) continue;
                if (e.Listing.Item != null) items.Add(e.Listing.Item.GetDefaultInstance(e.SelectedQuantity));
                total += e.Listing.Price * e.SelectedQuantity;
                e.SelectedQuantity = 0;
            }
            if (items.Count == 0) return;
            var dm = NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance;
            if (dm == null) return;
            NetworkSingleton<MoneyManager>.Instance?.CreateOnlineTransaction("Delivery from " + MatchingShopInterfaceName, -total, 1f, "");
            dm.SendDelivery(new Il2CppScheduleOne.Delivery.DeliveryInstance
            {
                DeliveryID = Guid.NewGuid().ToString(),
                StoreName = MatchingShopInterfaceName,
                Status = Il2CppScheduleOne.Delivery.EDeliveryStatus.Pending,
                TimeUntilArrival = DeliveryTime,
                Items = items.ToArray(),
                Destination = DestinationDock,
                ActiveVehicle = MatchingShop?.DeliveryVehicle,
            });
        }
    }

    public partial class DeliveryApp
    {
        public Il2CppSystem.Collections.Generic.List<DeliveryShop> deliveryShops = new Il2CppSystem.Collections.Generic.List<DeliveryShop>();

        /// <summary>Shows or hides the entry of the shop's deliveries.</summary>
        public void SetIsAvailable(Shop.ShopInterface shop, bool available)
        {
            if (shop == null) return;
            foreach (var d in deliveryShops)
                if (d != null && d.MatchingShopInterfaceName == shop.ShopName) d.SetIsAvailable(available);
        }
    }
}
