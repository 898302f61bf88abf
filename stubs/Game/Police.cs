// Stand-in for the game's IL2CPP assemblies: the police - stations with their officer pools and
// dispatches, officers on foot patrol along routes and in pursuit of the player - and the law that
// calls them, with the members src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using UnityEngine;

namespace Il2CppScheduleOne.Police
{
    public partial class PoliceOfficer
    {
        public static Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new Il2CppSystem.Collections.Generic.List<PoliceOfficer>();
        public bool AutoDeactivate = true;
        public bool IsActive;
        public PatrolGroup FootPatrolGroup;
        /// <summary>The station that sent the officer out, to whose pool it goes back.</summary>
        public Il2CppScheduleOne.Map.PoliceStation DispatchedFrom;

        public FootPatrolBehaviour FootPatrolBehaviour => GetComponentInChildren<FootPatrolBehaviour>(true);
        public PursuitBehaviour PursuitBehaviour => GetComponentInChildren<PursuitBehaviour>(true);

        public override void Awake()
        {
            base.Awake();
            if (FootPatrolBehaviour == null) gameObject.AddComponent<FootPatrolBehaviour>();
            if (PursuitBehaviour == null) gameObject.AddComponent<PursuitBehaviour>();
            if (!Officers.Contains(this)) Officers.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            FootPatrolGroup = null;
            DispatchedFrom = null;
            // A copy of an officer is on the roster of every station whose pool holds the original.
            foreach (var s in Il2CppScheduleOne.Map.PoliceStation.PoliceStations.ToArray())
                if (s != null && s.OfficerPool != null && s.OfficerPool.Contains(original as PoliceOfficer)) s.OfficerPool.Add(this);
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            Officers.Remove(this);
            FootPatrolGroup?.Members.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>On duty: out of the station and seen.</summary>
        public void Activate()
        {
            IsActive = true;
            if (isInBuilding) ExitBuilding(CurrentBuilding);
            SetVisible(true);
        }

        /// <summary>Off duty: patrol and pursuit left, back in the pool of the station that sent it.</summary>
        public void Deactivate()
        {
            IsActive = false;
            FootPatrolGroup?.Leave(this);
            var p = PursuitBehaviour;
            if (p != null) p.Disable();
            if (DispatchedFrom != null && DispatchedFrom.OfficerPool != null && !DispatchedFrom.OfficerPool.Contains(this))
                DispatchedFrom.OfficerPool.Add(this);
            DispatchedFrom = null;
        }

        /// <summary>Joins the group walking its route, from the route's start point when warpToStartPoint.</summary>
        public void StartFootPatrol(PatrolGroup group, bool warpToStartPoint)
        {
            if (group == null) throw new ArgumentNullException(nameof(group));
            FootPatrolGroup?.Leave(this);
            FootPatrolGroup = group;
            if (!group.Members.Contains(this)) group.Members.Add(this);
            if (warpToStartPoint)
            {
                var wp = group.CurrentWaypointTransform;
                if (wp != null) Movement?.Warp(wp.position);
            }
            FootPatrolBehaviour?.Enable();
        }

        /// <summary>Goes after the player, sent from the station.</summary>
        public void BeginPursuit(Player target, Il2CppScheduleOne.Map.PoliceStation from)
        {
            Activate();
            DispatchedFrom = from;
            FootPatrolGroup?.Leave(this);
            PursuitBehaviour?.Begin(target);
        }
    }

    /// <summary>Officers walking a route together: each waypoint is left once all of them have reached it.</summary>
    public partial class PatrolGroup
    {
        public FootPatrolRoute Route;
        public Il2CppSystem.Collections.Generic.List<NPC> Members = new Il2CppSystem.Collections.Generic.List<NPC>();
        public int CurrentWaypoint;
        readonly HashSet<NPC> arrived = new HashSet<NPC>();

        public PatrolGroup(FootPatrolRoute route)
        {
            Route = route;
            CurrentWaypoint = route != null ? route.StartWaypointIndex : 0;
        }

        public Transform CurrentWaypointTransform =>
            Route != null && Route.Waypoints != null && Route.Waypoints.Length > 0
                ? Route.Waypoints[Mathf.Clamp(CurrentWaypoint, 0, Route.Waypoints.Length - 1)] : null;

