// Stand-in for the game's own types (players, items, creatures, bosses, money, fishing, managers), written
// for this project from what the plug-in calls. World.cs builds the small world these live in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public enum BossType { None, MiniBoss, Boss, Boss_BP15 }
public enum Currency { Money, Tickets }
public enum ItemType { Fish, Creature, Bird, Tool, Bait, Other }
public enum AudioDistance { Near, Medium, Far }

public partial class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; set; }
    public bool BlockInputs { [MethodImpl(MethodImplOptions.NoInlining)] get => false; }
    public Transform CamObject { get; set; }
    public Camera CurCam { get; set; }
    public Quaternion CurPlayerRot => CamObject ? CamObject.rotation : transform.rotation;
    public PlayerDying Dying { get; set; }
    public Rigidbody Rigidbody { get; set; }
    public ulong SteamID { get; set; }
    public string SteamName { get; set; } = "Player";
    public Transform Transform => transform;
    public PlayerVitals Vitals { get; set; }
    public PlayerInventory Inventory { get; set; }
    public Item HeldItem { get; set; }
}

public partial class PlayerDying : MonoBehaviour
{
    public bool IsDead { get; set; }
}

public partial class PlayerVitals : NetworkBehaviour
{
    public int MaxHealth = 100;
    int _health = 100;
    // At 0 health the player is dead; health given back brings it back.
    public int Health { get => _health; set { _health = value; if (GetComponent<PlayerDying>() is PlayerDying d) d.IsDead = value <= 0; } }
    public float HealthPercent => MaxHealth > 0 ? (float)Health / MaxHealth : 0f;
    public void Heal(int amount) { Health = Mathf.Clamp(Health + amount, 0, MaxHealth); Multiplayer.SendHeal(this, amount); }
    public void Damage(int amount) => Health = Mathf.Clamp(Health - amount, 0, MaxHealth);
}

public partial class Item : NetworkBehaviour
{
    [SerializeField] byte _id;
    [SerializeField] int _worth;
    [SerializeField] Mesh _mesh;
    [SerializeField] object _skinPreset;
    [SerializeField] GameObject _inHandHolder;
    [SerializeField] List<Renderer> _renderers = new List<Renderer>();
    [SerializeField] List<Renderer> _skinRenderers = new List<Renderer>();
    [SerializeField] Transform _handModelRight, _handModelLeft;
    [SerializeField] float _weight = 1f;
    public string DisplayName = "";

    public byte ID => _id;
    public int TotalWorth => _worth;
    public ItemType Type = ItemType.Fish;
    public FishingRod AttachedRod { get; set; }
    public bool BirdHolder { get; set; }
    public Creature Creature => this as Creature;
    public Currency Currency { get; set; } = Currency.Money;
    public bool DeadPlayer { get; set; }
    public bool HasPlayerHolder => Holder;
    public Player Holder { get; set; }
    public Player LastHolder { get; set; }
    public bool IsDeinitializing { get; set; }
    public bool IsDestroying { get; set; }
    public Rigidbody Rig => GetComponent<Rigidbody>();

    [MethodImpl(MethodImplOptions.NoInlining)] public string GetName() => string.IsNullOrEmpty(DisplayName) ? name.Replace("(Clone)", "") : DisplayName;
    [MethodImpl(MethodImplOptions.NoInlining)] public void InitializeBait(FishingRod rod) { AttachedRod = rod; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PickUp(Player player)
    {
        if (AttachedRod) AttachedRod = null;
        Holder = player; LastHolder = player;
        if (player) { player.HeldItem = this; if (player.Inventory) player.Inventory.Add(this); }
    }
    public void Drop()
    {
        if (Holder && Holder.HeldItem == this) Holder.HeldItem = null;
        if (Holder && Holder.Inventory) Holder.Inventory.Remove(this);
        Holder = null;
    }
    public void DestroyItem(byte a, byte b)
    {
        if (IsDestroying) return;
        IsDestroying = true;
        Drop();
        ItemManager.Remove(this);
        Destroy(gameObject);
    }
}

public partial class Creature : Item
{
    [SerializeField] GameObject _enableOnShiny, _disableOnShiny;
    [SerializeField] Mesh _dripMesh;
    [SerializeField] bool _excludeFromJournal;
    [SerializeField] bool _isEndangered;
    [SerializeField] int _maxHp = 10;
    [SerializeField] int _fullnessToRestore, _hpToRestore;
    [SerializeField] BossType _bossType;

