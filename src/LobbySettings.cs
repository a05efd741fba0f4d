using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;
using FishNet.Transporting;
using Newtonsoft.Json;

namespace HowToFishMon
{
    /// <summary>
    /// The host's settings for the whole lobby.
    ///
    /// The host sends every setting the lobby has to agree on (Presets.SyncedEntries) to each
    /// client when they change and to every newcomer. A client keeps its own values aside the
    /// first time, plays by the host's while they are in force, and gets its own back when it
    /// goes offline. The host's values never reach the client's own .cfg.
    /// </summary>
    public static class LobbySettings
    {
        /// <summary>True while a host's settings are in force on this client.</summary>
        public static bool FromHost { get; private set; }

        /// <summary>This client's own values by Presets.KeyOf, kept while the host's are in force. Null otherwise.</summary>
        private static Dictionary<string, string> _own;

        /// <summary>The payload the host last sent this client, so the same settings again change nothing.</summary>
        private static string _received;

        /// <summary>On the host: the payload last sent, and the clients that already have it.</summary>
        private static string _sent;
        private static readonly HashSet<int> _sentTo = new HashSet<int>();

        /// <summary>The synced settings as they are now, values as the .cfg writes them.</summary>
        private static Dictionary<string, string> Current() =>
            Presets.SyncedEntries.ToDictionary(Presets.KeyOf, e => e.GetSerializedValue());

        /// <summary>Host, every frame: a change goes to every client, and the settings to each newcomer.</summary>
        public static void HostTick(NetworkManager nm)
        {
            string now = JsonConvert.SerializeObject(Current());
            // A change makes every client a newcomer again.
            if (now != _sent) { _sent = now; _sentTo.Clear(); }
            var server = nm.ServerManager;
            // Clients that left are forgotten.
            _sentTo.RemoveWhere(id => !server.Clients.ContainsKey(id));
            foreach (var conn in server.Clients.Values.ToList())
            {
                // The host's own client plays by these settings already.
                if (conn.ClientId == Net.MyClientId || !_sentTo.Add(conn.ClientId)) continue;
                server.Broadcast(conn, new MonSettingsMsg { Payload = now }, true, Channel.Reliable);
            }
        }

        /// <summary>Client: the host's settings arrived.</summary>
        public static void OnMessage(MonSettingsMsg m)
        {
            if (string.IsNullOrEmpty(m.Payload) || m.Payload == _received) return;
            var host = JsonConvert.DeserializeObject<Dictionary<string, string>>(m.Payload);
            if (host == null) return;
            _received = m.Payload;
            // Own values are kept only the first time; later messages would otherwise keep the host's.
            if (_own == null) _own = Current();
            Set(host);
            FromHost = true;
        }

        /// <summary>Puts this client's own values back (offline). Does nothing when none are kept.</summary>
        public static void Restore()
        {
            if (_own == null) return;
            Set(_own);
            _own = null;
            FromHost = false;
        }

        /// <summary>Forgets what the host last sent (and, on the host, what went to whom).</summary>
        public static void ResetHostState()
        {
            _received = _sent = null;
            _sentTo.Clear();
        }

        /// <summary>
        /// Saves the .cfg. Under the host's settings the synced entries are written with this
        /// client's own values, and the host's are put back after.
        /// </summary>
        public static void SaveConfig()
        {
            if (!FromHost) { Plugin.Instance.Config.Save(); return; }
            var host = Current();
            Set(_own, true);
            try { Plugin.Instance.Config.Save(); }
            finally { Set(host, true); }
        }

        /// <summary>
        /// Sets the synced entries found in values. A change of the HP rule rescales current HP once,
        /// unless quiet (QuietSettings) for a brief swap that is put back at once.
        /// </summary>
        private static void Set(Dictionary<string, string> values, bool quiet = false)
        {
            Plugin.QuietSettings = quiet;
            try
            {
                foreach (var e in Presets.SyncedEntries)
                    if (values.TryGetValue(Presets.KeyOf(e), out string v)) e.SetSerializedValue(v);
            }
            finally { Plugin.QuietSettings = false; }
        }
    }
}
