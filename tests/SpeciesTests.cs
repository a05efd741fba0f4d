// Custom species (issue 7): the ocean species built at start, catching one, where they bite, their items' names,
// drip and icons, a save from a missing species, the API's checks; then ids, checksum, bait weights.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HowToFishMon;
using HowToFishMon.Api;
using UnityEngine;
using Xunit;

public class SpeciesTests
{
    /// <summary>
    /// Looked up throughout. Its species shows as "Sparkfin", and a FishMon saved under the name
    /// "Glimmerjel" reloads with that name.
    /// </summary>
    const string SparkfinKey = "fishmon.ocean.glimmerjel";

    [Fact]
    public void TheOceanSpeciesAreBuiltAtStartWithTheSameIdsEachStart()
    {
        var dir = NewData();
        // Each Example call is a separate start of the game on the same data folder.
        var first = Example(dir, "quit\n");
        var added = Regex.Match(first, @"Added 14 custom species: (.*)").Groups[1].Value;
        Assert.Contains("fishmon.ocean.coralit=", added);
        Assert.Contains(" on Yellow Boxfish, ", added);
        Assert.Contains("Custom species added to catch tables 24 time(s).", first);
        // Pairs each "key=id on" entry; byte.Parse throws above 255, so every id must fit a byte.
        var ids = Regex.Matches(added, @"([\w.]+)=(\d+) on").ToDictionary(m => m.Groups[1].Value, m => byte.Parse(m.Groups[2].Value));
        Assert.Equal(14, ids.Count);
        // The checksum folds each id in after its key, keys sorted.
        uint h = 2166136261;
        // Keys are sorted ignoring case and Fnv lowercases, so a key's casing leaves the sum
        // unchanged. The result prints as eight uppercase hex digits.
        foreach (var k in ids.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)) { h = Fnv(h, k); h = (h ^ ids[k]) * 16777619; }
        Assert.Contains($"Species checksum {h:X8}.", first);
        var record = File.ReadAllText(Path.Combine(dir, "persistent", "FishMon", "species-ids.json"));
        // The ids are also written to species-ids.json, each as "key": id.
        Assert.All(ids, kv => Assert.Contains($"\"{kv.Key}\": {kv.Value}", record));

        var second = Example(dir, "quit\n");
        // The second start must hand out the same ids, with the list matching word for word, and
        // print nothing about the last run.
        Assert.Contains("Added 14 custom species: " + added, second);
        Assert.DoesNotContain("last time", second);

