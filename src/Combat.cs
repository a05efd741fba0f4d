using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>
    /// The battle damage formula, ported from Gen-1 Pokémon.
    /// EV / DV / weather are dropped; crit = 1/16 (normal) or 1/8 (Scope Lens);
    /// the roll is 85–100 %.
    /// </summary>
    public static class Combat
    {
        static readonly System.Random Rng = new System.Random();

        static MethodInfo _localHit;

        /// <summary>
        /// Returns a miss, an immune result with no damage, or at least 1 damage. critOdds 16 means
        /// a 1-in-16 crit.
        /// </summary>
        public static HitResult Calc(int level, int atk, int def, Move m, MonType atkType1, MonType atkType2, MonType defType1, MonType defType2, float mult, int critOdds = 16, float superMult = 1f)
        {
            // Gen-1 accuracy: hit chance = move accuracy. Misses are decided BEFORE the
            // type effectiveness — a miss deals no damage.
            if (Rng.Next(100) >= m.Accuracy) return new HitResult { Missed = true };

            float eff = TypeChart.Effectiveness(m.Type, defType1, defType2);
            if (eff <= 0) return new HitResult { Eff = eff };  // immune
            // Expert Belt's superMult applies only to super-effective hits, where eff is 2 or
            // more.
            if (eff >= 2f) mult *= superMult;

            // Clamped to 1 because Next(0) always returns 0 and a negative bound throws.
            bool crit = Rng.Next(Mathf.Max(1, critOdds)) == 0;

            // Gen 1: ((2*level/5+2) * power * atk/def)/50 + 2
            float baseDmg = (2f * level / 5f + 2f) * m.Power * atk / Math.Max(1, def) / 50f + 2f;
            float stab = (m.Type == atkType1 || m.Type == atkType2) ? 1.5f : 1f;     // STAB
            float roll = 0.85f + (float)Rng.NextDouble() * 0.15f;

            // At level 50, power 80 and atk = def = 100, the base is 22 * 80 / 50 + 2 = 37.2. With
            // STAB and a 2x hit at full roll that becomes 111. The result is floored and never
            // below 1.
            var damage = Math.Max(1, Mathf.FloorToInt(baseDmg * stab * eff * roll * (crit ? 1.5f : 1f) * mult));
            return new HitResult { Damage = damage, Eff = eff, Crit = crit };
        }

        // Fish hits the boss (battle damage against the virtual max HP).
        public static HitResult FishHitsBoss(FishMon f, BossMon b, Move m, float mult = 1f)
        {
            bool phys = m.Category == MoveCategory.Physical;
            int atk = f.CalcStat(phys ? Stat.Atk : Stat.SpA), def = b.Stats[phys ? Stat.Def : Stat.SpD];
            return Calc(f.Level, atk, def, m, f.Type1, f.Type2, b.Type1, b.Type2, mult * AttackerMult(f, phys) * Badges.DamageBonus,
                critOdds: f.Holds(HeldItem.ScopeLens) ? Items.ScopeLensCritOdds : 16, superMult: f.Holds(HeldItem.ExpertBelt) ? Items.ExpertBeltBoost : 1f);
        }

        // Fish duel (arena).
        public static HitResult FishHitsFish(FishMon a, FishMon d, Move m)
        {
            bool phys = m.Category == MoveCategory.Physical;
            // ThickScales reduces damage TAKEN; the attacker's own multipliers raise damage DEALT.
            float mult = AttackerMult(a, phys) * (d.Has(Ability.ThickScales) ? Abilities.ThickScalesTaken : 1f);
            return Calc(a.Level, a.CalcStat(phys ? Stat.Atk : Stat.SpA), d.CalcStat(phys ? Stat.Def : Stat.SpD), m, a.Type1, a.Type2, d.Type1, d.Type2, mult,
                critOdds: a.Holds(HeldItem.ScopeLens) ? Items.ScopeLensCritOdds : 16, superMult: a.Holds(HeldItem.ExpertBelt) ? Items.ExpertBeltBoost : 1f);
        }

        // Berserker + burn + the attacker's held items.
        static float AttackerMult(FishMon f, bool phys)
        {
            float mult = 1f;
            // The bonus scales linearly with missing HP: x1 at full, x1.25 at half, x1.5 at zero.
            if (f.Has(Ability.Berserker)) mult *= 1f + Abilities.BerserkerMax * (1f - Mathf.Clamp01((float)f.CurrentHp / Mathf.Max(1, f.MaxHp)));
            if (phys && Statuses.Is(f.Status, StatusCond.Burn)) mult *= Statuses.BurnAttack;
            if (f.Holds(phys ? HeldItem.ChoiceBand : HeldItem.ChoiceSpecs)) mult *= Items.ChoiceBoost;
            return mult;
        }

        // Real boss hits a fish.
        public static HitResult BossHitsFish(BossMon b, FishMon f, Move m)
        {
            bool phys = m.Category == MoveCategory.Physical;
            // Bosses get no crit-odds or Expert Belt changes. A burn on the creature halves their
            // physical hits.
            float dealt = Plugin.BossDamageToFishMultiplier.Value * (f.Has(Ability.ThickScales) ? Abilities.ThickScalesTaken : 1f);
            if (phys && Statuses.Is(Statuses.FoePeek(b.Creature), StatusCond.Burn)) dealt *= Statuses.BurnAttack;
            return Calc(b.Level, b.Stats[phys ? Stat.Atk : Stat.SpA], f.CalcStat(phys ? Stat.Def : Stat.SpD), m, b.Type1, b.Type2, f.Type1, f.Type2, dealt);
        }

        // battle damage -> real boss HP
        public static int ToRealDamage(int battleDamage, BossMon b)
            => Mathf.Max(1, Mathf.RoundToInt((float)battleDamage / b.VirtualMaxHp * b.RealMaxHp * Plugin.DamageToBossMultiplier.Value));

        // Applies real damage to the boss through the game's own hit path, then shows the number.
        public static void DealRealDamage(BossMon b, int amount, Vector3 point, Vector3 dir)
        {
            var boss = b.Creature;
            var player = Player.LocalPlayer;
            if (!boss || boss.IsDead || !player) return;

            int hpBefore = boss.Hp;
            // Only non-boss creatures are knocked back.
            CallLocalHit(boss, point, dir, player, amount, b.IsBoss ? Vector3.zero : dir * 4f);
            // The damage number is only display, so a failure here is swallowed after the hit has
            // landed.
            try { PlayerUI.AddDamageNumber(point, amount, hpBefore - amount <= 0); }
            catch { }
        }

        // Pick a move for a fish: mostly STAB + type coverage with a little randomness
        public static Move PickMove(List<Move> moves, MonType self1, MonType self2, MonType tgt1, MonType tgt2, int extraFoes = 0)
        {
            // An empty moveset falls back to the first entry of Moves.All.
            if (moves.Count == 0) return Moves.All[0];
            // One pick in four is random, so the choice stays unpredictable.
            if (Rng.NextDouble() < 0.25) return moves[Rng.Next(moves.Count)];
            // The score is power x accuracy x effectiveness x STAB. A spread move facing two extra
            // foes scores 0.75 x 3 = 2.25 times higher.
            return moves.OrderByDescending(m => m.Power * (m.Accuracy / 100f)
                * TypeChart.Effectiveness(m.Type, tgt1, tgt2)
                * (m.Type == self1 || m.Type == self2 ? 1.5f : 1f)
                * (m.Spread && extraFoes > 0 ? 0.75f * (1 + extraFoes) : 1f))
                .First();
        }

        public static float Random01() => (float)Rng.NextDouble();

        // Creature.LocalHit is a long method (shooter, point, dir, hitter, damage, force, ...).
        static void CallLocalHit(Creature boss, Vector3 point, Vector3 dir, Player player, int damage, Vector3 force)
        {
            // Take the overload with the most parameters and fill in what we can offer.
            if (_localHit == null)
            {
                // The method is looked up once and cached; the overload with the most parameters
                // wins.
                _localHit = typeof(Creature).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == "LocalHit").OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
                if (_localHit == null) throw new System.MissingMethodException("Creature", "LocalHit");
                Plugin.Log.LogInfo($"Using Creature.LocalHit with {_localHit.GetParameters().Length} params");
            }

            var parms = _localHit.GetParameters();
            var args = new object[parms.Length];
            // Values are matched by position: transform, point, direction, player, damage, a false
            // flag, then force.
            var offered = new object[] { boss.transform, point, dir, player, damage, false, force };
            for (int i = 0; i < parms.Length; i++)
            {
                // A slot takes the offered value only when its type fits. Otherwise it gets its
                // declared default, a zeroed struct or null.
                if (i < offered.Length && parms[i].ParameterType.IsInstanceOfType(offered[i])) args[i] = offered[i];
                else args[i] = parms[i].HasDefaultValue ? parms[i].DefaultValue
                             : parms[i].ParameterType.IsValueType ? System.Activator.CreateInstance(parms[i].ParameterType) : null;
            }
            _localHit.Invoke(boss, args);
        }
    }
}
