// Stand-in for the game's IL2CPP assemblies: properties and businesses (owned flag, parts, grids,
// laundering), the tile grids, buildable grid items, light switches, loading docks and interactables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Tiles;

namespace Il2CppScheduleOne.Property
{
    public partial class Property
    {
        public static Il2CppSystem.Collections.Generic.List<Property> Properties = new Il2CppSystem.Collections.Generic.List<Property>();
        public static Il2CppSystem.Collections.Generic.List<Property> UnownedProperties = new Il2CppSystem.Collections.Generic.List<Property>();
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new Il2CppSystem.Collections.Generic.List<Property>();

        public string propertyName = "", propertyCode = "";
        public string PropertyName => propertyName;
        public string PropertyCode => propertyCode;
        public float Price;
        public int EmployeeCapacity;
        public float DefaultRotation;
        public bool OwnedByDefault;
        /// <summary>The name of the variable that records ownership.</summary>
        public string IsOwnedVariable = "";
        public bool IsOwned { get; protected set; }

        public Transform SpawnPoint, InteriorSpawnPoint, NPCSpawnPoint, ListingPoster;
        public Il2CppReferenceArray<Transform> EmployeeIdlePoints = new Il2CppReferenceArray<Transform>(0);
        public GameObject ForSaleSign;
        public BoxCollider BoundingBox;
        public GameObject Container;
        public GameObject PoI;
        public Il2CppSystem.Collections.Generic.List<Grid> Grids = new Il2CppSystem.Collections.Generic.List<Grid>();
        public Il2CppReferenceArray<Delivery.LoadingDock> LoadingDocks = new Il2CppReferenceArray<Delivery.LoadingDock>(0);
        public Il2CppReferenceArray<BoxCollider> propertyBoundsColliders = new Il2CppReferenceArray<BoxCollider>(0);

        // Joins the property lists when it wakes: owned by default or for sale.
        public override void Awake()
        {
            base.Awake();
            if (!Properties.Contains(this)) Properties.Add(this);
            if (OwnedByDefault) RecieveOwned();
            else if (!IsOwned && !UnownedProperties.Contains(this)) UnownedProperties.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            var o = original as Component;
            // A copy is not bought: it wakes for sale unless it is owned by default.
            IsOwned = false;
            Grids = CloneMap.List(Grids, o, this);
            if (EmployeeIdlePoints != null)
            {
                var a = new Transform[EmployeeIdlePoints.Length];
                for (int i = 0; i < a.Length; i++) a[i] = CloneMap.Counterpart(EmployeeIdlePoints[i], o, this);
                EmployeeIdlePoints = a;
            }
            if (LoadingDocks != null)
            {
                var a = new Delivery.LoadingDock[LoadingDocks.Length];
                for (int i = 0; i < a.Length; i++) a[i] = CloneMap.Counterpart(LoadingDocks[i], o, this);
                LoadingDocks = a;
            }
            if (propertyBoundsColliders != null)
            {
                var a = new BoxCollider[propertyBoundsColliders.Length];
                for (int i = 0; i < a.Length; i++) a[i] = CloneMap.Counterpart(propertyBoundsColliders[i], o, this);
                propertyBoundsColliders = a;
            }
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            Properties.Remove(this);
            UnownedProperties.Remove(this);
            OwnedProperties.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>Asks the server to mark it owned; the host is the server here.</summary>
        public void SetOwned() => RecieveOwned();

        /// <summary>Every client marks it owned: it leaves the for-sale list and its sign comes down.</summary>
        public virtual void RecieveOwned()
        {
            if (IsOwned) return;
            IsOwned = true;
            UnownedProperties.Remove(this);
            if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
            if (ForSaleSign != null) ForSaleSign.SetActive(false);
            var db = DevUtilities.NetworkSingleton<Variables.VariableDatabase>.Instance;
            if (db != null && !string.IsNullOrEmpty(IsOwnedVariable) && db.GetVariable(IsOwnedVariable) != null)
                db.SetVariableValue(IsOwnedVariable, "True", true);
        }

        /// <summary>Whether the point lies inside one of the property's bounding boxes.</summary>
        public bool DoBoundsContainPoint(Vector3 point)
        {
            if (propertyBoundsColliders == null) return false;
            foreach (var c in propertyBoundsColliders)
            {
                if (c == null) continue;
                var local = c.transform.InverseTransformPoint(point) - c.center;
                var h = c.size * 0.5f;
                if (Mathf.Abs(local.x) <= Mathf.Abs(h.x) && Mathf.Abs(local.y) <= Mathf.Abs(h.y) && Mathf.Abs(local.z) <= Mathf.Abs(h.z)) return true;
            }
            return false;
        }
    }

