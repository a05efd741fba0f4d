using System;
using System.Collections.Generic;
using System.Globalization;
using FishNet.Connection;
using Newtonsoft.Json;
using UnityEngine;

namespace HowToFishMon
{
    // A friendly 1v1 between two FishMons. One player asks, the other accepts, and both
    // FishMons fight in a ring halfway between the two players. Every hit is reported to
    // the other player, who plays it back exactly. If time runs out, the player who asked
    // calls the draw.
    //
    // Your own FishMon fights at full health with no status. Its health and status go back
    // when the battle ends, and so does the first held item it used up during the battle.
    public static class Battle
    {
        /// <summary>Where a battle is right now, from this player's side. One battle at a time.</summary>
        public enum Phase { Idle, Asking, Waiting, Countdown, Fighting }


        // The messages the mod sends. Each carries the battle's session number, so a stray
        // one from anyone else is ignored.
        public const byte Request = 0;   // -> one player asks another for a battle right there and then
        public const byte Accept = 1;    // -> the asked player says yes, and sends their FishMon
        public const byte Decline = 2;   // -> no thanks
        public const byte Start = 3;     // -> the asker's FishMon and where the ring is, so both
                                          //    ends can count down together
        public const byte Hit = 4;       // -> one player's move happened (damage + effectiveness);
                                          //    the other plays it back exactly
        public const byte Result = 5;    // -> Lost / Draw to everyone, so bystanders hear how
                                          //    the fight ended
        public const byte Cancel = 6;    // -> a battle or an ask that won't go ahead

        // The most you can be away from the other player and still start a battle.
        public const float MaxStartDistance = 50f;
        // Walk off too far from the ring and you forfeit and lose.
        public const float Leash = 80f;
        // The size of the ring the battle plays out in.
        public const float ArenaRadius = 9f;
        // Longest a battle can run before it's called a draw.
        public const float TimeLimit = 180f;

        private const float CountdownTime = 3f;
        private const float AskTimeout = 30f;     // no answer to an ask at all
        private const float InviteTimeout = 60f;  // an invitation sitting unanswered
        private const float StartTimeout = 15f;   // an agreement that hasn't turned into a battle

        // How far from the middle of the ring each player's half is centred.
        private const float HomeOffset = 4f;

        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        // Toast colours.
        private static readonly Color Info = new Color(0.7f, 0.9f, 1f);
        private static readonly Color Bad = new Color(1f, 0.6f, 0.5f);
        private static readonly Color Good = new Color(0.6f, 1f, 0.7f);

        /// <summary>An invitation sitting on this player's list until it's answered or runs out.</summary>
        public class Invite
        {
            public int From;
            public int Session;
            public string Name;
            /// <summary>
            /// Unscaled time; Tick measures InviteTimeout from it.
            /// </summary>
            public float At;
        }

        /// <summary>Where a battle is right now, from this player's side. One battle at a time.</summary>
        public static Phase State { get; private set; } = Phase.Idle;

        /// <summary>The other player: asked, invited, counting down or in battle with.</summary>
        public static int Partner { get; private set; } = -1;
        public static string PartnerName { get; private set; } = "";

        /// <summary>Their FishMon, on our screen. Null until the battle is under way.</summary>
        public static FishMon Opponent { get; private set; }

        /// <summary>Your own FishMon in the battle. Null until the battle is under way.</summary>
        public static Companion Fighter { get; private set; }

        /// <summary>Where the battle plays out, halfway between the two players, on the line
        /// between them.</summary>
        public static Vector3 Arena { get; private set; }

        private static Vector3 _axis = Vector3.forward;   // from the asker towards the other player, on the ground
        private static int _side;                          // -1 = this player asked, 1 = this player was asked
        private static int _session;                       // the battle's number, from whoever asked
        /// <summary>
        /// This is when the current phase began. After the countdown it is reset to when fighting
        /// started.
        /// </summary>
        private static float _phaseAt;
        private static int _lastCount;

        private static FishMon _mon;            // this player's own FishMon during the battle — the same object
        private static int _savedHp;
        private static StatusCond _savedCond;
        private static float _savedUntil;

        // The first held item the FishMon used up during the battle. It is given back when
        // the battle ends.
        private static string _usedItem;

        /// <summary>Invitations waiting for an answer. The party menu's Players tab shows them.</summary>
        public static readonly List<Invite> Invites = new List<Invite>();

