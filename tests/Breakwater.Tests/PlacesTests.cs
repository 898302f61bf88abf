using System.Reflection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Breakwater.Tests;

/// <summary>The island's places as a player meets them: spray walls, night lights, ambient sound,
/// doors and the ferris wheel. The closed bridge would send the player off the island, so the
/// tests that stand there lift the gate as the F9 key does, and put it back after.</summary>
public class PlacesTests : IDisposable
{
    public void Dispose() => Gate.DevBypass = false;

    static void OnIsland()
    {
        Game.Play();
        Gate.DevBypass = true;
        Game.Frames(90);
    }

    [Fact]
    public void TheGraffitiSpotsBecomeSprayWallsOnTheNetwork()
    {
        Game.Play();
        Game.Frames(600, () => Graffiti.SpawnReport != "");
        Assert.Equal("graffiti: 3 of 3 spray walls on the network", Graffiti.SpawnReport);
        var gm = NetworkSingleton<GraffitiManager>.Instance;
        Assert.All(Graffiti.Made, m => Assert.True(m.GetComponent<NetworkObject>().IsSpawned && gm.WorldSpraySurfaces.Contains(m)));
        // Sized to the game's pixel grid and facing out of the wall along its normal.
        var wall = Graffiti.Made.Single(m => m.name == "BW spray surface union-east");
        Assert.Equal((300, 200), (wall.Width, wall.Height));
        Assert.True(Vector3.Angle(Util.FromBlender(new Vector3(1, 0, 0)), wall.transform.forward) < 0.1f);
    }

    static readonly FieldInfo DevOn = typeof(DevKeys).GetField("on", BindingFlags.NonPublic | BindingFlags.Static)!;

    [Fact]
    public void F5WithTheDevFlagTurnsTheNightLightsOnAndOffAgain()
    {
        OnIsland();
        var flag = Path.Combine(BreakwaterMod.Dir, "dev.flag");
        File.WriteAllText(flag, "");
        DevOn.SetValue(null, null);   // read again, as a fresh start of the game would
        try
        {
            if (DevKeys.IsNight()) DevKeys.ToggleDayNight();
            var lamp = Island.Root.GetComponentsInChildren<Light>(true).First(l => l.name == "BW_street_lamp");
            Game.Stand(lamp.transform.position + new Vector3(3f, -1.4f, 0f), Vector3.forward);
            Game.Frames(40);
            Assert.False(lamp.enabled);

            Game.Press(Key.F5);
            Assert.True(DevKeys.IsNight());
            Game.Frames(40);
            Assert.True(lamp.enabled);
            Assert.EndsWith("island night lighting ON", Game.Log.Last(l => l.Contains("island night lighting")));

            Game.Press(Key.F5);
            Game.Frames(40);
            Assert.False(lamp.enabled);
            Assert.EndsWith("island night lighting OFF", Game.Log.Last(l => l.Contains("island night lighting")));
        }
        finally { File.Delete(flag); DevOn.SetValue(null, null); }
    }

    [Fact]
    public void AmbientSoundsFadeOutWithDistance()
    {
        OnIsland();
        // The arcade, inside the town's field: both play.
        Game.Stand(new Vector3(135f, -1.8f, 468f), Vector3.forward);
        Game.Frames(400, () => Ambience.State().Contains("town playing 0.40") && Ambience.State().Contains("arcade playing 0.50"));
        Assert.Contains("arcade playing 0.50", Ambience.State());
        // On the docks 15 m past the town's edge, out of the arcade's reach: the town is down to
        // 40 %, the arcade stops.
        Game.Stand(new Vector3(100f, -1.8f, 337f), Vector3.forward);
        Game.Frames(400, () => Ambience.State().Contains("town playing 0.16") && Ambience.State().Contains("arcade silent"));
        Assert.Contains("town playing 0.16", Ambience.State());
        Assert.Contains("arcade silent 0.00", Ambience.State());
    }

    [Fact]
    public void EOpensAndShutsAPublicDoorAndAPrivateOneStaysLocked()
    {
        OnIsland();
        // A door of that access away from the islanders and officers, who open doors passing by.
        string Door(string access) => Doors.All().First(d => Doors.Access().Any(a => a.Item1 == d.Item1 && a.Item3 == access)
            && !IslandNpcs.All.Select(n => n.go).Concat(IslandNpcs.Officers.Select(o => o?.gameObject))
                .Any(g => g != null && Vector3.Distance(g.transform.position, d.Item2) < 10f)).Item1;
        void Before(string name)
        {
            var (_, centre, normal) = Doors.All().First(d => d.Item1 == name);
            var outside = centre + normal * 1.5f; outside.y = centre.y - 1.05f;
            Game.Stand(outside, centre - outside);
        }

        var open = Door("public");
        Before(open);
        Assert.True(Game.Drew("E   Open door"));
        Game.Press(Key.E);
        Game.Frames(30);
        Assert.Equal(Doors.OpenAngle, Mathf.Abs(Doors.AngleOf(open)));
        Assert.True(Game.Drew("E   Close door"));
        Game.Press(Key.E);
        Game.Frames(30);
        Assert.Equal(0f, Doors.AngleOf(open));

        var shut = Door("private");
        Before(shut);
        Assert.True(Game.Drew("Locked (not yours)"));
        Game.Press(Key.E);
        Assert.Equal(0f, Doors.AngleOf(shut));
        Assert.True(Game.Drew(": Locked") && !Game.Drew("Locked (not yours)"));
    }

    [Fact]
    public void TheFerrisWheelTurnsAndItsCabinsRideTheRimUpright()
    {
        Game.Play();
        Assert.Equal(4, Wheel.Cabins);
        float a0 = Wheel.Angle;
        Game.Frames(60);
        // One turn in 240 s: 1.5 degrees a second.
        Assert.Equal(1.5f, Wheel.Angle - a0, 2);
        var rot = Quaternion.AngleAxis(Wheel.Angle, Vector3.forward);
        var centre = new Vector3(215f, 6.5f, 470f);
        var pivot = new Vector3(220.657f, 12.157f, 470f);
        var cabin = GameObject.Find("wheel_cabin_1").transform;
        Assert.True(Vector3.Distance(centre + rot * (pivot - centre), cabin.position + pivot) < 0.01f);
        Assert.Equal(Quaternion.identity, cabin.rotation);
    }
}
