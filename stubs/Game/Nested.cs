// Stand-in for the game's IL2CPP assemblies: nested types that src/ names.
namespace Il2CppScheduleOne.NPCs
{
    public partial class NPCMovement
    {
        public enum WalkResult { Failed, Interrupted, Stopped, Partial, Success }
    }
}
