using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HowToFishMon
{
    public static class Species
    {
        public static string SafeName(Item item)
        {
            try
            {
                string n = item.GetName();
                if (!string.IsNullOrWhiteSpace(n)) return n.Trim();
            }
            catch { }
            return item.GetType().Name;
        }

        // Keyword → typing. The first keyword found in the name decides.
        private static readonly (string key, MonType type1, MonType type2)[] Keywords =
        {
            ("goblin shark", MonType.Water, MonType.Ghost),
            ("mutated",      MonType.Water, MonType.Poison),
            ("sunfish",      MonType.Water, MonType.Fire),
            ("manta",        MonType.Water, MonType.Flying),
            ("stonefish",    MonType.Water, MonType.Ground),
            ("flying fish",  MonType.Water, MonType.Flying),
            ("parrotfish",   MonType.Water, MonType.Flying),
            ("angelfish",    MonType.Water, MonType.Fairy),
            ("clownfish",    MonType.Water, MonType.Fairy),
            ("superdwarf",   MonType.Water, MonType.Fairy),
            ("anglerfish",   MonType.Water, MonType.Dark),
            ("dogfish",      MonType.Water, MonType.Dark),
            ("tigerfish",    MonType.Water, MonType.Dark),
            ("needlefish",   MonType.Water, MonType.Steel),
            ("boxfish",      MonType.Water, MonType.Fighting),
            ("lobster",      MonType.Water, MonType.Fighting),
            ("oarfish",      MonType.Water, MonType.Dragon),
            ("koi",          MonType.Water, MonType.Dragon),
            ("red snapper",  MonType.Water, MonType.Fire),
            (" char ",       MonType.Water, MonType.Fire),
            ("amberjack",    MonType.Water, MonType.Rock),
            ("starfish",     MonType.Water, MonType.Psychic),
            ("urchin",       MonType.Water, MonType.Poison),
            ("sponge",       MonType.Water, MonType.Grass),
            ("tripod",       MonType.Water, MonType.Ground),
            ("halibut",      MonType.Water, MonType.Ground),
            ("voxel",        MonType.Water, MonType.Electric),
            ("puffer",       MonType.Water, MonType.Poison),
            ("piranha",      MonType.Water, MonType.Dark),
            ("shark",        MonType.Water, MonType.Dark),
            (" eel ",        MonType.Water, MonType.Electric),
            ("whale",        MonType.Water, MonType.Fire),
            ("spider",       MonType.Bug,   MonType.Rock),
            ("crab",         MonType.Water, MonType.Rock),
            ("albatross",    MonType.Flying, MonType.Normal),
            ("gull",         MonType.Flying, MonType.Water),
            ("bird",         MonType.Flying, MonType.Normal),
            ("seahorse",     MonType.Water, MonType.Dragon),
            (" gar ",        MonType.Water, MonType.Steel),
            ("pike",         MonType.Water, MonType.Steel),
            ("trigger",      MonType.Water, MonType.Fighting),
            (" sole ",       MonType.Water, MonType.Ground),
            ("lemon",        MonType.Water, MonType.Grass),
            ("mackerel",     MonType.Water, MonType.Ice),
            ("drip",         MonType.Water, MonType.Fairy),
            (" cod ",        MonType.Water, MonType.Normal),
            ("jelly",        MonType.Water, MonType.Poison),
            ("squid",        MonType.Water, MonType.Psychic),
            ("octo",         MonType.Water, MonType.Psychic),
            ("ghost",        MonType.Water, MonType.Ghost),
            ("lava",         MonType.Fire,  MonType.Water),
        };

        // Fallback for fish with nothing in their name: water, usually with a random second type.
        private static readonly MonType[] RandomSecondaries =
            { MonType.None, MonType.None, MonType.None, MonType.Normal, MonType.Ice,
              MonType.Electric, MonType.Dark, MonType.Psychic, MonType.Ground,
              MonType.Fighting, MonType.Dragon, MonType.Fairy };

        public class Info
        {
            public string Name;
            public int[] BaseStats = new int[6];
            public MonType Type1, Type2;
            public float Weight;
            public int Worth;
        }

        /// <summary>
        /// Type1/Type2 for a species: a registered species' own types, otherwise a keyword guess,
        /// otherwise water with a second type picked from the seed.
        /// </summary>
        public static (MonType, MonType) TypesFor(string name, string className, int seed)
        {
            // A registered species always knows its own types.
            var registered = HowToFishMon.Api.FishMonAPI.FromName(name);
            if (registered != null) return (registered.Type1, registered.Type2);

            // Spaces around the name and class name let keys such as " eel ", " cod " and " gar "
            // match whole words only. Hyphens become spaces so "x-eel" still matches. Example:
            // "Moray Eel" with class "Creature" gives " moray eel creature ".
            string n = (" " + name + " " + className + " ").ToLowerInvariant().Replace('-', ' ');
            // The first match wins, so a longer key must stay above any shorter key it contains.
            // "goblin shark" has to come before "shark".
            foreach (var k in Keywords)
                if (n.Contains(k.key)) return (k.type1, k.type2);
            // Seeded, so a species always gets the same second type. Three of the twelve entries
            // are None, so about a quarter stay pure water.
            var rng = new System.Random(seed);
            var second = RandomSecondaries[rng.Next(RandomSecondaries.Length)];
            return (MonType.Water, second);
        }

        /// <summary>
        /// Gives the same number in every session for the same string. Overflow wraps inside
        /// unchecked instead of throwing.
        /// </summary>
        static int StableHash(string s)
        {
            unchecked
            {
                int h = 23;
                foreach (char c in s) h = h * 31 + c;
                return h;
            }
        }

        /// <summary>Name, weight, worth, base stats and types of a creature's species.</summary>
        public static Info Describe(Creature c)
        {
            string name = SafeName(c);
            // Seeded from class name and ID, so a species' stat spread and fallback type are the
            // same on every load.
            int hash = StableHash(c.GetType().Name + ":" + c.ID);
            var rng = new System.Random(hash);

            // Base total comes from how valuable and tough the creature is in vanilla terms.
            int worth = System.Math.Max(1, c.DefaultWorth);
            int hp = System.Math.Max(1, c.MaxHp);
            float weight = 1f;
            try { weight = Traverse.Create(c).Field<float>("_weight").Value; } catch { }

            // Example: worth 99 and hp 9 give 250 + 70*2 + 15*1 = 405. The result always lands in
            // 240..580.
            int baseTotal = Mathf.Clamp(Mathf.RoundToInt(250f + 70f * Mathf.Log10(worth + 1) + 15f * Mathf.Log10(hp + 1)), 240, 580);

            // Personality: a small weighting, fixed per species by its hash, bent by weight.
            float[] bias = new float[6];
            // Each weighting starts in 0.6..1.4.
            for (int i = 0; i < 6; i++) bias[i] = 0.6f + (float)rng.NextDouble() * 0.8f;
            // big is 0 at weight 0, 1 at weight 9, and capped at 2 from weight 99. Heavy fish gain
            // on HP and Defense, and fish under weight 9 gain on Speed.
            float big = Mathf.Clamp(Mathf.Log10(weight + 1f), 0f, 2f);
            bias[Stat.HP] += 0.25f * big;
            bias[Stat.Def] += 0.2f * big;
            bias[Stat.Spe] += 0.3f * (1f - Mathf.Clamp01(big));
            float sum = bias.Sum();

            var info = new Info { Name = name, Weight = weight, Worth = c.DefaultWorth };
            for (int i = 0; i < 6; i++)
                info.BaseStats[i] = Mathf.Clamp(Mathf.RoundToInt(baseTotal * bias[i] / sum), 20, 160);

            var (t1, t2) = TypesFor(name, c.GetType().Name, hash);
            info.Type1 = t1;
            // A pair of identical types collapses to a single type.
            info.Type2 = t2 == t1 ? MonType.None : t2;

            // A species that brought its own information beats every guess above.
            var registered = HowToFishMon.Api.FishMonAPI.FromItem(c);
            if (registered != null)
            {
                info.Type1 = registered.Type1;
                info.Type2 = registered.Type2;
                // Base stats are only replaced when the registration supplies them, and they are
                // copied so edits to the creature can't reach the registration.
                if (registered.BaseStats != null) info.BaseStats = (int[])registered.BaseStats.Clone();
            }
            return info;
        }

        /// <summary>A freshly caught FishMon of this creature's species, with its own rolled nature, ability, IVs and level.</summary>
        public static FishMon CreateFromCreature(Creature c, bool lucky = false)
        {
            var info = Describe(c);
            // Unseeded, unlike Describe: every catch rolls its own nature, ability, IVs and level.
            var rng = new System.Random();

            var mon = new FishMon
            {
                SpeciesId = c.ID,
                SpeciesKey = HowToFishMon.Api.FishMonAPI.FromItem(c)?.Key ?? "",
                SpeciesName = info.Name,
                BaseSpecies = info.Name,
                Nature = rng.Next(Natures.All.Length),
                Shiny = c.IsDrip,
                Weight = info.Weight * c.RandomizedWeight,
                BaseStats = (int[])info.BaseStats.Clone(),
                Type1 = info.Type1,
                Type2 = info.Type2,
            };
            mon.Ability = Abilities.Roll(rng, mon.Shiny, Ability.None);

            for (int i = 0; i < 6; i++)
                mon.IVs[i] = lucky ? Mathf.Max(rng.Next(32), rng.Next(32)) : rng.Next(32);

            // Shinies get three IVs that are always 31.
            if (mon.Shiny)
                foreach (int i in Enumerable.Range(0, 6).OrderBy(_ => rng.Next()).Take(3))
                    mon.IVs[i] = 31;

            Presets.CatchRange(out int minL, out int maxL);
            float pick = (float)rng.NextDouble();
            if (lucky) pick = Mathf.Max(pick, (float)rng.NextDouble()); // rod perk: better odds, still random
            // Squaring pulls catches toward the low end: a pick of 0.5 becomes 0.25. A fish of
            // RandomizedWeight 1.25 then adds 0.2, and one under 1 subtracts.
            pick = Mathf.Clamp01(pick * pick + (c.RandomizedWeight - 1f) * 0.8f); // biggest fish lean high
            // Example: with a catch range of 5..20 and pick 0.25, Lerp gives 8.75, which rounds to
            // level 9.
            mon.Level = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(minL, maxL, pick)), 1, 100);
            // Exp is set to exactly the threshold of that level, so the fish starts at the bottom
            // of it.
            mon.Exp = FishMon.ExpForLevel(mon.Level);
            mon.TryEvolve(null);        // a high-level catch is already its final form
            // Clears the flag TryEvolve may have set, since this evolution happened before the
            // player had the fish.
            mon.JustEvolved = false;
            // This comes after evolving, so HP is filled to the final form's maximum.
            mon.HealFull();
            return mon;
        }
    }
}
