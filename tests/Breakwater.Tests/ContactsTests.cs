/*
 * Opens the phone's contacts app, waits until circles exist for the islanders, and checks that the
 * Breakwater tab shows them and hides the game's first region, while pressing that region's button
 * hides the tab and brings the region back.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using Xunit;

namespace Breakwater.Tests;

public class ContactsTests
{
    [Fact]
    public void ThePhonesContactsGetABreakwaterTabOfTheIslandersThatAGameRegionHidesAgain()
    {
        Game.Play();
        var app = PlayerSingleton<ContactsApp>.Instance;
        app.SetOpen(true);
        // Waits at most 600 frames for the first circle.
        Game.Frames(600, () => IslandRegion.Circles > 0);
        // Customers, dealers, staff, ambient people and office workers have circles; visitors not.
        string[] roles = { "customer", "dealer", "staff", "ambient", "office" };
        // Records without an npc are not counted.
        Assert.Equal(IslandNpcs.All.Count(n => n.npc != null && roles.Contains(n.role)), IslandRegion.Circles);
        UnityEngine.GameObject.Find("Player_Local/Phone/Regions/Breakwater").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(IslandRegion.TabShown);
        Assert.Equal(IslandRegion.Circles, IslandRegion.CirclesAssigned);
        Assert.False(app.RegionUIs[0].Container.gameObject.activeSelf);
        app.RegionUIs[0].Button.onClick.Invoke();
        Assert.False(IslandRegion.TabShown);
        Assert.True(app.RegionUIs[0].Container.gameObject.activeSelf);
        app.SetOpen(false);
    }
}
