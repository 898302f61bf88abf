/*
 * Keeps the mod's saved flags in the game's variable database. TryRestore waits until the database
 * exists and a game is loaded. It then creates the mod's bool variables and the numeric Coop
 * fields, and copies their saved values back from the save folder's Variables.json, only on the
 * host. Get and Set read and write the bool flags afterwards. Restored makes the restore run once
 * until Reset clears it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;

namespace Breakwater
{
    public static class NativeState
    {
        public const string BridgeRepaired = "Breakwater_Bridge_Repaired";
        public const string IslandDiscovered = "Breakwater_Island_Discovered";
        public const string BuildersQueued = "Breakwater_Builders_Queued";
        public const string BuildersVisited = "Breakwater_Builders_Visited";
        public const string BuildersDeparted = "Breakwater_Builders_Departed";
        /// <summary>
        /// every bool flag Create makes; apart from Coop.RecordNames, these are the only names
        /// TryRestore copies back from the save.
        /// </summary>
        public static readonly string[] All =
        {
            BridgeRepaired,
            IslandDiscovered,
            BuildersQueued,
            BuildersVisited,
            BuildersDeparted
        };

        /// <summary>
        /// holds name+bool+raw keys already logged, so Get logs a variable once per distinct
        /// reading rather than on every call; Reset does not clear it.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        public static bool Restored;
        public static int RecordsRestored;
        public static string RestoreReport = string.Empty;

        private static VariableDatabase Db
        {
            // gives null while no VariableDatabase instance exists, so callers test for null
            // instead of catching.
            get { return NetworkSingleton<VariableDatabase>.InstanceExists ? NetworkSingleton<VariableDatabase>.Instance : null; }
        }

        /// <summary>
        /// clears only the restore gate and report, so the next TryRestore runs again;
        /// RecordsRestored is zeroed there instead.
        /// </summary>
        public static void Reset()
        {
            Restored = false;
            RestoreReport = string.Empty;
        }

        /// <summary>
        /// each missing name becomes a saved, two-way replicated Bool defaulting to "False", and
        /// existing ones are left alone, so calling it again is harmless. A failure on one name is
        /// logged and the loop goes on to the rest.
        /// </summary>
        public static void Create(VariableDatabase db)
        {
            foreach (string name in All)
            {
                try
                {
                    if (db.GetVariable(name) == null)
                        db.CreateVariable(
                            name,
                            VariableDatabase.EVariableType.Bool,
                            "False",
                            true,
                            EVariableMode.Save,
                            null,
                            EVariableReplicationMode.TwoWay);
                }
                catch (Exception e)
                {
                    BreakwaterMod.Log.Warning("create variable " + name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// the numeric counterpart of Create for a single name, defaulting to "0".
        /// </summary>
        public static void CreateNumber(VariableDatabase db, string n)
        {
            try
            {
                if (db.GetVariable(n) == null)
                    db.CreateVariable(
                        n,
                        VariableDatabase.EVariableType.Number,
                        "0",
                        true,
                        EVariableMode.Save,
                        null,
                        EVariableReplicationMode.TwoWay);
            }
            catch (Exception e)
            {
                BreakwaterMod.Log.Warning("create variable " + n + ": " + e.Message);
            }
        }

        /// <summary>
        /// a read that throws gives 0, so a missing or non-numeric variable reads as 0.
        /// </summary>
        public static float Num(VariableDatabase db, string n, bool fromNetwork)
        {
            float value = 0;
            bool ok = false;
            try
            {
                value = db.GetValue<float>(n);
                ok = true;
            }
            catch
            {
            }
            return ok ? value : 0;
        }

        /// <summary>
        /// returns false only while the database, load manager or loaded game is missing, so it can
        /// be called again later; once past that it returns true even when the file read fails.
        /// </summary>
        public static bool TryRestore()
        {
            if (Restored) return true;
            VariableDatabase variableDatabase = Db;
            LoadManager loadManager = Il2CppScheduleOne.DevUtilities.Singleton<LoadManager>.Instance;
            if (variableDatabase == null || loadManager == null || !loadManager.IsGameLoaded)
                return false;

            // variables exist before the save is read, so SetVariableValue finds them.
            Create(variableDatabase);
            Scamazon.RecInit();
            LowTide.RecInit();
            Blunder.RecInit();
            foreach (string n in Coop.RecordNames)
                CreateNumber(variableDatabase, n);
            foreach (string n in Coop.RequestNames)
                CreateNumber(variableDatabase, n);
            int restored = 0;
            string path = "";
            RecordsRestored = 0;
            Coop.ResetRequests();
            try
            {
                // a null folder path becomes "", leaving the bare relative name "Variables.json".
                path = Path.Combine(loadManager.LoadedGameFolderPath ?? "", "Variables.json");
                if (File.Exists(path))
                {
                    using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
                    {
                        // the root must hold a "Variables" array whose items have string Name and
                        // Value; a missing property throws into the catch, but values set before
                        // the throw stay set.
                        JsonElement.ArrayEnumerator enumerator = document.RootElement.GetProperty("Variables").EnumerateArray();
                        while (enumerator.MoveNext())
                        {
                            JsonElement element = enumerator.Current;
                            string name = element.GetProperty("Name").GetString();
                            bool isRecord = Coop.RecordNames.IndexOf(name) >= 0;
                            // on a guest every entry is skipped, so the file is read but restored
                            // stays 0.
                            if ((Array.IndexOf(All, name) < 0 && !isRecord) || !Coop.IsHost)
                                continue;
                            variableDatabase.SetVariableValue(name, element.GetProperty("Value").GetString(), true);
                            restored++;
                            if (isRecord) RecordsRestored++;
                        }
                    }
                }
                // for example, three flags and two record fields give "restored 5 saved value(s)
                // (2 company record fields)".
                RestoreReport = "native variables ready; restored " + restored + " saved value(s) ("
                    + RecordsRestored + " company record fields) from " + path;
            }
            catch (Exception e)
            {
                RestoreReport = "variable restore failed: " + e.Message;
            }

            BreakwaterMod.Log.Msg(RestoreReport);
            // set even after a failure, so a bad file is not retried until Reset.
            Restored = true;
            return true;
        }

        public static bool Ready
        {
            // also needs BridgeRepaired to exist, showing Create has run on the current database
            // instance.
            get { return Restored && Db != null && Db.GetVariable(BridgeRepaired) != null; }
        }

        public static bool Get(string n)
        {
            VariableDatabase variableDatabase = Db;
            if (variableDatabase == null) return false;
            Il2CppScheduleOne.Variables.BaseVariable variable = variableDatabase.GetVariable(n);
            if (variable == null) return false;

            bool boolValue = false;
            bool typed = false;
            try
            {
                boolValue = variableDatabase.GetValue<bool>(n);
                typed = true;
            }
            catch
            {
            }

            string raw = null;
            try
            {
                Il2CppSystem.Object o = variable.GetValue();
                raw = o != null ? o.ToString() : "null";
            }
            catch
            {
            }
            // the key joins name, typed result and raw text, e.g.
            // "Breakwater_Bridge_RepairedTrueTrue", so a changed value is logged again.
            if (!logged.Contains(n + boolValue + raw))
            {
                logged.Add(n + boolValue + raw);
                BreakwaterMod.Log.Msg("variable " + n + ": GetValue<bool>=" + (typed ? boolValue.ToString() : "n/a") + " raw='" + raw + "'");
            }

            // a guest trusts any raw text over the typed read; the host uses the typed read and
            // falls back to raw, and both compare "true" ignoring case.
            if (!Coop.IsHost && raw != null && raw != "null")
                return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
            if (typed) return boolValue;
            return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static void Set(string n, bool value)
        {
            VariableDatabase variableDatabase = Db;
            if (variableDatabase == null)
            {
                BreakwaterMod.Log.Warning("VariableDatabase not ready; cannot set " + n);
                return;
            }

            // Create adds only the names in All, so a name outside that list still has no variable
            // when the set runs.
            if (variableDatabase.GetVariable(n) == null)
                Create(variableDatabase);

            // writes the same "True"/"False" spelling that Create uses as its default.
            variableDatabase.SetVariableValue(n, value ? "True" : "False", true);
        }
    }
}
