// Stand-in for FishNet's managers (NetworkManager, ServerManager, ClientManager and their object tables), written for
// this project. A NetworkManager is a host (server plus its own client, ClientId 0, optionally listening on a loopback
// port for joiners 1, 2, ...) or a client of such a host. Everything received is run on the main thread in
// NetworkManager.Update (or Poll).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        static readonly List<NetworkManager> _instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances { get { _instances.RemoveAll(n => !n); return _instances; } }
        readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<ushort, PrefabObjects> _collections = new Dictionary<ushort, PrefabObjects>();
        ServerManager _server;
        ClientManager _client;

        public ServerManager ServerManager => _server ? _server : (_server = Part<ServerManager>());
        public ClientManager ClientManager => _client ? _client : (_client = Part<ClientManager>());
        T Part<T>() where T : Component
        {
            var c = GetComponent<T>() ?? gameObject.AddComponent<T>();
            if (c is ServerManager s) s.NetworkManager = this; else if (c is ClientManager m) m.NetworkManager = this;
            return c;
        }
        public bool IsServerStarted => ServerManager.Started;

        void Awake() { if (!_instances.Contains(this)) _instances.Add(this); _ = ServerManager; _ = ClientManager; }
        void Update() => Poll();
        void OnDestroy() { StopConnections(); _instances.Remove(this); }
        void OnApplicationQuit() => StopConnections();

        // Host: the server and this process's own client (ClientId 0); with port > 0 joiners can connect on 127.0.0.1:port.
        public bool StartHost(int port = 0)
        {
            if (!ServerManager.StartConnection(port)) return false;
            ClientManager.StartLocal();
            return true;
        }
        // Joins a host on address:port; ClientManager.Started turns true once the host has welcomed this client.
        public bool StartClient(int port, string address = "127.0.0.1") => ClientManager.StartConnection(address, port);
        public void StopConnections() { if (_client) _client.StopConnection(); if (_server) _server.StopConnection(); }

        // Runs what the network threads and the host's own loopback queued, on the caller's (main) thread.
        public int Poll()
        {
            int n = 0;
            while (n < 100000 && _inbox.TryDequeue(out var a))
            {
                n++;
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
            return n;
        }
        internal void Post(Action a) => _inbox.Enqueue(a);

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects
        {
            if (_collections.TryGetValue(spawnableCollectionId, out var po) && po) return po as T;
            if (!createIfMissing || typeof(T).IsAbstract) return null;
            var made = (T)ScriptableObject.CreateInstance(typeof(T));
            made.SetCollectionId(spawnableCollectionId);
            _collections[spawnableCollectionId] = made;
            return made;
        }
        public PrefabObjects GetPrefabObjects(ushort spawnableCollectionId) => _collections.TryGetValue(spawnableCollectionId, out var po) ? po : null;
        public NetworkObject GetPrefab(ushort collectionId, int prefabId) => GetPrefabObjects(collectionId)?.GetObject(false, prefabId);
    }
}

namespace FishNet.Managing.Server
{
    public class ServerObjects { public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>(); }

    public class ServerManager : MonoBehaviour
    {
        readonly Dictionary<string, BroadcastHandlers> _handlers = new Dictionary<string, BroadcastHandlers>();
        readonly Dictionary<int, TcpPeer> _peers = new Dictionary<int, TcpPeer>();
        TcpListener _listener;
        int _nextClientId = 1, _nextObjectId = 1;
        NetworkConnection _local;
        ClientManager _localClient;

        public NetworkManager NetworkManager { get; internal set; }
        public bool Started { get; private set; }
        public ServerObjects Objects { get; } = new ServerObjects();
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public event Action<NetworkConnection> ClientConnected, ClientDisconnected;
        public event Action<NetworkConnection, string, byte[]> CustomReceived;

        // A started server given a port later starts listening on it too.
        public bool StartConnection(int port = 0)
        {
            if (Started && (port <= 0 || _listener != null)) return true;
            if (port > 0)
            {
                // The server listens over TCP on the loopback address only, so joiners must run on
                // the same machine. FishNet hands listening to its configured transport instead.
                try { _listener = new TcpListener(IPAddress.Loopback, port); _listener.Start(); }
                catch (Exception e) { Debug.LogError($"Server could not listen on 127.0.0.1:{port}: {e.Message}"); _listener = null; return false; }
                var listener = _listener;
                new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "FishNet accept" }.Start();
            }
            Started = true;
            return true;
        }

