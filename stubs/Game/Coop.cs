// Stand-in for the game's IL2CPP assemblies: joining another player's game as a guest. This game is
// then a client only of the host's server, the host's world (Main) loads, and the guest has no save
// folder of its own.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;

namespace Il2CppScheduleOne
{
    public static partial class GameHost
    {
        /// <summary>As a player joining a friend's game from the menu.</summary>
        public static void Join(string organisation = "Host's organisation")
        {
            var net = Il2CppFishNet.InstanceFinder.NetworkManager;
            net.ServerManager.Started = false;
            net.ClientManager.Started = true;
            Singleton<LoadManager>.Instance.StartGame(new SaveInfo { OrganisationName = organisation });
        }
    }
}
