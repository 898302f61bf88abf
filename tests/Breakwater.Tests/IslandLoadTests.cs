/*
 * Checks that entering Main builds the island from the data folder. Each test calls Game.Play,
 * which starts the mod once and runs frames until the island load has ended, then inspects the
 * scene, the log and the load summaries. Expected counts are read from the same JSON files the
 * loader uses, in Island.IslandDir, so the assertions follow the shipped data rather than fixed
 * numbers.
 */
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Breakwater.Tests;

public class IslandLoadTests
{
    /// <summary>
    /// Parsed afresh on every access, so each use gets its own document read from disk.
    /// </summary>
    static JsonElement Manifest => JsonDocument.Parse(File.ReadAllText(Path.Combine(Island.IslandDir, "manifest.json"))).RootElement;

    [Fact]
    public void MainLoadsTheIslandFromTheDataFolder()
    {
        Game.Play();
        Assert.True(Island.LoadEnded);
        Assert.False(Island.Loading);
        var root = GameObject.Find(Island.RootName);
        Assert.NotNull(root);
        // Transform.Find with a slash path walks from the Visual child to its ground_bridge child;
        // if that is missing, the next line throws instead of failing an assertion.
        var chunk = root.transform.Find("Visual/ground_bridge");
        Assert.True(chunk.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        Assert.NotNull(chunk.GetComponent<MeshRenderer>());
        Assert.NotNull(root.transform.Find("Collision/ground_bridge_col").GetComponent<MeshCollider>());
        // The deck is where the bridge probes for it.
        Assert.True(Physics.Raycast(new Vector3(-18.5f, 14f, 168f), Vector3.down, out var hit, 10f));
        // The ray starts at y 14 and reaches 10 m down, to y 4. Precision 2 compares after
        // rounding to two decimals, so hits from about 9.985 to 9.995 pass.
        Assert.Equal(9.99f, hit.point.y, 2);
        var m = Manifest;
        // With revision 3 and 40 chunks, the expected log text is "island r3 loaded: 40 chunks".
        Assert.True(Game.Logged($"island r{m.GetProperty("revision").GetInt32()} loaded: {m.GetProperty("chunks").GetArrayLength()} chunks"));
    }

    [Fact]
    public void TheShippedDataFolderLoadsWhole()
    {
        Game.Play();
        // One class string per chunk in manifest order, so counting "door" gives the number of
        // door chunks.
        var chunks = Manifest.GetProperty("chunks").EnumerateArray().Select(c => c.GetProperty("class").GetString()).ToList();
        // Each gas mart with a clerk from clerks.json adds a counter to those of shops.json.
        int shops = JsonDocument.Parse(File.ReadAllText(Path.Combine(Island.IslandDir, "shops.json"))).RootElement.GetArrayLength()
            + Math.Min(GasMarts.All.Count, JsonDocument.Parse(File.ReadAllText(Path.Combine(Island.IslandDir, "clerks.json"))).RootElement.GetProperty("clerks").GetArrayLength());
        int capsules = Manifest.GetProperty("capsules").GetArrayLength();
        Assert.Contains($"{chunks.Count(c => c == "door")} doors, {chunks.Count(c => c == "cabin")} wheel cabins, {shops} shop counters, {capsules} tree/bush colliders", Island.LastLoadSummary);
        // Without this check, an empty data folder where every count is 0 would also satisfy the
        // summary assertion above.
        Assert.True(chunks.Count(c => c == "door") > 0 && chunks.Contains("cabin") && shops > 0 && capsules > 0);
        // No reader complains of a missing or malformed data file.
        lock (MelonLoader.MelonLogger.Lines)
            Assert.DoesNotContain(MelonLoader.MelonLogger.Lines, l => (l.Contains("[WARNING]") || l.Contains("[ERROR]"))
                && (l.Contains(".json") || l.Contains(".bwm") || l.Contains(".wav") || l.Contains("FileNotFound") || l.Contains("JsonException")));
        Assert.Contains("new deck y 9.99", Bridge.Report);
    }

    [Fact]
    public void WithoutAutotestCfgTheIslandLoadSetsUpBothGullFlocks()
    {
        Game.Play();
        // The test means what its name says only when no autotest.cfg is present, so the copied
        // UserData must not ship one.
        Assert.False(File.Exists(Path.Combine(BreakwaterMod.Dir, "autotest.cfg")));
        Assert.False(Game.Logged("birds: System.IO.FileNotFoundException"));
        var root = GameObject.Find(Island.RootName).transform;
        Assert.NotNull(root.Find("BW gulls docks"));
        Assert.NotNull(root.Find("BW gulls beach"));
        Assert.Contains("beach at", Birds.Report);
    }
}
