/*
 * Checks the island's people once their NPCs exist: placement at load, office staff against the
 * staff level, dealer doors, customer meeting places, commuters on the bridge and cafe visitors.
 * Most tests wait through Ready, then drive the game clock, warp NPCs and switch their schedules
 * by hand. The game stays up for the whole run, so Dispose resets the forced staff level and any
 * repaired bridge. The bridge tests also undo their own warps and schedule changes.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class IslandersTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so these resets follow
    /// every test in this class.
    /// </summary>
    public void Dispose()
    {
        IslandNpcs.ForceStaffLevel = -1;
        if (Gate.S.bridgeRepaired) Gate.SetRepaired(false);
    }

    static void Ready()
    {
        Game.Play();
        Game.Frames(600, () => IslandNpcs.Ready);
    }

    /// <summary>
    /// Turns minutes since midnight into the clock's hhmm form. For example, 754 minutes gives 754
    /// / 60 = 12 and 754 % 60 = 34, so 12 * 100 + 34 = 1234.
    /// </summary>
    static void Clock(int minutes) => NetworkSingleton<TimeManager>.Instance.SetTime(minutes / 60 * 100 + minutes % 60);

    /// <summary>
    /// Distance on x and z only, ignoring height.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [Fact]
    public void AFreshIslandPutsEveryoneWhereTheHourSaysBeforeTheLoadingScreenGoes()
    {
        // A fresh load, so that the placing is the one just done.
        Game.Leave();
        // Leaving first makes Play do a fresh load, so the place report describes this load.
        Game.Play();
        // Groups: 1 is the number placed, 2 the total, 3 and 4 the clock time, and 5 the office
        // staff parked.
        var m = System.Text.RegularExpressions.Regex.Match(IslandNpcs.PlaceReport, @"placed (\d+) of (\d+) at (\d\d):(\d\d) \((\d+) office staff parked\)");
        Assert.True(m.Success, IslandNpcs.PlaceReport);
        var made = IslandNpcs.All.Where(r => r.npc != null).ToList();
        // Both numbers must equal the NPCs actually made; joining them into one string shows both
        // in a failure message.
        Assert.Equal($"{made.Count} {made.Count}", m.Groups[1].Value + " " + m.Groups[2].Value);
        Assert.All(made, r => Assert.True(r.placed));
        // Everyone out of doors stands at their slot's place for the hour of the placing.
        int at = int.Parse(m.Groups[3].Value) * 60 + int.Parse(m.Groups[4].Value);
        // Each target pairs a record with where its slot puts it at that minute. Office staff and
        // anyone in a building are left out, because they are not standing outside.
        var outside = IslandNpcs.Targets(at).Where(t => t.Item1.role != "office" && !t.Item1.npc.isInBuilding).ToList();
        Assert.NotEmpty(outside);
        // The NPC's name is the failure message, so a misplaced person is named.
        Assert.All(outside, t => Assert.True(Flat(t.Item1.go.transform.position, t.Item2) < 2f, t.Item1.Name));
        // The office staff start parked, and the hold lets the screen go only after all this.
        Assert.Equal(made.Count(r => r.role == "office").ToString(), m.Groups[5].Value);
        // Play returns once the island load has ended, and the hold must still be up at that
        // moment.
        Assert.True(LoadHold.Showing);
        Game.Frames(200, () => !LoadHold.Showing);
        // Either outcome of the hold is accepted, provided the report has this form.
        Assert.Matches(@"^load hold: the (loading screen stayed|island was ready)", LoadHold.Report);
        Assert.False(LoadHold.Showing);
    }

    [Fact]
    public void OfficeStaffComeInUpToTheStaffLevelAndAreParkedIndoorsWithout()
    {
        Ready();
        var office = IslandNpcs.All.Where(r => r.role == "office" && r.npc != null).ToList();
        // Requires staff both at or below and above level 2, so the next step tests both sides of
        // the cut.
        Assert.Contains(office, r => r.level <= 2);
        Assert.Contains(office, r => r.level > 2);
        IslandNpcs.ForceStaffLevel = 2;
        // Seventy frames give the staff update time to act on the new level.
        Game.Frames(70);
        Assert.Equal(office.Count(r => r.level <= 2), IslandNpcs.StaffIn);
        // Above level 2 means kept indoors; at or below means out.
        Assert.All(office, r => Assert.Equal(r.level > 2, r.npc.isInBuilding));
        IslandNpcs.ForceStaffLevel = 0;
        Game.Frames(70);
        Assert.Equal(0, IslandNpcs.StaffIn);
        // At level 0, every office worker must be both parked and indoors.
        Assert.All(office, r => Assert.True(r.parked && r.npc.isInBuilding));
    }

    [Fact]
    public void EachDealersHomeIsEnteredAtTheirOwnDoor()
    {
        Ready();
        var dealers = IslandNpcs.All.Where(r => r.isDealer && r.npc != null).ToList();
        var doors = IslandNpcs.DealerDoors().ToList();
        Assert.NotEmpty(dealers);
        Assert.Equal(dealers.Count, doors.Count);
        // dealer-doors.json models each door: the door 3 cm out from its foot, one stands 0.9 m out.
        var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(Island.IslandDir, "dealer-doors.json")));
        foreach (var d in json.RootElement.GetProperty("doors").EnumerateArray())
        {
            var f = d.GetProperty("foot");
            // The file's second and third elements are swapped, so f[2] becomes Unity's y, the up
            // axis.
            var foot = new Vector3(f[0].GetSingle(), f[2].GetSingle(), f[1].GetSingle());
            var r = dealers.Single(x => x.Name == d.GetProperty("dealer").GetString());
            // Single also checks that there is exactly one door per dealer name.
            var door = doors.Single(x => x.name == r.Name);
            Assert.True(door.entrance);
            Assert.True(Flat(door.face, foot) < 0.1f);
            // The band of 0.5 to 1.3 m allows 0.4 m either side of the 0.9 m stand-off.
            Assert.InRange(Flat(door.at, foot), 0.5f, 1.3f);
            // The game sends the dealer home to the building that stands at that door.
            Assert.True(Flat(r.npc.TryCast<Dealer>().Home.transform.position, door.at) < 0.01f);
        }
    }

    [Fact]
    public void IslandCustomersMeetAtTheIslandsOwnMeetingPlacesAndMainlandOnesDoNot()
    {
        Ready();
        // The back-reference \1 requires the number in place to equal the number on a spot.
        Assert.Matches(@"island meeting places: (\d+) in place \(\1 on a spot", IslandRegion.Report);
        Assert.All(IslandRegion.Places, p => Assert.True(IslandRegion.OnIsland(p.transform.position)));
        var islander = IslandNpcs.All.First(r => r.role == "customer" && r.npc != null).npc.GetComponent<Customer>();
        Assert.Contains(islander.GetDeliveryLocation(), IslandRegion.Places);
        // The first customer whose NPC is not an islander serves as the mainland case.
        var mainland = UnityEngine.Object.FindObjectsOfType<Customer>().First(c => c.NPC != null && !IslandNpcs.IsIslander(c.NPC.ID));
        Assert.DoesNotContain(mainland.GetDeliveryLocation(), IslandRegion.Places);
    }

    [Fact]
    public void ACommuterIsSteeredOverTheRepairedBridgeAPointAtATimeAndNotWhileItIsDown()
    {
        Ready();
        var c = IslandNpcs.All.First(r => BridgeWalkers.IsCommuter(r.Name) && r.npc != null);
        var mv = c.npc.Movement;
        // With its schedule off, only the destinations set here steer the commuter.
        c.sched.DisableSchedule();
        if (c.npc.isInBuilding) c.npc.ExitBuilding(null);
        mv.Warp(IslandNpcs.HomeFront(c));
        var work = BridgeWalkers.WorkSpot(0);
        mv.SetDestination(work);
        // While the bridge is down, the destination is left as given.
        Assert.Equal(work, mv.CurrentDestination);

        Gate.SetRepaired(true);
        // The redirect count before any repaired-bridge request, so the two redirects below are
        // counted exactly.
        int n = BridgeWalkers.Redirects;
        mv.SetDestination(work);
        // From the island the first point is the deck's island end, then its mainland end.
        Assert.True((mv.CurrentDestination - BridgeWalkers.DeckIsland).magnitude < 3f);
        // Once on the deck's mainland end, the next point is OverMid instead.
        mv.Warp(BridgeWalkers.DeckMain);
        mv.SetDestination(work);
        Assert.True((mv.CurrentDestination - BridgeWalkers.OverMid).magnitude < 3f);
        // One redirect for each SetDestination made while the bridge is repaired.
        Assert.Equal(n + 2, BridgeWalkers.Redirects);
        Gate.SetRepaired(false);
        mv.Warp(IslandNpcs.HomeFront(c));
        c.sched.EnableSchedule();
    }

    [Fact]
    public void AVisitorSetsOffForTheCafeAtTheirTimeStaysAnHourAndGoesBackToTheirOwnDay()
    {
        Ready();
        Gate.SetRepaired(true);
        // A day on from any trip made before.
        Visitors.TestDayShift++;
        var v = Visitors.All[0];
        if (v.r.npc.isInBuilding) v.r.npc.ExitBuilding(null);
        // Totals before the trip, so each step must add exactly one.
        int trips = Visitors.Trips, arrivals = Visitors.Arrivals, returns = Visitors.Returns;
        // One minute past the visitor's leaving time.
        Clock(v.leave + 1);
        Game.Frames(150, () => v.st == Visitors.St.Going);
        Assert.Equal(Visitors.St.Going, v.st);
        Assert.False(v.r.sched.ScheduleEnabled);
        Assert.Equal(trips + 1, Visitors.Trips);
        // Put at the cafe, they stay there for the hour.
        v.r.npc.Movement.Warp(v.spot);
        v.r.npc.Movement.Stop();
        Game.Frames(150, () => v.st == Visitors.St.AtCafe);
        Assert.Equal(arrivals + 1, Visitors.Arrivals);
        // Five minutes before the stay ends, 130 frames must leave the visitor still at the cafe.
        Clock(v.arrivedAt + Visitors.Stay - 5);
        Game.Frames(130);
        Assert.Equal(Visitors.St.AtCafe, v.st);
        // One minute past the end of the stay, the visitor must set off back.
        Clock(v.arrivedAt + Visitors.Stay + 1);
        Game.Frames(150, () => v.st == Visitors.St.Returning);
        Assert.Equal(Visitors.St.Returning, v.st);
        // Back where they left, their own schedule takes over again.
        v.r.npc.Movement.Warp(v.from);
        v.r.npc.Movement.Stop();
        Game.Frames(150, () => v.st == Visitors.St.Done);
        Assert.Equal(returns + 1, Visitors.Returns);
        // Once Done, the visitor's own schedule is running again.
        Assert.True(v.r.sched.ScheduleEnabled);
    }
}
