/*
 * Holds one fish's saved record (species, stats, IVs, EVs, level, experience, ability, held item
 * and an optional custom moveset) and derives its battle numbers from it. CalcStat is the base for
 * MaxHp and for the physical or special move lean. GainExp adds EVs and experience, levels up,
 * calls TryEvolve, then reconciles the moveset, and returns messages for the caller to show.
 * Ability and held item are saved as enum names, and the enum properties parse them back, falling
 * back to None. Members marked JsonIgnore, such as the carries, status and JustEvolved, are not
 * written by Newtonsoft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>A FishMon: a fish with stats, IVs, and (for captured/traded ones) a level and a nickname.</summary>
    public class FishMon
    {
        /// <summary>
        /// A fresh 32-hex-digit GUID without hyphens per new instance; when a fish is loaded from
        /// JSON, the saved value replaces it.
        /// </summary>
        public string Uid = Guid.NewGuid().ToString("N");
        public byte SpeciesId;
        public string SpeciesKey = "";
        public string SpeciesName = "Fish";
        public string Nickname = "";
        public int Level = 5;
        public int[] BaseStats = new int[6];
        public int[] IVs = new int[6];
        public int[] EVs = new int[6];
        public int Exp;
        public int Nature;
        public MonType Type1 = MonType.Water;
        public MonType Type2 = MonType.None;
        public bool Shiny;
        public float Weight = 1f;
        /// <summary>
        /// Starts at -1, so Fainted is true until something such as HealFull or Revive sets real
        /// HP.
        /// </summary>
        public int CurrentHp = -1;
        /// <summary>
        /// Local time when the object is built; RecordCatch and Backfill copy it into the dex
        /// entry's FirstCaught the first time.
        /// </summary>
        public string CaughtOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        public string TradedFrom = "";

        public int BossesDefeated;

        // Evolution: which stage this line is on (0 = as caught; each evolution bumps it by one)
        // and the species name before the first one.
        public int Stage;
        public string BaseSpecies;

        // Ability: one per FishMon, stored by name
        [JsonProperty("Ability")] public string AbilityName = "";
        public bool AbilityOn = true;                                  // false = switched off (doesn't trigger)
        /// <summary>
        /// An empty or unknown stored name parses to Ability.None. The setter writes
        /// value.ToString(), so None is saved as "None", unlike the held item, which saves an empty
        /// string.
        /// </summary>
        [JsonIgnore] public Ability Ability { get => Enum.TryParse<Ability>(AbilityName, out var a) ? a : Ability.None; set => AbilityName = value.ToString(); }
        [JsonIgnore] public AbilityInfo AbilityInfo => Abilities.Get(Ability);
        /// <summary>
        /// A matching ability that has been switched off still counts as not having it.
        /// </summary>
        public bool Has(Ability a) => Ability == a && AbilityOn;

        /// <summary>Held item (Pokémon-style: one slot per FishMon).</summary>
        [JsonProperty("HeldItem")] public string HeldItemName = "";
        /// <summary>
        /// None is stored as an empty string; parsing the empty string fails, which maps it back to
        /// None.
        /// </summary>
        [JsonIgnore] public HeldItem Item { get => Enum.TryParse<HeldItem>(HeldItemName, out var i) ? i : HeldItem.None; set => HeldItemName = value == HeldItem.None ? "" : value.ToString(); }
        [JsonIgnore] public ItemInfo ItemInfo => Items.Get(Item);
        /// <summary>
        /// Asking about HeldItem.None is always false, so "holds nothing" never matches.
        /// </summary>
        public bool Holds(HeldItem i) => i != HeldItem.None && Item == i;

        /// <summary>Fractional leftovers carried over, so partial rates still add up.</summary>
        [JsonIgnore] public float RegenCarry;
        [JsonIgnore] public float ExpCarry;

        /// <summary>Adds fractional experience and returns the whole points now available.</summary>
        public int CarryExp(float amount)
        {
            // Example: ExpCarry 0.4 plus amount 1.9 gives 2.3; whole is 2 and 0.3 stays for next
            // time. The leftover stays in [0, 1) as long as it starts there.
            ExpCarry += amount;
            int whole = Mathf.FloorToInt(ExpCarry);
            ExpCarry -= whole;
            return whole;
        }

        /// <summary>Set when the fish evolves.</summary>
        [JsonIgnore] public bool JustEvolved;

        /// <summary>Moves the player has chosen/learned, as move names; null = default moveset for its types.</summary>
        public List<string> KnownMoves;

        /// <summary>Status conditions (burn/poison/paralysis/sleep/freeze); cleared on heal.</summary>
        [JsonIgnore] public StatusState Status = new StatusState();

        /// <summary>The nickname if one is set, otherwise the species name.</summary>
        [JsonIgnore] public string DisplayName => string.IsNullOrEmpty(Nickname) ? SpeciesName : Nickname;

        /// <summary>
        /// Also true for the initial -1 and for any negative HP.
        /// </summary>
        [JsonIgnore] public bool Fainted => CurrentHp <= 0;
        /// <summary>Max HP, scaled by the config's HP multiplier.</summary>
        [JsonIgnore] public int MaxHp => Math.Max(1, Mathf.RoundToInt(CalcStat(Stat.HP) * Mathf.Max(0.05f, Plugin.FishHpMultiplier.Value)));
        [JsonIgnore] public int IVTotal => IVs.Sum();
        /// <summary>
        /// The fraction of the maximum 186 (31 × 6); for example, a total of 93 gives 0.5.
        /// </summary>
        [JsonIgnore] public float IVPercent => IVTotal / (31f * 6f);
        /// <summary>True when Attack is at least Special Attack, for move choice.</summary>
        [JsonIgnore] public bool PhysicalLeaning => CalcStat(Stat.Atk) >= CalcStat(Stat.SpA);

        /// <summary>Gen-III stat formula, EVs included.</summary>
        public int CalcStat(int s)
        {
            // Only a quarter of the EVs count, by integer division. Worked example at Level 50
            // with base 80, IV 31 and EV 252: ev = 63 and basePart = (160 + 31 + 63) × 50 / 100 =
            // 127. HP is 127 + 50 + 10 = 187. Any other stat is floor(132 × modifier), so 145 with
            // a 1.1 nature.
            int b = BaseStats[s], iv = IVs[s], ev = EVs[s] / 4;
            int basePart = ((2 * b + iv + ev) * Level) / 100;
            if (s == Stat.HP) return basePart + Level + 10;
            // The nature modifier multiplies after the +5 and the result is floored, so 132 × 0.9
            // = 118.8 becomes 118.
            return Mathf.FloorToInt((basePart + 5) * Natures.Modifier(Nature, s));
        }

        /// <summary>True once the player has a custom moveset.</summary>
        [JsonIgnore] public bool CustomMoves => KnownMoves != null;

        /// <summary>Everything this FishMon can know at its types and level.</summary>
        public List<Move> Learnable() => Moves.LearnableFor(Type1, Type2, Level);

        /// <summary>Up to four moveset slots: the player's persisted choice, or the type-and-level default.</summary>
        public List<Move> GetMoves()
        {
            if (KnownMoves != null)
            {
                var learnable = Learnable(); // only moves the fish has actually earned
                // Unresolvable names (Find returning null), moves not learnable at the current
                // types and level, and duplicates are dropped, then the first four are kept.
                var chosen = KnownMoves.Select(Moves.Find).Where(m => m != null && learnable.Contains(m))
                                       .Distinct().Take(4).ToList();
                // If nothing survives the filter, the default set is used even though KnownMoves
                // stays non-null.
                if (chosen.Count > 0) return chosen;
            }
            // The default set depends on PhysicalLeaning, so stat changes from EVs, levels or
            // evolution can change it.
            return Moves.MovesetFor(Type1, Type2, Level, PhysicalLeaning);
        }

        /// <summary>Ensure custom (player-editable) moveset exists, seeded from current natural moves.</summary>
        public void BeginCustomMoves()
        {
            // Seeds only once, so an existing custom set is never overwritten.
            if (KnownMoves != null) return;
            // At this point GetMoves returns the default set, so the custom list starts as a copy
            // of what the fish already uses.
            KnownMoves = GetMoves().Select(m => m.Name).ToList();
        }

        /// <summary>Drop chosen moves the fish can no longer learn (keeps the rest of the moveset).</summary>
        public void PruneMoves()
        {
            if (KnownMoves == null) return;
            var learnable = Learnable();
            // Uses the same filter GetMoves applies on the fly, but writes the result back by
            // name.
            KnownMoves = KnownMoves.Where(n => learnable.Any(m => m.Name == n)).Distinct().Take(4).ToList();
            // Going back to null also makes GainExp report new moves through the automatic branch
            // from then on.
            if (KnownMoves.Count == 0) KnownMoves = null; // back to automatic
        }

        // xp: Pokémon medium-fast curve (level^3)
        public static int ExpForLevel(int level) => level <= 1 ? 0 : level * level * level;
        [JsonIgnore] public int ExpToNext => ExpForLevel(Level + 1) - Exp;
        /// <summary>
        /// Example: Level 5 with Exp 170 gives (170 − 125) / (216 − 125) ≈ 0.49. The Max(1, …)
        /// guards against a zero-width span, and the clamp keeps overshoot within 0 to 1.
        /// </summary>
        [JsonIgnore] public float ExpProgress => Level >= 100 ? 1f
            : Mathf.Clamp01((float)(Exp - ExpForLevel(Level)) / Math.Max(1, ExpForLevel(Level + 1) - ExpForLevel(Level)));

        /// <summary>Revive at a fraction of max HP (at least 1), clearing status conditions.</summary>
        public void Revive(float hpFraction)
        {
            // Example: MaxHp 40 at 0.25 gives 10. A fraction of 0 still gives 1, and anything
            // above 1 is capped at MaxHp.
            CurrentHp = Mathf.Clamp(Mathf.RoundToInt(MaxHp * hpFraction), 1, MaxHp);
            Status.Clear();
        }

        /// <summary>Returns humanised level-up/learn messages for the caller to show.</summary>
        public List<string> GainExp(int amount, int[] evYield = null)
        {
            var msgs = new List<string>();
            // EVs first: at most 252 per stat and 510 in total
            if (evYield != null)
            {
                // evYield needs at least six entries; a negative yield gives a negative room and
                // is ignored.
                for (int i = 0; i < 6; i++)
                {
                    // The total is recomputed for each stat, so the 510 cap holds across stats
                    // within one call.
                    int totalNow = EVs.Sum();
                    // Example: EVs summing to 500 with 0 in Attack and a yield of 20 gives room =
                    // min(20, 252, 10) = 10.
                    int room = Math.Min(Math.Min(evYield[i], 252 - EVs[i]), 510 - totalNow);
                    if (room > 0) EVs[i] += room;
                }
            }
            // EVs are granted before this check, so a level-100 fish or a zero-experience reward
            // still gains them.
            if (Level >= 100 || amount <= 0) return msgs;
            Exp += amount;
            // Snapshots taken before any level or evolution change so new moves can be found by
            // difference afterwards.
            var before = GetMoves().Select(m => m.Name).ToList();
            var learnableBefore = Learnable().Select(m => m.Name).ToList();
            // Loops so one large reward can give several levels. Example: Level 5 with Exp 100
            // gaining 200 reaches 300, which clears 216 for level 6 but not 343 for level 7.
            while (Level < 100 && Exp >= ExpForLevel(Level + 1))
            {
                int oldMax = MaxHp;
                Level++;
                // Example: a max HP that rises from 20 to 22 adds 2 to current HP; a fainted fish
                // stays at 0.
                if (CurrentHp > 0) CurrentHp += MaxHp - oldMax; // the level-up's extra max HP is gained as current HP too
                msgs.Add($"{DisplayName} grew to Lv. {Level}!");
            }
            // evolution first (stat blend then shifts naming/typing), then show newly-available moves
            TryEvolve(msgs);

            // In automatic mode, any move in the new default set that wasn't in the old one is
            // announced.
            if (KnownMoves == null)
            {
                foreach (var mv in GetMoves()) if (!before.Contains(mv.Name)) msgs.Add($"{DisplayName} learned {mv.Name}!");
            }
            else
            {
                // Pruning may reset KnownMoves to null, which the loop below checks for.
                PruneMoves();
                // Newly reachable moves are only learned into an open slot: a blind swap
                // would overwrite whatever the player deliberately built their set around.
                // When every slot's taken, the player is told they can teach it instead.
                foreach (var mv in Learnable())
                    if (!learnableBefore.Contains(mv.Name))
                    {
                        // After pruning emptied the set, the fish is back on automatic moves and
                        // no slots are filled.
                        if (KnownMoves == null) break;
                        // The count includes moves added earlier in this same loop, so the set is
                        // filled up to four and later moves are only offered.
                        if (KnownMoves.Count < 4) { KnownMoves.Add(mv.Name); msgs.Add($"{DisplayName} learned {mv.Name}!"); }
                        else msgs.Add($"{DisplayName} can learn {mv.Name}! Teach it in the party menu ({Plugin.KeyName(Plugin.PartyKey)}) → Moves.");
                    }
            }
            return msgs;
        }

        /// <summary>Advance the evolution line while the level threshold is met (can chain more than once).</summary>
        public bool TryEvolve(List<string> msgs)
        {
            // The pre-evolution species name is captured lazily, once, before any stage renames
            // it.
            if (string.IsNullOrEmpty(BaseSpecies)) BaseSpecies = SpeciesName;
            bool changed = false;
            // Each pass bumps Stage and changes the name, then asks Evolutions.Next again. It
            // stops when no stage is returned or that stage's level is above the current one.
            while (Evolutions.Next(this) is EvoStage stage && Level >= stage.Level)
            {
                string old = DisplayName;
                // The HP fraction is taken before the stats grow, so the fish keeps the same share
                // of its new max.
                float hpRatio = MaxHp > 0 ? (float)CurrentHp / MaxHp : 1f;
                Stage++;
                SpeciesName = stage.Name;
                // Example: a base of 80 becomes round(96) + 3 = 99, while 180 would become 219 and
                // is capped at 200.
                for (int s = 0; s < 6; s++) BaseStats[s] = Math.Min(200, Mathf.RoundToInt(BaseStats[s] * 1.2f) + 3);
                if (stage.NewType1 != MonType.None) Type1 = stage.NewType1;
                // A new second type equal to Type1 (possibly just changed) is skipped, so both
                // types never become the same.
                if (stage.NewType2 != MonType.None && stage.NewType2 != Type1) Type2 = stage.NewType2;
                // Example: 30 out of 60 HP is 0.5; if the new max is 72, current HP becomes 36. A
                // fainted fish stays at 0.
                if (CurrentHp > 0) CurrentHp = Math.Max(1, Mathf.RoundToInt(MaxHp * hpRatio));
                // msgs may be null, and evolution still happens silently.
                msgs?.Add($"What? {old} is evolving!");
                msgs?.Add($"Congratulations! {old} evolved into {stage.Name}!");
                changed = true;
                // Only set here and never cleared in this class.
                JustEvolved = true;
            }
            if (changed)
            {
                // move-pool as it stands after all this growth
                PruneMoves();
            }
            return changed;
        }

        /// <summary>Full heal including status conditions.</summary>
        public void HealFull() { CurrentHp = MaxHp; Status.Clear(); }

        /// <summary>Max stage the line can reach.</summary>
        [JsonIgnore] public int MaxStage => Evolutions.ChainFor(this).Length;
        /// <summary>Character sheet readout: combined IV judgment for the whole six-stat spread.</summary>
        public string IVJudge()
        {
            // The totals range from 0 to 186. Example: 150 falls below 151 and reads "Relatively
            // superior".
            int t = IVTotal;
            if (t >= 151) return "Outstanding potential";
            if (t >= 121) return "Relatively superior";
            if (t >= 91) return "Above average";
            return "Decent";
        }
        /// <summary>IV quality label for a single stat (0-31).</summary>
        public static string StatJudge(int iv)
        {
            // Checked from the top down, so 30 is "Fantastic" and 0 is "No Good".
            if (iv >= 31) return "Best";
            if (iv >= 30) return "Fantastic";
            if (iv >= 26) return "Very Good";
            if (iv >= 16) return "Pretty Good";
            if (iv >= 1) return "Decent";
            return "No Good";
        }
    }

}
