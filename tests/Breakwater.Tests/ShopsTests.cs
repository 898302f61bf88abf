using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Breakwater.Tests;

/// <summary>The island's shop counters and gas marts: E at a counter opens the game's shop, and a
/// gas mart's counter serves only while its clerk stands at the till.</summary>
public class ShopsTests : IDisposable
{
    // The island is shut while the bridge is down; the gate lets the player in for these tests.
    public ShopsTests() => Gate.DevBypass = true;
    public void Dispose()
    {
        Shops.CloseAll();
        Gate.DevBypass = false;
    }

    static ShopInterface OpenShop() => ShopInterface.AllShops.ToArray().SingleOrDefault(s => s.IsOpen);

    static void Ready()
    {
        Game.Play();
        Game.Frames(600, () => IslandNpcs.Ready && Shops.Resolved == Shops.Count);
        Shops.CloseAll();
    }

    [Fact]
    public void EAtACounterOpensTheGamesShop()
    {
        Ready();
        // Neptune Pavilion, the first counter of shops.json, B(111, 398, -3.45).
        var (name, at, attached) = Shops.All().First();
        Assert.Equal("Neptune Pavilion", name);
        Assert.True(attached);
        Game.Stand(at + Vector3.right, Vector3.left);
        Assert.True(Game.Drew("E   Browse Neptune Pavilion"));
        Assert.Null(OpenShop());
        Game.Press(Key.E);
        Assert.Equal("gas_mart_west", OpenShop().ShopCode);
        Assert.True(Game.Logged("shop counter 'Neptune Pavilion' opened native shop"));
        // While the shop is open the prompt is gone; out of reach there is none either.
        Assert.False(Game.Drew("E   Browse"));
        Shops.CloseAll();
        Game.Stand(at + Vector3.right * 4f, Vector3.left);
        Assert.False(Game.Drew("Neptune Pavilion"));
        Game.Press(Key.E);
        Assert.Null(OpenShop());
    }

    [Fact]
    public void AGasMartCounterServesOnlyWhileItsClerkIsAtTheTill()
    {
        Ready();
        Assert.Equal(2, GasMarts.All.Count);
        Assert.Equal(("Dale Fenner", 6 * 60, 14 * 60), GasMarts.Clerks[0]);
        var time = NetworkSingleton<TimeManager>.Instance;
        time.SetTime(1200);
        var mart = GasMarts.All[0];
        var dale = IslandNpcs.All.First(r => r.Name == "Dale Fenner");
        Game.Frames(1500, () => (dale.go.transform.position - mart.stand).magnitude < 2.5f);
        Assert.InRange((dale.go.transform.position - mart.stand).magnitude, 0f, 2.5f);
        // In front of the till, looking at him: he serves, and E opens the game's Gas-Mart.
        var face = mart.face * Vector3.forward;
        Game.Stand(mart.stand + face * 1.9f, -face);
        Assert.True(Game.Drew("E   Talk to Dale - buy"));
        Game.Press(Key.E);
        Assert.Equal("gas_mart_west", OpenShop().ShopCode);
        Shops.CloseAll();
        // Looking away nothing is offered; with the clerk knocked out nobody is at the till and E
        // does nothing.
        Game.Stand(mart.stand + face * 1.9f, face);
        Assert.False(Game.Drew("Talk to Dale"));
        dale.npc.Health.KnockOut();
        Game.Stand(mart.stand + face * 1.9f, -face);
        Assert.True(Game.Drew("Nobody at the till"));
        Game.Press(Key.E);
        dale.npc.Health.Revive();
        Assert.Null(OpenShop());
    }
}
