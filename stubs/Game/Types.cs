// Stand-in for the game's IL2CPP assemblies: the game's types that src/ names, declared here with
// their namespaces and bases. Their members, as src/ uses them, are in the files beside this one.
using UnityEngine;

namespace Il2Cpp
{
    public partial class FlockChild : MonoBehaviour { }
    public partial class FlockController : MonoBehaviour { }
}

namespace Il2CppFishNet
{
    public static partial class InstanceFinder { }
}

namespace Il2CppFishNet.Connection
{
    public partial class NetworkConnection { }
}

namespace Il2CppFishNet.Managing.Client
{
    public partial class ClientObjects { }
}

namespace Il2CppFishNet.Managing.Server
{
    public partial class ServerManager : MonoBehaviour { }
}

namespace Il2CppFishNet.Object
{
    public partial class NetworkBehaviour : MonoBehaviour { }
    public partial class NetworkObject : MonoBehaviour { }
}

namespace Il2CppFishNet.Transporting
{
    public partial class Transport : MonoBehaviour { }
}

namespace Il2CppFishNet.Transporting.Multipass
{
    public partial class Multipass : Il2CppFishNet.Transporting.Transport { }
}

namespace Il2CppScheduleOne
{
    public partial class Registry : Il2CppScheduleOne.DevUtilities.PersistentSingleton<Registry> { }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public partial class Avatar : MonoBehaviour { }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public partial class AvatarSeat : MonoBehaviour { }
    public partial class AvatarSeatSet : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Building
{
    public partial class BuildManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<BuildManager> { }
}

namespace Il2CppScheduleOne.CharacterCreator
{
    public partial class CharacterCreator : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Core.Avatar
{
    public partial class AttachmentColorApplicator : MonoBehaviour { }
    public partial class AvatarObject : MonoBehaviour { }
    public partial struct EyebrowSettings { }
    public partial class NakedAppearance : Il2CppSystem.Object { }
    public partial class NakedAppearanceObject : ScriptableObject { }
    public partial class Outfit : Il2CppSystem.Object { }
    public partial class SerializedAvatarObject : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.Core.Avatar.Properties
{
    public partial class SerializedColorProperty : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.Cutscenes
{
    public partial class IntroManager : Il2CppScheduleOne.DevUtilities.Singleton<IntroManager> { }
}

namespace Il2CppScheduleOne.Delivery
{
    public partial class DeliveryInstance { }
    public partial class DeliveryManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<DeliveryManager> { }
    public partial class DeliveryVehicle : MonoBehaviour { }
    public partial class LoadingDock : MonoBehaviour { }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public partial class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T> { }
    public partial class PersistentSingleton<T> : Singleton<T> where T : PersistentSingleton<T> { }
    public partial class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T> { }
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T> { }
}

namespace Il2CppScheduleOne.Dialogue
{
    public partial class BranchNodeData : Il2CppSystem.Object { }
    public partial class BranchOptionData : Il2CppSystem.Object { }
    public partial class Conversation : ScriptableObject { }
    public partial class DialogueChoiceData : Il2CppSystem.Object { }
    public partial class DialogueHandler : MonoBehaviour { }
    public partial class DialogueHandler_EstateAgent : DialogueHandler { }
    public partial class DialogueNodeData : Il2CppSystem.Object { }
    public partial class NodeLinkData : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.Doors
{
    public partial class DealerStaticDoor : StaticDoor { }
    public partial class StaticDoor : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Economy
{
    public partial class Customer : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class DeadDrop : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class Dealer : Il2CppScheduleOne.NPCs.NPC { }
    public partial class DeliveryLocation : MonoBehaviour { }
    public partial class Supplier : Il2CppScheduleOne.NPCs.NPC { }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public partial class BuildableItem : Il2CppFishNet.Object.NetworkBehaviour { }
    public static partial class EntityFramework_Marker { }
    public partial class GridItem : BuildableItem { }
}

namespace Il2CppScheduleOne.Equipping
{
    public partial class Equippable_RangedWeapon : MonoBehaviour { }
}

namespace Il2CppScheduleOne.GameTime
{
    public partial class TimeManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<TimeManager> { }
}

namespace Il2CppScheduleOne.Graffiti
{
    public partial class GraffitiManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<GraffitiManager> { }
    public partial class SprayStroke { }
    public partial class SpraySurface : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial struct UShort2 { }
    public partial class WorldSpraySurface : SpraySurface { }
}

namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractableObject : MonoBehaviour { }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class BuildableItemDefinition : ItemDefinition { }
    public partial class CashDefinition : ItemDefinition { }
    public partial class CashInstance : ItemInstance { }
    public partial class ItemDefinition : ScriptableObject { }
    public partial class ItemInstance : Il2CppSystem.Object { }
    public partial class ItemSlot { }
}

namespace Il2CppScheduleOne.Law
{
    public partial class LawManager : Il2CppScheduleOne.DevUtilities.Singleton<LawManager> { }
    public partial class Vandalism : Il2CppScheduleOne.Law.Crime { }
}

namespace Il2CppScheduleOne.Map
{
    public partial class Map : Il2CppScheduleOne.DevUtilities.Singleton<Map> { }
    public partial class NPCEnterableBuilding : MonoBehaviour { }
    public partial class PoliceStation : NPCEnterableBuilding { }
    public partial class WorldEnclosure : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Misc
{
    public partial class ModularSwitch : Il2CppFishNet.Object.NetworkBehaviour { }
}

namespace Il2CppScheduleOne.Money
{
    public partial class LaunderingOperation : Il2CppSystem.Object { }
    public partial class MoneyManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<MoneyManager> { }
}

namespace Il2CppScheduleOne.NPCs
{
    public partial class ConversationLocation : MonoBehaviour { }
    public partial class NPC : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class NPCHealth : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class NPCManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<NPCManager> { }
    public partial class NPCMovement : Il2CppFishNet.Object.NetworkBehaviour { }
}

namespace Il2CppScheduleOne.NPCs.Framework
{
    public partial class BaseNPCDataObject : ScriptableObject { }
    public partial class DealerNPCData : NPCData { }
    public partial class NPCData : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.NPCs.Other
{
    public partial class DrinkItem : MonoBehaviour { }
    public partial class HoldItem : MonoBehaviour { }
    public partial class SmokeCigarette : MonoBehaviour { }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public partial class NPCRelationData : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    public partial class NPCAction : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class NPCEvent : NPCAction { }
    public partial class NPCEvent_Conversate : NPCEvent { }
    public partial class NPCEvent_LocationBasedAction : NPCEvent { }
    public partial class NPCEvent_LocationDialogue : NPCEvent { }
    public partial class NPCEvent_Sit : NPCEvent { }
    public partial class NPCEvent_StayInBuilding : NPCEvent { }
    public partial class NPCScheduleManager : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class NPCSignal : NPCAction { }
    public partial class NPCSignal_WalkToLocation : NPCSignal { }
}

namespace Il2CppScheduleOne.Persistence
{
    public partial class LoadManager : Il2CppScheduleOne.DevUtilities.Singleton<LoadManager> { }
    public partial class SaveInfo { }
    public partial class SaveManager : Il2CppScheduleOne.DevUtilities.Singleton<SaveManager> { }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class PlayerCamera : Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera> { }
    public partial class PlayerCrimeData : MonoBehaviour { }
    public partial class PlayerInventory : Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerInventory> { }
    public partial class PlayerMovement : Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement> { }
}

namespace Il2CppScheduleOne.Police
{
    public partial class FootPatrolRoute : MonoBehaviour { }
    public partial class PatrolGroup : Il2CppSystem.Object { }
    public partial class PoliceOfficer : Il2CppScheduleOne.NPCs.NPC { }
}

namespace Il2CppScheduleOne.Product
{
    public partial class ProductDefinition : Il2CppScheduleOne.ItemFramework.ItemDefinition { }
    public partial class ProductItemInstance : Il2CppScheduleOne.ItemFramework.ItemInstance { }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public partial class PackagingDefinition : Il2CppScheduleOne.ItemFramework.ItemDefinition { }
}

namespace Il2CppScheduleOne.Property
{
    public partial class Business : Property { }
    public partial class Property : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class PropertyManager : Il2CppScheduleOne.DevUtilities.Singleton<PropertyManager> { }
}

namespace Il2CppScheduleOne.Quests
{
    public partial class Contract : Quest { }
    public partial class ContractInfo { }
    public partial class Quest : MonoBehaviour { }
    public partial class QuestEntry : MonoBehaviour { }
}

namespace Il2CppScheduleOne.SpecialCustomers
{
    public partial class SpecialCustomerData : ScriptableObject { }
    public partial class SpecialCustomerGroupSaveData { }
    public partial class SpecialCustomerManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<SpecialCustomerManager> { }
    public partial class SpecialCustomerSaveData { }
}

namespace Il2CppScheduleOne.Storage
{
    public partial class StorageEntity : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class WorldStorageEntity : StorageEntity { }
}

namespace Il2CppScheduleOne.Tiles
{
    public partial class Coordinate { }
    public partial class CoordinateTilePair { }
    public partial class Grid : MonoBehaviour { }
    public partial class Tile : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI
{
    public partial class DailySummary : Il2CppScheduleOne.DevUtilities.NetworkSingleton<DailySummary> { }
    public partial class LaunderingInterface : MonoBehaviour { }
    public partial class LoadingScreen : Il2CppScheduleOne.DevUtilities.Singleton<LoadingScreen> { }
    public partial class NotificationsManager : Il2CppScheduleOne.DevUtilities.Singleton<NotificationsManager> { }
    public partial class StorageMenu : Il2CppScheduleOne.DevUtilities.Singleton<StorageMenu> { }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    public partial class SetupScreen : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone : Il2CppScheduleOne.DevUtilities.PlayerSingleton<Phone> { }
}

namespace Il2CppScheduleOne.UI.Phone.ContactsApp
{
    public partial class ContactsApp : Il2CppScheduleOne.DevUtilities.PlayerSingleton<ContactsApp> { }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    public partial class DeliveryApp : Il2CppScheduleOne.DevUtilities.PlayerSingleton<DeliveryApp> { }
    public partial class DeliveryShop : MonoBehaviour { }
    public partial class ListingEntry : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI.Relations
{
    public partial class RelationCircle : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public partial class ShopInterface : MonoBehaviour { }
    public partial class ShopListing { }
}

namespace Il2CppScheduleOne.Variables
{
    public partial class BaseVariable { }
    public partial class VariableDatabase : Il2CppScheduleOne.DevUtilities.NetworkSingleton<VariableDatabase> { }
}

namespace Il2CppScheduleOne.Vehicles
{
    public partial class LandVehicle : Il2CppFishNet.Object.NetworkBehaviour { }
    public partial class VehicleManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<VehicleManager> { }
}

namespace Il2CppScheduleOne.VoiceOver
{
    public partial class VODatabase : ScriptableObject { }
}
