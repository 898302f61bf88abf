using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class AutoTestTests
{
    [Fact]
    public void AnAutotestCfgRunsTheHarnessFromTheMenuToItsReportAndQuits()
    {
        Game.Start();
        var tmp = Path.Combine(Path.GetTempPath(), "bw-autotest-" + Guid.NewGuid().ToString("N"));
        var userData = Path.Combine(tmp, "UserData");
        Game.Copy(Path.Combine(Game.Repo, "UserData"), userData);
        File.WriteAllText(Path.Combine(userData, "Breakwater", "autotest.cfg"), "mode=probe\n");
        string oldUser = MelonEnvironment.UserDataDirectory, oldData = Application.persistentDataPath;
        try
        {
            // As a fresh start of the game with the file in place: the loader initialises the mod
            // while the menu is up.
            Game.Leave();
            MelonEnvironment.UserDataDirectory = userData;
            Application.persistentDataPath = Path.Combine(tmp, "game");
            Game.ForgetCfg();
            BreakwaterMod.I.OnInitializeMelon();
            Game.Frames(20000);
            Assert.True(Application.QuitRequested);
            var report = File.ReadAllLines(Path.Combine(userData, "Breakwater", "test_report.txt"));
            Assert.StartsWith("autotest start", report[0]);
            Assert.Contains("creating disposable world in isolated slot 0", report);
            Assert.Contains(report, l => l.StartsWith("game loaded (new)"));
            Assert.Contains(report, l => l.StartsWith("scene Main roots="));
            Assert.Equal("autotest done", report[^1]);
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
