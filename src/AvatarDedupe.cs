/*
 * Removes duplicates within one object hierarchy, returning how many it removed. Renderers
 * disables each active skinned mesh renderer that draws the same mesh on the same root bone as one
 * met earlier. Run destroys each AvatarObject whose parent and name repeat an earlier one. In both
 * passes the first one in GetComponentsInChildren order is kept.
 */
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Core.Avatar;
using Il2Cpp;

namespace Breakwater;

public static class AvatarDedupe
{
    public static int Renderers(GameObject go)
    {
        int hid = 0;
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            // Disabled, meshless and shadow-only renderers are skipped, so they neither get hidden
            // nor claim a signature.
            if (r == null || !r.enabled || r.sharedMesh == null || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
            // A renderer with no root bone uses 0, so meshless-bone renderers sharing a mesh also
            // count as duplicates.
            string sig = r.sharedMesh.GetInstanceID() + "@" + (r.rootBone != null ? r.rootBone.GetInstanceID() : 0);
            if (!seen.Add(sig)) { r.enabled = false; hid++; }
        }
        return hid;
    }

    public static int Run(GameObject go)
    {
        int destroyed = 0;
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (var a in go.GetComponentsInChildren<AvatarObject>(true))
        {
            // Destroying a duplicate also destroys its children, and any of them still in the
            // array then compare as null here.
            if (a == null) continue;
            Transform t = a.transform;
            // An object without a parent uses "-" as its parent part.
            string sig = (t.parent != null ? t.parent.GetInstanceID().ToString() : "-") + "/" + t.name;
            if (!seen.Add(sig)) { UnityEngine.Object.DestroyImmediate(a.gameObject); destroyed++; }
        }
        return destroyed;
    }
}