        public void StopConnection(bool sendDisconnectMessage = true)
        {
            if (!Started) return;
            Started = false;
            try { _listener?.Stop(); } catch { }
            _listener = null;
            foreach (var p in _peers.Values.ToList()) p.Close();
            _peers.Clear();
            if (_local != null && _localClient && _localClient.IsLocal) _localClient.StopConnection();
            var gone = Clients.Values.ToList();
            Clients.Clear(); _local = null;
            foreach (var c in gone) ClientDisconnected?.Invoke(c);
            Objects.Spawned.Clear();
        }

        void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); } catch { return; }
                try
                {
                    var peer = new TcpPeer(tcp);
                    peer.Connection = new NetworkConnection(Interlocked.Increment(ref _nextClientId) - 1);
                    NetworkManager.Post(() => Accept(peer));
                    peer.Start((p, frame) => NetworkManager.Post(() => { if (Clients.ContainsKey(p.Connection.ClientId)) Receive(p.Connection, frame); }),
                               p => NetworkManager.Post(() => Drop(p.Connection)));
                }
                catch { try { tcp.Close(); } catch { } }
            }
        }

        void Accept(TcpPeer peer)
        {
            if (!Started || peer.Closed) { peer.Close(); return; }
            var conn = peer.Connection;
            _peers[conn.ClientId] = peer;
            Clients[conn.ClientId] = conn;
            var w = new Writer(); w.WriteUInt8Unpacked(Frames.Welcome); w.WriteInt32(conn.ClientId);
            peer.Send(w.ToArray());
            foreach (var nob in Objects.Spawned.Values.ToList()) if (nob) peer.Send(SpawnFrame(nob));
            ClientConnected?.Invoke(conn);
        }

        void OnDestroy() => StopConnection();

        internal NetworkConnection AddLocal(ClientManager client)
        {
            _localClient = client;
            _local = new NetworkConnection(0, true);
            Clients[0] = _local;
            NetworkManager.Post(() => { if (Clients.TryGetValue(0, out var c) && c == _local) ClientConnected?.Invoke(c); });
            return _local;
        }

        internal void RemoveLocal()
        {
            if (_local == null || !Clients.Remove(0)) return;
            var c = _local; _local = null;
            ClientDisconnected?.Invoke(c);
        }

        void Drop(NetworkConnection conn)
        {
            _peers.Remove(conn.ClientId);
            if (!Clients.Remove(conn.ClientId)) return;
            ClientDisconnected?.Invoke(conn);
        }

        internal void Receive(NetworkConnection from, byte[] frame)
        {
            var r = new Reader(frame);
            switch (r.ReadUInt8Unpacked())
            {
                case Frames.Broadcast:
                    var name = r.ReadStringAllocated(); var ch = (Channel)r.ReadUInt8Unpacked();
                    if (_handlers.TryGetValue(name, out var h)) h.Dispatch(from, r, ch);
                    break;
                case Frames.Custom:
                    var kind = r.ReadStringAllocated(); var data = r.ReadBytesAndSizeAllocated();
                    CustomReceived?.Invoke(from, kind, data);
                    break;
            }
        }

        /// <summary>
        /// requireAuthentication is ignored: every handler here runs for any connection. FishNet
        /// does not pass broadcasts from unauthenticated clients to a handler registered with it
        /// set to true.
        /// </summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast =>
            BroadcastHandlers.For<T>(_handlers).List.Add((c, o, ch) => handler(c, (T)o, ch));

        /// <summary>
        /// The channel is written into the frame, but every frame goes over the same TCP stream.
        /// Unreliable messages therefore arrive reliably and in order here, unlike under FishNet's
        /// transports.
        /// </summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast =>
            SendTo(new[] { connection }, Frames.OfBroadcast(message, channel));
        public void BroadcastExcept<T>(NetworkConnection conn, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast =>
            SendTo(Clients.Values.Where(c => !c.Equals(conn)).ToList(), Frames.OfBroadcast(message, channel));

        // The game world's own replication: a named message with bytes, to every client (conn null) or to one.
        public void SendCustom(string kind, byte[] data) => SendTo(Clients.Values.ToList(), Frames.OfCustom(kind, data));
        public void SendCustom(NetworkConnection conn, string kind, byte[] data) => SendTo(new[] { conn }, Frames.OfCustom(kind, data));
        public void SendCustomExcept(NetworkConnection except, string kind, byte[] data) => SendTo(Clients.Values.Where(c => !c.Equals(except)).ToList(), Frames.OfCustom(kind, data));

        void SendTo(IEnumerable<NetworkConnection> conns, byte[] frame)
        {
            if (!Started) return;
            foreach (var c in conns)
            {
                if (c == null) continue;
                if (_local != null && c.ClientId == 0) { var cm = _localClient; NetworkManager.Post(() => { if (cm && cm.IsLocal && cm.Started) cm.Receive(frame); }); }
                else if (_peers.TryGetValue(c.ClientId, out var p)) p.Send(frame);
            }
        }

        // Gives the object the next ObjectId, puts it in Spawned here and on every client (the host's own client
        // shares the object; joiners build theirs from the same prefab, or a bare object of that name).
        public void Spawn(NetworkObject nob, NetworkConnection owner = null)
        {
            // A spawn goes to every joiner and carries only the name, owner, ids and position.
            // FishNet limits spawns to observers and also sends the object's synchronized state.
            if (!Started || !nob) return;
            if (nob.IsSpawnedOnServer) return;
            nob.NetworkManager = NetworkManager;
            nob.ObjectId = _nextObjectId++;
            nob.Owner = owner ?? nob.Owner;
            Objects.Spawned[nob.ObjectId] = nob;
            if (_local != null && _localClient && _localClient.IsLocal) _localClient.AddSpawned(nob);
            var frame = SpawnFrame(nob);
            foreach (var p in _peers.Values.ToList()) p.Send(frame);
        }
        public void Spawn(GameObject go, NetworkConnection owner = null)
        {
            if (!go) return;
            var nob = go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>();
            Spawn(nob, owner);
        }

        // Takes the object out of Spawned here and on every client; the server's object is destroyed unless destroy is false.
        public void Despawn(NetworkObject nob, bool destroy = true)
        {
            if (ReferenceEquals(nob, null) || !Objects.Spawned.TryGetValue(nob.ObjectId, out var have) || !ReferenceEquals(have, nob)) return;
            Objects.Spawned.Remove(nob.ObjectId);
            if (_local != null && _localClient && _localClient.IsLocal) _localClient.RemoveSpawned(nob.ObjectId, false);
            var w = new Writer(); w.WriteUInt8Unpacked(Frames.Despawn); w.WriteInt32(nob.ObjectId);
            var frame = w.ToArray();
            foreach (var p in _peers.Values.ToList()) p.Send(frame);
            if (destroy && nob) Destroy(nob.gameObject);
        }

        static byte[] SpawnFrame(NetworkObject nob)
        {
            var w = new Writer();
            w.WriteUInt8Unpacked(Frames.Spawn); w.WriteInt32(nob.ObjectId);
            w.WriteUInt16(nob.SpawnableCollectionId); w.WriteUInt16(nob.PrefabId);
            w.WriteInt32(nob.Owner?.ClientId ?? -1); w.WriteString(nob.gameObject.name);
            w.WriteVector3(nob.transform.position);
            return w.ToArray();
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientObjects { public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>(); }

    public class ClientManager : MonoBehaviour
    {
        readonly Dictionary<string, BroadcastHandlers> _handlers = new Dictionary<string, BroadcastHandlers>();
        readonly Dictionary<int, NetworkConnection> _known = new Dictionary<int, NetworkConnection>();
        TcpPeer _peer;
        ServerManager _server;
        int _session;

        public NetworkManager NetworkManager { get; internal set; }
        public bool Started { get; private set; }
        public bool IsLocal { get; private set; }
        public NetworkConnection Connection { get; private set; }
        public ClientObjects Objects { get; } = new ClientObjects();
        public event Action Connected, Disconnected;
        public event Action<string, byte[]> CustomReceived;
        public event Action<NetworkObject> ObjectSpawned, ObjectDespawned;

        internal void StartLocal()
        {
            if (Started) StopConnection();
            IsLocal = true; _session++;
            _server = NetworkManager.ServerManager;
            Connection = _server.AddLocal(this);
            Started = true;
            NetworkManager.Post(() => { if (Started && IsLocal) Connected?.Invoke(); });
        }

        public bool StartConnection(string address, int port)
        {
            if (Started || _peer != null) StopConnection();
            IsLocal = false;
            int session = ++_session;
            var nm = NetworkManager;
            new Thread(() =>
            {
                TcpPeer peer;
                try { var tcp = new TcpClient(); tcp.Connect(address, port); peer = new TcpPeer(tcp); }
                catch (Exception e) { nm.Post(() => { if (session == _session) Debug.LogWarning($"Could not join {address}:{port}: {e.Message}"); }); return; }
                nm.Post(() => { if (session == _session) _peer = peer; else peer.Close(); });
                peer.Start((p, frame) => nm.Post(() => { if (session == _session) Receive(frame); }),
                           p => nm.Post(() => { if (session == _session) Lost(); }));
            }) { IsBackground = true, Name = "FishNet connect" }.Start();
            return true;
        }

        public void StopConnection()
        {
            _session++;
            _peer?.Close(); _peer = null;
            Lost();
        }

        void OnDestroy() => StopConnection();

        void Lost()
        {
            bool was = Started, local = IsLocal;
            Started = false;
            var spawned = Objects.Spawned.Values.ToList();
            Objects.Spawned.Clear(); _known.Clear();
            foreach (var nob in spawned) if (nob) { ObjectDespawned?.Invoke(nob); if (!local) Destroy(nob.gameObject); }
            if (local) { IsLocal = false; if (_server) _server.RemoveLocal(); }
            if (was) Disconnected?.Invoke();
        }

        // A joiner's view of another connection (its own is Connection).
        public NetworkConnection GetConnection(int clientId)
        {
            if (clientId < 0) return null;
            if (Connection != null && Connection.ClientId == clientId) return Connection;
            if (IsLocal && NetworkManager.ServerManager.Clients.TryGetValue(clientId, out var c)) return c;
            if (!_known.TryGetValue(clientId, out c)) _known[clientId] = c = new NetworkConnection(clientId);
            return c;
        }

        internal void Receive(byte[] frame)
        {
            var r = new Reader(frame);
            switch (r.ReadUInt8Unpacked())
            {
                case Frames.Welcome:
                    Connection = new NetworkConnection(r.ReadInt32(), true);
                    Started = true;
                    Connected?.Invoke();
                    break;
                case Frames.Broadcast:
                    var name = r.ReadStringAllocated(); var ch = (Channel)r.ReadUInt8Unpacked();
                    if (_handlers.TryGetValue(name, out var h)) h.Dispatch(Connection, r, ch);
                    break;
                case Frames.Custom:
                    var kind = r.ReadStringAllocated(); var data = r.ReadBytesAndSizeAllocated();
                    CustomReceived?.Invoke(kind, data);
                    break;
                case Frames.Spawn:
                    int id = r.ReadInt32(); ushort col = r.ReadUInt16(), pre = r.ReadUInt16(); int owner = r.ReadInt32();
                    var objName = r.ReadStringAllocated(); var pos = r.ReadVector3();
                    if (Objects.Spawned.TryGetValue(id, out var old) && old) return;
                    var nob = Build(objName, col, pre);
                    if (!nob) return;
                    nob.transform.position = pos;
                    nob.ObjectId = id; nob.SpawnableCollectionId = col; nob.PrefabId = pre;
                    nob.Owner = GetConnection(owner);
                    nob.NetworkManager = NetworkManager;
                    AddSpawned(nob);
                    break;
                case Frames.Despawn:
                    RemoveSpawned(r.ReadInt32(), true);
                    break;
            }
        }

        // A joiner's copy of an object the host spawned: the prefab from the same collection, else a bare GameObject
        // with a NetworkObject.
        NetworkObject Build(string objName, ushort collectionId, ushort prefabId)
        {
            var prefab = NetworkManager.GetPrefab(collectionId, prefabId);
            if (prefab) { var go = Instantiate(prefab.gameObject); go.name = objName; return go.GetComponent<NetworkObject>(); }
            return new GameObject(objName).AddComponent<NetworkObject>();
        }

        internal void AddSpawned(NetworkObject nob)
        {
            Objects.Spawned[nob.ObjectId] = nob;
            ObjectSpawned?.Invoke(nob);
        }

        internal void RemoveSpawned(int objectId, bool destroy)
        {
            if (!Objects.Spawned.TryGetValue(objectId, out var nob)) return;
            Objects.Spawned.Remove(objectId);
            if (!nob) return;
            ObjectDespawned?.Invoke(nob);
            if (destroy) Destroy(nob.gameObject);
        }

        internal void Forget(NetworkObject nob) { if (Objects.Spawned.TryGetValue(nob.ObjectId, out var n) && ReferenceEquals(n, nob)) Objects.Spawned.Remove(nob.ObjectId); }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast =>
            BroadcastHandlers.For<T>(_handlers).List.Add((c, o, ch) => handler((T)o, ch));

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast => Send(Frames.OfBroadcast(message, channel));
        // The game world's own replication: a named message with bytes, to the server.
        public void SendCustom(string kind, byte[] data) => Send(Frames.OfCustom(kind, data));

        void Send(byte[] frame)
        {
            if (!Started) return;
            if (IsLocal)
            {
                var sm = _server; var me = Connection;
                NetworkManager.Post(() => { if (sm && sm.Started && sm.Clients.TryGetValue(0, out var c) && ReferenceEquals(c, me)) sm.Receive(me, frame); });
            }
            else _peer?.Send(frame);
        }
    }
}
