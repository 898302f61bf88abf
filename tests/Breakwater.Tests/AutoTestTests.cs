using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class AutoTestTests
{
    [Fact]
    public void AnAutotestCfgRunsTheHarnessFromTheMenuToItsReportAndQuits()
    {
        var report = Harness("mode=probe\n=ignored\nno equals sign\nmode = probe\n", null);
        Assert.StartsWith("autotest start", report[0]);
        Assert.EndsWith("mode=probe", report[0]);
        Assert.Contains("creating disposable world in isolated slot 0", report);
        Assert.Contains(report, l => l.StartsWith("game loaded (new)"));
        Assert.Contains(report, l => l.StartsWith("scene Main roots="));
        Assert.Equal("autotest done", report[^1]);
    }

    [Fact]
    public void TheHarnessRefusesASlotThatHoldsAPlayersOwnWorld()
    {
        var report = Harness("mode=probe\nslot=0\n", "Someone's Empire");
        Assert.Equal("FAIL: slot 0 is 'Someone's Empire', refusing", report[^1]);
        Assert.DoesNotContain(report, l => l.StartsWith("game loaded"));
    }

    /// <summary>
    /// A fresh start of the game with autotest.cfg in place (and, if named, a world of that name
    /// already in slot 0): the loader initialises the mod while the menu is up, then frames run
    /// until the harness quits or gives up. Returns the report's lines.
    /// </summary>
    static string[] Harness(string cfg, string worldInSlot0)
    {
        Game.Start();
        var tmp = Path.Combine(Path.GetTempPath(), "bw-autotest-" + Guid.NewGuid().ToString("N"));
        var userData = Path.Combine(tmp, "UserData");
        Game.Copy(Path.Combine(Game.Repo, "UserData"), userData);
        File.WriteAllText(Path.Combine(userData, "Breakwater", "autotest.cfg"), cfg);
        string oldUser = MelonEnvironment.UserDataDirectory, oldData = Application.persistentDataPath;
        try
        {
            Game.Leave();
            MelonEnvironment.UserDataDirectory = userData;
            Application.persistentDataPath = Path.Combine(tmp, "game");
            if (worldInSlot0 != null)
            {
                var slot = Il2CppScheduleOne.Persistence.LoadManager.SlotPath(0);
                Directory.CreateDirectory(slot);
                File.WriteAllText(Path.Combine(slot, "Game.json"), System.Text.Json.JsonSerializer.Serialize(new { OrganisationName = worldInSlot0 }));
            }
            Game.ForgetCfg();
            BreakwaterMod.I.OnInitializeMelon();
            // A refused slot ends the harness without quitting.
            Game.Frames(20000, () => Application.QuitRequested || Util.Report.ToString().Contains("FAIL: slot"));
            return File.ReadAllLines(Path.Combine(userData, "Breakwater", "test_report.txt"));
        }
        finally
        {
            Application.QuitRequested = false;
            Game.Leave();
            MelonEnvironment.UserDataDirectory = oldUser;
            Application.persistentDataPath = oldData;
            Game.ForgetCfg();
            BreakwaterMod.I.OnInitializeMelon();
            Directory.Delete(tmp, true);
        }
    }
}
