// Stand-in for FishNet's serializing (FishNet.Serializing): Writer and Reader over a little-endian byte buffer, and the
// GenericWriter/GenericReader delegates that broadcasts are written and read with. Written for this project.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public void WriteInt8Unpacked(sbyte v) => Take(1)[0] = (byte)v;
        public void WriteBoolean(bool v) => Take(1)[0] = v ? (byte)1 : (byte)0;
        public void WriteInt16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), v);
        public void WriteUInt16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
        public void WriteInt32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
        public void WriteUInt32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
        public void WriteInt64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), v);
        public void WriteUInt64(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), v);
        public void WriteSingle(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
        public void WriteDouble(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), v);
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
        public void Write<T>(T value) => Serializer<T>.Write(this, value);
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
        public sbyte ReadInt8Unpacked() => (sbyte)Take(1)[0];
        public bool ReadBoolean() => Take(1)[0] != 0;
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        public string ReadStringAllocated() { int n = ReadInt32(); return n < 0 ? null : Encoding.UTF8.GetString(Take(n)); }
        public byte[] ReadBytesAndSizeAllocated() { int n = ReadInt32(); return n < 0 ? null : Take(n).ToArray(); }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public T Read<T>() => Serializer<T>.Read(this);
    }

    // The delegates set through GenericWriter/GenericReader, or else the type's public fields in declaration order.
    internal static class Serializer<T>
    {
        public static void Write(Writer w, T v) { if (GenericWriter<T>.Write != null) GenericWriter<T>.Write(w, v); else AutoSerializer.Write(w, typeof(T), v); }
        public static T Read(Reader r) => GenericReader<T>.Read != null ? GenericReader<T>.Read(r) : (T)AutoSerializer.Read(r, typeof(T));
    }

    internal static class AutoSerializer
    {
        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type t)
        {
            lock (_fields)
                return _fields.TryGetValue(t, out var f) ? f : _fields[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(x => x.MetadataToken).ToArray();
        }
        public static void Write(Writer w, Type t, object v)
        {
            if (t.IsEnum) { w.WriteInt64(Convert.ToInt64(v)); return; }
            switch (v)
            {
                case bool b: w.WriteBoolean(b); return;
                case byte b: w.WriteUInt8Unpacked(b); return;
                case sbyte b: w.WriteInt8Unpacked(b); return;
                case short s: w.WriteInt16(s); return;
                case ushort s: w.WriteUInt16(s); return;
                case int i: w.WriteInt32(i); return;
                case uint i: w.WriteUInt32(i); return;
                case long l: w.WriteInt64(l); return;
                case ulong l: w.WriteUInt64(l); return;
                case float f: w.WriteSingle(f); return;
                case double d: w.WriteDouble(d); return;
                case Vector3 p: w.WriteVector3(p); return;
                case Quaternion q: w.WriteQuaternion(q); return;
            }
            if (t == typeof(string)) { w.WriteString((string)v); return; }
            if (t == typeof(byte[])) { w.WriteBytesAndSize((byte[])v); return; }
            if (!t.IsValueType) { w.WriteBoolean(v != null); if (v == null) return; }
            foreach (var f in Fields(t)) Write(w, f.FieldType, f.GetValue(v));
        }
        public static object Read(Reader r, Type t)
        {
            if (t.IsEnum) return Enum.ToObject(t, r.ReadInt64());
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(byte)) return r.ReadUInt8Unpacked();
            if (t == typeof(sbyte)) return r.ReadInt8Unpacked();
            if (t == typeof(short)) return r.ReadInt16();
            if (t == typeof(ushort)) return r.ReadUInt16();
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(uint)) return r.ReadUInt32();
            if (t == typeof(long)) return r.ReadInt64();
            if (t == typeof(ulong)) return r.ReadUInt64();
            if (t == typeof(float)) return r.ReadSingle();
            if (t == typeof(double)) return r.ReadDouble();
            if (t == typeof(Vector3)) return r.ReadVector3();
            if (t == typeof(Quaternion)) return r.ReadQuaternion();
            if (t == typeof(string)) return r.ReadStringAllocated();
            if (t == typeof(byte[])) return r.ReadBytesAndSizeAllocated();
            if (!t.IsValueType && !r.ReadBoolean()) return null;
            var o = Activator.CreateInstance(t);
            foreach (var f in Fields(t)) f.SetValue(o, Read(r, f.FieldType));
            return o;
        }
    }
}