    public Component Bird { get; set; }
    public BossType BossType { get => _bossType; set => _bossType = value; }
    public int DefaultWorth => TotalWorth;
    public bool ExcludeFromJournal => _excludeFromJournal;
    public int Hp { get; set; } = -1;
    public bool IsDead { get; set; }
    public bool IsDrip { get; set; }
    public int MaxHp => _maxHp;
    public float RandomizedWeight { get; set; }

    public void ServerKillOnSpawn() => Kill();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDrip() { IsDrip = true; if (_enableOnShiny) _enableOnShiny.SetActive(true); if (_disableOnShiny) _disableOnShiny.SetActive(false); }
}

public partial class FishingRod : Item { }
public partial class Fish : Creature { [SerializeField] float _towardsWaterForce = 5f; }
public partial class AttackingFish : Fish
{
    [SerializeField] float _towardsPlayerForce = 8f, _airTowardsPlayerForce = 4f, _underwaterAttackForceMulti = 1f, _timeBetweenDamage = 1.5f;
}
public partial class Crab : Creature { }

public partial class Bait : MonoBehaviour
{
    public FishingRod FishingRod { get; set; }
    public float TimeUnderWater { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void IncreaseUnderwaterTime() => TimeUnderWater += Time.deltaTime;
}

public static partial class BossManager
{
    public static Creature Boss { get; set; }
    public static int BossMaxHp => Boss ? Boss.MaxHp : 0;
    public static bool IsImmortal { get; set; }
    public static event Action OnGlobalBossDeath, OnGlobalBossDespawn, OnGlobalBossSpawn;
    public static void RaiseSpawn() => OnGlobalBossSpawn?.Invoke();
    public static void RaiseDeath() => OnGlobalBossDeath?.Invoke();
    public static void RaiseDespawn() => OnGlobalBossDespawn?.Invoke();
}

public static partial class GameInfo
{
    static Dictionary<byte, Item> _allItems = new Dictionary<byte, Item>();
    static Dictionary<byte, Item> _idToSpawnable = new Dictionary<byte, Item>();
    static Dictionary<string, Item> _nameToSpawnable = new Dictionary<string, Item>();
    static List<Creature> _allCreatures = new List<Creature>();
    static List<BaitInfo> _allBaits = new List<BaitInfo>();

    public static List<BaitInfo> AllBaits => _allBaits;
    public static int AllCreatureCount => _allCreatures.Count;
    public static Creature GetCreature(int i) => _allCreatures[i];
    public static object GetSpawnable(byte id) => _idToSpawnable.TryGetValue(id, out var it) ? it : null;
    public static Item IDToItem(byte id) => _allItems.TryGetValue(id, out var it) ? it : null;
    public static Item NameToItem(string name) => _nameToSpawnable.TryGetValue(name.ToLowerInvariant(), out var it) ? it
        : _allItems.Values.FirstOrDefault(i => string.Equals(i.GetName(), name, StringComparison.OrdinalIgnoreCase));
    public static PlayerInput Input { get; set; }
    public static int LevelLayer => 1 << 6;

