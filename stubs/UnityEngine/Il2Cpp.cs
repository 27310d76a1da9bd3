// Stands in for Il2CppInterop and Il2CppSystem (object base, casts, arrays, types, lists) so BoneMenu builds and runs outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Both casts use the managed "as", so only the object's own .NET type decides the result;
        /// Il2CppInterop checks the IL2CPP class and returns a new wrapper of the target type.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase => this as T ?? throw new InvalidCastException("Can't cast object of type " + GetType().Name + " to type " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        internal readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    // Wraps the given array without copying, so writes reach a caller's plain array.
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Type : Il2CppObjectBase
    {
        internal readonly System.Type SystemType;
        internal Type(System.Type t) { SystemType = t; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
