// Stand-in for the Unity engine (UnityEngine): simulated time, the frame loop that steps behaviours
// and coroutines, scenes and their loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        // Each frame advances a fixed step, so runs repeat exactly and minutes pass in seconds.
        public static float FrameStep = 1f / 60f;
        public static float time, unscaledTime, realtimeSinceStartup, fixedTime;
        public static float deltaTime, unscaledDeltaTime;
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
        public static double timeAsDouble => time;
        /// <summary>
        /// Returns deltaTime unchanged, whereas Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime = 0.3333f;
        /// <summary>
        /// Every clock, realtimeSinceStartup included, moves by FrameStep on each call, and
        /// deltaTime is not capped by maximumDeltaTime. In Unity, realtimeSinceStartup follows the
        /// wall clock and fixedTime moves in fixedDeltaTime steps instead of copying time.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameStep;
            deltaTime = FrameStep * timeScale;
            unscaledTime += FrameStep; realtimeSinceStartup += FrameStep;
            time += deltaTime; fixedTime = time;
        }
    }

    /// <summary>The engine's frame: behaviours' Update, then the hooks and coroutines the host drives.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Coroutine> endOfFrame = new List<Coroutine>();

        public static void AdvanceTime() => Time.Advance();

        public static void UpdateBehaviours()
        {
            AI.NavMeshAgent.StepAll(Time.deltaTime);
            Behaviours.RemoveAll(b => !Object.Alive(b));
            foreach (var b in Behaviours.ToArray())
                if (Object.Alive(b) && b.isActiveAndEnabled)
                {
                    try { b.Update(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        public static Coroutine StartCoroutine(IEnumerator routine, MonoBehaviour owner)
        {
            var c = new Coroutine { routine = new Stack(routine), owner = owner };
            routines.Add(c);
            Step(c);
            return c;
        }
        public static void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public static void StopAll(MonoBehaviour owner) { foreach (var c in routines) if (c.owner == owner) c.done = true; }
        public static int Running => routines.Count(c => !c.done);

        /// <summary>Steps each waiting coroutine once; those that wait for the frame's end go later.</summary>
        public static void StepCoroutines()
        {
            foreach (var c in routines.ToArray())
                if (!c.done && !endOfFrame.Contains(c)) Step(c);
            routines.RemoveAll(c => c.done);
        }

        public static void EndOfFrame()
        {
            var due = endOfFrame.ToArray();
            endOfFrame.Clear();
            foreach (var c in due) if (!c.done) Step(c);
            routines.RemoveAll(c => c.done);
        }

        static void Step(Coroutine c)
        {
            var s = (Stack)c.routine;
            if (c.owner != null && !Object.Alive(c.owner)) { c.done = true; return; }
            try
            {
                if (!s.Wait()) return;
                if (!s.MoveNext()) { c.done = true; return; }
                if (s.Current is WaitForEndOfFrame) endOfFrame.Add(c);
            }
            catch (Exception e) { c.done = true; Debug.LogException(e); }
        }

        /// <summary>A coroutine with its nested enumerators and the wait it stands in.</summary>
        sealed class Stack : IEnumerator
        {
            readonly List<IEnumerator> frames = new List<IEnumerator>();
            object wait;
            float until;
            public Stack(IEnumerator root) { frames.Add(root); }
            public object Current => wait;
            public void Reset() { }

            // True when the current wait is over.
            public bool Wait()
            {
                switch (wait)
                {
                    case WaitForSeconds w: return Time.time >= until;
                    case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= until;
                    case WaitUntil w: return w.pred();
                    case WaitWhile w: return !w.pred();
                    case Coroutine other: return other.done;
                    default: return true;
                }
            }

            public bool MoveNext()
            {
                while (frames.Count > 0)
                {
                    var top = frames[frames.Count - 1];
                    if (!top.MoveNext()) { frames.RemoveAt(frames.Count - 1); continue; }
                    var y = top.Current;
                    if (y is IEnumerator nested) { frames.Add(nested); continue; }
                    wait = y;
                    if (y is WaitForSeconds ws) until = Time.time + ws.seconds;
                    else if (y is WaitForSecondsRealtime wr) until = Time.realtimeSinceStartup + wr.seconds;
                    else if (y is WaitUntil wu && wu.pred()) continue;
                    else if (y is WaitWhile ww && !ww.pred()) continue;
                    return true;
                }
                return false;
            }
        }
    }

    public static class Application
    {
        public static string persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "breakwater-game");
        public static string dataPath = persistentDataPath;
        public static bool runInBackground;
        public static bool isPlaying = true;
        public static bool isFocused = true;
        public static string version = "0.0.0";
        public static int targetFrameRate = -1;
        public static bool QuitRequested;
        public static event Action quitting;
        public static void Quit() { QuitRequested = true; quitting?.Invoke(); }
        /// <summary>
        /// The exit code is ignored here.
        /// </summary>
        public static void Quit(int code) => Quit();
    }

    public static class Debug
    {
        public static Action<string> Sink = s => Console.WriteLine(s);
        public static void Log(object o) => Sink?.Invoke(o?.ToString());
        public static void LogWarning(object o) => Sink?.Invoke("[Warning] " + o);
        public static void LogError(object o) => Sink?.Invoke("[Error] " + o);
        public static void LogException(Exception e) => Sink?.Invoke("[Error] " + e);
        /// <summary>
        /// Both draw methods have empty bodies, so nothing is shown; Unity draws these lines in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t) { }
    }

    public static class Random
    {
        /// <summary>
        /// The generator is seeded with a fixed number, so every run draws the same sequence until
        /// InitState is called; Unity seeds its generator differently at each start.
        /// </summary>
        static System.Random rng = new System.Random(12345);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle { get { float a = Range(0, Mathf.PI * 2), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
        public static Vector3 insideUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized * value;
        public static Vector3 onUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int h;
        internal Scene(int handle) { h = handle; }
        public int handle => h;
        internal SceneManager.Data D => SceneManager.Get(h);
        public string name => D?.name;
        /// <summary>
        /// Gives the scene name, whereas in Unity path is the scene asset's path.
        /// </summary>
        public string path => D?.name;
        public int buildIndex => D?.buildIndex ?? -1;
        public bool isLoaded => D != null && D.loaded;
        public bool IsValid() => D != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int me = h;
            return Object.Live.OfType<GameObject>().Where(g => Object.Alive(g) && g.sceneHandle == me && g.transform.parent == null).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
        public bool Equals(Scene o) => h == o.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
    }

    public static class SceneManager
    {
        internal sealed class Data { public int handle; public string name; public int buildIndex; public bool loaded; }
        static readonly List<Data> scenes = new List<Data>();
        static int nextHandle = 2;
        internal static int ActiveHandle = 1;
        internal const int DontDestroyScene = -1;
        static readonly Data dontDestroy = new Data { handle = DontDestroyScene, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };

        /// <summary>What the host does on a load or unload: build the scene's content, call the loader's hooks.</summary>
        public static Action<Scene> ContentBuilder;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static Func<string, int> BuildIndexOf = n => 0;

        internal static Data Get(int h) => h == DontDestroyScene ? dontDestroy : scenes.FirstOrDefault(s => s.handle == h);
        public static int sceneCount => scenes.Count;
        public static Scene GetSceneAt(int i) => new Scene(scenes[i].handle);
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static Scene GetSceneByName(string n) { var d = scenes.FirstOrDefault(s => s.name == n); return new Scene(d?.handle ?? 0); }
        public static bool SetActiveScene(Scene s) { if (!s.IsValid()) return false; ActiveHandle = s.handle; return true; }
        public static void MoveGameObjectToScene(GameObject go, Scene s) { if (go.transform.parent == null) go.MoveToScene(s.handle); }

        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// The scene loads within the call, its content is built and sceneLoaded is raised before
        /// the method returns, and the new scene always becomes active, even for an additive load.
        /// Unity finishes a LoadScene on the next frame and leaves the active scene unchanged for
        /// an additive load.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var old in scenes.ToArray()) Unload(old);
            var d = new Data { handle = nextHandle++, name = name, buildIndex = BuildIndexOf(name), loaded = true };
            scenes.Add(d);
            ActiveHandle = d.handle;
            var sc = new Scene(d.handle);
            ContentBuilder?.Invoke(sc);
            sceneLoaded?.Invoke(sc, mode);
        }

        public static void UnloadScene(string name) { var d = scenes.FirstOrDefault(s => s.name == name); if (d != null) Unload(d); }

        static void Unload(Data d)
        {
            foreach (var g in new Scene(d.handle).GetRootGameObjects()) Object.DestroyImmediate(g);
            d.loaded = false;
            sceneUnloaded?.Invoke(new Scene(d.handle));
            scenes.Remove(d);
            if (ActiveHandle == d.handle) ActiveHandle = scenes.Count > 0 ? scenes[scenes.Count - 1].handle : 0;
        }
    }
}
