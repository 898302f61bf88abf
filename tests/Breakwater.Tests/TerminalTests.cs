/*
 * Uses the two company terminals through their UI as a player would, clicking buttons by their
 * text and then reading messages, balances and fund fields. Cash is set to a known amount before
 * each deposit, so the resulting balances can be asserted exactly. Day offsets and levels changed
 * to trigger a morning settlement or a relocation are restored in finally blocks.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

/// <summary>The companies' laundering-station screens, used as a player does once the company is bought:
/// Scamazon's fund buttons, Blunder's operations percentage.</summary>
public class TerminalTests
{
    static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;

    /// <summary>
    /// Fails the test, naming the text, when ClickByText reports that no button was clicked.
    /// </summary>
    static void Click(string text) => Assert.True(UnityEngine.UI.Button.ClickByText(text), "no button " + text);

    [Fact]
    public void ScamazonsFundButtonsPayCashIntoTheFundsThatTheMorningSettles()
    {
        PropertiesTests.Own("procurement");
        Game.Frames(120, () => Scamazon.M != null);
        Game.Frames(2);
        var m = Scamazon.M;
        Assert.True(ScamazonTerminal.Root.activeSelf);
        Assert.Same(Scamazon.Biz, ScamazonTerminal.UI.Business);
        Assert.False(ScamazonTerminal.AtDepot);

        float payroll = m.payroll, dev = m.devPool;
        // Adding 12000 minus the current cash makes the cash exactly $12,000, and the two $5,000
        // deposits below then leave $2,000.
        Money.ChangeCashBalance(12000f - Money.cashBalance);
        ScamazonTerminal.UI.Open();
        Click("Funds");
        Click("Payroll +$5,000");
        Click("Development +$5,000");
        Assert.Equal(payroll + 5000f, m.payroll);
        Assert.Equal(dev + 5000f, m.devPool);
        Assert.Equal(2000f, Money.cashBalance);
        Assert.StartsWith("$5,000 into the development fund", ScamazonTerminal.Message);
        // The locker opens only with the warehouse: nothing moves.
        Click("Locker +$1,000");
        Assert.Equal("The cash locker opens with the warehouse (level 3).", ScamazonTerminal.Message);
        // The refused locker deposit must leave the $2,000 untouched.
        Assert.Equal(2000f, Money.cashBalance);

        int offset = Scamazon.DayOffset, settled = m.lastSettledDay;
        try
        {
            // Payroll is read again after the deposits, so the check below isolates the morning's
            // wage deduction.
            payroll = m.payroll;
            // The same offset arithmetic as Blunder's makes Today one past the last settled day,
            // so the next frames settle exactly one morning.
            Scamazon.DayOffset = settled - (Scamazon.Today - offset) + 1;
            Game.Frames(180, () => m.lastSettledDay > settled);
            Assert.Equal(payroll - m.Wages, m.payroll, 1);
            Assert.True(Game.Logged($"scamazon: Scamazon payroll - -${m.Wages:N0} wages from the payroll locker"));
        }
        finally { Scamazon.DayOffset = offset; }
    }

    [Fact]
    public void AtLevelThreeScamazonsTerminalStandsAtTheDepotsDispatchDesk()
    {
        PropertiesTests.Own("procurement");
        Game.Frames(120, () => Scamazon.M != null);
        // The garage position is kept to show that setting level 3 moves the terminal more than 20
        // units away.
        var garage = ScamazonTerminal.Root.transform.position;
        int level = Scamazon.M.level;
        try
        {
            Scamazon.M.level = 3;
            Game.Frames(2);
            Assert.True(ScamazonTerminal.AtDepot);
            var desk = Util.FromBlender(new Vector3(-108f, 322.5f, -3.45f));
            Assert.True((ScamazonTerminal.Root.transform.position - desk).magnitude < 1f);
            Assert.True((ScamazonTerminal.Root.transform.position - garage).magnitude > 20f);
        }
        finally { Scamazon.M.level = level; Game.Frames(2); }
    }

    [Fact]
    public void BlundersScreenReservesItsPercentageOfALaunderingDepositForOperations()
    {
        PropertiesTests.Own("channel");
        Game.Frames(120, () => Blunder.M != null);
        Game.Frames(2);
        var m = Blunder.M;
        var ui = BlunderTerminal.UI;
        Assert.True(BlunderTerminal.Root.activeSelf);
        Assert.Same(Properties.Find("channel").prop, ui.Business);

        // Cash becomes exactly $6,000, and a $5,000 deposit then leaves $1,000.
        Money.ChangeCashBalance(6000f - Money.cashBalance);
        ui.Open();
        ui.OpenAmountSelector();
        // The percentage is reset to 0 so that two +10% clicks give a known 20.
        BlunderTerminal.SetPct(0);
        Click("+10%");
        Click("+10%");
        Assert.Equal(20, BlunderTerminal.Pct);
        ui.amountSlider.value = 5000f;
        ui.ConfirmAmount();
        Assert.Equal(1000f, Money.cashBalance);
        Game.Frames(120, () => m.ops.Count > 0);
        // 20% of $5,000 asks $1,000; the first day of a $5,000 week allows $714.29.
        var op = Assert.Single(m.ops);
        // At precision 1, xUnit rounds both sides to one decimal, so a reserve of 714.29 matches
        // 714.28.
        Assert.Equal(714.28f, op.reserved, 1);
        Assert.Equal(20, m.lastPct);

        // The game completes the operation: the reservation becomes growth maturing in two weeks.
        ui.Business.MinsPass(1440);
        // Passing 1440 minutes, one day, to the business completes the operation; the wait ends
        // once the ops list is empty.
        Game.Frames(120, () => m.ops.Count == 0);
        Assert.Equal(op.reserved, m.totalGrowth, 2);
        // Maturity is counted from the purchase day, not from the current day.
        Assert.Equal(m.purchaseDay + 14, Assert.Single(m.pending).matures);
    }
}
