using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Breakwater.Tests;

/// <summary>Low Tide's business: the first meeting, the mailbox orders, the export boats, the
/// leadership challenge and running the club. Each test starts from an empty record at noon and
/// leaves an empty one behind.</summary>
public class LowTideTests : IDisposable
{
    // The island is shut while the bridge is down; the gate lets the player in for these tests.
    public LowTideTests()
    {
        Gate.DevBypass = true;
        Game.Play();
        Game.Frames(60, () => IslandNpcs.Ready);
        // The club's record is read from the save on a poll after the load.
        Game.Frames(600, () => LowTide.LoadReport != "");
        Poll();
        Reset();
        Time.SetTime(1200);
        Game.Frames(2);
    }

    public void Dispose()
    {
        Reset();
        Gate.DevBypass = false;
    }

    static TimeManager Time => NetworkSingleton<TimeManager>.Instance;
    static int Today => Time.ElapsedDays + LowTide.DayOffset;
    static IslandNpcs.Rec Member(string part) => Gangs.Members("lowtide").First(r => r.Name.Contains(part));

    /// <summary>A record as from a new save, the quests not begun, the crew well and at peace.</summary>
    static void Reset()
    {
        Leave();
        LowTideExport.ChallengeOn = false;
        LowTide.S = new LowTide.State();
        LowTide.SaveState();
        LowTide.DayOffset = 0;
        Scamazon.DayOfWeekOffset = 0;
        foreach (var q in new[] { LowTide.QuestMeet, LowTide.QuestBusiness, LowTideExport.QuestBig, LowTideExport.QuestChange, LowTideExport.QuestKeep })
            q.SetQuestState(EQuestState.Inactive);
        foreach (var r in Gangs.Members("lowtide"))
        {
            r.go.SetActive(true);
            r.parked = false;
            r.npc.Health._canRevive = true;
            r.npc.Health.Revive();
            r.npc.Behaviour.CombatBehaviour.Deactivate();
            r.sched?.EnableSchedule();
        }
        LowTide.Mailbox.Storage.ClearContents();
        LowTideExport.Stock.Storage.ClearContents();
        LowTideExport.Cash.Storage.ClearContents();
    }

    static void Put(StorageEntity st, string drug, int n)
    {
        var def = Resources.FindObjectsOfTypeAll<ProductDefinition>().First(p => p.ID == drug);
        var item = (ProductItemInstance)def.GetDefaultInstance(n);
        st.InsertItem(item);
    }

    static int Units(StorageEntity st) => st.ItemSlots.ToArray().Sum(s => s.ItemInstance is ProductItemInstance p ? p.Amount * s.Quantity : 0);
    static float Cash(StorageEntity st) => st.ItemSlots.ToArray().Sum(s => s.ItemInstance is CashInstance c ? c.Balance : 0f);

    // One poll of the club's record: it runs once a second.
    static void Poll() => Game.Frames(65);

    // Escape, once the lines are read, ends a talk.
    static void Leave()
    {
        if (!LowTide.Talking) return;
        LowTide.SkipLines();
        Game.Press(Key.Escape);
    }

    [Fact]
    public void TheFirstMeetingWithBallastEndsInSlipsFirstOrder()
    {
        LowTide.OnIslandSale();
        Assert.Equal(EQuestState.Active, LowTide.QuestMeet.State);
        // Up to Ballast, and T.
        var ballast = Member("Ballast");
        if (ballast.npc.isInBuilding) ballast.npc.ExitBuilding(null);
        ballast.sched.DisableSchedule();
        var at = ballast.go.transform.position;
        Game.Stand(at + Vector3.forward * 1.5f, Vector3.back);
        Assert.Contains("Ballast", LowTide.NearName);
        Assert.True(Game.Drew("[T] Talk to Dorran Ballast"));
        Game.Press(Key.T);
        Assert.True(LowTide.Talking);
        Assert.True(Game.Drew("Looking for somebody?"));
        LowTide.SkipLines();
        Game.Frames(2);
        Assert.Equal(4, LowTide.ChoiceCount);
        // "I can supply meth and coke": Slip's offer, then "Send me the details."
        Game.Press(Key.Digit3);
        Assert.Equal(EQuestState.Completed, LowTide.QuestMeet.State);
        LowTide.SkipLines();
        Game.Frames(2);
        Assert.Equal(3, LowTide.ChoiceCount);
        Game.Press(Key.Digit1);
        var s = LowTide.S;
        Assert.Equal(("business", "open", "meth", 10, 350f), (s.stance, s.order, s.drug, s.qty, s.pay));
        Assert.Equal(Today + 2, s.dueDay);
        Assert.Equal(EQuestState.Active, LowTide.QuestBusiness.State);
        Assert.Equal(EQuestState.Active, LowTide.QuestBusiness.Entries[0].State);
        Leave();
    }