        internal void Arrived(NPC member)
        {
            arrived.Add(member);
            if (Members.Any(m => m != null && !arrived.Contains(m))) return;
            arrived.Clear();
            int n = Route != null && Route.Waypoints != null ? Route.Waypoints.Length : 0;
            if (n > 0) CurrentWaypoint = (CurrentWaypoint + 1) % n;
        }

        internal void Leave(PoliceOfficer o)
        {
            Members.Remove(o);
            arrived.Remove(o);
            if (o.FootPatrolGroup == this) o.FootPatrolGroup = null;
            o.FootPatrolBehaviour?.Disable();
        }

        /// <summary>Every member leaves the patrol.</summary>
        public void DisbandGroup()
        {
            foreach (var m in Members.ToArray())
                if (m is PoliceOfficer o) Leave(o);
            Members.Clear();
            arrived.Clear();
        }
    }

    /// <summary>A route of waypoints that officers patrol on foot.</summary>
    public partial class FootPatrolRoute
    {
        public string RouteName = "";
        public Il2CppReferenceArray<Transform> Waypoints = new Il2CppReferenceArray<Transform>(0);
        public int StartWaypointIndex;

        public override void Awake()
        {
            base.Awake();
            UpdateWaypoints();
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Waypoints = NpcClone.Array(Waypoints, original as Component, this);
            base.OnCloned(original);
        }