    public partial class Business
    {
        public static Il2CppSystem.Collections.Generic.List<Business> Businesses = new Il2CppSystem.Collections.Generic.List<Business>();

        /// <summary>The most cash it can launder at once.</summary>
        public float LaunderCapacity;
        public Il2CppSystem.Collections.Generic.List<LaunderingOperation> LaunderingOperations = new Il2CppSystem.Collections.Generic.List<LaunderingOperation>();
        float minuteClock;

        /// <summary>The cash being laundered now.</summary>
        public float currentLaunderTotal
        {
            get { float t = 0; foreach (var op in LaunderingOperations) if (op != null) t += op.amount; return t; }
        }

        public override void Awake()
        {
            base.Awake();
            if (!Businesses.Contains(this)) Businesses.Add(this);
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            LaunderingOperations = new Il2CppSystem.Collections.Generic.List<LaunderingOperation>();
            base.OnCloned(original);
        }

        protected internal override void OnDestroyed()
        {
            Businesses.Remove(this);
            base.OnDestroyed();
        }

        public void StartLaunderingOperation(float amount, int minutesSinceStarted = 0)
            => LaunderingOperations.Add(new LaunderingOperation(this, amount, minutesSinceStarted));

        /// <summary>Game minutes pass for its operations; a completed one pays the clean money online.</summary>
        public void MinsPass(int mins)
        {
            foreach (var op in LaunderingOperations.ToArray())
            {
                if (op == null) continue;
                op.minutesSinceStarted += mins;
                if (op.minutesSinceStarted < op.completionTime_Minutes) continue;
                LaunderingOperations.Remove(op);
                DevUtilities.NetworkSingleton<MoneyManager>.Instance?.CreateOnlineTransaction(
                    "Money laundering (" + PropertyName + ")", op.amount, 1f, "");
            }
        }

        // One game minute a simulated second, as the clock runs.
        public override void Update()
        {
            int mins = GameTime.TimeManager.WholeMinutes(ref minuteClock);
            if (mins > 0) MinsPass(mins);
        }
    }

    public partial class PropertyManager
    {
        public Property GetProperty(string code)
        {
            foreach (var p in Property.Properties)
                if (p != null && p.PropertyCode == code) return p;
            return null;
        }
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public partial class Coordinate
    {
        public int x, y;
        public Coordinate() { }
        public Coordinate(int x, int y) { this.x = x; this.y = y; }
        public override bool Equals(object o) => o is Coordinate c && c.x == x && c.y == y;
        public override int GetHashCode() => x * 397 ^ y;
        public override string ToString() => $"[{x},{y}]";
    }

    public partial class CoordinateTilePair
    {
        public Coordinate coord;
        public Tile tile;
    }

    public partial class Tile
    {
        public int x, y;
        public Grid OwnerGrid;
        public float AvailableOffset;
        /// <summary>The built items standing on it.</summary>
        public Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem> BuildableOccupants = new Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem>();

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            BuildableOccupants = new Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem>();
            base.OnCloned(original);
        }

        /// <summary>A tile of a grid that belongs to a property.</summary>
        public bool IsIndoorTile() => OwnerGrid != null && OwnerGrid.ParentProperty != null;
    }

    public partial class Grid
    {
        public Il2CppSystem.Collections.Generic.List<Tile> Tiles = new Il2CppSystem.Collections.Generic.List<Tile>();
        public Il2CppSystem.Collections.Generic.List<CoordinateTilePair> CoordinateTilePairs = new Il2CppSystem.Collections.Generic.List<CoordinateTilePair>();
        public Il2CppSystem.Collections.Generic.Dictionary<Coordinate, Tile> _coordinateToTile;
        public Property.Property _parentProperty;
        public string _guid = "";
        public Il2CppSystem.Guid GUID;
        public Transform Container;
        public int Width, Height;

        public Property.Property ParentProperty => _parentProperty;

        public override void Awake()
        {
            base.Awake();
            if (!string.IsNullOrEmpty(_guid)) { try { GUID = Il2CppSystem.Guid.Parse(_guid); } catch (FormatException) { } }
            ProcessCoordinateDataPairs();
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            var o = original as Component;
            Tiles = CloneMap.List(Tiles, o, this);
            if (CoordinateTilePairs != null)
            {
                var pairs = new Il2CppSystem.Collections.Generic.List<CoordinateTilePair>();
                foreach (var p in CoordinateTilePairs)
                    if (p != null) pairs.Add(new CoordinateTilePair { coord = p.coord, tile = CloneMap.Counterpart(p.tile, o, this) });
                CoordinateTilePairs = pairs;
            }
            _coordinateToTile = null;
            Container = CloneMap.Counterpart(Container, o, this);
            base.OnCloned(original);
        }