        /// <summary>A battle is counting down or being fought.</summary>
        public static bool InBattle => State == Phase.Countdown || State == Phase.Fighting;
        /// <summary>Waiting for a battle to start, or in one.</summary>
        public static bool Busy => State == Phase.Waiting || InBattle;

        /// <summary>The other player's FishMon as it shows up in the world, if there is one.</summary>
        public static RemoteCompanion OpponentBody
        {
            get
            {
                RemoteCompanion r;
                // The last check is Unity's null test, so a destroyed body reads as none.
                return Partner >= 0 && Net.Remotes.TryGetValue(Partner, out r) && r ? r : null;
            }
        }

        /// <summary>Whether c is this player's FishMon, in a battle with someone else.</summary>
        public static bool Owns(Companion c) => InBattle && c && c == Fighter;

        // ---------- clock ----------

        /// <summary>Seconds left before the battle is called a draw.</summary>
        public static float TimeLeft =>
            State == Phase.Fighting
                ? Mathf.Max(0f, TimeLimit - (Time.unscaledTime - _phaseAt))
                : TimeLimit;

        /// <summary>1, 2, 3 while the countdown runs, 0 once it's over.</summary>
        public static int CountdownLeft =>
            Mathf.Max(0, Mathf.CeilToInt(CountdownTime - (Time.unscaledTime - _phaseAt)));

        /// <summary>The middle of a player's half of the arena.</summary>
        public static Vector3 HomeSpot => Arena + _axis * (_side * HomeOffset);
        /// <summary>Which half is this player's.</summary>
        public static Vector3 OurSide => _axis * _side;

        private static string NameOf(int clientId)
        {
            Player p = Net.PlayerFor(clientId);
            return p && !string.IsNullOrEmpty(p.SteamName) ? p.SteamName : "Another player";
        }

        private static string MyName()
        {
            Player p = Player.LocalPlayer;
            return p && !string.IsNullOrEmpty(p.SteamName) ? p.SteamName : "A player";
        }

        /// <summary>
        /// The distance ignores height, so standing above or below doesn't count.
        /// </summary>
        private static float FlatDistance(Vector3 v) { v.y = 0f; return v.magnitude; }

        // One fight at a time: no battling over a boss, and your FishMon has to be one of
        // the kind that fights.
        private static bool BossUp => BossManager.Boss && !BossManager.Boss.IsDead;

        private static bool ReadyToFight()
        {
            if (BossUp) { FishMonController.ShowToast("Beat the boss first, then battle!", Bad, 4f); return false; }
            if (!FishMonController.EnsureOut())
            { FishMonController.ShowToast("You need a FishMon that can fight. Revive one in the party menu first.", Bad, 4f); return false; }
            return true;
        }

        // ---------- player API ----------

        /// <summary>Ask another player for a battle right there and then.</summary>
        public static void Ask(Player p)
        {
            if (State != Phase.Idle || !p || p.Owner == null) return;
            Player me = Player.LocalPlayer;
            if (me && FlatDistance(Companion.PlayerPos(me) - Companion.PlayerPos(p)) > MaxStartDistance)
            {
                FishMonController.ShowToast(string.Format("Get closer to {0} to battle (within {1:0} m).",
                    NameOf(p.Owner.ClientId), MaxStartDistance), Bad, 4f);
                return;
            }
            if (!ReadyToFight()) return;

            Partner = p.Owner.ClientId;
            PartnerName = NameOf(Partner);
            // The session number is 1 or more and never int.MaxValue. Finish resets it to 0, so a
            // reset session can't equal a real one.
            _session = UnityEngine.Random.Range(1, int.MaxValue);
            _phaseAt = Time.unscaledTime;
            State = Phase.Asking;
            Net.SendBattle(Partner, Request, _session, "");
        }

        /// <summary>Take up an invitation.</summary>
        public static void AcceptInvite(Invite inv)
        {
            if (State != Phase.Idle)
            { FishMonController.ShowToast("Finish your other battle first.", Bad, 4f); return; }
            if (!Net.PlayerFor(inv.From))
            { Invites.Remove(inv); FishMonController.ShowToast(inv.Name + " isn't here any more.", Bad, 4f); return; }
            if (!ReadyToFight()) return;

            Invites.Remove(inv);
            Partner = inv.From;
            PartnerName = inv.Name;
            _session = inv.Session;
            // Fighter is set when accepting, so Tick can notice while waiting if this FishMon is
            // recalled.
            Fighter = FishMonController.Active;   // the FishMon that's out now is the one that fights

            _phaseAt = Time.unscaledTime;
            State = Phase.Waiting;
            // The other end decides where and when the fight happens, and tells this one.
            Net.SendBattle(Partner, Accept, _session, JsonConvert.SerializeObject(Fighter.Mon));
        }

