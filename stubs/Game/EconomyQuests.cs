// Stand-in for the game's IL2CPP assemblies: quests and their entries (states, tracking, points of
// interest), contracts, and the special customers: visiting groups that are announced, arrive,
// camp in town for some days and leave, one at a time, as the nights pass.
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.NPCs;

namespace Il2CppScheduleOne.Quests
{
    public partial class Quest
    {
        public static Il2CppSystem.Collections.Generic.List<Quest> Quests = new Il2CppSystem.Collections.Generic.List<Quest>();

        public string title = "", Description = "", Subtitle = "";
        /// <summary>The GUID it is saved under, as text.</summary>
        public string StaticGUID = "";
        public Il2CppSystem.Guid GUID;
        public bool AutoStartFirstEntry = true, AutoCompleteOnAllEntriesComplete = true, TrackOnBegin;
        public bool IsTracked { get; private set; }
        public GameObject IconPrefab;
        public EQuestState State { get; private set; } = EQuestState.Inactive;
        public Il2CppSystem.Collections.Generic.List<QuestEntry> Entries = new Il2CppSystem.Collections.Generic.List<QuestEntry>();

        public override void Awake()
        {
            base.Awake();
            if (!Quests.Contains(this)) Quests.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Entries = Il2CppScheduleOne.CloneMap.List(Entries, original as Component, this);
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            Quests.Remove(this);
            base.OnDestroyed();
        }

        public string GetQuestTitle() => title;
        public void SetGUID(Il2CppSystem.Guid guid) { GUID = guid; StaticGUID = guid.ToString(); }
        public void SetSubtitle(string s) => Subtitle = s ?? "";
        public void SetIsTracked(bool tracked) => IsTracked = tracked;

        public void Begin(bool network = true)
        {
            SetQuestState(EQuestState.Active, network);
            if (AutoStartFirstEntry && Entries.Count > 0 && Entries[0] != null) Entries[0].SetState(EQuestState.Active, network);
            if (TrackOnBegin) SetIsTracked(true);
        }

        public void Complete(bool network = true) => SetQuestState(EQuestState.Completed, network);
        public void Fail(bool network = true) => SetQuestState(EQuestState.Failed, network);

        public void SetQuestState(EQuestState state, bool network = true)
        {
            State = state;
            if (state != EQuestState.Active) SetIsTracked(false);
        }

        public void SetQuestEntryState(int index, EQuestState state, bool network = true)
        {
            if (index < 0 || index >= Entries.Count || Entries[index] == null) return;
            Entries[index].SetState(state, network);
            if (state == EQuestState.Completed && AutoCompleteOnAllEntriesComplete && State == EQuestState.Active)
            {
                foreach (var e in Entries) if (e != null && e.State != EQuestState.Completed) return;
                Complete(network);
            }
        }
    }

    public partial class QuestEntry
    {
        public string EntryTitle = "";
        public EQuestState State { get; private set; } = EQuestState.Inactive;
        public bool AutoComplete, CompleteParentQuest, AutoCreatePoI, AutoUpdatePoILocation;
        /// <summary>Where the entry's point of interest stands.</summary>
        public Transform PoILocation;
        /// <summary>The point-of-interest marker, made while the entry is active.</summary>
        public GameObject PoI;

        public Quest ParentQuest => GetComponentInParent<Quest>(true);

        public void SetState(EQuestState state, bool network = true)
        {
            State = state;
            if (state == EQuestState.Active) UpdatePoI();
            else if (PoI != null) PoI.SetActive(false);
            if (state == EQuestState.Completed && CompleteParentQuest) ParentQuest?.Complete(network);
        }

        /// <summary>Puts the marker on the entry's location, making it first when the entry makes its own.</summary>
        public void UpdatePoI()
        {
            if (PoI == null && AutoCreatePoI && State == EQuestState.Active)
            {
                PoI = new GameObject("PoI " + EntryTitle);
                PoI.transform.SetParent(transform, false);
            }
            if (PoI == null) return;
            PoI.SetActive(State == EQuestState.Active);
            if (PoILocation != null) PoI.transform.position = PoILocation.position;
        }
    }

    public partial class ContractInfo
    {
        public string DeliveryLocationGUID = "";
        public Economy.DeliveryLocation DeliveryLocation;
    }
}

namespace Il2CppScheduleOne.SpecialCustomers
{
    public partial class SpecialCustomerData
    {
        /// <summary>One of the group's people: the NPC data they wear.</summary>
        public class CustomerEntry
        {
            public NPCs.Framework.BaseNPCDataObject Data;
        }

        public string _groupName = "", _groupId = "";
        public string GroupName => _groupName;
        public string GroupId => _groupId;
        public string GroupDescription = "", IncomingMessage = "", ArrivalMessage = "";
        public Color GroupUIColor = Color.white;
        public Il2CppSystem.Collections.Generic.List<Product.EDrugType> DrugPreference = new Il2CppSystem.Collections.Generic.List<Product.EDrugType>();
        public CustomerEntry Leader;
        public List<CustomerEntry> Customers = new List<CustomerEntry>();

