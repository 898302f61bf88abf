// Stand-in for the game's IL2CPP assemblies: the DevUtilities singletons and the FishNet networking
// the game uses. Here the host is the server and its own only client; a spawn marks the object
// spawned and gives it an id.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppScheduleOne.DevUtilities
{
    static class SceneLookup
    {
        /// <summary>The one live behaviour of the type in a scene, kept until it is destroyed.</summary>
        public static T One<T>(ref T cached) where T : MonoBehaviour
        {
            if (cached == null) cached = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.gameObject.scene.IsValid());
            return cached;
        }
    }

    // A behaviour of which the scene holds one: Instance finds it.
    public partial class Singleton<T> where T : Singleton<T>
    {
        static T cached;
        public static T Instance => SceneLookup.One(ref cached);
        public static bool InstanceExists => Instance != null;
    }

    public partial class PersistentSingleton<T> where T : PersistentSingleton<T> { }

    public partial class NetworkSingleton<T> where T : NetworkSingleton<T>
    {
        static T cached;
        public static T Instance => SceneLookup.One(ref cached);
        public static bool InstanceExists => Instance != null;
    }

    // The local player's own parts.
    public partial class PlayerSingleton<T> where T : PlayerSingleton<T>
    {
        static T cached;
        public static T Instance => SceneLookup.One(ref cached);
        public static bool InstanceExists => Instance != null;
    }
}

namespace Il2CppFishNet
{
    public static partial class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager => Managing.NetworkManager.Current;
        public static Managing.Server.ServerManager ServerManager => NetworkManager?.ServerManager;
        public static Managing.Client.ClientManager ClientManager => NetworkManager?.ClientManager;
        public static bool IsServer => NetworkManager != null && NetworkManager.ServerManager.Started;
        public static bool IsClient => NetworkManager != null && NetworkManager.ClientManager.Started;
        public static bool IsHost => IsServer && IsClient;
        public static bool IsClientOnly => IsClient && !IsServer;
        public static bool IsServerOnly => IsServer && !IsClient;
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public readonly Object.PrefabObjects SpawnablePrefabs = new Object.PrefabObjects();
        public static NetworkManager Current => FindObjectOfType<NetworkManager>();
        public Server.ServerManager ServerManager => GetComponent<Server.ServerManager>() ?? gameObject.AddComponent<Server.ServerManager>();
        public Client.ClientManager ClientManager => GetComponent<Client.ClientManager>() ?? gameObject.AddComponent<Client.ClientManager>();
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public partial class ServerManager
    {
        /// <summary>
        /// In this stub the server counts as started as soon as the component exists. In FishNet,
        /// Started becomes true only once the server's transport has started.
        /// </summary>
        public bool Started = true;
        int nextId = 1;
        public readonly ServerObjects Objects = new ServerObjects();
        public Il2CppSystem.Collections.Generic.Dictionary<int, Connection.NetworkConnection> Clients = new Il2CppSystem.Collections.Generic.Dictionary<int, Connection.NetworkConnection>();

        public void Spawn(GameObject go) => Spawn(go, null, default);
        public void Spawn(GameObject go, Connection.NetworkConnection owner) => Spawn(go, owner, default);
        /// <summary>
        /// This stub ignores the scene argument. FishNet moves the spawned object into the scene it
        /// is given.
        /// </summary>
        public void Spawn(GameObject go, Connection.NetworkConnection owner, Scene scene)
        {
            var no = go.GetComponent<Object.NetworkObject>() ?? throw new ArgumentException("Object " + go.name + " has no NetworkObject.");
            Spawn(no, owner);
        }
        public void Spawn(Object.NetworkObject no, Connection.NetworkConnection owner = null)
        {
            if (no.IsSpawned) return;
            // Object ids here count up from 1 and are never handed back. FishNet reuses the ids of
            // despawned objects.
            no.ObjectId = nextId++;
            no.Owner = owner;
            no.IsSpawned = no.IsServerInitialized = true;
            no.IsClientInitialized = InstanceFinder.IsClient;
            foreach (var c in Clients.Values) no.Observers.Add(c);
            foreach (var b in no.GetComponentsInChildren<Object.NetworkBehaviour>(true)) b.OnSpawned();
        }
        /// <summary>
        /// This stub only clears the spawn flags and leaves the object in place. By default,
        /// FishNet destroys an object when it is despawned.
        /// </summary>
        public void Despawn(GameObject go) { var no = go.GetComponent<Object.NetworkObject>(); if (no != null) no.IsSpawned = no.IsServerInitialized = no.IsClientInitialized = false; }
    }