    [Fact]
    public void AnOrderInTheMailboxIsTakenAndPaidThereTheNextMorning()
    {
        LowTide.AcceptOrder("meth", 10, 350f);
        Put(LowTide.Mailbox.Storage, "meth", 10);
        Poll();
        Assert.Equal("delivered", LowTide.S.order);
        Assert.Equal(0, Units(LowTide.Mailbox.Storage));
        Assert.Equal(10f, LowTide.S.methCredit);
        // Not before 07:00 the next day.
        Time.SetTime(2300);
        Poll();
        Assert.Equal(0f, Cash(LowTide.Mailbox.Storage));
        LowTide.DayOffset = 1;
        Time.SetTime(700);
        Poll();
        Assert.Equal("paid", LowTide.S.order);
        Assert.Equal(350f, Cash(LowTide.Mailbox.Storage));
        Assert.Equal(EQuestState.Active, LowTide.QuestBusiness.Entries[2].State);
        // Taking the cash closes the order.
        LowTide.Mailbox.Storage.ClearContents();
        Poll();
        Assert.Equal(("", 1, 1), (LowTide.S.order, LowTide.S.streak, LowTide.S.orders));
        Assert.Equal(EQuestState.Completed, LowTide.QuestBusiness.State);
    }

    [Fact]
    public void AShortDeliveryWaitsALateOnePaysHalfAndAMissedOneMakesTheClubARival()
    {
        LowTide.AcceptOrder("coke", 10, 750f);
        Put(LowTide.Mailbox.Storage, "cocaine", 5);
        Put(LowTide.Mailbox.Storage, "meth", 5);
        Poll();
        Assert.Equal("open", LowTide.S.order);
        Assert.Equal(10, Units(LowTide.Mailbox.Storage));
        // Past 18:00 on the due day: late, and the rest brought then pays half.
        LowTide.DayOffset = 2;
        Time.SetTime(1900);
        Poll();
        Assert.True(LowTide.S.late);
        Put(LowTide.Mailbox.Storage, "cocaine", 5);
        Poll();
        Assert.Equal("delivered", LowTide.S.order);
        Assert.Equal(5, Units(LowTide.Mailbox.Storage));
        LowTide.DayOffset = 3;
        Time.SetTime(800);
        Poll();
        Assert.Equal(375f, Cash(LowTide.Mailbox.Storage));
        LowTide.Mailbox.Storage.ClearContents();
        Poll();
        Assert.Equal(0, LowTide.S.streak);
        // A day past due with nothing brought: the order fails and Low Tide turns hostile.
        LowTide.AcceptOrder("meth", 10, 350f);
        LowTide.DayOffset = 6;
        Time.SetTime(1900);
        Poll();
        Assert.Equal(("", "hostile"), (LowTide.S.order, LowTide.S.stance));
        Assert.Equal(EQuestState.Failed, LowTide.QuestBusiness.State);
    }

    /// <summary>The player as an export partner: the invitation taken and Mooring met.</summary>
    static void Partner()
    {
        LowTide.S.stance = "business";
        LowTideExport.Invite();
        LowTide.StartConversation(Member("Mooring"));
        LowTide.Pick(0);
        Assert.Equal(2, LowTide.S.export);
    }

    [Fact]
    public void MondaysBoatTakesItsAllowanceAndTheCashIsOnTheTableTwoDaysLater()
    {
        Partner();
        Assert.Equal(EQuestState.Active, LowTideExport.QuestBig.Entries[1].State);
        var stock = LowTideExport.Stock.Storage;
        Put(stock, "meth", 60);
        // Sunday noon: no boat.
        Scamazon.DayOfWeekOffset = (13 - Scamazon.DayOfWeek) % 7;
        Time.SetTime(1205);
        Poll();
        Assert.Equal(0, LowTide.S.shipments);
        // Monday noon: 50 meth go, at half their value of $70.
        LowTide.DayOffset = 1;
        Scamazon.DayOfWeekOffset++;
        Poll();
        Assert.Equal((1, 50, 10), (LowTide.S.shipments, LowTide.S.methShipped, Units(stock)));
        Assert.Equal(1750f, LowTide.S.payA);
        Assert.Equal(EQuestState.Active, LowTideExport.QuestBig.Entries[2].State);
        // Wednesday 09:00: the cash on the office table; taking it ends the first quest.
        LowTide.DayOffset = 3;
        Scamazon.DayOfWeekOffset += 2;
        Time.SetTime(900);
        Poll();
        Assert.Equal(1750f, Cash(LowTideExport.Cash.Storage));
        Assert.Equal(1750f, LowTide.S.cashReady);
        LowTideExport.Cash.Storage.ClearContents();
        Poll();
        Assert.Equal(0f, LowTide.S.cashReady);
        Assert.Equal(EQuestState.Completed, LowTideExport.QuestBig.State);
        Assert.Contains("50 meth, 0 coke - $1,750", LowTideExport.Manifest());
    }

