// Stand-in for the game's IL2CPP assemblies: the player (its movement, camera, inventory, health and
// crime data), the game clock, vehicles and the phone.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player
    {
        public static Player Local;
        public string PlayerName = "Player";
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();
        public PlayerHealth Health => GetComponent<PlayerHealth>() ?? gameObject.AddComponent<PlayerHealth>();
        public PlayerCrimeData CrimeData => GetComponent<PlayerCrimeData>() ?? gameObject.AddComponent<PlayerCrimeData>();
        public override void Awake()
        {
            if (Local == null) Local = this;
            if (!PlayerList.Contains(this)) PlayerList.Add(this);
        }
        protected internal override void OnDestroyed()
        {
            PlayerList.Remove(this);
            if (Local == this) Local = null;
        }
    }

    public class PlayerHealth : MonoBehaviour
    {
        public const float MAX_HEALTH = 100f;
        public float CurrentHealth = MAX_HEALTH;
        public bool IsAlive => CurrentHealth > 0;
        public void TakeDamage(float d) => CurrentHealth = Mathf.Max(0, CurrentHealth - d);
        public void RecoverHealth(float h) => CurrentHealth = Mathf.Min(MAX_HEALTH, CurrentHealth + h);
    }

    public partial class PlayerCrimeData
    {
        public enum EPursuitLevel { None, Investigating, Arresting, NonLethal, Lethal }
        public EPursuitLevel CurrentPursuitLevel;
        public void SetPursuitLevel(EPursuitLevel l) => CurrentPursuitLevel = l;
    }

    public partial class PlayerMovement
    {
        public bool CanMove = true;
        public Il2CppScheduleOne.Vehicles.LandVehicle CurrentVehicle;
        // Falling speed, m/s downward as a negative number.
        float fall;
        public void Teleport(Vector3 p) => Teleport(p, transform.rotation, false);
        public void Teleport(Vector3 p, Quaternion r) => Teleport(p, r, false);
        public void Teleport(Vector3 p, Quaternion r, bool keepVelocity)
        {
            transform.position = p;
            transform.rotation = Quaternion.Euler(0, r.eulerAngles.y, 0);
            if (!keepVelocity) fall = 0f;
        }
        /// <summary>Gravity: a player on foot who can move falls until the controller stands on ground.</summary>
        public override void Update()
        {
            var cc = GetComponent<CharacterController>();
            if (!CanMove || CurrentVehicle != null || cc == null) return;
            fall += Physics.gravity.y * Time.deltaTime;
            if (cc.Move(Vector3.up * fall * Time.deltaTime) == CollisionFlags.Below) fall = 0f;
        }
    }

    public partial class PlayerCamera
    {
        public bool CanLook = true;
        public void SetCanLook(bool c) => CanLook = c;
        public void LookAt(Vector3 p) => LookAt(p, 0.2f);
        public void LookAt(Vector3 p, float duration)
        {
            var cam = GetComponentInChildren<Camera>(true);
            (cam != null ? cam.transform : transform).LookAt(p);
        }
    }

    public partial class PlayerInventory
    {
        public readonly List<Il2CppScheduleOne.ItemFramework.ItemInstance> Items = new List<Il2CppScheduleOne.ItemFramework.ItemInstance>();
        public void AddItemToInventory(Il2CppScheduleOne.ItemFramework.ItemInstance item) { if (item != null) Items.Add(item); }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public enum EDay { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    /// <summary>The game clock: one game minute each second of (simulated) time; hhmm from 0 to 2359.</summary>
    public partial class TimeManager
    {
        float minutes = 7 * 60;
        public int ElapsedDays;
        public int CurrentTime => (int)minutes / 60 * 100 + (int)minutes % 60;
        public EDay CurrentDay => (EDay)(ElapsedDays % 7);
        public bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
        public void SetTime(int hhmm) => minutes = hhmm / 100 * 60 + hhmm % 100;
        /// <summary>Adds this frame's game minutes to a running count and takes the whole ones out of it.</summary>
        public static int WholeMinutes(ref float clock)
        {
            clock += Time.deltaTime;
            int whole = (int)clock;
            clock -= whole;
            return whole;
        }
        public override void Update()
        {
            minutes += Time.deltaTime;
            if (minutes >= 24 * 60) { minutes -= 24 * 60; ElapsedDays++; }
        }
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public partial class LandVehicle
    {
        public string VehicleCode = "";
        public bool IsVisible = true;
        public Il2CppScheduleOne.Storage.StorageEntity Storage => GetComponent<Il2CppScheduleOne.Storage.StorageEntity>();
        public void SetTransform(Vector3 p, Quaternion r) => transform.SetPositionAndRotation(p, r);
        public void ExitVehicle()
        {
            var pm = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
            if (pm != null && pm.CurrentVehicle == this) pm.CurrentVehicle = null;
        }
    }

    public partial class VehicleManager
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> PlayerOwnedVehicles = new Il2CppSystem.Collections.Generic.List<LandVehicle>();
        public LandVehicle SpawnAndReturnVehicle(string code, Vector3 p, Quaternion r, bool playerOwned)
        {
            var go = new GameObject(code);
            go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var v = go.AddComponent<LandVehicle>();
            v.VehicleCode = code;
            v.SetTransform(p, r);
            if (playerOwned) PlayerOwnedVehicles.Add(v);
            return v;
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public partial class Phone
    {
        public bool IsOpen;
        public void SetIsOpen(bool o) => IsOpen = o;
    }
}