        public static void DeclineInvite(Invite inv)
        {
            Invites.Remove(inv);
            Net.SendBattle(inv.From, Decline, inv.Session, "");
        }

        /// <summary>Calls off whatever's going on now; during a battle that means forfeiting.</summary>
        public static void CancelNow()
        {
            // CancelNow and Forfeit call each other only across the InBattle check. Each call goes
            // one way, so they can't loop.
            if (InBattle) { Forfeit("You forfeited the battle."); return; }
            if (State != Phase.Idle && Partner >= 0)
                Net.SendBattle(Partner, Cancel, _session, "");
            Finish(Outcome.None);
        }

        // this player gives up mid-battle — they forfeit and the other player wins
        public static void Forfeit(string why)
        {
            // Outside a battle there is nothing to forfeit, so this just calls things off.
            if (!InBattle) { CancelNow(); return; }
            FishMonController.ShowToast(why, Bad, 4f);
            SendResult('L', MyName() + " forfeited the battle against " + PartnerName + ".");
            Finish(Outcome.Lost);
        }

        // this player's FishMon fainted — they lose
        public static void Lose()
        {
            if (!InBattle) return;
            string mine = _mon != null ? _mon.DisplayName : "Your FishMon";
            string theirs = Opponent != null ? Opponent.DisplayName : "FishMon";
            SendResult('L', PartnerName + "'s " + theirs + " defeated " + MyName() + "'s " + mine + "!");
            FishMonController.ShowToast(mine + " fainted! " + PartnerName + "'s " + theirs + " wins the battle.", Bad, 5f);
            Finish(Outcome.Lost);
        }

        private static void SendResult(char kind, string text)
        {
            // Client -1 sends to everyone. The payload is the kind, '|', then the line bystanders
            // see, e.g. "L|...".
            Net.SendBattle(-1, Result, _session, kind + "|" + text);
        }

        // tells the other player about a move that landed, so they can play it back
        public static void SendHit(Move move, HitResult h)
        {
            if (State != Phase.Fighting) return;
            // Invariant culture keeps the decimal point as '.', so the receiver can parse it
            // whatever its locale.
            Net.SendBattle(Partner, Hit, _session, string.Join("|",
                move.Name, h.Damage.ToString(CI), h.Eff.ToString(CI), h.Crit ? "1" : "0"));
        }

        // remembers the first held item this player's FishMon used up during the battle
        public static void NoteItemUsed(FishMon m, HeldItem item)
        {
            // Only the first consumed item is kept. Later ones in the same battle are not given
            // back.
            if (InBattle && m == _mon && _usedItem == null && item != HeldItem.None)
                _usedItem = item.ToString();
        }

