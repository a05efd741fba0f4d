// Stand-in for the game's fish looks, inventory and journal, written for this project from what the plug-in's
// species API reaches: the shared fish palette and material on the game's fish shader, the local player's
// inventory slots (saved at quit to the --data folder, loaded at start through PlayerInventory.LoadFromSave),
// the journal's slots, the chance that a fish biting a cast bait is drip, and other mods' plug-ins.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

public static partial class World
{
    // The game's fish palette, which every fish material shows through _Colors, and the material its
    // inventory and journal slots draw their icons with.
    public static Texture2D Palette { get; private set; }
    public static Material IconMaterial { get; private set; }
    public static float DripChance = 0.02f;
    public static string InventoryFile => Path.Combine(Options.Data, "inventory.json");
    static GameObject _journal;

    // Other mods, as BepInEx loads them from its plugins folder: here DIR/plugins under --data.
    static void LoadOtherPlugins()
    {
        var dir = Path.Combine(Options.Data, "plugins");
        if (Directory.Exists(dir)) foreach (var dll in Directory.GetFiles(dir, "*.dll").OrderBy(f => f)) BepInEx.Bootstrap.Chainloader.LoadPlugin(dll);
    }

    internal static Material FishMaterial(string name, byte id)
    {
        if (!Palette)
        {
            Palette = new Texture2D(8, 1, TextureFormat.RGBA32, false) { name = "Fish palette", filterMode = FilterMode.Point };
            for (int i = 0; i < 8; i++) Palette.SetPixel(i, 0, Color.HSVToRGB(i / 8f, 0.7f, 0.9f));
            Palette.Apply();
            IconMaterial = new Material(Shader.Find("Fish")) { name = "Item icon" };
            IconMaterial.SetTexture("_Colors", Palette);
        }
        var mat = new Material(Shader.Find("Fish")) { name = name + " material" };
        mat.SetColor("_BaseColor", Color.HSVToRGB(id * 0.13f % 1f, 0.6f, 0.8f));
        mat.SetTexture("_Colors", Palette);
        mat.SetFloat("_Emission", 1f);
        return mat;
    }

    // A drip fish shows its model's copy under the shiny root, in a rainbow-skinned copy of its material.
    static void DripModel(Creature c, GameObject model, GameObject shiny)
    {
        var drip = UnityEngine.Object.Instantiate(model, shiny.transform, false);
        drip.name = "Drip model";
        var r = drip.GetComponent<Renderer>();
        r.sharedMaterial = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + " drip" };
        r.sharedMaterial.SetFloat("_Rainbow_Skin", 1f);
        c.Get<System.Collections.Generic.List<Renderer>>("_renderers").Add(r);
        c.Set("_dripMesh", drip.GetComponent<MeshFilter>().sharedMesh);
    }

    // The journal: a slot for each creature in it, showing the creature's icon.
    public static string Journal()
    {
        if (!_journal) { _journal = new GameObject("Journal"); _journal.transform.SetParent(Managers.transform, false); }
        var creatures = Enumerable.Range(0, GameInfo.AllCreatureCount).Select(GameInfo.GetCreature).Where(c => c && !c.ExcludeFromJournal).ToList();
        var slots = _journal.GetComponentsInChildren<JournalSlot>(true).ToList();
        while (slots.Count < creatures.Count) slots.Add(new GameObject("Journal slot").AddComponent<JournalSlot>());
        for (int i = 0; i < creatures.Count; i++)
        {
            slots[i].transform.SetParent(_journal.transform, false);
            slots[i].SetCreature(creatures[i]);
        }
        return string.Join("\n", creatures.Select((c, i) => $"journal: {c.GetName()}, material {slots[i].Icon.name}"));
    }

    // What an inventory or journal slot shows: the item's mesh in the icon material.
    internal static void ShowIcon(Renderer r, Item it)
    {
        r.GetComponent<MeshFilter>().sharedMesh = it ? it.Get<Mesh>("_mesh") : null;
        r.sharedMaterial = IconMaterial;
    }
    internal static Renderer SlotRenderer(GameObject go) { go.AddComponent<MeshFilter>(); return go.AddComponent<MeshRenderer>(); }
}

