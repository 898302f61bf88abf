// Stand-in for the Unity engine (UnityEngine): objects, components, the transform hierarchy, scenes,
// Instantiate/Destroy and the object queries. Nothing is drawn; state is kept and computed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        internal static readonly LiveObjects Live = new LiveObjects();
        /// <summary>Every object not destroyed; Version counts its changes.</summary>
        internal sealed class LiveObjects : List<Object>
        {
            internal int Version;
            public new void Add(Object o) { Version++; base.Add(o); }
            public new bool Remove(Object o) { Version++; return base.Remove(o); }
        }
        internal bool destroyed;
        string objName = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);
        public override string ToString() => name + " (" + GetType().Name + ")";

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        protected internal virtual void OnDestroyed() { }

        public static void Destroy(Object o) => DestroyImmediate(o);
        /// <summary>
        /// The delay is ignored and the object is destroyed at once. Unity waits the given seconds
        /// and then destroys the object at the end of that frame. The overload above also destroys
        /// at once, where Unity waits until the current update loop ends.
        /// </summary>
        public static void Destroy(Object o, float t) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o) => DestroyImmediate(o, false);
        public static void DestroyImmediate(Object o, bool allowAssets)
        {
            if (!Alive(o)) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Transform t) t.gameObject.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else { o.destroyed = true; Live.Remove(o); o.OnDestroyed(); }
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return;
            // A child object is handled by moving its whole root tree to the kept scene. Unity
            // only honours DontDestroyOnLoad on root GameObjects and leaves a child where it is,
            // with a warning.
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)Clone(original, null, pos, rot, true);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object => (T)Clone(original, parent, pos, rot, true);
        public static Object Instantiate(Object original) => Clone(original, null, null, null, false);

        static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool world)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return CloneTree(g, parent, pos, rot, world);
            if (original is Component c)
            {
                var copy = CloneTree(c.gameObject, parent, pos, rot, world);
                int idx = c.gameObject.components.IndexOf(c);
                return copy.components[idx];
            }
            var o = (Object)original.MemberwiseCloneObject();
            o.destroyed = false; Live.Add(o);
            o.name = original.name + "(Clone)";
            o.OnCloned(original);
            return o;
        }

        protected internal virtual void OnCloned(Object original) { }

        internal object MemberwiseCloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.ReassignPointer();
            return copy;
        }
        internal void ReassignPointer() => typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)
            .GetField("pointer", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(this, new IntPtr(Interlocked.NextPointer()));

        static GameObject CloneTree(GameObject src, Transform parent, Vector3? pos, Quaternion? rot, bool world)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyGo(src, map);
            foreach (var kv in map)
                if (kv.Value is Component nc) Remap(nc, map);
            copy.name = src.name + "(Clone)";
            var t = copy.transform;
            var ws = src.transform;
            t.SetParent(parent, false);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent == null || world) { t.position = ws.position; t.rotation = ws.rotation; }
            foreach (var kv in map)
                if (kv.Value is Component nc) nc.OnCloned((Object)kv.Key);
            return copy;
        }

        static GameObject CopyGo(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, skipTransform: true);
            map[src] = go;
            go.layer = src.layer; go.tag = src.tag; go.isStatic = src.isStatic; go.selfActive = src.selfActive;
            foreach (var c in src.components)
            {
                var nc = (Component)c.MemberwiseCloneObject();
                nc.destroyed = false; Live.Add(nc);
                nc.go = go;
                if (nc is MonoBehaviour mb) mb.awoken = false;
                go.components.Add(nc);
                map[c] = nc;
                if (nc is Transform nt) { go.tr = nt; nt.children = new List<Transform>(); nt.parent_ = null; }
            }
            foreach (var ch in src.transform.children)
            {
                var cg = CopyGo(ch.gameObject, map);
                cg.transform.parent_ = go.tr;
                go.tr.children.Add(cg.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static void Remap(Component c, Dictionary<object, object> map)
        {
            var ty = c.GetType();
            if (!fieldCache.TryGetValue(ty, out var fs))
            {
                var l = new List<FieldInfo>();
                for (var t = ty; t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) || f.FieldType.IsArray || f.FieldType.IsGenericType) l.Add(f);
                fieldCache[ty] = fs = l.ToArray();
            }
            foreach (var f in fs)
            {
                var v = f.GetValue(c);
                if (v == null) continue;
                if (v is Object && map.TryGetValue(v, out var nv)) f.SetValue(c, nv);
                else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                {
                    var na = (Array)arr.Clone();
                    for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is object e && map.TryGetValue(e, out var ne)) na.SetValue(ne, i);
                    f.SetValue(c, na);
                }
                else if (v is IList list && !(v is Array) && f.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0]))
                {
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) nl.Add(e != null && map.TryGetValue(e, out var ne) ? ne : e);
                    f.SetValue(c, nl);
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => Alive(o) && InScene(o) && (includeInactive || ActiveEnough(o))).ToArray();
        public static Object[] FindObjectsOfType(Type t) => Live.Where(o => t.IsInstanceOfType(o) && Alive(o) && InScene(o) && ActiveEnough(o)).ToArray();
        public static Object FindObjectOfType(Type t) => FindObjectsOfType(t).FirstOrDefault();

        internal static bool InScene(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            return go == null || go.sceneHandle != 0;
        }
        internal static bool ActiveEnough(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
            return true;
        }
    }

    static class Interlocked
    {
        static long next = 0x40000000;
        public static long NextPointer() => System.Threading.Interlocked.Add(ref next, 16);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool selfActive = true;
        internal int sceneHandle;
        public int layer;
        public bool isStatic;
        string tagName = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] comps) : this(name, false) { foreach (var c in comps) AddComponent(c); }
        internal GameObject(string name, bool skipTransform)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            if (!skipTransform) { tr = new Transform(); tr.go = this; components.Add(tr); }
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get => tagName; set => tagName = value; }
        public bool CompareTag(string t) => tagName == t;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = tr; t != null; t = t.parent_) if (!t.go.selfActive) return false;
                return sceneHandle != 0 && !destroyed;
            }
        }
        public void SetActive(bool v)
        {
            if (selfActive == v) return;
            selfActive = v;
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.ActiveChanged();
        }
        public Scene scene => new Scene(sceneHandle);

        internal void MoveToScene(int handle)
        {
            sceneHandle = handle;
            foreach (var c in tr.children) c.go.MoveToScene(handle);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(Transform) || t == typeof(RectTransform) && tr is RectTransform) return tr;
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            if (c is RectTransform rt && tr != null)
            {
                // A RectTransform replaces the plain Transform, keeping its place in the hierarchy.
                rt.CopyFrom(tr);
                components[components.IndexOf(tr)] = rt;
                tr.ReplaceWith(rt);
                tr.destroyed = true; Live.Remove(tr);
                tr = rt;
                return rt;
            }
            components.Add(c);
            c.Added();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            components.Remove(c);
            c.destroyed = true; Live.Remove(c);
            c.OnDestroyed();
        }

        internal void DestroyTree()
        {
            foreach (var ch in tr.children.ToArray()) ch.go.DestroyTree();
            tr.parent_?.children.Remove(tr);
            tr.parent_ = null;
            foreach (var c in components.ToArray()) { c.destroyed = true; Live.Remove(c); c.OnDestroyed(); }
            destroyed = true; Live.Remove(this);
            OnDestroyed();
        }

        public T GetComponent<T>() => tr.GetComponent<T>();
        public Component GetComponent(Type t) => tr.GetComponent(t);
        public Component GetComponent(string t) => tr.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => tr.TryGetComponent(out c);
        public T[] GetComponents<T>() => tr.GetComponents<T>();
        public T GetComponentInChildren<T>() => tr.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => tr.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => tr.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => tr.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => tr.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => tr.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool inactive) => tr.GetComponentsInParent<T>(inactive);

        public static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            bool rooted = path.StartsWith("/");
            var parts = path.Trim('/').Split('/');
            foreach (var o in Live.ToArray())
            {
                if (!(o is GameObject g) || !Alive(g) || g.sceneHandle == 0 || !g.activeInHierarchy) continue;
                if (g.name != parts[parts.Length - 1]) continue;
                var t = g.tr;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    t = t.parent;
                    if (t == null || t.name != parts[i]) { ok = false; break; }
                }
                if (ok && (!rooted || t.parent == null)) return g;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Live.OfType<GameObject>().Where(g => Alive(g) && g.sceneHandle != 0 && g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public override string name { get => go?.name ?? base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        internal virtual void Added() { }

        public T GetComponent<T>()
        {
            foreach (var c in go.components) if (c is T t && Alive(c)) return t;
            return default;
        }
        public Component GetComponent(Type ty) => go.components.FirstOrDefault(c => ty.IsInstanceOfType(c));
        public Component GetComponent(string ty) => go.components.FirstOrDefault(c => c.GetType().Name == ty);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => go.components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive)
        {
            var l = new List<T>();
            Collect(transform, l, inactive);
            return l.ToArray();
        }
        static void Collect<T>(Transform t, List<T> l, bool inactive)
        {
            if (!inactive && !t.go.activeSelf) return;
            foreach (var c in t.go.components) if (c is T x) l.Add(x);
            foreach (var ch in t.children) Collect(ch, l, inactive);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>(bool inactive) => GetComponentsInParent<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool inactive)
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (inactive || t.go.activeInHierarchy)
                    foreach (var c in t.go.components) if (c is T x) l.Add(x);
            return l.ToArray();
        }
        /// <summary>
        /// Empty body, so no method is ever called. Unity calls the named method on every
        /// MonoBehaviour of the GameObject and logs an error when none has it.
        /// </summary>
        public void SendMessage(string method) { }
    }

    public class Behaviour : Component
    {
        bool en = true;
        public bool enabled { get => en; set { if (en == value) return; en = value; EnabledChanged(); } }
        public bool isActiveAndEnabled => en && go != null && go.activeInHierarchy;
        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        // What the engine's player loop does for a behaviour: Awake once, Update each frame while
        // active and enabled. Stand-ins of the game's behaviours override these.
        internal bool awoken;
        internal override void Added() { PlayerLoop.Behaviours.Add(this); if (go.activeInHierarchy) { awoken = true; Awake(); } }
        internal void ActiveChanged() { if (!awoken && go.activeInHierarchy) { awoken = true; Awake(); } }
        protected internal override void OnCloned(Object original) { PlayerLoop.Behaviours.Add(this); ActiveChanged(); }
        public virtual void Awake() { }
        public virtual void Update() { }
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(routine, this);
        public void StopCoroutine(Coroutine c) => PlayerLoop.StopCoroutine(c);
        public void StopAllCoroutines() => PlayerLoop.StopAll(this);
        public void Invoke(string method, float delay)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) PlayerLoop.StartCoroutine(Delayed(m, delay), this);
        }
        IEnumerator Delayed(MethodInfo m, float delay) { yield return new WaitForSeconds(delay); m.Invoke(this, null); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float s) { seconds = s; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal float seconds;
        public WaitForSecondsRealtime(float s) { seconds = s; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public class WaitUntil : YieldInstruction
    {
        internal Func<bool> pred;
        public WaitUntil(Func<bool> p) { pred = p; }
    }
    public class WaitWhile : YieldInstruction
    {
        internal Func<bool> pred;
        public WaitWhile(Func<bool> p) { pred = p; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        public Transform parent { get => parent_; set => SetParent(value); }

        internal void CopyFrom(Transform t) { lp = t.lp; lr = t.lr; ls = t.ls; parent_ = t.parent_; children = t.children; }
        internal void ReplaceWith(Transform n)
        {
            if (parent_ != null) parent_.children[parent_.children.IndexOf(this)] = n;
            foreach (var c in children) c.parent_ = n;
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(lp, lr, ls);
                return parent_ != null ? parent_.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent_ != null ? parent_.TransformPoint(lp) : lp;
            set => lp = parent_ != null ? parent_.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent_ != null ? parent_.rotation * lr : lr;
            set => lr = (parent_ != null ? Quaternion.Inverse(parent_.rotation) * value : value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent_ != null ? Vector3.Scale(parent_.lossyScale, ls) : ls;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { lp = p; lr = r; }
        public void Translate(Vector3 d) => position += rotation * d;
        public void Translate(Vector3 d, Space s) => position += s == Space.World ? d : rotation * d;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 euler) => localRotation = lr * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = lr * Quaternion.AngleAxis(angle, axis);
        public void Rotate(Vector3 euler, Space s) { if (s == Space.World) rotation = Quaternion.Euler(euler) * rotation; else Rotate(euler); }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up) { var d = target - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, up); }
        public void LookAt(Transform target) => LookAt(target.position);

        public Transform root { get { var t = this; while (t.parent_ != null) t = t.parent_; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// A root transform always reports index 0 here, and the setter below ignores roots. Unity
        /// gives and changes a root's order among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent_ != null ? parent_.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i) { if (parent_ == null) return; parent_.children.Remove(this); parent_.children.Insert(Math.Clamp(i, 0, parent_.children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent_) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 wsc = lossyScale;
            parent_?.children.Remove(this);
            parent_ = p;
            if (p != null) { p.children.Add(this); go.MoveToScene(p.go.sceneHandle); }
            // Moving out of an inactive parent wakes what was waiting, as activation does.
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.ActiveChanged();
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                ls = new Vector3(ps.x != 0 ? wsc.x / ps.x : 0, ps.y != 0 ? wsc.y / ps.y : 0, ps.z != 0 ? wsc.z / ps.z : 0);
            }
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public enum Space { World, Self }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain fields, so setting anchoredPosition or the offsets moves nothing. In
        /// Unity they drive localPosition and sizeDelta.
        /// </summary>
        public Vector2 anchoredPosition, sizeDelta, anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), offsetMin, offsetMax;
        /// <summary>
        /// The size is sizeDelta alone. Unity adds the parent's span between anchorMin and
        /// anchorMax, so the two agree only when both anchors are the same point.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        public void GetWorldCorners(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> corners) => GetWorldCorners((Vector3[])corners);
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size; }
        public enum Axis { Horizontal, Vertical }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)System.Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, in scenes or not, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<T>(Object.Live.ToArray()), Object.Alive));
        /// <summary>
        /// Always gives null here. Unity loads the asset at that path under a Resources folder and
        /// gives null only when none is found.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        /// <summary>
        /// Does nothing and returns nothing here. Unity starts unloading unreferenced assets and
        /// returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }
}
