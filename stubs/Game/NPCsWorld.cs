// Stand-in for the game's IL2CPP assemblies: the NPCs' place in the economy (customers and their
// meeting places, dealers, suppliers, dead drops), their conversations and dialogue (the estate
// agent's sale included) and their voices, with the members src/ uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Economy
{
    public partial class Customer
    {
        public Il2CppScheduleOne.Quests.ContractInfo OfferedContractInfo;

        public NPC NPC => GetComponentInParent<NPC>(true);

        /// <summary>Where the customer meets: the meeting place of its region nearest to it, or the nearest of all.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DeliveryLocation GetDeliveryLocation()
        {
            var npc = NPC;
            var at = npc != null ? npc.transform.position : transform.position;
            IEnumerable<DeliveryLocation> places = null;
            var map = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Map.Map>.Instance;
            var region = map != null && npc != null ? map.GetRegionData(npc.Region) : null;
            if (region != null && region.RegionDeliveryLocations != null && region.RegionDeliveryLocations.Length > 0)
                places = region.RegionDeliveryLocations;
            else places = UnityEngine.Object.FindObjectsOfType<DeliveryLocation>();
            return places.Where(p => p != null).OrderBy(p => (p.transform.position - at).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>A contract the customer would offer: at its meeting place.</summary>
        public Il2CppScheduleOne.Quests.ContractInfo TryGenerateContract(Dealer dealer)
        {
            var place = GetDeliveryLocation();
            if (place == null) return null;
            return new Il2CppScheduleOne.Quests.ContractInfo { DeliveryLocationGUID = place.GUID.ToString(), DeliveryLocation = place };
        }
    }

    public partial class Dealer
    {
        public NPCEnterableBuilding Home;
        public Il2CppScheduleOne.NPCs.Schedules.NPCEvent_StayInBuilding HomeEvent;
        public bool IsRecruited;
        public Il2CppScheduleOne.NPCs.Framework.DealerNPCData DealerData => NPCData as Il2CppScheduleOne.NPCs.Framework.DealerNPCData;
    }

    public partial class Supplier
    {
        public Il2CppScheduleOne.UI.Shop.ShopInterface Shop;
    }

    /// <summary>A place where a deal is done: a named spot with where the customer stands.</summary>
    public partial class DeliveryLocation
    {
        public string LocationName = "";
        public string LocationDescription = "";
        public string StaticGUID = "";
        public Il2CppSystem.Guid GUID { get; protected set; }
        bool hasGuid;
        public Transform CustomerStandPoint;
        public Transform TeleportPoint;
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Quests.Contract> ScheduledContracts = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Quests.Contract>();

        public void SetGUID(Il2CppSystem.Guid guid) { GUID = guid; hasGuid = true; }

        public override void Awake()
        {
            base.Awake();
            if (!hasGuid && NpcClone.TryGuid(StaticGUID, out var g)) SetGUID(g);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            ScheduledContracts = ScheduledContracts != null ? new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Quests.Contract>(ScheduledContracts) : null;
            hasGuid = false;
            GUID = default;
            base.OnCloned(original);
        }
    }

    /// <summary>A hidden container where goods are left and picked up; every dead drop joins the list when it wakes.</summary>
    public partial class DeadDrop
    {
        public static Il2CppSystem.Collections.Generic.List<DeadDrop> DeadDrops = new Il2CppSystem.Collections.Generic.List<DeadDrop>();
        public string DeadDropName = "";
        public string DeadDropDescription = "";
        public string BakedGUID = "";
        public Il2CppSystem.Guid GUID { get; protected set; }
        public Il2CppScheduleOne.Storage.StorageEntity Storage;

        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;

        public override void Awake()
        {
            base.Awake();
            if (Storage == null) Storage = GetComponentInChildren<Il2CppScheduleOne.Storage.StorageEntity>(true);
            if (NpcClone.TryGuid(BakedGUID, out var g)) GUID = g;
            if (!DeadDrops.Contains(this)) DeadDrops.Add(this);
        }

        protected internal override void OnDestroyed()
        {
            DeadDrops.Remove(this);
            base.OnDestroyed();
        }
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    /// <summary>A conversation: its dialogue nodes with their choices, branch nodes, and the links from a choice to the next node.</summary>
    public partial class Conversation
    {
        public Il2CppSystem.Collections.Generic.List<DialogueNodeData> DialogueNodeData = new Il2CppSystem.Collections.Generic.List<DialogueNodeData>();
        public Il2CppSystem.Collections.Generic.List<BranchNodeData> BranchNodeData = new Il2CppSystem.Collections.Generic.List<BranchNodeData>();
        public Il2CppSystem.Collections.Generic.List<NodeLinkData> NodeLinks = new Il2CppSystem.Collections.Generic.List<NodeLinkData>();

        /// <summary>Where the conversation starts: the node labelled ENTRY, else the first node.</summary>
        public DialogueNodeData EntryNode => GetDialogueNodeByLabel("ENTRY") ?? DialogueNodeData?.FirstOrDefault();

        public DialogueNodeData GetDialogueNodeByLabel(string label) => DialogueNodeData?.FirstOrDefault(n => n != null && n.DialogueNodeLabel == label);
        public DialogueNodeData GetDialogueNodeByGUID(string guid) => DialogueNodeData?.FirstOrDefault(n => n != null && n.Guid == guid);
        public BranchNodeData GetBranchNodeByGUID(string guid) => BranchNodeData?.FirstOrDefault(n => n != null && n.Guid == guid);
        public NodeLinkData GetLink(string baseChoiceOrOptionGuid) => NodeLinks?.FirstOrDefault(l => l != null && l.BaseChoiceOrOptionGUID == baseChoiceOrOptionGuid);

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            DialogueNodeData = DialogueNodeData != null ? new Il2CppSystem.Collections.Generic.List<DialogueNodeData>(DialogueNodeData) : null;
            BranchNodeData = BranchNodeData != null ? new Il2CppSystem.Collections.Generic.List<BranchNodeData>(BranchNodeData) : null;
            NodeLinks = NodeLinks != null ? new Il2CppSystem.Collections.Generic.List<NodeLinkData>(NodeLinks) : null;
            base.OnCloned(original);
        }
    }

    public partial class DialogueNodeData
    {
        public string Guid = "";
        public string DialogueNodeLabel = "";
        public string DialogueText = "";
        public Il2CppReferenceArray<DialogueChoiceData> choices = new Il2CppReferenceArray<DialogueChoiceData>(0);
    }

    public partial class DialogueChoiceData
    {
        public string Guid = "";
        public string ChoiceLabel = "";
        public string ChoiceText = "";
        public DialogueChoiceData GetCopy() => (DialogueChoiceData)MemberwiseClone();
    }

    public partial class BranchNodeData
    {
        public string Guid = "";
        public string BranchLabel = "";
        public Il2CppReferenceArray<BranchOptionData> options = new Il2CppReferenceArray<BranchOptionData>(0);
    }

    public partial class BranchOptionData
    {
        public string Guid = "";
    }

    public partial class NodeLinkData
    {
        public string BaseDialogueOrBranchNodeGuid = "";
        public string BaseChoiceOrOptionGUID = "";
        public string TargetNodeGuid = "";
    }

    /// <summary>
    /// Runs a conversation: the current node's choices are offered, and a chosen choice follows its
    /// link to the next node (through a branch node by its first option); a choice with no link ends it.
    /// </summary>
    public partial class DialogueHandler
    {
        public Il2CppSystem.Collections.Generic.List<Conversation> dialogueContainers = new Il2CppSystem.Collections.Generic.List<Conversation>();
        public Conversation CurrentConversation;
        public DialogueNodeData CurrentNode;
        public Il2CppSystem.Collections.Generic.List<DialogueChoiceData> CurrentChoices;
        public string CurrentText = "";
        public bool IsDialogueInProgress => CurrentConversation != null;

        public NPC NPC => GetComponentInParent<NPC>(true);

        public void StartDialogue(Conversation conversation)
        {
            if (conversation == null) throw new ArgumentNullException(nameof(conversation));
            CurrentConversation = conversation;
            var entry = conversation.EntryNode;
            if (entry == null) { EndDialogue(); return; }
            ShowNode(entry);
        }

        public void ChoiceSelected(int choiceIndex)
        {
            if (CurrentConversation == null || CurrentChoices == null || choiceIndex < 0 || choiceIndex >= CurrentChoices.Count) return;
            var choice = CurrentChoices[choiceIndex];
            ChoiceCallback(choice.ChoiceLabel);
            if (CurrentConversation == null) return;
            var next = Follow(CurrentConversation.NodeLinks?.FirstOrDefault(l => l != null && l.BaseChoiceOrOptionGUID == choice.Guid
                && (string.IsNullOrEmpty(l.BaseDialogueOrBranchNodeGuid) || CurrentNode == null || l.BaseDialogueOrBranchNodeGuid == CurrentNode.Guid)));
            if (next == null) EndDialogue();
            else ShowNode(next);
        }

        DialogueNodeData Follow(NodeLinkData link)
        {
            for (int hops = 0; link != null && hops < 16; hops++)
            {
                var node = CurrentConversation.GetDialogueNodeByGUID(link.TargetNodeGuid);
                if (node != null) return node;
                var branch = CurrentConversation.GetBranchNodeByGUID(link.TargetNodeGuid);
                if (branch == null || branch.options == null || branch.options.Length == 0) return null;
                link = CurrentConversation.GetLink(branch.options[0].Guid);
            }
            return null;
        }

        void ShowNode(DialogueNodeData node)
        {
            CurrentNode = node;
            CurrentText = node.DialogueText ?? "";
            var list = new Il2CppSystem.Collections.Generic.List<DialogueChoiceData>();
            if (node.choices != null)
                foreach (var c in node.choices)
                {
                    if (c == null || !ShouldChoiceBeShown(c.ChoiceLabel)) continue;
                    var shown = c.GetCopy();
                    shown.ChoiceText = ModifyChoiceText(c.ChoiceLabel, c.ChoiceText ?? "");
                    list.Add(shown);
                }
            CurrentChoices = list;
        }

        public void EndDialogue()
        {
            CurrentConversation = null;
            CurrentNode = null;
            CurrentChoices = null;
            CurrentText = "";
        }

        protected virtual bool ShouldChoiceBeShown(string choiceLabel) => true;
        protected virtual string ModifyChoiceText(string choiceLabel, string text) => text;
        protected virtual void ChoiceCallback(string choiceLabel) { }
    }

    /// <summary>The estate agent: a property's choice (labelled with its code) shows its price; the confirm choice buys it.</summary>
    public partial class DialogueHandler_EstateAgent
    {
        public Il2CppScheduleOne.Property.Property SelectedProperty;

        static Il2CppScheduleOne.Property.Property PropertyOf(string code) =>
            string.IsNullOrEmpty(code) ? null : Il2CppScheduleOne.Property.Property.Properties.FirstOrDefault(p => p != null && p.PropertyCode == code);

        protected override bool ShouldChoiceBeShown(string choiceLabel)
        {
            var p = PropertyOf(choiceLabel);
            return p == null || !p.IsOwned;
        }

        protected override string ModifyChoiceText(string choiceLabel, string text)
        {
            var p = PropertyOf(choiceLabel) ?? (choiceLabel == "CONFIRM_CHOICE" ? SelectedProperty : null);
            return p == null ? text : text.Replace("<PRICE>", "$" + p.Price.ToString("N0", CultureInfo.InvariantCulture));
        }

        protected override void ChoiceCallback(string choiceLabel)
        {
            var p = PropertyOf(choiceLabel);
            if (p != null) { SelectedProperty = p; return; }
            if (choiceLabel != "CONFIRM_CHOICE" || SelectedProperty == null) return;
            var money = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance;
            var buy = SelectedProperty;
            SelectedProperty = null;
            if (money == null || buy.IsOwned || money.onlineBalance < buy.Price) return;
            money.CreateOnlineTransaction(buy.PropertyName + " purchase", -buy.Price, 1f, string.Empty);
            buy.SetOwned();
        }
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    /// <summary>Plays the NPC's voice lines from its voice database.</summary>
    public class VOEmitter : MonoBehaviour
    {
        public VODatabase _defaultVODatabase;
        public VODatabase Database;

        public override void Awake()
        {
            base.Awake();
            if (Database == null) Database = _defaultVODatabase;
        }

        public void SetDatabase(VODatabase database, bool setDefault = false)
        {
            Database = database;
            if (setDefault) _defaultVODatabase = database;
        }
    }
}