        // A copy has lists and people of its own, so changing it leaves the original as it was.
        protected internal override void OnCloned(UnityEngine.Object original)
        {
            DrugPreference = DrugPreference != null ? new Il2CppSystem.Collections.Generic.List<Product.EDrugType>(DrugPreference) : null;
            Leader = Leader != null ? new CustomerEntry { Data = Leader.Data } : null;
            if (Customers != null)
            {
                var l = new List<CustomerEntry>();
                foreach (var c in Customers) l.Add(c != null ? new CustomerEntry { Data = c.Data } : null);
                Customers = l;
            }
            base.OnCloned(original);
        }
    }

    public partial class SpecialCustomerGroupSaveData
    {
        public string GroupId = "";
        public int DaySinceLastVisit, VisitCount;
        public SpecialCustomerGroupSaveData() { }
        public SpecialCustomerGroupSaveData(string groupId, int daySinceLastVisit, int visitCount)
        {
            GroupId = groupId ?? ""; DaySinceLastVisit = daySinceLastVisit; VisitCount = visitCount;
        }
    }

    public partial class SpecialCustomerSaveData
    {
        /// <summary>The group that is current (announced, in town, or the last to visit).</summary>
        public string GroupId = "";
        public SpecialCustomerPhase Phase;
        public int DaysLeftInPhase, DaysInPhase;
        public float ChanceToAppear;
        /// <summary>Groups asked for, taken first when the next visitor is picked.</summary>
        public Il2CppSystem.Collections.Generic.List<string> QueuedGroups = new Il2CppSystem.Collections.Generic.List<string>();
        public Il2CppSystem.Collections.Generic.List<SpecialCustomerGroupSaveData> GroupData = new Il2CppSystem.Collections.Generic.List<SpecialCustomerGroupSaveData>();

        public SpecialCustomerSaveData() { }
        public SpecialCustomerSaveData(string groupId, SpecialCustomerPhase phase, int daysLeftInPhase, int daysInPhase, float chanceToAppear,
            Il2CppSystem.Collections.Generic.List<string> queuedGroups, Il2CppSystem.Collections.Generic.List<SpecialCustomerGroupSaveData> groupData)
        {
            GroupId = groupId ?? ""; Phase = phase; DaysLeftInPhase = daysLeftInPhase; DaysInPhase = daysInPhase; ChanceToAppear = chanceToAppear;
            QueuedGroups = queuedGroups ?? new Il2CppSystem.Collections.Generic.List<string>();
            GroupData = groupData ?? new Il2CppSystem.Collections.Generic.List<SpecialCustomerGroupSaveData>();
        }
    }

    public partial class SpecialCustomerManager
    {
        /// <summary>Days from one group's departure to the next pick, of the announcement, and of a visit.</summary>
        public int DaysBetweenVisits = 3, DaysOfNotice = 1, DaysOfVisit = 2;
        public Il2CppSystem.Collections.Generic.List<SpecialCustomerData> _specialCustomerGroups = new Il2CppSystem.Collections.Generic.List<SpecialCustomerData>();
        public SpecialCustomerSaveData _currentData;
        /// <summary>The current group's camp and people while it is in town.</summary>
        public GameObject _currentCamp;
        public NPC _leaderInstance;
        public Il2CppSystem.Collections.Generic.List<NPC> _customerInstances = new Il2CppSystem.Collections.Generic.List<NPC>();

        public override void Awake()
        {
            base.Awake();
            if (_currentData == null)
                SetData(new SpecialCustomerSaveData("", SpecialCustomerPhase.Not_Placed, DaysBetweenVisits, 0, 0.5f, null, null));
        }

        SpecialCustomerData Group(string id)
        {
            foreach (var g in _specialCustomerGroups) if (g != null && g.GroupId == id) return g;
            return null;
        }

        SpecialCustomerGroupSaveData Entry(string id)
        {
            foreach (var g in _currentData.GroupData) if (g != null && g.GroupId == id) return g;
            var e = new SpecialCustomerGroupSaveData(id, 0, 0);
            _currentData.GroupData.Add(e);
            return e;
        }

        /// <summary>Takes the visitor state as given; a group in town has its camp and people.</summary>
        public void SetData(SpecialCustomerSaveData data)
        {
            _currentData = data ?? new SpecialCustomerSaveData();
            foreach (var g in _specialCustomerGroups) if (g != null) Entry(g.GroupId);
            if (_currentData.Phase == SpecialCustomerPhase.Arrived) Spawn(); else Despawn();
        }

        /// <summary>Asks for a group to be the next visitor.</summary>
        public void QueueCustomerGroup(string groupId)
        {
            if (Group(groupId) == null) throw new ArgumentException("No special customer group " + groupId);
            if (!_currentData.QueuedGroups.Contains(groupId)) _currentData.QueuedGroups.Add(groupId);
        }

