using System.Collections;
using System.Linq;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Avatar;

namespace Breakwater;

/// <summary>AutoTest mode "lookprobe".</summary>
// Each islander's look as the data gives it, against what the copy's own data carries and what
// its avatar wears; duplicated worn parts are then removed and duplicated skins hidden, after
// which a second pass must find none.
public static class LookProbe
{
    static string Ids(Il2CppReferenceArray<SerializedAvatarObject> a) => a == null ? "-" : string.Join(",", a.Select(o => o.Id));

    public static IEnumerator Run()
    {
        float t0 = Time.realtimeSinceStartup;
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f)
            yield return Util.Wait(1f);
        yield return Util.Wait(2f);
        int people = 0, carried = 0, removed = 0, hidden = 0, again = 0;
        foreach (var r in IslandNpcs.All)
        {
            if (r.go == null || !r.hasLook) continue;
            people++;
            try
            {
                IslandNpcs.LookOf(r, out NakedAppearance na, out Outfit of);
                string body = Ids(na.AvatarObjects), outfit = Ids(of.AvatarObjects);
                // The copy's data must carry this same look, or the avatar puts on another.
                var ap = r.npc._defaultNPCData.GetOriginalData().Appearance;
                bool same = ap.DefaultAppearance != null && Ids(ap.DefaultAppearance.Appearance.AvatarObjects) == body
                    && ap.DefaultOutfit != null && Ids(ap.DefaultOutfit.AvatarObjects) == outfit;
                if (same) carried++;
                int worn = r.go.GetComponentsInChildren<AvatarObject>(true).Length;
                int d = AvatarDedupe.Run(r.go), h = AvatarDedupe.Renderers(r.go);
                removed += d; hidden += h;
                again += AvatarDedupe.Run(r.go) + AvatarDedupe.Renderers(r.go);
                Util.R($"LOOK {r.Name} ({r.role}{(r.female ? ", female" : "")}): height {na.Height:F2} weight {na.Weight:F2}, body [{body}], outfit [{outfit}]; "
                    + $"the copy's data carries it {same}; worn parts {worn}, duplicates removed {d}, skins hidden {h}");
            }
            catch (System.Exception e) { Util.R($"FAIL look of {r.Name}: {e.Message.Split('\n')[0]}"); }
        }
        Util.R((people > 0 && carried == people ? "PASS" : "FAIL") + $" islanders' looks: {carried} of {people} copies carry the look their data gives");
        Util.R((people > 0 && again == 0 ? "PASS" : "FAIL") + $" duplicated avatar parts: {removed} removed and {hidden} skins hidden; a second pass finds {again}");
    }
}
