// Stand-in for the game's IL2CPP interop layer (Il2CppInterop.Runtime): object pointers, type tests,
// arrays that wrap .NET ones and a class injector that registers nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next = 0x1000;
        /// <summary>
        /// Pointers are a counter stepped by 16, not native addresses as in the interop library.
        /// </summary>
        readonly IntPtr pointer = new IntPtr(Interlocked.Add(ref next, 16));
        public IntPtr Pointer => pointer;
        /// <summary>
        /// Casts test only this object's .NET type; the interop library tests its native IL2CPP
        /// class.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException(GetType().Name + " is not " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IList<T>, IReadOnlyList<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(long size) { items = new T[size]; }
        public Il2CppArrayBase(T[] arr) { items = arr ?? new T[0]; }
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public int Length => items.Length;
        public int Count => items.Length;
        public bool IsReadOnly => false;
        public void Add(T item) => throw new NotSupportedException();
        public void Clear() => Array.Clear(items, 0, items.Length);
        public bool Contains(T item) => Array.IndexOf(items, item) >= 0;
        public void CopyTo(T[] a, int i) => items.CopyTo(a, i);
        public int IndexOf(T item) => Array.IndexOf(items, item);
        public void Insert(int i, T item) => throw new NotSupportedException();
        public bool Remove(T item) => throw new NotSupportedException();
        public void RemoveAt(int i) => throw new NotSupportedException();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(size) { }
        public Il2CppReferenceArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(size) { }
        public Il2CppStructArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(size) { }
        public Il2CppStringArray(string[] arr) : base(arr) { }
        public static implicit operator Il2CppStringArray(string[] a) => a == null ? null : new Il2CppStringArray(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        // The engine stand-in's delegate types are .NET delegates, so a conversion is a re-binding.
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => d == null ? null : (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// Registration does nothing and the check below always says true; the interop library
        /// registers the class with the IL2CPP runtime.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => true;
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public static class Il2CppRuntimeMarker { }
}
