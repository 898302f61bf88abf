// Stand-in for the game's IL2CPP assemblies: what drives an NPC - its behaviours (following its
// schedule, fighting, a police officer's patrol and pursuit), its daily schedule of actions run by
// the game clock, and the small things it does with its hands - with the members src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Map;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>
    /// The NPC's behaviours: the enabled one of the highest priority is the active one and is run each
    /// frame while this component is enabled.
    /// </summary>
    public class NPCBehaviour : MonoBehaviour
    {
        BehaviourBase current;

        public NPC Npc => GetComponentInParent<NPC>(true);
        public IEnumerable<BehaviourBase> Behaviours => (Npc != null ? (Component)Npc : this).GetComponentsInChildren<BehaviourBase>(true);
        public BehaviourBase activeBehaviour =>
            Behaviours.Where(b => b.Enabled).OrderByDescending(b => b.Priority).FirstOrDefault();
        public CombatBehaviour CombatBehaviour => Behaviours.OfType<CombatBehaviour>().FirstOrDefault();
        public FollowScheduleBehaviour FollowScheduleBehaviour => Behaviours.OfType<FollowScheduleBehaviour>().FirstOrDefault();

        public override void Awake()
        {
            base.Awake();
            // Every NPC can follow its schedule and fight.
            if (!Behaviours.OfType<FollowScheduleBehaviour>().Any()) gameObject.AddComponent<FollowScheduleBehaviour>();
            if (!Behaviours.OfType<CombatBehaviour>().Any()) gameObject.AddComponent<CombatBehaviour>();
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            current = null;
            base.OnCloned(original);
        }

        public override void Update()
        {
            var npc = Npc;
            if (npc != null && !npc.IsConscious) return;
            var a = activeBehaviour;
            if (a != current)
            {
                current?.End();
                current = a;
                a?.Begin();
            }
            a?.Tick();
        }
    }

    /// <summary>One thing an NPC can be doing, with its name and priority among the others.</summary>
    public abstract class BehaviourBase : MonoBehaviour
    {
        public string Name = "";
        public int Priority;
        public bool Enabled;

        public NPC Npc => GetComponentInParent<NPC>(true);

        public virtual void Enable() => Enabled = true;
        public virtual void Disable() => Enabled = false;
        internal virtual void Begin() { }
        internal virtual void End() { }
        internal virtual void Tick() { }

        /// <summary>Walks toward a point, asking again only when it has stopped or the point moved.</summary>
        protected void Follow(Vector3 p, float near)
        {
            var mv = Npc?.Movement;
            if (mv == null) return;
            if ((mv.transform.position - p).magnitude <= near) { if (mv.HasDestination) mv.Stop(); return; }
            if (!mv.HasDestination || (mv.CurrentDestination - p).magnitude > 1f) mv.SetDestination(p);
        }
    }

    /// <summary>Doing what the schedule says: always there, below everything else.</summary>
    public class FollowScheduleBehaviour : BehaviourBase
    {
        public FollowScheduleBehaviour() { Name = "Follow Schedule"; Priority = 0; Enabled = true; }
    }

    /// <summary>Fighting a target: closing in and hitting it.</summary>
    public class CombatBehaviour : BehaviourBase
    {
        public Il2CppFishNet.Object.NetworkObject Target;
        public float HitDamage = 10f, HitInterval = 1f, HitRange = 1.6f;
        float nextHit;

        public CombatBehaviour() { Name = "Combat"; Priority = 80; }

        public void SetTargetAndEnable_Server(Il2CppFishNet.Object.NetworkObject target)
        {
            Target = target;
            Enable();
        }

        public void Deactivate()
        {
            Disable();
            Target = null;
            Npc?.Movement?.Stop();
        }

        internal override void Tick()
        {
            if (Target == null) { Deactivate(); return; }
            var player = Target.GetComponent<Il2CppScheduleOne.PlayerScripts.Player>();
            var npc = Target.GetComponent<NPC>();
            if ((player != null && !player.Health.IsAlive) || (npc != null && !npc.IsConscious)) { Deactivate(); return; }
            var p = Target.transform.position;
            Follow(p, HitRange * 0.8f);
            if ((transform.position - p).magnitude > HitRange || Time.time < nextHit) return;
            nextHit = Time.time + HitInterval;
            if (player != null) player.Health.TakeDamage(HitDamage);
            else npc?.Health?.TakeDamage(HitDamage, false);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    /// <summary>
    /// The NPC's day: while the schedule is on and the NPC follows it, the action due at the game
    /// clock's time is the active one; when another falls due, the one before ends.
    /// </summary>
    public partial class NPCScheduleManager
    {
        public Il2CppSystem.Collections.Generic.List<NPCAction> ActionList = new Il2CppSystem.Collections.Generic.List<NPCAction>();
        public NPCAction ActiveAction;
        public bool ScheduleEnabled = true;
        public bool CurfewModeEnabled;
        public Il2CppReferenceArray<GameObject> EnabledDuringCurfew = new Il2CppReferenceArray<GameObject>(0);
        public Il2CppReferenceArray<GameObject> EnabledDuringNoCurfew = new Il2CppReferenceArray<GameObject>(0);

        public NPC Npc => GetComponentInParent<NPC>(true);

        /// <summary>The game clock as hhmm, or -1 with no clock.</summary>
        internal static int Now()
        {
            var tm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
            return tm != null ? tm.CurrentTime : -1;
        }

        internal static int Minutes(int hhmm) => hhmm / 100 * 60 + hhmm % 100;

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            var o = original as Component;
            ActionList = NpcClone.List(ActionList, o, this);
            ActiveAction = null;
            EnabledDuringCurfew = NpcClone.Array(EnabledDuringCurfew, o, this);
            EnabledDuringNoCurfew = NpcClone.Array(EnabledDuringNoCurfew, o, this);
            base.OnCloned(original);
        }

        public void EnableSchedule() => ScheduleEnabled = true;

        public void DisableSchedule()
        {
            ScheduleEnabled = false;
            if (ActiveAction != null) { var a = ActiveAction; ActiveAction = null; a.Interrupt(); }
        }

        /// <summary>Applies the schedule afresh: the action under way ends and the one due now starts, as if joined late.</summary>
        public void EnforceState(bool initial = false)
        {
            if (ActiveAction != null) { var a = ActiveAction; ActiveAction = null; a.End(); }
            if (!Following()) return;
            var due = Due(Now());
            if (due == null) return;
            ActiveAction = due;
            due.Begin(true);
        }

        /// <summary>Curfew switches on the objects meant for it and off those meant for ordinary nights.</summary>
        public void SetCurfewModeEnabled(bool enabled)
        {
            CurfewModeEnabled = enabled;
            if (EnabledDuringCurfew != null) foreach (var g in EnabledDuringCurfew) if (g != null) g.SetActive(enabled);
            if (EnabledDuringNoCurfew != null) foreach (var g in EnabledDuringNoCurfew) if (g != null) g.SetActive(!enabled);
        }

        /// <summary>The action due at the time: of those whose time it is, the one of the highest priority.</summary>
        public NPCAction Due(int hhmm)
        {
            if (hhmm < 0 || ActionList == null) return null;
            NPCAction best = null;
            foreach (var a in ActionList)
            {
                if (a == null || !a.gameObject.activeInHierarchy || !a.IsDueAt(hhmm)) continue;
                if (best == null || a.Priority > best.Priority) best = a;
            }
            return best;
        }

        bool Following()
        {
            var npc = Npc;
            if (!ScheduleEnabled || npc == null || !npc.IsConscious) return false;
            var b = npc.Behaviour;
            return b == null || (b.enabled && b.activeBehaviour is Il2CppScheduleOne.NPCs.Behaviour.FollowScheduleBehaviour);
        }

        public override void Update()
        {
            if (!Following())
            {
                // Something else has the NPC: the action under way is cut short.
                if (ActiveAction != null) { var a = ActiveAction; ActiveAction = null; a.Interrupt(); }
                return;
            }
            var due = Due(Now());
            if (due != ActiveAction)
            {
                var was = ActiveAction;
                ActiveAction = due;
                was?.End();
                due?.Begin(Late(due, Now()));
            }
            ActiveAction?.ActiveUpdate();
        }

        // An action begun more than a minute after its start was skipped to (the clock was set
        // past it), not reached.
        static bool Late(NPCAction a, int now)
        {
            static int Minutes(int hhmm) => hhmm / 100 * 60 + hhmm % 100;
            return ((Minutes(now) - Minutes(a.StartTime)) % 1440 + 1440) % 1440 > 1;
        }
    }

    /// <summary>One entry of an NPC's schedule, starting at an hhmm time.</summary>
    public partial class NPCAction
    {
        public int StartTime;
        public int Priority;
        public NPC npc;
        public NPCScheduleManager schedule;
        public bool IsActive;

        protected NPC Npc => npc != null ? npc : GetComponentInParent<NPC>(true);
        protected NPCMovement Movement => Npc != null ? Npc.Movement : null;

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            IsActive = false;
            base.OnCloned(original);
        }

        public virtual int GetEndTime() => StartTime;

        /// <summary>Whether the time lies in [StartTime, GetEndTime()), across midnight too.</summary>
        public virtual bool IsDueAt(int hhmm)
        {
            int s = NPCScheduleManager.Minutes(StartTime), e = NPCScheduleManager.Minutes(GetEndTime()), t = NPCScheduleManager.Minutes(hhmm);
            int len = ((e - s) % 1440 + 1440) % 1440;
            int through = ((t - s) % 1440 + 1440) % 1440;
            return through < len;
        }

        /// <summary>Starts the action; late is true when it is joined part way through.</summary>
        public virtual void Begin(bool late) => IsActive = true;
        public virtual void ActiveUpdate() { }
        public virtual void End() => IsActive = false;
        /// <summary>Cut short by something else: ends as it would at its time.</summary>
        public virtual void Interrupt() => End();

        // Walking to a place: asked again whenever the NPC has stopped short of it.
        Vector3 walkTo;
        float walkNear;
        bool walkingTo, arrived;
        protected bool Arrived => arrived;

        protected void WalkTo(Vector3 p, float near)
        {
            walkTo = p; walkNear = Mathf.Max(near, 0.2f); walkingTo = true; arrived = false;
        }

        protected void WarpTo(Vector3 p)
        {
            Movement?.Warp(p);
            walkTo = p; walkNear = Mathf.Max(walkNear, 0.2f); walkingTo = true; arrived = false;
        }

        protected void StopWalking() { walkingTo = false; arrived = false; }

        /// <summary>Keeps the walk going; true on the frame the NPC arrives.</summary>
        protected bool Step()
        {
            var mv = Movement;
            if (!walkingTo || arrived || mv == null) return false;
            if ((mv.transform.position - walkTo).magnitude <= walkNear)
            {
                arrived = true;
                if (mv.HasDestination) mv.Stop();
                return true;
            }
            if (!mv.HasDestination) mv.SetDestination(walkTo);
            return false;
        }
    }

    /// <summary>An action that lasts from its start time to its end time.</summary>
    public partial class NPCEvent
    {
        public int Duration;
        public int EndTime;
        public override int GetEndTime() => EndTime;
    }

    /// <summary>An action that happens once at its start time and lasts until it is done.</summary>
    public partial class NPCSignal
    {
        public int MaxDuration = 60;
        protected bool done;
        public override int GetEndTime()
        {
            int m = (NPCScheduleManager.Minutes(StartTime) + MaxDuration) % 1440;
            return m / 60 * 100 + m % 60;
        }
        /// <summary>Due in its time until done; done is forgotten once its time has passed.</summary>
        public override bool IsDueAt(int hhmm)
        {
            if (!base.IsDueAt(hhmm)) { done = false; return false; }
            return !done;
        }
    }

    /// <summary>Walks to a place once.</summary>
    public partial class NPCSignal_WalkToLocation
    {
        public Transform Destination;
        public override void Begin(bool late)
        {
            base.Begin(late);
            if (Destination != null) WalkTo(Destination.position, 1f);
        }
        public override void ActiveUpdate() { if (Step()) done = true; }
    }

    /// <summary>Goes to a place for the length of the event: arriving starts what is done there, the end stops it.</summary>
    public partial class NPCEvent_LocationBasedAction
    {
        public Transform Destination;
        public bool WarpIfSkipped;
        public bool FaceDestinationDir = true;
        public float DestinationThreshold = 1f;
        public UnityEvent onStartAction = new UnityEvent();
        public UnityEvent onEndAction = new UnityEvent();
        bool started;

        public override void Begin(bool late)
        {
            base.Begin(late);
            started = false;
            if (Destination == null) return;
            if (late && WarpIfSkipped) WarpTo(Destination.position);
            else WalkTo(Destination.position, DestinationThreshold);
            ActiveUpdate();
        }

        public override void ActiveUpdate()
        {
            if (!Step()) return;
            if (FaceDestinationDir && Destination != null) Movement?.FaceDirection(Destination.forward);
            started = true;
            onStartAction?.Invoke();
        }

        public override void End()
        {
            base.End();
            StopWalking();
            if (started) { started = false; onEndAction?.Invoke(); }
        }
    }

    /// <summary>Goes to a place and talks there.</summary>
    public partial class NPCEvent_LocationDialogue
    {
        public Transform Destination;
        public override void Begin(bool late)
        {
            base.Begin(late);
            if (Destination != null) WalkTo(Destination.position, 1f);
        }
        public override void ActiveUpdate() => Step();
        public override void End() { base.End(); StopWalking(); }
    }

    /// <summary>Goes home: to the building's door, then inside until the event ends.</summary>
    public partial class NPCEvent_StayInBuilding
    {
        public NPCEnterableBuilding Building;
        public Il2CppScheduleOne.Doors.StaticDoor Door;

        Vector3 DoorPoint => Door != null ? (Door.AccessPoint != null ? Door.AccessPoint.position : Door.transform.position) : Building.transform.position;
        int DoorIndex => Building != null && Building.Doors != null && Door != null ? Math.Max(0, Building.Doors.IndexOf(Door)) : 0;

        public override void Begin(bool late)
        {
            base.Begin(late);
            if (Building == null) return;
            if (late) { Npc?.EnterBuilding(Building, DoorIndex); return; }
            WalkTo(DoorPoint, 1f);
            ActiveUpdate();
        }

        public override void ActiveUpdate()
        {
            if (Step()) Npc?.EnterBuilding(Building, DoorIndex);
        }

        public override void End()
        {
            base.End();
            StopWalking();
            var n = Npc;
            if (n != null && Building != null && n.CurrentBuilding == Building) n.ExitBuilding(Building);
        }
    }

    /// <summary>Goes to a seat of the set and sits on it until the event ends.</summary>
    public partial class NPCEvent_Sit
    {
        public Il2CppScheduleOne.AvatarFramework.Animation.AvatarSeatSet SeatSet;
        public bool WarpIfSkipped;
        public UnityEvent onSeated = new UnityEvent();
        public UnityEvent onStandUp = new UnityEvent();
        public bool seated;
        Il2CppScheduleOne.AvatarFramework.Animation.AvatarSeat seat;

        public override void Begin(bool late)
        {
            base.Begin(late);
            seat = SeatSet != null ? SeatSet.GetFreeSeat() : null;
            if (seat == null) return;
            seat.Occupant = Npc;
            var at = seat.AccessPoint != null ? seat.AccessPoint.position : seat.transform.position;
            if (late && WarpIfSkipped) WarpTo(at);
            else WalkTo(at, 0.6f);
            ActiveUpdate();
        }

        public override void ActiveUpdate()
        {
            if (!Step() || seat == null) return;
            var n = Npc;
            if (n == null) return;
            var sit = seat.SittingPoint != null ? seat.SittingPoint : seat.transform;
            n.transform.SetPositionAndRotation(sit.position, sit.rotation);
            seated = true;
            onSeated?.Invoke();
        }

        public override void End()
        {
            base.End();
            StopWalking();
            if (seat != null && seated)
            {
                var n = Npc;
                if (n != null && seat.AccessPoint != null) n.Movement?.Warp(seat.AccessPoint.position);
                seated = false;
                onStandUp?.Invoke();
            }
            if (seat != null && seat.Occupant == Npc) seat.Occupant = null;
            seat = null;
        }
    }

    /// <summary>Goes to its stand point of a conversation place and talks once the other side is there too.</summary>
    public partial class NPCEvent_Conversate
    {
        public ConversationLocation Location;
        public UnityEvent OnWaitStart = new UnityEvent();
        public UnityEvent OnWaitEnd = new UnityEvent();
        public bool IsConversating;
        bool waiting;

        public override void Begin(bool late)
        {
            base.Begin(late);
            IsConversating = waiting = false;
            if (Location == null) return;
            var at = Location.GetStandPoint(Npc).position;
            if (late) WarpTo(at);
            else WalkTo(at, 0.5f);
            ActiveUpdate();
        }

        public override void ActiveUpdate()
        {
            if (Location == null) return;
            if (Step())
            {
                var sp = Location.GetStandPoint(Npc);
                Movement?.FaceDirection(sp.forward);
                Location.SetNPCReady(Npc, true);
                waiting = true;
                OnWaitStart?.Invoke();
            }
            if (waiting && !IsConversating && Location.EveryoneReady)
            {
                waiting = false;
                IsConversating = true;
                OnWaitEnd?.Invoke();
            }
        }

        public override void End()
        {
            base.End();
            StopWalking();
            if (Location != null) Location.SetNPCReady(Npc, false);
            IsConversating = waiting = false;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Other
{
    // Things the NPC holds while they are in use: Begin shows them, End puts them away.
    static class HandItem
    {
        internal static void Show(Component c, bool on) { foreach (Transform t in c.transform) t.gameObject.SetActive(on); }
    }

    public partial class DrinkItem
    {
        public bool InUse;
        public void Begin() { InUse = true; HandItem.Show(this, true); }
        public void End() { InUse = false; HandItem.Show(this, false); }
    }

    public partial class HoldItem
    {
        public bool InUse;
        public void Begin() { InUse = true; HandItem.Show(this, true); }
        public void End() { InUse = false; HandItem.Show(this, false); }
    }

    public partial class SmokeCigarette
    {
        public bool InUse;
        public void Begin() { InUse = true; HandItem.Show(this, true); }
        public void End() { InUse = false; HandItem.Show(this, false); }
    }
}
