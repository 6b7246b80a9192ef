// Stands in for the Il2CppInterop runtime pieces that the game process gives a plug-in: IL2CPP
// arrays, the attribute that keeps members out of IL2CPP, and the class injector. A plain
// stand-in for this plug-in's tests and host stand-in, not the real runtime.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private protected readonly T[] items;

        private protected Il2CppArrayBase(T[] items) { this.items = items; }

        public int Length => items.Length;

        public T this[int index] => items[index];

        public void CopyTo(T[] array, int index) => Array.Copy(items, 0, array, index, items.Length);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array is null ? null : (T[])array.items.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] array) : base((T[])array.Clone()) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array is null ? null : new Il2CppReferenceArray<T>(array);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field
                    | AttributeTargets.Event | AttributeTargets.Constructor)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (registered) registered.Add(typeof(T));
        }

        internal static bool IsRegistered(Type type)
        {
            lock (registered) return registered.Contains(type);
        }
    }
}
