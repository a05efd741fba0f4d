/*
 * Defines the companion ability catalogue and its rules: tuning multipliers that other systems
 * read, a table giving each ability a rarity tier and description, lookup by id, a check of
 * whether a player currently benefits from an ability, and a random roll that picks a tier first
 * and then an ability within it. Roll relies on the table's Rarity values, so each tier needs at
 * least one entry or the roll has to retry. RarityColor maps a tier to a hex colour string for
 * display.
 */
using System;
using System.Linq;
using UnityEngine;

namespace HowToFishMon
{
    public class AbilityInfo
    {
        public Ability Id;
        public string Name;
        public Rarity Rarity;
        public string Desc;
        public bool Implemented;
    }

    public static class Abilities
    {
        /// <summary>
        /// These are multipliers and fractions applied to other figures, except GuardRoamRadius,
        /// which is a distance. Combat multiplies damage taken by ThickScalesTaken, so a 50-damage
        /// hit becomes 40. It scales BerserkerMax by the fraction of HP missing: with a quarter of
        /// its HP left, the boost is 1 + 0.5 × 0.75 = 1.375.
        /// </summary>
        public const float ScholarExp = 1.25f, ThickScalesTaken = 0.8f,
            SpeedsterSpeed = 1.25f, BerserkerMax = 0.5f, MentorShare = 0.30f,
            LeechHeal = 0.15f, HagglerBonus = 0.25f,
            AnglerRate = 1.5f, GuardRoamRadius = 3.5f;

        public static readonly AbilityInfo[] All = new[]
        {
            new AbilityInfo { Id = Ability.Merchant,      Name = "Merchant",      Rarity = Rarity.Common,    Implemented = true, Desc = "Picks up fish you drop near it and sells them for you." },
            new AbilityInfo { Id = Ability.Scholar,       Name = "Scholar",       Rarity = Rarity.Common,    Implemented = true, Desc = "Gains 25% more EXP." },
            new AbilityInfo { Id = Ability.ThickScales,   Name = "Thick Scales",  Rarity = Rarity.Common,    Implemented = true, Desc = "Takes 20% less damage." },
            new AbilityInfo { Id = Ability.Speedster,     Name = "Speedster",     Rarity = Rarity.Common,    Implemented = true, Desc = "Moves and attacks 25% faster." },
            new AbilityInfo { Id = Ability.Guard,         Name = "Guard",         Rarity = Rarity.Uncommon,  Implemented = true, Desc = "Stays close and goes after anything that hurts you." },
            new AbilityInfo { Id = Ability.Angler,        Name = "Angler",        Rarity = Rarity.Uncommon,  Implemented = true, Desc = "Helps you fish: bites come a third sooner." },
            new AbilityInfo { Id = Ability.Berserker,     Name = "Berserker",     Rarity = Rarity.Uncommon,  Implemented = true, Desc = "Hits up to 50% harder the lower its HP is." },
            new AbilityInfo { Id = Ability.Mentor,        Name = "Mentor",        Rarity = Rarity.Uncommon,  Implemented = true, Desc = "Party members on the bench get 30% of the EXP it earns." },
            new AbilityInfo { Id = Ability.Medic,         Name = "Medic",         Rarity = Rarity.Rare,      Implemented = true, Desc = "Slowly heals you while it's out." },
            new AbilityInfo { Id = Ability.TreasureHunter,Name = "Treasure Hunter",Rarity = Rarity.Rare,      Implemented = true, Desc = "Every few minutes digs up a dead fish or some cash." },
            new AbilityInfo { Id = Ability.Leech,         Name = "Leech",         Rarity = Rarity.Rare,      Implemented = true, Desc = "Heals itself for 15% of the damage it deals." },
            new AbilityInfo { Id = Ability.Haggler,       Name = "Haggler",       Rarity = Rarity.Rare,      Implemented = true, Desc = "Fish you sell while it's out are worth 25% more." },
            new AbilityInfo { Id = Ability.LuckyCharm,    Name = "Lucky Charm",   Rarity = Rarity.Legendary, Implemented = true, Desc = "Fish you catch while it's out get better IVs and levels." },
        };

        /// <summary>
        /// A linear search of All that yields null for any id with no entry, such as Ability.None.
        /// </summary>
        public static AbilityInfo Get(Ability a) => All.FirstOrDefault(i => i.Id == a);

        // The local player's active companion, or the ability a remote player reported.
        public static bool PlayerHas(Player p, Ability a)
        {
            if (!p) return false;
            // The local player's ability is read from the active companion; with no companion out,
            // the result is false.
            if (p == Player.LocalPlayer) { var c = FishMonController.Active; return c && c.Mon.Has(a); }
            // Remote players report one ability per client id, so this is an equality test, and a
            // player with no Owner counts as having none.
            return p.Owner != null && Net.RemoteAbility(p.Owner.ClientId) == a;
        }

        // Rarities are tiered: a Lucky Charm is a surprise, a Merchant practically a rule.
        // `excluded` keeps one ability out of the roll.
        // After 20 tries with nothing left to pick, falls back to Merchant.
        static Rarity RollRarity(System.Random rng, bool shiny)
        {
            int r = rng.Next(100);
            // Normal odds are Common 55%, Uncommon 30%, Rare 12% and Legendary 3%. With the +25
            // shift capped at 99, r 0–29 lands Common, 30–59 Uncommon, 60–71 Rare and 72–99
            // Legendary, so a shiny gets a 28% Legendary chance.
            if (shiny) r = Math.Min(99, r + 25);          // shinies favour the rare end
            return r < 55 ? Rarity.Common : r < 85 ? Rarity.Uncommon : r < 97 ? Rarity.Rare : Rarity.Legendary;
        }
        public static Ability Roll(System.Random rng, bool shiny, Ability excluded = Ability.None)
        {
            // Retries only matter when `excluded` empties a pool, e.g. excluding Lucky Charm, the only
            // Legendary.
            for (int tries = 0; tries < 20; tries++)
            {
                var rarity = RollRarity(rng, shiny);
                var pool = All.Where(i => i.Rarity == rarity && i.Id != excluded).ToArray();
                // Within a tier, each remaining ability is equally likely, and this draw uses the
                // same rng, so a seeded generator repeats its picks.
                if (pool.Length > 0) return pool[rng.Next(pool.Length)].Id;
            }
            return Ability.Merchant;
        }

        /// <summary>
        /// Common and any unlisted tier fall through to the default colour.
        /// </summary>
        public static string RarityColor(Rarity r) => r switch
        {
            Rarity.Uncommon  => "#7ee08a",
            Rarity.Rare      => "#6fb6ff",
            Rarity.Legendary => "#ffb347",
            _                => "#d8dde8",
        };
    }
}
