// Stand-in for Il2CppInterop (the interop layer between managed mods and the IL2CPP game).
// It is not Il2CppInterop's code: it holds only the members this project calls, written from
// the callers. A "native pointer" here is just a unique non-zero number from a counter, set to
// zero when the UnityEngine stand-in destroys the object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;
        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref _lastPointer));

        // Zero once the object is destroyed.
        public IntPtr Pointer { get; internal set; }

        // A zero pointer asks for a fresh one, so every live object has its own non-zero pointer.
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer != IntPtr.Zero ? pointer : NewPointer(); }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // Managed arrays stand in for native arrays; T[] converts implicitly as with the real types.
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new HashSet<Type>();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => _registered.Contains(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    // Marks managed-only members of injected classes that the IL2CPP side must not see.
    [AttributeUsage(AttributeTargets.All)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
