// Stand-in for the game's IL2CPP assemblies: the properties and businesses the mod copies or reads
// in Main, in their plainest form. The Storage Unit (a property for sale with its spawn points,
// bounding box, build grid, for-sale sign and light switch), the Laundromat (a business that
// launders), the realtor's conversation that sells them, and the built items of the laundering
// station and a storage rack.
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static partial class MainContent
    {
        static Mesh PropBoxMesh(Vector3 size)
        {
            var h = size * 0.5f;
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var m = new Mesh { name = "Box", vertices = v };
            m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            m.RecalculateBounds();
            return m;
        }

        // The parts a property has: where one arrives outside and inside, its bounding box (a
        // trigger) and its for-sale sign standing on the ground in front of it.
        static T PropMake<T>(string name, string code, float price, Vector3 at, Vector3 size) where T : Property.Property
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var p = go.AddComponent<T>();
            p.propertyName = name; p.propertyCode = code; p.Price = price;
            MapBox(MapNode(go.transform, "Floor", Vector3.zero), new Vector3(0f, -0.1f, 0f), new Vector3(size.x + 6f, 0.2f, size.z + 8f));
            p.SpawnPoint = MapNode(go.transform, "SpawnPoint", new Vector3(0f, 0f, -size.z * 0.5f - 1.5f)).transform;
            p.InteriorSpawnPoint = MapNode(go.transform, "InteriorSpawnPoint", new Vector3(0f, 0f, -size.z * 0.5f + 1.5f)).transform;
            var bounds = MapBox(MapNode(go.transform, "BoundingBox", Vector3.zero), new Vector3(0f, size.y * 0.5f, 0f), size);
            bounds.isTrigger = true;
            p.BoundingBox = bounds;
            p.propertyBoundsColliders = new[] { bounds };
            var sign = MapNode(go.transform, "ForSaleSign", new Vector3(size.x * 0.5f - 1f, 0f, -size.z * 0.5f - 2.5f));
            MapNode(sign.transform, "Board", new Vector3(0f, 1.2f, 0f)).AddComponent<MeshRenderer>().sharedMaterial = MapMaterial("For sale sign");
            p.ForSaleSign = sign;
            return p;
        }

        static partial void BuildProperty()
        {
            // The Storage Unit: 6 x 3 x 8 m, with a build grid of 4 x 4 tiles and a light switch.
            var unit = PropMake<Property.Property>("Storage Unit", "storageunit", 5000f, new Vector3(-60f, 0f, -20f), new Vector3(6f, 3f, 8f));
            unit.NPCSpawnPoint = MapNode(unit.transform, "NPCSpawn", new Vector3(2f, 0f, -5.5f)).transform;
            unit.PoI = MapNode(unit.transform, "PoI", new Vector3(0f, 0f, -4.5f));
            var gridGo = MapNode(unit.transform, "Grid", new Vector3(-1f, 0f, -1f));
            var grid = gridGo.AddComponent<Grid>();
            grid._parentProperty = unit;
            grid.Container = gridGo.transform;
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                {
                    var tile = MapNode(gridGo.transform, $"Grid [{x},{y}]", new Vector3(0.5f * x, 0f, 0.5f * y)).AddComponent<Tile>();
                    tile.x = x; tile.y = y; tile.OwnerGrid = grid;
                    grid.Tiles.Add(tile);
                    grid.CoordinateTilePairs.Add(new CoordinateTilePair { coord = new Coordinate(x, y), tile = tile });
                }
            unit.Grids.Add(grid);
            var sw = MapNode(unit.transform, "Light switch", new Vector3(2.9f, 1.2f, -3.5f));
            sw.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            sw.AddComponent<ModularSwitch>();
            MapNode(sw.transform, "Plate", new Vector3(0f, 0f, 0.01f)).AddComponent<MeshFilter>().sharedMesh = PropBoxMesh(new Vector3(0.08f, 0.12f, 0.02f));

            // The Laundromat: a business for sale that launders up to $2,000 at once.
            var laundromat = PropMake<Property.Business>("Laundromat", "laundromat", 4000f, new Vector3(-90f, 0f, -20f), new Vector3(8f, 3f, 10f));
            laundromat.LaunderCapacity = 2000f;

            // The laundering station that players build: its screen with a camera point, the
            // object one interacts with, and its canvas.
            var def = Registry.GetItem("launderingstation") as ItemFramework.BuildableItemDefinition;
            if (def != null)
            {
                var station = new GameObject("LaunderingStation");
                station.SetActive(false);
                var built = station.AddComponent<EntityFramework.GridItem>();
                var screen = MapNode(station.transform, "Interface", new Vector3(0f, 1.1f, 0f));
                var li = screen.AddComponent<UI.LaunderingInterface>();
                li.Business = null;
                li.cameraPosition = MapNode(screen.transform, "CameraPosition", new Vector3(0f, 0.4f, -0.6f)).transform;
                li.intObj = MapNode(screen.transform, "IntObj", Vector3.zero).AddComponent<Interaction.InteractableObject>();
                li.canvas = MapNode(screen.transform, "Canvas", new Vector3(0f, 0.1f, -0.05f)).AddComponent<Canvas>();
                li.canvas.enabled = false;
                li.launderCapacityLabel = MapNode(li.canvas.transform, "CapacityLabel", new Vector3(0f, 0.1f, 0f)).AddComponent<Il2CppTMPro.TextMeshProUGUI>();
                li.amountSlider = MapNode(li.canvas.transform, "AmountSlider", new Vector3(0f, -0.05f, 0f)).AddComponent<UnityEngine.UI.Slider>();
                def.BuiltItem = built;
            }

            // A small storage rack, the plainest item built on a property's grid.
            if (Registry.GetItem("smallstoragerack") == null) Registry.Instance.ItemRegistry.Add(new ItemFramework.BuildableItemDefinition { ID = "smallstoragerack", Name = "Small Storage Rack" });
            var rack = new GameObject("SmallStorageRack");
            rack.SetActive(false);
            ((ItemFramework.BuildableItemDefinition)Registry.GetItem("smallstoragerack")).BuiltItem = rack.AddComponent<EntityFramework.GridItem>();

            // The realtor's conversation: a property list and a business list, each choice leading
            // to the confirmation; Back returns to the start.
            var conv = ScriptableObject.CreateInstance<Conversation>();
            conv.name = "Realtor_SellProperty";
            DialogueNodeData Node(string label, string text)
            {
                var n = new DialogueNodeData { Guid = System.Guid.NewGuid().ToString(), DialogueNodeLabel = label, DialogueText = text };
                conv.DialogueNodeData.Add(n);
                return n;
            }
            DialogueChoiceData Choice(DialogueNodeData from, string label, string text, DialogueNodeData to)
            {
                var c = new DialogueChoiceData { Guid = System.Guid.NewGuid().ToString(), ChoiceLabel = label, ChoiceText = text };
                conv.NodeLinks.Add(new NodeLinkData { BaseDialogueOrBranchNodeGuid = from.Guid, BaseChoiceOrOptionGUID = c.Guid, TargetNodeGuid = to.Guid });
                return c;
            }
            var entry = Node("ENTRY", "What are you looking for?");
            var props = Node("PROPERTY_CHOICE", "Which property?");
            var biz = Node("BUSINESS_CHOICE", "Which business?");
            var confirm = Node("CONFIRM", "That'll be <PRICE>. Deal?");
            entry.choices = new[] { Choice(entry, "", "I'd like to purchase a property", props), Choice(entry, "", "I'd like to purchase a business", biz) };
            props.choices = new[] { Choice(props, "storageunit", "Storage Unit (<PRICE>)", confirm), Choice(props, "", "Back", entry) };
            biz.choices = new[] { Choice(biz, "laundromat", "Laundromat (<PRICE>)", confirm), Choice(biz, "", "Back", entry) };
            confirm.choices = new[] { Choice(confirm, "CONFIRM_CHOICE", "Deal", entry) };

            // The estate agent who has that conversation, in her office on the mainland.
            var office = new GameObject("Estate agency");
            office.SetActive(false);
            var agent = PeopleNpc<NPCs.NPC>("estate_agent", "Elise", "Marlow", new NPCs.Framework.NPCData(), null, new Vector3(70f, 0f, -20f), office.transform, null);
            UnityEngine.Object.DestroyImmediate(agent.GetComponent<Dialogue.DialogueHandler>());
            agent.gameObject.AddComponent<Dialogue.DialogueHandler_EstateAgent>().dialogueContainers.Add(conv);
            office.SetActive(true);
        }
    }
}
