/*
 * Catalogues held items with their shop price and whether they are used up, and holds the tuning
 * numbers for their effects. Combat reads ChoiceBoost, ScopeLensCritOdds and ExpertBeltBoost when
 * it builds a hit. PriceOf applies the configured price multiplier to a catalogue entry.
 */
using System.Linq;
using UnityEngine;

namespace HowToFishMon
{
    public class ItemInfo
    {
        public HeldItem Id;
        public string Name;
        public int Price;
        public string Desc;
        public bool OneUse;
    }

    /// <summary>
    /// Held items — per-fish gear bought with coins.
    /// Every bonus here is applied as a multiplier/percentage layered over an
    /// already-computed figure.
    /// </summary>
    public static class Items
    {
        public const float LuckyEggExp = 1.5f;
        /// <summary>
        /// With 160 max HP, Leftovers heals 160 × 0.0625 = 10 HP every 5 seconds.
        /// </summary>
        public const float LeftoversHeal = 0.0625f, LeftoversEvery = 5f;   // 1/16 max HP / 5 s
        public const float SitrusBelow = 0.5f, SitrusHeal = 0.25f;         // at <50% HP, heal 1/4 max HP
        /// <summary>
        /// AttackerMult checks for Band on physical moves and Specs otherwise, so at most one of
        /// the two boosts a given hit.
        /// </summary>
        public const float ChoiceBoost = 1.3f;                             // Band (phys) / Specs (spec), ×1.3
        public const float QuickClawRate = 1.2f;                           // ×1.2 frequency
        /// <summary>
        /// Combat rolls a crit when Rng.Next(odds) is 0, so 8 means one chance in eight.
        /// </summary>
        public const int ScopeLensCritOdds = 8;                            // 1/8 instead of 1/16
        /// <summary>
        /// This is applied only when the type effectiveness is at least 2.
        /// </summary>
        public const float ExpertBeltBoost = 1.2f;                         // ×1.2 if super effective

        public static readonly ItemInfo[] All = new[]
        {
            new ItemInfo { Id = HeldItem.LuckyEgg,  Name = "Lucky Egg",   Price = 600, Desc = "Gains 50% more EXP." },
            new ItemInfo { Id = HeldItem.Leftovers, Name = "Leftovers",   Price = 500, Desc = "Heals 1/16 of its HP every 5 seconds while it's out." },
            new ItemInfo { Id = HeldItem.ChoiceBand, Name = "Choice Band", Price = 450, Desc = "Physical moves do 30% more damage." },
            new ItemInfo { Id = HeldItem.ChoiceSpecs, Name = "Choice Specs", Price = 450, Desc = "Special moves do 30% more damage." },
            new ItemInfo { Id = HeldItem.QuickClaw, Name = "Quick Claw",  Price = 350, Desc = "Attacks 20% more often." },
            new ItemInfo { Id = HeldItem.ExpertBelt,Name = "Expert Belt", Price = 350, Desc = "Super-effective hits do 20% more damage." },
            new ItemInfo { Id = HeldItem.ScopeLens, Name = "Scope Lens",  Price = 300, Desc = "Lands critical hits twice as often." },
            new ItemInfo { Id = HeldItem.FocusSash, Name = "Focus Sash",  Price = 150, OneUse = true, Desc = "One use: at full HP, survives a hit that would knock it out." },
            new ItemInfo { Id = HeldItem.SitrusBerry, Name = "Sitrus Berry", Price = 60, OneUse = true, Desc = "One use: heals 25% of its HP when it drops below half." },
            new ItemInfo { Id = HeldItem.LumBerry,  Name = "Lum Berry",   Price = 50, OneUse = true, Desc = "One use: cures a status condition (burn, sleep...)." },
        };

        /// <summary>
        /// Returns null for any HeldItem with no entry in All.
        /// </summary>
        public static ItemInfo Get(HeldItem i) => All.FirstOrDefault(x => x.Id == i);
        /// <summary>
        /// With a multiplier of 1.5, Lucky Egg costs 900; a negative multiplier yields 0 rather
        /// than a negative price.
        /// </summary>
        public static int PriceOf(ItemInfo i) => Mathf.Max(0, Mathf.RoundToInt(i.Price * Plugin.ItemPriceMultiplier.Value));
    }
}
