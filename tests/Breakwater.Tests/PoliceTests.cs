using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class PoliceTests
{
    static void Go(Vector3 p) => PlayerSingleton<PlayerMovement>.Instance.Teleport(p, Quaternion.identity, true);

    /// <summary>The player stands on the island (the gate bypassed) for the frames given.</summary>
    static void OnIsland(int frames)
    {
        Gate.DevBypass = true;
        Go(new Vector3(40f, -3.5f, 404f));
        Game.Frames(frames);
    }

    static void Home()
    {
        Player.Local.CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
        Go(new Vector3(0f, 1f, 0f));
        Game.Frames(180);
        Gate.DevBypass = false;
        IslandPolice.ClockOverride = -1;
    }

    [Fact]
    public void ClearUndoesTheSetupAndGivesTheMainlandItsPoolBack()
    {
        Game.Play();
        var station = IslandPolice.Station;
        var mainland = IslandPolice.Mainland;
        var moved = IslandPolice.Moved.ToList();
        Assert.NotNull(station);
        Assert.Equal(IslandNpcs.Officers.Count, moved.Count);
        Assert.True(moved.Count > 0 && IslandPolice.Routes.Count > 0);
        Assert.All(moved, o => Assert.DoesNotContain(o, mainland.OfficerPool));
        int kept = mainland.OfficerPool.Count;
        // With the player on the island the island's station is first in the list.
        OnIsland(180);
        Assert.Equal(station.Pointer, PoliceStation.PoliceStations[0].Pointer);

        IslandPolice.Clear();
        Assert.Null(IslandPolice.Station);
        Assert.Empty(IslandPolice.Routes);
        Assert.Empty(IslandPolice.Moved);
        Assert.True(station == null);
        Assert.DoesNotContain(PoliceStation.PoliceStations, s => s.Pointer == station.Pointer);
        Assert.Equal(mainland.Pointer, PoliceStation.PoliceStations[0].Pointer);
        Assert.Equal(kept + moved.Count, mainland.OfficerPool.Count);
        Assert.All(moved, o => Assert.Contains(o, mainland.OfficerPool));
        Assert.Equal("island police not set up", IslandPolice.Report);

        // Set up again: one island station, the officers off the mainland's pool once more.
        IslandPolice.Setup(Island.IslandDir);
        Assert.Single(PoliceStation.PoliceStations, s => s.BuildingName == "Breakwater Police Department");
        Assert.Equal(moved.Count, IslandPolice.Moved.Count);
        Assert.Equal(kept, mainland.OfficerPool.Count);
        Home();
    }

    [Fact]
    public void APursuitOnTheIslandIsAnsweredFromTheIslandStation()
    {
        Game.Play();
        var station = IslandPolice.Station;
        int dispatches = IslandPolice.Dispatches;
        // At noon the island's patrol routes are on shift.
        IslandPolice.ClockOverride = 720;
        OnIsland(60);
        Player.Local.CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Arresting);
        Game.Frames(180);
        Assert.Equal(dispatches + 1, IslandPolice.Dispatches);
        Assert.Equal(station.Pointer, PoliceStation.GetClosestPoliceStation(Player.Local.transform.position).Pointer);
        // Arresting sends two of the island's officers, out of its own pool.
        Assert.Equal(IslandPolice.Moved.Count - 2, station.OfficerPool.Count);
        var chasers = IslandPolice.Moved.Where(o => o.PursuitBehaviour.Target == Player.Local).ToList();
        Assert.Equal(2, chasers.Count);
        // The routes are staffed again on the next ticks, by the officers not chasing the player.
        Game.Frames(300);
        Assert.Contains("on patrol", IslandPolice.PatrolReport);
        Assert.All(chasers, o => Assert.Null(o.FootPatrolGroup));
        Home();
        Assert.Equal(IslandPolice.Mainland.Pointer, PoliceStation.GetClosestPoliceStation(Player.Local.transform.position).Pointer);
    }
}
