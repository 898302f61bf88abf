/*
 * Drives the running game through helpers such as Game.Frames, Game.Logged and PropertiesTests.Own
 * to check the bought companies' bookkeeping. Each test first owns the property it needs and waits
 * a bounded number of frames for the company model to appear. It then changes one input, such as
 * the day offset, a save variable, an incoming transaction or a key press, and asserts on
 * balances, fields and logged lines. Values a test changes are put back in finally blocks, so
 * later tests in the same session start from the state they found.
 */
using System.Reflection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Breakwater.Tests;

/// <summary>What the companies keep from day to day: Blunder's morning pay and its summary line, the
/// records and flags kept in the game's variables across a save and a Continue, a guest's request as
/// the host takes it, and the developer keys.</summary>
public class RecordsTests
{
    /// <summary>
    /// Read fresh from the networked singleton on every use, so it still points at the live manager
    /// after a Leave and Play.
    /// </summary>
    static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;

    [Fact]
    public void BlundersMorningPaysTheOwnersShareAndTheDailySummaryShowsIt()
    {
        PropertiesTests.Own("channel");
        Game.Frames(120, () => Blunder.M != null);
        var m = Blunder.M;
        // The offset is kept so it can be restored, and the last paid day is kept so exactly one
        // new payout can be checked.
        int offset = Blunder.DayOffset, paid = m.lastPaidDay;
        float online = Money.onlineBalance, income = m.DailyIncome;
        try
        {
            // Subtracting the current offset from Today gives the base day, and the new offset
            // makes Today read paid + 1. Example: paid 10, Today 15 with offset 3 gives a base of
            // 12, a new offset of 10 - 12 + 1 = -1, and Today then reads 11.
            Blunder.DayOffset = paid - (Blunder.Today - offset) + 1;
            Game.Frames(120, () => m.lastPaidDay > paid);
            Assert.Equal(paid + 1, m.lastPaidDay);
            // The third argument is xUnit's decimal precision, so the balance only has to match
            // the old balance plus one day's income to one decimal place.
            Assert.Equal(online + income, Money.onlineBalance, 1);
            Assert.True(Game.Logged($"blunder: Blunder Misfits paper sales - +${income:N0} owner income"));
        }
        finally { Blunder.DayOffset = offset; }

        var daily = NetworkSingleton<DailySummary>.Instance;
        daily.Open();
        Game.Frames(1);
        // The summary line is looked up by object name under the parent of the dealer earnings
        // label, so it must be a sibling of that label.
        var line = daily.DealerEarningsLabel.transform.parent.Find("BW paper sales");
        Assert.True(line.gameObject.activeSelf);
        Assert.Equal($"Paper sales: +${m.DailyIncome:N0}", Blunder.SummaryText);
        daily.Close();
        Game.Frames(1);
        // One frame after Close, the line has to be hidden again.
        Assert.False(line.gameObject.activeSelf);
    }

    [Fact]
    public void TheCompaniesRecordsAndTheFlagsComeBackFromTheSave()
    {
        PropertiesTests.Own("procurement");
        PropertiesTests.Own("channel");
        Game.Frames(120, () => Scamazon.M != null && Blunder.M != null);
        // The flag's current value is flipped below, so after the reload a matching value shows it
        // came from the save and not from a default.
        bool builders = NativeState.Get(NativeState.BuildersQueued);
        Scamazon.M.payroll = 4321f;
        Blunder.M.totalPaid = 9876f;
        NativeState.Set(NativeState.BuildersQueued, !builders);
        Game.Frames(90);
        try
        {
            Singleton<SaveManager>.Instance.Save();
            Game.Leave();
            // Leaving must drop the company model, so the values checked after Play can only have
            // come from the save.
            Assert.Null(Scamazon.M);
            Game.Play();
            Game.Frames(120, () => Scamazon.M != null && Blunder.M != null);
            Assert.True(NativeState.RecordsRestored > 0);
            Assert.Equal(4321f, Scamazon.M.payroll);
            Assert.Equal(9876f, Blunder.M.totalPaid);
            Assert.StartsWith("scamazon: company loaded from the game's save variables", Scamazon.LoadReport);
            Assert.StartsWith("blunder: company loaded from the game's save variables", Blunder.LoadReport);
            Assert.Equal(!builders, NativeState.Get(NativeState.BuildersQueued));
        }
        finally { NativeState.Set(NativeState.BuildersQueued, builders); Singleton<SaveManager>.Instance.Save(); }
    }

