using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;

namespace Breakwater;

// The Scamazon shop's orders: what goes on its shelves and at what price, and what an order
// costs the company before the game takes it.
public static partial class ScamazonShop
{
    /// <summary>Scamazon's price over the shop each entry comes from: "Plus 5%".</summary>
    public const float Rate = 1.05f;

    /// <summary>
    /// Copies the listing into the pack, once per item over every shop, lit up by the given
    /// variable and sold at Scamazon's rate; a supplier's (illegal) entry is recorded as such.
    /// </summary>
    private static void Add(ShopListing l, string gateVar, bool illegal, ref Pack pack)
    {
        var item = l?.Item;
        // The first shop to list an item sets its entry; later ones are skipped.
        if (item == null || !pack.seen.Add(item.ID)) return;
        var copy = new ShopListing { Item = item, Price = l.Price * Rate, GateVariable = gateVar };
        pack.list.Add(copy);
        price[item.ID] = copy.Price;
        if (illegal) { Illegal.Add(item.ID); IllegalListings++; }
    }

    /// <summary>
    /// Before an order from the Scamazon entry is submitted: its illegal part is charged to the
    /// cash locker and the supplier's credit, or the order is refused with the reason; the premium
    /// is worked out and a free van picked. SubmitPost books both once the game has taken the order.
    /// </summary>
    public static bool SubmitPre(DeliveryShop __instance)
    {
        // Every other shop's order is the game's alone.
        if (__instance == null || __instance.MatchingShopInterfaceName != ShopName) return true;
        // A refused order must leave nothing for SubmitPost, which runs after a skipped original too.
        pending = false;
        var m = Scamazon.M;
        if (m == null) { Notify("Scamazon is not yours."); return false; }
        float illegal = 0f, total = 0f;
        foreach (var e in __instance.listingEntries)
        {
            if (e == null || e.Listing?.Item == null || e.SelectedQuantity <= 0 || !e.Listing.IsUnlocked) continue;
            string id = e.Listing.Item.ID;
            float cost = (price.TryGetValue(id, out var p) ? p : e.Listing.Price) * e.SelectedQuantity;
            total += cost;
            if (Illegal.Contains(id)) illegal += cost;
        }
        // An empty cart is left to the game, which orders nothing.
        if (total <= 0f) return true;
        if (illegal > 0f && !m.ChargeIllegal(illegal, out var why)) { Notify(why); return false; }
        pendingIllegal = illegal;
        // The part of the price over the shops' own, e.g. $105 paid -> $5 premium.
        pendingPremium = total - total / Rate;
        // A free van of Dan's or Hank's brings it; with all of them out, the copy keeps its van.
        PickVan();
        pending = true;
        return true;
    }
}