        // handles a battle message from another player
        public static void OnMessage(MonBattleMsg m)
        {
            // A message belongs to this battle only while a battle or ask is going, it comes from
            // the partner, and it carries the same session number. Results broadcast to everyone
            // reach bystanders with this false.
            bool mine = State != Phase.Idle && m.Owner == Partner && m.Session == _session;

            switch (m.Kind)
            {
                case Request:
                    // A Request is only acted on by the player it was sent to.
                    if (m.To != Net.MyClientId) return;
                    // A fresh ask replaces whatever that player had waiting before.
                    Invites.RemoveAll(i => i.From == m.Owner);
                    Invite inv = new Invite
                    {
                        From = m.Owner,
                        Session = m.Session,
                        Name = NameOf(m.Owner),
                        At = Time.unscaledTime
                    };
                    Invites.Add(inv);
                    FishMonController.ShowToast(inv.Name + " wants to battle! Open the party menu ("
                        + Plugin.KeyName(Plugin.PartyKey) + ") → Players.", Info, 6f);
                    break;

                case Accept:
                    // An Accept counts only while this player is still asking. A late one after a
                    // timeout is dropped.
                    if (!mine || State != Phase.Asking) return;
                    OnAccepted(m.Payload);
                    break;

                case Decline:
                    if (!mine || State != Phase.Asking) return;
                    FishMonController.ShowToast(PartnerName + " doesn't want to battle right now.", Bad, 4f);
                    Finish(Outcome.None);
                    break;

                case Start:
                    if (!mine || State != Phase.Waiting) return;
                    OnStart(m.Payload);
                    break;

                case Hit:
                    if (!mine || State != Phase.Fighting || !Fighter) return;
                    string[] fields = (m.Payload ?? "").Split('|');
                    int n = fields.Length;
                    if (n < 4) return;
                    // Everything but the last three fields is joined back into the move name, so a
                    // name that itself contains '|' still matches. "Ember|12|1.5|0" gives "Ember",
                    // 12, 1.5 and no crit.
                    Move move = Moves.Find(string.Join("|", fields, 0, n - 3));
                    int damage;
                    if (move == null || !int.TryParse(fields[n - 3], NumberStyles.Integer, CI, out damage)) return;
                    float eff;
                    // If the effectiveness field doesn't parse, eff stays 0 and the hit is still
                    // played back.
                    float.TryParse(fields[n - 2], NumberStyles.Float, CI, out eff);
                    // Negative damage is played back as 0.
                    Fighter.TakePvpHit(move, Mathf.Max(0, damage), eff, fields[n - 1] == "1");
                    break;

                case Result:
                    string text = m.Payload ?? "";
                    int bar = text.IndexOf('|');
                    // With no '|' or an empty kind, the result counts as a loss for the sender.
                    // From the partner, anything but 'D' means this player won.
                    char how = bar > 0 ? text[0] : 'L';
                    string line = bar >= 0 ? text.Substring(bar + 1) : text;

                    if (mine && InBattle)
                    {
                        if (how == 'D') { FishMonController.ShowToast("Time's up! The battle is a draw.", Info, 5f); Finish(Outcome.Draw); }
                        else { FishMonController.ShowToast("You won! " + line, Good, 6f); Finish(Outcome.Won); }
                    }
                    else if (!mine && line.Length > 0)
                    {
                        FishMonController.ShowToast(line, Info, 5f);   // the part the bystanders heard
                    }
                    break;

                case Cancel:
                    // A cancelled invitation is removed whether or not it is this battle's.
                    Invites.RemoveAll(i => i.From == m.Owner && i.Session == m.Session);
                    if (!mine) return;
                    FishMonController.ShowToast(PartnerName + " called off the battle.", Bad, 4f);
                    Finish(Outcome.None);
                    break;
            }
        }

        private static void OnAccepted(string payload)
        {
            FishMon theirs = Trade.Parse(payload);
            Player me = Player.LocalPlayer;
            Player them = Net.PlayerFor(Partner);

            if (BossUp)
            { FishMonController.ShowToast("A boss showed up, so the battle was called off.", Bad, 4f); CancelNow(); return; }
            if (theirs == null || !me || !them || !FishMonController.EnsureOut())
            { FishMonController.ShowToast("The battle couldn't start.", Bad, 4f); CancelNow(); return; }

            Vector3 mine = Companion.PlayerPos(me);
            Vector3 his = Companion.PlayerPos(them);
            Vector3 axis = his - mine; axis.y = 0f;
            // If both players stand in the same spot, there is no direction between them, so the
            // asker's facing is used instead.
            if (axis.sqrMagnitude < 0.01f) axis = Companion.PlayerForward(me);

            Opponent = theirs;
            // The arena height is the average of both players' heights.
            Arena = (mine + his) * 0.5f;
            _axis = axis.normalized;
            // The axis points from the asker towards the other player, so side -1 puts the asker's
            // half toward the asker. With players 20 m apart, each home spot is 4 m from the
            // middle, 6 m short of its player.
            _side = -1;                                       // the player who asked takes this side
            Fighter = FishMonController.Active;

            StartInfo si = new StartInfo
            {
                Mon = JsonConvert.SerializeObject(Fighter.Mon),
                X = Arena.x, Y = Arena.y, Z = Arena.z,
                AX = _axis.x, AZ = _axis.z
            };
            Net.SendBattle(Partner, Start, _session, JsonConvert.SerializeObject(si));
            BeginCountdown();
        }