    [Fact]
    public void AGuestsRequestReachesTheHostOnceAndIsNotBooked()
    {
        PropertiesTests.Own("procurement");
        Game.Frames(120, () => Scamazon.M != null);
        float payroll = Scamazon.M.payroll, online = Money.onlineBalance;
        int count = Money.Transactions.Count;
        // A guest's deposit arrives as an online transaction whose name carries the request.
        var line = "BW~REQ|" + Scamazon.ReqPayroll + "|250|guest1:1|Guest";
        // The identical request line is delivered twice; the assertions below require payroll to
        // rise by 250 once and no transaction to be booked.
        Money.RpcLogic___ReceiveOnlineTransaction(line, 0f, 1f, "");
        Money.RpcLogic___ReceiveOnlineTransaction(line, 0f, 1f, "");
        Game.Frames(90, () => Scamazon.M.payroll > payroll);
        // Extra frames after the first rise give a second application of the duplicate time to
        // show before the totals are compared.
        Game.Frames(70);
        Assert.Equal(payroll + 250f, Scamazon.M.payroll);
        // Both the transaction count and the online balance are unchanged, so the request moves
        // only the company's payroll.
        Assert.Equal(count, Money.Transactions.Count);
        Assert.Equal(online, Money.onlineBalance);
        Assert.True(Game.Logged("co-op: request Breakwater_Req_SC_payroll = 250 from 'Guest'"));
    }

    /// <summary>
    /// Schedules the key for the next frame and then runs two frames, so the per-frame key handling
    /// has seen the press before the caller checks.
    /// </summary>
    static void Press(Key k)
    {
        Keyboard.Press(k, Time.frameCount + 1);
        Game.Frames(2);
    }

    [Fact]
    public void WithDevFlagTheFunctionKeysDoWhatTheySay()
    {
        Game.Play();
        // The private static field is set to null after the flag file is written and again after
        // it is deleted, so the dev state seen by the keys follows the file.
        var on = typeof(DevKeys).GetField("on", BindingFlags.NonPublic | BindingFlags.Static)!;
        var flag = Path.Combine(BreakwaterMod.Dir, "dev.flag");
        var mv = PlayerSingleton<PlayerMovement>.Instance;
        // Before the flag file exists, F9 must leave the bypass off.
        Press(Key.F9);
        Assert.False(Gate.DevBypass);
        // The file is written empty, so the test relies only on its existence.
        File.WriteAllText(flag, "");
        on.SetValue(null, null);
        try
        {
            bool night = DevKeys.IsNight();
            Press(Key.F5);
            Assert.Equal(!night, DevKeys.IsNight());
            Press(Key.F5);
            Assert.Equal(night, DevKeys.IsNight());

            Press(Key.F6);
            Assert.True(DevKeys.OwnedCars() > 0);
            Assert.True(Game.Logged("car spawned: shitbox") || Game.Logged("car moved: shitbox"));

            Press(Key.F9);
            Assert.True(Gate.DevBypass);
            Press(Key.F10);
            // F10 must place the player within half a unit of a point given in Blender coordinates
            // and converted by Util.FromBlender.
            Assert.True((Player.Local.transform.position - Util.FromBlender(new Vector3(-18.5f, 360f, -3.2f))).magnitude < 0.5f);
            Press(Key.F7);
            Assert.True((Player.Local.transform.position - new Vector3(-3f, 0.2f, -38f)).magnitude < 0.5f);
            Press(Key.F9);
            Assert.False(Gate.DevBypass);

            bool repaired = Gate.S.bridgeRepaired;
            Press(Key.F11);
            Assert.Equal(!repaired, Gate.S.bridgeRepaired);
            Press(Key.F11);
            Assert.Equal(repaired, Gate.S.bridgeRepaired);

            Press(Key.F8);
            // The first F8 removes the island and the second starts loading it again; the load is
            // allowed up to 3000 frames.
            Assert.Null(Island.Root);
            Press(Key.F8);
            Assert.True(Island.Loading);
            Game.Frames(3000, () => !Island.Loading);
            Assert.NotNull(Island.Root);
        }
        finally
        {
            Gate.DevBypass = false;
            File.Delete(flag);
            on.SetValue(null, null);
            // An island loaded by F8 is built after the phone's parts; the next Play starts afresh.
            Game.Leave();
        }
    }
}
