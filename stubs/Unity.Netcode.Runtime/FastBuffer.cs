// Stands in for Unity Netcode for GameObjects (Unity.Netcode): FastBufferWriter and FastBufferReader, a byte buffer with a position that really writes and reads back values.
using System;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// Shared storage behind a writer or reader: copies of the struct see the same bytes and position.
    internal sealed class BufferStore
    {
        internal byte[] Bytes;
        internal int Position;
        internal int Length;
        internal int MaxCapacity;
    }

    public struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }
        public struct ForEnums { }
        public struct ForNetworkSerializable { }

        private BufferStore _store;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array that grows by copying;
        /// Unity Netcode allocates native memory with the given allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _store = new BufferStore
            {
                Bytes = new byte[Math.Max(0, size)],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        public int Length => _store.Position;

        /// <summary>
        /// Only this copy drops the store, so other copies of the writer still see the same bytes;
        /// in Unity Netcode, Dispose frees the shared native memory for every copy.
        /// </summary>
        public void Dispose() => _store = null;

        internal byte[] ToArray()
        {
            var copy = new byte[_store.Position];
            Buffer.BlockCopy(_store.Bytes, 0, copy, 0, copy.Length);
            return copy;
        }

        /// Makes room for the bytes, growing up to the writer's maximum size; past it the write overflows.
        private void Reserve(int bytes)
        {
            if (_store == null) throw new InvalidOperationException("The writer is not initialized.");
            int needed = _store.Position + bytes;
            if (needed <= _store.Bytes.Length) return;
            if (needed > _store.MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
            var grown = new byte[Math.Max(needed, Math.Min(_store.MaxCapacity, _store.Bytes.Length * 2))];
            Buffer.BlockCopy(_store.Bytes, 0, grown, 0, _store.Position);
            _store.Bytes = grown;
        }

        internal unsafe void WriteUnmanaged<T>(in T value) where T : unmanaged
        {
            int size = sizeof(T);
            Reserve(size);
            fixed (byte* ptr = &_store.Bytes[_store.Position])
                *(T*)ptr = value;
            _store.Position += size;
        }

        public static int GetWriteSize(string s, bool oneByteChars = false)
            => sizeof(int) + s.Length * (oneByteChars ? sizeof(byte) : sizeof(char));

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            Reserve(size);
            Buffer.BlockCopy(value, offset, _store.Bytes, _store.Position, size);
            _store.Position += size;
        }

        /// A string goes as its length (4 bytes), then one byte per char with oneByteChars, else two.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Reserve(GetWriteSize(s, oneByteChars));
            WriteUnmanaged((uint)s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) WriteUnmanaged((byte)s[i]);
                else WriteUnmanaged(s[i]);
            }
        }

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => WriteUnmanaged(value);

        public void WriteValueSafe<T>(in T value, ForEnums unused = default) where T : unmanaged, Enum
            => WriteUnmanaged(value);

        public void WriteValueSafe<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }

        public void WriteValueSafe(in Vector3 value) => WriteUnmanaged(value);
        public void WriteValueSafe(in Quaternion value) => WriteUnmanaged(value);
    }

    public struct FastBufferReader : IDisposable
    {
        private BufferStore _store;

        /// A reader over a copy of the bytes written so far.
        public FastBufferReader(FastBufferWriter writer, Allocator allocator)
        {
            byte[] bytes = writer.ToArray();
            _store = new BufferStore { Bytes = bytes, Length = bytes.Length, MaxCapacity = bytes.Length };
        }

        public int Position => _store.Position;
        public int Length => _store.Length;

        public void Dispose() => _store = null;

        public void Seek(int where) => _store.Position = Math.Min(Math.Max(where, 0), _store.Length);

        public bool TryBeginRead(int bytes) => bytes >= 0 && _store.Position + bytes <= _store.Length;

        private void Require(int bytes)
        {
            if (_store == null) throw new InvalidOperationException("The reader is not initialized.");
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
        }

        internal unsafe void ReadUnmanaged<T>(out T value) where T : unmanaged
        {
            int size = sizeof(T);
            Require(size);
            fixed (byte* ptr = &_store.Bytes[_store.Position])
                value = *(T*)ptr;
            _store.Position += size;
        }

        public void ReadByte(out byte value) => ReadUnmanaged(out value);

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Require(size);
            // A null or too-short array is grown here; Unity Netcode copies into the array as
            // given and does not resize it.
            if (value == null || value.Length < offset + size) Array.Resize(ref value, offset + size);
            Buffer.BlockCopy(_store.Bytes, _store.Position, value, offset, size);
            _store.Position += size;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadUnmanaged(out uint length);
            Require(checked((int)length * (oneByteChars ? 1 : 2)));
            var chars = new char[length];
            for (int i = 0; i < chars.Length; i++)
            {
                if (oneByteChars)
                {
                    ReadUnmanaged(out byte b);
                    chars[i] = (char)b;
                }
                else
                {
                    ReadUnmanaged(out chars[i]);
                }
            }
            s = new string(chars);
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => ReadUnmanaged(out value);

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum
            => ReadUnmanaged(out value);

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }

        public void ReadValueSafe(out Vector3 value) => ReadUnmanaged(out value);
        public void ReadValueSafe(out Quaternion value) => ReadUnmanaged(out value);

        /// <summary>
        /// Bounds are checked here just as in ReadValueSafe, so no TryBeginRead is needed first;
        /// Unity Netcode's ReadValue expects a prior TryBeginRead covering the bytes.
        /// </summary>
        public void ReadValue<T>(out T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => ReadUnmanaged(out value);
    }
}
