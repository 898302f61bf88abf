// Stand-in for the game's IL2CPP assemblies: the game itself, as far as the mod meets it. It opens
// its menu scene, starts a save (Continue), and builds each scene's content when it loads: the
// managers and the player in Main, the setup screen in the menu. Only what src/ looks up is made.
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppScheduleOne
{
    /// <summary>
    /// The game's own objects in Main that the mod looks up by name, path or type, each part in a
    /// file of its own.
    /// </summary>
    public static partial class MainContent
    {
        public static void Build()
        {
            BuildMap();
            BuildPeople();
            BuildProperty();
            BuildParts();
            BuildDelivery();
        }
        static partial void BuildMap();
        static partial void BuildPeople();
        static partial void BuildProperty();
        static partial void BuildParts();
    }

    public static partial class GameHost
    {
        public const string MenuScene = "Menu", MainScene = "Main";
        /// <summary>Where the player stands when Main loads.</summary>
        public static Vector3 PlayerSpawn = new Vector3(0f, 1f, 0f);
        public const int PlayerLayer = 6;
        /// <summary>Called after the game's own content is made for a scene, before the loader's hooks.</summary>
        public static event Action<Scene> ContentBuilt;

        static GameObject persistent;

        /// <summary>Starts the game: its persistent managers, then the menu scene.</summary>
        public static void Boot(string dataPath)
        {
            Application.persistentDataPath = dataPath;
            Directory.CreateDirectory(dataPath);
            SceneManager.BuildIndexOf = n => n == MenuScene ? 0 : n == MainScene ? 1 : -1;
            SceneManager.ContentBuilder = Build;
            persistent = new GameObject("@Persistent");
            UnityEngine.Object.DontDestroyOnLoad(persistent);
            persistent.AddComponent<LoadManager>();
            persistent.AddComponent<SaveManager>();
            var registry = persistent.AddComponent<Registry>();
            registry.ItemRegistry.Add(new ItemFramework.CashDefinition { ID = "cash", Name = "Cash" });
            registry.ItemRegistry.Add(new Product.Packaging.PackagingDefinition { ID = "baggie", Name = "Baggie", Quantity = 1 });
            registry.ItemRegistry.Add(new Product.ProductDefinition { ID = "meth", Name = "Meth", DrugType = Product.EDrugType.Methamphetamine, MarketValue = 70f });
            registry.ItemRegistry.Add(new Product.ProductDefinition { ID = "cocaine", Name = "Cocaine", DrugType = Product.EDrugType.Cocaine, MarketValue = 150f });
            registry.ItemRegistry.Add(new ItemFramework.BuildableItemDefinition { ID = "launderingstation", Name = "Laundering Station" });
            SaveManager.Saving += SaveGame;
            var net = new GameObject("NetworkManager");
            net.transform.SetParent(persistent.transform);
            net.AddComponent<Il2CppFishNet.Managing.NetworkManager>();
            var loading = new GameObject("LoadingScreen");
            loading.transform.SetParent(persistent.transform);
            var ls = loading.AddComponent<UI.LoadingScreen>();
            ls.Canvas = loading.AddComponent<Canvas>();
            ls.Group = loading.AddComponent<CanvasGroup>();
            var label = new GameObject("Status"); label.transform.SetParent(loading.transform);
            ls.LoadStatusLabel = label.AddComponent<Il2CppTMPro.TextMeshProUGUI>();
            ls.Close();
            SceneManager.LoadScene(MenuScene);
        }

        /// <summary>As a player pressing Continue: loads the newest save, or makes one in slot 0.</summary>
        public static void Continue(string organisation = "Breakwater")
        {
            var latest = LoadManager.SaveGames.Where(s => s != null).OrderByDescending(s => s.DateLastPlayed).FirstOrDefault();
            if (latest != null) { Singleton<LoadManager>.Instance.StartGame(latest); return; }
            var setup = Resources.FindObjectsOfTypeAll<UI.MainMenu.SetupScreen>().First();
            setup.Initialize(0);
            setup.InputField.text = organisation;
            setup.SkipIntroToggle.isOn = true;
            setup.StartGame();
        }

        /// <summary>Leaves the world for the menu, which unloads Main.</summary>
        public static void ExitToMenu() => Singleton<LoadManager>.Instance.ExitToMenu();

        static void Build(Scene s)
        {
            if (s.name == MenuScene) BuildMenu();
            else if (s.name == MainScene) BuildMain();
            ContentBuilt?.Invoke(s);
        }

        // Quotes in nested data stay plain (\" rather than \u0022), as the game writes them.
        static readonly System.Text.Json.JsonSerializerOptions SaveJson = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // What a save writes into the game's folder, in the forms the game (and the mod) read back:
        // the persistent variables, the player's place, the special customers' current group, the
        // NPCs by id, the properties and the world's storage by GUID.
        static void SaveGame(string folder)
        {
            static void Write(string path, object o)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(o, SaveJson));
            }
            var db = NetworkSingleton<Variables.VariableDatabase>.Instance;
            if (db != null)
                Write(Path.Combine(folder, "Variables.json"), new { Variables = db.VariableList.Where(v => v.Persistent).Select(v => new { v.Name, v.Value }) });
            var p = Player.Local;
            if (p != null)
            {
                var at = p.transform.position;
                Write(Path.Combine(folder, "Players", "Player_0", "Player.json"), new { Position = new { x = at.x, y = at.y, z = at.z }, Rotation = p.transform.eulerAngles.y });
            }
            var sc = NetworkSingleton<SpecialCustomers.SpecialCustomerManager>.Instance;
            if (sc != null) Write(Path.Combine(folder, "SpecialCustomers.json"), new { GroupId = sc._currentData?.GroupId ?? "" });
            // Each NPC's own data is a JSON text inside the list, as the game nests its data.
            Write(Path.Combine(folder, "NPCs.json"), new { NPCs = NPCs.NPCManager.NPCRegistry.ToArray().Where(n => n != null)
                .Select(n => System.Text.Json.JsonSerializer.Serialize(new { ID = n.ID, GUID = n.GUID.ToString() })) });
            Write(Path.Combine(folder, "Graffiti.json"), new { Surfaces = UnityEngine.Object.FindObjectsOfType<Graffiti.WorldSpraySurface>(true)
                .Where(w => w.DrawingStrokeCount > 0).Select(w => new { GUID = w.BakedGUID, Strokes = w.DrawingStrokeCount }) });
            Property.Property.SaveAll(folder);
            Write(Path.Combine(folder, "WorldStorageEntities.json"), new { Entities = UnityEngine.Object.FindObjectsOfType<Storage.WorldStorageEntity>(true)
                .Select(w => System.Text.Json.JsonSerializer.Serialize(new { GUID = w.GUID.ToString(), Items = w.ItemSlots.Count(sl => sl?.ItemInstance != null) })) });
        }

        // The player comes back where the save left them.
        static void LoadPlayer(GameObject player, string folder)
        {
            var f = folder == null ? null : Path.Combine(folder, "Players", "Player_0", "Player.json");
            if (f == null || !File.Exists(f)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f));
            var pos = doc.RootElement.GetProperty("Position");
            player.transform.position = new Vector3(pos.GetProperty("x").GetSingle(), pos.GetProperty("y").GetSingle(), pos.GetProperty("z").GetSingle());
            player.transform.rotation = Quaternion.Euler(0, doc.RootElement.GetProperty("Rotation").GetSingle(), 0);
        }

        static void LoadVariables(Variables.VariableDatabase db, string folder)
        {
            var f = folder == null ? null : Path.Combine(folder, "Variables.json");
            if (f == null || !File.Exists(f)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f));
            foreach (var v in doc.RootElement.GetProperty("Variables").EnumerateArray())
                db.Saved[v.GetProperty("Name").GetString()] = v.GetProperty("Value").GetString();
        }

        static void BuildMenu()
        {
            var menu = new GameObject("MainMenu");
            var setupGo = new GameObject("SetupScreen");
            setupGo.transform.SetParent(menu.transform);
            var setup = setupGo.AddComponent<UI.MainMenu.SetupScreen>();
            var field = new GameObject("InputField"); field.transform.SetParent(setupGo.transform);
            setup.InputField = field.AddComponent<Il2CppTMPro.TMP_InputField>();
            var toggle = new GameObject("SkipIntro"); toggle.transform.SetParent(setupGo.transform);
            setup.SkipIntroToggle = toggle.AddComponent<UnityEngine.UI.Toggle>();
            setupGo.SetActive(false);
        }

        static void BuildMain()
        {
            var lm = Singleton<LoadManager>.Instance;
            var managers = new GameObject("Managers");
            managers.AddComponent<GameTime.TimeManager>();
            managers.AddComponent<Vehicles.VehicleManager>();
            managers.AddComponent<Money.MoneyManager>();
            var vars = managers.AddComponent<Variables.VariableDatabase>();
            if (lm != null) LoadVariables(vars, lm.LoadedGameFolderPath);
            managers.AddComponent<NPCs.NPCManager>();
            managers.AddComponent<Delivery.DeliveryManager>();
            managers.AddComponent<Graffiti.GraffitiManager>();
            managers.AddComponent<SpecialCustomers.SpecialCustomerManager>();
            managers.AddComponent<Property.PropertyManager>();
            managers.AddComponent<Building.BuildManager>();
            managers.AddComponent<Law.LawManager>();
            managers.AddComponent<Map.Map>();
            // The gulls over the harbour: a flock and the bird it is made of.
            var birds = new GameObject("Seagulls");
            var gull = new GameObject("Seagull");
            gull.transform.SetParent(birds.transform);
            gull.AddComponent<Il2Cpp.FlockChild>();
            gull.SetActive(false);
            birds.AddComponent<Il2Cpp.FlockController>()._childPrefab = gull.GetComponent<Il2Cpp.FlockChild>();
            var ui = new GameObject("UI");
            ui.AddComponent<UI.NotificationsManager>();
            ui.AddComponent<UI.DailySummary>();
            ui.AddComponent<UI.StorageMenu>();
            var intro = new GameObject("Intro").AddComponent<Cutscenes.IntroManager>();
            var creator = new GameObject("CharacterCreator").AddComponent<CharacterCreator.CharacterCreator>();
            if (lm != null && lm.NewGame && !lm.SkipIntro) { intro.IsPlaying = true; creator.Open(); }
            if (lm != null) lm.NewGame = false;

            var net = Il2CppFishNet.InstanceFinder.NetworkManager;
            var local = new Il2CppFishNet.Connection.NetworkConnection { ClientId = 0, IsLocalClient = true };
            net.ServerManager.Clients.Clear();
            net.ServerManager.Clients.Add(0, local);
            net.ClientManager.Connection = local;

            // The player's layer is one the mod's ground and camera masks leave out.
            LayerMask.Named[PlayerLayer] = "Player";
            var player = new GameObject("Player_Local") { layer = PlayerLayer };
            player.transform.position = PlayerSpawn;
            if (lm != null) LoadPlayer(player, lm.LoadedGameFolderPath);
            var cc = player.AddComponent<CharacterController>();
            cc.center = new Vector3(0, 1, 0);
            var no = player.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            player.AddComponent<PlayerHealth>();
            player.AddComponent<PlayerCrimeData>();
            player.AddComponent<PlayerMovement>();
            player.AddComponent<PlayerInventory>();
            player.AddComponent<Player>();
            var camGo = new GameObject("Camera");
            camGo.transform.SetParent(player.transform, false);
            camGo.transform.localPosition = new Vector3(0, 1.7f, 0);
            camGo.tag = "MainCamera";
            camGo.AddComponent<Camera>();
            player.AddComponent<PlayerCamera>();
            net.ServerManager.Spawn(no, local);
            local.FirstObject = no;

            MainContent.Build();

            var phone = new GameObject("Phone");
            phone.transform.SetParent(player.transform, false);
            phone.AddComponent<UI.Phone.Phone>();
            phone.AddComponent<UI.Phone.ContactsApp.ContactsApp>();
            phone.AddComponent<UI.Phone.Delivery.DeliveryApp>();
            phone.AddComponent<UI.Phone.MapApp.MapApp>();
        }
    }
}
