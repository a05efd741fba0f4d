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
        public bool Equals(NetworkConnection o) => o is not null && o.ClientId == ClientId;
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instances.Count > 0 ? NetworkManager.Instances[0] : null;
    }
}