        /// <summary>The people in town wear their group's NPC data.</summary>
        public void SetNPCs()
        {
            var g = Group(_currentData?.GroupId);
            if (g == null) return;
            if (_leaderInstance != null && g.Leader?.Data != null) _leaderInstance._defaultNPCData = g.Leader.Data;
            for (int i = 0; i < _customerInstances.Count && g.Customers != null && i < g.Customers.Count; i++)
                if (_customerInstances[i] != null && g.Customers[i]?.Data != null) _customerInstances[i]._defaultNPCData = g.Customers[i].Data;
        }

        /// <summary>A night passes: the phase counts down and, at its end, gives way to the next.</summary>
        public void OnSleepStart()
        {
            var d = _currentData;
            foreach (var g in _specialCustomerGroups) if (g != null) Entry(g.GroupId);
            foreach (var e in d.GroupData) if (e != null) e.DaySinceLastVisit++;
            d.DaysInPhase++;
            d.DaysLeftInPhase--;
            if (d.DaysLeftInPhase > 0) return;
            d.DaysInPhase = 0;
            switch (d.Phase)
            {
                case SpecialCustomerPhase.Not_Placed:
                case SpecialCustomerPhase.NotVisiting:
                    var next = PickNext();
                    if (next == null) { d.Phase = SpecialCustomerPhase.NotVisiting; d.DaysLeftInPhase = DaysBetweenVisits; break; }
                    d.GroupId = next.GroupId;
                    d.Phase = SpecialCustomerPhase.Waiting_For_Accept;
                    d.DaysLeftInPhase = DaysOfNotice;
                    Notify(next, next.IncomingMessage);
                    break;
                case SpecialCustomerPhase.Waiting_For_Accept:
                    d.Phase = SpecialCustomerPhase.Arrived;
                    d.DaysLeftInPhase = DaysOfVisit;
                    var e2 = Entry(d.GroupId);
                    e2.VisitCount++;
                    e2.DaySinceLastVisit = 0;
                    Spawn();
                    Notify(Group(d.GroupId), Group(d.GroupId)?.ArrivalMessage);
                    break;
                case SpecialCustomerPhase.Arrived:
                    Despawn();
                    d.Phase = SpecialCustomerPhase.NotVisiting;
                    d.DaysLeftInPhase = DaysBetweenVisits;
                    break;
            }
        }

        // A queued group first; otherwise the group longest away, other than the one just here.
        SpecialCustomerData PickNext()
        {
            var d = _currentData;
            while (d.QueuedGroups.Count > 0)
            {
                var id = d.QueuedGroups[0];
                d.QueuedGroups.RemoveAt(0);
                var q = Group(id);
                if (q != null) return q;
            }
            SpecialCustomerData best = null; int bestDays = -1;
            foreach (var g in _specialCustomerGroups)
            {
                if (g == null || (g.GroupId == d.GroupId && _specialCustomerGroups.Count > 1)) continue;
                int days = Entry(g.GroupId).DaySinceLastVisit;
                if (days > bestDays) { best = g; bestDays = days; }
            }
            return best;
        }

        void Notify(SpecialCustomerData g, string text)
        {
            if (g == null || string.IsNullOrEmpty(text)) return;
            var nm = DevUtilities.Singleton<UI.NotificationsManager>.Instance;
            if (nm != null) nm.SendNotification(g.GroupName, text.Replace("{GroupName}", g.GroupName), null, 6f, true);
        }

        // The camp goes up where the manager stands, with the leader and the customers in it.
        void Spawn()
        {
            Despawn();
            var g = Group(_currentData.GroupId);
            if (g == null) return;
            _currentCamp = new GameObject("Camp " + g.GroupName);
            _currentCamp.transform.position = transform.position;
            if (g.Leader != null) _leaderInstance = Person(g.Leader, g.GroupName + " leader", 0);
            if (g.Customers != null)
                for (int i = 0; i < g.Customers.Count; i++)
                    if (g.Customers[i] != null) _customerInstances.Add(Person(g.Customers[i], g.GroupName + " customer " + (i + 1), i + 1));
            SetNPCs();
        }

        NPC Person(SpecialCustomerData.CustomerEntry e, string name, int i)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(_currentCamp.transform, false);
            go.transform.localPosition = new Vector3(1.5f * i, 0f, 0f);
            var npc = go.AddComponent<NPC>();
            npc._defaultNPCData = e.Data;
            go.SetActive(true);
            return npc;
        }

        void Despawn()
        {
            if (_currentCamp != null) UnityEngine.Object.Destroy(_currentCamp);
            _currentCamp = null;
            _leaderInstance = null;
            _customerInstances = new Il2CppSystem.Collections.Generic.List<NPC>();
        }
    }
}
