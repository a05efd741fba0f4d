// Stand-in for the game's own multiplayer, written for this project: over the FishNet stand-in's custom messages
// every peer shows one Player for each other peer (name, Steam id, position, look, health), gone when that peer
// leaves; the host keeps the lobby's money and every player sees it; a heal the host gives a peer's vitals
// reaches that peer; the creatures the host spawns are FishNet objects that joiners build from the registered prefab
// collection, whose HP, death and place the host keeps, and a joiner's hits on them are applied on the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;

public static partial class World
{
    // The creature prefabs go in collection 0 so joiners build the same creature; a joiner waits (10 s at most)
    // for the host's welcome so it starts as a connected player.
    static void StartPeers()
    {
        Network.GetPrefabObjects<SinglePrefabObjects>(0, true).AddObjects(Prefabs.GetComponentsInChildren<NetworkObject>(true).ToList(), true, true);
        var sm = Network.ServerManager; var cm = Network.ClientManager;
        sm.CustomReceived += Multiplayer.OnServer;
        sm.ClientConnected += Multiplayer.OnJoined;
        sm.ClientDisconnected += Multiplayer.OnLeft;
        cm.CustomReceived += Multiplayer.OnClient;
        cm.ObjectSpawned += Multiplayer.OnSpawned;
        cm.ObjectDespawned += nob => { foreach (var it in nob.GetComponentsInChildren<Item>(true)) ItemManager.Remove(it); };
        cm.Connected += () => { if (Player.LocalPlayer) Player.LocalPlayer.Owner = cm.Connection; };
        cm.Disconnected += Multiplayer.OnHostGone;
        for (var until = DateTime.UtcNow.AddSeconds(10); Options.Join > 0 && !cm.Started && DateTime.UtcNow < until; Thread.Sleep(10)) Network.Poll();
    }

    // A running host starts taking joiners on 127.0.0.1:port as well.
    public static bool Listen(int port) => Network.ServerManager.StartConnection(port);
}

public partial class PeerTicker : MonoBehaviour { void LateUpdate() => Multiplayer.Tick(); }

public static partial class Multiplayer
{
    static byte[] _mine;
    static readonly Dictionary<int, (int hp, bool dead, bool drip, Vector3 at)> _creatures = new Dictionary<int, (int, bool, bool, Vector3)>();
    static int _money = int.MinValue;

    static FishNet.Managing.Server.ServerManager Sm => World.Network ? World.Network.ServerManager : null;
    static FishNet.Managing.Client.ClientManager Cm => World.Network ? World.Network.ClientManager : null;
    public static bool IsHost => Sm && Sm.Started;
    public static bool IsJoiner => !IsHost && Cm && Cm.Started;
    public static Player PlayerOf(int clientId) => PlayerManager.Players.Find(p => p && p != Player.LocalPlayer && p.Owner != null && p.Owner.ClientId == clientId);

    // On the host, the joiner whose Player this is (-1 for the host's own player or none).
    internal static int PeerOf(Player p) => IsHost && p && p != Player.LocalPlayer && p.Owner != null && !p.Owner.IsLocalClient ? p.Owner.ClientId : -1;

    static byte[] Msg(Action<Writer> write) { var w = new Writer(); write(w); return w.ToArray(); }

    static byte[] StateOf(Player p, int id) => Msg(w =>
    {
        w.WriteInt32(id); w.WriteString(p.SteamName); w.WriteUInt64(p.SteamID);
        w.WriteVector3(p.transform.position); w.WriteQuaternion(p.CamObject ? p.CamObject.rotation : p.transform.rotation);
        w.WriteInt32(p.Vitals.Health); w.WriteInt32(p.Vitals.MaxHealth); w.WriteBoolean(p.Dying && p.Dying.IsDead);
    });

    // Makes or updates the Player of another peer from its state.
    static Player Apply(Reader r, NetworkConnection owner)
    {
        string name = r.ReadStringAllocated(); ulong steam = r.ReadUInt64();
        var p = PlayerOf(owner.ClientId) ?? World.MakePlayer(name, steam);
        p.Owner = owner; p.SteamName = name; p.SteamID = steam;
        p.transform.position = r.ReadVector3();
        if (p.CamObject) p.CamObject.rotation = r.ReadQuaternion(); else r.ReadQuaternion();
        p.Vitals.Health = r.ReadInt32(); p.Vitals.MaxHealth = r.ReadInt32();
        if (p.Dying) p.Dying.IsDead = r.ReadBoolean(); else r.ReadBoolean();
        return p;
    }

