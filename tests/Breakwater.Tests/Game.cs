using System.Reflection;
using Breakwater;
using Il2CppScheduleOne;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Breakwater.Tests;

/// <summary>
/// Starts the mod once per test run as the example does: the stand-in loader creates BreakwaterMod
/// with a copy of the repository's UserData, and the stand-in game boots to its menu. Each test then
/// plays: Continue loads Main, frames run, and leaving to the menu unloads it.
/// </summary>
public static class Game
{
    static bool started;
    public static string UserData { get; private set; }
    public static string DataDir => Path.Combine(UserData, "Breakwater");
    public static string Repo { get; } = FindRepo();

    static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "Breakwater.sln"))) d = d.Parent;
        return d!.FullName;
    }

    public static void Start()
    {
        if (started) return;
        started = true;
        var root = Path.Combine(Path.GetTempPath(), "breakwater-tests-" + Environment.ProcessId);
        UserData = Path.Combine(root, "UserData");
        Copy(Path.Combine(Repo, "UserData"), UserData);
        MelonLogger.Echo = false;
        MelonHost.Load<BreakwaterMod>("Breakwater", UserData);
        GameHost.Boot(Path.Combine(root, "game"));
    }

    public static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>
    /// Continue from the menu, then frames until the island has loaded (or the cap). A game whose
    /// island is already up is played on.
    /// </summary>
    public static void Play(int maxFrames = 3000)
    {
        Start();
        if (Island.Root != null && Island.LoadEnded) return;
        Leave();
        GameHost.Continue();
        Frames(maxFrames, () => Island.LoadEnded && Time.frameCount > 5);
    }

    public static void Frames(int n, Func<bool> until = null)
    {
        for (int i = 0; i < n && !Application.QuitRequested; i++)
        {
            MelonHost.Frame();
            if (until != null && until()) return;
        }
    }

    public static void Leave()
    {
        if (SceneManager.GetSceneByName(GameHost.MainScene).IsValid()) GameHost.ExitToMenu();
    }

    /// <summary>Puts the player at a point, facing level along a direction, and lets a few frames run.</summary>
    public static void Stand(Vector3 at, Vector3 facing)
    {
        facing.y = 0;
        Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance.Teleport(at, Quaternion.LookRotation(facing), true);
        Frames(3);
    }

    /// <summary>Presses a key for the next frame, as the player does.</summary>
    public static void Press(UnityEngine.InputSystem.Key k)
    {
        UnityEngine.InputSystem.Keyboard.Press(k, Time.frameCount + 1);
        Frames(2);
    }

    /// <summary>Whether the last frame drew a line holding the text.</summary>
    public static bool Drew(string text) => GUI.LastFrame.Any(l => l.Contains(text));

    public static IEnumerable<string> Log => MelonLogger.Lines;
    public static bool Logged(string part) { lock (MelonLogger.Lines) return MelonLogger.Lines.Any(l => l.Contains(part)); }

    /// <summary>Forgets the autotest.cfg read so far, as a fresh start of the game would.</summary>
    public static void ForgetCfg() => typeof(AutoTest).GetField("cfg", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
}
