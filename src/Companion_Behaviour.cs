/*
 * Adds the ability ticks that Update runs before the state machine: Guard, Medic and Treasure
 * Hunter, plus Merchant through DoFollow. It also adds the PvP mode that sends Update to UpdatePvp
 * instead. Abilities that change the world run directly on the host; a client sends a request
 * through Net and keeps counters so it can warn when a host never answers. A PvP battle runs from
 * BeginPvp to EndPvp, using the shared arc machinery for leaps at the opponent's body. PvpImpact
 * reports hits through Battle, and TakePvpHit applies hits received from the other side.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HowToFishMon
{
    // The abilities (Guard, Medic, Merchant, Treasure Hunter) and PvP battles
    public partial class Companion : MonoBehaviour
    {
        private const float GuardSearch = 9f; // how far a guardian looks for its player's attacker
        /// <summary>
        /// Player HP seen last frame. -1 means unknown, so the first reading never counts as a hit.
        /// </summary>
        private int _lastPlayerHp = -1;
        /// <summary>
        /// Reset to zero as soon as the player's HP rises after an ask.
        /// </summary>
        private int _medicMisses;  // checks in a row where the asked host did not heal us
        /// <summary>
        /// Once set, the unanswered-ask toast never shows again and the heal float is no longer
        /// shown.
        /// </summary>
        private bool _medicWarned;
        private float _medicTimer = Medic.Interval;
        /// <summary>
        /// Player HP when the client last asked the host for a heal; -1 means no ask is pending.
        /// </summary>
        private int _medicHpAtAsk = -1;

        /// <summary>
        /// Fish farther than this from the player are ignored by the Merchant.
        /// </summary>
        private const float MerchantRange = 14f;
        /// <summary>
        /// Seconds a fish must lie still before the Merchant goes for it.
        /// </summary>
        private const float MerchantRest = 2.5f;
        private Item _sellTarget;
        private float _sellScan;
        /// <summary>
        /// Time each item was first seen lying still; it restarts whenever the item moves.
        /// </summary>
        private readonly Dictionary<Item, float> _restingSince = new Dictionary<Item, float>();
        /// <summary>
        /// Time of the last sell attempt per item; retries wait 5 s.
        /// </summary>
        private readonly Dictionary<Item, float> _sellTriedAt = new Dictionary<Item, float>();
        /// <summary>
        /// Sell attempts per item. ScanForSellable skips items that have reached 2.
        /// </summary>
        private readonly Dictionary<Item, int> _sellTries = new Dictionary<Item, int>();

        private float _digTimer = TreasureHunter.NextDelay();

        /// <summary>
        /// How far from the opponent the companion waits between leaps.
        /// </summary>
        private const float PvpSpacing = 3.5f;
        /// <summary>
        /// The companion leaps only when the opponent is within this horizontal distance.
        /// </summary>
        private const float PvpReach = 9f;
        private bool _pvp;
        /// <summary>
        /// Public copies of the Lunge and Recover enum values, for code that reads StateByte.
        /// </summary>
        public const byte LungeState = 2;
        public const byte RecoverState = 3;

        // When the player loses HP, a Guard goes after whatever is attacking them
        private void TickGuard(Player player)
        {
            int hp = Medic.Health(player);
            int lastHp = _lastPlayerHp;
            _lastPlayerHp = hp;
            // Acts only on an HP drop between two known readings and only for Guard, though the HP
            // tracking runs for every mon.
            if (!Mon.Has(Ability.Guard) || hp < 0 || lastHp < 0 || hp >= lastHp) return;

            // Nothing happens once the player is dead.
            if (player.Dying && player.Dying.IsDead) return;

            // Already fighting what the player asked it to fight
            if (OrderedTarget && IsValidOrder(OrderedTarget)) return;

            Creature attacker = FindAttacker(player);
            // No new order when nothing is found or the attacker is already the current target.
            if (!attacker || (_boss != null && _boss.Creature == attacker)) return;

            OrderAttack(attacker);
            FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 0.8f),
                Mon.DisplayName + " protects you!", new Color(1f, 0.6f, 0.4f), 1.6f);
        }

        /// <summary>
        /// Takes the nearest hostile wild creature within GuardSearch of the player, and falls back
        /// to a live, mortal boss within 40 units.
        /// </summary>
        private static Creature FindAttacker(Player player)
        {
            var pos = PlayerPos(player);
            Creature best = null;
            float bestDist = GuardSearch;
            foreach (var item in ItemManager.Items.Values)
            {
                var c = item ? item.Creature : null;
                if (!IsHostile(c) || c.AttachedRod || c.Holder) continue;
                float d = Vector3.Distance(pos, c.transform.position);
                if (d < bestDist) { bestDist = d; best = c; }
            }
            if (best) return best;

            // Otherwise the boss, if it is close
            var boss = BossManager.Boss;
            if (boss && !boss.IsDead && !boss.IsDestroying && !BossManager.IsImmortal
                && Vector3.Distance(pos, boss.transform.position) <= 40f)
                return boss;
            return null;
        }

        // A Medic heals the player every few seconds when they need it. Off the host it asks the
        // host, and warns once if the asks keep going unanswered.
        private void TickMedic(Player player, float dt)
        {
            if (!Mon.Has(Ability.Medic)) return;
            _medicTimer -= dt;
            if (_medicTimer > 0f) return;
            // The check runs once per interval, not every frame.
            _medicTimer = Medic.Interval;

            int hp = Medic.Health(player);
            // On a client, the ask from the previous interval is judged: a rise in HP counts as
            // answered. Four unanswered asks in a row bring up a one-time warning toast.
            if (!Net.IsHost && _medicHpAtAsk >= 0)
            {
                _medicMisses = hp > _medicHpAtAsk ? 0 : _medicMisses + 1;
                if (_medicMisses >= 4 && !_medicWarned)
                {
                    _medicWarned = true;
                    FishMonController.ShowToast(Mon.DisplayName +
                        " can't heal you here. The host needs the latest FishMon mod for Medic to work in their world.",
                        new Color(1f, 0.7f, 0.4f), 6f);
                }
            }
            // The pending ask is cleared every interval and set again only when a new ask goes
            // out.
            _medicHpAtAsk = -1;
            if (!Medic.NeedsHealing(player)) return;

            bool sent;
            // The host heals directly; a client sends ability request 1 and remembers the current
            // HP to check next time.
            if (Net.IsHost)
            {
                sent = Medic.HealOnServer(player);
            }
            else
            {
                sent = Net.SendAbility(1, default(Vector3));
                if (sent) _medicHpAtAsk = hp;
            }
            // The float shows when the heal or request went out, not when it is confirmed, and
            // stops once the warning has been shown.
            if (sent && !_medicWarned)
                FishMonController.AddFloat(PlayerPos(player) + Vector3.up * 2.2f,
                    "+2 HP", new Color(0.5f, 1f, 0.6f), 1.2f);
        }

        // While following, a Merchant walks to a fish that has lain still for a moment and sells it
        private bool TickMerchant(Player player, float dt)
        {
            // A mon without Merchant drops any sell target and never takes over movement.
            if (!Mon.Has(Ability.Merchant))
            {
                _sellTarget = null;
                return false;
            }

            _sellScan -= dt;
            if (_sellScan <= 0f)
            {
                _sellScan = 0.5f;
                ScanForSellable(player);
            }

            if (!_sellTarget) return false;
            // The target is dropped as soon as it can no longer be sold, for example when picked
            // up.
            if (!Merchant.CanSell(_sellTarget, player))
            {
                _sellTarget = null;
                return false;
            }

            var toItem = Merchant.ItemPos(_sellTarget) - transform.position;
            toItem.y = 0f;
            float dist = toItem.magnitude;
            MoveFlat(toItem, dist, MoveSpeed * 1.4f, 0.6f, dt);

            // Sells once within 1 + HalfHeight of the fish. The target is cleared either way and
            // the same item is only tried again after the retry wait.
            if (dist <= 1f + HalfHeight)
            {
                SellTarget(player);
                _sellTarget = null;
            }
            // Returning true tells DoFollow that the Merchant is moving the companion this frame.
            return true;
        }

        // Nearest sellable fish within range that has been resting long enough and was not tried lately
        private void ScanForSellable(Player player)
        {
            float now = Time.time;
            var pos = PlayerPos(player);
            Item best = null;
            float bestDist = float.MaxValue;

            var seen = new HashSet<Item>();
            foreach (var item in ItemManager.Items.Values)
            {
                // The seen set skips items that appear more than once in the item map and later
                // drives pruning.
                if (!item || !seen.Add(item)) continue;
                if (!Merchant.CanSell(item, player)
                    || (_sellTries.TryGetValue(item, out int tries) && tries >= 2))
                {
                    _restingSince.Remove(item);
                    continue;
                }
                // A moving item, or one seen for the first time, restarts its rest clock and is
                // not picked this scan.
                if ((item.Rig && item.Rig.linearVelocity.sqrMagnitude > 0.3f) || !_restingSince.TryGetValue(item, out var since))
                {
                    _restingSince[item] = now;
                    continue;
                }
                float restingFor = now - since;
                if (restingFor < MerchantRest) continue;
                if (_sellTriedAt.TryGetValue(item, out float tried) && now - tried < 5f) continue;

                float dist = (Merchant.ItemPos(item) - pos).magnitude;
                if (dist > MerchantRange || dist >= bestDist) continue;
                bestDist = dist;
                best = item;
            }

            // Drops resting records for destroyed or unlisted items, and sell history for
            // destroyed ones, so the dictionaries do not grow without end.
            foreach (var gone in _restingSince.Keys.Where(k => !k || !seen.Contains(k)).ToList()) _restingSince.Remove(gone);
            foreach (var gone in _sellTriedAt.Keys.Where(k => !k).ToList()) { _sellTriedAt.Remove(gone); _sellTries.Remove(gone); }

            _sellTarget = best;
        }

        /// <summary>
        /// The attempt is counted before anything is sent. A client sends only on the first try; on
        /// the second it shows a toast and gives up. The host can try twice.
        /// </summary>
        private void SellTarget(Player player)
        {
            var item = _sellTarget;
            // Worth and name are read before selling, since the item may be gone afterwards.
            int worth = item.TotalWorth;
            string name = Species.SafeName(item);
            _sellTriedAt[item] = Time.time;
            _sellTries[item] = _sellTries.TryGetValue(item, out int n) ? n + 1 : 1;

            // A client whose asks keep failing tells the player why
            if (_sellTries[item] >= 2 && !Net.IsHost)
            {
                FishMonController.ShowToast(Mon.DisplayName +
                    " couldn't sell that fish. The host needs the FishMon mod for Merchant to work in their world.",
                    new Color(1f, 0.7f, 0.4f), 6f);
                return;
            }

            // Sell it on the host, or ask the host to
            bool sent = Net.IsHost ? Merchant.SellOnServer(item, player) : Net.SendSell(item);
            if (!sent) return;

            Effects(transform.position, "Poof", false);
            FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 0.8f),
                $"+${worth}", new Color(1f, 0.85f, 0.3f), 1.6f);
            FishMonController.ShowToast($"{Mon.DisplayName} sold {name} for ${worth}.",
                new Color(1f, 0.85f, 0.4f), 3f);
        }

        // A Treasure Hunter digs in front of itself now and then while it isn't fighting
        private void TickTreasure(Player player, float dt)
        {
            // Digging waits while fighting or in PvP; the timer is paused then.
            if (!Mon.Has(Ability.TreasureHunter) || Engaged) return;
            _digTimer -= dt;
            if (_digTimer > 0f) return;
            _digTimer = TreasureHunter.NextDelay();

            // Digs just ahead of the body, scaled by its size, and slightly above its centre.
            var digPos = transform.position + transform.forward * (HalfHeight + 0.8f) + Vector3.up * 0.6f;
            var floatPos = transform.position + Vector3.up * (HalfHeight + 0.8f);
            if (Net.IsHost)
            {
                // On the host a null result means nothing was found and there is no effect or
                // message. A client shows "Digging..." once the request is sent.
                string found = TreasureHunter.DigOnServer(player, digPos);
                if (found == null) return;
                Effects(transform.position, "Poof", _inWater);
                FishMonController.AddFloat(floatPos, "Found something!", new Color(1f, 0.85f, 0.3f), 1.6f);
                FishMonController.ShowToast(Mon.DisplayName + " dug up " + found + "!",
                    new Color(1f, 0.85f, 0.4f), 4f);
                return;
            }
            if (Net.SendAbility(2, digPos))
            {
                Effects(transform.position, "Poof", _inWater);
                FishMonController.AddFloat(floatPos, "Digging...", new Color(1f, 0.85f, 0.3f), 1.6f);
            }
        }

        public bool InPvp => _pvp;

        /// <summary>
        /// Drops every wild or boss target and order and reloads the moves. A leap or hop already
        /// in the air finishes before Engage takes over.
        /// </summary>
        public void BeginPvp()
        {
            _pvp = true;
            _boss = null;
            _wildTarget = null;
            OrderedTarget = null;
            _hasRoamGoal = false;
            _moves = Mon.GetMoves();
            // The first PvP leap comes 0.6–1.4 s after the battle begins.
            _attackCooldown = 0.6f + Combat.Random01() * 0.8f;
            if (_trail) _trail.emitting = false;
            if (_state != State.Lunge && _state != State.Recover) _state = State.Engage;
        }

        /// <summary>
        /// Returns straight to Follow and cuts off any arc in progress; the trail is switched off
        /// so no streak lingers.
        /// </summary>
        public void EndPvp()
        {
            _pvp = false;
            _boss = null;
            _pendingMove = null;
            _hasRoamGoal = false;
            _state = State.Follow;
            if (_trail) _trail.emitting = false;
        }

        /// <summary>
        /// Only status, held items, arcs and the PvP engage run here. _pvp is checked again after
        /// TickStatus, so nothing more runs once PvP mode is off.
        /// </summary>
        private void UpdatePvp(float dt)
        {
            if (TickStatus()) return;
            if (!_pvp) return;
            TickItem(dt);
            switch (_state)
            {
                case State.Lunge:
                    DoArc(dt, true);
                    break;
                case State.Recover:
                    DoArc(dt, false);
                    break;
                default:
                    // Follow and Engage both become Engage. A sleeping or frozen mon stands still
                    // but an arc still finishes.
                    _state = State.Engage;
                    if (!Statuses.CantAct(Mon.Status)) DoPvpEngage(dt);
                    break;
            }
            AnimateBody(dt);
        }

        // Keep a spot next to the opponent inside the arena and leap at it when the cooldown allows
        private void DoPvpEngage(float dt)
        {
            var foe = Battle.OpponentBody;
            bool fighting = Battle.State == Battle.Phase.Fighting && foe;
            var arena = Battle.Arena;

            Vector3 spot, look;
            // Before or after the fight, it waits at its home spot facing the opponent, or the
            // arena centre when there is no opponent body.
            if (!fighting)
            {
                spot = Battle.HomeSpot;
                look = foe ? foe.transform.position : arena;
            }
            else
            {
                var foePos = foe.transform.position;
                var away = transform.position - foePos;
                away.y = 0f;
                // When it stands on the opponent, it backs off toward its own side.
                if (away.sqrMagnitude < 0.25f) away = Battle.OurSide;
                spot = foePos + away.normalized * PvpSpacing;
                var fromArena = spot - arena;
                fromArena.y = 0f;
                // Spots outside the arena radius are pulled back onto its edge.
                if (fromArena.magnitude > Battle.ArenaRadius) spot = arena + fromArena.normalized * Battle.ArenaRadius;
                look = foePos;
            }

            var toSpot = spot - transform.position;
            toSpot.y = 0f;
            float dist = toSpot.magnitude;
            // More than 40 units off, it teleports to the spot like DoFollow does.
            if (dist > 40f)
            {
                Effects(transform.position, "Poof", true);
                transform.position = new Vector3(spot.x, SurfaceY(spot, out _inWater) + HalfHeight, spot.z);
                Effects(transform.position, "Poof", true);
                return;
            }
            MoveFlat(toSpot, dist, MoveSpeed * (dist > 8f ? 2f : 1.2f), 0.6f, dt);

            var toLook = look - transform.position;
            toLook.y = 0f;
            if (dist < 1.2f && toLook.sqrMagnitude > 0.01f)
                FaceYaw(Quaternion.LookRotation(toLook).eulerAngles.y, dt * 6f);
            if (!fighting) return;

            _attackCooldown -= dt;
            // Leaps only after the cooldown and within PvpReach of the opponent, measured on the
            // ground plane.
            if (_attackCooldown > 0f || toLook.magnitude > PvpReach) return;

            if (Statuses.Is(Mon.Status, StatusCond.Paralysis) && Combat.Random01() < Statuses.ParaSkip)
            {
                _attackCooldown = 1.5f;
                FishMonController.AddFloat(transform.position + Vector3.up * (HalfHeight + 0.6f),
                    Mon.DisplayName + " is paralyzed! It can't move!", Statuses.ColorOf(StatusCond.Paralysis), 1.6f);
                return;
            }

            var opponent = Battle.Opponent;
            if (opponent == null) return;
            _pendingMove = Combat.PickMove(_moves, Mon.Type1, Mon.Type2, opponent.Type1, opponent.Type2, 0);
            // The opponent's half height stands in as its radius, at least 0.5, which sets the
            // hop-back distance after the hit.
            _bossRadius = Mathf.Max(0.5f, foe.HalfHeight);
            // Leaps straight at the opponent's position; it does not stop short as StartLunge
            // does.
            LeapAt(foe.transform.position);
        }

        /// <summary>
        /// Lowers no HP here. The hit goes to the other side through Battle.SendHit, and locally
        /// only effects, floats and drain healing happen.
        /// </summary>
        private void PvpImpact()
        {
            var opponent = Battle.Opponent;
            var move = _pendingMove;
            // Nothing is dealt once the battle is no longer in its fighting phase, even if a lunge
            // lands.
            if (opponent == null || move == null || Battle.State != Battle.Phase.Fighting) return;

            var pos = transform.position;
            var dir = (_p1 - _p0).normalized;
            var hit = Combat.FishHitsFish(Mon, opponent, move);
            if (hit.Missed)
            {
                FishMonController.AddFloat(pos, "Missed!", Color.gray, 1.6f);
                Net.SendAttack(2, move, pos, dir, 1f, false, _inWater);
                return;
            }
            if (hit.Eff <= 0f)
            {
                FishMonController.AddFloat(pos, "No effect...", Color.gray, 1.6f);
                Net.SendAttack(2, move, pos, dir, 0f, false, _inWater);
                return;
            }

            if (Plugin.AttackEffects.Value)
            {
                Fx.Impact(move, pos, dir, hit.Eff, hit.Crit);
            }
            else
            {
                try { AudioManager.PlayClipAt("FishPunchHit", pos, true, AudioDistance.Far, 0.6f, 0.1f); } catch { }
            }
            Net.SendAttack(1, move, pos, dir, hit.Eff, hit.Crit, _inWater);
            Battle.SendHit(move, hit);
            FishMonController.AddFloat(pos + Vector3.up * 0.2f, "-" + hit.Damage, new Color(1f, 0.9f, 0.6f), 1.6f);

            string note = hit.Eff >= 2f ? "Super effective!" : hit.Eff < 1f ? "Not very effective..." : "";
            if (hit.Crit) note = "Critical hit! " + note;
            if (note.Length > 0)
                FishMonController.AddFloat(pos + Vector3.up * 0.7f, note,
                    hit.Eff >= 2f ? new Color(0.7f, 1f, 0.5f) : new Color(1f, 0.85f, 0.5f), 1.6f);

            float drain = move.DrainPercent + (Mon.Has(Ability.Leech) ? Abilities.LeechHeal : 0f);
            if (drain > 0f)
            {
                int heal = Mathf.Max(1, Mathf.RoundToInt(hit.Damage * drain));
                Mon.CurrentHp = Mathf.Min(Mon.MaxHp, Mon.CurrentHp + heal);
                FishMonController.AddFloat(transform.position + Vector3.up, "+" + heal, new Color(0.5f, 1f, 0.5f), 1.6f);
            }
        }

        // A hit from the other player's FishMon, as reported over the network
        public void TakePvpHit(Move move, int dmg, float eff, bool crit)
        {
            // Ignored outside PvP, after fainting, or for zero or negative damage.
            if (!_pvp || Mon.Fainted || dmg <= 0) return;

            var pos = transform.position + Vector3.up * (HalfHeight + 0.4f);
            string foeName = Battle.Opponent != null ? Battle.Opponent.DisplayName : "The other FishMon";
            // Same Focus Sash rule as in BossCounterAttack: a lethal hit at full HP leaves 1 HP.
            if (Mon.Holds(HeldItem.FocusSash) && Mon.CurrentHp >= Mon.MaxHp && dmg >= Mon.CurrentHp && Mon.MaxHp > 1)
            {
                dmg = Mon.CurrentHp - 1;
                UseUpItem("hung on using its Focus Sash!");
            }
            Mon.CurrentHp = Mathf.Max(0, Mon.CurrentHp - dmg);
            FishMonController.AddFloat(pos, $"{foeName} used {move.Name}!  -{dmg}", new Color(1f, 0.45f, 0.4f), 1.6f);
            try { AudioManager.PlayClipAt("FishPunchHit", transform.position, true, AudioDistance.Medium, 0.5f, 0.1f); } catch { }

            // Fainting ends the battle as a loss, with a burst when effects are on; there is no
            // status or knockback then.
            if (Mon.Fainted)
            {
                if (Plugin.AttackEffects.Value)
                    Fx.Burst(transform.position, new Color(1f, 0.5f, 0.5f), 12, 1.2f, 0.35f);
                Battle.Lose();
                return;
            }

            if (Statuses.TryThaw(Mon.Status, move))
                FishMonController.AddFloat(pos + Vector3.up * 0.5f, Mon.DisplayName + Statuses.Cured(StatusCond.Freeze),
                    Statuses.ColorOf(StatusCond.Freeze), 1.6f);
            else if (Statuses.TryInflict(Mon.Status, move, Mon.Type1, Mon.Type2, false))
                FishMonController.ShowToast(Mon.DisplayName + " " + Statuses.Inflicted(Mon.Status.Cond),
                    Statuses.ColorOf(Mon.Status.Cond), 3f);

            // Knocked back a little
            if (_state == State.Engage)
            {
                var foe = Battle.OpponentBody;
                var away = foe ? transform.position - foe.transform.position : Battle.OurSide;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                _p0 = transform.position;
                _p1 = transform.position + away.normalized * 2.5f;
                _p1.y = SurfaceY(_p1, out _) + HalfHeight;
                _arcDur = 0.45f;
                _arcHeight = 1.2f;
                _arcT = 0f;
                _state = State.Recover;
            }
        }
    }
}
