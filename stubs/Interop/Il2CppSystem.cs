// Stand-in for the game's IL2CPP corlib (Il2CppSystem): the object root, its type, Guid, GC, Action,
// and the generic collections, which wrap .NET ones.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.From(GetType());
        public virtual string ToString(string unused) => ToString();
    }

    public class Type : Object
    {
        readonly System.Type t;
        Type(System.Type t) { this.t = t; }
        public static Type From(System.Type t) => new Type(t);
        public string Name => t.Name;
        public string FullName => t.FullName;
        public Il2CppSystem.Reflection.FieldInfo GetField(string name)
        {
            var f = t.GetField(name);
            return f == null ? null : new Il2CppSystem.Reflection.FieldInfo(f);
        }
    }

    public struct Guid
    {
        readonly System.Guid g;
        Guid(System.Guid g) { this.g = g; }
        public static Guid Parse(string s) => new Guid(System.Guid.Parse(s));
        public static Guid NewGuid() => new Guid(System.Guid.NewGuid());
        public override string ToString() => g.ToString();
    }

    public static class GC
    {
        /// <summary>
        /// Counts come from the .NET garbage collector of this process, where the game's corlib
        /// reports those of the IL2CPP runtime's collector.
        /// </summary>
        public static int CollectionCount(int gen) => System.GC.CollectionCount(gen);
    }

    public delegate void Action();
    public delegate void Action<T>(T a);

    public class String : Object
    {
        readonly string s;
        public String(string s) { this.s = s; }
        public static implicit operator String(string s) => new String(s);
        public static implicit operator string(String s) => s?.s;
        public override string ToString() => s;
    }
}

namespace Il2CppSystem.Reflection
{
    public class FieldInfo : Il2CppSystem.Object
    {
        readonly System.Reflection.FieldInfo f;
        public FieldInfo(System.Reflection.FieldInfo f) { this.f = f; }
        public string Name => f.Name;
        public object GetValue(object o) => f.GetValue(o);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IList<T>, IReadOnlyList<T>
    {
        readonly System.Collections.Generic.List<T> l;
        public List() { l = new System.Collections.Generic.List<T>(); }
        public List(int capacity) { l = new System.Collections.Generic.List<T>(capacity); }
        public List(IEnumerable<T> items) { l = new System.Collections.Generic.List<T>(items); }
        public T this[int i] { get => l[i]; set => l[i] = value; }
        public int Count => l.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => l.Add(item);
        public void AddRange(IEnumerable<T> items) => l.AddRange(items);
        public void Clear() => l.Clear();
        public bool Contains(T item) => l.Contains(item);
        public void CopyTo(T[] a, int i) => l.CopyTo(a, i);
        public int IndexOf(T item) => l.IndexOf(item);
        public void Insert(int i, T item) => l.Insert(i, item);
        public bool Remove(T item) => l.Remove(item);
        public void RemoveAt(int i) => l.RemoveAt(i);
        public int RemoveAll(Predicate<T> p) => l.RemoveAll(p);
        public T Find(Predicate<T> p) => l.Find(p);
        public bool Exists(Predicate<T> p) => l.Exists(p);
        public T[] ToArray() => l.ToArray();
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => l.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => l.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> d = new System.Collections.Generic.Dictionary<TKey, TValue>();
        public TValue this[TKey k] { get => d[k]; set => d[k] = value; }
        public int Count => d.Count;
        public System.Collections.Generic.Dictionary<TKey, TValue>.KeyCollection Keys => d.Keys;
        public System.Collections.Generic.Dictionary<TKey, TValue>.ValueCollection Values => d.Values;
        public void Add(TKey k, TValue v) => d.Add(k, v);
        public bool Remove(TKey k) => d.Remove(k);
        public bool ContainsKey(TKey k) => d.ContainsKey(k);
        public bool TryGetValue(TKey k, out TValue v) => d.TryGetValue(k, out v);
        public void Clear() => d.Clear();
        public Enumerator GetEnumerator() => new Enumerator(d.GetEnumerator());
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => d.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => d.GetEnumerator();

        public struct Enumerator
        {
            System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator e;
            public Enumerator(System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator e) { this.e = e; }
            public bool MoveNext() => e.MoveNext();
            public KeyValuePair<TKey, TValue> Current => e.Current;
        }
    }
}