public partial class InventorySlot
{
    void Awake() => _renderer = World.SlotRenderer(gameObject);
    void Show(Item item) => World.ShowIcon(_renderer, item);
    public Material Icon => _renderer.sharedMaterial;
}

public partial class JournalSlot
{
    void Awake() => _renderer = World.SlotRenderer(gameObject);
    void Show(Creature creature) => World.ShowIcon(_renderer, creature);
    public Material Icon => _renderer.sharedMaterial;
}

// The player's inventory: a row of slots. A picked-up item goes into the first free one; picking up another
// stows the one in hand there; dropping or destroying an item empties its slot.
public partial class PlayerInventory
{
    public const int SlotCount = 8;
    Player Owner => GetComponent<Player>();

    void Awake()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            var go = new GameObject("Inventory slot " + (i + 1));
            go.transform.SetParent(transform, false);
            Slots.Add(go.AddComponent<InventorySlot>());
        }
    }

    public bool Holds(Item it) => Slots.Any(s => s.Item == it);
    public void Add(Item it) { if (!Holds(it)) Slots.FirstOrDefault(s => !s.Item)?.ApplySkin(it); }
    public void Remove(Item it)
    {
        foreach (var s in Slots.Where(s => s.Item == it)) s.ApplySkin(null);
        if (it && !it.gameObject.activeSelf) it.gameObject.SetActive(true);
    }

    // The item in hand goes back into its slot (or is dropped when it has none).
    public void Stow()
    {
        var it = Owner.HeldItem;
        if (!it) return;
        if (!Holds(it)) { it.Drop(); return; }
        Owner.HeldItem = null;
        it.gameObject.SetActive(false);
    }

    public string Describe() => string.Join(", ", Slots.Where(s => s.Item).Select(s => $"{s.Item.GetName()} [icon {s.Icon.name}{(s.Item == Owner.HeldItem ? ", in hand" : "")}]"));

    public void Save(string path)
    {
        var held = Owner.HeldItem;
        var save = new SavedPlayer
        {
            HeldItem = new SavedItem { Exists = held, ItemID = held ? held.ID : (byte)0 },
            InventoryItems = Slots.Select(s => s.Item && s.Item != held ? new SavedItem { Exists = true, ItemID = s.Item.ID } : new SavedItem()).ToList(),
        };
        File.WriteAllText(path, JsonSerializer.Serialize(save));
    }

    public void Load(string path)
    {
        if (!File.Exists(path)) return;
        try { _toLoadFrom = JsonSerializer.Deserialize<SavedPlayer>(File.ReadAllText(path)); LoadFromSave(); }
        catch (Exception e) { Debug.LogError("Couldn't load the inventory: " + e.Message); }
    }

    // The game's load: every saved item is made again from its id; one it can't make stops the load.
    void Restore()
    {
        var save = _toLoadFrom;
        _toLoadFrom = null;
        if (save == null) return;
        foreach (var s in save.InventoryItems.Where(s => s != null && s.Exists)) { var it = Make(s.ItemID); Add(it); it.gameObject.SetActive(false); }
        if (save.HeldItem != null && save.HeldItem.Exists) { var it = Make(save.HeldItem.ItemID); Add(it); Owner.HeldItem = it; }
    }

    Item Make(byte id)
    {
        var prefab = GameInfo.GetSpawnable(id) as Item ?? throw new InvalidOperationException("there is no item with id " + id);
        var it = Instantiate(prefab, transform.position, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        it.name = prefab.name;
        it.Holder = it.LastHolder = Owner;
        if (it is Creature c) c.InitHp();
        ItemManager.Add(it);
        Server.Instance.Spawn(it.gameObject);
        return it;
    }

    void OnApplicationQuit() { if (Owner && Owner == Player.LocalPlayer) Save(World.InventoryFile); }
}