        /// <summary>Builds the coordinate lookup from the coordinate/tile pairs.</summary>
        public void ProcessCoordinateDataPairs()
        {
            var map = new Il2CppSystem.Collections.Generic.Dictionary<Coordinate, Tile>();
            if (CoordinateTilePairs != null)
                foreach (var p in CoordinateTilePairs)
                    if (p != null && p.coord != null) map[p.coord] = p.tile;
            _coordinateToTile = map;
        }

        public Tile GetTile(Coordinate c)
        {
            if (_coordinateToTile == null) ProcessCoordinateDataPairs();
            return c != null && _coordinateToTile.TryGetValue(c, out var t) ? t : null;
        }

        public void SetGUID(Il2CppSystem.Guid guid) { GUID = guid; _guid = guid.ToString(); }

        /// <summary>Width and height from the tiles: one more than the largest x and y.</summary>
        public void SetGridSize()
        {
            int w = 0, h = 0;
            if (Tiles != null)
                foreach (var t in Tiles)
                    if (t != null) { w = Math.Max(w, t.x + 1); h = Math.Max(h, t.y + 1); }
            Width = w; Height = h;
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public partial class BuildableItem
    {
        public ItemFramework.ItemInstance ItemInstance;
        public string BakedGUID = "";
    }

    public partial class GridItem
    {
        public Grid OwnerGrid;
        public Vector2 OriginCoordinate;
        public int Rotation;
        /// <summary>The tiles it stands on.</summary>
        public List<Tile> OccupiedTiles = new List<Tile>();

        public void Occupy(Tile t)
        {
            if (t == null || OccupiedTiles.Contains(t)) return;
            OccupiedTiles.Add(t);
            if (!t.BuildableOccupants.Contains(this)) t.BuildableOccupants.Add(this);
        }

        protected internal override void OnDestroyed()
        {
            foreach (var t in OccupiedTiles) if (t != null) t.BuildableOccupants.Remove(this);
            OccupiedTiles.Clear();
            base.OnDestroyed();
        }
    }
}

namespace Il2CppScheduleOne.Building
{
    public partial class BuildManager
    {
        /// <summary>
        /// Builds the item's prefab on the grid with its origin on the tile at the coordinate,
        /// turned by the rotation in degrees, and spawns it.
        /// </summary>
        public EntityFramework.GridItem CreateGridItem(ItemFramework.ItemInstance item, Grid grid, Vector2 originCoordinate,
            int rotation, string guid, string extraData)
        {
            var def = item?.Definition as ItemFramework.BuildableItemDefinition;
            if (def == null || def.BuiltItem == null) throw new ArgumentException("The item " + item?.ID + " is not buildable.");
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            var tile = grid.GetTile(new Coordinate((int)originCoordinate.x, (int)originCoordinate.y));
            var at = tile != null ? tile.transform.position
                : grid.transform.TransformPoint(new Vector3(0.5f * originCoordinate.x, 0f, 0.5f * originCoordinate.y));
            var rot = grid.transform.rotation * Quaternion.Euler(0f, rotation, 0f);
            var go = UnityEngine.Object.Instantiate(def.BuiltItem.gameObject, at, rot, grid.Container != null ? grid.Container : grid.transform);
            var gi = go.GetComponent<EntityFramework.GridItem>();
            if (gi == null) throw new ArgumentException("The item " + item.ID + " is not a grid item.");
            gi.ItemInstance = item;
            gi.BakedGUID = guid ?? "";
            gi.OwnerGrid = grid;
            gi.OriginCoordinate = originCoordinate;
            gi.Rotation = rotation;
            gi.Occupy(tile);
            var no = go.GetComponent<Il2CppFishNet.Object.NetworkObject>();
            if (no != null && Il2CppFishNet.InstanceFinder.IsServer) Il2CppFishNet.InstanceFinder.ServerManager.Spawn(no);
            return gi;
        }
    }
}

namespace Il2CppScheduleOne.Misc
{
    public partial class ModularSwitch
    {
        public bool isOn;

        /// <summary>The player presses it: it flips.</summary>
        public void Interacted()
        {
            if (isOn) SwitchOff(); else SwitchOn();
        }

        public void SwitchOn() => isOn = true;
        public void SwitchOff() => isOn = false;
    }
}

namespace Il2CppScheduleOne.Delivery
{
    public partial class LoadingDock
    {
        public Property.Property ParentProperty;
        public string BakedGUID = "";
        public Il2CppSystem.Guid GUID;
        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public partial class InteractableObject
    {
        /// <summary>The prompt shown when the player looks at it.</summary>
        public string message = "";
        public void SetMessage(string m) => message = m ?? "";
    }
}
