// Stand-in for the game's IL2CPP assemblies: the menu's setup screen, loading and saving games in
// save folders under Application.persistentDataPath, the loading screen, the intro and the
// character creator.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence
{
    public partial class SaveInfo
    {
        public string SavePath;
        public int SaveSlotNumber;
        public string OrganisationName;
        public DateTime DateCreated, DateLastPlayed;
    }

    public partial class LoadManager
    {
        public const int SaveSlotCount = 5;
        public static string SavesRoot => Path.Combine(Application.persistentDataPath, "Saves");
        public static string SlotPath(int slot) => Path.Combine(SavesRoot, "SaveGame_" + (slot + 1));

        /// <summary>The save slots as the disk holds them; an empty slot is null.</summary>
        public static SaveInfo[] SaveGames
        {
            get
            {
                var all = new SaveInfo[SaveSlotCount];
                for (int i = 0; i < SaveSlotCount; i++)
                {
                    var f = Path.Combine(SlotPath(i), "Game.json");
                    if (!File.Exists(f)) continue;
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    all[i] = new SaveInfo
                    {
                        SavePath = SlotPath(i), SaveSlotNumber = i + 1,
                        OrganisationName = doc.RootElement.GetProperty("OrganisationName").GetString(),
                        DateCreated = File.GetCreationTimeUtc(f), DateLastPlayed = File.GetLastWriteTimeUtc(f),
                    };
                }
                return all;
            }
        }

        public bool IsGameLoaded;
        public bool IsLoading;
        public string LoadedGameFolderPath;
        public SaveInfo ActiveSaveInfo;
        /// <summary>Set for a world that was just created; the intro then plays unless skipped.</summary>
        internal bool NewGame, SkipIntro;

        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool newGame = false)
        {
            ActiveSaveInfo = info;
            LoadedGameFolderPath = info.SavePath;
            IsGameLoaded = false; IsLoading = true;
            Singleton<UI.LoadingScreen>.Instance?.Open();
            GameCoroutines.Start(Load());
        }

        IEnumerator Load()
        {
            yield return null;
            SceneManager.LoadScene("Main");
            yield return null;
            yield return null;
            Il2CppScheduleOne.Property.Property.LoadAll(LoadedGameFolderPath);
            IsLoading = false;
            IsGameLoaded = true;
            Singleton<UI.LoadingScreen>.Instance?.Close();
        }

        public void ExitToMenu()
        {
            IsGameLoaded = false;
            LoadedGameFolderPath = null;
            SceneManager.LoadScene("Menu");
        }
    }

    // The game's own coroutines run on the engine's player loop.
    static class GameCoroutines
    {
        public static void Start(IEnumerator e) => PlayerLoop.StartCoroutine(e, null);
    }

    public partial class SaveManager
    {
        public bool IsSaving;
        public static event Action<string> Saving;
        /// <summary>Writes the loaded game's folder: Game.json, then what the managers add.</summary>
        public void Save()
        {
            var lm = Singleton<LoadManager>.Instance;
            if (lm == null || !lm.IsGameLoaded || string.IsNullOrEmpty(lm.LoadedGameFolderPath)) return;
            IsSaving = true;
            try
            {
                Directory.CreateDirectory(lm.LoadedGameFolderPath);
                Saving?.Invoke(lm.LoadedGameFolderPath);
            }
            finally { IsSaving = false; }
        }
        public void Save(string path) => Save();
    }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    public partial class SetupScreen
    {
        int slot;
        public Il2CppTMPro.TMP_InputField InputField;
        public UnityEngine.UI.Toggle SkipIntroToggle;

        public void Initialize(int saveSlot)
        {
            slot = saveSlot;
            gameObject.SetActive(true);
            if (InputField != null) InputField.text = "";
            if (SkipIntroToggle != null) SkipIntroToggle.isOn = false;
        }

        /// <summary>Makes the new world in the chosen slot and loads it.</summary>
        public void StartGame()
        {
            string name = InputField != null && !string.IsNullOrWhiteSpace(InputField.text) ? InputField.text.Trim() : "Organisation";
            var path = Persistence.LoadManager.SlotPath(slot);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "Game.json"), JsonSerializer.Serialize(new { OrganisationName = name }));
            var lm = Singleton<Persistence.LoadManager>.Instance;
            lm.NewGame = true;
            lm.SkipIntro = SkipIntroToggle != null && SkipIntroToggle.isOn;
            gameObject.SetActive(false);
            lm.StartGame(Persistence.LoadManager.SaveGames[slot], false, true);
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public partial class LoadingScreen
    {
        public Canvas Canvas;
        public CanvasGroup Group;
        public Il2CppTMPro.TextMeshProUGUI LoadStatusLabel;
        public bool IsOpen;
        public void Open()
        {
            IsOpen = true;
            if (Canvas != null) Canvas.enabled = true;
            if (Group != null) Group.alpha = 1f;
            if (LoadStatusLabel != null) LoadStatusLabel.text = "Loading...";
        }
        public void Close()
        {
            IsOpen = false;
            if (Canvas != null) Canvas.enabled = false;
            if (Group != null) Group.alpha = 0f;
        }
    }
}

namespace Il2CppScheduleOne.Cutscenes
{
    public partial class IntroManager
    {
        public bool IsPlaying;
    }
}

namespace Il2CppScheduleOne.CharacterCreator
{
    public partial class CharacterCreator
    {
        public bool IsOpen;
        public void Open() { IsOpen = true; }
        /// <summary>Closes the creator, which ends the intro.</summary>
        public void Done()
        {
            IsOpen = false;
            foreach (var m in Resources.FindObjectsOfTypeAll<Cutscenes.IntroManager>()) m.IsPlaying = false;
        }
    }
}