        private static void OnStart(string payload)
        {
            StartInfo si = null;
            // A payload that won't parse leaves si null, and the start is called off below.
            try { si = JsonConvert.DeserializeObject<StartInfo>(payload); } catch { }
            FishMon theirs = si != null ? Trade.Parse(si.Mon) : null;

            // The FishMon that accepted must still be the one out. Otherwise a different one would
            // fight.
            if (theirs == null || !Fighter || Fighter != FishMonController.Active)
            { FishMonController.ShowToast("The battle couldn't start.", Bad, 4f); CancelNow(); return; }

            Opponent = theirs;
            Arena = new Vector3(si.X, si.Y, si.Z);
            Vector3 axis = new Vector3(si.AX, 0f, si.AZ);
            // A missing or zero axis falls back to world forward rather than normalising to zero.
            _axis = axis.sqrMagnitude > 0.01f ? axis.normalized : Vector3.forward;
            _side = 1;
            BeginCountdown();
        }

        private static void BeginCountdown()
        {
            // The FishMon's health and status are saved before being overwritten with full health
            // and no status. Swapping these steps would lose them.
            _mon = Fighter.Mon;
            _savedHp = _mon.CurrentHp;
            _savedCond = _mon.Status.Cond;
            _savedUntil = _mon.Status.Until;
            _usedItem = null;

            _mon.CurrentHp = _mon.MaxHp;
            _mon.Status.Clear();

            State = Phase.Countdown;
            _phaseAt = Time.unscaledTime;
            // -1 matches no countdown value, so "3" is shown on the first tick.
            _lastCount = -1;

            // An invitation from whoever you've just agreed to battle is spent.
            Invites.RemoveAll(i => i.From == Partner);

            Fighter.BeginPvp();

            FishMonController.ShowToast("Battle! Your " + _mon.DisplayName + " vs " + PartnerName + "'s "
                + Opponent.DisplayName, Info, 4f);
            Plugin.Log.LogInfo("Battle with " + PartnerName + ": " + _mon.SpeciesName + " (Lv " + _mon.Level
                + ") vs " + Opponent.SpeciesName + " (Lv " + Opponent.Level + ")");
        }

        /// <summary>How the battle turned out; None means it was called off.</summary>
        private enum Outcome { None, Won, Lost, Draw }

        private static void Finish(Outcome how)
        {
            // These are read before the fields are cleared further down. Restoring and paying exp
            // rely on these copies.
            FishMon mine = _mon;
            FishMon his = Opponent;

            if (Fighter) Fighter.EndPvp();
            // The partner's name is kept for the log line, since PartnerName is blanked before
            // that point.
            string partner = PartnerName;

            // put back the health and status from before the battle, and any held item used up in it
            if (mine != null)
            {
                // Health is restored from the value saved at the start of the countdown, kept
                // within 0..MaxHp.
                mine.CurrentHp = Mathf.Clamp(_savedHp, 0, mine.MaxHp);
                mine.Status.Cond = _savedCond;
                mine.Status.Until = _savedUntil;
                // This uses scaled Time.time, not the unscaled clock the battle runs on. The
                // restored status next ticks 3 s from now.
                mine.Status.NextTick = Time.time + Statuses.Tick;

                // The item is kept as its enum name and parsed back here. It goes back into the
                // held slot if that is empty, and into the bag otherwise.
                if (_usedItem != null && Enum.TryParse(_usedItem, out HeldItem held))
                {
                    if (mine.Item == HeldItem.None) mine.Item = held;
                    else FishMonStorage.AddToBag(held, 1);
                }
            }

            State = Phase.Idle;
            Partner = -1;
            PartnerName = "";
            Opponent = null;
            Fighter = null;
            _mon = null;
            _session = 0;
            _usedItem = null;

            // Calling things off before a countdown leaves _mon null. Then there is nothing to
            // restore, no exp and no save.
            if (mine == null) return;

            if (how != Outcome.None && his != null)
            {
                // Exp scales with the opponent's level: a win pays in full, a draw half, a loss a third.
                int fullPay = Mathf.Max(1, Mathf.RoundToInt(10f * his.Level * Plugin.ExpMultiplier.Value));

                int pay;
                switch (how)
                {
                    case Outcome.Won:  pay = fullPay;     break;
                    case Outcome.Draw: pay = fullPay / 2; break;
                    default:           pay = fullPay / 3; break;
                }
                pay = Mathf.Max(1, pay);
                FishMonController.GiveExp(mine, pay, null);

                FishMonController.ShowToast(string.Format("{0} gained {1} Exp. Points!",
                    mine.DisplayName, pay), new Color(0.7f, 0.85f, 1f), 4f);

                // Only a win gets the fanfare.
                if (how == Outcome.Won)
                {
                    try { AudioManager.PlayGlobalClip("Confetti", false); } catch { }
                }

                Plugin.Log.LogInfo("Battle with " + partner + " over: " + how + ", +" + pay + " exp");
            }

            // Saved only after a FishMon's health, status or item was put back.
            FishMonStorage.Save();
        }

