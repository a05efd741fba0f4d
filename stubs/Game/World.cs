// Stand-in for the game's world: one call (World.Start) loads the plug-in through the Chainloader stand-in,
// builds a small world (creature table, baits, islands, the local player with a rod, the managers) and the
// example and the tests then drive frames and the player's actions through it. Written for this project.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Assets.Scripts.Data.Island;
using BepInEx;
using BepInEx.Bootstrap;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public class WorldOptions
{
    public string Data = "run", Name = "Player", PluginPath;
    public ulong SteamId = 76561198000000001;
    public int Money, Host, Join;
}

public static partial class World
{
    // name, worth, max HP, weight (kg), kind: F fish, A attacking fish, C crab, B bird, M mini boss, X boss, Z final boss
    static readonly (string name, int worth, int hp, float kg, char kind)[] Table =
    {
        ("Cod", 20, 10, 4f, 'F'), ("Mackerel", 15, 8, 1f, 'F'), ("Moray Eel", 60, 30, 8f, 'A'), ("Piranha", 35, 15, 1f, 'A'),
        ("Clownfish", 25, 6, 0.3f, 'F'), ("Yellow Boxfish", 30, 8, 0.5f, 'F'), ("Catfish", 30, 14, 6f, 'F'), ("Sea Urchin", 18, 6, 0.4f, 'F'),
        ("Halibut", 45, 18, 10f, 'F'), ("Red Snapper", 40, 12, 5f, 'F'), ("Oarfish", 120, 40, 30f, 'F'), ("Sengarat", 90, 25, 12f, 'F'),
        ("Parrotfish", 35, 10, 3f, 'F'), ("Perch", 15, 7, 1f, 'F'), ("Bluegill", 12, 6, 0.5f, 'F'), ("Goldfish", 50, 4, 0.2f, 'F'),
        ("RockCrab", 30, 20, 2f, 'C'), ("Spider Crab", 55, 35, 6f, 'C'), ("Seagull", 5, 5, 1f, 'B'),
        ("Giant Crab", 400, 300, 80f, 'M'), ("Megalodon", 1000, 800, 500f, 'X'), ("Sea Serpent", 2500, 1500, 900f, 'Z'),
    };
    // bait, seconds under water before a bite, quest bait, the fish that bite it (all non-boss fish when empty)
    static readonly (string name, float bite, bool quest, string[] fish)[] Baits =
    {
        ("HotDog", 6f, false, new[] { "Cod", "Mackerel", "Perch", "Bluegill", "Catfish", "Goldfish" }),
        ("Beginner Lure", 5f, false, new[] { "Cod", "Mackerel", "Clownfish", "Yellow Boxfish", "Perch", "Bluegill" }),
        ("Standard Lure", 4f, false, new[] { "Cod", "Red Snapper", "Parrotfish", "Halibut", "Sea Urchin", "Piranha" }),
        ("Professional Lure", 3f, false, new[] { "Halibut", "Red Snapper", "Moray Eel", "Sengarat", "Catfish" }),
        ("Scientific Lure", 3f, false, new[] { "Oarfish", "Sengarat", "Moray Eel", "Goldfish" }),
        ("Leech", 4f, true, new[] { "Catfish", "Perch" }),
    };

    public static WorldOptions Options { get; private set; }
    public static GameObject Prefabs { get; private set; }
    public static GameObject Managers { get; private set; }
    public static FishingRod Rod { get; private set; }
    public static Bait CastBait { get; private set; }
    static BaitInfo _castInfo;

    public static void Start(WorldOptions o)
    {
        Options = o;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        Directory.CreateDirectory(o.Data);
        Paths.ConfigPath = Path.GetFullPath(o.Data);
        // Unity's Application.persistentDataPath is read-only, but the stub lets it be set, so
        // saved files land in a folder under the run's data directory.
        Application.persistentDataPath = Path.Combine(Paths.ConfigPath, "persistent");
        BuildTables();
        BuildManagers();
        MoneyManager.Money = o.Money;
        Player.LocalPlayer = MakePlayer(o.Name, o.SteamId);
        // The game's own behaviours were there first, so each frame they run before the plug-in's.
        Network = Managers.AddComponent<NetworkManager>();
        Managers.AddComponent<PeerTicker>();
        // BepInEx loads the plug-ins at boot, so they are ready before the player hosts or joins a game.
        Chainloader.LoadPlugin(o.PluginPath);
        LoadOtherPlugins();
        Engine.Frame();
        StartNetwork();
        Engine.Frame();
        Player.LocalPlayer.Inventory.Load(InventoryFile);
    }

    public static NetworkManager Network { get; private set; }