    public static void AddItem(Item prefab)
    {
        _allItems[prefab.ID] = prefab;
        _idToSpawnable[prefab.ID] = prefab;
        _nameToSpawnable[prefab.GetName().ToLowerInvariant()] = prefab;
        if (prefab is Creature c && !_allCreatures.Contains(c)) _allCreatures.Add(c);
    }
    public static void AddBait(BaitInfo b) => _allBaits.Add(b);
}

public static partial class ItemManager
{
    public static Dictionary<int, Item> Items { get; } = new Dictionary<int, Item>();
    public static void Add(Item it) => Items[it.GetInstanceID()] = it;
    public static void Remove(Item it) => Items.Remove(it.GetInstanceID());
}

public static partial class PlayerManager
{
    public static List<Player> Players { get; } = new List<Player>();
}

public partial class MoneyManager : NetworkBehaviour
{
    public static MoneyManager Instance { get; set; }
    public static int Money { get; set; }
    public static bool CanAfford(int cost, Currency c) => Money >= cost;
    public static void AddMoney(int amount, Player p, Currency c = Currency.Money) => Multiplayer.Pay(amount);
    public static void RemoveMoney(int amount, Player p, Currency c) => Multiplayer.Pay(-amount);
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SellItem(Item item)
    {
        if (!item || Multiplayer.SendSell(item)) return;
        AddMoney(item.TotalWorth, item.LastHolder, item.Currency);
        item.DestroyItem(0, 255);
    }
}

public partial class Server : NetworkBehaviour
{
    public static Server Instance { get; set; }
    public Transform DynamicObjectsHolder { get; set; }
    public void BuyBait(Player p, int a, int cost) { if (!Multiplayer.SendBuy(cost)) MoneyManager.RemoveMoney(cost, p, Currency.Money); }
    public void Spawn(GameObject go)
    {
        foreach (var it in go.GetComponentsInChildren<Item>(true)) ItemManager.Add(it);
        Multiplayer.Share(go);
    }
}

public class BossUI
{
    Component _bossHealth, _timeLeftImage;
    CanvasGroup _bossCanvasLerped;
}

public partial class PlayerUI : MonoBehaviour
{
    static PlayerUI _instance;
    BossUI _bossUI = new BossUI();
    public static bool BossCanvasActive { get; set; }
    public static readonly List<(Vector3 pos, int amount, bool kill, float at)> DamageNumbers = new List<(Vector3, int, bool, float)>();
    public static void AddDamageNumber(Vector3 p, int amount, bool kill) => DamageNumbers.Add((p, amount, kill, Time.time));
    void Awake() => _instance = this;
}

public partial class PauseManager : MonoBehaviour
{
    public static bool IsPaused { get; set; }
    void Update() => PauseInput();
    [MethodImpl(MethodImplOptions.NoInlining)] public void PauseInput() { if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) { IsPaused = !IsPaused; PlayerCamera.ToggleMouse(IsPaused); } }
}

public static partial class PlayerCamera
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static void ToggleMouse(bool unlock)
    {
        Cursor.lockState = unlock ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = unlock;
    }
}

public static class ChatManager { public static bool IsTyping { get; set; } }
public static class MainMenuManager { public static bool IsInMenu { get; set; } }

public class ServerSave { public string Name { get; set; } }

public static partial class SaveManager
{
    public static ServerSave CurServerSave { get; set; }
    public static bool HasLocalSave { get; set; } = true;
    public static readonly HashSet<byte> Killed = new HashSet<byte>();
    public static bool HasKilledCreature(byte id, bool includeCaught) => Killed.Contains(id);
}

public static partial class AudioManager
{
    /// <summary>
    /// The body is empty, so no sound plays in this stub, unlike the game, where Fx.Sound counts on
    /// this call to play the named clip at the point.
    /// </summary>
    public static void PlayClipAt(string name, Vector3 p, bool a, AudioDistance dist, float vol, float pitchVar) { }
    /// <summary>
    /// The body is empty and every argument is ignored, so no clip plays here, unlike the game,
    /// where this plays the named clip for the whole scene.
    /// </summary>
    public static void PlayGlobalClip(string name, bool a = false, float b = 1f, float c = 0f, bool d = false) { }
}

