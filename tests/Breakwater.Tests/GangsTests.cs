using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class GangsTests : IDisposable
{
    // The island is shut while the bridge is down; the gate lets the player in for these tests.
    public GangsTests() => Gate.DevBypass = true;
    public void Dispose() => Gate.DevBypass = false;

    static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;
    static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;

    /// <summary>
    /// A fresh island with its gangs, at noon, and one Rat out on the street facing +x with the
    /// player four metres in front of him; his schedule is off so he stays.
    /// </summary>
    static IslandNpcs.Rec RatAhead(out Vector3 sale)
    {
        Fresh();
        NetworkSingleton<TimeManager>.Instance.SetTime(1200);
        var rat = Gangs.Members("rats").First();
        if (rat.npc.isInBuilding) rat.npc.ExitBuilding(null);
        rat.sched.DisableSchedule();
        var at = IslandNpcs.SpotT("bw.gang.rats.A.0").position;
        rat.npc.Movement.Warp(at);
        rat.go.transform.rotation = Quaternion.LookRotation(Vector3.right);
        sale = at + Vector3.right * 4f;
        Player.Local.transform.position = sale;
        return rat;
    }

    /// <summary>
    /// The island in play, with the gangs set up afresh: nobody fighting or hurt, no demand, the
    /// player well and without cash.
    /// </summary>
    static void Fresh()
    {
        Game.Play();
        Game.Frames(60, () => IslandNpcs.Ready);
        foreach (var r in IslandNpcs.All.Where(r => r.npc != null))
        {
            r.npc.Behaviour.CombatBehaviour.Deactivate();
            r.npc.Health.Revive();
        }
        LowTideExport.ChallengeOn = false;
        LowTide.S.vendetta = false;
        Player.Local.Health.RecoverHealth(100f);
        Money.ChangeCashBalance(-Money.cashBalance);
        Inventory.Items.Clear();
        Gangs.Setup(Island.Root.transform);
    }

    static int InCombat(string gang) =>
        Gangs.Members(gang).Count(r => (r.npc.Behaviour.activeBehaviour?.Name ?? "").Contains("Combat"));

    [Fact]
    public void TheGangsAndTheLowTideBikesAreOnTheIsland()
    {
        Game.Play();
        Game.Frames(60, () => IslandNpcs.Ready);
        Assert.Equal(7, Gangs.Members("lowtide").Count(r => r.npc != null));
        Assert.Equal(8, Gangs.Members("rats").Count(r => r.npc != null));
        Assert.Equal(7, Gangs.Bikes);
        // The first bike of gangs.json, B(-8, 437.5, -3.55), on the ground by the cafe.
        Assert.Equal(new Vector3(-8f, -3.55f, 437.5f), Gangs.BikeAt(0));
        Assert.Equal(Vector3.zero, Gangs.BikeAt(7));
        Assert.True(Game.Logged("gangs: Low Tide 7 members, Street Rats 8, 7 bikes parked"));
    }

    [Fact]
    public void AnIslandDealInFrontOfARatStartsTheDemandAndReachesLowTide()
    {
        RatAhead(out _);
        var pack = Il2CppScheduleOne.Registry.GetItem("baggie") as Il2CppScheduleOne.Product.Packaging.PackagingDefinition;
        var item = (ProductItemInstance)Resources.FindObjectsOfTypeAll<ProductDefinition>().First().GetDefaultInstance(2);
        item.SetPackaging(pack);
        Inventory.AddItemToInventory(item);
        Game.Frames(60);
        // The deal: a package handed over, the customer's cash taken.
        item.SetQuantity(1);
        Money.ChangeCashBalance(120f);
        Game.Frames(60);
        Assert.Equal(Gangs.Phase.Demand, Gangs.State);
        Assert.Equal(1, Gangs.Witnessed);
        Assert.True(LowTide.S.led);
        Assert.Contains(GUI.LastFrame, l => l.Contains("[1] Pay $350"));
    }

    [Fact]
    public void OnlyARatFacingASaleNearbySeesIt()
    {
        var rat = RatAhead(out var sale);
        var at = rat.go.transform.position;
        Assert.False(Gangs.Sale(at - Vector3.right * 4f));     // behind him
        Assert.False(Gangs.Sale(at + Vector3.right * 16f));    // too far
        Assert.Equal(Gangs.Phase.Idle, Gangs.State);
        Assert.True(Gangs.Sale(sale));
        Assert.Contains(rat.Name, Gangs.Incident);
        // A demand already running is not started again.
        Assert.False(Gangs.Sale(sale));
        Assert.Equal(1, Gangs.Witnessed);
    }

    [Fact]
    public void A350BribeQuietsTheRatsForSixGameHours()
    {
        RatAhead(out var sale);
        Money.ChangeCashBalance(1000f - Money.cashBalance);
        Assert.False(Gangs.PayBribe(1, 0));                    // nothing to pay off yet
        Assert.True(Gangs.Sale(sale));
        Assert.True(Gangs.PayBribe(1, 0));
        Assert.Equal(650f, Money.cashBalance);
        Assert.Equal(Gangs.Phase.Idle, Gangs.State);
        Assert.Equal(1, Gangs.Paid);
        Assert.False(Gangs.Sale(sale));
        NetworkSingleton<TimeManager>.Instance.SetTime(1759);
        Assert.False(Gangs.Sale(sale));
        NetworkSingleton<TimeManager>.Instance.SetTime(1800);
        Assert.True(Gangs.Sale(sale));
        // Without the cash, or with fewer than five packages, nothing is paid.
        Money.ChangeCashBalance(-Money.cashBalance);
        Assert.False(Gangs.PayBribe(1, 4));
        Assert.Equal(Gangs.Phase.Demand, Gangs.State);
        Gangs.ResetQuiet();
    }

    [Fact]
    public void AnUnpaidDemandTurnsToAnAttackAndEscapingEndsIt()
    {
        RatAhead(out var sale);
        Assert.True(Gangs.Sale(sale));
        Game.Frames(4 * 60);
        Assert.Equal(Gangs.Phase.Demand, Gangs.State);
        Game.Frames(2 * 60);
        Assert.Equal(Gangs.Phase.Attack, Gangs.State);
        Assert.Equal(1, Gangs.Attacks);
        Assert.InRange(InCombat("rats"), 1, 5);
        // Out of reach they break off, but not for long enough; back in reach they come on again.
        Player.Local.Health.RecoverHealth(100f);
        Player.Local.transform.position = sale + Vector3.forward * 60f;
        Game.Frames(15 * 60);
        Assert.Equal(0, InCombat("rats"));
        Player.Local.transform.position = sale + Vector3.forward * 10f;
        Game.Frames(60);
        Assert.InRange(InCombat("rats"), 1, 5);
        Player.Local.transform.position = sale + Vector3.forward * 60f;
        Game.Frames(15 * 60);
        Assert.Equal(Gangs.Phase.Attack, Gangs.State);
        Game.Frames(6 * 60);
        Assert.Equal(Gangs.Phase.Idle, Gangs.State);
        Assert.Equal(0, InCombat("rats"));
        Assert.Equal(0, Gangs.Robbed);
    }

    [Fact]
    public void TheRatsRobADownedPlayer()
    {
        RatAhead(out var sale);
        Money.ChangeCashBalance(500f - Money.cashBalance);
        var item = (ProductItemInstance)Resources.FindObjectsOfTypeAll<ProductDefinition>().First().GetDefaultInstance(3);
        item.SetPackaging(Il2CppScheduleOne.Registry.GetItem("baggie") as Il2CppScheduleOne.Product.Packaging.PackagingDefinition);
        Inventory.AddItemToInventory(item);
        Assert.True(Gangs.Sale(sale));
        Game.Frames(6 * 60);
        Player.Local.Health.TakeDamage(1000f);
        Game.Frames(60);
        Assert.Equal(Gangs.Phase.Idle, Gangs.State);
        Assert.Equal(1, Gangs.Robbed);
        Assert.Equal(0f, Money.cashBalance);
        Assert.DoesNotContain(item, Inventory.Items);
        Assert.Contains("$500 and 3 packages", Gangs.Incident);
        Player.Local.Health.RecoverHealth(100f);
    }

    [Fact]
    public void BallastTakesLessInTheChallengeAndAKillOfAMemberIsAVendetta()
    {
        Fresh();
        // The player far off downtown, so no blow before the last one counts as the player's.
        Player.Local.transform.position = new Vector3(40f, 1f, 25f);
        var ballast = LowTideExport.Ballast();
        var rook = Gangs.Members("lowtide").First(r => r.Name.Contains("Rook"));
        LowTideExport.ChallengeOn = true;
        ballast.npc.Health.TakeDamage(40f, true);
        Assert.Equal(84f, ballast.npc.Health.Health, 2);
        ballast.npc.Health.TakeDamage(500f, true);
        Assert.True(ballast.npc.Health.IsDead);
        Assert.False(LowTide.S.vendetta);
        Assert.Equal(0, Gangs.McDefences);
        // Only Ballast, and only in the challenge.
        rook.npc.Health.TakeDamage(40f, true);
        Assert.Equal(60f, rook.npc.Health.Health, 2);
        LowTideExport.ChallengeOn = false;
        // The player beside Rook: a blow is the player's, and a kill is a vendetta.
        if (rook.npc.isInBuilding) rook.npc.ExitBuilding(null);
        Player.Local.transform.position = rook.go.transform.position + Vector3.forward;
        rook.npc.Health.TakeDamage(100f, true);
        Assert.True(rook.npc.Health.IsDead);
        Assert.True(LowTide.S.vendetta);
        Assert.Equal(1, Gangs.McDefences);
        Fresh();
    }
}
