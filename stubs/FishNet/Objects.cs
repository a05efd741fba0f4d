// Stand-in for FishNet's networked objects (NetworkObject, NetworkBehaviour) and prefab collections (PrefabObjects,
// SinglePrefabObjects), written for this project.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        public int ObjectId { get; internal set; } = -1;
        public ushort PrefabId { get; internal set; } = ushort.MaxValue;
        public ushort SpawnableCollectionId { get; internal set; }
        public NetworkManager NetworkManager { get; internal set; }
        public NetworkConnection Owner { get; set; }
        public bool IsSpawnedOnServer => NetworkManager && NetworkManager.ServerManager.Started && NetworkManager.ServerManager.Objects.Spawned.TryGetValue(ObjectId, out var n) && ReferenceEquals(n, this);
        public bool IsSpawnedOnClient => NetworkManager && NetworkManager.ClientManager.Started && NetworkManager.ClientManager.Objects.Spawned.TryGetValue(ObjectId, out var n) && ReferenceEquals(n, this);
        public bool IsSpawned => IsSpawnedOnServer || IsSpawnedOnClient;
        public bool IsServerInitialized => IsSpawnedOnServer;
        public bool IsClientInitialized => IsSpawnedOnClient;
        public bool IsHostInitialized => IsSpawnedOnServer && IsSpawnedOnClient;
        public bool IsOwner => Owner != null && NetworkManager && NetworkManager.ClientManager.Started && NetworkManager.ClientManager.Connection?.ClientId == Owner.ClientId;
        public bool IsOwnerOrServer => IsOwner || IsServerInitialized;
        // The server hands the object to another connection and tells the clients.
        public void GiveOwnership(NetworkConnection owner) { Owner = owner; if (IsSpawnedOnServer) NetworkManager.ServerManager.SendOwnership(this); }
        public void RemoveOwnership() => GiveOwnership(null);
        public void Despawn() { if (IsSpawnedOnServer) NetworkManager.ServerManager.Despawn(this); }
        internal NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true);
        void OnDestroy()
        {
            if (IsSpawnedOnServer) NetworkManager.ServerManager.Despawn(this, false);
            else if (IsSpawnedOnClient) NetworkManager.ClientManager.Forget(this);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject _nob;
        NetworkConnection _owner;
        public NetworkObject NetworkObject => _nob ? _nob : gameObject == null ? null : (_nob = GetComponentInParent<NetworkObject>());
        public NetworkManager NetworkManager { get { var n = NetworkObject; return n && n.NetworkManager ? n.NetworkManager : InstanceFinder.NetworkManager; } }
        public ServerManager ServerManager => NetworkManager ? NetworkManager.ServerManager : null;
        public ClientManager ClientManager => NetworkManager ? NetworkManager.ClientManager : null;
        public NetworkConnection LocalConnection => ClientManager ? ClientManager.Connection : null;
        public NetworkConnection Owner { get { if (_owner != null) return _owner; var n = NetworkObject; return n ? n.Owner : null; } set => _owner = value; }
        public int OwnerId => Owner?.ClientId ?? -1;
        public bool IsServerInitialized => NetworkManager && NetworkManager.IsServerStarted;
        public bool IsClientInitialized => NetworkManager && NetworkManager.IsClientStarted;
        public bool IsServerStarted => IsServerInitialized;
        public bool IsClientStarted => IsClientInitialized;
        public bool IsHostInitialized => IsServerInitialized && IsClientInitialized;
        public bool IsClientOnlyInitialized => IsClientInitialized && !IsServerInitialized;
        public bool IsServerOnlyInitialized => IsServerInitialized && !IsClientInitialized;
        public bool IsOffline => !IsServerInitialized && !IsClientInitialized;
        public bool IsOwner { get { var o = Owner; var me = LocalConnection; return o != null && me != null && IsClientInitialized && o.ClientId == me.ClientId; } }
        public bool IsOwnerOrServer => IsOwner || IsServerInitialized;
        public bool IsSpawned { get { var n = NetworkObject; return n && n.IsSpawned; } }
        public int ObjectId { get { var n = NetworkObject; return n ? n.ObjectId : -1; } }
        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }
    }
}

namespace FishNet.Managing.Object
{
    using FishNet.Object;

    public abstract class PrefabObjects : ScriptableObject
    {
        public ushort CollectionId { get; private set; }
        public void SetCollectionId(ushort id) => CollectionId = id;
        public abstract int GetObjectCount();
        public abstract void Clear();
        public abstract NetworkObject GetObject(bool asServer, int id);
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true);
        public abstract void AddObjects(List<NetworkObject> networkObjects, bool checkForDuplicates = true, bool initializeAdded = true);
        public abstract void AddObjects(NetworkObject[] networkObjects, bool checkForDuplicates = true, bool initializeAdded = true);
        public abstract void RemoveNull();
        public abstract void InitializePrefabRange(int startIndex);
    }

    public class SinglePrefabObjects : PrefabObjects
    {
        readonly List<NetworkObject> _prefabs = new List<NetworkObject>();
        public IReadOnlyList<NetworkObject> Prefabs => _prefabs;
        public override int GetObjectCount() => _prefabs.Count;
        public override void Clear() => _prefabs.Clear();
        public override NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;
        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true) => AddObjects(new List<NetworkObject> { networkObject }, checkForDuplicates, initializeAdded);
        public override void AddObjects(NetworkObject[] networkObjects, bool checkForDuplicates = true, bool initializeAdded = true) => AddObjects(new List<NetworkObject>(networkObjects), checkForDuplicates, initializeAdded);
        public override void AddObjects(List<NetworkObject> networkObjects, bool checkForDuplicates = true, bool initializeAdded = true)
        {
            int start = _prefabs.Count;
            foreach (var n in networkObjects)
            {
                if (checkForDuplicates && (!n || _prefabs.Contains(n))) continue;
                _prefabs.Add(n);
            }
            if (initializeAdded) InitializePrefabRange(start);
        }
        public override void RemoveNull() => _prefabs.RemoveAll(n => !n);
        public override void InitializePrefabRange(int startIndex)
        {
            for (int i = startIndex; i < _prefabs.Count; i++)
                if (_prefabs[i]) { _prefabs[i].PrefabId = (ushort)i; _prefabs[i].SpawnableCollectionId = CollectionId; }
        }
    }

    public class DefaultPrefabObjects : SinglePrefabObjects { }
}
