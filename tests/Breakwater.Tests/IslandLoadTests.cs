using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class IslandLoadTests
{
    [Fact]
    public void MainLoadsTheIslandFromTheDataFolder()
    {
        Game.Play();
        Assert.True(Island.LoadEnded);
        Assert.False(Island.Loading);
        var root = GameObject.Find(Island.RootName);
        Assert.NotNull(root);
        var chunk = root.transform.Find("Visual/ground_0");
        Assert.NotNull(chunk.GetComponent<MeshRenderer>());
        Assert.Equal(4, chunk.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        Assert.NotNull(root.transform.Find("Collision/ground_0_col").GetComponent<MeshCollider>());
        // The deck is where the bridge probes for it.
        Assert.True(Physics.Raycast(new Vector3(-18.5f, 14f, 168f), Vector3.down, out var hit, 10f));
        Assert.Equal(9.99f, hit.point.y, 2);
        Assert.True(Game.Logged("island r1 loaded: 1 chunks, 4 verts, 2 tris, 1 colliders"));
    }

    [Fact]
    public void WithoutAutotestCfgTheIslandLoadSetsUpBothGullFlocks()
    {
        Game.Play();
        Assert.False(File.Exists(Path.Combine(BreakwaterMod.Dir, "autotest.cfg")));
        Assert.False(Game.Logged("birds: System.IO.FileNotFoundException"));
        var root = GameObject.Find(Island.RootName).transform;
        Assert.NotNull(root.Find("BW gulls docks"));
        Assert.NotNull(root.Find("BW gulls beach"));
        Assert.Contains("beach at", Birds.Report);
    }
}
