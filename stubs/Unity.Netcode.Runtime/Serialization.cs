// Stands in for Unity Netcode for GameObjects (Unity.Netcode): INetworkSerializable and BufferSerializer, reading or writing a value through the fast buffers.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public interface IReaderWriter
    {
        bool IsReader { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        private FastBufferReader _reader;
        public BufferSerializerReader(FastBufferReader reader) { _reader = reader; }
        public bool IsReader => true;
        public FastBufferReader GetFastBufferReader() => _reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        private FastBufferWriter _writer;
        public BufferSerializerWriter(FastBufferWriter writer) { _writer = writer; }
        public bool IsReader => false;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => _writer;
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter _implementation;

        public BufferSerializer(TReaderWriter implementation) { _implementation = implementation; }

        public bool IsReader => _implementation.IsReader;
        private FastBufferReader GetFastBufferReader() => _implementation.GetFastBufferReader();
        private FastBufferWriter GetFastBufferWriter() => _implementation.GetFastBufferWriter();

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default)
            where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => SerializeUnmanaged(ref value);

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum
            => SerializeUnmanaged(ref value);

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            if (IsReader) value = new T();
            value.NetworkSerialize(this);
        }

        public void SerializeValue(ref Vector3 value) => SerializeUnmanaged(ref value);
        public void SerializeValue(ref Quaternion value) => SerializeUnmanaged(ref value);

        private void SerializeUnmanaged<T>(ref T value) where T : unmanaged
        {
            if (IsReader) GetFastBufferReader().ReadUnmanaged(out value);
            else GetFastBufferWriter().WriteUnmanaged(in value);
        }
    }
}