    public class ServerObjects
    {
        /// <summary>
        /// Here a connection is only ever added, and no observer conditions are checked. FishNet
        /// rebuilds the set from the object's conditions and can drop connections from it.
        /// </summary>
        public void RebuildObservers(Object.NetworkObject no, Connection.NetworkConnection c, bool timed) { if (no.IsSpawned && c != null && c.Authenticated) no.Observers.Add(c); }
    }
}

namespace Il2CppFishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        public bool Started = true;
        public Connection.NetworkConnection Connection;
        public readonly ClientObjects Objects = new ClientObjects();
    }

    public partial class ClientObjects
    {
        public readonly List<Object.NetworkObject> SceneObjects = new List<Object.NetworkObject>();
        public void UpdateNetworkBehavioursForSceneObject(Object.NetworkObject no, bool server) { byte c = 0; no.UpdateNetworkBehaviours(null, ref c); }
        public void AddToSceneObjects(Object.NetworkObject no) { if (!SceneObjects.Contains(no)) SceneObjects.Add(no); }
    }
}

namespace Il2CppFishNet.Connection
{
    public partial class NetworkConnection
    {
        public int ClientId;
        public bool IsLocalClient;
        /// <summary>
        /// Connections in this stub count as authenticated from the moment they are created. In
        /// FishNet, a connection is authenticated only once authentication completes.
        /// </summary>
        public bool Authenticated = true;
        public Object.NetworkObject FirstObject;
        public readonly HashSet<Object.NetworkObject> Objects = new HashSet<Object.NetworkObject>();
    }
}

namespace Il2CppFishNet.Object
{
    public partial class NetworkObject
    {
        public int ObjectId = -1;
        public ulong SceneId;
        public ushort PrefabId = ushort.MaxValue;
        public bool IsSpawned, IsServerInitialized, IsClientInitialized;
        public bool IsSceneObject => SceneId != 0;
        public bool IsNested => transform.parent != null && transform.parent.GetComponentInParent<NetworkObject>() != null;
        public bool IsNetworked = true;
        public Il2CppFishNet.Connection.NetworkConnection Owner;
        public readonly HashSet<Il2CppFishNet.Connection.NetworkConnection> Observers = new HashSet<Il2CppFishNet.Connection.NetworkConnection>();
        public NetworkBehaviour[] NetworkBehaviours = new NetworkBehaviour[0];
        /// <summary>
        /// An object with no owner counts as owned by the local side here. In FishNet, IsOwner is
        /// false when no client owns the object.
        /// </summary>
        public bool IsOwner => Owner == null || Owner.IsLocalClient;

        /// <summary>Collects this object's network behaviours and gives each its index.</summary>
        public void UpdateNetworkBehaviours(NetworkObject parent, ref byte count)
        {
            NetworkBehaviours = GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.GetComponentInParent<NetworkObject>() == this).ToArray();
            for (int i = 0; i < NetworkBehaviours.Length; i++) NetworkBehaviours[i].ComponentIndex = (byte)i;
            count += (byte)NetworkBehaviours.Length;
        }
    }

    /// <summary>The prefabs the network can spawn by id.</summary>
    public class PrefabObjects
    {
        public readonly System.Collections.Generic.List<NetworkObject> Prefabs = new System.Collections.Generic.List<NetworkObject>();
        public int GetObjectCount() => Prefabs.Count;
        public NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < Prefabs.Count ? Prefabs[id] : null;
    }

    public partial class NetworkBehaviour
    {
        public byte ComponentIndex;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkObject _networkObjectCache => NetworkObject;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => InstanceFinder.IsServer;
        public bool IsServerInitialized => IsServer && IsSpawned;
        public bool IsClient => InstanceFinder.IsClient;
        public bool IsHost => InstanceFinder.IsHost;
        public bool IsOwner => NetworkObject == null || NetworkObject.IsOwner;
        public Il2CppFishNet.Connection.NetworkConnection Owner => NetworkObject?.Owner;
        /// <summary>What the networking calls once the object is spawned; stand-ins override it.</summary>
        public virtual void OnSpawned() { }
    }
}

namespace Il2CppFishNet.Transporting
{
    public partial class Transport { }
}