    // A lone player is a host, as in the game; --host listens for others, --join joins a host on this machine.
    static void StartNetwork()
    {
        if (Options.Join > 0) Network.StartClient(Options.Join);
        else Network.StartHost(Options.Host);
        Network.Poll();
        StartPeers();
        Player.LocalPlayer.Owner = Network.ClientManager.Connection;
    }

    static void BuildTables()
    {
        Prefabs = new GameObject("Game prefabs");
        // The game's prefabs are assets that never run. Here they sit under this inactive object,
        // so AddComponent leaves their behaviours un-awoken, and only clones placed under an
        // active parent get Awake and OnEnable.
        Prefabs.SetActive(false);
        byte id = 1;
        foreach (var (name, worth, hp, kg, kind) in Table)
        {
            var c = MakePrefab(name, kind, id++, worth, hp, kg);
            var f = ScriptableObject.CreateInstance<Fishable>();
            f.name = name;
            f.Set("_itemToSpawn", c);
            GameInfo.AddItem(c);
            Fishables[name] = f;
        }
        foreach (var (name, bite, quest, fish) in Baits)
        {
            var b = ScriptableObject.CreateInstance<BaitInfo>();
            b.name = name; b.BiteTime = bite; b.QuestBait = quest;
            // cheaper fish bite more often
            foreach (var f in fish) b.ItemWeights.Add(new ItemInfoWeight(Fishables[f], 200f / Fishables[f].ItemToSpawn.TotalWorth));
            GameInfo.AddBait(b);
        }
        var rodGo = new GameObject("Fishing Rod");
        Rod = rodGo.AddComponent<FishingRod>();
        rodGo.AddComponent<NetworkObject>();
        var input = new GameObject("Game input").AddComponent<PlayerInput>();
        input.actions = new InputActionAsset();
        foreach (var (action, key) in new[] { ("Move", "w"), ("Jump", "space"), ("Interact", "e"), ("Inventory", "tab"), ("Journal", "j"), ("Emote", "g"), ("Pause", "escape") })
            input.actions.Add(new InputAction(action, "<Keyboard>/" + key));
        GameInfo.Input = input;
    }

    static readonly Dictionary<string, Fishable> Fishables = new Dictionary<string, Fishable>();

