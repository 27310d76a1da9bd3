// Stands in for LabFusion (a library plus a game's server) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize() => null;

        void Serialize(INetSerializer serializer);
    }

    /// <summary>
    /// Only byte, ushort and float values can be serialized in this stub, while LabFusion's
    /// serializer also handles other types such as int and string.
    /// </summary>
    public interface INetSerializer
    {
        bool IsReader { get; }

        void SerializeValue(ref byte value);

        void SerializeValue(ref ushort value);

        void SerializeValue(ref float value);
    }

    public static class NetSerializerExtensions
    {
        public static void SerializeValue<T>(this INetSerializer serializer, ref T value) where T : INetSerializable, new()
        {
            if (serializer.IsReader)
            {
                value = new T();
            }
            value.Serialize(serializer);
        }
    }

    public sealed class NetWriter : INetSerializer
    {
        private readonly List<byte> _bytes = new List<byte>();

        public bool IsReader => false;

        public static byte[] Write(INetSerializable data)
        {
            var writer = new NetWriter();
            data?.Serialize(writer);
            return writer._bytes.ToArray();
        }

        public void SerializeValue(ref byte value) => _bytes.Add(value);

        public void SerializeValue(ref ushort value) => _bytes.AddRange(BitConverter.GetBytes(value));

        public void SerializeValue(ref float value) => _bytes.AddRange(BitConverter.GetBytes(value));
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly byte[] _bytes;
        private int _position;

        public NetReader(byte[] bytes)
        {
            _bytes = bytes ?? Array.Empty<byte>();
        }

        public bool IsReader => true;

        public void SerializeValue(ref byte value) => value = _bytes[Take(1)];

        public void SerializeValue(ref ushort value) => value = BitConverter.ToUInt16(_bytes, Take(2));

        public void SerializeValue(ref float value) => value = BitConverter.ToSingle(_bytes, Take(4));

        private int Take(int count)
        {
            if (_position + count > _bytes.Length)
            {
                throw new IndexOutOfRangeException("Message is shorter than its data.");
            }
            _position += count;
            return _position - count;
        }
    }
}