public static partial class VFXManager
{
    /// <summary>
    /// The body is empty, so no effect appears in this stub, unlike the game, where Fx.Vfx counts
    /// on this call to play the named effect, such as a water splash, at the point.
    /// </summary>
    public static void Play(string name, Vector3 p, Vector3 dir) { }
}

public static class WaterManager { public static float WaterHeight { get; set; } }

public partial class OnlineIslandManager : MonoBehaviour
{
    public static int CurIsland { get; set; }
    public static Component Instance { get; set; }
}

namespace Assets.Scripts.Data.Island
{
    public class IslandInfo { public string Name; }
    public partial class IslandManager : MonoBehaviour
    {
        static IslandManager _instance;
        IslandInfo[] _islandInfos = new IslandInfo[0];
        void Awake() => _instance = this;
        public void SetIslands(IslandInfo[] infos) => _islandInfos = infos;
    }
}

public partial class GrillBox : MonoBehaviour
{
    List<Item> _items = new List<Item>();
}

public class SavedItem
{
    public bool Exists { get; set; }
    public byte ItemID { get; set; }
}

public class SavedPlayer
{
    public SavedItem HeldItem { get; set; }
    public List<SavedItem> InventoryItems { get; set; } = new List<SavedItem>();
}

public partial class PlayerInventory : NetworkBehaviour
{
    SavedPlayer _toLoadFrom;
    public readonly List<InventorySlot> Slots = new List<InventorySlot>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadFromSave() => Restore();
}

public static partial class CreatureManager
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static Fishable GetRandomItem(List<ItemInfoWeight> weights)
    {
        float total = weights.Sum(w => Mathf.Max(0f, w.Weight));
        if (total <= 0f) return null;
        float r = UnityEngine.Random.Range(0f, total);
        foreach (var w in weights)
        {
            r -= Mathf.Max(0f, w.Weight);
            if (r <= 0f) return w.Fishable;
        }
        return weights[weights.Count - 1].Fishable;
    }
}

public partial class Fishable : ScriptableObject
{
    [SerializeField] Item _itemToSpawn;
    public Item ItemToSpawn => _itemToSpawn;
}

public class ItemInfoWeight
{
    [SerializeField] Fishable fishable;
    [SerializeField] float _weight;
    ItemInfoWeight() { }
    public ItemInfoWeight(Fishable f, float weight) { fishable = f; _weight = weight; }
    public Fishable Fishable => fishable;
    public float Weight => _weight;
}

public partial class BaitInfo : ScriptableObject
{
    [SerializeField] List<ItemInfoWeight> _itemWeights = new List<ItemInfoWeight>();
    public List<ItemInfoWeight> ItemWeights => _itemWeights;
    public bool QuestBait;
    public float BiteTime = 5f;
}

public partial class InventorySlot : MonoBehaviour
{
    [SerializeField] Renderer _renderer;
    public Item Item { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ApplySkin(Item item) { Item = item; Show(item); }
}

public partial class JournalSlot : MonoBehaviour
{
    [SerializeField] Renderer _renderer;
    public Creature Creature { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetCreature(Creature creature) { Creature = creature; Show(creature); }
}

public partial class Creature
{
    public void InitHp() { if (Hp < 0) Hp = MaxHp; }
    void Start() => InitHp();

    public void LocalHit(Transform hitTransform, Vector3 point, Vector3 dir, Player hitter, int damage, bool headshot, Vector3 force)
    {
        if (IsDead || Multiplayer.SendHit(this, point, dir, damage, force)) return;
        InitHp();
        Hp = Mathf.Max(0, Hp - damage);
        if (Hp <= 0) Kill();
    }

    public void Kill()
    {
        if (IsDead) return;
        InitHp();
        Hp = 0;
        IsDead = true;
        if (BossType != BossType.None && BossManager.Boss == this) BossManager.RaiseDeath();
    }
}
