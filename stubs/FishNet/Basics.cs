// Stand-in for FishNet's small shared types (IBroadcast, Channel, NetworkConnection, InstanceFinder),
// written for this project.
using System;
using FishNet.Managing;

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
}

namespace FishNet.Connection
{
    // One peer as the server sees it (ClientId 0 is the host's own client, joiners are 1, 2, ...); on a client,
    // ClientManager.Connection is its own. Two connections are equal when their ClientIds are.
    public class NetworkConnection : IEquatable<NetworkConnection>
    {
        public NetworkConnection(int clientId, bool isLocalClient = false) { ClientId = clientId; IsLocalClient = isLocalClient; }
        public int ClientId { get; }
        public bool IsLocalClient { get; internal set; }
        public bool IsActive { get; internal set; } = true;
        public bool IsValid => ClientId >= 0;
        public bool IsAuthenticated => IsActive;
        public bool IsHost => IsLocalClient && ClientId == 0;
        public NetworkManager NetworkManager { get; internal set; }
        public void Disconnect(bool immediately) { if (NetworkManager) NetworkManager.ServerManager.Kick(this); }
        public bool Equals(NetworkConnection o) => o is not null && o.ClientId == ClientId;
        public override bool Equals(object o) => Equals(o as NetworkConnection);
        public override int GetHashCode() => ClientId;
        public override string ToString() => $"Id [{ClientId}]";
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instances.Count > 0 ? NetworkManager.Instances[0] : null;
        public static Managing.Server.ServerManager ServerManager => NetworkManager ? NetworkManager.ServerManager : null;
        public static Managing.Client.ClientManager ClientManager => NetworkManager ? NetworkManager.ClientManager : null;
        public static bool IsServerStarted => NetworkManager && NetworkManager.IsServerStarted;
        public static bool IsClientStarted => NetworkManager && NetworkManager.IsClientStarted;
        public static bool IsHostStarted => NetworkManager && NetworkManager.IsHostStarted;
    }
}
