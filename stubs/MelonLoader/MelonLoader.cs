// Stand-in for MelonLoader, the loader that creates the mod and calls its hooks: the mod base class,
// its logger, the UserData folder, coroutines, and the host that drives frames as the loader does.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public sealed class MelonAssembly
    {
        public string Location { get; internal set; }
    }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        /// <summary>Every line written, in order, as the console shows it.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;

        internal static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        public static void Msg(string s) => Write(s);
        public static void Warning(string s) => Write("[WARNING] " + s);
        public static void Error(string s) => Write("[ERROR] " + s);

        public class Instance
        {
            readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string s) => Write("[" + name + "] " + s);
            public void Msg(object o) => Msg(o?.ToString());
            public void Warning(string s) => Write("[" + name + "] [WARNING] " + s);
            public void Warning(object o) => Warning(o?.ToString());
            public void Error(string s) => Write("[" + name + "] [ERROR] " + s);
            public void Error(object o) => Error(o?.ToString());
        }
    }

    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => PlayerLoop.StartCoroutine(routine, null);
        public static void Stop(object c) => PlayerLoop.StopCoroutine(c as Coroutine);
    }

    /// <summary>
    /// The loader's part: creates the mod, calls OnInitializeMelon, calls the scene hooks when the
    /// engine's scenes load and unload, and once a frame OnUpdate, the coroutines, OnLateUpdate and
    /// OnGUI.
    /// </summary>
    public static class MelonHost
    {
        public static MelonMod Mod { get; private set; }
        public static event Action<MelonMod> FrameStarted;

        public static T Load<T>(string name, string userData) where T : MelonMod, new()
        {
            Utils.MelonEnvironment.UserDataDirectory = userData;
            Debug.Sink = s => MelonLogger.Write(s);
            var mod = new T
            {
                LoggerInstance = new MelonLogger.Instance(name),
                MelonAssembly = new MelonAssembly { Location = typeof(T).Assembly.Location },
            };
            Mod = mod;
            SceneManager.sceneLoaded += (s, m) => Hook(() => mod.OnSceneWasLoaded(s.buildIndex, s.name), "OnSceneWasLoaded");
            SceneManager.sceneUnloaded += s => Hook(() => mod.OnSceneWasUnloaded(s.buildIndex, s.name), "OnSceneWasUnloaded");
            Hook(mod.OnInitializeMelon, "OnInitializeMelon");
            return mod;
        }

        // The loader catches and logs what a hook throws; the game goes on.
        static void Hook(Action a, string what)
        {
            try { a(); }
            catch (Exception e) { MelonLogger.Error(what + ": " + e); }
        }

        public static void Frame()
        {
            var mod = Mod;
            PlayerLoop.AdvanceTime();
            FrameStarted?.Invoke(mod);
            PlayerLoop.UpdateBehaviours();
            Hook(mod.OnUpdate, "OnUpdate");
            PlayerLoop.StepCoroutines();
            Hook(mod.OnLateUpdate, "OnLateUpdate");
            GUI.BeginFrame();
            Hook(mod.OnGUI, "OnGUI");
            GUI.EndFrame();
            PlayerLoop.EndOfFrame();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = "UserData";
    }
}
