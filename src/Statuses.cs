using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>A monster's status condition, when it ends, and when it next ticks.</summary>
    public class StatusState
    {
        /// <summary>
        /// Cond can stay set after the condition has expired. Is and Has also check Until, so read
        /// it through them.
        /// </summary>
        public StatusCond Cond;
        /// <summary>Time.time when the condition stops.</summary>
        public float Until;
        /// <summary>Time.time of the next burn/poison tick.</summary>
        public float NextTick;
        /// <summary>
        /// Only Cond is reset. Until and NextTick are left as they were and do not count while Cond
        /// is None.
        /// </summary>
        public void Clear() => Cond = StatusCond.None;
    }

    /// <summary>
    /// The five battle status conditions: their tags, colors, immunities and
    /// durations, and the damage over time they deal to wild foes, both this
    /// client's own and those another player reports.
    /// </summary>
    public static class Statuses
    {
        /// <summary>
        /// A burn or poison lasts 15 s with the first tick 3 s in, so it ticks at 3, 6, 9 and 12 s.
        /// That makes at most 25% of max health for burn and about 33% for poison, and a quarter of
        /// that on a boss.
        /// </summary>
        public const float Tick = 3f;
        /// <summary>Burn, 6.25% of the monster's max health per tick.</summary>
        public const float BurnDamage = 1f / 16f;
        /// <summary>Poison, 8.33% of the monster's max health per tick.</summary>
        public const float PoisonDamage = 1f / 12f;
        /// <summary>A boss takes a quarter of a monster's burn/poison damage.</summary>
        public const float BossDotScale = 0.25f;
        /// <summary>Burn halves the affected monster's attack.</summary>
        public const float BurnAttack = 0.5f;
        /// <summary>Paralysis: base speed cut to 3/5.</summary>
        public const float ParaSpeed = 0.6f;
        /// <summary>Paralysis: chance its ability is skipped for the round.</summary>
        public const float ParaSkip = 0.25f;

        public static string Tag(StatusCond c)
        {
            switch (c)
            {
                case StatusCond.Burn: return "BRN";
                case StatusCond.Poison: return "PSN";
                case StatusCond.Paralysis: return "PAR";
                case StatusCond.Sleep: return "SLP";
                case StatusCond.Freeze: return "FRZ";
                default: return "";
            }
        }

        public static Color ColorOf(StatusCond c)
        {
            switch (c)
            {
                case StatusCond.Burn: return new Color(1f, 0.5f, 0.25f);
                case StatusCond.Poison: return new Color(0.75f, 0.4f, 1f);
                case StatusCond.Paralysis: return new Color(1f, 0.9f, 0.3f);
                case StatusCond.Sleep: return new Color(0.7f, 0.75f, 0.9f);
                case StatusCond.Freeze: return new Color(0.55f, 0.9f, 1f);
                default: return Color.white;
            }
        }

        public static bool Is(StatusState s, StatusCond c) => s != null && s.Cond == c && Time.time < s.Until;
        public static bool Has(StatusState s) => s != null && s.Cond != StatusCond.None && Time.time < s.Until;

        /// <summary>Sleep or freeze lose the monster's whole turn.</summary>
        public static bool CantAct(StatusState s) => Is(s, StatusCond.Sleep) || Is(s, StatusCond.Freeze);

        /// <summary>A colored tag such as "BRN" for name lines that show one, "" otherwise.</summary>
        public static string RichTag(StatusState s) =>
            Has(s) ? "  <b><color=#" + ColorUtility.ToHtmlStringRGB(ColorOf(s.Cond)) + ">" + Tag(s.Cond) + "</color></b>" : "";

        /// <summary>Log text for a condition that just landed.</summary>
        public static string Inflicted(StatusCond c)
        {
            switch (c)
            {
                case StatusCond.Burn: return "was burned!";
                case StatusCond.Poison: return "was poisoned!";
                case StatusCond.Paralysis: return "is paralyzed!";
                case StatusCond.Sleep: return "fell asleep!";
                case StatusCond.Freeze: return "was frozen solid!";
                default: return "";
            }
        }

        /// <summary>
        /// Each string is appended directly to the name, hence the leading "'s" or space.
        /// </summary>
        public static string Cured(StatusCond c)
        {
            switch (c)
            {
                case StatusCond.Burn: return "'s burn healed.";
                case StatusCond.Poison: return " is no longer poisoned.";
                case StatusCond.Paralysis: return " can move freely again.";
                case StatusCond.Sleep: return " woke up!";
                case StatusCond.Freeze: return " thawed out!";
                default: return "";
            }
        }

        /// <summary>
        /// Whether a target's type(s) make it immune to a status: fire to burn,
        /// poison/steel to poison, electric to paralysis, ice to freeze.
        /// </summary>
        public static bool Immune(StatusCond c, MonType t1, MonType t2)
        {
            bool HasType(MonType t) => t1 == t || t2 == t;
            switch (c)
            {
                case StatusCond.Burn: return HasType(MonType.Fire);
                case StatusCond.Poison: return HasType(MonType.Poison) || HasType(MonType.Steel);
                case StatusCond.Paralysis: return HasType(MonType.Electric);
                case StatusCond.Freeze: return HasType(MonType.Ice);
                default: return false;
            }
        }

        /// <summary>How long a fresh condition lasts, halved against a boss for sleep and freeze.</summary>
        private static float Duration(StatusCond c, bool boss)
        {
            switch (c)
            {
                case StatusCond.Burn:
                case StatusCond.Poison:
                    return 15f;
                case StatusCond.Paralysis:
                    return 20f;
                case StatusCond.Sleep:
                    // A sleep against a boss lasts 1.5 to 3 s.
                    return Random.Range(3f, 6f) * (boss ? 0.5f : 1f); // 3-6s, halved vs a boss
                case StatusCond.Freeze:
                    return Random.Range(2f, 5f) * (boss ? 0.5f : 1f); // 2-5s, halved vs a boss
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Inflicts the move's own status (if it has one) after a hit that
        /// landed, at the move's own chance, unless the target already shows a
        /// status or is immune. Returns whether it took.
        /// </summary>
        public static bool TryInflict(StatusState s, Move m, MonType t1, MonType t2, bool boss)
        {
            // Any showing status blocks a new one, including the same one, so a duration is never
            // refreshed. StatusChance is on a 0 to 100 scale: at 30 the roll must come under 0.3.
            if (s == null || m.Status == StatusCond.None || Has(s) || Immune(m.Status, t1, t2)) return false;
            if (Combat.Random01() * 100f >= m.StatusChance) return false;

            s.Cond = m.Status;
            s.Until = Time.time + Duration(m.Status, boss);
            // The first damage tick comes one full Tick after the condition lands.
            s.NextTick = Time.time + Tick;
            return true;
        }

        /// <summary>
        /// A fire-type move thaws a target that is frozen. Returns whether it took.
        /// </summary>
        public static bool TryThaw(StatusState s, Move m)
        {
            if (!Is(s, StatusCond.Freeze) || m.Type != MonType.Fire) return false;
            s.Clear();
            return true;
        }

        /// <summary>
        /// Burn/poison damage due now, as a fraction of max health, moving the
        /// next tick on when it is due.
        /// </summary>
        public static float DueDamage(StatusState s, bool boss)
        {
            if (!Is(s, StatusCond.Burn) && !Is(s, StatusCond.Poison)) return 0f;
            if (Time.time < s.NextTick) return 0f;
            // NextTick advances by one Tick rather than to now plus Tick, so late ticks are paid
            // one per call and the schedule stays fixed.
            s.NextTick += Tick;

            return (s.Cond == StatusCond.Burn ? BurnDamage : PoisonDamage) * (boss ? BossDotScale : 1f);
        }

        /// <summary>
        /// A wild foe's own status state, created on first use. Gone foes are
        /// dropped in TickFoes.
        /// </summary>
        public static StatusState Foe(Creature c)
        {
            if (c == null) return null;
            // Entries are keyed by the creature object and stay until TickFoes removes them.
            if (!_foes.TryGetValue(c, out var s)) _foes[c] = s = new StatusState();
            return s;
        }

        /// <summary>A wild foe's own status state without creating one (null if there isn't one).</summary>
        public static StatusState FoePeek(Creature c) =>
            c != null && _foes.TryGetValue(c, out var s) ? s : null;

        private static readonly Dictionary<Creature, StatusState> _foes =
            new Dictionary<Creature, StatusState>();

        /// <summary>
        /// Foe statuses another player reported, shown only where this client
        /// has none of its own for that foe.
        /// </summary>
        private static readonly Dictionary<Creature, StatusState> _remoteFoes =
            new Dictionary<Creature, StatusState>();

        /// <summary>
        /// Another player's report of a foe's status condition, or of it
        /// ending.
        /// </summary>
        public static void ShowRemoteFoe(Creature c, StatusCond cond, float seconds)
        {
            if (c == null) return;
            // An ending report removes only the remote entry. This client's own state for that foe
            // stays.
            if (cond == StatusCond.None || seconds <= 0f) { _remoteFoes.Remove(c); return; }

            // NextTick is left unset. Remote states are only shown, because TickFoes deals damage
            // only from this client's own entries.
            var s = new StatusState { Cond = cond, Until = Time.time + seconds };
            _remoteFoes[c] = s;

            if (Plugin.AttackEffects.Value)
                Fx.Burst(BossMon.From(c).Center, ColorOf(cond), 10, 1.4f, 0.35f);
        }

        /// <summary>Every foe whose status is currently showing, for the foe tags.</summary>
        public static IEnumerable<KeyValuePair<Creature, StatusState>> Shown()
        {
            foreach (var kv in _foes)
                if (kv.Key && Has(kv.Value)) yield return kv;
            foreach (var kv in _remoteFoes)
                if (kv.Key && Has(kv.Value) && !Has(FoePeek(kv.Key))) yield return kv;
        }

        /// <summary>
        /// Burn/poison damage over time on this client's own wild foes, skipped
        /// for bosses while they are immortal; finished or gone states are dropped.
        /// </summary>
        public static void TickFoes()
        {
            if (_remoteFoes.Count > 0)
            {
                // The keys are copied first because removing from a dictionary while enumerating
                // it throws.
                foreach (var c in _remoteFoes.Keys.ToList())
                    if (!c || c.IsDead || c.IsDestroying || !Has(_remoteFoes[c])) _remoteFoes.Remove(c);
            }

            if (_foes.Count == 0) return;

            foreach (var kv in _foes.ToList())
            {
                var c = kv.Key;
                var s = kv.Value;
                // A destroyed creature fails the Unity null check but still works as a key, so it
                // can be removed here.
                if (!c || c.IsDead || c.IsDestroying || !Has(s)) { _foes.Remove(c); continue; }

                bool boss = c.BossType != BossType.None;
                // The tick is taken before the immortality check, so ticks due while a boss is
                // immortal are used up, not saved for later.
                float frac = DueDamage(s, boss);
                if (frac <= 0f || (boss && BossManager.IsImmortal)) continue;

                var b = BossMon.From(c);
                // Example with a VirtualMaxHp of 400: a burn is 25 virtual, poison 33 and a boss
                // burn 6. The result is at least 1 and capped at the remaining real HP.
                int damage = Mathf.Min(Combat.ToRealDamage(Mathf.Max(1, Mathf.RoundToInt(b.VirtualMaxHp * frac)), b), Mathf.Max(1, b.RealHp));
                Vector3 at = b.Center;
                Combat.DealRealDamage(b, damage, at, Vector3.up);
                if (Plugin.AttackEffects.Value) Fx.Burst(at, ColorOf(s.Cond), 6, 0.7f, 0.35f);

                FishMonController.AddFloat(at + Vector3.up,
                    $"{b.Name} is hurt by its {(s.Cond == StatusCond.Burn ? "burn" : "poison")}!",
                    ColorOf(s.Cond), 1.6f);
            }
        }
    }
}
