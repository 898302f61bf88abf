// Stand-in for the game's IL2CPP assemblies: its NPCs - who they are (their data, id and names), the
// registry they join when they wake, their health, their walking on the navmesh, the behaviours that
// drive them, and the buildings they go into - with the members src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Map;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown }
}

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>Copies, for the stand-ins' OnCloned: the counterpart in a copy of an object in the original's own subtree.</summary>
    internal static class NpcClone
    {
        internal static T Map<T>(T c, Component original, Component copy) where T : Component
        {
            if (c == null || original == null || copy == null) return c;
            var path = new List<int>();
            var t = c.transform;
            while (t != null && t != original.transform) { path.Add(t.GetSiblingIndex()); t = t.parent; }
            // Outside the copied subtree: the copy points at the same object.
            if (t == null) return c;
            var ct = copy.transform;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] >= ct.childCount) return c;
                ct = ct.GetChild(path[i]);
            }
            int idx = System.Array.IndexOf(c.gameObject.GetComponents<T>(), c);
            var theirs = ct.gameObject.GetComponents<T>();
            return idx >= 0 && idx < theirs.Length ? theirs[idx] : c;
        }

        internal static GameObject Map(GameObject g, Component original, Component copy) =>
            g == null ? null : Map(g.transform, original, copy).gameObject;

        internal static Il2CppReferenceArray<T> Array<T>(Il2CppReferenceArray<T> a, Component original, Component copy) where T : Component
        {
            if (a == null) return null;
            var r = new Il2CppReferenceArray<T>(a.Length);
            for (int i = 0; i < a.Length; i++) r[i] = Map(a[i], original, copy);
            return r;
        }

        internal static Il2CppReferenceArray<GameObject> Array(Il2CppReferenceArray<GameObject> a, Component original, Component copy)
        {
            if (a == null) return null;
            var r = new Il2CppReferenceArray<GameObject>(a.Length);
            for (int i = 0; i < a.Length; i++) r[i] = Map(a[i], original, copy);
            return r;
        }

        internal static Il2CppSystem.Collections.Generic.List<T> List<T>(Il2CppSystem.Collections.Generic.List<T> l, Component original, Component copy) where T : Component
        {
            if (l == null) return null;
            var r = new Il2CppSystem.Collections.Generic.List<T>();
            foreach (var c in l) r.Add(Map(c, original, copy));
            return r;
        }

        /// <summary>A GUID given as text, or none when the text is empty or no GUID.</summary>
        internal static bool TryGuid(string s, out Il2CppSystem.Guid g)
        {
            g = default;
            if (string.IsNullOrEmpty(s) || !System.Guid.TryParse(s, out _)) return false;
            g = Il2CppSystem.Guid.Parse(s);
            return true;
        }
    }

    /// <summary>The game's registry of NPCs: every NPC joins it when it wakes and leaves it when destroyed.</summary>
    public partial class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new Il2CppSystem.Collections.Generic.List<NPC>();

        public static NPC GetNPC(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var n in NPCRegistry)
                if (n != null && n.ID == id) return n;
            return null;
        }
    }

    public partial class NPC
    {
        // Who the NPC is lives in its data when it has some; without data it is kept here.
        string id = "", firstName = "", lastName = "";
        public Framework.BaseNPCDataObject _defaultNPCData;
        public Framework.NPCData NPCData => _defaultNPCData != null ? _defaultNPCData.GetOriginalData() : null;
        Framework.NPCData.BasicInfoData Info => NPCData?.BasicInfo;

        public string ID { get => Info != null ? Info.ID : id; set { if (Info != null) Info.ID = value; else id = value; } }
        public string FirstName { get => Info != null ? Info.FirstName : firstName; set { if (Info != null) Info.FirstName = value; else firstName = value; } }
        public string LastName { get => Info != null ? Info.LastName : lastName; set { if (Info != null) Info.LastName = value; else lastName = value; } }
        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;

        public string BakedGUID = "";
        public Il2CppSystem.Guid GUID { get; protected set; }
        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;

        public EMapRegion Region;

        // The NPC's parts, found among its own components when it wakes.
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public NPCMovement Movement;
        public NPCHealth Health;
        public Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour Behaviour;
        public NPCAwareness Awareness;
        public NPCResponses Responses;
        public NPCInventory Inventory;
        public Il2CppScheduleOne.Dialogue.DialogueHandler DialogueHandler;
        public Il2CppScheduleOne.VoiceOver.VOEmitter VoiceOverEmitter;
        public Il2CppScheduleOne.Messaging.MSGConversation MSGConversation;
        public Relation.NPCRelationData RelationData = new Relation.NPCRelationData();

        public bool isVisible = true;
        public NPCEnterableBuilding CurrentBuilding;
        public bool isInBuilding => CurrentBuilding != null;
        public bool IsInVehicle;
        public bool IsPanicked;
        public bool IsConscious => Health == null || (!Health.IsDead && !Health.IsKnockedOut);

        public override void Awake()
        {
            base.Awake();
            // Parts that no field names yet are the NPC's own components.
            if (Avatar == null) Avatar = GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.Avatar>(true);
            if (Movement == null) Movement = GetComponentInChildren<NPCMovement>(true);
            if (Health == null) Health = GetComponentInChildren<NPCHealth>(true);
            if (Behaviour == null) Behaviour = GetComponentInChildren<Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour>(true);
            if (Awareness == null) Awareness = GetComponentInChildren<NPCAwareness>(true);
            if (Responses == null) Responses = GetComponentInChildren<NPCResponses>(true);
            if (Inventory == null) Inventory = GetComponentInChildren<NPCInventory>(true);
            if (DialogueHandler == null) DialogueHandler = GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueHandler>(true);
            if (VoiceOverEmitter == null) VoiceOverEmitter = GetComponentInChildren<Il2CppScheduleOne.VoiceOver.VOEmitter>(true);
            if (RelationData == null) RelationData = new Relation.NPCRelationData();
            // An NPC walks, can be hurt and has behaviours; the parts it lacks are added.
            if (Movement == null)
            {
                if (GetComponentInChildren<NavMeshAgent>(true) == null) gameObject.AddComponent<NavMeshAgent>();
                Movement = gameObject.AddComponent<NPCMovement>();
            }
            if (Health == null) Health = gameObject.AddComponent<NPCHealth>();
            if (Behaviour == null) Behaviour = gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour>();
            if (NpcClone.TryGuid(BakedGUID, out var g)) GUID = g;
            if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            // A copy has relations of its own, and is in no building until it goes into one.
            RelationData = RelationData?.Copy() ?? new Relation.NPCRelationData();
            CurrentBuilding = null;
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            NPCManager.NPCRegistry.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>Shows or hides the NPC's body.</summary>
        public void SetVisible(bool visible, bool network = false)
        {
            isVisible = visible;
            if (Avatar != null && Avatar.gameObject != gameObject) Avatar.gameObject.SetActive(visible);
        }

        /// <summary>Goes into the building with the given GUID through one of its doors: the NPC is inside and unseen.</summary>
        public void EnterBuilding(Il2CppFishNet.Connection.NetworkConnection conn, string buildingGUID, int doorIndex)
        {
            var b = NPCEnterableBuilding.Find(buildingGUID);
            if (b == null) throw new ArgumentException("No building with GUID " + buildingGUID);
            EnterBuilding(b, doorIndex);
        }

        internal void EnterBuilding(NPCEnterableBuilding b, int doorIndex)
        {
            if (b == null) return;
            if (CurrentBuilding != null && CurrentBuilding != b) ExitBuilding(CurrentBuilding);
            if (Movement != null) Movement.Stop();
            CurrentBuilding = b;
            b.NPCEntered(this);
            SetVisible(false);
        }

        /// <summary>Comes out of the building at its first door's access point and is seen again.</summary>
        public void ExitBuilding(NPCEnterableBuilding building)
        {
            var b = building ?? CurrentBuilding;
            if (b == null || b != CurrentBuilding) return;
            CurrentBuilding = null;
            b.NPCExited(this);
            var door = b.Doors != null && b.Doors.Length > 0 ? b.Doors[0] : null;
            if (door != null && Movement != null)
                Movement.Warp(door.AccessPoint != null ? door.AccessPoint.position : door.transform.position);
            SetVisible(true);
        }

        public void SetPanicked_Server() => IsPanicked = true;
        public void RemovePanicked() => IsPanicked = false;
    }

    /// <summary>What the NPC notices of the world around it.</summary>
    public class NPCAwareness : MonoBehaviour { }

    /// <summary>How the NPC answers what happens to it.</summary>
    public class NPCResponses : MonoBehaviour { }

    /// <summary>What the NPC carries.</summary>
    public class NPCInventory : MonoBehaviour
    {
        public readonly List<Il2CppScheduleOne.ItemFramework.ItemInstance> Items = new List<Il2CppScheduleOne.ItemFramework.ItemInstance>();
    }

    public partial class NPCHealth
    {
        public float MaxHealth = 100f;
        public float Health = 100f;
        public bool IsDead, IsKnockedOut;
        public bool _canRevive = true;

        NPC Npc => GetComponentInParent<NPC>(true);

        /// <summary>Takes the damage off the health; at nothing left the NPC dies, or is knocked out by a blow that is not lethal.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead) return;
            Health = Mathf.Clamp(Health - damage, 0f, MaxHealth);
            if (Health > 0f) return;
            if (isLethal) Die();
            else KnockOut();
        }

        public void KnockOut()
        {
            if (IsDead) return;
            Health = 0f;
            IsKnockedOut = true;
            Npc?.Movement?.Stop();
        }

        public void Die()
        {
            Health = 0f;
            IsDead = true;
            IsKnockedOut = false;
            Npc?.Movement?.Stop();
        }

        /// <summary>Back to full health and on their feet, unless dead and not to be revived.</summary>
        public void Revive()
        {
            if (IsDead && !_canRevive) return;
            IsDead = IsKnockedOut = false;
            Health = MaxHealth;
        }

        /// <summary>Heals a living NPC to full.</summary>
        public void RestoreHealth()
        {
            if (IsDead) return;
            IsKnockedOut = false;
            Health = MaxHealth;
        }
    }

    /// <summary>Scales the NPC's walking speed.</summary>
    public class NPCSpeedController : MonoBehaviour
    {
        public float SpeedMultiplier = 1f;
        public void SetSpeedMultiplier(float multiplier) => SpeedMultiplier = multiplier;
    }

    /// <summary>
    /// Walking: a destination is handed to the NPC's navmesh agent, which the engine steps each frame;
    /// on arrival (or when the walk ends otherwise) the walk's callback hears how it went.
    /// </summary>
    public partial class NPCMovement
    {
        public float WalkSpeed = 1.8f;
        public NPCSpeedController SpeedController;
        Vector3 target;
        bool walking;
        float threshold;
        Il2CppSystem.Action<WalkResult> callback;

        public NavMeshAgent Agent => GetComponentInChildren<NavMeshAgent>(true);
        public Vector3 CurrentDestination => target;
        public bool HasDestination => walking;
        public bool IsMoving => walking && Agent != null && Agent.velocity.sqrMagnitude > 1e-6f;

        public override void Awake()
        {
            base.Awake();
            if (SpeedController == null) SpeedController = GetComponent<NPCSpeedController>() ?? gameObject.AddComponent<NPCSpeedController>();
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            // A copy is not on its original's walk.
            walking = false;
            callback = null;
            base.OnCloned(original);
        }

        public void SetDestination(Vector3 pos) => SetDestination(pos, null, true, 1f);

        /// <summary>Walks to the point; the callback hears Success on arrival, or why the walk ended otherwise.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDestination(Vector3 pos, Il2CppSystem.Action<WalkResult> callback, bool interruptExistingCallback, float successThreshold)
        {
            if (walking && interruptExistingCallback) End(WalkResult.Interrupted);
            var agent = Agent;
            target = pos;
            threshold = Mathf.Max(successThreshold, 0.1f);
            this.callback = callback;
            var npc = GetComponentInParent<NPC>(true);
            if (agent == null || !agent.isActiveAndEnabled || (npc != null && (!npc.IsConscious || npc.isInBuilding)))
            {
                walking = true;
                End(WalkResult.Failed);
                return;
            }
            walking = true;
            agent.speed = WalkSpeed * (SpeedController != null ? SpeedController.SpeedMultiplier : 1f);
            agent.SetDestination(pos);
        }

        public bool CanGetTo(Vector3 position, float proximityReq = 1f)
        {
            if (!NavMesh.SamplePosition(position, out var hit, proximityReq, NavMesh.AllAreas)) return false;
            var path = new NavMeshPath();
            return NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>Puts the NPC at the point at once; a walk under way carries on from there.</summary>
        public void Warp(Vector3 position)
        {
            var agent = Agent;
            if (agent != null) agent.Warp(position);
            transform.position = position;
            if (walking && agent != null && agent.isActiveAndEnabled) agent.SetDestination(target);
        }

        public void FaceDirection(Vector3 forward, float lerpTime = 0.5f)
        {
            forward.y = 0f;
            if (forward.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(forward.normalized);
        }

        /// <summary>Stops where it stands; a walk under way ends as Stopped.</summary>
        public void Stop()
        {
            var agent = Agent;
            if (agent != null) agent.ResetPath();
            if (walking) End(WalkResult.Stopped);
        }

        void End(WalkResult result)
        {
            walking = false;
            var cb = callback;
            callback = null;
            cb?.Invoke(result);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            if (!walking) return;
            var agent = Agent;
            if (agent == null || !agent.isActiveAndEnabled) { End(WalkResult.Failed); return; }
            agent.speed = WalkSpeed * (SpeedController != null ? SpeedController.SpeedMultiplier : 1f);
            var d = agent.transform.position - target;
            if (d.magnitude <= Mathf.Max(threshold, agent.stoppingDistance + 0.06f))
            {
                agent.ResetPath();
                End(WalkResult.Success);
            }
        }
    }

    /// <summary>Where two NPCs meet to talk: a stand point for each of them.</summary>
    public partial class ConversationLocation
    {
        public Il2CppReferenceArray<Transform> StandPoints = new Il2CppReferenceArray<Transform>(0);
        public Il2CppSystem.Collections.Generic.List<NPC> NPCs = new Il2CppSystem.Collections.Generic.List<NPC>();
        readonly HashSet<NPC> present = new HashSet<NPC>();

        public Transform GetStandPoint(NPC npc)
        {
            int i = NPCs != null ? NPCs.IndexOf(npc) : -1;
            if (StandPoints == null || StandPoints.Length == 0) return transform;
            return StandPoints[Mathf.Clamp(i, 0, StandPoints.Length - 1)];
        }

        public void SetNPCReady(NPC npc, bool ready) { if (ready) present.Add(npc); else present.Remove(npc); }
        /// <summary>Everyone of the conversation is at their stand point.</summary>
        public bool EveryoneReady => NPCs != null && NPCs.Count > 0 && NPCs.All(n => n != null && present.Contains(n));

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            var o = original as Component;
            StandPoints = NpcClone.Array(StandPoints, o, this);
            NPCs = NPCs != null ? new Il2CppSystem.Collections.Generic.List<NPC>(NPCs) : null;
            base.OnCloned(original);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    /// <summary>Whom the NPC knows, and whether the player has met them.</summary>
    public partial class NPCRelationData
    {
        public float RelationDelta;
        public bool Unlocked;
        public Il2CppSystem.Collections.Generic.List<NPC> Connections = new Il2CppSystem.Collections.Generic.List<NPC>();

        public void Unlock() => Unlocked = true;

        internal NPCRelationData Copy() => new NPCRelationData
        {
            RelationDelta = RelationDelta,
            Unlocked = Unlocked,
            Connections = Connections != null ? new Il2CppSystem.Collections.Generic.List<NPC>(Connections) : null
        };
    }
}

namespace Il2CppScheduleOne.Messaging
{
    /// <summary>The NPC's thread of text messages with the player.</summary>
    public class MSGConversation : Il2CppSystem.Object
    {
        public string contactName = "";
        public readonly List<string> messageHistory = new List<string>();
    }
}

namespace Il2CppScheduleOne.NPCs.Framework
{
    /// <summary>The data asset an NPC is made from; a copy of the asset has its own copy of the data.</summary>
    public partial class BaseNPCDataObject
    {
        public NPCData Data;

        public NPCData GetOriginalData() => Data;

        /// <summary>Makes sure every part of the data is there.</summary>
        public void Initialize()
        {
            if (Data == null) Data = new NPCData();
            Data.Fill();
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Data = Data?.Copy();
            base.OnCloned(original);
        }
    }

    public partial class NPCData
    {
        public BasicInfoData BasicInfo = new BasicInfoData();
        public AppearanceData Appearance = new AppearanceData();
        public VoiceData Voice = new VoiceData();
        public MessagingData Messaging = new MessagingData();
        public RelationshipData Relationship = new RelationshipData();
        public BehaviourData Behaviour = new BehaviourData();
        public MovementData Movement = new MovementData();

        internal void Fill()
        {
            BasicInfo ??= new BasicInfoData(); Appearance ??= new AppearanceData(); Voice ??= new VoiceData();
            Messaging ??= new MessagingData(); Relationship ??= new RelationshipData();
            Behaviour ??= new BehaviourData(); Movement ??= new MovementData();
        }

        /// <summary>A copy with parts of its own.</summary>
        internal virtual NPCData Copy()
        {
            var c = (NPCData)MemberwiseClone();
            c.BasicInfo = (BasicInfoData)BasicInfo?.Clone(); c.Appearance = (AppearanceData)Appearance?.Clone();
            c.Voice = (VoiceData)Voice?.Clone(); c.Messaging = (MessagingData)Messaging?.Clone();
            c.Relationship = (RelationshipData)Relationship?.Clone(); c.Behaviour = (BehaviourData)Behaviour?.Clone();
            c.Movement = (MovementData)Movement?.Clone();
            return c;
        }

        public class Part : Il2CppSystem.Object { internal object Clone() => MemberwiseClone(); }
        public class BasicInfoData : Part { public string ID = "", FirstName = "", LastName = ""; public bool HasLastName = true; }
        public class AppearanceData : Part
        {
            public Il2CppScheduleOne.Core.Avatar.NakedAppearanceObject DefaultAppearance;
            public Il2CppScheduleOne.Core.Avatar.Outfit DefaultOutfit;
            public Texture2D Impostor;
            public Sprite Mugshot;
        }
        public class VoiceData : Part { public Il2CppScheduleOne.VoiceOver.VODatabase VoiceDatabase; public float VoicePitch = 1f; }
        public class MessagingData : Part { public bool IsKnownByDefault, CreateConversationOnStart; }
        public class RelationshipData : Part { public float DefaultRelationshipValue; }
        public class BehaviourData : Part { public bool CanCallPolice = true; public float DefaultAggression; }
        public class MovementData : Part { public float WalkSpeed = 1.8f; public bool CanOpenDoors = true; }
    }

    public partial class DealerNPCData
    {
        public string HomeName = "";
        public float SigningFee;
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>A building NPCs go into through its doors; known by its GUID.</summary>
    public partial class NPCEnterableBuilding
    {
        static readonly List<NPCEnterableBuilding> all = new List<NPCEnterableBuilding>();
        public string BuildingName = "";
        public string BakedGUID = "";
        public Il2CppSystem.Guid GUID { get; protected set; }
        bool hasGuid;
        public Il2CppReferenceArray<Il2CppScheduleOne.Doors.StaticDoor> Doors = new Il2CppReferenceArray<Il2CppScheduleOne.Doors.StaticDoor>(0);
        public readonly List<Il2CppScheduleOne.NPCs.NPC> Occupants = new List<Il2CppScheduleOne.NPCs.NPC>();

        public void SetGUID(Il2CppSystem.Guid guid) { GUID = guid; hasGuid = true; }

        public override void Awake()
        {
            base.Awake();
            if (!hasGuid && Il2CppScheduleOne.NPCs.NpcClone.TryGuid(BakedGUID, out var g)) SetGUID(g);
            if (!all.Contains(this)) all.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Doors = Il2CppScheduleOne.NPCs.NpcClone.Array(Doors, original as Component, this);
            hasGuid = false;
            GUID = default;
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            all.Remove(this);
            base.OnDestroyed();
        }

        internal static NPCEnterableBuilding Find(string guid) =>
            all.FirstOrDefault(b => Alive(b) && b.hasGuid && string.Equals(b.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase));

        internal void NPCEntered(Il2CppScheduleOne.NPCs.NPC npc) { if (!Occupants.Contains(npc)) Occupants.Add(npc); }
        internal void NPCExited(Il2CppScheduleOne.NPCs.NPC npc) => Occupants.Remove(npc);
    }
}

namespace Il2CppScheduleOne.Doors
{
    public partial class StaticDoor
    {
        public Transform AccessPoint;
        public Il2CppScheduleOne.Map.NPCEnterableBuilding Building;
        public bool Usable = true;
        public bool CanKnock;
    }

    public partial class DealerStaticDoor
    {
        public Il2CppScheduleOne.Economy.Dealer Dealer;
    }
}
