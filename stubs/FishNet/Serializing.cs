// Stand-in for FishNet's serializing (FishNet.Serializing): Writer and Reader over a little-endian byte buffer, and the
// GenericWriter/GenericReader delegates that broadcasts are written and read with. Written for this project.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace FishNet.Serializing
{
    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write;
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read;
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }

    public class Writer
    {
        byte[] _buf = new byte[64];
        int _len;
        public byte[] ToArray() => _buf.AsSpan(0, _len).ToArray();
        Span<byte> Take(int n)
        {
            if (_len + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + n));
            var s = _buf.AsSpan(_len, n); _len += n; return s;
        }
        public void WriteUInt8Unpacked(byte v) => Take(1)[0] = v;
        public void WriteBoolean(bool v) => Take(1)[0] = v ? (byte)1 : (byte)0;
        public void WriteUInt16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
        public void WriteInt32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
        public void WriteUInt64(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), v);
        public void WriteSingle(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
        public void WriteString(string v)
        {
            if (v == null) { WriteInt32(-1); return; }
            var n = Encoding.UTF8.GetByteCount(v);
            WriteInt32(n);
            Encoding.UTF8.GetBytes(v, Take(n));
        }
        public void WriteBytes(byte[] v, int offset, int count) => v.AsSpan(offset, count).CopyTo(Take(count));
        public void WriteBytesAndSize(byte[] v) { if (v == null) { WriteInt32(-1); return; } WriteInt32(v.Length); WriteBytes(v, 0, v.Length); }
        public void WriteVector3(Vector3 v) { WriteSingle(v.x); WriteSingle(v.y); WriteSingle(v.z); }
        public void WriteQuaternion(Quaternion q) { WriteSingle(q.x); WriteSingle(q.y); WriteSingle(q.z); WriteSingle(q.w); }
        public void Write<T>(T value) => GenericWriter<T>.Write(this, value);
    }

    public class Reader
    {
        readonly byte[] _buf;
        readonly int _end;
        int _pos;
        public Reader(byte[] data) : this(data, 0, data.Length) { }
        public Reader(byte[] data, int offset, int count) { _buf = data; _pos = offset; _end = offset + count; }
        public int Remaining => _end - _pos;
        ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || n > Remaining) throw new EndOfStreamException($"Read of {n} bytes past the end of the data ({Remaining} left).");
            var s = _buf.AsSpan(_pos, n); _pos += n; return s;
        }
        public byte ReadUInt8Unpacked() => Take(1)[0];
        public bool ReadBoolean() => Take(1)[0] != 0;
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public string ReadStringAllocated() { int n = ReadInt32(); return n < 0 ? null : Encoding.UTF8.GetString(Take(n)); }
        public byte[] ReadBytesAndSizeAllocated() { int n = ReadInt32(); return n < 0 ? null : Take(n).ToArray(); }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public T Read<T>() => GenericReader<T>.Read(this);
    }
}