    static void Remove(Player p)
    {
        if (!p) return;
        PlayerManager.Players.Remove(p);
        UnityEngine.Object.Destroy(p.gameObject);
    }

    // Each frame: this peer's own player to the others when it changed, and on the host the state of its creatures.
    internal static void Tick()
    {
        var me = Player.LocalPlayer;
        if (!me || !World.Network) return;
        if (IsHost)
        {
            var mine = StateOf(me, me.Owner?.ClientId ?? 0);
            if (_mine == null || !mine.AsSpan().SequenceEqual(_mine)) { _mine = mine; Sm.SendCustom("p", mine); }
            if (_money != MoneyManager.Money) { _money = MoneyManager.Money; Sm.SendCustom("money", Money()); }
            foreach (var nob in Sm.Objects.Spawned.Values.ToList())
            {
                var c = nob ? nob.GetComponent<Creature>() : null;
                if (!c) continue;
                var s = (c.Hp, c.IsDead, c.IsDrip, c.transform.position);
                if (_creatures.TryGetValue(nob.ObjectId, out var was) && was.hp == s.Hp && was.dead == s.IsDead && was.drip == s.IsDrip && (was.at - s.position).sqrMagnitude < 0.0025f) continue;
                _creatures[nob.ObjectId] = s;
                Sm.SendCustom("c", CreatureState(nob.ObjectId, c));
            }
            if (_creatures.Count > Sm.Objects.Spawned.Count) foreach (var id in _creatures.Keys.Where(k => !Sm.Objects.Spawned.ContainsKey(k)).ToList()) _creatures.Remove(id);
        }
        else if (IsJoiner)
        {
            var mine = StateOf(me, -1);
            if (_mine == null || !mine.AsSpan().SequenceEqual(_mine)) { _mine = mine; Cm.SendCustom("p", mine); }
        }
    }

    static byte[] CreatureState(int id, Creature c) => Msg(w =>
    { w.WriteInt32(id); w.WriteInt32(c.Hp); w.WriteBoolean(c.IsDead); w.WriteBoolean(c.IsDrip); w.WriteVector3(c.transform.position); });

    // ---- on the host ----

    // A joiner came in: it hears of every player and every creature the host has.
    internal static void OnJoined(NetworkConnection conn)
    {
        if (conn.IsLocalClient) return;
        var me = Player.LocalPlayer;
        Sm.SendCustom(conn, "money", Money());
        if (me) Sm.SendCustom(conn, "p", StateOf(me, me.Owner?.ClientId ?? 0));
        foreach (var p in PlayerManager.Players.Where(p => PeerOf(p) >= 0 && p.Owner.ClientId != conn.ClientId))
            Sm.SendCustom(conn, "p", StateOf(p, p.Owner.ClientId));
        foreach (var nob in Sm.Objects.Spawned.Values)
            if (nob && nob.GetComponent<Creature>() is Creature c) Sm.SendCustom(conn, "c", CreatureState(nob.ObjectId, c));
    }

    internal static void OnLeft(NetworkConnection conn)
    {
        if (conn.IsLocalClient) return;
        Remove(PlayerOf(conn.ClientId));
        if (IsHost) Sm.SendCustom("gone", Msg(w => w.WriteInt32(conn.ClientId)));
    }

    internal static void OnServer(NetworkConnection from, string kind, byte[] data)
    {
        var r = new Reader(data);
        if (kind == "p")
        {
            r.ReadInt32();
            Sm.SendCustomExcept(from, "p", StateOf(Apply(r, from), from.ClientId));
            return;
        }
        var who = PlayerOf(from.ClientId);
        if (!who) return;
        switch (kind)
        {
            case "hit":                                      // a joiner hit one of the host's creatures
                var c = Spawned<Creature>(r.ReadInt32());
                Vector3 point = r.ReadVector3(), dir = r.ReadVector3(), force = r.ReadVector3();
                if (c) c.LocalHit(c.transform, point, dir, who, r.ReadInt32(), false, force);
                break;
            case "buy":                                      // a joiner pays the host
                int cost = r.ReadInt32();
                if (MoneyManager.CanAfford(cost, Currency.Money)) MoneyManager.RemoveMoney(cost, who, Currency.Money);
                break;
            case "sell":                                     // a joiner sells at the shop
                var it = Spawned<Item>(r.ReadInt32());
                int worth = r.ReadInt32();
                if (!it) { MoneyManager.AddMoney(worth, who); break; }
                if (!it.LastHolder) it.LastHolder = who;
                MoneyManager.SellItem(it);
                break;
        }
    }

