// Stand-in for Il2CppInterop (the IL2CPP interop layer that BepInEx's IL2CPP loader brings) and the
// interop Il2CppSystem types the plug-in names: native object identity, casts, class injection,
// interop arrays and the interop List<T>.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;

        /// <summary>The native object's address: stable for the object's life and never zero.</summary>
        public IntPtr Pointer { get; } = new(Interlocked.Increment(ref _nextPointer));

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        public Il2CppSystem.Type GetIl2CppType() => new(GetType().Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of value types.</summary>
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size) { _items = new T[size]; }

        public int Length => _items.Length;

        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        /// <summary>A managed copy, for a host that reads what the plug-in wrote.</summary>
        public T[] ToArray() => (T[])_items.Clone();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }

        /// <summary>
        /// A managed MonoBehaviour from outside the game (an injected class) exists for the runtime
        /// only once it is registered.
        /// </summary>
        public static bool IsKnown(Type type)
        {
            if (type.Assembly == typeof(ClassInjector).Assembly) return true;
            lock (Registered) return Registered.Contains(type);
        }
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        public Type(string name) { Name = name; }

        public string Name { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        public void Add(T item) => _items.Add(item);

        public void Clear() => _items.Clear();
    }
}
