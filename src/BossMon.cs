/*
 * Wraps a game creature as a battle foe. From derives its level, types, Gen-style stats and
 * moveset, while the properties read the live creature for real HP, death and position. Battle
 * damage is computed against VirtualMaxHp and converted to real HP using RealMaxHp, so both must
 * stay above zero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>
    /// A boss in the battle carousel, either a regular game creature, a boss or the main boss.
    /// </summary>
    public class BossMon
    {
        public Creature Creature;           // null once the real boss has been cleared
        public string Name;
        public int Level;
        public MonType Type1, Type2;
        public int VirtualMaxHp;            // nicer number for the arcade bar / damage scaling
        public int[] Stats = new int[6];
        public List<Move> Moves;
        public bool IsMain;                 // BP15 — the final chapter boss

        public static BossMon From(Creature c)
        {
            var b = new BossMon { Creature = c, IsMain = c.BossType == BossType.Boss_BP15, IsBoss = c.BossType != BossType.None };

            b.Name = Species.SafeName(c);
            b.Level = Presets.FoeLevel(b.IsMain, b.IsBoss);
            (b.Type1, b.Type2) = Species.TypesFor(b.Name, c.GetType().Name, c.ID);
            if (b.Type2 == b.Type1) b.Type2 = MonType.None;

            int[] baseStats = b.IsMain ? new[] { 150, 115, 110, 115, 110, 85 }
                           : b.IsBoss ? new[] { 120, 95, 90, 95, 90, 80 }
                           :            new[] { 75, 70, 65, 60, 60, 65 };
            for (int i = 0; i < 6; i++)
            {
                // The IV is fixed at 31, there are no EVs, and the division is integer. For
                // example, level 50 with base HP 75 gives (150+31)×50/100 = 90, and adding 50 + 10
                // makes 150 HP.
                int s = (2 * baseStats[i] + 31) * b.Level / 100;
                b.Stats[i] = i == Stat.HP ? s + b.Level + 10 : s + 5;
            }
            b.VirtualMaxHp = b.Stats[Stat.HP];

            b.Moves = HowToFishMon.Moves.MovesetFor(b.Type1, b.Type2, b.Level, true);
            return b;
        }

        public bool IsBoss;

        public bool Gone => !Creature || Creature.IsDestroying;
        public bool Dead => Gone || Creature.IsDead;
        public int RealHp => Gone ? 0 : Mathf.Max(0, Creature.Hp);
        public int RealMaxHp
        {
            get
            {
                // Bosses use the manager's shared max HP when it is positive and otherwise the
                // creature's own, never below 1.
                int max = IsBoss ? BossManager.BossMaxHp : 0;
                if (max <= 0 && !Gone) max = Creature.MaxHp;
                return Mathf.Max(1, max);
            }
        }

        /// <summary>
        /// For example, a non-boss at level 35 gives 70×35/7 = 350 before the configured
        /// multiplier.
        /// </summary>
        public int FullExp => Mathf.RoundToInt((IsMain ? 320 : IsBoss ? 190 : 70) * Level / 7f * Plugin.ExpMultiplier.Value);
        public Vector3 Center => Gone ? Vector3.zero : Creature.Rig is var r && r ? r.worldCenterOfMass : Creature.transform.position;
    }
}
