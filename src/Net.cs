/*
 * Keeps each player's companion visible to everyone else by riding the game's existing FishNet
 * session. Tick runs every frame: it installs serializers and handlers once per NetworkManager,
 * then sends the local companion's info when it changes or on a heartbeat, and its pose at a fixed
 * rate. Clients send to the host. The host's server handlers overwrite Owner with the sending
 * connection's id and relay the message to every other client, whose client handlers update or
 * spawn one RemoteCompanion per owner id in Remotes. Sell, ability and reward requests are instead
 * executed on the host. All state is static and shared by these paths, and it is wiped whenever
 * the local client is not started.
 */
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace HowToFishMon
{
    // Networked multiplayer sync over FishNet — the same FishNet HowToFish itself
    // uses, so this borrows the game's session instead of opening its own socket.
    //
    //  - Every peer streams its own companion (info, pose, attacks, status) through
    //    the host, which relays it to everyone else; peers render a visual ghost
    //    companion for each other player.
    //  - While the local client isn't started, all sends no-op and every ghost
    //    is cleared.
    //  - The broadcast handlers register from Tick, once per NetworkManager.
    public static class Net
    {
        /// <summary>
        /// Keyed by the owner id the host stamped into each message. Values can be destroyed Unity
        /// objects, which is why every read tests them for truthiness.
        /// </summary>
        public static readonly Dictionary<int, RemoteCompanion> Remotes = new Dictionary<int, RemoteCompanion>();
        /// <summary>
        /// The manager whose handlers are installed. Send, Relay and the foe lookup all use this
        /// field rather than re-reading Manager.
        /// </summary>
        static NetworkManager _registeredOn;
        /// <summary>
        /// Process-wide flag: the generic serializers are static, so they are set once even if
        /// handlers are later registered on a new manager.
        /// </summary>
        static bool _serializersSet;
        /// <summary>
        /// Countdown in unscaled seconds, so time scale or pausing never changes the pose send
        /// rate.
        /// </summary>
        static float _posTimer;
        /// <summary>
        /// Reset to InfoHeartbeat on every info send; reaching zero forces a resend even when
        /// nothing changed.
        /// </summary>
        static float _infoTimer;
        /// <summary>
        /// Together with _lastInfoKey, the last companion announced. A difference from the current
        /// one triggers an immediate info send; an empty key stands for no companion.
        /// </summary>
        static Companion _lastActive;
        static string _lastInfoKey = "";
        const float PosInterval = 1f / 15f;          // pose/attack stream at 15 Hz
        const float InfoHeartbeat = 3f;          // re-announce occasionally
        /// <summary>
        /// Used for both ghost LastHeard and _modPlayers timestamps. With a 3 s heartbeat, a
        /// connected peer refreshes several times within this window.
        /// </summary>
        const float RemoteTimeout = 10f;         // ghosts fade if a peer goes silent

        static NetworkManager Manager
        {
            get
            {
                // The first registered manager, or null when none exists yet.
                var instances = NetworkManager.Instances;
                return instances != null && instances.Count > 0 ? instances[0] : null;
            }
        }

        // Connection.ClientId can be negative on some transports (incl. the
        // server's own host connection), so unknown is NOT -1 — track presence.
        static readonly Dictionary<int, Ability> _remoteAbility = new Dictionary<int, Ability>();
        /// <summary>
        /// Value is the unscaledTime of the last MonInfoMsg from that peer, refreshed by OnInfo.
        /// </summary>
        static readonly Dictionary<int, float> _modPlayers = new Dictionary<int, float>();  // peers running the mod
        /// <summary>
        /// An id never heard from yields Ability.None rather than throwing.
        /// </summary>
        public static Ability RemoteAbility(int clientId) =>
            _remoteAbility.TryGetValue(clientId, out Ability a) ? a : Ability.None;

        // Every PEER (not us) running the mod that was heard from recently.
        public static List<Player> ModPlayers()
        {
            var list = new List<Player>();
            foreach (var kv in _modPlayers)
            {
                // Stale entries are skipped here but stay in the dictionary until the client goes
                // offline.
                if (Time.unscaledTime - kv.Value > RemoteTimeout) continue;   // fell silent
                if (IsMe(kv.Key)) continue;                                   // exclude self
                // A peer whose game Player can no longer be found is left out.
                var p = PlayerFor(kv.Key);
                if (p) list.Add(p);
            }
            return list;
        }

        public static int MyClientId
        {
            get
            {
                var p = Player.LocalPlayer;
                // Returns -1 before a local player exists. Because real ids can also be negative,
                // IsMe compares against the player itself rather than against this value.
                return p && p.Owner != null ? p.Owner.ClientId : -1;
            }
        }

        /// <summary>
        /// Unity's bool conversion treats destroyed objects as false, so a torn-down manager reads
        /// as offline.
        /// </summary>
        static bool ClientOnline(NetworkManager nm) =>
            nm && nm.ClientManager && nm.ClientManager.Started;
        public static bool IsHost
        {
            // True whenever this process runs the server, including a host that is also a client.
            get { var nm = Manager; return nm && nm.ServerManager && nm.ServerManager.Started; }
        }

        // ---- serializers (broadcast structs have none — they'd silently fail
        //      to serialize one, so register them explicitly once) ----
        static void SetSerializers()
        {
            if (_serializersSet) return;
            // Set before any registration, so this body runs at most once per process.
            _serializersSet = true;

            SetMoreSerializers();
            // Each writer's field order must match its reader exactly; one field out of order
            // misaligns every field after it. Null strings go out as empty so readers never
            // produce null.
            GenericWriter<MonInfoMsg>.SetWrite((w, m) =>
            {
                w.WriteInt32(m.Owner); w.WriteBoolean(m.Out);
                w.WriteUInt8Unpacked(m.SpeciesId); w.WriteBoolean(m.Shiny);
                // Stage and Level arrive already clamped to 0..255 by SendInfo, so the byte casts
                // there cannot wrap.
                w.WriteUInt8Unpacked(m.Stage); w.WriteUInt8Unpacked(m.Level);
                w.WriteUInt8Unpacked(m.Type1); w.WriteUInt8Unpacked(m.Type2);
                w.WriteString(m.Name ?? "");
            });
            GenericReader<MonInfoMsg>.SetRead(r => new MonInfoMsg
            {
                Owner = r.ReadInt32(), Out = r.ReadBoolean(),
                SpeciesId = r.ReadUInt8Unpacked(), Shiny = r.ReadBoolean(),
                Stage = r.ReadUInt8Unpacked(), Level = r.ReadUInt8Unpacked(),
                Type1 = r.ReadUInt8Unpacked(), Type2 = r.ReadUInt8Unpacked(),
                Name = r.ReadStringAllocated(),
            });
            // Pose is sent unreliably at 15 Hz, so a lost packet is simply superseded by the next
            // one.
            GenericWriter<MonPosMsg>.SetWrite((w, m) =>
            {
                w.WriteInt32(m.Owner); w.WriteVector3(m.Pos); w.WriteSingle(m.Yaw);
                w.WriteUInt8Unpacked(m.State); w.WriteBoolean(m.InWater);
                w.WriteSingle(m.HpFrac);
            });
            GenericReader<MonPosMsg>.SetRead(r => new MonPosMsg
            {
                Owner = r.ReadInt32(), Pos = r.ReadVector3(), Yaw = r.ReadSingle(),
                State = r.ReadUInt8Unpacked(), InWater = r.ReadBoolean(), HpFrac = r.ReadSingle()
            });
            // Only the move's name crosses the wire; a null move is written as an empty string.
            GenericWriter<MonAttackMsg>.SetWrite((w, m) =>
            {
                w.WriteInt32(m.Owner); w.WriteUInt8Unpacked(m.Kind);
                w.WriteString(m.Move ?? ""); w.WriteVector3(m.Pos); w.WriteVector3(m.Dir);
                w.WriteSingle(m.Eff); w.WriteBoolean(m.Crit); w.WriteBoolean(m.InWater);
            });
            GenericReader<MonAttackMsg>.SetRead(r => new MonAttackMsg
            {
                Owner = r.ReadInt32(), Kind = r.ReadUInt8Unpacked(), Move = r.ReadStringAllocated(),
                Pos = r.ReadVector3(), Dir = r.ReadVector3(), Eff = r.ReadSingle(),
                Crit = r.ReadBoolean(), InWater = r.ReadBoolean()
            });
        }

        static void SetMoreSerializers()
        {
            // The settings payload is an opaque string that LobbySettings produces and parses.
            GenericWriter<MonSettingsMsg>.SetWrite((w, m) => w.WriteString(m.Payload ?? ""));
            GenericReader<MonSettingsMsg>.SetRead(r => new MonSettingsMsg { Payload = r.ReadStringAllocated() });
            // ObjectId is the network id of the shop item, which the host resolves on its side.
            GenericWriter<MonSellMsg>.SetWrite((w, m) => w.WriteInt32(m.ObjectId));
            GenericReader<MonSellMsg>.SetRead(r => new MonSellMsg { ObjectId = r.ReadInt32() });
            GenericWriter<MonPrankMsg>.SetWrite((w, m) => w.WriteInt32(m.Owner));
            GenericReader<MonPrankMsg>.SetRead(r => new MonPrankMsg { Owner = r.ReadInt32() });
            GenericWriter<MonRewardMsg>.SetWrite((w, m) => w.WriteInt32(m.Amount));
            GenericReader<MonRewardMsg>.SetRead(r => new MonRewardMsg { Amount = r.ReadInt32() });
            // Carries no Owner; the server handler identifies the sender from its connection
            // instead.
            GenericWriter<MonAbilityMsg>.SetWrite((w, m) =>
            {
                w.WriteUInt8Unpacked(m.Kind); w.WriteString(m.Ability ?? ""); w.WriteVector3(m.Pos);
            });
            GenericReader<MonAbilityMsg>.SetRead(r => new MonAbilityMsg
            { Kind = r.ReadUInt8Unpacked(), Ability = r.ReadStringAllocated(), Pos = r.ReadVector3() });
            // ObjectId is only meaningful when Foe is true; for one's own companion it stays 0.
            GenericWriter<MonStatusMsg>.SetWrite((w, m) =>
            {
                w.WriteInt32(m.Owner); w.WriteBoolean(m.Foe); w.WriteInt32(m.ObjectId);
                w.WriteUInt8Unpacked(m.Cond); w.WriteSingle(m.Seconds);
            });
            GenericReader<MonStatusMsg>.SetRead(r => new MonStatusMsg
            {
                Owner = r.ReadInt32(), Foe = r.ReadBoolean(), ObjectId = r.ReadInt32(),
                Cond = r.ReadUInt8Unpacked(), Seconds = r.ReadSingle()
            });
            // Trade and battle share one layout, where To is the addressed client id.
            GenericWriter<MonTradeMsg>.SetWrite((w, m) =>
            {
                w.WriteInt32(m.Owner); w.WriteInt32(m.To); w.WriteUInt8Unpacked(m.Kind);
                w.WriteInt32(m.Session); w.WriteString(m.Payload ?? "");
            });
            GenericReader<MonTradeMsg>.SetRead(r => new MonTradeMsg
            {
                Owner = r.ReadInt32(), To = r.ReadInt32(), Kind = r.ReadUInt8Unpacked(),
                Session = r.ReadInt32(), Payload = r.ReadStringAllocated()
            });
            GenericWriter<MonBattleMsg>.SetWrite((w, m) =>
            {
                w.WriteInt32(m.Owner); w.WriteInt32(m.To); w.WriteUInt8Unpacked(m.Kind);
                w.WriteInt32(m.Session); w.WriteString(m.Payload ?? "");
            });
            GenericReader<MonBattleMsg>.SetRead(r => new MonBattleMsg
            {
                Owner = r.ReadInt32(), To = r.ReadInt32(), Kind = r.ReadUInt8Unpacked(),
                Session = r.ReadInt32(), Payload = r.ReadStringAllocated()
            });
        }

        // ---- status conditions ----

        // Own companion's condition — broadcast so peers' ghost shows it too.
        public static void SendStatus(StatusState s)
        {
            // With no active status, Cond and Seconds are both 0, so the same message also clears
            // the condition on peers' ghosts.
            var m = new MonStatusMsg { Foe = false,
                Cond = Statuses.Has(s) ? (byte)s.Cond : (byte)0, Seconds = Remaining(s) };
            Send(m, Channel.Reliable);
        }

        // The foe we're fighting — peers apply the same leg to their mirror of it.
        public static void SendFoeStatus(Creature c, StatusState s)
        {
            // Without a network id, peers have no way to find their copy of the foe, so nothing is
            // sent.
            if (!c || !c.NetworkObject) return;
            var m = new MonStatusMsg { Foe = true, ObjectId = c.NetworkObject.ObjectId,
                Cond = Statuses.Has(s) ? (byte)s.Cond : (byte)0, Seconds = Remaining(s) };
            Send(m, Channel.Reliable);
        }

        /// <summary>
        /// Sends a duration instead of an absolute time, so receivers need not share the sender's
        /// clock. Example: Until 12.5 at Time.time 10 sends 2.5.
        /// </summary>
        static float Remaining(StatusState s) => Statuses.Has(s) ? s.Until - Time.time : 0f;

        static void OnStatus(MonStatusMsg m)
        {
            // Ignores echoes of our own status.
            if (IsMe(m.Owner)) return;
            var cond = (StatusCond)m.Cond;
            if (!m.Foe)
            {                                        // a peer's companion
                // A status for a peer that has no ghost yet is dropped; SendInfo re-sends active
                // statuses with each info send.
                if (Remotes.TryGetValue(m.Owner, out var rc) && rc)
                    rc.SetStatus(cond, m.Seconds);
                return;
            }
            // The foe we share with that peer — look it up on the CLIENT manager.
            var nm = _registeredOn;
            // Resolved among the client-side spawned objects, which every client has, including
            // the host's own client.
            if (!nm || !nm.ClientManager.Objects.Spawned
                .TryGetValue(m.ObjectId, out var netObj) || !netObj) return;
            Creature foe = netObj.GetComponent<Creature>();
            // The Creature component may sit on the root object or on a child.
            if (!foe) foe = netObj.GetComponentInChildren<Creature>();
            if (foe) Statuses.ShowRemoteFoe(foe, cond, m.Seconds);
        }

        // ---- trading ----

        public static void SendTrade(int to, byte kind, int session, string payload = "")
        {
            // Owner is left unset here because the host overwrites it with the real sender.
            var m = new MonTradeMsg { To = to, Kind = kind, Session = session, Payload = payload };
            Send(m, Channel.Reliable);
        }

        // Battle challenge/start/turns/result (To == -1 announces to everyone).
        public static void SendBattle(int to, byte kind, int session, string payload = "")
        {
            var m = new MonBattleMsg { To = to, Kind = kind, Session = session, Payload = payload };
            Send(m, Channel.Reliable);
        }

        // Worn-companion ability request — the host runs the effect.
        public static bool SendAbility(byte kind, Vector3 pos = default(Vector3))
        {
            // Returning false lets the caller fall back when there is no session.
            if (!ClientOnline(_registeredOn)) return false;
            Send(new MonAbilityMsg { Kind = kind, Pos = pos });
            return true;
        }

        static void OnAbilityMsg(NetworkConnection from, MonAbilityMsg m)
        {
            var p = PlayerFor(from.ClientId);
            if (m.Kind == 0)                         // "I am friends with <ability>"
            {
                // An empty name (ability switched off) or an unrecognised one records Ability.None
                // for that connection.
                _remoteAbility[from.ClientId] = Enum.TryParse(m.Ability, out Ability a) ? a : Ability.None;
                return;
            }
            if (!p) return;
            var senderAbility = RemoteAbility(from.ClientId);
            // An effect runs only if the same connection earlier announced the matching ability
            // with Kind 0, which SendInfo repeats on every info send.
            if (m.Kind == 1 && senderAbility == Ability.Medic) Medic.HealOnServer(p);
            else if (m.Kind == 2 && senderAbility == Ability.TreasureHunter)
                TreasureHunter.DigOnServer(p, m.Pos);
        }

        // The other players see the prank.
        public static void SendPrank()
        {
            var m = new MonPrankMsg();
            Send(m, Channel.Reliable);
        }

        // A companion sold for `amount` — the host banks it for the seller.
        public static bool SendReward(int amount)
        {
            // Non-positive amounts are rejected before anything is sent.
            if (amount <= 0 || !ClientOnline(_registeredOn)) return false;
            Send(new MonRewardMsg { Amount = amount });
            return true;
        }

        // Shop sell: hand the Merchant on the host the shop item instead of
        // handling it locally.
        public static bool SendSell(Item it)
        {
            // The item needs a network id for the host to find it, otherwise false is returned.
            if (!it || !it.NetworkObject || !ClientOnline(_registeredOn)) return false;
            Send(new MonSellMsg { ObjectId = it.NetworkObject.ObjectId });
            return true;
        }

        static void EnsureRegistered(NetworkManager nm)
        {
            // The same manager is a no-op. A new manager, such as one from a fresh session, gets
            // its own full set of handlers.
            if (!nm || nm == _registeredOn) return;
            SetSerializers();
            _registeredOn = nm;

            // Receivers stamp the TRUE sender's id, so peers know who each ghost is.
            nm.ServerManager.RegisterBroadcast<MonInfoMsg>((conn, m, ch) => { m.Owner = conn.ClientId; Relay(conn, m, ch); });
            nm.ServerManager.RegisterBroadcast<MonPosMsg>((conn, m, ch) => { m.Owner = conn.ClientId; Relay(conn, m, ch); });
            nm.ServerManager.RegisterBroadcast<MonAttackMsg>((conn, m, ch) => { m.Owner = conn.ClientId; Relay(conn, m, ch); });
            // Server end of the shop sell.
            nm.ServerManager.RegisterBroadcast<MonSellMsg>((conn, m, ch) => Safe(() => Merchant.OnSellRequest(conn, m.ObjectId)));
            // Server end of the worn-companion ability.
            nm.ServerManager.RegisterBroadcast<MonAbilityMsg>((conn, m, ch) => Safe(() => OnAbilityMsg(conn, m)));
            nm.ServerManager.RegisterBroadcast<MonRewardMsg>((conn, m, ch) =>
                Safe(() => DexRewards.GiveOnServer(PlayerFor(conn.ClientId), m.Amount)));
            nm.ServerManager.RegisterBroadcast<MonStatusMsg>((conn, m, ch) => { m.Owner = conn.ClientId; Relay(conn, m, ch); });

            // Trade and battle messages are relayed to everyone; the addressed
            // client picks them out.
            nm.ServerManager.RegisterBroadcast<MonTradeMsg>((conn, m, ch) => { m.Owner = conn.ClientId; Relay(conn, m, ch); });
            nm.ServerManager.RegisterBroadcast<MonBattleMsg>((conn, m, ch) => { m.Owner = conn.ClientId; Relay(conn, m, ch); });
            nm.ServerManager.RegisterBroadcast<MonPrankMsg>((conn, m, ch) => { m.Owner = conn.ClientId; Relay(conn, m, ch); });
            // Every client handler goes through Safe, so one bad message cannot break later ones.
            nm.ClientManager.RegisterBroadcast<MonInfoMsg>((m, ch) => Safe(() => OnInfo(m)));
            nm.ClientManager.RegisterBroadcast<MonPosMsg>((m, ch) => Safe(() => OnPos(m)));
            nm.ClientManager.RegisterBroadcast<MonAttackMsg>((m, ch) => Safe(() => OnAttack(m)));
            nm.ClientManager.RegisterBroadcast<MonStatusMsg>((m, ch) => Safe(() => OnStatus(m)));
            nm.ClientManager.RegisterBroadcast<MonTradeMsg>((m, ch) => Safe(() => {
                // Trades are relayed to everyone, but only the addressed client passes them to
                // Trade.
                if (m.To == MyClientId) Trade.OnMessage(m);
            }));
            nm.ClientManager.RegisterBroadcast<MonBattleMsg>((m, ch) => Safe(() => {
                // To == -1 reaches every client except the sender.
                if (!IsMe(m.Owner) && (m.To == MyClientId || m.To == -1)) Battle.OnMessage(m);
            }));
            nm.ClientManager.RegisterBroadcast<MonPrankMsg>((m, ch) => Safe(() => { if (!IsMe(m.Owner)) Prank.OnMessage(m.Owner); }));
            // Only a client handler is registered for settings, with no server relay.
            nm.ClientManager.RegisterBroadcast<MonSettingsMsg>((m, ch) => Safe(() => LobbySettings.OnMessage(m)));
            Plugin.Log.LogInfo("FishMon multiplayer sync ready.");
        }

        // Host re-broadcasts a peer's message to everyone else (FishNet).
        static void Relay<T>(NetworkConnection from, T msg, Channel ch) where T : struct, IBroadcast
        {
            var nm = _registeredOn;
            // Only the running server relays. The true argument limits delivery to authenticated
            // connections.
            if (!nm || !nm.ServerManager.Started) return;
            try { nm.ServerManager.BroadcastExcept(from, msg, true, ch); }
            catch (Exception e) { Plugin.Log.LogWarning("FishMon relay failed: " + e.Message); }
        }

        // A corrupt packet must never throw out of FishNet's message pump.
        static void Safe(Action a) { try { a(); } catch (Exception e) { Plugin.Log.LogWarning("FishMon sync message failed: " + e.Message); } }

        static void Send<T>(T msg, Channel ch = Channel.Reliable) where T : struct, IBroadcast
        {
            var nm = _registeredOn;
            // Messages sent while the client is offline are silently dropped.
            if (!ClientOnline(nm)) return;
            try { nm.ClientManager.Broadcast(msg, ch); }
            catch (Exception e) { Plugin.Log.LogWarning("FishMon send failed: " + e.Message); }
        }

        // ---------------- per-frame sender ----------------

        public static void Tick()
        {
            // Re-read every frame, so a new session's manager is picked up and registered
            // automatically.
            var nm = Manager;
            EnsureRegistered(nm);
            if (!ClientOnline(nm))
            {
                // Offline (or a hostless server where MY client is dead): wipe
                // EVERY ghost — the per-frame cleanup never runs here, and a
                // stale icon would linger until TTL.
                _remoteAbility.Clear();
                _modPlayers.Clear();
                if (Remotes.Count > 0) ClearRemotes();
                _lastActive = null; _lastInfoKey = "";
                // Leaving the session also undoes the lobby settings and forgets any host-side
                // lobby state.
                LobbySettings.Restore();
                LobbySettings.ResetHostState();
                return;
            }
            // Runs every frame on the host; its exceptions are logged, not propagated.
            if (IsHost) Safe(() => LobbySettings.HostTick(nm));
            var active = FishMonController.Active;
            string key = InfoKey(active);

            _infoTimer -= Time.unscaledDeltaTime;
            // Three triggers: a changed key, such as a level-up or rename; a different or absent
            // companion; or the 3 s heartbeat expiring.
            if (key != _lastInfoKey || active != _lastActive || _infoTimer <= 0f)
            {
                _infoTimer = InfoHeartbeat; _lastActive = active; _lastInfoKey = key;
                SendInfo(active);
            }
            if (active)
            {
                _posTimer -= Time.unscaledDeltaTime;
                // Example: at 60 fps the timer loses about 0.0167 per frame, so a pose goes out
                // roughly every fourth frame.
                if (_posTimer <= 0f)
                {
                    _posTimer = PosInterval;
                    var m = active.Mon;
                    Send(new MonPosMsg
                    {
                        Pos = active.transform.position,
                        Yaw = active.transform.eulerAngles.y,
                        State = active.StateByte,
                        InWater = active.InWater,
                        HpFrac = Mathf.Clamp01((float)m.CurrentHp / Mathf.Max(1, m.MaxHp)),
                    }, Channel.Unreliable);
                }
            }
            // Ghost expiry runs only while online; the offline branch clears everything instead.
            TickRemotes();
        }

        static string InfoKey(Companion c)
        {
            if (!c) return "";
            var m = c.Mon;
            // Includes the ability and its toggle, so switching the ability immediately resends
            // info and with it the friendship announcement.
            return m.Uid + "|" + m.Level + "|" + m.Stage + "|" + m.DisplayName + "|" + m.SpeciesId + "|" + m.Ability + "|" + m.AbilityOn;
        }

        static void SendInfo(Companion c)
        {
            // Only non-host clients announce their ability, and they do so on every info send,
            // heartbeat included.
            if (!IsHost)                             // friendship ability to the host
            {
                var am = new MonAbilityMsg { Kind = 0,
                    Ability = c && c.Mon.AbilityOn ? c.Mon.Ability.ToString() : "" };
                Send(am);
            }
            // Out = false tells peers to despawn this player's ghost.
            if (!c) { Send(new MonInfoMsg { Out = false }); return; }
            var m = c.Mon;
            var msg = new MonInfoMsg
            {
                Out = true,
                SpeciesId = m.SpeciesId, Shiny = m.Shiny,
                Stage = (byte)Mathf.Clamp(m.Stage, 0, 255), Level = (byte)Mathf.Clamp(m.Level, 0, 255),
                Type1 = (byte)m.Type1, Type2 = (byte)m.Type2,
                Name = m.DisplayName,
            };
            Send(msg);
            // A peer who connects mid-effect learns the current status on the next send.
            if (Statuses.Has(m.Status)) SendStatus(m.Status);  // late-joiners get travelling statuses
        }

        public static void SendAttack(byte kind, Move move, Vector3 pos, Vector3 dir,
                                      float eff, bool crit, bool inWater)
        {
            // move?.Name lets a null move through; the writer turns it into an empty string.
            Send(new MonAttackMsg
            {
                Kind = kind, Move = move?.Name, Pos = pos, Dir = dir,
                Eff = eff, Crit = crit, InWater = inWater,
            });
        }

        // ---------------- receiver: spawn/maintain ghost companions ----------------

        // Game Player for a connection id — the ANCHOR each peer's ghost is
        // placed beside.
        public static Player PlayerFor(int clientId)
        {
            // Linear scan over all players; TickRemotes calls this for every ghost each frame.
            foreach (var pl in PlayerManager.Players)
                if (pl && pl.Owner != null && pl.Owner.ClientId == clientId) return pl;
            return null;
        }

        static void OnInfo(MonInfoMsg m)
        {
            if (IsMe(m.Owner)) return;
            // Even an Out = false message marks the peer as running the mod.
            _modPlayers[m.Owner] = Time.unscaledTime;    // peer runs the mod
            Remotes.TryGetValue(m.Owner, out var existing);

            if (!m.Out)
            {
                if (existing) existing.Despawn(true);
                Remotes.Remove(m.Owner);
                return;
            }
            // If Matches accepts the message, the same ghost is updated in place instead of being
            // respawned.
            if (existing && existing.Matches(m)) { existing.Refresh(m); return; }

            // New / changed companion: despawn the old ghost, spawn a fresh one
            // where the old one stood, else beside THAT player (their replicated
            // game Player), not at yourself. No burst FX on an evolution — the
            // evolve effect plays instead.
            Vector3? keepPos = existing ? existing.transform.position : (Vector3?)null;
            // Evolution means same species with a higher stage. Example: stage 1 to 2 of the same
            // species plays the evolve effect, while any species change respawns with the burst.
            bool evolved = existing && existing.Info.SpeciesId == m.SpeciesId &&
                            m.Stage > existing.Info.Stage;
            if (existing) existing.Despawn(!evolved);
            var anchor = PlayerFor(m.Owner);
            // With no previous ghost, the spawn point is 2 units in front of that peer's player.
            Vector3 at = keepPos ?? (anchor
                ? Companion.PlayerPos(anchor) + Companion.PlayerForward(anchor) * 2f
                : Vector3.zero);
            // With neither an old position nor a player, nothing spawns; the next heartbeat
            // retries.
            if (!keepPos.HasValue && !anchor) { Remotes.Remove(m.Owner); return; }
            // The last argument requests the spawn burst, suppressed on evolution so the evolve
            // effect plays alone.
            Remotes[m.Owner] = RemoteCompanion.Spawn(m, at, !evolved);
            if (evolved) Fx.Evolve(at, TypeChart.ColorOf((MonType)m.Type1));
        }

        static void OnPos(MonPosMsg m)
        {
            if (IsMe(m.Owner)) return;
            if (Remotes.TryGetValue(m.Owner, out var rc) && rc) rc.OnPos(m);
        }

        static void OnAttack(MonAttackMsg m)
        {
            if (IsMe(m.Owner)) return;
            if (Remotes.TryGetValue(m.Owner, out var rc) && rc) rc.OnAttack(m);
        }

        static bool IsMe(int clientId)
        {
            var p = Player.LocalPlayer;
            // False before a local player exists, so early messages are never mistaken for our
            // own.
            return p && p.Owner != null && p.Owner.ClientId == clientId;
        }

        /// <summary>
        /// Reused every frame to avoid allocation, and needed because a dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        static readonly List<int> _dead = new List<int>();
        static void TickRemotes()
        {
            _dead.Clear();
            foreach (var kv in Remotes)
            {
                var rc = kv.Value;
                // Lost the peer's game Player (disconnect without a goodbye) →
                // their ghost stands alone; fade it like a silent peer.
                if (!rc || !PlayerFor(kv.Key) || Time.unscaledTime - rc.LastHeard > RemoteTimeout)
                {                                    // peer fell silent / gone
                    // A destroyed ghost is skipped, but its key is still collected so the entry is
                    // removed.
                    if (rc) rc.Despawn(false);
                    _dead.Add(kv.Key);
                }
            }
            foreach (var id in _dead) Remotes.Remove(id);

            // Ability records of players who have left are dropped, so their ids cannot trigger
            // host effects later.
            if (_remoteAbility.Count > 0)            // drop vanished friends
            {
                _dead.Clear();
                foreach (var id in _remoteAbility.Keys)
                    if (!PlayerFor(id)) _dead.Add(id);
                foreach (var id in _dead) _remoteAbility.Remove(id);
            }
        }

        /// <summary>
        /// Despawns every live ghost without the burst effect and empties the map.
        /// </summary>
        public static void ClearRemotes()
        {
            foreach (var rc in Remotes.Values) if (rc) rc.Despawn(false);
            Remotes.Clear();
        }
    }
}
