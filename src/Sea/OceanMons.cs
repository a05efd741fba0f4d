/*
 * Registers a fixed set of ocean species with FishMonAPI, unless the config switch turns them off.
 * Register loads an optional asset bundle from the plugin assembly's folder first, because Model
 * reads _bundle while RegisterAll runs. Each Add call resolves the species' model and each
 * evolution's model by name, looking in the bundle first and then in Models, and records every hit
 * in Found. After registration, even one that throws, Found is logged to show which models were
 * resolved.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using HowToFishMon.Api;

namespace HowToFishMon.Sea;

/// <summary>
/// Ocean fish mons, registered with models from an optional .bundle beside the plugin.
/// </summary>
internal static class OceanMons
{
    /// <summary>
    /// Joined with the plugin assembly's directory, so the bundle is only found beside the plugin
    /// DLL.
    /// </summary>
    public const string BundleFile = "fishmon-ocean.bundle";
    /// <summary>
    /// Stays null when the file is absent or FishMonAPI.LoadBundle returns null, and Model then
    /// goes straight to Models.
    /// </summary>
    private static UnityEngine.AssetBundle _bundle;

    /// <summary>Asset by name: bundle first, then Models.</summary>
    private static GameObject Model(string name)
    {
        // The same normalised key is used for both lookups, so "Reefguard" is searched as
        // "reefguard" in the bundle and in Models.
        string key = name.Replace(" ", "").ToLowerInvariant();
        GameObject model = _bundle != null ? _bundle.LoadAsset<GameObject>(key) : null;
        // The " (bundle)" suffix lets the final log show which models came from the bundle rather
        // than from Models.
        if (model != null) { Found.Add(key + " (bundle)"); return model; }
        model = Models.Get(key);
        if (model != null) Found.Add(key);
        // Null when neither source has the asset, which leaves the species' Prefab or the stage's
        // Prefab null.
        return model;
    }

    private static void LoadBundle()
    {
        // A null directory becomes "", so the path falls back to the bare file name.
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(OceanMons).Assembly.Location) ?? "", BundleFile);
        if (!System.IO.File.Exists(path)) return;
        _bundle = FishMonAPI.LoadBundle(path);
        // Listing the asset names helps match them against the lowercased, space-free keys that
        // Model asks for.
        if (_bundle != null) Plugin.Log.LogInfo("Loaded " + BundleFile + ". It contains: " + string.Join(", ", _bundle.GetAllAssetNames()));
    }

    /// <summary>
    /// Every species gets the shared Models.Palette texture and Endangered = false, and its key is
    /// prefixed with "fishmon.ocean." so it doesn't collide with other registrants.
    /// </summary>
    private static void Add(string key, string name, string desc, string template, Color tint,
        MonType t1, MonType t2, int[] stats, int worth, float rarity, int health, EvoStage[] evos, int[] islands, string baits, bool? hostile = null, float waterPull = 1f)
    {
        // A null evos array is skipped, while an empty one runs no lookups. Each stage's Prefab is
        // looked up by its own Name, not by the species key.
        if (evos != null) foreach (var evo in evos) evo.Prefab = Model(evo.Name);
        FishMonAPI.Register(new SpeciesDef
        {
            Prefab = Model(name),
            Texture = Models.Palette,
            Key = "fishmon.ocean." + key,
            Name = name, Description = desc, Template = template, Tint = tint,
            Type1 = t1, Type2 = t2, BaseStats = stats, Worth = worth,
            Rarity = rarity, Health = health, Evolutions = evos, Islands = islands,
            BaitFilter = baits, Hostile = hostile, WaterPull = waterPull, Endangered = false,
        });
    }

    public static void Register()
    {
        // When switched off, no bundle is loaded, nothing is registered and the Found summary is
        // not logged.
        if (!Plugin.OceanSpecies.Value) { Plugin.Log.LogInfo("Ocean species are switched off in the config."); return; }
        LoadBundle();
        // The finally block still logs Found if a registration throws, and the exception then
        // carries on to the caller.
        try { RegisterAll(); }
        finally { Plugin.Log.LogInfo("Ocean models: " + (Found.Count > 0 ? string.Join(", ", Found) : "none, using recoloured templates")); }
    }

    /// <summary>
    /// Each Add registers one species, in the order written here.
    /// </summary>
    private static void RegisterAll()
    {

    // ---- The ocean line ----
    Add("coralit", "Coralit", "Grows a little reef on its back. Very stubborn.", "Yellow Boxfish",
        new Color(1f, 0.55f, 0.6f), MonType.Water, MonType.Rock,
        new[] { 70, 60, 95, 40, 70, 30 }, worth: 40, rarity: 0.6f, health: 160,
        evos: new[] { new EvoStage("Reefguard", 24), new EvoStage("Atollith", 44, MonType.Steel) },
        islands: new[] { 1, 2, 3 }, baits: "HotDog, Beginner Lure, Standard Lure");

    // Key and display name differ: the key is "fishmon.ocean.glimmerjel", but the model is looked
    // up as "sparkfin", from the name.
    Add("glimmerjel", "Sparkfin", "Its stripes crackle. Anything that touches it goes numb.", "Clownfish",
        new Color(0.55f, 0.95f, 1f), MonType.Water, MonType.Electric,
        new[] { 50, 40, 45, 80, 70, 75 }, worth: 60, rarity: 0.5f, health: 140,
        evos: new[] { new EvoStage("Stormfin", 30) },
        islands: new[] { 2, 3, 4 }, baits: "Standard Lure, Professional Lure");

    Add("inkling", "Inkling", "Reads your mind and squirts ink at what it sees.", "Catfish",
        new Color(0.6f, 0.45f, 0.95f), MonType.Water, MonType.Psychic,
        new[] { 55, 40, 50, 75, 65, 65 }, worth: 70, rarity: 0.4f, health: 200,
        evos: new[] { new EvoStage("Abyssquid", 28), new EvoStage("Krakenmind", 48, MonType.Dark) },
        islands: new[] { 2, 3, 4, 5 }, baits: "Professional Lure");

    // Bait filters are matched after spaces are removed and letters are lowercased, so "HotDog"
    // also fits a bait named "Hot Dog".
    Add("urchip", "Urchip", "Bites back. Don't grab it bare-handed.", "Sea Urchin",
        new Color(0.75f, 0.35f, 0.85f), MonType.Water, MonType.Poison,
        new[] { 55, 70, 80, 40, 55, 35 }, worth: 55, rarity: 0.5f, health: 100,
        evos: new[] { new EvoStage("Spinebrute", 32, MonType.Fighting) },
        islands: new[] { 1, 2, 3, 4 }, baits: "HotDog, Standard Lure");

    Add("driftray", "Driftray", "Glides through the water like it's flying.", "Halibut",
        new Color(0.6f, 0.85f, 0.7f), MonType.Water, MonType.Flying,
        new[] { 60, 55, 50, 70, 75, 80 }, worth: 120, rarity: 0.35f, health: 300,
        evos: new[] { new EvoStage("Mantagale", 34) },
        islands: new[] { 3, 4, 5 }, baits: "Professional Lure, Scientific Lure");

    Add("tidefang", "Tidefang", "Hunts in the rip current. Fast, mean, fragile.", "Red Snapper",
        new Color(0.35f, 0.4f, 0.55f), MonType.Water, MonType.Dark,
        new[] { 50, 90, 45, 45, 45, 100 }, worth: 150, rarity: 0.3f, health: 280,
        evos: new[] { new EvoStage("Riptide", 36) },
        islands: new[] { 3, 4, 5 }, baits: "Professional Lure, Scientific Lure");

    Add("frostfin", "Frostfin", "Leaves a trail of ice crystals as it swims.", "Mackerel",
        new Color(0.8f, 0.95f, 1f), MonType.Water, MonType.Ice,
        new[] { 55, 50, 50, 80, 70, 75 }, worth: 45, rarity: 0.6f, health: 60,
        evos: new[] { new EvoStage("Glacifin", 26), new EvoStage("Floemaw", 46) },
        islands: new[] { 1, 2, 3 }, baits: "Beginner Lure, Standard Lure");

    // Very rare: with a host baseline of 10 and the slider at 1, its weight is 10 x 0.03 x 1 =
    // 0.3. It takes only island 5 and the Scientific Lure, and has no evolutions.
    Add("leviathorn", "Leviathorn", "Sailors' stories call it the end of the sea.", "Oarfish",
        new Color(0.3f, 0.65f, 0.95f), MonType.Water, MonType.Dragon,
        new[] { 100, 110, 90, 110, 90, 90 }, worth: 2500, rarity: 0.03f, health: 1000,
        evos: new EvoStage[0], islands: new[] { 5 }, baits: "Scientific Lure");

    Add("wavelet", "Wavelet", "Rides the bow wave of passing boats, chattering.", "Sengarat",
        new Color(0.55f, 0.85f, 0.9f), MonType.Water, MonType.Fairy,
        new[] { 65, 60, 60, 80, 85, 95 }, worth: 180, rarity: 0.35f, health: 350,
        evos: new[] { new EvoStage("Tidesong", 32) },
        islands: new[] { 2, 3, 4 }, baits: "Standard Lure");

    // A waterPull of 0.25 is a quarter of the default 1, and Hostile is left null because it isn't
    // passed.
    Add("hullback", "Hullback", "So big and slow that barnacles move in for life. Do not poke it.", "Parrotfish",
        new Color(0.3f, 0.38f, 0.55f), MonType.Water, MonType.Ground,
        new[] { 130, 85, 110, 60, 80, 35 }, worth: 900, rarity: 0.08f, health: 1000,
        evos: new[] { new EvoStage("Barnaclad", 45, MonType.Rock) },
        islands: new[] { 4, 5 }, baits: "Scientific Lure, Professional Lure", waterPull: 0.25f);

    Add("bonefin", "Bonefin", "A fish skeleton that never noticed it died. Its eyes still glow.", "Perch",
        new Color(0.85f, 0.85f, 0.8f), MonType.Water, MonType.Ghost,
        new[] { 60, 75, 65, 90, 75, 70 }, worth: 220, rarity: 0.25f, health: 250,
        evos: new[] { new EvoStage("Wraithmaw", 35, MonType.Dark) },
        islands: new[] { 3, 4, 5 }, baits: "Professional Lure");

    // Fire is the primary type here, with Water second, unlike most entries above.
    Add("cindergill", "Cindergill", "Lives by undersea vents. The cracks in its scales glow with heat.", "Bluegill",
        new Color(0.35f, 0.3f, 0.3f), MonType.Fire, MonType.Water,
        new[] { 65, 85, 60, 90, 60, 70 }, worth: 200, rarity: 0.3f, health: 220,
        evos: new[] { new EvoStage("Scorchgill", 34) },
        islands: new[] { 4, 5 }, baits: "Scientific Lure, Professional Lure");

    Add("kelpling", "Kelpling", "Kelp took root on its back, and it decided that was fine.", "Goldfish",
        new Color(0.45f, 0.75f, 0.4f), MonType.Grass, MonType.Water,
        new[] { 70, 55, 70, 65, 80, 50 }, worth: 35, rarity: 0.6f, health: 120,
        evos: new[] { new EvoStage("Kelpwarden", 28) },
        islands: new[] { 1, 2, 3 }, baits: "Beginner Lure, HotDog");

    // Only HotDog matches this filter, so any bait whose name holds "hotdog" gets this species.
    Add("shellmite", "Shellmite", "Scuttles along the seabed eating whatever sinks.", "RockCrab",
        new Color(0.65f, 0.58f, 0.75f), MonType.Bug, MonType.Water,
        new[] { 50, 70, 90, 35, 55, 45 }, worth: 25, rarity: 0.6f, health: 80,
        evos: new[] { new EvoStage("Carapod", 22, MonType.Rock) },
        islands: new[] { 1, 2, 3, 4 }, baits: "HotDog");
    }
    /// <summary>
    /// Declared after the methods but initialised with the class, before Model first adds to it. It
    /// is never cleared, so a second Register call would add to the same list.
    /// </summary>
    private static readonly List<string> Found = new List<string>();
}
