/*
 * Grades each Challenge-preset boss kill into a badge tier by comparing the strongest
 * participating FishMon's level with caps derived from the boss's level, and turns the badge
 * points into perk unlocks. OnBossSpawn, OnJoined and OnBossDefeated share one static Fight
 * record, so only one boss fight is tracked at a time and a new spawn replaces it. Tiers are
 * stored in FishMonStorage.BadgeTiers, and the perk properties recompute Points from it on every
 * read, so a newly saved badge takes effect at once.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace HowToFishMon
{
    // Boss badges and the perks they unlock.
    public class Perk
    {
        public string Name;
        public string Desc;
        /// <summary>
        /// Fraction of MaxPoints rather than of badges: Needed rounds it up, so with 10 bosses (30
        /// points) a Share of 0.25 needs ceil(7.5) = 8 points.
        /// </summary>
        public float Share; // of all boss badges to unlock it
    }

    public static class Badges
    {
        /// <summary>
        /// Order matters: the perk properties below index this array directly, and OnBossDefeated
        /// announces unlocks in this order.
        /// </summary>
        public static readonly Perk[] Perks = new[]
        {
            new Perk { Name = "Quick Learner",  Desc = "+10% EXP",               Share = 0.1f },
            new Perk { Name = "Bargain Healer", Desc = "Heal All costs half",    Share = 0.25f },
            new Perk { Name = "Boss Breaker",   Desc = "+10% damage to bosses",  Share = 0.4f },
            new Perk { Name = "Big Bag",        Desc = "+1 party slot",          Share = 0.6f },
            new Perk { Name = "Steady Hands",   Desc = "+5% catch chance",       Share = 0.8f },
            new Perk { Name = "Badge Master",   Desc = "another +10% EXP",       Share = 1f },
        };

        static readonly Color Gold = new Color(1f, 0.85f, 0.4f);

        // Tier tints.
        public static string TierColor(BadgeTier t)
        {
            switch (t) { case BadgeTier.Gold: return "#ffd84a"; case BadgeTier.Silver: return "#d6dde8"; case BadgeTier.Bronze: return "#e0a36b"; default: return "#6f7890"; }
        }

        // Cap for a tier against the boss's level: 100% bronze, 80% silver, 60% gold (min 1).
        public static int Cap(int bossLevel, BadgeTier t)
        {
            // Rounded to the nearest level and never below 1, so for a Lv 7 boss gold is 4 (4.2),
            // silver 6 (5.6) and bronze 7; for Lv 1 all three caps are 1.
            float share = t == BadgeTier.Gold ? 0.6f : t == BadgeTier.Silver ? 0.8f : 1f;
            return Mathf.Max(1, Mathf.RoundToInt(bossLevel * share));
        }

        public static BadgeTier TierFor(int bossLevel, int teamLevel)
        {
            // Checked strictest first, so the best tier whose cap fits wins: team Lv 18 against a
            // Lv 25 boss fails gold (15) and passes silver (20).
            if (teamLevel <= Cap(bossLevel, BadgeTier.Gold)) return BadgeTier.Gold;
            if (teamLevel <= Cap(bossLevel, BadgeTier.Silver)) return BadgeTier.Silver;
            if (teamLevel <= Cap(bossLevel, BadgeTier.Bronze)) return BadgeTier.Bronze;
            return BadgeTier.None;
        }

        /// <summary>
        /// Valid records whether the preset was Challenge at spawn, and Warned keeps the over-cap
        /// toast to one per fight.
        /// </summary>
        class Fight
        {
            public Creature Boss;
            public int BossId;
            public string Name;
            public int Level;
            public bool Valid;
            public bool Warned;
            // Every FishMon that takes part, with the level it was when it joined.
            public readonly Dictionary<FishMon, int> Joined = new Dictionary<FishMon, int>();
            /// <summary>
            /// The highest joining level, or 0 with nobody joined; a single over-cap FishMon
            /// decides the tier for the whole team.
            /// </summary>
            public int TeamLevel { get { return Joined.Count == 0 ? 0 : Joined.Values.Max(); } }
        }
        static Fight _fight;

        public static List<Creature> Bosses { get { return Fishdex.All.Where(c => c && c.BossType != BossType.None).ToList(); } }
        static int _bossCount;
        /// <summary>
        /// Cached once it comes out positive; while the Fishdex is empty or holds no bosses it
        /// stays 0 and is retried on the next read.
        /// </summary>
        static int BossCount { get { if (_bossCount <= 0 && Fishdex.All.Count > 0) _bossCount = Bosses.Count; return _bossCount; } }

        public static BadgeTier Earned(int bossId) { int v; return FishMonStorage.BadgeTiers.TryGetValue(bossId, out v) ? (BadgeTier)Mathf.Clamp(v, 0, 3) : BadgeTier.None; }

        // Score is a point count (bronze 1, silver 2, gold 3),
        // so the perk thresholds keep their 10/25/40/60/80 percentages.
        public static int Points { get { return FishMonStorage.BadgeTiers.Values.Sum(t => Mathf.Clamp(t, 0, 3)); } }
        public static int MaxPoints { get { return Mathf.Max(BossCount, 1) * 3; } }

        public static int Needed(Perk p) { return Mathf.Max(1, Mathf.CeilToInt(MaxPoints * p.Share)); }
        /// <summary>
        /// False while no boss is known, so every perk stays off until bosses appear in the
        /// Fishdex, whatever points are saved.
        /// </summary>
        public static bool Has(Perk p) { return BossCount > 0 && Points >= Needed(p); }

        // --- What perks do ---

        public static float ExpBonus { get { return 1f + (Has(Perks[0]) ? 0.1f : 0f) + (Has(Perks[5]) ? 0.1f : 0f); } } // stacks to +20%
        /// <summary>
        /// Integer division rounds an odd cost down: 25 becomes 12.
        /// </summary>
        public static int HealAllCost(int cost) { return Has(Perks[1]) ? cost / 2 : cost; }
        public static float DamageBonus { get { return Has(Perks[2]) ? 1.1f : 1f; } } // vs bosses only
        public static int ExtraPartySlots { get { return Has(Perks[3]) ? 1 : 0; } }
        public static float CatchBonus { get { return Has(Perks[4]) ? 0.05f : 0f; } }

        // --- Tracking ---

        public static void OnBossSpawn(Creature boss)
        {
            // A null boss clears tracking. The boss level read here is used for every cap in this
            // fight.
            _fight = !boss ? null : new Fight
            {
                Boss = boss,
                BossId = boss.ID,
                Name = Species.SafeName(boss),
                Level = BossMon.From(boss).Level,
                Valid = Presets.Current == Preset.Challenge
            };
            if (_fight != null)
                Plugin.Log.LogInfo($"Badge fight: {_fight.Name} Lv {_fight.Level}, {(_fight.Valid ? "counts (Challenge)" : $"doesn't count ({Presets.Current} preset)")}.");
            // A FishMon sent out before the boss spawned.
            Companion c = FishMonController.Active;
            // The active companion is joined only if it already targets this boss, with its level
            // at spawn as its recorded level.
            if (_fight != null && c && c.Target != null && c.Target.Creature == boss) OnJoined(boss, c.Mon);
        }

        public static void OnBossGone() { _fight = null; }

        public static void OnJoined(Creature target, FishMon m)
        {
            Fight f = _fight;
            // Only the tracked boss counts, and a FishMon already in Joined keeps its first
            // recorded level, so levelling mid-fight changes nothing.
            if (f == null || f.Boss != target || m == null || f.Joined.ContainsKey(m)) return;
            f.Joined[m] = m.Level;
            // The warning checks only the bronze cap, and is skipped for fights that cannot earn a
            // badge or have already warned.
            if (!f.Valid || f.Warned || m.Level <= Cap(f.Level, BadgeTier.Bronze)) return;
            f.Warned = true;
            FishMonController.ShowToast(
                $"{m.DisplayName} (Lv. {m.Level}) is over the badge cap for this boss (Lv. {Cap(f.Level, BadgeTier.Bronze)}), so no badge this fight.",
                new Color(1f, 0.65f, 0.5f), 5f);
        }

        public static void OnBossDefeated(Creature boss, IEnumerable<FishMon> fought)
        {
            Fight f = _fight;
            // Cleared before any check, so every path below ends the tracked fight.
            _fight = null;
            if (f == null) { Plugin.Log.LogInfo("Badge: a boss died, but no boss fight was being tracked."); return; }
            // A null boss reference skips this identity check and lets the tracked fight be
            // graded.
            if ((object)boss != null && boss != f.Boss) { Plugin.Log.LogInfo($"Badge: {Species.SafeName(boss)} died, but the tracked fight was {f.Name}."); return; }
            // FishMon that fought but never joined still count.
            foreach (FishMon m in fought) if (m != null && !f.Joined.ContainsKey(m)) f.Joined[m] = m.Level;

            // The preset is checked at spawn and again here, so leaving Challenge mid-fight also
            // forfeits the badge.
            if (!f.Valid || Presets.Current != Preset.Challenge)
            {
                Plugin.Log.LogInfo($"Badge: none for {f.Name}, not on the Challenge preset.");
                return;
            }
            if (f.Joined.Count == 0)
            {
                FishMonController.ShowToast($"No badge for {f.Name}: none of your FishMon fought it.", new Color(1f, 0.65f, 0.5f), 5f);
                return;
            }
            string name = f.Name;
            // Graded from the highest level among all joined and fought FishMon, against the boss
            // level captured at spawn.
            BadgeTier tier = TierFor(f.Level, f.TeamLevel);
            if (tier == BadgeTier.None)
            {
                FishMonController.ShowToast($"No badge for {name}: your team was over Lv. {Cap(f.Level, BadgeTier.Bronze)}.", new Color(1f, 0.65f, 0.5f), 5f);
                return;
            }
            BadgeTier existing = Earned(f.BossId);
            // Only upgrades are stored: an equal or lower tier keeps the saved one and just
            // reports it.
            if (tier <= existing)
            {
                FishMonController.ShowToast($"You already have the <color={TierColor(existing)}>{existing} badge</color> for {name}.", new Color(0.8f, 0.85f, 0.95f), 4f);
                return;
            }
            // Taken before SetBadge changes the points, so the Except below yields exactly the
            // perks this badge unlocked.
            List<Perk> before = Perks.Where(Has).ToList();
            FishMonStorage.SetBadge(f.BossId, (int)tier);
            FishMonController.ShowToast($"<color={TierColor(tier)}>{tier} badge</color> earned for beating {name} with a Lv. {f.TeamLevel} team!", Gold, 6f);
            // Announce newly unlocked perks.
            foreach (Perk p in Perks.Where(Has).Except(before))
                FishMonController.ShowToast($"Perk unlocked: {p.Name} ({p.Desc})!", Gold, 6f);
            try { AudioManager.PlayGlobalClip("Confetti", false, 1f, 0.1f, false); } catch { }
            Plugin.Log.LogInfo($"Badge: {tier} for {name} (boss Lv {f.Level}, team Lv {f.TeamLevel})");
        }

        // While a Challenge boss is alive: the three caps for the boss bar,
        // and the tier the strongest FishMon that fought would earn.
        public static bool BossBarText(out string caps, out string status)
        {
            caps = status = null;
            Fight f = _fight;
            // Returns false with both outputs null when there is nothing to show: no fight, not
            // Challenge at spawn or now, or the boss gone or dead.
            if (f == null || !f.Valid || !f.Boss || f.Boss.IsDead || Presets.Current != Preset.Challenge) return false;
            FishMon judged = null;
            int judgedLevel = 0;
            // Picks the highest joining level; on a tie the first entry met in the dictionary is
            // kept.
            foreach (KeyValuePair<FishMon, int> kv in f.Joined)
                if (judged == null || kv.Value > judgedLevel) { judged = kv.Key; judgedLevel = kv.Value; }
            // Nobody has fought yet: judge the FishMon that's out.
            bool notYet = judged == null;
            if (notYet && FishMonController.Active) { judged = FishMonController.Active.Mon; judgedLevel = judged.Level; }

            // With nobody joined and no active companion, gold is assumed so the bar shows the
            // best outcome.
            BadgeTier tier = judged == null ? BadgeTier.Gold : TierFor(f.Level, judgedLevel);
            string Cell(BadgeTier t)
            {
                string text = $"{t} ≤ Lv. {Cap(f.Level, t)}";
                // A cell is grayed when no tier is reachable or its tier compares below the judged
                // one; the judged tier is bolded and the rest keep their tint.
                if (tier == BadgeTier.None || t < tier) return $"<color=#5c6478>{text}</color>";
                if (t != tier) return $"<color={TierColor(t)}>{text}</color>";
                return $"<b><color={TierColor(t)}>{text}</color></b>";
            }
            caps = Cell(BadgeTier.Gold) + "     " + Cell(BadgeTier.Silver) + "     " + Cell(BadgeTier.Bronze);
            // Three cases: nothing to judge, over the bronze cap, or a reachable tier, each worded
            // differently for a FishMon only sent out and one that fought.
            if (judged == null)
                status = $"<color=#9aa6bd>Send out a FishMon at or under Lv. {Cap(f.Level, BadgeTier.Bronze)} for a badge</color>";
            else if (tier == BadgeTier.None)
                status = notYet
                    ? $"<color=#ff9a9a>{judged.DisplayName} (Lv. {judgedLevel}) is over Lv. {Cap(f.Level, BadgeTier.Bronze)}: no badge if it fights</color>"
                    : $"<color=#ff9a9a>{judged.DisplayName} (Lv. {judgedLevel}) fought, over Lv. {Cap(f.Level, BadgeTier.Bronze)}: no badge this fight</color>";
            else
                status = notYet
                    ? $"<color=#c8d2e6>{judged.DisplayName} (Lv. {judgedLevel}) would get <b><color={TierColor(tier)}>{tier}</color></b></color>"
                    : $"<color=#c8d2e6>On track for <b><color={TierColor(tier)}>{tier}</color></b>  (strongest that fought: {judged.DisplayName}, Lv. {judgedLevel})</color>";
            return true;
        }
    }
}