    static T Spawned<T>(int objectId) where T : Component =>
        Sm.Objects.Spawned.TryGetValue(objectId, out var nob) && nob ? nob.GetComponentInChildren<T>(true) : null;

    // The lobby's money is kept on the host (Tick tells the joiners); a joiner pays through the host.
    internal static void Pay(int amount) { if (!IsJoiner) MoneyManager.Money += amount; }
    static byte[] Money() => Msg(w => w.WriteInt32(MoneyManager.Money));

    // ---- on a joiner ----

    internal static void OnClient(string kind, byte[] data)
    {
        if (Cm.IsLocal) return;                          // the host's own client: the host has it all already
        var r = new Reader(data);
        switch (kind)
        {
            case "p":
                int id = r.ReadInt32();
                if (id != Cm.Connection?.ClientId) Apply(r, Cm.GetConnection(id));
                break;
            case "gone": Remove(PlayerOf(r.ReadInt32())); break;
            case "money": MoneyManager.Money = r.ReadInt32(); break;
            case "heal": if (Player.LocalPlayer) Player.LocalPlayer.Vitals.Heal(r.ReadInt32()); break;
            case "c":
                if (!Cm.Objects.Spawned.TryGetValue(r.ReadInt32(), out var nob) || !nob || !(nob.GetComponent<Creature>() is Creature c)) return;
                int hp = r.ReadInt32(); bool dead = r.ReadBoolean(), drip = r.ReadBoolean();
                c.transform.position = r.ReadVector3();
                c.Hp = hp;
                if (drip && !c.IsDrip) c.SetDrip();
                if (dead && !c.IsDead) c.Kill();
                break;
        }
    }

    // A creature the host spawned, built here: it joins the items, and a boss becomes the boss.
    internal static void OnSpawned(NetworkObject nob)
    {
        if (Cm.IsLocal) return;
        foreach (var it in nob.GetComponentsInChildren<Item>(true)) ItemManager.Add(it);
        var c = nob.GetComponent<Creature>();
        if (c && c.BossType != BossType.None) { BossManager.Boss = c; BossManager.IsImmortal = false; BossManager.RaiseSpawn(); }
    }

    internal static void OnHostGone()
    {
        foreach (var p in PlayerManager.Players.Where(p => p && p != Player.LocalPlayer).ToList()) Remove(p);
        _mine = null; _money = int.MinValue;
    }

    // A joiner's hit on a creature the host spawned goes to the host; true when it was sent.
    internal static bool SendHit(Creature c, Vector3 point, Vector3 dir, int damage, Vector3 force)
    {
        var nob = c.NetworkObject;
        if (!IsJoiner || !nob || !nob.IsSpawnedOnClient) return false;
        Cm.SendCustom("hit", Msg(w => { w.WriteInt32(nob.ObjectId); w.WriteVector3(point); w.WriteVector3(dir); w.WriteVector3(force); w.WriteInt32(damage); }));
        return true;
    }

    // A joiner's sale: the host sells the item (or pays its worth for one only this joiner has); true when sent.
    internal static bool SendSell(Item it)
    {
        if (!IsJoiner) return false;
        var nob = it.NetworkObject;
        bool shared = nob && nob.IsSpawnedOnClient;
        Cm.SendCustom("sell", Msg(w => { w.WriteInt32(shared ? nob.ObjectId : -1); w.WriteInt32(it.TotalWorth); }));
        if (!shared) it.DestroyItem(0, 255);
        return true;
    }

    internal static bool SendBuy(int cost)
    {
        if (!IsJoiner) return false;
        Cm.SendCustom("buy", Msg(w => w.WriteInt32(cost)));
        return true;
    }

    // What the host's Server spawns is shared with every joiner.
    internal static void Share(GameObject go) { if (IsHost && go.GetComponent<NetworkObject>()) Sm.Spawn(go); }

    // The host healed a joiner's player: the heal goes to that joiner.
    internal static void SendHeal(PlayerVitals v, int amount)
    {
        int id = PeerOf(v.GetComponent<Player>());
        if (id >= 0 && Sm.Clients.TryGetValue(id, out var c)) Sm.SendCustom(c, "heal", Msg(w => w.WriteInt32(amount)));
    }
}
