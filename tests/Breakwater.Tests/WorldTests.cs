/*
 * Teleports the local player and drives sleeps, save data and loads to check the island gate, the
 * builders' visit, the water rescue, and a load that restores a player saved on the island.
 * Counters such as Gate.Returns and Island.WaterRescues are read before a move and compared after
 * it, so each wait ends on that test's own event. Dispose runs after every test and undoes the
 * shared state: it turns the bypass off, moves a player still inside the gate to the origin,
 * clears the discovered flag and unrepairs the bridge.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.SpecialCustomers;
using Il2CppScheduleOne.UI;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

/// <summary>
/// The gate, the builders' visit that repairs the bridge, the water rescue, and a load that puts a
/// player saved on the island back there behind the loading hold. Each test leaves the bridge
/// closed, the island undiscovered and the player on the mainland, as it found them.
/// </summary>
public class WorldTests : IDisposable
{
    /// <summary>
    /// A point on the island square inside the gate, used both for the walk that is turned back and
    /// for the walk that is let through.
    /// </summary>
    static readonly Vector3 Square = new Vector3(40f, -3.5f, 404f);

    static void Go(Vector3 p) => PlayerSingleton<PlayerMovement>.Instance.Teleport(p, Quaternion.identity, true);

    public void Dispose()
    {
        Gate.DevBypass = false;
        // A player left inside is moved to the origin and given two frames before the flags are
        // reset, so the next test does not start on the island.
        if (Player.Local != null && Gate.Inside(Player.Local.transform.position)) { Go(new Vector3(0f, 1f, 0f)); Game.Frames(2); }
        if (NativeState.Get("Breakwater_Island_Discovered")) NativeState.Set("Breakwater_Island_Discovered", false);
        if (Gate.S.bridgeRepaired) Gate.SetRepaired(false);
    }

    [Fact]
    public void TheClosedGateSendsAPlayerBackToTheBridgeHeadAndTheRepairedBridgeRevealsTheIsland()
    {
        Game.Play();
        Assert.False(Gate.S.bridgeRepaired);
        int returns = Gate.Returns;
        Go(Square);
        // The wait ends on the first counted return, and exactly one return is expected.
        Game.Frames(120, () => Gate.Returns > returns);
        Assert.Equal(returns + 1, Gate.Returns);
        var at = Player.Local.transform.position;
        // The player is sent back to the bridge head and must be within one unit of (-15.5, 10.2,
        // 136).
        Assert.True(Vector3.Distance(at, new Vector3(-15.5f, 10.2f, 136f)) < 1f, "put at " + at);
        Assert.False(Gate.S.discovered);

        Gate.SetRepaired(true);
        Go(Square);
        Game.Frames(60, () => Gate.S.discovered);
        Assert.True(NativeState.Get("Breakwater_Island_Discovered"));
        Assert.True(Game.Logged("Breakwater discovered"));
        // The return count must not rise again, because the repaired bridge lets the player stay
        // inside.
        Assert.Equal(returns + 1, Gate.Returns);
        Assert.True(Gate.Inside(Player.Local.transform.position));
    }

    [Fact]
    public void TheBuildersComeAfterTheStoryAndTheBusinessmenAndRepairTheBridgeAsTheyLeave()
    {
        Game.Play();
        var m = NetworkSingleton<SpecialCustomerManager>.Instance;
        var quest = Quest.Quests.ToArray().First(q => q.GetQuestTitle() == Builders.StoryQuestTitle);
        var state = quest.State;
        // The manager's current data is kept so that finally can restore it.
        var data = m._currentData;
        try
        {
            // The story alone is not enough; with the businessmen's visit behind them, the crew
            // take the slot the visitors' countdown frees next.
            quest.SetQuestState(EQuestState.Completed, true);
            Game.Frames(2);
            // Completing the story quest on its own must leave the builders ineligible.
            Assert.False(Builders.Eligible(out _));
            var groups = new Il2CppSystem.Collections.Generic.List<SpecialCustomerGroupSaveData>();
            // The saved record of the businessmen's group is the added condition that must make
            // the builders queue.
            groups.Add(new SpecialCustomerGroupSaveData(Builders.BusinessmenId, 9, 1));
            // The manager is put in a not-visiting phase with its saved chance to appear kept, and
            // two frames later the builders must be queued.
            m.SetData(new SpecialCustomerSaveData("", SpecialCustomerPhase.NotVisiting, 1, 0, data.ChanceToAppear, new Il2CppSystem.Collections.Generic.List<string>(), groups));
            Game.Frames(2);
            Assert.True(NativeState.Get("Breakwater_Builders_Queued"));

            string leader = null;
            bool closedWhileThere = true;
            // Up to eight sleeps are simulated, stopping once the departed flag is set; on each
            // night the builders have arrived, their leader is noted and the bridge is checked.
            for (int night = 0; night < 8 && !NativeState.Get("Breakwater_Builders_Departed"); night++)
            {
                m.OnSleepStart();
                Game.Frames(2);
                if (m._currentData.GroupId == Builders.GroupId && m._currentData.Phase == SpecialCustomerPhase.Arrived)
                {
                    leader = Builders.SafeName(m._leaderInstance);
                    // Once any night with the builders present sees the bridge repaired, the &=
                    // keeps this false.
                    closedWhileThere &= !Gate.S.bridgeRepaired;
                }
            }
            Assert.Equal("Bob", leader);
            Assert.True(closedWhileThere);
            Assert.True(NativeState.Get("Breakwater_Builders_Departed"));
            Assert.True(Gate.S.bridgeRepaired);
            Assert.True(Bridge.Span.activeSelf);
            Assert.False(Bridge.Barrier.activeSelf);
            Assert.Equal(4, Bridge.LinkCount());
            // After they leave, the builders' group must no longer be in the manager's list.
            Assert.DoesNotContain(m._specialCustomerGroups.ToArray(), g => g.GroupId == Builders.GroupId);
        }
        finally
        {
            // The quest state, the manager data and all three builder flags are put back so the
            // shared save is left as it was.
            quest.SetQuestState(state, true);
            m.SetData(data);
            foreach (var f in new[] { "Breakwater_Builders_Queued", "Breakwater_Builders_Visited", "Breakwater_Builders_Departed" })
                NativeState.Set(f, false);
        }
    }

    [Fact]
    public void APlayerWhoSinksOffTheIslandIsPutBackWhereTheyLastStoodDry()
    {
        Game.Play();
        Gate.DevBypass = true;
        // A dry spot given in Blender coordinates; the position is read only after sixty frames of
        // standing there.
        Go(Util.FromBlender(new Vector3(35f, 355f, -3.2f)));
        Game.Frames(60);
        var dry = Player.Local.transform.position;
        int rescues = Island.WaterRescues;
        // A point beside the dry spot but lower, at height -7, which the test expects to count as
        // sinking and to return the player within one unit of the dry position.
        Go(Util.FromBlender(new Vector3(34f, 340f, -7f)));
        Game.Frames(30, () => Island.WaterRescues > rescues);
        Assert.Equal(rescues + 1, Island.WaterRescues);
        Assert.True(Vector3.Distance(dry, Player.Local.transform.position) < 1f);
    }

    [Fact]
    public void APlayerSavedOnTheIslandIsPutBackThereOnceTheHeldLoadingScreenLetsGo()
    {
        // A world of its own, so the shared one keeps its save.
        Game.Play();
        // Setting persistentDataPath to a new temporary folder keeps this save apart; the old path
        // is restored and the folder deleted in finally.
        var tmp = Path.Combine(Path.GetTempPath(), "bw-world-" + Guid.NewGuid().ToString("N"));
        string oldData = Application.persistentDataPath;
        try
        {
            // The game is left before the path changes, so the next Play and its save use the
            // temporary folder.
            Game.Leave();
            Application.persistentDataPath = tmp;
            Game.Play();
            Gate.DevBypass = true;
            Go(Square);
            Game.Frames(2);
            var saved = Player.Local.transform.position;
            Singleton<SaveManager>.Instance.Save();
            Game.Leave();

            // Continue loads the save just written to the temporary folder.
            GameHost.Continue();
            var screen = Singleton<LoadingScreen>.Instance;
            bool shown = false;
            // The hold's label is sampled on every frame of the wait, because it only shows during
            // the load. The wait ends when the island load has ended, the game reports loaded and
            // the hold is gone.
            Game.Frames(3000, () =>
            {
                shown |= LoadHold.Showing && screen.LoadStatusLabel.text.Contains("Breakwater Island: ");
                return Island.LoadEnded && Singleton<LoadManager>.Instance.IsGameLoaded && !LoadHold.Showing;
            });
            Assert.True(shown);
            Assert.False(LoadHold.Showing);
            Assert.StartsWith("load hold: ", LoadHold.Report);
            Assert.True(PlayerSingleton<PlayerMovement>.Instance.CanMove);
            Assert.EndsWith("; restored after island load", Island.HoldReport);
            // The player must be back within half a unit of where they were saved.
            Assert.True(Vector3.Distance(saved, Player.Local.transform.position) < 0.5f);
        }
        finally
        {
            Gate.DevBypass = false;
            Game.Leave();
            Application.persistentDataPath = oldData;
            Directory.Delete(tmp, true);
        }
    }
}