        /// <summary>Drops missing waypoints; a route left with none takes its own children, in order.</summary>
        public void UpdateWaypoints()
        {
            var list = Waypoints != null ? Waypoints.Where(t => t != null).ToList() : new List<Transform>();
            if (list.Count == 0) foreach (Transform c in transform) list.Add(c);
            Waypoints = list.ToArray();
            if (list.Count > 0) StartWaypointIndex = Mathf.Clamp(StartWaypointIndex, 0, list.Count - 1);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>An officer walking the route of its patrol group.</summary>
    public class FootPatrolBehaviour : BehaviourBase
    {
        public FootPatrolBehaviour() { Name = "Foot Patrol"; Priority = 40; }

        internal override void Tick()
        {
            var o = Npc as PoliceOfficer;
            var g = o != null ? o.FootPatrolGroup : null;
            var wp = g?.CurrentWaypointTransform;
            if (wp == null) { Disable(); return; }
            var mv = o.Movement;
            if (mv == null) return;
            if ((mv.transform.position - wp.position).magnitude <= 1.5f) { if (mv.HasDestination) mv.Stop(); g.Arrived(o); }
            else Follow(wp.position, 1.5f);
        }
    }

    /// <summary>An officer going after a player while the player is wanted; when that ends it stands down.</summary>
    public class PursuitBehaviour : BehaviourBase
    {
        public Player Target;

        public PursuitBehaviour() { Name = "Pursuit"; Priority = 60; }

        public void Begin(Player target)
        {
            Target = target;
            Enable();
        }

        internal override void Tick()
        {
            var o = Npc as PoliceOfficer;
            if (Target == null || Target.CrimeData.CurrentPursuitLevel == PlayerCrimeData.EPursuitLevel.None)
            {
                Target = null;
                Disable();
                o?.Movement?.Stop();
                if (o != null && o.AutoDeactivate) o.Deactivate();
                return;
            }
            Follow(Target.transform.position, 2f);
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public partial class PoliceStation
    {
        public enum EDispatchType { OnFoot }

        public static Il2CppSystem.Collections.Generic.List<PoliceStation> PoliceStations = new Il2CppSystem.Collections.Generic.List<PoliceStation>();
        public Transform SpawnPoint;
        public Il2CppReferenceArray<Il2CppScheduleOne.Vehicles.LandVehicle> PoliceVehicles = new Il2CppReferenceArray<Il2CppScheduleOne.Vehicles.LandVehicle>(0);
        public Il2CppReferenceArray<Transform> VehicleSpawnPoints = new Il2CppReferenceArray<Transform>(0);
        public Il2CppReferenceArray<Transform> PossessedVehicleSpawnPoints = new Il2CppReferenceArray<Transform>(0);
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Vehicles.LandVehicle> deployedVehicles = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Vehicles.LandVehicle>();
        public Il2CppSystem.Collections.Generic.List<PoliceOfficer> OfficerPool = new Il2CppSystem.Collections.Generic.List<PoliceOfficer>();
        public float TimeSinceLastDispatch = float.MaxValue;

        public override void Awake()
        {
            base.Awake();
            if (!PoliceStations.Contains(this)) PoliceStations.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            var o = original as Component;
            SpawnPoint = Il2CppScheduleOne.NPCs.NpcClone.Map(SpawnPoint, o, this);
            VehicleSpawnPoints = Il2CppScheduleOne.NPCs.NpcClone.Array(VehicleSpawnPoints, o, this);
            PossessedVehicleSpawnPoints = Il2CppScheduleOne.NPCs.NpcClone.Array(PossessedVehicleSpawnPoints, o, this);
            // The officers and cruisers stay the original's; the copy's lists are its own.
            OfficerPool = OfficerPool != null ? new Il2CppSystem.Collections.Generic.List<PoliceOfficer>(OfficerPool) : null;
            deployedVehicles = deployedVehicles != null ? new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Vehicles.LandVehicle>(deployedVehicles) : null;
            TimeSinceLastDispatch = float.MaxValue;
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            PoliceStations.Remove(this);
            base.OnDestroyed();
        }

        public override void Update()
        {
            if (TimeSinceLastDispatch < float.MaxValue) TimeSinceLastDispatch += Time.deltaTime;
        }

        /// <summary>The station nearest the point; with none listed, the map's own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PoliceStation GetClosestPoliceStation(Vector3 point)
        {
            PoliceStation best = null;
            float bestD = float.MaxValue;
            foreach (var s in PoliceStations)
            {
                if (s == null) continue;
                float d = (s.transform.position - point).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            if (best != null) return best;
            var map = Il2CppScheduleOne.DevUtilities.Singleton<Map>.Instance;
            return map != null ? map.PoliceStation : null;
        }

        /// <summary>Sends up to the requested number of officers from the pool after the player; they leave the pool.</summary>
        public void Dispatch(int requestedOfficerCount, Player targetPlayer, EDispatchType type, bool beginAsSighted)
        {
            if (targetPlayer == null) throw new ArgumentNullException(nameof(targetPlayer));
            int sent = 0;
            foreach (var o in OfficerPool.ToArray())
            {
                if (sent >= requestedOfficerCount) break;
                if (o == null || !o.IsConscious) continue;
                OfficerPool.Remove(o);
                o.BeginPursuit(targetPlayer, this);
                sent++;
            }
            TimeSinceLastDispatch = 0f;
        }
    }

    /// <summary>The game's map: its regions and the police station.</summary>
    public partial class Map
    {
        public Il2CppReferenceArray<MapRegionData> Regions = new Il2CppReferenceArray<MapRegionData>(0);
        public PoliceStation PoliceStation;

        public MapRegionData GetRegionData(EMapRegion region) => Regions?.FirstOrDefault(r => r != null && r.Region == region);

        public class MapRegionData : Il2CppSystem.Object
        {
            public EMapRegion Region;
            public string Name = "";
            public bool UnlockedByDefault;
            public bool IsUnlocked;
            public Il2CppReferenceArray<Il2CppScheduleOne.Economy.DeliveryLocation> RegionDeliveryLocations = new Il2CppReferenceArray<Il2CppScheduleOne.Economy.DeliveryLocation>(0);
            public Il2CppReferenceArray<NPC> StartingNPCs = new Il2CppReferenceArray<NPC>(0);
        }
    }
}

namespace Il2CppScheduleOne.Law
{
    /// <summary>A crime the police can be called for.</summary>
    public class Crime : Il2CppSystem.Object
    {
        public string CrimeName = "";
    }

    public partial class Vandalism
    {
        public Vandalism() { CrimeName = "Vandalism"; }
    }

    public partial class LawManager
    {
        /// <summary>The police are called on the player for the crime: they are wanted and the nearest station sends officers.</summary>
        public void PoliceCalled(Player target, Crime crime)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            var cd = target.CrimeData;
            if (cd.CurrentPursuitLevel == PlayerCrimeData.EPursuitLevel.None) cd.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.Investigating);
            var station = Il2CppScheduleOne.Map.PoliceStation.GetClosestPoliceStation(target.transform.position);
            station?.Dispatch(Mathf.Max(1, (int)cd.CurrentPursuitLevel), target, Il2CppScheduleOne.Map.PoliceStation.EDispatchType.OnFoot, false);
        }
    }
}
