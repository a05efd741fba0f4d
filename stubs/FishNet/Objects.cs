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
        /// <summary>
        /// FishNet keeps this setter non-public and changes ownership through its ownership calls,
        /// but here any code can assign the owner directly.
        /// </summary>
        public NetworkConnection Owner { get; set; }
        public bool IsSpawnedOnServer => NetworkManager && NetworkManager.ServerManager.Started && NetworkManager.ServerManager.Objects.Spawned.TryGetValue(ObjectId, out var n) && ReferenceEquals(n, this);
        public bool IsSpawnedOnClient => NetworkManager && NetworkManager.ClientManager.Started && NetworkManager.ClientManager.Objects.Spawned.TryGetValue(ObjectId, out var n) && ReferenceEquals(n, this);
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
        /// <summary>
        /// Unlike FishNet, where a behaviour's Owner is read-only and always comes from its
        /// NetworkObject, this stub accepts a set value and returns it ahead of the NetworkObject's
        /// owner.
        /// </summary>
        public NetworkConnection Owner { get { if (_owner != null) return _owner; var n = NetworkObject; return n ? n.Owner : null; } set => _owner = value; }
        public bool IsServerInitialized => NetworkManager && NetworkManager.IsServerStarted;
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
        public abstract void AddObjects(List<NetworkObject> networkObjects, bool checkForDuplicates = true, bool initializeAdded = true);
        public abstract void InitializePrefabRange(int startIndex);
    }

    public class SinglePrefabObjects : PrefabObjects
    {
        readonly List<NetworkObject> _prefabs = new List<NetworkObject>();
        public override int GetObjectCount() => _prefabs.Count;
        public override void Clear() => _prefabs.Clear();
        public override NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;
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
        public override void InitializePrefabRange(int startIndex)
        {
            for (int i = startIndex; i < _prefabs.Count; i++)
                if (_prefabs[i]) { _prefabs[i].PrefabId = (ushort)i; _prefabs[i].SpawnableCollectionId = CollectionId; }
        }
    }
}
