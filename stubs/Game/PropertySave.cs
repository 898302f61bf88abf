// Stand-in for the game's IL2CPP assemblies: a property's part of the save. Each property writes
// Properties/<name>.json (a business Businesses/<name>.json) with whether it is owned, the items
// built on its grids and its light switches; loading the save marks the owned ones owned again,
// builds their items anew and sets the switches as they were.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public partial class Property
    {
        static readonly JsonSerializerOptions SaveJson = new JsonSerializerOptions { WriteIndented = true };

        string SaveFile(string folder) => Path.Combine(folder, this is Business ? "Businesses" : "Properties", PropertyName + ".json");

        internal static void SaveAll(string folder)
        {
            foreach (var p in Properties.ToArray())
            {
                if (p == null) continue;
                var objects = new List<object>();
                foreach (var g in p.Grids)
                {
                    if (g == null) continue;
                    foreach (var gi in (g.Container != null ? g.Container : g.transform).GetComponentsInChildren<EntityFramework.GridItem>(true))
                        if (gi.OwnerGrid == g && gi.ItemInstance != null)
                            objects.Add(new { ItemID = gi.ItemInstance.ID, GUID = gi.BakedGUID, GridGUID = g.GUID.ToString(),
                                X = gi.OriginCoordinate.x, Y = gi.OriginCoordinate.y, gi.Rotation });
                }
                var f = p.SaveFile(folder);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                var switches = p.GetComponentsInChildren<Misc.ModularSwitch>(true).Select(sw => sw.isOn).ToArray();
                File.WriteAllText(f, JsonSerializer.Serialize(new { p.PropertyCode, p.IsOwned, Objects = objects, Switches = switches }, SaveJson));
            }
        }

        internal static void LoadAll(string folder)
        {
            if (folder == null) return;
            var build = DevUtilities.NetworkSingleton<Building.BuildManager>.Instance;
            foreach (var p in Properties.ToArray())
            {
                var f = p == null ? null : p.SaveFile(folder);
                if (f == null || !File.Exists(f)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                if (doc.RootElement.GetProperty("IsOwned").GetBoolean() && !p.IsOwned) p.RecieveOwned();
                var switches = p.GetComponentsInChildren<Misc.ModularSwitch>(true);
                int i = 0;
                foreach (var on in doc.RootElement.GetProperty("Switches").EnumerateArray())
                    if (i < switches.Length) { if (on.GetBoolean()) switches[i++].SwitchOn(); else switches[i++].SwitchOff(); }
                foreach (var o in doc.RootElement.GetProperty("Objects").EnumerateArray())
                {
                    var grid = p.Grids.FirstOrDefault(g => g != null && g.GUID.ToString() == o.GetProperty("GridGUID").GetString());
                    var def = Registry.GetItem(o.GetProperty("ItemID").GetString()) as ItemFramework.BuildableItemDefinition;
                    if (grid == null || def == null || build == null) continue;
                    build.CreateGridItem(def.GetDefaultInstance(1), grid, new Vector2(o.GetProperty("X").GetSingle(), o.GetProperty("Y").GetSingle()),
                        o.GetProperty("Rotation").GetInt32(), o.GetProperty("GUID").GetString(), null);
                }
            }
        }
    }
}
