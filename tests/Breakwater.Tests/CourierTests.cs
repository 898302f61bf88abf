using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Delivery;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

/// <summary>Scamazon's orders and its bicycle courier. A test that buys the company gives it up
/// after, so no other test meets it owned.</summary>
public class CourierTests : IDisposable
{
    static DeliveryManager Dm => NetworkSingleton<DeliveryManager>.Instance;

    public void Dispose()
    {
        // The orders were paid online: the balance is put back above zero for the next purchase.
        var money = NetworkSingleton<MoneyManager>.Instance;
        if (money != null && money.onlineBalance < 0f) money.CreateOnlineTransaction("test funds", -money.onlineBalance, 1f, "");
        var p = Properties.Find(Scamazon.UnitId)?.prop;
        if (p == null || !p.IsOwned) return;
        typeof(Il2CppScheduleOne.Property.Property).GetProperty("IsOwned")!.SetValue(p, false);
        // Scamazon drops the record of a company the save does not own on its next poll.
        Game.Frames(70, () => Scamazon.M == null);
    }

    /// <summary>The company bought from the realtor and set at the level with empty books, the
    /// phone's Scamazon entry made and lit up for it.</summary>
    static ScamazonModel Company(int level, float locker = 0f)
    {
        PropertiesTests.Own(Scamazon.UnitId);
        Game.Frames(120, () => Scamazon.M != null);
        var m = Scamazon.M;
        m.level = level; m.lockerCash = locker; m.debt = 0f; m.devPool = 0f; m.premiumPaid = 0f; m.suspended = false;
        foreach (var d in Dm.Deliveries.ToArray()) Dm.CompleteDelivery(d.DeliveryID);
        // The shop follows the company on its next poll; the app entry, made again after a
        // scene load, is tried at most once every 5 seconds.
        Game.Frames(70);
        Game.Frames(300, () => ScamazonShop.AppShop != null);
        Assert.NotNull(ScamazonShop.AppShop);
        return m;
    }

    static DeliveryShop Cart(params (string item, int quantity)[] items)
    {
        var entry = ScamazonShop.AppShop;
        foreach (var e in entry.listingEntries) e.SelectedQuantity = 0;
        foreach (var (item, q) in items)
            entry.listingEntries.First(e => e.Listing.Item.ID == item).SelectedQuantity = q;
        return entry;
    }

    static DeliveryInstance Ours => Dm.Deliveries.FirstOrDefault(d => d.StoreName == ScamazonShop.ShopName);

    [Fact]
    public void IslandersWalkThroughTheWalkPrefix()
    {
        Game.Play();
        var r = IslandNpcs.All.First(x => x.npc != null && !x.parked && !x.npc.isInBuilding);
        var from = r.go.transform.position;
        r.npc.Movement.SetDestination(from + new Vector3(6f, 0f, 0f));
        Game.Frames(60);
        Assert.True((r.go.transform.position - from).magnitude > 1f);
        Assert.False(Game.Logged("[ERROR] courier"));
    }

    [Fact]
    public void AnIllegalItemIsChargedFromTheLockerAndTheCreditAndThePremiumBooked()
    {
        var m = Company(3, locker: 50f);
        var online = NetworkSingleton<MoneyManager>.Instance.onlineBalance;
        Cart(("seeds", 2), ("soil", 1)).SubmitOrder();
        // Seeds $40 and soil $10, each plus 5%: $84 illegal ($50 locker, $34 credit), $94.50 in all.
        Assert.NotNull(Ours);
        Assert.Equal(0f, m.lockerCash, 2);
        Assert.Equal(34f, m.debt, 2);
        Assert.Equal(4.5f, m.premiumPaid, 2);
        Assert.Equal(0.9f, m.devPool, 2);
        // The game charged the whole order online; the illegal part comes back.
        Assert.Equal(online - 94.5f + 84f, NetworkSingleton<MoneyManager>.Instance.onlineBalance, 2);
    }