    /// <summary>An export partner with a high enough potential, the challenge taken up with Ballast.</summary>
    static IslandNpcs.Rec Challenge()
    {
        Partner();
        LowTide.S.methCredit = 3100f;
        LowTide.S.cokeCredit = 100f;
        Assert.True(LowTideExport.Eligible);
        var ballast = Member("Ballast");
        LowTide.StartConversation(ballast);
        Assert.Equal(2, LowTide.ChoiceCount);
        LowTide.Pick(0);
        LowTide.SkipLines();
        LowTide.Pick(0);
        LowTide.SkipLines();
        LowTide.Pick(0);
        Assert.True(LowTideExport.ChallengeOn);
        Assert.Equal(EQuestState.Active, LowTideExport.QuestChange.State);
        return ballast;
    }

    [Fact]
    public void InTheChallengeGunsDoNotFireInTheYardAndWalkingOutForfeits()
    {
        var ballast = Challenge();
        var gun = new GameObject("test pistol").AddComponent<Equippable_RangedWeapon>();
        try
        {
            var yard = Util.FromBlender(new Vector3(8.39f, 372.28f, -3.55f));
            PlayerSingleton<PlayerMovement>.Instance.Teleport(yard + Vector3.right * 3f, Quaternion.identity, true);
            Poll();
            gun.Fire();
            Assert.Equal(0, gun.ShotsFired);
            Assert.Contains("Ballast", LowTide.Last);
            // Out of the yard the gun fires, and more than ten seconds out is a forfeit.
            PlayerSingleton<PlayerMovement>.Instance.Teleport(yard + Vector3.right * 40f, Quaternion.identity, true);
            gun.Fire();
            Assert.Equal(1, gun.ShotsFired);
            Game.Frames(13 * 60);
            Assert.True(Game.Logged("You walked out of the yard. That's a forfeit."));
            Assert.False(LowTideExport.ChallengeOn);
            Assert.False(LowTide.S.leader);
            Assert.Equal(Today + 7, LowTide.S.lockUntilDay);
            Assert.Equal(900, LowTideExport.Allowance(3100f));
            Assert.Equal(0.475f, LowTideExport.Rate, 3);
            Assert.Equal(EQuestState.Failed, LowTideExport.QuestChange.State);
            Assert.False(ballast.npc.Health.IsDead);
            // No rematch inside the week.
            LowTide.StartConversation(ballast);
            Game.Frames(2);
            Assert.True(Game.Drew("I said a week."));
            Assert.Equal(1, LowTide.ChoiceCount);
            Leave();
        }
        finally { UnityEngine.Object.Destroy(gun.gameObject); }
    }

    [Fact]
    public void BallastDeadInTheChallengeTheClubIsThePlayersToRun()
    {
        var ballast = Challenge();
        ballast.npc.Health.TakeDamage(500f, true);
        Poll();
        Assert.True(LowTide.S.leader);
        Assert.Equal(EQuestState.Completed, LowTideExport.QuestChange.State);
        Assert.Equal(EQuestState.Active, LowTideExport.QuestKeep.State);
        Assert.Equal(0.85f, LowTideExport.Rate, 3);
        // The crew answers to the boss; Mooring's talk finishes the last quest.
        LowTide.StartConversation(Member("Rook"));
        Game.Frames(2);
        Assert.True(Game.Drew("All right, boss."));
        Leave();
        LowTide.StartConversation(Member("Mooring"));
        Assert.Equal(2, LowTide.S.keepMoving);
        Assert.Equal(EQuestState.Completed, LowTideExport.QuestKeep.State);
        Leave();
        // The old boss is not brought back.
        ballast.npc.Health.Revive();
        Assert.True(ballast.npc.Health.IsDead);
    }
}
