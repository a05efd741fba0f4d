/*
 * Decides which evolutions a fish can reach, choosing a chain in this order: the registered
 * species found by key, the registered species found by name, the first hard-coded family whose
 * keyword appears in the lowercased name, and finally a generic Big/Mega pair at levels 25 and 45.
 * Next returns the entry at the fish's current Stage, or null once the chain is used up.
 */
using System;
using System.Linq;
using UnityEngine;

namespace HowToFishMon
{
    // Evolution stage: the new name, the level it happens at and optional type changes.
    public class EvoStage
    {
        public string Name;
        public int Level;
        /// <summary>
        /// None leaves that type as it was. The constructor's third argument fills NewType2, so
        /// Lobster gains Fighting as its second type.
        /// </summary>
        public MonType NewType1, NewType2;   // speciesSwap
        public GameObject Prefab;            // per evolution asset
        internal GameObject Visual;
        public EvoStage(string name, int level, MonType t2 = MonType.None, MonType t1 = MonType.None) { Name = name; Level = level; NewType2 = t2; NewType1 = t1; }
    }

    /// <summary>
    /// Species evolutions.
    /// </summary>
    public static class Evolutions
    {
        // The registered species definition's evolutions win when the species is known;
        // the prefix-based chains below stay as the fallback.
        public static EvoStage[] ChainFor(FishMon m)
        {
            var def = HowToFishMon.Api.FishMonAPI.Get(m.SpeciesKey);
            // A registered species without its own list still gets Big/Mega under its registered
            // name. Unregistered fish fall back to their base species, then their current name,
            // then an empty string.
            return def != null ? def.Evolutions ?? Default(def.Name) : ChainFor(m.BaseSpecies ?? m.SpeciesName ?? "");
        }

        // Default evolutions when a species has no specific entry: its name
        // turned into Big/Mega.
        static EvoStage[] Default(string baseName) => new[]
        {
            new EvoStage("Big " + baseName, 25), new EvoStage("Mega " + baseName, 45),
        };

        public static EvoStage[] ChainFor(string baseName)
        {
            var def = HowToFishMon.Api.FishMonAPI.FromName(baseName);
            if (def != null) return def.Evolutions ?? Default(def.Name);
            string n = (baseName ?? "").ToLowerInvariant();
            // Families are matched by substring in table order, so a name containing both spider
            // and crab takes the spider chain.
            foreach (var (fam, chain) in Chains) if (n.Contains(fam)) return chain;   // type-ladder fallback
            return Default(baseName);   // vanilla haul or unnamed fish: Big/Mega skins, types untouched
        }

        static readonly (string, EvoStage[])[] Chains =
        {
            ("shrimp",   new[] { new EvoStage("Prawn", 20), new EvoStage("Lobster", 40, MonType.Fighting) }),
            ("spider",   new[] { new EvoStage("Arachnocrab", 30), new EvoStage("Widow Crab", 50, MonType.Poison) }),
            ("crab",     new[] { new EvoStage("King Crab", 25), new EvoStage("Titan Crab", 45, MonType.Steel) }),
            ("cod",      new[] { new EvoStage("Big Cod", 20), new EvoStage("The Codfather", 40, MonType.Dark) }),
            ("mackerel", new[] { new EvoStage("Mackerelite", 22), new EvoStage("Mackerel Monarch", 42) }),
            ("shark",    new[] { new EvoStage("Great Shark", 30), new EvoStage("Megalodon", 50, MonType.Dragon) }),
            ("eel",      new[] { new EvoStage("Volt Eel", 25), new EvoStage("Thunder Eel", 45) }),
            ("pike",     new[] { new EvoStage("Iron Pike", 28), new EvoStage("Lance Pike", 48) }),
            ("seahorse", new[] { new EvoStage("Sea Dragon", 30), new EvoStage("Leviathan", 50) }),
            ("puffer",   new[] { new EvoStage("Spikefish", 28), new EvoStage("Blowfish King", 48) }),
            ("piranha",  new[] { new EvoStage("Razorfin", 25), new EvoStage("Frenzy Piranha", 45) }),
            ("trigger",  new[] { new EvoStage("Triggerclaw", 25), new EvoStage("Hairtrigger", 45) }),
            ("gar",      new[] { new EvoStage("Steel Gar", 28), new EvoStage("Gargantua", 48) }),
            ("sole",     new[] { new EvoStage("Sole Survivor", 26), new EvoStage("Sole Sovereign", 46) }),
            ("drip",     new[] { new EvoStage("Drizzler", 25), new EvoStage("Downpour", 45) }),
            ("whale",    new[] { new EvoStage("Blue Whale", 35), new EvoStage("Lava Whale", 55, MonType.Fire) }),
        };
        public static EvoStage Next(FishMon m)
        {
            var chain = ChainFor(m);
            // Stage is used directly as an index: stage 0 returns the first entry, and any stage
            // at or past the chain's length returns null. Levels are not compared here.
            return m.Stage < chain.Length ? chain[m.Stage] : null;
        }
    }
}
