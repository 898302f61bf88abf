/*
 * Checks how island ground that reaches into the overpass lanes changes the mainland overpass, and
 * how the approach ramp is laid out. The first test writes a ground chunk, lists it in the island
 * manifest and reloads through Fresh. It then checks that the overpass deck, slab and centre wall
 * colliders are off and that a downward ray lands on the new chunk. Unloading must turn them back
 * on. The finally block restores the manifest and deletes the chunk before reloading, so later
 * tests get the shipped island. The second test checks that the ramp segments join end to end and
 * never drop.
 */
using System.Text.Json.Nodes;
using Il2CppScheduleOne;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class OverpassTests
{
    static Collider Part(string name) => GameObject.Find("Map/Hyland Point/Overpass/" + name).GetComponent<Collider>();

    /// <summary>Unloads the island as the F8 key does, leaves Main, and plays it again with a new island load.</summary>
    static void Fresh()
    {
        // Unload runs only when an island is loaded. The wait allows up to 3000 frames for both a
        // root and a finished load, because a full Main reload takes many frames.
        if (Island.Root != null) Island.Unload("test");
        Game.Leave();
        GameHost.Continue();
        Game.Frames(3000, () => Island.Root != null && Island.LoadEnded);
    }

    [Fact]
    public void IslandDataBelowZ100ResurfacesTheOverpassAndUnloadTurnsItBack()
    {
        Game.Start();
        // The manifest's text is kept here so the finally block can write it back unchanged.
        string manifest = Path.Combine(Island.IslandDir, "manifest.json"), kept = File.ReadAllText(manifest);
        string chunk = Path.Combine(Island.IslandDir, "chunks", "ground_overpass.bwm");
        try
        {
            // The island's own road over the overpass lanes, from z -160 to the island deck.
            using (var w = new BinaryWriter(File.Create(chunk)))
            {
                // The chunk declares 4 vertices. They sit at height 10.08 and span x -23 to -14
                // and z -160 to 166. Each gets an up normal and zeros. The six indices 0,1,2 and
                // 0,2,3 make the two triangles that the manifest entry's counts of 4 and 2 match.
                w.Write("BWM1".ToCharArray()); w.Write(4); w.Write(1);
                foreach (var (x, z) in new[] { (-23f, -160f), (-23f, 166f), (-14f, 166f), (-14f, -160f) }) { w.Write(x); w.Write(10.08f); w.Write(z); }
                for (int i = 0; i < 4; i++) { w.Write(0f); w.Write(1f); w.Write(0f); }
                for (int i = 0; i < 8; i++) w.Write(0f);
                w.Write(0); w.Write(6);
                foreach (var i in new[] { 0, 1, 2, 0, 2, 3 }) w.Write(i);
            }
            var m = JsonNode.Parse(kept);
            m["chunks"].AsArray().Add(new JsonObject { ["id"] = "ground_overpass", ["file"] = "chunks/ground_overpass.bwm", ["class"] = "ground", ["vertices"] = 4, ["triangles"] = 2 });
            File.WriteAllText(manifest, m.ToJsonString());
            Fresh();
            // The chunk starts at z -160, so the island's bounds now reach below 100.
            Assert.True(Island.WorldBounds.min.z < 100f);
            Assert.StartsWith("overpass resurfaced", OverpassCollision.ResurfaceReport);
            Collider deck = Part("Overpass Deck"), slab = Part("Overpass Deck/Deck Slab 1"), wall = Part("Overpass Centre Wall");
            Assert.False(deck.enabled || slab.enabled || wall.enabled);
            // The ray starts at height 14 at x -20, z 60, which is inside the quad, and reaches
            // down to 6. So it can only hit the new surface at 10.08 if the disabled overpass
            // colliders are out of the way.
            Assert.True(Physics.Raycast(new Vector3(-20f, 14f, 60f), Vector3.down, out var hit, 8f));
            Assert.StartsWith("ground_overpass", hit.collider.name);
            Island.Unload("test");
            // The same collider references are reused, so unloading must re-enable these objects
            // rather than build new ones.
            Assert.True(deck.enabled && slab.enabled && wall.enabled);
            Assert.StartsWith("overpass not resurfaced", OverpassCollision.ResurfaceReport);
        }
        finally
        {
            // The shipped island back, as the other tests find it.
            File.WriteAllText(manifest, kept);
            File.Delete(chunk);
            Fresh();
        }
        // It starts at z 166: the old deck stays.
        Assert.StartsWith("overpass not resurfaced", OverpassCollision.ResurfaceReport);
        // After the restore, the deck collider is enabled again under the shipped data.
        Assert.True(Part("Overpass Deck").enabled);
    }

    [Fact]
    public void TheApproachRampRunsInSegmentsFromTheRoadFootUpToTheRampTop()
    {
        Game.Play();
        var segs = OverpassSurface.RampSegments;
        // The report's count has to agree with the list the surface code holds.
        Assert.Contains($"+ {segs.Count} ramp profile segments", Approach.Report);
        Assert.True(segs.Count > 1);
        // The ramp runs toward lower z: the road foot at z -42.5, height 0.05, up to the top at z
        // -86.5, height 10.2.
        Assert.Equal(-42.5f, segs[0].a.z, 2);
        Assert.Equal(0.05f, segs[0].a.y, 2);
        Assert.Equal(-86.5f, segs[^1].b.z, 2);
        Assert.Equal(10.2f, segs[^1].b.y, 2);
        for (int i = 1; i < segs.Count; i++) Assert.Equal(segs[i - 1].b, segs[i].a);
        // Segments must join exactly and not descend, with 1 cm allowed for rounding.
        Assert.All(segs, s => Assert.True(s.b.y >= s.a.y - 0.01f));
        // The deck slabs beside the ramp top were lowered onto their road.
        Assert.Contains($"({OverpassSurface.SlabsLowered} deck slabs at visible road height", Approach.Report);
        Assert.True(OverpassSurface.SlabsLowered > 0);
    }
}
