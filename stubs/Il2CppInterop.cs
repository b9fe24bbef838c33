// Stand-in for the Il2CppInterop runtime: type registration, IL2CPP arrays and object casts,
// as plain managed code (no IL2CPP domain here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new HashSet<Type>();
        /// <summary>
        /// Only records the type in a set, whereas the runtime also builds an IL2CPP class for it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { _registered.Add(typeof(T)); }
        internal static bool IsRegistered(Type t) => t.Assembly == typeof(ClassInjector).Assembly || _registered.Contains(t);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// This is a plain as-cast and gives null unless the object already is a T, whereas the
        /// runtime wraps the native object in a new T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        internal T[] ToArray() => (T[])Items.Clone();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long length) : base(new T[length]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(new T[length]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>Marker for the runtime's root namespace, which the plug-in imports.</summary>
    public static class Il2CppRuntimeNamespace { }
}

namespace Il2CppSystem
{
    /// <summary>The IL2CPP System.Object; its static ReferenceEquals compares identities.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}