    [Theory]
    [InlineData(2, "")]
    [InlineData(3, "credit left")]
    public void AnIllegalOrderIsDarkBelowLevelThreeAndRefusedWithTheReasonWhenTheCreditIsOut(int level, string why)
    {
        var m = Company(level);
        m.debt = m.Credit;
        var online = NetworkSingleton<MoneyManager>.Instance.onlineBalance;
        Assert.Equal(level >= 3, ScamazonShop.AppShop.listingEntries.First(e => e.Listing.Item.ID == "seeds").Listing.IsUnlocked);
        Cart(("seeds", 1)).SubmitOrder();
        Assert.Null(Ours);
        Assert.Contains(why, ScamazonShop.Last);
        Assert.Equal(online, NetworkSingleton<MoneyManager>.Instance.onlineBalance, 2);
        Assert.Equal(0f, m.premiumPaid);
    }

    [Fact]
    public void AnOverdueStatementStopsIllegalOrdersUntilPaidThroughTheNextWeeksStatement()
    {
        var m = Company(3);
        var clock = NetworkSingleton<TimeManager>.Instance;
        int day = Scamazon.DayOffset, week = Scamazon.DayOfWeekOffset;
        try
        {
            // Monday after noon with $500 owed and no statement yet today: the statement, due two
            // days on.
            m.debt = 500f; m.statement = 0f; m.lastStatementDay = -1;
            clock.SetTime(1230);
            Scamazon.DayOfWeekOffset = (7 - (int)clock.CurrentDay) % 7;
            Game.Frames(70, () => m.statement > 0f);
            Assert.Equal(Scamazon.Today + 2, m.statementDueDay);
            // Thursday it is overdue, and the next Monday's statement leaves it so.
            foreach (int days in new[] { 3, 4 })
            {
                Scamazon.DayOffset += days;
                Scamazon.DayOfWeekOffset += days;
                Game.Frames(140);
                Assert.True(m.suspended);
            }
            // The illegal listings stay dark.
            Assert.False(ScamazonShop.AppShop.listingEntries.First(e => e.Listing.Item.ID == "seeds").Listing.IsUnlocked);
        }
        finally { Scamazon.DayOffset = day; Scamazon.DayOfWeekOffset = week; }
    }

    [Theory]
    [InlineData(2, 1, 30)]
    [InlineData(2, 4, 60)]
    [InlineData(1, 1, 60)]
    public void ThreeStacksOrFewerFromLevelTwoGoByCourierInHalfTheTime(int level, int stacks, int minutes)
    {
        Company(level);
        Cart(new[] { "soil", "plantpot", "trashbag", "scale" }.Take(stacks).Select(i => (i, 1)).ToArray()).SubmitOrder();
        ScamazonShop.Update();
        Assert.Equal(stacks <= 3 && level >= 2, Courier.IsCourierOrder(Ours));
        Assert.Equal(minutes, Ours.TimeUntilArrival);
    }

    [Fact]
    public void TheCourierRidesInAndTheVanStaysHiddenUntilTheBackpackIsEmptied()
    {
        var m = Company(3);
        Util.Consignment(Scamazon.ConsignmentSmall);
        Assert.True(Courier.Try(), Courier.Last);
        var van = Ours.ActiveVehicle.Vehicle;
        Assert.True(Courier.Busy && Courier.State == "In" && m.courier == 1);
        Assert.Contains("loaded", Courier.Report);
        Assert.False(van.IsVisible);
        // His schedule can't walk him off the bicycle.
        var rider = IslandNpcs.FindRec(Courier.RiderName);
        Assert.True(Courier.Steers(rider.npc.Movement));
        var start = Courier.BikePos;
        Game.Frames(3600, () => Courier.State == "Waiting");
        Assert.Equal("Waiting", Courier.State);
        Assert.True((Courier.BikePos - start).magnitude > 30f);
        Assert.Equal(Courier.BikePos, rider.go.transform.position);
        Assert.False(van.IsVisible);

        Assert.True(Courier.OpenBackpack());
        var box = Singleton<StorageMenu>.Instance.OpenedStorageEntity;
        Assert.Equal(5, box.ItemCount);
        foreach (var slot in box.ItemSlots) slot.ClearStoredInstance(false);
        Game.Frames(5);
        Assert.False(Courier.Busy);
        Assert.Equal(0, m.courier);
        Assert.True(van.IsVisible);
        Assert.Null(Ours);
        Assert.False(Courier.Steers(rider.npc.Movement));
    }
}
