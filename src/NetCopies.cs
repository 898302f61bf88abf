using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppFishNet;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Graffiti;

namespace Breakwater
{
    // the guest's own network copies of mod spawns are not registered, so their RPCs are dropped.
    // Register the local copies with the guest's scene tables without spawning network plumbing a
    // scene object never had.
    public static class NetCopies
    {
        public static int Registered;
        public static int Moved;
        public static int Shown;
        public static string Notes = "";
        public static bool Guest
        {
            // Any exception, such as FishNet not being up yet, counts as not a guest.
            get { try { return InstanceFinder.IsClientOnly; } catch { return false; } }
        }

        // Copies cloned off the bundle can start life in another scene, so FindObjectOfType
        // cannot see them and the host never shows them. They belong in Main.
        // A child stays in the scene of its parent, so only a local parentless root is moved.
        public static void IntoMain(GameObject root)
        {
            try
            {
                if (root == null || root.transform.parent != null) return;
                Scene main = SceneManager.GetSceneByName("Main");
                if (!main.IsValid() || !main.isLoaded || root.scene == main) return;
                string from = root.scene.name;
                SceneManager.MoveGameObjectToScene(root, main);
                Moved++;
                // The length is checked before appending, so Notes can run somewhat past 300
                // characters.
                if (Notes.Length < 300) Notes += " ['" + root.name + "' from scene '" + from + "']";
            }
            catch (Exception e) { if (Notes.Length < 300) Notes += " [scene: " + e.Message.Split('\n')[0] + "]"; }
        }

        // FishNet builds observers from the connection's scene set, which a plainly moved copy is
        // in no one's. Spawned props carry a host-side NetworkObject, so their observers can be
        // rebuilt and the guest sees them.
        private static float nextLook;
        public static void HostTick()
        {
            // Throttled to one pass every 2 seconds of real time, whatever the time scale.
            if (Time.unscaledTime < nextLook) return;
            nextLook = Time.unscaledTime + 2f;
            try
            {
                if (!InstanceFinder.IsServer) return;
                ServerManager sm = InstanceFinder.ServerManager;
                Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppFishNet.Connection.NetworkConnection> conns = sm.Clients;
                // With fewer than two clients only the host's own connection exists, so there is
                // no guest to show anything to.
                if (conns == null || conns.Count < 2) return;
                Il2CppSystem.Collections.Generic.Dictionary<int, Il2CppFishNet.Connection.NetworkConnection>.Enumerator e = conns.GetEnumerator();
                while (e.MoveNext())
                {
                    Il2CppFishNet.Connection.NetworkConnection c = e.Current.Value;
                    // The host's own client is skipped, as are connections that are not yet
                    // authenticated or have no player object.
                    if (c == null || c.IsLocalClient || !c.Authenticated || c.FirstObject == null) continue;
                    foreach (Properties.Unit u in Properties.Units)
                        try
                        {
                            Show(u.prop != null ? u.prop.NetworkObject : null, c, sm);
                            if (u.sw != null) Show(u.sw.GetComponent<NetworkObject>(), c, sm);
                        }
                        catch { }
                    // sprays painted on the island are shown to each guest as well.
                    foreach (WorldSpraySurface sp in Graffiti.Made)
                        try { Show(sp != null ? sp.GetComponent<NetworkObject>() : null, c, sm); }
                        catch { }
                }
            }
            catch (Exception e) { if (Notes.Length < 300) Notes += " [host look: " + e.Message.Split('\n')[0] + "]"; }
        }
        private static void Show(NetworkObject no, Il2CppFishNet.Connection.NetworkConnection c, ServerManager sm)
        {
            // Unspawned objects and ones the guest already observes are skipped. Shown counts only
            // connections actually added by the rebuild.
            if (no == null || !no.IsSpawned || no.Observers.Contains(c)) return;
            sm.Objects.RebuildObservers(no, c, false);
            if (no.Observers.Contains(c)) Shown++;
        }

        public static void GuestRegister(NetworkObject no, bool off = true)
        {
            // Runs only on a client-only peer. The host and single player leave the object alone.
            if (no == null || !Guest) return;
            try
            {
                Il2CppFishNet.Managing.Client.ClientObjects cs = InstanceFinder.ClientManager.Objects;
                cs.UpdateNetworkBehavioursForSceneObject(no, false);
                cs.AddToSceneObjects(no);
                // By default the copy is hidden once it is registered. Pass false to keep it
                // active.
                if (off) no.gameObject.SetActive(false);
                Registered++;
            }
            catch (Exception e)
            {
                if (Notes.Length < 300) Notes += " [" + no.gameObject.name + ": " + e.Message.Split('\n')[0] + "]";
            }
        }

        public static string Report
        {
            get { return "network copies: guest " + Guest + ", entered in the guest's scene table " + Registered +
                      ", moved into the scene Main " + Moved + ", shown to guests by the host " + Shown + Notes; }
        }
        public static void Clear() { Registered = 0; Moved = 0; Shown = 0; Notes = ""; }
    }
}