        // called regularly to run the timeouts, the countdown and the battle clock
        public static void Tick()
        {
            float now = Time.unscaledTime;

            // An invitation nobody answers runs out of its own accord.
            Invites.RemoveAll(i => now - i.At > InviteTimeout || !Net.PlayerFor(i.From));

            if (State == Phase.Idle) return;

            // A partner who is gone ends any phase, asking included, with no outcome.
            if (!Net.PlayerFor(Partner))
            {
                FishMonController.ShowToast(PartnerName + " left, so the battle was called off.", Bad, 4f);
                Finish(Outcome.None);
                return;
            }

            if (State == Phase.Asking)
            {
                if (now - _phaseAt > AskTimeout)
                {
                    FishMonController.ShowToast(PartnerName + " didn't answer. (They need the latest FishMon mod to battle.)", Bad, 5f);
                    CancelNow();
                }
                return;
            }

            if (State == Phase.Waiting)
            {
                if (!Fighter || Fighter != FishMonController.Active)
                {
                    FishMonController.ShowToast("Your FishMon went back, so the battle was called off.", Bad, 4f);
                    CancelNow();
                }
                else if (now - _phaseAt > StartTimeout)
                {
                    FishMonController.ShowToast("The battle didn't start. Try again?", Bad, 4f);
                    CancelNow();
                }
                return;
            }

            // Countdown and fighting: if the fighting FishMon is no longer the one out,
            // this player forfeits.
            if (!Fighter || Fighter != FishMonController.Active)
            {
                Forfeit((_mon != null ? _mon.DisplayName : "Your FishMon") + " left the battle, so you forfeited.");
                return;
            }

            Player me = Player.LocalPlayer;
            // Distance is measured on the ground from the ring's middle, not from the other
            // player.
            if (me && FlatDistance(Companion.PlayerPos(me) - Arena) > Leash)
            {
                Forfeit("You went too far from the battle, so you forfeited.");
                return;
            }

            if (State == Phase.Countdown)
            {
                int left = CountdownLeft;
                // Each number is shown and sounded once, not on every tick. 0 is never shown.
                if (left != _lastCount && left > 0)
                {
                    _lastCount = left;
                    FishMonController.AddFloat(Arena + Vector3.up * 2.5f, left.ToString(), Color.white, 0.9f);
                    try { AudioManager.PlayGlobalClip("Hitmarker", false); } catch { }
                }
                // The fight starts exactly when the countdown ends. From here _phaseAt times the
                // fight, not the countdown.
                if (now - _phaseAt >= CountdownTime)
                {
                    State = Phase.Fighting;
                    _phaseAt = now;     // the clock only starts counting once the fight has begun
                    FishMonController.AddFloat(Arena + Vector3.up * 2.5f, "Battle!", new Color(1f, 0.6f, 0.35f), 1.5f);
                    try { AudioManager.PlayGlobalClip("Hitmarker", false); } catch { }
                }
                return;
            }

            float elapsed = now - _phaseAt;

            // The player who asked calls the draw when time runs out; the other player waits
            // an extra 10 seconds for that message before calling it on their own.
            if ((_side < 0 && elapsed > TimeLimit) || elapsed > TimeLimit + 10f)
            {
                // Only the asker broadcasts the draw. The other side ends the battle locally and
                // sends nothing.
                if (_side < 0) SendResult('D', MyName() + " and " + PartnerName + " battled to a draw.");
                FishMonController.ShowToast("Time's up! The battle is a draw.", Info, 5f);
                Finish(Outcome.Draw);
            }
        }

        // called when the world or the player goes away — any battle is forfeited and asks are called off
        public static void Abort()
        {
            if (InBattle) Forfeit("You left, so you forfeited the battle.");
            else if (State != Phase.Idle) CancelNow();
            Invites.Clear();
        }

        private class StartInfo
        {
            public string Mon;
            public float X, Y, Z;
            public float AX, AZ;
        }
    }
}