        SetConfig(dir, "OceanSpecies = true", "OceanSpecies = false");
        // With OceanSpecies false nothing is built, so neither the list nor a checksum is printed.
        var off = Example(dir, "quit\n");
        Assert.Contains("Ocean species are switched off in the config.", off);
        Assert.DoesNotContain("Added", off);
        Assert.DoesNotContain("Species checksum", off);
    }

    [Fact]
    public void ForcedSparkfinBitesACastAndIsCaughtAsAFishMonTheFishdexPlaces()
    {
        TestWorld.Fresh();
        TestWorld.Key(Plugin.ModMenuKey.Value);
        GUI.QueueScroll(new Vector2(900, 500), 2000); Engine.Frame();
        // The mod menu is scrolled down, then paged with ">" at most 20 times until Sparkfin
        // shows.
        for (int i = 0; i < 20 && !TestWorld.Screen.Contains("\"Sparkfin\""); i++) { TestWorld.Click(">"); Engine.Frame(); }
        Assert.True(TestWorld.Click("Force it")); Engine.Frame();
        Assert.Contains("Armed", TestWorld.Screen);
        GUI.QueueScroll(new Vector2(900, 500), -2000); Engine.Frame();
        TestWorld.Click("Close");

        Assert.True(World.Cast("Standard Lure"));
        // Gives the armed Sparkfin 4.5 s of game time to bite.
        Engine.Run(4.5f);
        Assert.Equal("Sparkfin", World.OnRod().GetName());
        float was = Plugin.CatchDifficulty.Value;
        Plugin.CatchDifficulty.Value = 0f;
        // Difficulty is zeroed only around the pickup; finally puts the config value back even if
        // the pickup throws.
        try { World.Pickup(); Engine.Frame(); } finally { Plugin.CatchDifficulty.Value = was; }
        var mon = Assert.Single(FishMonStorage.Party);
        // The only catch is a Water/Electric FishMon named after the species.
        Assert.Equal(("Sparkfin", MonType.Water, MonType.Electric), (mon.SpeciesName, mon.Type1, mon.Type2));

        TestWorld.Key(Plugin.PartyKey.Value);
        TestWorld.Click("Fishdex");
        GUI.QueueScroll(new Vector2(600, 500), 2000); Engine.Frame();
        var at = Regex.Match(TestWorld.Screen, @"Label \[([\d.]+),([\d.]+),[\d.]+,[\d.]+\] ""Sparkfin""");
        // The label's rect is read from the screen dump and clicked 5 px inside its top-left
        // corner. The numbers are parsed with the invariant culture because the dump writes them
        // with dots.
        GUI.QueueClick(new Vector2(float.Parse(at.Groups[1].Value, CultureInfo.InvariantCulture) + 5, float.Parse(at.Groups[2].Value, CultureInfo.InvariantCulture) + 5)); Engine.Frame(); Engine.Frame();
        Assert.Contains("Found on:</color> Islands 2–4  ·  Standard Lure, Professional Lure", TestWorld.Screen);
        GUI.QueueScroll(new Vector2(600, 500), -2000); Engine.Frame();
        TestWorld.Click("Party (");
        TestWorld.Key(Plugin.PartyKey.Value);
    }

    [Fact]
    public void OffTheirIslandsAndOnQuestBaitsCustomSpeciesNeverBite()
    {
        TestWorld.Fresh();
        var pro = Bait("Professional Lure").ItemWeights;   // its custom species all live on islands 2-5
        var leech = Bait("Leech").ItemWeights;
        // Sparkfin is put on the quest bait Leech at weight 1000, so any leak past the quest-bait
        // rule would show in most rolls. finally removes that last entry and returns to island 1.
        leech.Add(new ItemInfoWeight(Fishable(FishMonAPI.Get(SparkfinKey)), 1000f));
        try
        {
            World.Island(1);
            // On island 1 none of 300 rolls of the Professional Lure may be a custom species, and
            // a real cast must agree.
            Assert.All(Roll(pro, 300), d => Assert.Null(d));
            World.Cast("Professional Lure"); Engine.Run(3.5f);
            Assert.Null(FishMonAPI.FromItem(World.OnRod()));
            World.Island(3);
            // On island 3 at least one of 300 rolls must be a custom species.
            Assert.Contains(Roll(pro, 300), d => d != null);
            Assert.All(Roll(leech, 100), d => Assert.Null(d));   // re-rolled among the quest bait's own fish
        }
        finally { leech.RemoveAt(leech.Count - 1); World.Island(1); }
    }

    [Fact]
    public void ACustomItemIsNamedForItsSpeciesNeverDripsWhenBarredAndShowsItsOwnIcons()
    {
        TestWorld.Fresh();
        var def = FishMonAPI.Get(SparkfinKey);
        var fish = World.Hook("Sparkfin"); Engine.Frame();
        Assert.Equal("Sparkfin", fish.GetName());
        def.AllowShiny = false;
        // AllowShiny is off only for this SetDrip; finally turns it back on.
        try { fish.SetDrip(); } finally { def.AllowShiny = true; }
        World.Pickup(); Engine.Frame();
        var cod = World.Hook("Cod"); Engine.Frame();
        cod.SetDrip();
        World.Pickup(); Engine.Frame();
        // The barred Sparkfin stays plain while the Cod drips.
        Assert.Equal((false, true), (fish.IsDrip, cod.IsDrip));

        // Its own material: the game's fish material with the palette recoloured in the species' tint.
        Assert.NotSame(World.Palette, def.RuntimeMaterial.GetTexture("_Colors"));
        var slots = Player.LocalPlayer.Inventory.Slots;
        // Slot 0 shows the species' runtime material as its icon, and slot 1 shows the game's icon
        // material.
        Assert.Equal((fish, def.RuntimeMaterial, cod, World.IconMaterial), (slots[0].Item, slots[0].Icon, slots[1].Item, slots[1].Icon));
        var journal = World.Journal();
        Assert.Contains("journal: Sparkfin, material " + def.RuntimeMaterial.name + "\n", journal);
        // The journal names the same material for each entry.
        Assert.Contains("journal: Cod, material Item icon\n", journal);
    }

    [Fact]
    public void ASavedInventoryWithAnUninstalledSpeciesLoadsTheRest()
    {
        var dir = NewData();
        // Hooks and picks up a Sparkfin, then a Cod; status prints the inventory.
        var first = Example(dir, "hook Sparkfin\npickup\nhook Cod\npickup\nstatus\nquit\n");
        Assert.Contains("inventory: Sparkfin [icon ", first);
        SetConfig(dir, "OceanSpecies = true", "OceanSpecies = false");
        var second = Example(dir, "status\nquit\n");
        Assert.Contains("[Warning:FishMon] This save holds 1 item(s) from a fish mod that isn't installed. Skipped them so the rest of the inventory loads.", second);
        // With OceanSpecies off, that one Sparkfin item is skipped and only the Cod loads, in
        // hand.
        Assert.Contains("inventory: Cod [icon Item icon, in hand]\n", second);
    }

    [Fact]
    public void SavedFishMonOfCustomSpeciesAreRelinkedToTheirIdAndKeepTheirNames()
    {
        TestWorld.Fresh();
        var def = FishMonAPI.Get(SparkfinKey);
        // Saved with a stale id 5 and an old name, so loading must move it to the species' current
        // id and name.
        FishMonStorage.Party.Add(new FishMon { SpeciesKey = def.Key, SpeciesId = 5, SpeciesName = "Glimmerjel", BaseSpecies = "Glimmerjel" });
        // A species whose mod is gone keeps its types, though its old id is now the Cod's.
        FishMonStorage.Party.Add(new FishMon { SpeciesKey = "gone.oldfin", SpeciesId = World.Prefab("Cod").ID, SpeciesName = "Oldfin", BaseSpecies = "Oldfin", Type1 = MonType.Ghost, Type2 = MonType.Rock });
        FishMonStorage.Save();
        FishMonStorage.Load();
        // Party order is kept, and Oldfin keeps the Cod's id and its own name.
        Assert.Equal(new[] { (def.RuntimeItemId, "Sparkfin"), (World.Prefab("Cod").ID, "Oldfin") }, FishMonStorage.Party.Select(m => (m.SpeciesId, m.SpeciesName)));
        Assert.Equal((MonType.Ghost, MonType.Rock), (FishMonStorage.Party[1].Type1, FishMonStorage.Party[1].Type2));
        // Only the Sparkfin is counted as relinked, one FishMon.
        Assert.Contains("[Info   :FishMon] 1 FishMon of custom species had a new item id this session, fixed.", TestWorld.Log);
    }

    [Fact]
    public void AModRegisteringFromItsAwakeIsCheckedAndToldOnceEachWhenBuilt()
    {
        var dir = NewData();
        Directory.CreateDirectory(Path.Combine(dir, "plugins"));
        // Copying this test assembly into plugins lets the example load SpeciesTestMod from it.
        File.Copy(typeof(SpeciesTests).Assembly.Location, Path.Combine(dir, "plugins", "SpeciesTestMod.dll"));
        var log = Example(dir, "quit\n");
        Assert.Contains("[Error  :FishMon] A species was registered with no Key, ignoring it.", log);
        Assert.Contains("[Error  :FishMon] Species 'test.nomesh': prefab 'Empty' has no MeshFilter, ignoring it.", log);
        // TEST.QUIETFIN is refused as a duplicate of test.quietfin, so keys match ignoring case.
        Assert.Contains("[Warning:FishMon] Species 'TEST.QUIETFIN' is already registered, ignoring the duplicate.", log);
        // A bad BaseStats drops only the stats; Quietfin itself is still added.
        Assert.Contains("[Warning:FishMon] Species 'test.quietfin': BaseStats needs 6 numbers (HP, Atk, Def, SpA, SpD, Spe), ignoring them.", log);
        // 17 is the 14 ocean species plus bigfin, cubefin and quietfin, listed by key. Those
        // without a Template sit on the Cod, and Quietfin on its Perch.
        Assert.Matches(@"Added 17 custom species: .*test\.bigfin=\d+ on Cod, test\.cubefin=\d+ on Cod, test\.quietfin=\d+ on Perch", log);
        Assert.Contains("Bigfin's model has 70000 vertices", log);
        // The mod's own model, fitted to the fish: a drip copy beside the template's, colliders sized to it.
        Assert.Contains("[Info   :FishMon] Species 'test.cubefin': drip model added under 'Drip model'.", log);
        // The 2 m box is Unity's unit cube scaled by its MeshScale of 2.
        Assert.Contains("[Info   :FishMon] Species 'test.cubefin': fitted 1 collider(s) to its model (2.00 x 2.00 x 2.00 m).", log);
        Assert.Contains("[Error  :FishMon] An OnBuilt listener threw, the others still ran: System.Exception: the first listener fails", log);
        // The throwing listener does not stop the next one, and each listener runs exactly once.
        Assert.Single(Regex.Matches(log, "the second listener ran, Quietfin is live"));
        Assert.Contains("[Error  :FishMon] Unity refused the asset bundle at ", log);
        // A file that is not a bundle makes LoadBundle log an error and return null.
        Assert.Contains("LoadBundle gave null", log);
    }

    [Fact]
    public void ASpeciesRegisteredAfterTheBuildIsRefused()
    {
        TestWorld.Fresh();
        // Fresh has already run the build, so Register returns false, stores nothing and names the
        // calling assembly in the error.
        Assert.False(FishMonAPI.Register(new SpeciesDef { Key = "test.late" }));
        Assert.Null(FishMonAPI.Get("test.late"));
        Assert.Contains("[Error  :FishMon] Species 'test.late' from FishMon.Tests was registered too late. Register from your plugin's Awake.", TestWorld.Log);
    }

    [Fact]
    public void EachIdComesFromItsKeyHashProbingOnPastTakenOnes()
    {
        TestWorld.Fresh();
        var used = new HashSet<int>();
        foreach (var d in FishMonAPI.Ordered())
        {
            // want is 128 plus the key hash mod 123, so it runs from 128 to 250. A taken id probes
            // upward and wraps from 250 to 128: a hash leaving 122 wants 250 and, if 250 is taken,
            // gets 128. The loop replays Ordered() as the order the ids were handed out.
            int want = 128 + (int)(Fnv(2166136261, d.Key) % 123), got = want;
            while (!used.Add(got)) got = got == 250 ? 128 : got + 1;
            Assert.Equal(got, d.RuntimeItemId);
            // The id must resolve to the same prefab as an item and as a spawnable.
            Assert.Same(GameInfo.IDToItem(d.RuntimeItemId), GameInfo.GetSpawnable(d.RuntimeItemId));
        }
        // At least one species sits off its first choice, so the probing path is exercised.
        Assert.Contains(FishMonAPI.Ordered(), d => d.RuntimeItemId != 128 + Fnv(2166136261, d.Key) % 123);
    }

    [Fact]
    public void CustomSpeciesWeighOnEachMatchingBaitAsItsOwnFishAverageTimesRarity()
    {
        TestWorld.Fresh();
        foreach (var bait in GameInfo.AllBaits)
        {
            var own = bait.ItemWeights.Where(w => FishMonAPI.FromItem(w.Fishable.ItemToSpawn) == null).ToList();
            // Custom entries are keyed by species; the bait's own fish are those FromItem maps to
            // null.
            var custom = bait.ItemWeights.Except(own).ToDictionary(w => FishMonAPI.FromItem(w.Fishable.ItemToSpawn), w => w.Weight);
            float baseline = own.Average(w => w.Weight);
            // Each custom weight is the average own weight times its Rarity, to 3 decimal places.
            // For example, own weights 10 and 30 with Rarity 0.5 give 20 × 0.5 = 10.
            Assert.All(custom, kv => Assert.Equal(baseline * kv.Key.Rarity, kv.Value, 3));
            var names = custom.Keys.Select(d => d.Name).OrderBy(n => n);
            if (bait.name == "Standard Lure") Assert.Equal(new[] { "Coralit", "Frostfin", "Sparkfin", "Urchip", "Wavelet" }, names);
            // Quest baits carry no custom species at all.
            if (bait.QuestBait) Assert.Empty(custom);
        }
    }

    // ---- helpers ----

    static uint Fnv(uint h, string s) { foreach (var c in s.ToLowerInvariant()) h = (h ^ c) * 16777619; return h; }

    /// <summary>
    /// Single throws unless exactly one bait has that name.
    /// </summary>
    static BaitInfo Bait(string name) => GameInfo.AllBaits.Single(b => b.name == name);

    static Fishable Fishable(SpeciesDef d)
    {
        var f = ScriptableObject.CreateInstance<Fishable>();
        // Only the private _itemToSpawn field is filled, through reflection; it points at the
        // species' runtime item.
        typeof(Fishable).GetField("_itemToSpawn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, GameInfo.IDToItem(d.RuntimeItemId));
        return f;
    }

    // The species behind each of n picks the game makes from these weights (null for the game's own fish).
    static List<SpeciesDef> Roll(List<ItemInfoWeight> weights, int n)
        => Enumerable.Range(0, n).Select(_ => FishMonAPI.FromItem(CreatureManager.GetRandomItem(weights).ItemToSpawn)).ToList();

    /// <summary>
    /// Returns a fresh path per call, named with the 32 hex digits of a new Guid; the folder itself
    /// is not created here.
    /// </summary>
    static string NewData() => Path.Combine(Path.GetTempPath(), "fishmon-species-" + Guid.NewGuid().ToString("N"));

    static void SetConfig(string dir, string from, string to)
    {
        var cfg = Path.Combine(dir, Plugin.Guid + ".cfg");
        // A plain text replace in the plugin's .cfg inside the data folder; the file must already
        // exist from an earlier Example run.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace(from, to));
    }

    // The example run as its own process (a fresh start of the game), fed these commands; returns what it printed.
    static string Example(string data, string commands)
    {
        // here is the test output folder without its trailing separator. leaf and config are its
        // last two folder names, reused to find the example's matching build.
        string here = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), leaf = Path.GetFileName(here), config = Path.GetFileName(Path.GetDirectoryName(here));
        var dll = new[] { Path.Combine(here, "..", "..", "..", "..", "example", "bin", config, leaf, "Example.dll"), Path.Combine(here, "..", "..", "Example", leaf, "Example.dll") }
            .Select(Path.GetFullPath).First(File.Exists);
        // The host comes from DOTNET_HOST_PATH, else plain dotnet. Both streams are redirected so
        // commands go in and output comes back.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // ArgumentList passes each argument whole, so spaces in the temp path do not split it.
        foreach (var a in new[] { dll, "--data", data }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        p.StandardInput.Write(commands);
        // Closing stdin marks the end of the commands.
        p.StandardInput.Close();
        // All output is read before waiting, so a full output pipe cannot stall the child before
        // it exits.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}

// Another mod, loaded by the example from --data's plugins folder: registers good and bad species from its Awake.
[BepInPlugin("fishmon.tests.speciesmod", "Species test mod", "1.0")]
[BepInDependency(Plugin.Guid)]
public class SpeciesTestMod : BaseUnityPlugin
{
    /// <summary>
    /// Each call below sets up one outcome that
    /// AModRegisteringFromItsAwakeIsCheckedAndToldOnceEachWhenBuilt looks for in the example's log.
    /// </summary>
    void Awake()
    {
        // No Key, so it is refused with an error.
        FishMonAPI.Register(new SpeciesDef());
        // A prefab with no MeshFilter, so it is refused.
        FishMonAPI.Register(new SpeciesDef { Key = "test.nomesh", Prefab = new GameObject("Empty") });
        // Three BaseStats instead of six: a warning is logged, the stats are ignored and the
        // species is kept on the Perch template.
        FishMonAPI.Register(new SpeciesDef { Key = "test.quietfin", Name = "Quietfin", Template = "Perch", BaseStats = new[] { 1, 2, 3 }, AllowShiny = false });
        // The same key in other case, so it is refused as a duplicate.
        FishMonAPI.Register(new SpeciesDef { Key = "TEST.QUIETFIN" });
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube.GetComponent<Renderer>().sharedMaterial.mainTexture = Texture2D.whiteTexture;
        // A white-textured cube primitive, scaled by 2.
        FishMonAPI.Register(new SpeciesDef { Key = "test.cubefin", Name = "Cubefin", Prefab = cube, MeshScale = 2f });
        // A readable mesh past 16-bit indices, swapped onto the Cod.
        var big = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // Only the vertex count matters here; the log later reports 70000.
        big.vertices = Enumerable.Range(0, 70000).Select(i => new Vector3(i % 7, i % 3, i / 7000f)).ToArray();
        // Index 69999 is past the 16-bit range, hence the UInt32 index format above.
        big.triangles = new[] { 0, 1, 69999 };
        FishMonAPI.Register(new SpeciesDef { Key = "test.bigfin", Name = "Bigfin", Mesh = big });
        FishMonAPI.OnBuilt += () => Logger.LogInfo("Bigfin's model has " + GameInfo.IDToItem(FishMonAPI.Get("test.bigfin").RuntimeItemId).GetComponentInChildren<MeshFilter>(true).sharedMesh.vertices.Length + " vertices");
        FishMonAPI.OnBuilt += () => throw new Exception("the first listener fails");
        // Listeners run in order after the build; this one reports Quietfin's Live flag.
        FishMonAPI.OnBuilt += () => Logger.LogInfo("the second listener ran, Quietfin is live: " + FishMonAPI.Get("test.quietfin").Live);
        var bad = Path.Combine(Paths.ConfigPath, "not.bundle");
        // A plain text file, not a real bundle, written into the config folder.
        File.WriteAllText(bad, "not a bundle");
        Logger.LogInfo("LoadBundle gave " + (FishMonAPI.LoadBundle(bad) == null ? "null" : "a bundle"));
    }
}
