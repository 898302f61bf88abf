// Stand-in for the game's IL2CPP assemblies: its NPCs, their movement, health, schedules and registry,
// with the members src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown }
}
