using Il2CppScheduleOne.Map;

namespace Breakwater;

public static partial class IslandPolice
{
    /// <summary>
    ///     Undoes a Setup: the patrols are disbanded, the island's officers go
    ///     back to the mainland's pool, and the station copy with its routes is
    ///     destroyed and taken out of the game's station list.
    /// </summary>
    public static void Clear()
    {
        ready = false;
        foreach (var g in groups.Values)
            try { g?.DisbandGroup(); } catch { }
        groups.Clear();
        assigned.Clear();
        // Each officer leaves the island pool and is added once to the mainland's, where Setup
        // took it from.
        foreach (var o in Moved)
        {
            if (o == null) continue;
            try { if (Station != null && Station.OfficerPool != null) Station.OfficerPool.Remove(o); } catch { }
            try { if (mainland != null && mainland.OfficerPool != null && !mainland.OfficerPool.Contains(o)) mainland.OfficerPool.Add(o); } catch { }
        }
        var list = PoliceStation.PoliceStations;
        if (Station != null && list != null)
        {
            // When OrderStations has put the island station first, the mainland goes back to
            // index 0 before the island station leaves the list.
            if (mainland != null && list.Count > 1 && list[0] != null && list[0].Pointer == Station.Pointer)
                for (var i = 1; i < list.Count; i++)
                    if (list[i] != null && list[i].Pointer == mainland.Pointer)
                    {
                        var front = list[0];
                        list[0] = list[i];
                        list[i] = front;
                        break;
                    }
            for (var i = list.Count - 1; i >= 0; i--)
                if (list[i] != null && list[i].Pointer == Station.Pointer) list.RemoveAt(i);
        }
        foreach (var r in Routes)
            if (r != null) UnityEngine.Object.Destroy(r.gameObject);
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        plan.Clear();
        posts.Clear();
        Routes.Clear();
        Moved.Clear();
        Station = null;
        mainland = null;
        Report = "island police not set up";
    }
}
