// Stands in for Unity Netcode for GameObjects (Unity.Netcode): FastBufferWriter and FastBufferReader, a byte buffer with a position that really writes and reads back values.
using System;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// Marker for structs that may be written by copying their bytes.
    public interface INetworkSerializeByMemcpy { }

    /// Shared storage behind a writer: copies of the struct see the same bytes and position.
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
        public struct ForStructs { }
        public struct ForNetworkSerializable { }

        private BufferStore _store;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _store = new BufferStore
            {
                Bytes = new byte[Math.Max(0, size)],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        public bool IsInitialized => _store != null;
        public int Position => _store.Position;
        public int Length => Math.Max(_store.Length, _store.Position);
        public int Capacity => _store.Bytes.Length;
        public int MaxCapacity => _store.MaxCapacity;

        public void Dispose()
        {
            if (_store != null) _store.Bytes = Array.Empty<byte>();
            _store = null;
        }

        public void Seek(int where)
        {
            where = Math.Min(Math.Max(where, 0), Capacity);
            _store.Length = Length;
            _store.Position = where;
        }

        public void Truncate(int where = -1)
        {
            if (where < 0) where = Position;
            if (where < _store.Position) _store.Position = where;
            if (where < _store.Length) _store.Length = where;
        }

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            Buffer.BlockCopy(_store.Bytes, 0, copy, 0, copy.Length);
            return copy;
        }

        public bool TryBeginWrite(int bytes)
        {
            if (_store.Position + bytes <= Capacity) return true;
            if (_store.Position + bytes > _store.MaxCapacity) return false;
            Grow(_store.Position + bytes);
            return true;
        }

        private void Grow(int needed)
        {
            int size = Math.Max(needed, Math.Min(_store.MaxCapacity, Math.Max(Capacity * 2, 16)));
            var bytes = new byte[size];
            Buffer.BlockCopy(_store.Bytes, 0, bytes, 0, _store.Bytes.Length);
            _store.Bytes = bytes;
        }

        private void Reserve(int bytes)
        {
            if (_store == null) throw new InvalidOperationException("The writer is not initialized.");
            if (!TryBeginWrite(bytes))
                throw new OverflowException("Writing past the end of the buffer");
        }

        internal unsafe void WriteUnmanaged<T>(in T value) where T : unmanaged
        {
            int size = sizeof(T);
            Reserve(size);
            fixed (byte* ptr = &_store.Bytes[_store.Position])
                *(T*)ptr = value;
            _store.Position += size;
        }

        internal void WriteRaw(byte[] value, int size, int offset)
        {
            Reserve(size);
            Buffer.BlockCopy(value, offset, _store.Bytes, _store.Position, size);
            _store.Position += size;
        }

        public static int GetWriteSize(string s, bool oneByteChars = false)
            => sizeof(int) + s.Length * (oneByteChars ? sizeof(byte) : sizeof(char));

        public void WriteByteSafe(byte value) => WriteUnmanaged(value);

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
            => WriteRaw(value, size < 0 ? value.Length - offset : size, offset);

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

        public void WriteValueSafe<T>(in T value, ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
            => WriteUnmanaged(value);

        public void WriteValueSafe<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }

        public void WriteValueSafe<T>(T[] value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            WriteUnmanaged(value.Length);
            for (int i = 0; i < value.Length; i++) WriteUnmanaged(value[i]);
        }

        public void WriteValueSafe(in Vector2 value) => WriteUnmanaged(value);
        public void WriteValueSafe(in Vector3 value) => WriteUnmanaged(value);
        public void WriteValueSafe(in Vector4 value) => WriteUnmanaged(value);
        public void WriteValueSafe(in Quaternion value) => WriteUnmanaged(value);
        public void WriteValueSafe(in Color value) => WriteUnmanaged(value);

        public void WriteValue<T>(in T value, ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => WriteUnmanaged(value);
    }

    public struct FastBufferReader : IDisposable
    {
        private BufferStore _store;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            var bytes = new byte[length];
            Buffer.BlockCopy(buffer, offset, bytes, 0, length);
            _store = new BufferStore { Bytes = bytes, Length = length, MaxCapacity = length };
        }

        public bool IsInitialized => _store != null;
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
        public void ReadByteSafe(out byte value) => ReadUnmanaged(out value);

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Require(size);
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
                if (oneByteChars) { ReadUnmanaged(out byte b); chars[i] = (char)b; }
                else ReadUnmanaged(out chars[i]);
            }
            s = new string(chars);
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => ReadUnmanaged(out value);

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum
            => ReadUnmanaged(out value);

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForStructs unused = default) where T : unmanaged, INetworkSerializeByMemcpy
            => ReadUnmanaged(out value);

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }

        public void ReadValueSafe<T>(out T[] value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            ReadUnmanaged(out int length);
            if (length < 0) throw new OverflowException("Negative array length");
            value = new T[length];
            for (int i = 0; i < length; i++) ReadUnmanaged(out value[i]);
        }

        public void ReadValueSafe(out Vector2 value) => ReadUnmanaged(out value);
        public void ReadValueSafe(out Vector3 value) => ReadUnmanaged(out value);
        public void ReadValueSafe(out Vector4 value) => ReadUnmanaged(out value);
        public void ReadValueSafe(out Quaternion value) => ReadUnmanaged(out value);
        public void ReadValueSafe(out Color value) => ReadUnmanaged(out value);

        public void ReadValue<T>(out T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => ReadUnmanaged(out value);
    }
}
