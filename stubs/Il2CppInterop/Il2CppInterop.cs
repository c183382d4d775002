// Stand-in for Il2CppInterop (the IL2CPP interop runtime that MelonLoader ships) and the
// Il2CppSystem base types: managed arrays behind the interop array types, TryCast as a plain
// type check, delegate conversion, and the class injector that must know an injected type
// before it can be added as a component.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public Span<T> AsSpan() => Items.AsSpan();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate managed) where TIl2Cpp : Delegate =>
            (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), managed.Target, managed.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(IEnumerable<T> items) : base(items) { }
    }
}
