// Stands in for the Unity engine (Unity.Collections): allocator labels and a managed NativeArray.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Buffer;

        /// <summary>
        /// The allocator is ignored and the data is copied to managed memory.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { m_Buffer = (T[])array.Clone(); }

        public int Length => m_Buffer?.Length ?? 0;
        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get => m_Buffer[index];
            set => m_Buffer[index] = value;
        }

        public void Dispose() { m_Buffer = null; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Buffer ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
