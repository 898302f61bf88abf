// Stand-in for the game's IL2CPP assemblies: money (cash, the online balance and its transactions,
// laundering operations), the variable database, the item registry, items, storage and products.
// Plain bookkeeping: each member keeps what it is given and returns what follows from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne
{
    // Copies the lists of components that Instantiate shares between an original and its copy:
    // each component of the original's tree is swapped for its counterpart in the copy's tree.
    internal static class CloneMap
    {
        internal static T Counterpart<T>(T c, Component original, Component copy) where T : Component
        {
            if (c == null || original == null || copy == null) return c;
            var path = new List<int>();
            var t = c.transform;
            var root = original.transform;
            while (t != null && t != root) { path.Add(t.GetSiblingIndex()); t = t.parent; }
            // Outside the copied tree: the copy points at the same object.
            if (t == null) return c;
            var ct = copy.transform;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] >= ct.childCount) return c;
                ct = ct.GetChild(path[i]);
            }
            var mine = c.gameObject.GetComponents<T>();
            var theirs = ct.gameObject.GetComponents<T>();
            int idx = Array.IndexOf(mine, c);
            return idx >= 0 && idx < theirs.Length ? theirs[idx] : c;
        }

        internal static Il2CppSystem.Collections.Generic.List<T> List<T>(Il2CppSystem.Collections.Generic.List<T> list, Component original, Component copy) where T : Component
        {
            if (list == null) return null;
            var l = new Il2CppSystem.Collections.Generic.List<T>();
            foreach (var c in list) l.Add(Counterpart(c, original, copy));
            return l;
        }
    }

    public partial class Registry
    {
        /// <summary>Every item definition the game knows, looked up by its ID.</summary>
        public readonly List<ItemDefinition> ItemRegistry = new List<ItemDefinition>();

        public static ItemDefinition GetItem(string id)
        {
            var r = Instance;
            if (r == null || id == null) return null;
            foreach (var d in r.ItemRegistry)
                if (d != null && string.Equals(d.ID, id, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    public partial class MoneyManager
    {
        public float cashBalance;
        public float onlineBalance;
        /// <summary>The online transactions in the order they were made.</summary>
        public readonly List<Transaction> Transactions = new List<Transaction>();

        public class Transaction
        {
            public string Name, Note;
            public float UnitAmount, Quantity;
            public float Total => UnitAmount * Quantity;
        }

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false, bool networkSync = true)
        {
            cashBalance += change;
        }

        /// <summary>Asks the server to book an online transaction; the host is the server here.</summary>
        public void CreateOnlineTransaction(string name, float unitAmount, float quantity, string note)
            => RpcLogic___CreateOnlineTransaction(name, unitAmount, quantity, note);

        // The server's side of the request: it books the transaction for every client.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___CreateOnlineTransaction(string name, float unitAmount, float quantity, string note)
            => ReceiveOnlineTransaction(name, unitAmount, quantity, note);

        public void ReceiveOnlineTransaction(string name, float unitAmount, float quantity, string note)
            => RpcLogic___ReceiveOnlineTransaction(name, unitAmount, quantity, note);

        // A client's side: the transaction is kept and changes the online balance.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveOnlineTransaction(string name, float unitAmount, float quantity, string note)
        {
            var t = new Transaction { Name = name, UnitAmount = unitAmount, Quantity = quantity, Note = note };
            Transactions.Add(t);
            onlineBalance += t.Total;
        }
    }

    /// <summary>Cash being laundered by a business; it completes after a game day.</summary>
    public partial class LaunderingOperation
    {
        public Property.Business business;
        public float amount;
        public int minutesSinceStarted;
        public int completionTime_Minutes = 24 * 60;

        public LaunderingOperation(Property.Business business, float amount, int minutesSinceStarted)
        {
            this.business = business;
            this.amount = amount;
            this.minutesSinceStarted = minutesSinceStarted;
        }
    }
}

namespace Il2CppScheduleOne.Variables
{
    public partial class VariableDatabase
    {
        // Boolean is the same kind as Bool.
        public enum EVariableType { Bool, Number, Boolean = Bool }

        /// <summary>Every variable, in the order made.</summary>
        public readonly List<BaseVariable> VariableList = new List<BaseVariable>();
        /// <summary>The values the loaded save's Variables.json holds, by name.</summary>
        public readonly Dictionary<string, string> Saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, BaseVariable> byName = new Dictionary<string, BaseVariable>(StringComparer.OrdinalIgnoreCase);

        public BaseVariable CreateVariable(string name, EVariableType type, string initialValue, bool persistent,
            EVariableMode mode, PlayerScripts.Player owner, EVariableReplicationMode replicationMode)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (byName.TryGetValue(name, out var old)) return old;
            var v = new BaseVariable(name, type, persistent, mode, replicationMode);
            // A persistent variable that the loaded save holds takes the saved value.
            v.SetValue(persistent && Saved.TryGetValue(name, out var kept) ? kept : initialValue, false);
            byName[name] = v;
            VariableList.Add(v);
            return v;
        }

        public BaseVariable GetVariable(string name)
            => name != null && byName.TryGetValue(name, out var v) ? v : null;

        public void SetVariableValue(string name, string value, bool network = true)
        {
            var v = GetVariable(name);
            if (v == null) { Console.WriteLine("[VariableDatabase] no variable named " + name); return; }
            v.SetValue(value, network);
        }

        /// <summary>The variable's text read as T; a variable that does not exist gives T's default.</summary>
        public T GetValue<T>(string name)
        {
            var v = GetVariable(name);
            if (v == null) return default;
            var s = v.Value ?? "";
            if (typeof(T) == typeof(string)) return (T)(object)s;
            if (typeof(T) == typeof(bool)) return (T)(object)bool.Parse(s);
            return (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public partial class BaseVariable
    {
        public readonly string Name;
        public readonly VariableDatabase.EVariableType VariableType;
        public readonly bool Persistent;
        public readonly EVariableMode VariableMode;
        public readonly EVariableReplicationMode ReplicationMode;
        /// <summary>The value as text: "True"/"False" for a bool, an invariant number for a number.</summary>
        public string Value { get; private set; } = "";
        /// <summary>The connections this variable's value was sent to.</summary>
        public readonly HashSet<Il2CppFishNet.Connection.NetworkConnection> ReplicatedTo = new HashSet<Il2CppFishNet.Connection.NetworkConnection>();

        public BaseVariable(string name, VariableDatabase.EVariableType type, bool persistent, EVariableMode mode, EVariableReplicationMode replication)
        {
            Name = name; VariableType = type; Persistent = persistent; VariableMode = mode; ReplicationMode = replication;
        }

        public void SetValue(string value, bool replicate)
        {
            value ??= "";
            if (VariableType == VariableDatabase.EVariableType.Bool && bool.TryParse(value.Trim(), out var b))
                value = b ? "True" : "False";
            else if (VariableType == VariableDatabase.EVariableType.Number
                     && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                value = f.ToString("R", CultureInfo.InvariantCulture);
            Value = value;
        }

        public Il2CppSystem.Object GetValue() => new Il2CppSystem.String(Value);

        public void ReplicateValue(Il2CppFishNet.Connection.NetworkConnection conn)
        {
            if (conn != null) ReplicatedTo.Add(conn);
        }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemDefinition
    {
        public string ID = "", Name = "", Description = "";

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public partial class CashDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new CashInstance(this, quantity);
    }

    public partial class BuildableItemDefinition
    {
        /// <summary>The prefab that is built when the item is placed.</summary>
        public EntityFramework.BuildableItem BuiltItem;
    }

    public partial class ItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity;
        public string ID => Definition?.ID;
        public string Name => Definition?.Name;

        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }

        public void SetQuantity(int quantity) => Quantity = quantity;
    }

    public partial class CashInstance
    {
        public float Balance;
        public CashInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
        public void SetBalance(float balance, bool blockClear = false) => Balance = balance;
    }

    public partial class ItemSlot
    {
        public ItemInstance ItemInstance;
        public int Quantity => ItemInstance?.Quantity ?? 0;

        public void SetStoredItem(ItemInstance item) => ItemInstance = item;

        public void ChangeQuantity(int change, bool network = true)
        {
            if (ItemInstance == null) return;
            int q = ItemInstance.Quantity + change;
            if (q <= 0) ClearStoredInstance(network);
            else ItemInstance.SetQuantity(q);
        }

        public void ClearStoredInstance(bool network = true) => ItemInstance = null;
    }
}

namespace Il2CppScheduleOne.Product
{
    public partial class ProductDefinition
    {
        public EDrugType DrugType;
        public float MarketValue;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity);
    }

    public partial class ProductItemInstance
    {
        public EQuality Quality = EQuality.Standard;
        /// <summary>Units of product in one item: what its packaging holds.</summary>
        public int Amount = 1;
        public Packaging.PackagingDefinition AppliedPackaging;

        public ProductItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }

        public void SetPackaging(Packaging.PackagingDefinition packaging)
        {
            AppliedPackaging = packaging;
            Amount = packaging != null ? packaging.Quantity : 1;
        }
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public partial class PackagingDefinition
    {
        /// <summary>Units of product one package holds.</summary>
        public int Quantity = 1;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public partial class StorageEntity
    {
        public string StorageEntityName = "";
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        public event Action onContentsChanged;

        /// <summary>How many slots it has; setting it adds or drops slots at the end.</summary>
        public int SlotCount
        {
            get => ItemSlots.Count;
            set
            {
                while (ItemSlots.Count < value) ItemSlots.Add(new ItemSlot());
                while (ItemSlots.Count > value && value >= 0) ItemSlots.RemoveAt(ItemSlots.Count - 1);
            }
        }

        /// <summary>Items held, counting each stack by its quantity.</summary>
        public int ItemCount
        {
            get { int n = 0; foreach (var s in ItemSlots) if (s != null) n += s.Quantity; return n; }
        }

        /// <summary>Puts the item in the first empty slot; with none empty, nothing is stored.</summary>
        public void InsertItem(ItemInstance item, bool network = true)
        {
            if (item == null) return;
            foreach (var s in ItemSlots)
                if (s != null && s.ItemInstance == null) { s.SetStoredItem(item); ContentsChanged(); return; }
            Console.WriteLine($"[Storage] {StorageEntityName}: no empty slot for {item.Name}");
        }

        public void ClearContents()
        {
            foreach (var s in ItemSlots) s?.ClearStoredInstance();
            ContentsChanged();
        }

        public void ContentsChanged() => onContentsChanged?.Invoke();

        // A copy holds slots of its own, empty, as many as the original has.
        protected internal override void OnCloned(UnityEngine.Object original)
        {
            int n = ItemSlots?.Count ?? 0;
            ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            SlotCount = n;
            onContentsChanged = null;
            base.OnCloned(original);
        }
    }

    public partial class WorldStorageEntity
    {
        public Il2CppSystem.Guid GUID;
        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public partial class Equippable_RangedWeapon
    {
        public int ShotsFired;
        public float LastFireTime = -1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            ShotsFired++;
            LastFireTime = Time.time;
        }
    }
}
