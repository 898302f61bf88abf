// The start: runs the mod as a player meets it, with the stand-ins doing the hosts' part. The loader
// creates BreakwaterMod and initialises it, the game opens its menu, a save starts (Continue), Main
// loads and the mod builds the island, frames run, and at the end the scene unloads.
//
//   dotnet run --project example [-- --frames N] [--key KEY@FRAME] [--click TEXT@FRAME]
using Breakwater;
using Il2CppScheduleOne;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

int frames = 600;
var keys = new List<(Key key, int frame)>();
var clicks = new List<(string text, int frame)>();
for (int i = 0; i < args.Length; i++)
{
    string a = args[i], v = i + 1 < args.Length ? args[i + 1] : "";
    (string what, int at) At(string s) { int k = s.LastIndexOf('@'); return (s[..k], int.Parse(s[(k + 1)..])); }
    if (a == "--frames") { frames = int.Parse(v); i++; }
    else if (a == "--key") { var (k, f) = At(v); keys.Add((Enum.Parse<Key>(k, true), f)); i++; }
    else if (a == "--click") { clicks.Add(At(v)); i++; }
    else { Console.Error.WriteLine("usage: [--frames N] [--key KEY@FRAME] [--click TEXT@FRAME]"); return 2; }
}

// UserData is the repository's own.
var root = new DirectoryInfo(AppContext.BaseDirectory);
while (root != null && !File.Exists(Path.Combine(root.FullName, "Breakwater.sln"))) root = root.Parent;
string userData = Path.Combine(root?.FullName ?? Directory.GetCurrentDirectory(), "UserData");

// With autotest.cfg the mod's own harness drives the menu, in a game data folder of its own, and
// Application.Quit ends the run.
string cfg = Path.Combine(userData, "Breakwater", "autotest.cfg");
bool harness = File.Exists(cfg);
MelonHost.Load<BreakwaterMod>("Breakwater", userData);
GameHost.Boot(Path.Combine(Path.GetTempPath(), harness ? "breakwater-example-test" : "breakwater-example"));
if (harness) frames = Math.Max(frames, 200000);
else GameHost.Continue();
// The harness's co-op guest half waits for a host's game: the player joins one, as from a friend's
// invite.
if (harness && File.ReadLines(cfg).Any(l => l.Replace(" ", "") == "mode=coopguest")) GameHost.Join();

for (int f = 1; f <= frames && !Application.QuitRequested; f++)
{
    foreach (var k in keys) if (k.frame == f) Keyboard.Press(k.key, Time.frameCount + 1);
    foreach (var c in clicks) if (c.frame == f && !UnityEngine.UI.Button.ClickByText(c.text)) GUI.ClickNext = c.text;
    MelonHost.Frame();
}
if (UnityEngine.SceneManagement.SceneManager.GetSceneByName(GameHost.MainScene).IsValid()) GameHost.ExitToMenu();

Console.WriteLine($"--- after {Time.frameCount} frames ({Time.time:F1} s simulated), the last frame drew:");
foreach (var line in GUI.LastFrame) Console.WriteLine(line);
if (GUI.LastFrame.Count == 0) Console.WriteLine("(nothing)");
return 0;
