// Stand-in for FishNet's transport, written for this project: TCP on loopback with length-prefixed frames, one
// background reader thread per socket; whatever arrives is handed to the NetworkManager's main-thread queue.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet.Managing
{
    // Frame = kind byte + body. Broadcast: type name, channel, payload. Welcome: client id. Spawn: object id,
    // collection id, prefab id, owner id, name, position. Despawn: object id. Custom: kind string, data.
    internal static class Frames
    {
        public const byte Welcome = 1, Broadcast = 2, Spawn = 3, Despawn = 4, Custom = 5;
        public static byte[] OfBroadcast<T>(T message, Channel channel)
        {
            var w = new Writer();
            w.WriteUInt8Unpacked(Broadcast); w.WriteString(typeof(T).FullName); w.WriteUInt8Unpacked((byte)channel);
            w.Write(message);
            return w.ToArray();
        }
        public static byte[] OfCustom(string kind, byte[] data)
        {
            var w = new Writer();
            w.WriteUInt8Unpacked(Custom); w.WriteString(kind); w.WriteBytesAndSize(data ?? Array.Empty<byte>());
            return w.ToArray();
        }
    }

    // The handlers registered for one broadcast type, with the reader that turns its payload back into the struct.
    internal sealed class BroadcastHandlers
    {
        public Func<Reader, object> Read;
        public readonly List<Action<NetworkConnection, object, Channel>> List = new List<Action<NetworkConnection, object, Channel>>();
        public static BroadcastHandlers For<T>(Dictionary<string, BroadcastHandlers> table)
        {
            var name = typeof(T).FullName;
            if (!table.TryGetValue(name, out var h)) table[name] = h = new BroadcastHandlers { Read = r => r.Read<T>() };
            return h;
        }
        public void Dispatch(NetworkConnection from, Reader r, Channel ch)
        {
            var msg = Read(r);
            foreach (var run in List.ToArray())
                try { run(from, msg, ch); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }

    internal sealed class TcpPeer
    {
        const int MaxFrame = 64 << 20;
        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        readonly object _sendLock = new object();
        int _closed;
        public NetworkConnection Connection;
        public bool Closed => _closed != 0;

        public TcpPeer(TcpClient tcp)
        {
            _tcp = tcp; _tcp.NoDelay = true; _tcp.SendTimeout = 5000;
            _stream = tcp.GetStream();
        }

        // Reads frames until the socket ends or fails; onFrame and onClosed run on the reader thread.
        public void Start(Action<TcpPeer, byte[]> onFrame, Action<TcpPeer> onClosed)
        {
            var t = new Thread(() =>
            {
                var head = new byte[4];
                try
                {
                    while (!Closed)
                    {
                        _stream.ReadExactly(head);
                        int n = BinaryPrimitives.ReadInt32LittleEndian(head);
                        if (n <= 0 || n > MaxFrame) throw new InvalidOperationException("bad frame length " + n);
                        var frame = new byte[n];
                        _stream.ReadExactly(frame);
                        onFrame(this, frame);
                    }
                }
                catch (Exception) { }
                Close();
                onClosed(this);
            }) { IsBackground = true, Name = "FishNet TCP reader" };
            t.Start();
        }

        public bool Send(byte[] frame)
        {
            if (Closed) return false;
            try
            {
                var buf = new byte[4 + frame.Length];
                BinaryPrimitives.WriteInt32LittleEndian(buf, frame.Length);
                frame.CopyTo(buf, 4);
                lock (_sendLock) _stream.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception) { Close(); return false; }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { _tcp.Client?.Shutdown(SocketShutdown.Both); } catch { }
            try { _tcp.Close(); } catch { }
        }
    }
}
