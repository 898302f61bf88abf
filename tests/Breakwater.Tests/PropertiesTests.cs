/*
 * Covers the island's units as game properties: how they are built and registered, how the realtor
 * sells them, and what ownership unlocks. Buy funds the exact price and then walks the realtor
 * dialogue. Choose picks each step by a predicate. Own skips the purchase when the running game
 * already has the unit. OnIsland plays, lifts the gate for the body and always drops it afterward.
 * Ownership carries between tests in the same game, so tests that need a unit call Own rather than
 * Buy.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Breakwater.Tests;

/// <summary>The island's units as game properties: built on Main load, sold by the realtor, and
/// what owning one opens. The closed bridge would send the player off the island, so the tests
/// that walk there lift the gate as the F9 key does.</summary>
public class PropertiesTests
{
    // Buys the unit from the realtor as a player does: the entry choice, the unit's choice, Deal.
    internal static void Buy(string id)
    {
        var u = Properties.Find(id);
        // The player is credited exactly the unit's price before the dialogue, so the Deal step
        // can go through from any balance.
        NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("test funds", u.price, 1f, "");
        var agent = UnityEngine.Object.FindObjectOfType<DialogueHandler_EstateAgent>();
        agent.StartDialogue(PropertyTest.Realtor());
        // Business units and plain properties sit under different entry choices. The unit's own
        // code, then the confirm label, follow.
        Choose(agent, c => c.ChoiceText.Contains(u.business ? "purchase a business" : "purchase a property"));
        Choose(agent, c => c.ChoiceLabel == u.code);
        Choose(agent, c => c.ChoiceLabel == "CONFIRM_CHOICE");
        Assert.True(u.prop.IsOwned);
    }

    static void Choose(DialogueHandler h, Func<DialogueChoiceData, bool> f)
    {
        var list = h.CurrentChoices;
        // The first matching choice is taken. If nothing matches, the test fails instead of
        // leaving the dialogue hanging.
        for (int i = 0; i < list.Count; i++) if (f(list[i])) { h.ChoiceSelected(i); return; }
        Assert.Fail("no such choice");
    }

    // The unit is the player's: bought now unless an earlier test bought it.
    internal static void Own(string id)
    {
        Game.Play();
        if (!Properties.IsOwned(id)) Buy(id);
    }

    static void OnIsland(Action a)
    {
        Game.Play();
        Gate.DevBypass = true;
        Game.Frames(90);
        // The finally block resets the bypass even when an assertion in the body throws.
        try { a(); } finally { Gate.DevBypass = false; }
    }

    [Fact]
    public void TheIslandsUnitsBecomeGamePropertiesThatTheRealtorSells()
    {
        Game.Play();
        Assert.True(Game.Logged("properties: 10 units built from the Storage Unit and the Laundromat; not built: pump, illegal-goods-warehouse"));
        Assert.True(Game.Logged("realtor: 8 choices added"));
        var cottage = Properties.Find("cottage");
        // The unit holds the very object the game's property manager returns for its id, not a
        // copy.
        Assert.Same(cottage.prop, Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance.GetProperty("bw_cottage"));
        Assert.Equal(2000f, Properties.Find("motel").prop.TryCast<Il2CppScheduleOne.Property.Business>().LaunderCapacity);
        // The roof terrace is the penthouse's: its grid and its volume.
        var pent = Properties.Find("signal-penthouse");
        Assert.Contains(pent.grids, g => g.gameName == "roof terrace" && g.grid.ParentProperty == pent.prop);
        // There is no separate roof unit. The roof point below resolves to the penthouse.
        Assert.Null(Properties.Find("signal-roof"));
        var roofSpawn = new Vector3(54f, 64.6f, 432f);
        Assert.Same(pent, Properties.UnitAt(roofSpawn));
        // Offered once each, however often the realtor is touched.
        var node = PropertyTest.Realtor().GetDialogueNodeByLabel("PROPERTY_CHOICE");
        // Each choice appears once in the realtor's node, so repeated setup has not added
        // duplicates.
        Assert.Single(node.choices, c => c.ChoiceLabel == "bw_cottage");
        Assert.DoesNotContain(node.choices, c => c.ChoiceLabel == "bw_signalground");
    }

    [Fact]
    public void TheLiftRidesToThePenthouseOnlyForItsOwner()
    {
        OnIsland(() =>
        {
            var lobby = Lift.All().First(s => s.name == "lobby");
            var top = Lift.All().First(s => s.name == "penthouse");
            Game.Stand(lobby.call, Vector3.forward);
            Assert.True(Game.Drew("Penthouse - residents only (buy it from Ray's Real Estate)"));
            Game.Press(Key.E);
            // Before the purchase, E at the lobby call point leaves the player below 10 m, so the
            // lift did not move them.
            Assert.True(Player.Local.transform.position.y < 10f);

            Buy("signal-penthouse");
            Game.Frames(2);
            Assert.True(Game.Drew("E   Lift to the penthouse"));
            Game.Press(Key.E);
            // The arrival height is allowed 1 cm below and 6 cm above the stop's arrive point.
            Assert.InRange(Player.Local.transform.position.y, top.arrive.y - 0.01f, top.arrive.y + 0.06f);
        });
    }

    [Fact]
    public void AUnitsDoorOpensOnlyForItsOwner()
    {
        OnIsland(() =>
        {
            var name = Doors.Access().First(d => d.Item3 == "property:cottage").Item1;
            var (_, centre, normal) = Doors.All().First(d => d.Item1 == name);
            // The player stands 1.5 m out along the door's normal, 1.05 m below its centre, facing
            // it.
            var outside = centre + normal * 1.5f; outside.y = centre.y - 1.05f;
            Game.Stand(outside, centre - outside);
            Assert.True(Game.Drew("Locked (not yours)"));
            Game.Press(Key.E);
            Game.Frames(30);
            Assert.Equal(0f, Doors.AngleOf(name));

            Buy("cottage");
            Game.Frames(2);
            Assert.True(Game.Drew("E   Open door"));
            Game.Press(Key.E);
            Game.Frames(30);
            // Only that the door left its shut angle is checked, since the opening direction can
            // vary.
            Assert.NotEqual(0f, Doors.AngleOf(name));
        });
    }

    [Fact]
    public void TheLightSwitchTurnsItsUnitsIndoorLightsOffAndOn()
    {
        OnIsland(() =>
        {
            var u = Properties.Find("motel");
            Game.Stand(u.interiorSpawn + Vector3.up * 0.1f, Vector3.forward);
            // Lit counts only the enabled indoor lights inside this unit. The Single assert makes
            // it either 0 or 1.
            int Lit() => NightLights.IndoorLights().Count(l => Properties.UnitAt(l.transform.position) == u && l.enabled);
            Assert.Single(NightLights.IndoorLights(), l => Properties.UnitAt(l.transform.position) == u);
            bool on = u.sw.isOn;
            // The test starts from the switch's current state and toggles three times, waiting 60
            // frames before each check. If the switch starts on, it expects 1, 0, then 1 lit.
            for (int i = 0; i < 3; i++, on = !on)
            {
                Game.Frames(60);
                Assert.Equal(on ? 1 : 0, Lit());
                u.sw.Interacted();
            }
        });
    }

    [Fact]
    public void BuyingTheProcurementWarehouseStartsScamazon()
    {
        Own("procurement");
        // Up to 120 frames are given for the business to start after the purchase.
        Game.Frames(120, () => Scamazon.M != null);
        Assert.NotNull(Scamazon.M);
        Assert.True(Game.Logged("scamazon: Scamazon - The company is yours."));
        // Its record is kept in the game's save variables.
        Assert.Equal(Scamazon.M.level, Scamazon.Rec.Pull()?.level);
    }

    [Fact]
    public void BuyingTheChannelOfficeStartsBlunder()
    {
        Own("channel");
        // The office purchase is likewise given up to 120 frames to start its business.
        Game.Frames(120, () => Blunder.M != null);
        Assert.NotNull(Blunder.M);
        Assert.True(Game.Logged("blunder: Blunder Misfits Paper Company - The branch is yours."));
    }
}
