// Stand-in for the game's IL2CPP assemblies: the namespaces src/ imports but takes no type from, each with a marker so it exists.

namespace Il2CppScheduleOne.AvatarFramework.Equipping { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.Cleaning { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.Combat { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.Core.Weather { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.Levelling { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.Management { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.Networking { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.ObjectScripts { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.Persistence.Datas { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.UI.Management { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.UI.Menus { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.UI.Phone.ConfigurationApp { internal static class NamespaceMarker { } }
namespace Il2CppScheduleOne.UI.Vehicles { internal static class NamespaceMarker { } }
namespace Il2CppSteamworks { internal static class NamespaceMarker { } }
namespace Il2Cppcom.rlabrecque.steamworks.net.Interop { internal static class NamespaceMarker { } }
