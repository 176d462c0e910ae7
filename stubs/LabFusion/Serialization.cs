// Stand-in for LabFusion's message writing and reading (LabFusion.Network.Serialization): fields
// are written and read in order.
using System;
using System.IO;
using System.Text;

namespace LabFusion.Network.Serialization
{
    public sealed class NetWriter : IDisposable
    {
        readonly MemoryStream _stream = new();
        readonly BinaryWriter _writer;

        NetWriter() { _writer = new BinaryWriter(_stream, Encoding.UTF8); }

        public static NetWriter Create() => new NetWriter();

        public void Write(byte value) => _writer.Write(value);
        public void Write(bool value) => _writer.Write(value);
        public void Write(int value) => _writer.Write(value);
        public void Write(string value) => _writer.Write(value ?? "");
        public void Write(byte[] value) { _writer.Write(value.Length); _writer.Write(value); }

        public byte[] ToArray() { _writer.Flush(); return _stream.ToArray(); }
        public void Dispose() => _writer.Dispose();
    }

    public sealed class NetReader : IDisposable
    {
        readonly BinaryReader _reader;

        NetReader(byte[] bytes) { _reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8); }

        public static NetReader Create(byte[] bytes) => new NetReader(bytes);

        public byte ReadByte() => _reader.ReadByte();
        public bool ReadBoolean() => _reader.ReadBoolean();
        public int ReadInt32() => _reader.ReadInt32();
        public string ReadString() => _reader.ReadString();
        public byte[] ReadBytes() => _reader.ReadBytes(_reader.ReadInt32());
        public void Dispose() => _reader.Dispose();
    }
}