    static Creature MakePrefab(string name, char kind, byte id, int worth, int hp, float kg)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        Creature c = kind switch
        {
            'A' => go.AddComponent<AttackingFish>(),
            'C' => go.AddComponent<Crab>(),
            'F' => go.AddComponent<Fish>(),
            _ => go.AddComponent<Creature>(),
        };
        c.DisplayName = name;
        c.Set("_id", id); c.Set("_worth", worth); c.Set("_maxHp", hp); c.Set("_weight", kg);
        c.BossType = kind == 'M' ? BossType.MiniBoss : kind == 'X' ? BossType.Boss : kind == 'Z' ? BossType.Boss_BP15 : BossType.None;
        if (kind == 'B') { c.Type = ItemType.Bird; c.Bird = c.transform; }
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        float size = Mathf.Clamp(Mathf.Pow(kg, 1f / 3f) * 0.4f, 0.2f, 6f);
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        var mesh = new Mesh { name = name + " mesh" };
        mesh.vertices = new[] { new Vector3(-size * 0.3f, -size * 0.3f, -size), new Vector3(size * 0.3f, size * 0.3f, size), new Vector3(0f, size * 0.4f, 0f) };
        mesh.triangles = new[] { 0, 1, 2 };
        mesh.RecalculateNormals();
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = model.AddComponent<MeshRenderer>();
        r.sharedMaterial = FishMaterial(name, id);
        c.Get<List<Renderer>>("_renderers").Add(r);
        c.Set("_mesh", mesh);
        var plain = new GameObject("Plain"); plain.transform.SetParent(go.transform, false);
        var shiny = new GameObject("Shiny"); shiny.transform.SetParent(go.transform, false); shiny.SetActive(false);
        c.Set("_enableOnShiny", shiny); c.Set("_disableOnShiny", plain);
        model.transform.SetParent(plain.transform, false);
        DripModel(c, model, shiny);
        var hand = new GameObject("In hand"); hand.transform.SetParent(go.transform, false);
        c.Set("_inHandHolder", hand); c.Set("_handModelRight", hand.transform); c.Set("_handModelLeft", hand.transform);
        return c;
    }

    static void BuildManagers()
    {
        Managers = new GameObject("Game managers");
        MoneyManager.Instance = Managers.AddComponent<MoneyManager>();
        Server.Instance = Managers.AddComponent<Server>();
        Server.Instance.DynamicObjectsHolder = new GameObject("Dynamic objects").transform;
        Managers.AddComponent<PauseManager>();
        Managers.AddComponent<PlayerUI>();
        Managers.AddComponent<WorldTicker>();
        Managers.AddComponent<IslandManager>().SetIslands(Enumerable.Range(1, 5).Select(i => new IslandInfo { Name = "Island " + i }).ToArray());
        OnlineIslandManager.Instance = Managers.AddComponent<OnlineIslandManager>();
        Managers.AddComponent<GrillBox>();
    }

    public static Player MakePlayer(string name, ulong steamId)
    {
        var go = new GameObject("Player " + name);
        go.transform.position = new Vector3(0f, 1f, 0f);
        var p = go.AddComponent<Player>();
        p.SteamName = name; p.SteamID = steamId;
        go.AddComponent<NetworkObject>();
        p.Vitals = go.AddComponent<PlayerVitals>();
        p.Dying = go.AddComponent<PlayerDying>();
        p.Rigidbody = go.AddComponent<Rigidbody>();
        p.Inventory = go.AddComponent<PlayerInventory>();
        var cam = new GameObject("Camera");
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 0.7f, 0f);
        p.CamObject = cam.transform;
        p.CurCam = cam.AddComponent<Camera>();
        PlayerManager.Players.Add(p);
        // Unity's Camera.main is read-only and finds the enabled camera tagged MainCamera. These
        // stubs let it be assigned, so the first player made becomes the main camera.
        if (!Player.LocalPlayer) { Camera.main = p.CurCam; Rod.Holder = p; Rod.LastHolder = p; }
        return p;
    }

    // ---- what the player does ----

    public static Creature Prefab(string name) => GameInfo.NameToItem(name) as Creature
        ?? throw new ArgumentException("No creature named " + name);

    public static Vector3 InFront(float d)
    {
        var p = Player.LocalPlayer;
        var fwd = p.CamObject.forward; fwd.y = 0f;
        if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
        var at = p.transform.position + fwd.normalized * d;
        at.y = 0f;
        return at;
    }

    public static Creature Spawn(Creature prefab, Vector3 at)
    {
        var c = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        // In Unity this would rename the clone's game object. In these stubs a component keeps its
        // own copy of the name, so this renames only the creature component, and its game object
        // stays named with (Clone).
        c.name = prefab.name;
        c.InitHp();
        c.RandomizedWeight = UnityEngine.Random.Range(0.8f, 1.2f);
        ItemManager.Add(c);
        Server.Instance.Spawn(c.gameObject);
        if (c.BossType != BossType.None) { BossManager.Boss = c; BossManager.IsImmortal = false; BossManager.RaiseSpawn(); }
        return c;
    }

    public static Creature Hook(string name)
    {
        var c = Spawn(Prefab(name), InFront(6f));
        c.InitializeBait(Rod);
        return c;
    }

    public static Item OnRod() => ItemManager.Items.Values.FirstOrDefault(i => i && i.AttachedRod == Rod);

    public static bool Pickup()
    {
        var it = OnRod() ?? ItemManager.Items.Values.Where(i => i && !i.Holder && !(i is FishingRod))
            .OrderBy(i => Vector3.Distance(i.transform.position, Player.LocalPlayer.transform.position)).FirstOrDefault();
        if (!it) return false;
        Player.LocalPlayer.Inventory.Stow();
        it.PickUp(Player.LocalPlayer);
        return true;
    }

    public static Creature Nearest(string name) => ItemManager.Items.Values.OfType<Creature>()
        .Where(c => c && string.Equals(c.GetName(), name, StringComparison.OrdinalIgnoreCase))
        .OrderBy(c => Vector3.Distance(c.transform.position, Player.LocalPlayer.transform.position)).FirstOrDefault();

    public static bool Aim(string name)
    {
        var cam = Player.LocalPlayer.CamObject;
        Vector3? at = Nearest(name)?.transform.position;
        if (at == null) at = PlayerManager.Players.FirstOrDefault(p => p && p != Player.LocalPlayer && string.Equals(p.SteamName, name, StringComparison.OrdinalIgnoreCase))?.transform.position;
        if (at == null) return false;
        cam.LookAt(at.Value);
        return true;
    }

    public static bool Kill(string name) { var c = Nearest(name); if (!c) return false; c.Kill(); SaveManager.Killed.Add(c.ID); return true; }

    public static void Hurt(int n) => Player.LocalPlayer.Vitals.Damage(n);

    public static bool Sell(string name)
    {
        var it = ItemManager.Items.Values.Where(i => i && string.Equals(i.GetName(), name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => Vector3.Distance(i.transform.position, Player.LocalPlayer.transform.position)).FirstOrDefault();
        if (!it) return false;
        it.LastHolder = it.LastHolder ? it.LastHolder : Player.LocalPlayer;
        MoneyManager.SellItem(it);
        return true;
    }

    public static bool Cast(string bait = "HotDog")
    {
        var info = GameInfo.AllBaits.FirstOrDefault(b => string.Equals(b.name, bait, StringComparison.OrdinalIgnoreCase));
        if (info == null) return false;
        if (CastBait) UnityEngine.Object.Destroy(CastBait.gameObject);
        var go = new GameObject("Bait " + info.name);
        go.transform.position = InFront(8f);
        CastBait = go.AddComponent<Bait>();
        CastBait.FishingRod = Rod;
        _castInfo = info;
        return true;
    }

    // A cast bait stays under water; when its time is up a fish bites it.
    internal static void TickBait()
    {
        if (!CastBait) return;
        CastBait.IncreaseUnderwaterTime();
        if (CastBait.TimeUnderWater < _castInfo.BiteTime) return;
        var f = CreatureManager.GetRandomItem(_castInfo.ItemWeights);
        var at = CastBait.transform.position;
        UnityEngine.Object.Destroy(CastBait.gameObject);
        CastBait = null;
        if (f == null || !(f.ItemToSpawn is Creature prefab)) return;
        var c = Spawn(prefab, at);
        if (UnityEngine.Random.value < DripChance) c.SetDrip();
        c.InitializeBait(Rod);
    }

    public static void Goto(float x, float z) { var t = Player.LocalPlayer.transform; t.position = new Vector3(x, t.position.y, z); }
    public static void Island(int n) => OnlineIslandManager.CurIsland = Mathf.Max(0, n - 1);
    public static void HostWorld(string name) => SaveManager.CurServerSave = string.IsNullOrEmpty(name) ? null : new ServerSave { Name = name };

    public static string Status()
    {
        var p = Player.LocalPlayer;
        var sb = new StringBuilder();
        sb.AppendLine($"money: ${MoneyManager.Money}");
        sb.AppendLine($"health: {p.Vitals.Health}/{p.Vitals.MaxHealth}");
        var pos = p.transform.position;
        sb.AppendLine($"position: {pos.x:0.0} {pos.y:0.0} {pos.z:0.0}, island {OnlineIslandManager.CurIsland + 1}");
        sb.AppendLine("players: " + string.Join(", ", PlayerManager.Players.Where(x => x).Select(x => $"{x.SteamName} (client {x.Owner?.ClientId})")));
        foreach (var c in ItemManager.Items.Values.OfType<Creature>().Where(c => c))
            sb.AppendLine($"creature: {c.GetName()} HP {Mathf.Max(0, c.Hp)}/{c.MaxHp}{(c.IsDead ? " dead" : "")}{(c.BossType != BossType.None ? " boss" : "")} at {Vector3.Distance(c.transform.position, pos):0.0} m{(c.Holder ? " held" : c.AttachedRod ? " on the rod" : "")}");
        if (p.HeldItem) sb.AppendLine("holding: " + p.HeldItem.GetName());
        if (p.Inventory.Describe() is var inv && inv.Length > 0) sb.AppendLine("inventory: " + inv);
        if (CastBait) sb.AppendLine($"bait: {_castInfo.name} under water {CastBait.TimeUnderWater:0.0} s");
        sb.AppendLine("paused: " + (PauseManager.IsPaused ? "yes" : "no") + ", cursor " + (Cursor.visible ? "free" : "locked") + ", game input " + (p.BlockInputs ? "blocked" : "free"));
        return sb.ToString().TrimEnd();
    }

    public static void Quit() => Engine.Quit();

    // private fields the game keeps, set and read by name
    internal static void Set(this object o, string field, object value) => Field(o.GetType(), field).SetValue(o, value);
    internal static T Get<T>(this object o, string field) => (T)Field(o.GetType(), field).GetValue(o);
    static System.Reflection.FieldInfo Field(Type t, string name)
    {
        for (; t != null; t = t.BaseType)
        {
            var f = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
            if (f != null) return f;
        }
        throw new MissingFieldException(name);
    }
}

// The game's own per-frame work: its input (skipped while Player.BlockInputs), the cast bait.
public partial class WorldTicker : MonoBehaviour
{
    void Update()
    {
        var p = Player.LocalPlayer;
        // With the stub Input this is true only in the frame after Input.Press(KeyCode.E). No
        // keyboard is read.
        if (p && !p.BlockInputs && !PauseManager.IsPaused && UnityEngine.Input.GetKeyDown(KeyCode.E)) World.Pickup();
        World.TickBait();
    }
}
