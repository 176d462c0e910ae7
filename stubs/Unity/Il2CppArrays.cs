// Stand-in for Il2CppInterop's managed views of engine arrays: plain arrays underneath.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        /// <summary>
        /// A managed array, unlike Il2CppInterop, whose arrays wrap memory owned by the IL2CPP
        /// runtime.
        /// </summary>
        protected readonly T[] Items;
        public Il2CppArrayBase(long length) { Items = new T[length]; }
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long length) : base(length) { }
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long length) : base(length) { }
    }
}
