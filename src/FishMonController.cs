/*
 * Runs a creature-companion layer on top of the game: each frame it reads hotkeys, sends out or
 * recalls a single companion, hands out Exp from catches and boss kills, regenerates HP, picks
 * which save a hosted world uses, and draws every panel and HUD through immediate-mode GUI. Other
 * classes reach it through static members: ShowToast and AddFloat queue messages, GiveExp,
 * OnCaught and OnCompanionFainted react to game events, and EnsureOut and ReleaseForTrade manage
 * the companion that is out. Shared state lives in statics (Instance, Active, Participants, the
 * toast and floater lists), so those calls work without a reference to the component. Awake must
 * run first because static paths that touch per-instance fields go through Instance. Start hooks
 * the boss events and OnDestroy unhooks them. Update settles the world save before it reads any
 * keys, and OnGUI scales everything to a 1080-pixel-high virtual screen before drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using HowToFishMon.Api;
using UnityEngine;

namespace HowToFishMon {
    /// <summary>
    /// One live component is expected. Awake publishes it as Instance, and most data stays in
    /// static fields, so static callers and the GUI see the same companion, fight roster and
    /// message queues.
    /// </summary>
    public class FishMonController : MonoBehaviour {
        /// <summary>
        /// Tint for refusal and failure toasts, such as a summon with no usable FishMon or a
        /// payment that can't go through.
        /// </summary>
        private static readonly Color Bad = new Color(1f, 0.6f, 0.6f);

        /// <summary>
        /// Set in Awake and never cleared. Static methods that need per-instance fields (_selected,
        /// _autoSendAt) check it for null before using it.
        /// </summary>
        public static FishMonController Instance { get; private set; }
        /// <summary>
        /// Changed only through SetPartyOpen. That method also frees or locks the mouse when the
        /// combined UIOpen state flips, so setting this directly would leave the cursor out of
        /// sync.
        /// </summary>
        public static bool PartyOpen { get; private set; }
        // The player isn't free to move / the game's input is off. Toasts and floaters still show,
        // because they're how you hear about badges and boss kills.
        public static bool UIOpen { get { return PartyOpen || ModMenu.Open || WorldPrompt != null; } }

        // The hosted world that still needs the player to choose which FishMon save it uses.
        public static string WorldPrompt { get; private set; }

        /// <summary>
        /// The FishMon shown in the detail pane. It can still point at one that was released or
        /// traded, so DrawParty checks that it is in the party or Box before drawing details.
        /// </summary>
        private FishMon _selected;
        private bool _showingBox;
        /// <summary>
        /// Set on the first gameplay frame so the key conflict warnings appear once per component.
        /// Refreshing the cached game bindings does not reset it.
        /// </summary>
        private bool _checkedKeys;
        private Vector2 _listScroll;
        /// <summary>
        /// The FishMon whose Release button was pressed once. The "Yes, release" button appears
        /// only while this matches the shown mon. Switching tabs, picking another row, or opening
        /// or closing the panel clears it, so a stale confirmation never carries over.
        /// </summary>
        private FishMon _confirmRelease;
        /// <summary>
        /// Text being edited in the nickname field. DrawDetails reloads it whenever _renameTarget
        /// changes, and CommitRename writes the trimmed text back before the selection or tab moves
        /// away.
        /// </summary>
        private string _renameBuffer;
        private FishMon _renameTarget;
        /// <summary>
        /// Counts unscaled seconds while storage reports unsaved changes. Update saves once it
        /// passes 5 seconds and then zeroes it.
        /// </summary>
        private float _dirtyTimer;

        /// <summary>
        /// Detail pane page: 0 is Summary, 1 is Moves, 2 is Item. DrawDetails hands off to the move
        /// editor or item tab for 1 and 2.
        /// </summary>
        private int _detailTab;
        private Vector2 _moveScroll;
        /// <summary>
        /// Move slot picked in the editor, 0 to 3, or -1 for none. It is reset on every tab or
        /// selection change so a pick can't apply to a different FishMon.
        /// </summary>
        private int _moveSlot = -1;
        private bool _showingDex;
        /// <summary>
        /// Row picked in the Fishdex list, as an index into Fishdex.All. DrawDex clamps it every
        /// frame in case the list got shorter.
        /// </summary>
        private int _dexSel;
        /// <summary>
        /// Asks the preview for the drip look. DrawDexEntry honours it only when the entry has
        /// DripCaught, so the flag can stay set while browsing species that don't have it.
        /// </summary>
        private bool _dexDrip;
        /// <summary>
        /// With _dexBadges, replaces the species entry with the rewards or badges page. Clicking a
        /// list row or Back clears both.
        /// </summary>
        private bool _dexRewards;
        private bool _dexBadges;
        private Vector2 _dexScroll;
        private Vector2 _dexEntryScroll;
        private Vector2 _dexRewardScroll;
        private Vector2 _badgeScroll;
        private Vector2 _itemScroll;
        private bool _showingTrade;
        private Vector2 _tradeScroll;
        private Vector2 _tradeInviteScroll;

        /// <summary>
        /// The companion that is currently out, or null. SendOut and the evolution rebuild set it.
        /// Recall and a faint clear it. SendOut always recalls first, so only one exists at a time.
        /// </summary>
        public static Companion Active { get; private set; }
        // FishMon that fought the current boss, so they share its Exp at the end.
        public static readonly HashSet<FishMon> Participants = new HashSet<FishMon>();

        // ---------------------------------------------------------------- toasts & floaters
        private struct Toast { public string Text; public float Until; public Color Color; }
        /// <summary>
        /// World-anchored text. Start and Dur use scaled game time, so floaters stop rising and
        /// fading while time is frozen, unlike toasts, which use real time.
        /// </summary>
        private struct Floater {
            public Vector3 Pos;
            public string Text;
            public Color Color;
            public float Start;
            public float Dur;
        }
        /// <summary>
        /// Queue of on-screen messages, capped at 5 by ShowToast. DrawToasts stacks them in list
        /// order, so the newest is lowest on screen.
        /// </summary>
        private static readonly List<Toast> Toasts = new List<Toast>();
        /// <summary>
        /// Capped at 30 by AddFloat. Update drops entries once their duration has passed.
        /// </summary>
        private static readonly List<Floater> Floaters = new List<Floater>();

        /// <summary>
        /// Expiry uses unscaledTime, so a toast still runs out while the game's time scale is zero.
        /// Example: at unscaled time 100 with the default 4 s, Update removes it once the clock
        /// passes 104. A sixth toast evicts the oldest.
        /// </summary>
        public static void ShowToast(string text, Color? color = null, float seconds = 4f) {
            Toasts.Add(new Toast { Text = text, Until = Time.unscaledTime + seconds, Color = color ?? Color.white });
            if (Toasts.Count > 5) Toasts.RemoveAt(0);
        }
        /// <summary>
        /// The oldest floater is dropped when a 31st arrives, so a burst of damage numbers can't
        /// grow the list without limit.
        /// </summary>
        public static void AddFloat(Vector3 worldPos, string text, Color color, float seconds = 1.6f) {
            Floaters.Add(new Floater { Pos = worldPos, Text = text, Color = color, Start = Time.time, Dur = seconds });
            if (Floaters.Count > 30) Floaters.RemoveAt(0);
        }

        // ---------------------------------------------------------- exp
        // Scholar, a Lucky Egg and badge perks boost the Exp. Mentor passes 30% of it on to the
        // rest of the party.
        public static void GiveExp(FishMon mon, int exp, int[] evYield) {
            // The boost is the product of three factors: the Scholar rate if the mon has that
            // ability, the Lucky Egg rate if it holds one, and the badge Exp bonus. A mon with
            // neither ability nor egg still gets the badge factor.
            float mult = (mon.Has(Ability.Scholar) ? Abilities.ScholarExp : 1f) * (mon.Holds(HeldItem.LuckyEgg) ? Items.LuckyEggExp : 1f) * Badges.ExpBonus;
            // The float product goes through CarryExp, which returns the whole amount to grant.
            // This step is skipped when the multiplier is exactly 1 or there is no positive Exp,
            // so plain gains pass through untouched.
            if (mult != 1f && exp > 0) exp = mon.CarryExp(exp * mult);
            GrantExp(mon, exp, evYield);
            // Mentor sharing needs the ability, a positive boosted gain, and the giver to be in
            // the party. A Mentor in the Box gives nothing away.
            if (!mon.Has(Ability.Mentor) || exp <= 0 || !FishMonStorage.Party.Contains(mon)) return;
            // Loops over a copy of the party, so any change to the party list while Exp is granted
            // can't break the enumeration.
            foreach (FishMon m in new List<FishMon>(FishMonStorage.Party)) {
                // Skips the giver itself and fainted members. The next check also skips whoever is
                // out, unless that is the giver.
                if (m == mon || m.Fainted) continue;
                if (Active != null && Active.Mon == m) continue;
                // Each receiver gets the boosted gain times MentorShare, passed through its own
                // CarryExp. No EV yield is passed, so shared Exp never adds EVs.
                GrantExp(m, m.CarryExp(exp * Abilities.MentorShare), null);
            }
        }
        /// <summary>
        /// Applies a final Exp amount. GainExp returns any messages (such as level-ups), and each
        /// one becomes a toast.
        /// </summary>
        private static void GrantExp(FishMon mon, int exp, int[] evYield) {
            List<string> lines = mon.GainExp(exp, evYield);
            foreach (string line in lines) ShowToast(line, new Color(0.7f, 0.85f, 1f));
            // When something changed and this mon is the one out, the live companion reloads its
            // moves so a newly reached move set takes effect right away.
            if (lines.Count > 0 && Active != null && Active.Mon == mon) Active.RefreshMoves();
        }

        // ------------------------------------------------------------------ caught
        public static void OnCaught(FishMon mon, bool toParty) {
            // Rich-text prefix added only for shiny catches. It is also used to tint the whole
            // toast gold.
            string shiny = mon.Shiny ? "<color=#ffd84a>★ DRIP ★</color> " : "";
            // The IV total is shown out of 186, which is six stats at 31 each. IVPercent is
            // printed as a whole percentage.
            ShowToast("Gotcha! " + shiny + mon.SpeciesName + " was caught!  Lv. " + mon.Level +
                      "  |  IVs " + mon.IVTotal + "/186 (" + mon.IVPercent.ToString("P0") + ")  |  " +
                      Natures.All[mon.Nature].Name,
                      mon.Shiny ? new Color(1f, 0.85f, 0.3f) : new Color(0.6f, 1f, 0.7f), 6f);
            // A Caught count of exactly 1 is treated as the first catch of this species, which
            // triggers the new-entry toast. Later catches of the same species skip it.
            DexEntry info = Fishdex.Get(mon.SpeciesId);
            if (info != null && info.Caught == 1) {
                // The number is padded to three digits, so entry 7 prints as "#007". BaseSpecies
                // is used when present, otherwise SpeciesName.
                int number = Fishdex.Number(mon.SpeciesId);
                ShowToast("New Fishdex entry!  #" + number.ToString("000") + " " + (mon.BaseSpecies ?? mon.SpeciesName) +
                          "  (" + Fishdex.CaughtCount + "/" + Fishdex.Total + " caught)",
                          new Color(1f, 0.85f, 0.4f), 6f);
            }
            // toParty false means the party was full and the catch went to the Box. A party of
            // exactly one means this was the first FishMon, so the summon key is suggested.
            if (!toParty) ShowToast("Your party is full, so " + mon.SpeciesName + " was sent to the Box.", null, 5f);
            else if (FishMonStorage.Party.Count == 1)
                ShowToast("Press " + Plugin.KeyName(Plugin.SummonKey) + " to send " + mon.SpeciesName + " out!",
                          new Color(0.7f, 0.9f, 1f), 6f);

            // The FishMon that's out (or the first in the party) earns Exp for the catch.
            FishMon member = Active != null ? Active.Mon : FishMonStorage.Party.FirstOrDefault();
            // No catch Exp when nobody can receive it, or when the only candidate is the fish just
            // caught (the very first catch leads an otherwise empty party).
            if (member != null && member != mon) {
                // Gain is the average base stat times level over 14, times the Exp setting, with a
                // minimum of 1. Example: base stats summing to 300 at level 14 with multiplier 1
                // gives 300/6 × 14/14 = 50. The same fish at level 7 gives 25.
                int gain = Mathf.Max(1, Mathf.RoundToInt(mon.BaseStats.Sum() / 6f * mon.Level / 14f * Plugin.ExpMultiplier.Value));
                GiveExp(member, gain, null);
                FishMonStorage.Save();
            }
            // The sound is cosmetic, so any exception from it is swallowed and can't interrupt the
            // catch flow after the Exp is saved.
            try { AudioManager.PlayGlobalClip("Hitmarker", false, 1f, 0.1f, false); } catch { }
        }

        // ------------------------------------------------------------------ unity
        private void Awake() { Instance = this; }

        /// <summary>
        /// Subscribes instance handlers to static boss events. OnDestroy removes the same three, so
        /// a destroyed component is not called or kept alive by the events.
        /// </summary>
        private void Start() {
            BossManager.OnGlobalBossSpawn += OnBossSpawn;
            BossManager.OnGlobalBossDeath += OnBossDeath;
            BossManager.OnGlobalBossDespawn += OnBossDespawn;
        }

        // While one of our panels is up the game's own UI is switched off, so clicks land on the
        // panel. The EventSystem is disabled rather than destroyed, so the game gets it back afterwards.
        private static UnityEngine.EventSystems.EventSystem _mutedEvents;
        /// <summary>
        /// Called every frame from Update. When muting, it only records an EventSystem it disabled
        /// itself, so one that was already off is left alone and never switched on later.
        /// </summary>
        private static void MuteGameUi(bool mute) {
            if (mute) {
                UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
                // Remembering the exact object lets unmuting restore that one, even if
                // EventSystem.current changes meanwhile.
                if (es != null && es.enabled) { es.enabled = false; _mutedEvents = es; }
            } else if (_mutedEvents) { _mutedEvents.enabled = true; _mutedEvents = null; }
        }

        /// <summary>
        /// Unmutes first so a component destroyed while a panel is open doesn't leave the game's UI
        /// without input.
        /// </summary>
        private void OnDestroy() {
            MuteGameUi(false);
            BossManager.OnGlobalBossSpawn -= OnBossSpawn;
            BossManager.OnGlobalBossDeath -= OnBossDeath;
            BossManager.OnGlobalBossDespawn -= OnBossDespawn;
        }

        // --------------------------------------------------------------- boss fights
        private static Creature _fightBoss;

        // Clears first, so only this fight's fighters share its Exp.
        // If people have a team, suggests sending out their lead.
        private void OnBossSpawn() {
            // A new boss starts a new roster, so fighters from an earlier fight don't share this
            // one's Exp.
            Participants.Clear();
            // Remembered so OnBossDeath can still credit the kill if BossManager.Boss is already
            // null when the death event fires.
            _fightBoss = BossManager.Boss;
            // Badges get the spawn before any early return below, so badge tracking starts whether
            // or not a FishMon is out.
            Badges.OnBossSpawn(BossManager.Boss);
            // A boss that shows up near you has just been seen.
            if (BossManager.Boss) Fishdex.MarkSeen(BossManager.Boss);

            // When a companion is already out, the only message is that it is ready. The send-out
            // hints below are skipped.
            if (Active != null) {
                ShowToast("A boss appeared! " + Active.Mon.DisplayName + " is ready to fight!",
                          new Color(1f, 0.6f, 0.4f), 6f);
                return;
            }
            // With no companion out, suggests the lead. If the party has members but Lead is null
            // (ToggleSummon reads that as all of them fainted), no toast is shown here.
            FishMon lead = FishMonStorage.Lead;
            if (lead != null) {
                ShowToast("A boss appeared! Press " + Plugin.KeyName(Plugin.SummonKey) + " to send out " + lead.DisplayName + "!",
                          new Color(1f, 0.6f, 0.4f), 7f);
            } else if (FishMonStorage.Party.Count == 0) {
                ShowToast("A boss appeared! Hook fish with your rod and pick them up to build a FishMon team.",
                          new Color(1f, 0.6f, 0.4f), 7f);
            }
        }

        // Splits half the boss's Exp between everyone who fought and is still standing
        // (everyone who fought, if they all fainted).
        private void OnBossDeath() {
            // Falls back to the boss remembered at spawn, then clears that memory so a later death
            // event can't reuse it.
            Creature boss = BossManager.Boss != null ? BossManager.Boss : _fightBoss;
            _fightBoss = null;
            if (boss) Fishdex.RecordDefeat(boss);
            // Badge errors are logged and swallowed so the Exp handout below still runs.
            try { Badges.OnBossDefeated(boss, Participants); }
            catch (Exception e) { Plugin.Log.LogWarning("FishMon badges: " + e.Message); }
            // With no boss or nobody who fought, nothing is shared. The roster is still cleared
            // for the next fight.
            if (Participants.Count == 0 || boss == null) { Participants.Clear(); return; }

            // Supplies the boss's name, full Exp value and whether it is a main boss.
            BossMon bm = BossMon.From(boss);
            // Only fighters still standing share the Exp.
            List<FishMon> fighters = Participants.Where(p => !p.Fainted).ToList();
            // If every fighter fainted, they all share it instead, so a wipe that still kills the
            // boss isn't left with nothing.
            if (fighters.Count == 0) fighters = new List<FishMon>(Participants);
            // Half the boss's Exp is split evenly, with at least 1 each. Example: FullExp 600 with
            // 3 standing fighters gives 600 × 0.5 / 3 = 100. FullExp 10 split 7 ways gives 0.71,
            // which rounds to 1.
            int share = Mathf.Max(1, Mathf.RoundToInt(bm.FullExp * 0.5f / fighters.Count));
            // Six-entry EV yields in stat order. A main boss gives 8 points in total, any other
            // boss 4.
            int[] evYield = bm.IsMain ? new[] { 1, 2, 1, 2, 1, 1 } : new[] { 0, 1, 1, 1, 1, 0 };

            ShowToast(bm.Name + " was defeated!", new Color(1f, 0.85f, 0.4f), 5f);
            foreach (FishMon f in fighters) {
                // The defeat count goes up before Exp, so it is recorded even if GiveExp triggers
                // level-ups.
                f.BossesDefeated++;
                ShowToast(f.DisplayName + " gained " + share + " Exp. Points!", new Color(0.7f, 0.85f, 1f));
                // The toast above shows the raw share. GiveExp then applies Scholar, Lucky Egg and
                // badge boosts and any Mentor handout, so the amount actually gained can be
                // larger.
                GiveExp(f, share, evYield);
            }
            // Cleared after the handout so the roster can't be credited twice.
            Participants.Clear();
            FishMonStorage.Save();
        }

        /// <summary>
        /// A boss that leaves without dying gives no Exp. The roster and remembered boss are
        /// dropped and Badges is told the fight is over.
        /// </summary>
        private void OnBossDespawn() {
            Participants.Clear();
            _fightBoss = null;
            Badges.OnBossGone();
            FishMonStorage.Save();
        }

        // --------------------------------------------------------------- commands
        private static void SendOut(FishMon mon) {
            // Needs a local player to place the companion. A null mon or player does nothing.
            Player p = Player.LocalPlayer;
            if (p == null || mon == null) return;
            // Recalls any companion already out, without a toast, so only one is ever spawned.
            Recall(false);
            // Spawn point is 2 units in front of the player.
            Vector3 pos = Companion.PlayerPos(p) + Companion.PlayerForward(p) * 2f;
            // Catch up on an evolution it earned while it wasn't out.
            List<string> lines = new List<string>();
            // Applies an evolution the mon qualified for while it was in the party but not out.
            // Any messages are collected into lines.
            bool evolved = mon.TryEvolve(lines);
            // Cleared because the companion spawned next already has the new form. Without this,
            // Update would see the flag and rebuild it again straight away.
            mon.JustEvolved = false;
            Active = Companion.Spawn(mon, pos);
            ShowToast("Go! " + mon.DisplayName + "!", new Color(0.6f, 0.85f, 1f), 3f);
            // Evolution messages are queued after the "Go!" toast so they read in order. The save
            // stores the new form.
            if (evolved) {
                foreach (string line in lines) ShowToast(line, new Color(1f, 0.9f, 0.5f), 5f);
                Fx.Evolve(Active.transform.position, TypeChart.ColorOf(mon.Type1));
                FishMonStorage.Save();
            }
        }

        // Swaps the companion for a fresh one built from the evolved mon, keeping its orders.
        private static void RebuildActiveAfterEvolution() {
            // Relies on Active being non-null, which the only caller checks first.
            Companion old = Active; FishMon mon = old.Mon;
            mon.JustEvolved = false;
            // The new body is spawned at the old one's spot before the old one goes away, so the
            // orders can still be copied from it.
            Companion fresh = Companion.Spawn(mon, old.transform.position);
            // Keeps stay, follow and attack orders across the rebuild, so evolving mid-fight
            // doesn't reset what the player told it to do.
            fresh.CopyOrdersFrom(old);
            old.Despawn(false);
            Active = fresh;
            Fx.Evolve(fresh.transform.position, TypeChart.ColorOf(mon.Type1));
            FishMonStorage.Save();
        }

        // Attack works on whatever you're looking at, not on whatever happens to be near.
        private void CommandAttack(Player player) {
            // Without a companion out there is nothing to command, so it only hints at the summon
            // key.
            if (Active == null) { ShowToast("Send out a FishMon first (" + Plugin.KeyName(Plugin.SummonKey) + ").", null, 4f); return; }
            // Picks the creature nearest the crosshair, not the nearest to the player or
            // companion.
            Creature target = CreatureUnderCrosshair(player);
            if (target != null) {
                Active.OrderAttack(target);
                ShowToast(Active.Mon.DisplayName + ", attack the " + Species.SafeName(target) + "!", new Color(1f, 0.7f, 0.5f), 2.5f);
                // The ping goes at the rigidbody's centre of mass when there is one, otherwise at
                // the transform.
                Fx.Ping(target.Rig != null ? target.Rig.worldCenterOfMass : target.transform.position, new Color(1f, 0.35f, 0.3f));
            } else {
                Active.OrderFollow(); // pointing at nothing recalls it, like "come here"
                ShowToast(Active.Mon.DisplayName + ", come back!", new Color(0.6f, 0.85f, 1f), 2.5f);
            }
        }

        private void CommandStayToggle() {
            if (Active == null) { ShowToast("Send out a FishMon first (" + Plugin.KeyName(Plugin.SummonKey) + ").", null, 4f); return; }
            // Toggles between staying and following based on the companion's current state.
            if (Active.Staying) {
                Active.OrderFollow();
                ShowToast(Active.Mon.DisplayName + ", follow me!", new Color(0.6f, 0.85f, 1f), 2.5f);
            } else {
                Active.OrderStay();
                ShowToast(Active.Mon.DisplayName + ", stay! (it'll only fight what you point at with " + Plugin.KeyName(Plugin.AttackKey) + ")",
                          new Color(0.6f, 0.85f, 1f), 3.5f);
            }
        }

        // The living creature closest to the middle of the view, within 100 m and not hidden behind
        // the level. Bosses get a wider margin so they're easy to point at.
        private static Creature CreatureUnderCrosshair(Player player) {
            // Prefers the player's own camera and falls back to the main camera. With neither
            // there is nothing to aim with.
            Camera cam = player.CurCam != null ? player.CurCam : Camera.main;
            if (cam == null) return null;
            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            Creature best = null;
            float bestScore = float.MaxValue;
            // Only creatures the item manager tracks are candidates, and the whole collection is
            // scanned on each key press.
            foreach (Item it in ItemManager.Items.Values) {
                Creature c = it != null ? it.Creature : null;
                // Skips missing, dead or despawning creatures and any that have a Holder.
                if (c == null || c.IsDead || c.IsDestroying || c.Holder != null) continue;
                Vector3 at = c.Rig != null ? c.Rig.worldCenterOfMass : c.transform.position;
                Vector3 to = at - eye;
                float dist = to.magnitude;
                // Keeps targets between 0.5 and 100 units away and in front of the camera. The dot
                // product is zero or less for anything beside or behind.
                if (dist > 100f || dist < 0.5f || Vector3.Dot(to, fwd) <= 0f) continue;
                // The camera forward is unit length, so this cross product's length is the
                // target's perpendicular distance from the view ray.
                float off = Vector3.Cross(fwd, to).magnitude;
                // Allowed miss distance grows with range: 1.8 at 10 units and 4.2 at 50. Bosses
                // add 4 more, so a boss at 50 units counts within 8.2.
                float reach = 1.2f + dist * 0.06f;
                if (c.BossType != BossType.None) reach += 4f;
                if (off > reach) continue;
                RaycastHit hit;
                // A level hit more than 1.5 units short of the target means a wall is in the way.
                // Hits closer than that, such as the ground the creature stands on, don't hide it.
                if (Physics.Linecast(eye, at, out hit, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) && hit.distance < dist - 1.5f) continue;
                // Lower is better: how far off-centre relative to the allowance, plus a small
                // distance term. Example: 0.5 off at 20 units scores 0.5/2.4 + 0.04 ≈ 0.25. 0.3
                // off at 60 units scores 0.3/4.8 + 0.12 ≈ 0.18, so the farther but more centred
                // one wins.
                float score = off / reach + dist * 0.002f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Compared against squared distance in ScanNearbyForDex, so the threshold there is 225.
        /// </summary>
        private const float SeenRange = 15f;
        private float _seenScanTimer;
        // The game's own keyboard bindings, key name to action name.
        private static Dictionary<string, string> _gameKeys;
        /// <summary>
        /// Built once and cached. If reading the input actions throws, the cache stays null, so the
        /// next call tries again. Whatever was collected before the error is still returned.
        /// </summary>
        private static Dictionary<string, string> GameKeys() {
            if (_gameKeys != null) return _gameKeys;
            Dictionary<string, string> map = new Dictionary<string, string>();
            // The game's input asset may be missing or unusual, so any failure is logged rather
            // than thrown into Update or the menu.
            try {
                UnityEngine.InputSystem.PlayerInput input = GameInfo.Input;
                if (input != null && input.actions != null) {
                    foreach (UnityEngine.InputSystem.InputAction action in input.actions)
                        foreach (UnityEngine.InputSystem.InputBinding binding in action.bindings) {
                            // effectivePath includes any rebinding the player made in the game's
                            // settings, not just the default path.
                            string path = binding.effectivePath;
                            if (string.IsNullOrEmpty(path)) continue;
                            const string prefix = "<Keyboard>/";
                            // Combinations like shift+p don't start with it, so they never match.
                            if (!path.StartsWith(prefix)) continue;
                            // The device prefix is stripped and the rest lowercased, so
                            // "<Keyboard>/space" becomes "space", which lines up with
                            // KeyCode.Space.ToString() lowercased.
                            string key = path.Substring(prefix.Length).ToLowerInvariant();
                            // When several actions share a key, the first action read keeps the
                            // entry.
                            if (!map.ContainsKey(key)) map[key] = action.name;
                        }
                }
                // Cached only after a full read, so a failed read is not remembered.
                _gameKeys = map;
            } catch (Exception e) {
                Plugin.Log.LogInfo("Couldn't read the game's key bindings: " + e.Message);
            }
            return map;
        }
        /// <summary>
        /// Clears the cache so the next lookup re-reads the game's bindings. SetModMenu calls it
        /// when the menu opens, so rebinding in the game's settings shows up there.
        /// </summary>
        public static void RefreshGameKeys() { _gameKeys = null; }

        // The name of the ordinary game action an unmodified key is bound to, if any.
        public static string GameActionFor(KeyCode k) {
            // An unbound FishMon key can't clash with anything.
            if (k == KeyCode.None) return null;
            string name;
            // Looks up the enum name, lowercased, in the cached map. A key name that doesn't
            // appear in the map yields null, meaning no clash.
            return GameKeys().TryGetValue(k.ToString().ToLowerInvariant(), out name) ? name : null;
        }

        // The game's bindings and ours come from different places and nothing checked whether
        // they landed on the same key. Telling you beats silently doing two things at once.
        private void CheckKeyConflicts() {
            // Set before the loop, so the check runs only once even if it finds several clashes.
            _checkedKeys = true;
            // Each FishMon key binding is checked, and every clash gets its own log line and
            // toast.
            foreach (ConfigEntry<KeyCode> entry in Plugin.KeyBindings) {
                string action = GameActionFor(entry.Value);
                if (action == null) continue;
                String msg = "FishMon key " + Plugin.KeyName(entry) + " (" + entry.Definition.Key +
                             ") is also the game's '" + action + "' key. You can change it in the" +
                             " FishMon Mod Menu (" + Plugin.KeyName(Plugin.ModMenuKey) + ") → Controls.";
                Plugin.Log.LogWarning(msg);
                ShowToast(msg, new Color(1f, 0.8f, 0.4f), 8f);
            }
        }

        /// <summary>
        /// Despawns the companion that is out, clears Active and saves. message adds a "come back"
        /// toast for player-initiated recalls.
        /// </summary>
        private static void Recall(bool message) {
            if (Active == null) { Active = null; return; }
            if (message) ShowToast(Active.Mon.DisplayName + ", come back!", null, 2.5f);
            Active.Despawn(true);
            Active = null;
            FishMonStorage.Save();
        }

        // Sending out or swapping isn't allowed while a battle is on.
        private static bool BlockedByBattle() {
            // Blocks only while a battle is busy and a companion is out. With nothing out, sending
            // out is still allowed during a battle.
            if (!Battle.Busy || Active == null) return false;
            ShowToast(Active.Mon.DisplayName + " is in a battle! To give up, open the party menu " +
                      "(" + Plugin.KeyName(Plugin.PartyKey) + ") → Players → Forfeit.",
                      new Color(1f, 0.7f, 0.5f), 4f);
            return true;
        }
        private void ToggleSummon() {
            // Checked first, so a companion can't be recalled or swapped out of a running battle.
            if (BlockedByBattle()) return;
            if (Active != null) { Recall(true); return; }
            FishMon lead = FishMonStorage.Lead;
            // With no lead, the toast tells an empty party apart from a party where nothing can
            // fight.
            if (lead == null) {
                string why = FishMonStorage.Party.Count == 0
                    ? "You don't have any FishMon! Hook a fish with your rod, then pick it up (E) to catch it."
                    : "All your FishMon have fainted! Revive them in the party menu (" + Plugin.KeyName(Plugin.PartyKey) + ").";
                ShowToast(why, Bad, 4f);
                return;
            }
            SendOut(lead);
        }

        private void SwapNext() {
            List<FishMon> party = FishMonStorage.Party;
            if (party.Count == 0 || BlockedByBattle()) return;
            // Index of the companion that is out, or -1 when none is, so the search starts at the
            // first party member.
            int current = Active != null ? party.IndexOf(Active.Mon) : -1;
            for (int i = 1; i <= party.Count; i++) {
                // Walks the party circularly starting after the current one. Example: three
                // members with index 2 out tries 0, then 1, then 2 (skipped because it is out).
                FishMon next = party[((current + i) % party.Count + party.Count) % party.Count];
                if (next.Fainted) continue;
                // Prevents sending out the same companion again. That would only recall and
                // respawn it.
                if (Active != null && next == Active.Mon) continue;
                SendOut(next);
                return;
            }
            // Reached when every other member has fainted or the party holds only the one that is
            // out.
            ShowToast("No other FishMon can fight right now.", null, 4f);
        }

        // A FishMon leaving in a trade: call it back and drop it from the party menu first.
        public static void ReleaseForTrade(FishMon m) {
            // Recalls without a toast before the mon leaves, so no companion stays in the world
            // for a FishMon the player no longer owns.
            if (Active != null && Active.Mon == m) Recall(false);
            if (Instance != null && Instance._selected == m) Instance._selected = null;
            // Leaves storage only after it has been recalled and cleared from the panel selection.
            FishMonStorage.Release(m);
        }

        // The companion that's out, sending out the lead if nobody is.
        public static Companion EnsureOut() {
            // Returns the existing companion when one is out. Otherwise it tries the lead, and
            // still returns null if there is no lead or no local player.
            if (Active != null) return Active;
            FishMon lead = FishMonStorage.Lead;
            if (lead != null && Player.LocalPlayer != null) SendOut(lead);
            return Active;
        }

        public static void OnCompanionFainted(Companion c) {
            // A companion fainting in a player battle ends that battle as a loss. None of the
            // usual faint handling below runs.
            if (Battle.Owns(c)) { Battle.Lose(); return; }

            FishMon m = c.Mon;
            // Sets HP to zero and clears status so the stored FishMon is fainted whether or not
            // the body reported it.
            m.CurrentHp = 0;
            m.Status.Clear();
            ShowToast(m.DisplayName + " fainted! It needs a Revive (" + Plugin.KeyName(Plugin.PartyKey) + " menu) before it can fight again.",
                      new Color(1f, 0.5f, 0.5f), 5f);
            // Clears Active only if this was the one out, before despawning, so nothing can
            // command a despawned body.
            if (Active == c) Active = null;
            c.Despawn(true);
            FishMonStorage.Save();
            // Auto send-out is delayed 1.5 s via _autoSendAt, which Update checks. It needs
            // Instance because that field belongs to the component.
            if (Plugin.AutoSendNext.Value && FishMonStorage.Lead != null && Instance != null) Instance._autoSendAt = Time.time + 1.5f;
            else if (FishMonStorage.Lead == null) ShowToast("You have no FishMon left that can fight! Revive them in the party menu (" + Plugin.KeyName(Plugin.PartyKey) + ").",
                                                            new Color(1f, 0.5f, 0.5f), 6f);
        }

        /// <summary>
        /// Order matters: the world save is settled, keys are read, panels are closed if gameplay
        /// stopped, evolutions and recalls are handled, subsystems tick, and finally saving, UI
        /// muting, the cursor and message expiry are updated.
        /// </summary>
        private void Update() {
            Player player = Player.LocalPlayer;
            // Keys only work in-game, not while in menus.
            bool gameplay = player != null && !MainMenuManager.IsInMenu;

            // Runs before the key handling so that a world prompt raised this frame already blocks
            // the hotkeys below.
            UpdateWorldSave(gameplay);

            // While a key is being rebound, that input belongs to the rebind, so no FishMon hotkey
            // fires.
            if (ModMenu.Listening) {
                ModMenu.TickRebind();
            } else if (gameplay && WorldPrompt == null && !PauseManager.IsPaused && !ChatManager.IsTyping) {
                // The mod menu key takes priority over the party key when both go down on the same
                // frame.
                if (Input.GetKeyDown(Plugin.ModMenuKey.Value)) SetModMenu(!ModMenu.Open);
                else if (Input.GetKeyDown(Plugin.PartyKey.Value)) {
                    // The party panel and mod menu don't show together: opening the party closes
                    // the mod menu.
                    if (ModMenu.Open) SetModMenu(false);
                    SetPartyOpen(!PartyOpen);
                }

                // Summon and swap work even with a panel open, so the party screen can be used
                // while managing who is out.
                if (Input.GetKeyDown(Plugin.SummonKey.Value)) ToggleSummon();
                if (Input.GetKeyDown(Plugin.SwapKey.Value)) SwapNext();
                // Attack and stay need a clear view, so they only work with no panel or prompt
                // open.
                if (!UIOpen && Input.GetKeyDown(Plugin.AttackKey.Value)) CommandAttack(player);
                if (!UIOpen && Input.GetKeyDown(Plugin.StayKey.Value)) CommandStayToggle();

                // Escape closes the top-most panel first, the mod menu before the party panel.
                if (Input.GetKeyDown(KeyCode.Escape)) {
                    if (ModMenu.Open) SetModMenu(false);
                    else if (PartyOpen) SetPartyOpen(false);
                }
            }

            // Dropping out of the game shuts the panels and calls the FishMon back.
            if (!gameplay) {
                // Leaving gameplay (main menu or no local player) closes the panels through their
                // setters, so the mouse state is restored too.
                if (ModMenu.Open) SetModMenu(false);
                if (PartyOpen) SetPartyOpen(false);
                if (Active != null) Recall(false);
            }

            // The model preview ticks every frame, in menus too.
            ModelPreview.Tick();
            // Done on the first gameplay frame, when the game's input actions can be read.
            if (gameplay && !_checkedKeys) CheckKeyConflicts();

            // Evolving changes how it looks, so the one that's out gets rebuilt.
            if (Active != null && Active.Mon.JustEvolved) RebuildActiveAfterEvolution();
            // Only the companion that is out needs rebuilding. Other party members' evolution
            // flags are dropped because SendOut handles any evolution when they come out.
            foreach (FishMon queued in FishMonStorage.Party) {
                if (queued.JustEvolved && (Active == null || Active.Mon != queued)) queued.JustEvolved = false;
            }

            // Called back once it's left the party, fainted, or its player died.
            if (Active != null && (!FishMonStorage.Party.Contains(Active.Mon) || Active.Mon.Fainted ||
                (player != null && player.Dying.IsDead))) {
                // Recalls the companion once its FishMon has left the party, has fainted, or the
                // player is dead.
                Recall(false);
            }

            // One-shot timer set after a faint. It is cleared before acting, so it fires at most
            // once.
            if (_autoSendAt > 0f && Time.time >= _autoSendAt) {
                // The send-out below is skipped, and not retried, if something is already out, the
                // player left gameplay, or nothing can fight.
                _autoSendAt = -1f;
                if (Active == null && gameplay && FishMonStorage.Lead != null) SendOut(FishMonStorage.Lead);
            }

            Regenerate();
            if (gameplay) ScanNearbyForDex(player);

            // Each subsystem tick has its own try, so one failing system can't stop the others or
            // the rest of Update.
            try { Statuses.TickFoes(); } catch (Exception e) { Plugin.Log.LogWarning("FishMon status tick: " + e.Message); }
            try { Trade.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("FishMon trade: " + e.Message); }
            try { Battle.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("FishMon battle: " + e.Message); }
            // Only this tick is limited to gameplay. The others also run in menus.
            if (gameplay) { try { Prank.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("FishMon prank: " + e.Message); } }
            try { Net.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("FishMon sync: " + e.Message); }

            // Saves about 5 real seconds after storage is marked dirty. The timer only grows while
            // dirty, and any time left over from an earlier period carries into the next one.
            if (FishMonStorage.Dirty) {
                _dirtyTimer += Time.unscaledDeltaTime;
                // Zeroed before saving. Once the save clears the dirty mark, the timer stops
                // counting.
                if (_dirtyTimer > 5f) { _dirtyTimer = 0f; FishMonStorage.Save(); }
            }

            // The game's UI is muted only while a FishMon panel or prompt is up and the game isn't
            // paused, so the pause menu keeps its own clicks.
            MuteGameUi(UIOpen && !PauseManager.IsPaused);

            // The game locks the cursor for mouse-look, so it's held free while a panel is open.
            if (UIOpen && Cursor.lockState != CursorLockMode.None) {
                // Forced every frame while a panel is open because the game may re-lock the cursor
                // for mouse-look.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // Toasts expire on real time and floaters on game time, matching how each was stamped.
            Toasts.RemoveAll(t => t.Until < Time.unscaledTime);
            Floaters.RemoveAll(f => Time.time - f.Start > f.Dur);
        }

        // ----------------------------------------------------------- world saves
        // The name of the world you're currently the host of, or null when you aren't.
        private static string HostedWorld() {
            // Only the host has a world choice. Clients always use the shared save.
            if (!Net.IsHost) return null;
            // Any failure reading the current server save counts as no hosted world.
            try { return SaveManager.CurServerSave?.Name; } catch { return null; }
        }

        // Picks the FishMon save for the world being hosted, asking the first time.
        private void UpdateWorldSave(bool inGame) {
            // Outside gameplay nothing is hosted, so the shared save comes back.
            string hosted = inGame ? HostedWorld() : null;

            // Not hosting clears any pending prompt and switches back to the shared save, shown by
            // a null world.
            if (hosted == null) {
                if (WorldPrompt != null) SetWorldPrompt(null);
                // Switched only when the current save differs, so calling this every frame costs
                // nothing once it is settled.
                if (FishMonStorage.CurrentWorld != null) SwitchSave(null);
                return;
            }

            bool own;
            // A stored choice is applied straight away with no prompt. own picks the world's own
            // save, otherwise the shared one.
            if (FishMonStorage.HasChoice(hosted, out own)) {
                string wanted = own ? hosted : null;
                if (FishMonStorage.CurrentWorld != wanted) SwitchSave(wanted);
                return;
            }

            // First time hosting this world: ask which FishMon it should use.
            if (WorldPrompt != hosted) {
                // The prompt is raised once per world, since WorldPrompt then equals hosted. The
                // companion is recalled because the save it belongs to may be about to change.
                Recall(false);
                SetWorldPrompt(hosted);
            }
        }

        private void SetWorldPrompt(string world) {
            // Records UIOpen before the change so the mouse is only toggled when the combined
            // panel state actually flips. SetPartyOpen and SetModMenu do the same.
            bool before = UIOpen;
            WorldPrompt = world;
            // Toggling the mouse is best-effort, and a failure there doesn't stop the prompt state
            // from changing.
            if (UIOpen != before) { try { PlayerCamera.ToggleMouse(UIOpen); } catch { } }
        }

        /// <summary>
        /// Clears every link to the current save before UseSave loads another: a trade or battle in
        /// progress, the companion out, the boss roster and the panel selection.
        /// </summary>
        private void SwitchSave(string world) {
            Trade.Abort();
            Battle.Abort();
            Recall(false);
            Participants.Clear();
            _selected = null;
            // Storage switches last, after everything that referenced old FishMon has been let go.
            FishMonStorage.UseSave(world);
        }

        /// <summary>
        /// Stores the choice first, so the next UpdateWorldSave finds it and sees the save already
        /// matches instead of prompting again.
        /// </summary>
        private void ChooseWorld(bool ownSave) {
            string world = WorldPrompt;
            if (world == null) return;
            // Saved per world so the prompt is not shown again for it.
            FishMonStorage.SetChoice(world, ownSave);
            SetWorldPrompt(null);
            // true gives the world its own save, false keeps the shared one.
            SwitchSave(ownSave ? world : null);
            ShowToast(ownSave
                ? "\"" + world + "\" has its own FishMon now. Hook a fish and pick it up to catch your first one!"
                : "Your FishMon came with you!", new Color(0.6f, 1f, 0.7f), 6f);
        }

        private void DrawWorldPrompt() {
            // The prompt is 560 by 260 units, centred on the virtual screen.
            Rect r = new Rect(VW / 2f - 280f, VH / 2f - 130f, 560f, 260f);
            Styles.Window(r, 60);
            GUI.Label(new Rect(r.x + 24f, r.y + 18f, r.width - 48f, 34f), "New world!", Styles.Title);
            GUI.Label(new Rect(r.x + 24f, r.y + 60f, r.width - 48f, 100f),
                "This is your first time in \"" + WorldPrompt + "\" with FishMon. Do you want to bring " +
                "the FishMon you already have, or start fresh with an empty party, Box and Fishdex just " +
                "for this world?\n\n<size=13>Only asked once per world.</size>", Styles.BodyWrap);
            // "Bring my FishMon" keeps the shared save. "Start fresh" gives this world its own.
            if (GUI.Button(new Rect(r.x + 24f, r.yMax - 70f, 244f, 46f), "Bring my FishMon", Styles.Button)) ChooseWorld(false);
            if (GUI.Button(new Rect(r.xMax - 268f, r.yMax - 70f, 244f, 46f), "Start fresh", Styles.Button)) ChooseWorld(true);
        }

        /// <summary>
        /// Does nothing if already in the requested state, so the side effects below happen only on
        /// a real change.
        /// </summary>
        private void SetPartyOpen(bool open) {
            if (PartyOpen == open) return;
            bool before = UIOpen;
            PartyOpen = open;
            // Drops any half-finished release confirmation whenever the panel opens or closes.
            _confirmRelease = null;
            // Writes any pending nickname edit before the panel closes.
            CommitRename();
            // Opening with nothing selected picks the first party member, or nothing if the party
            // is empty.
            if (open && _selected == null) _selected = FishMonStorage.Party.FirstOrDefault();
            // The mouse is toggled only when UIOpen flips. Opening the party while the mod menu is
            // already up leaves the mouse alone.
            if (UIOpen != before) { try { PlayerCamera.ToggleMouse(UIOpen); } catch { } }
        }

        private void SetModMenu(bool open) {
            if (ModMenu.Open == open) return;
            bool before = UIOpen;
            ModMenu.Open = open;
            // Re-reads the game's bindings so the menu's conflict checks see any change made in
            // the game's own settings.
            if (open) RefreshGameKeys();
            else {
                // Closing cancels any unfinished rebind and saves both the lobby settings and
                // FishMon storage.
                ModMenu.CancelRebind();
                LobbySettings.SaveConfig();
                FishMonStorage.Save(); // so a manual-only switch change takes effect now
            }
            if (UIOpen != before) { try { PlayerCamera.ToggleMouse(UIOpen); } catch { } }
        }

        // -------------------------------------------------------------------- fishdex

        // Getting within 15 m of a creature marks it seen in the Fishdex.
        // Checked once a second rather than every frame.
        private void ScanNearbyForDex(Player player) {
            // Counts down in scaled time and rescans about once per second. At 60 fps that is one
            // scan in roughly sixty frames.
            _seenScanTimer -= Time.deltaTime;
            if (_seenScanTimer > 0f) return;
            _seenScanTimer = 1f;
            try {
                // Also guards the loop below: any failure is swallowed so the scan can't break
                // Update.
                if (Fishdex.All.Count == 0) return; // nothing to track yet
                Vector3 me = Companion.PlayerPos(player);
                foreach (Item it in ItemManager.Items.Values) {
                    Creature c = it != null ? it.Creature : null;
                    if (c == null || c.ExcludeFromJournal) continue;
                    DexEntry e = Fishdex.Get(c.ID);
                    // Creatures already seen are skipped, so MarkSeen runs only for new ones.
                    if (e != null && e.Seen) continue; // already counted
                    Vector3 at = c.Rig != null ? c.Rig.worldCenterOfMass : c.transform.position;
                    // Squared distances avoid a square root: within 15 units means under 225.
                    if ((at - me).sqrMagnitude < SeenRange * SeenRange) Fishdex.MarkSeen(c);
                }
            } catch { }
        }

        // -------------------------------------------------------------------- health

        // Accumulates as a float so low-HP fish still regain a little each minute, instead of always rounding down to nothing.
        private void Regenerate() {
            // A rate of zero or less turns regeneration off completely.
            float pct = Plugin.RegenPercentPerMinute.Value;
            if (pct <= 0f) return;
            float dt = Time.unscaledDeltaTime;
            // FishMon in the party and in the Box both heal, not just the one that is out.
            foreach (FishMon m in FishMonStorage.Party.Concat(FishMonStorage.Box)) {
                if (m.Fainted || m.CurrentHp >= m.MaxHp) continue;
                if (Active != null && Active.Mon == m && Active.Engaged) continue; // fighting isn't resting
                // Adds MaxHp × rate / 100 / 60 per real second. Example: MaxHp 60 at 10 per minute
                // is 0.1 HP per second, so the carry reaches 1 after about 10 s. Real time is
                // used, so healing goes on while game time is frozen.
                m.RegenCarry += m.MaxHp * pct / 100f / 60f * dt;
                if (m.RegenCarry >= 1f) {
                    // Moves only whole points into CurrentHp and keeps the fraction in the carry
                    // for next time.
                    int whole = Mathf.FloorToInt(m.RegenCarry);
                    m.RegenCarry -= whole;
                    // Capped at MaxHp, so a large carry can't overheal.
                    m.CurrentHp = Mathf.Min(m.MaxHp, m.CurrentHp + whole);
                    _regenDirty = true;
                }
            }
            // Saved lazily rather than every time, so a long session isn't a constant stream of writes.
            _regenSaveTimer += dt;
            // Saves regen gains at most every 30 s. The timer keeps running when nothing heals, so
            // the first heal after a long quiet spell is saved on the next frame.
            if (_regenDirty && _regenSaveTimer > 30f) { _regenSaveTimer = 0f; _regenDirty = false; FishMonStorage.Save(); }
        }
        private float _regenSaveTimer;
        private bool _regenDirty;

        /// <summary>
        /// Saves FishMon storage and lobby settings on quit so changes not yet saved by the timers
        /// are kept.
        /// </summary>
        private void OnApplicationQuit() { FishMonStorage.Save(); LobbySettings.SaveConfig(); }

        // -------------------------------------------------------------------- ui
        private float _scale = 1f;
        /// <summary>
        /// -1 means no send-out is pending. A positive value is the game time at which Update sends
        /// out the lead.
        /// </summary>
        private float _autoSendAt = -1f; // delayed faint switch, so the knockout text is read first

        /// <summary>
        /// Width in virtual GUI units. Example: 2560×1440 gives a scale of 1.333, so the width is
        /// 1920. The 0.6 floor means 800×600 uses 0.6, for 1333 by 1000 units.
        /// </summary>
        private float VW { get { return Screen.width / _scale; } }
        private float VH { get { return Screen.height / _scale; } }

        private void OnGUI() {
            Styles.Init();
            // Scale is set so 1080 screen pixels map to 1080 units, never below 0.6, so layouts
            // are authored for a 1080-high screen.
            _scale = Mathf.Max(0.6f, Screen.height / 1080f);
            // Every GUI call after this is in virtual units and is scaled to the screen by the
            // matrix.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));

            // In menus or while paused, only toasts are drawn, so messages from loading or saving
            // still show.
            if (Player.LocalPlayer != null && !MainMenuManager.IsInMenu && !PauseManager.IsPaused) {
                DrawWorldText();
                // Only one main panel is drawn: the world prompt, then the mod menu, then the
                // party panel, then the HUD.
                if (WorldPrompt != null) DrawWorldPrompt();
                else if (ModMenu.Open) ModMenu.Draw(VW, VH, () => SetModMenu(false));
                else if (PartyOpen) DrawParty();
                else DrawHud();
                // The battle overlay is left out when any panel is open, so it doesn't cover the
                // party or settings screens.
                if (WorldPrompt == null && !ModMenu.Open && !PartyOpen) DrawBattleHud();
            }

            // Toasts draw last, on top of any panel, and the matrix goes back to identity for
            // anything drawn later.
            DrawToasts();
            GUI.matrix = Matrix4x4.identity;
        }

        // ------------------------------------------------------------ floating world text
        private Camera Cam {
            // Same preference as the crosshair search: the player's camera first, then the main
            // camera.
            get {
                Player p = Player.LocalPlayer;
                return p != null && p.CurCam != null ? p.CurCam : Camera.main;
            }
        }

        // GUI space position of a world point, or false when it's behind the camera.
        private bool ToGui(Camera cam, Vector3 world, out Vector2 gui) {
            // Returns false for points behind or almost on the camera (depth 0.1 or less), so
            // labels don't appear mirrored.
            gui = default(Vector2);
            Vector3 sp = cam.WorldToScreenPoint(world);
            if (sp.z <= 0.1f) return false;
            // Screen y counts up from the bottom and GUI y counts down from the top, hence the
            // flip. Dividing by the scale gives virtual units.
            gui = new Vector2(sp.x / _scale, (Screen.height - sp.y) / _scale);
            return true;
        }

        private void DrawWorldText() {
            Camera cam = Cam;
            if (cam == null) return;

            // Active member over its head: a plate with its name, level, status and HP bar.
            if (Active != null) {
                FishMon mon = Active.Mon;
                // Anchors the plate half a unit above the companion's top, using its half height.
                Vector3 over = Active.transform.position + Vector3.up * (Active.HalfHeight + 0.5f);
                // The plate only shows within 60 units, so it doesn't clutter the view from far
                // off.
                if (Vector3.Distance(cam.transform.position, over) < 60f && ToGui(cam, over, out Vector2 pos)) {
                    Rect box = new Rect(pos.x - 80f, pos.y - 34f, 160f, 34f);
                    Styles.Fill(box, new Color(0f, 0f, 0f, 0.55f));
                    string shiny = mon.Shiny ? "<color=#ffd84a>★</color>" : "";
                    GUI.Label(new Rect(box.x + 6f, box.y + 1f, box.width - 12f, 18f),
                              shiny + mon.DisplayName + "  <size=12>Lv." + mon.Level + Statuses.RichTag(mon.Status) + "</size>", Styles.Plate);
                    // The bar fill is current HP over max HP.
                    Styles.HpBar(new Rect(box.x + 6f, box.y + 22f, box.width - 12f, 7f), (float)mon.CurrentHp / mon.MaxHp);
                }

                // A bobbing marker over whatever it was ordered to attack.
                Creature aim = Active.OrderedTarget;
                // The marker stays only while the ordered target is alive.
                if (aim != null && !aim.IsDead) {
                    Vector3 pt = (aim.Rig != null ? aim.Rig.worldCenterOfMass : aim.transform.position) + Vector3.up * 1.2f;
                    if (ToGui(cam, pt, out Vector2 p)) {
                        // Bobs 4 units up and down about once a second (6 radians per second).
                        float bob = Mathf.Sin(Time.time * 6f) * 4f;
                        // GUI.color is global, so it is saved and restored around the tinted
                        // label. The same pattern repeats below.
                        Color was = GUI.color;
                        GUI.color = new Color(1f, 0.35f, 0.3f);
                        GUI.Label(new Rect(p.x - 60f, p.y - 40f + bob, 120f, 40f), "▼\n<size=12>TARGET</size>", Styles.Plate);
                        GUI.color = was;
                    }
                }
            }

            // Status tags over creatures that have one.
            foreach (KeyValuePair<Creature, StatusState> kv in Statuses.Shown()) {
                // Dead creatures lose their tag even if the status system still lists them.
                Creature c = kv.Key;
                if (c.IsDead) continue;
                Vector3 at = (c.Rig != null ? c.Rig.worldCenterOfMass : c.transform.position) + Vector3.up * 2f;
                // Status tags show within 80 units, farther than the 60 used for plates.
                if (Vector3.Distance(cam.transform.position, at) > 80f || !ToGui(cam, at, out Vector2 sp)) continue;
                Rect tag = new Rect(sp.x - 28f, sp.y - 12f, 56f, 24f);
                Styles.Fill(tag, new Color(0f, 0f, 0f, 0.6f));
                Color was = GUI.color;
                GUI.color = Statuses.ColorOf(kv.Value.Cond);
                GUI.Label(tag, Statuses.Tag(kv.Value.Cond), Styles.Plate);
                GUI.color = was;
            }

            // Other players' FishMon, with whose they are.
            foreach (RemoteCompanion r in Net.Remotes.Values) {
                if (r == null) continue;
                // Other players' companions get a plate at the same height rule as the local one.
                Vector3 at = r.transform.position + Vector3.up * (r.HalfHeight + 0.5f);
                if (Vector3.Distance(cam.transform.position, at) > 60f || !ToGui(cam, at, out Vector2 gp)) continue;
                // The owner's name comes from the player matching the remote's owner id. If there
                // is no player or no name, the plate says "Friend's".
                Player owner = Net.PlayerFor(r.OwnerId);
                string whose = owner != null && !string.IsNullOrEmpty(owner.SteamName) ? owner.SteamName + "'s" : "Friend's";
                Rect box = new Rect(gp.x - 80f, gp.y - 48f, 160f, 48f);
                Styles.Fill(box, new Color(0f, 0f, 0f, 0.45f));
                GUI.Label(new Rect(box.x + 6f, box.y + 1f, box.width - 12f, 16f),
                          "<size=11><color=#9fc4ff>" + whose + "</color></size>", Styles.Plate);
                string shiny = r.Info.Shiny ? "<color=#ffd84a>★</color>" : "";
                string lvl = "Lv." + r.Info.Level + Statuses.RichTag(r.Status);
                GUI.Label(new Rect(box.x + 6f, box.y + 15f, box.width - 12f, 18f), shiny + r.Info.Name + "  <size=12>" + lvl + "</size>", Styles.Plate);
                // Remote HP is only known as a fraction, so this uses HpFrac instead of HP fields.
                Styles.HpBar(new Rect(box.x + 6f, box.y + 36f, box.width - 12f, 7f), r.HpFrac);
            }

            // Floating text rises and fades out over the last 40% of its time.
            foreach (Floater f in Floaters) {
                // t runs from 0 at spawn to 1 at expiry.
                float t = (Time.time - f.Start) / f.Dur;
                // The text rises 1.2 units over its lifetime.
                if (!ToGui(cam, f.Pos + Vector3.up * t * 1.2f, out Vector2 fp)) continue;
                Color col = f.Color;
                // Full opacity until 60% of the time has passed, then a linear fade: t 0.8 gives
                // 0.5 and t 1 gives 0.
                col.a = 1f - Mathf.Clamp01((t - 0.6f) / 0.4f);
                // The label is sized to its text so it can be centred on the anchor point.
                Vector2 size = Styles.Floater.CalcSize(new GUIContent(f.Text));
                Rect fr = new Rect(fp.x - size.x / 2f, fp.y - size.y / 2f, size.x, size.y);
                Color was = GUI.color;
                // A dark copy offset by 2 units, at 80% of the text's opacity, is drawn first as a
                // shadow.
                GUI.color = new Color(0f, 0f, 0f, col.a * 0.8f);
                GUI.Label(new Rect(fr.x + 2f, fr.y + 2f, fr.width, fr.height), f.Text, Styles.Floater);
                GUI.color = col;
                GUI.Label(fr, f.Text, Styles.Floater);
                GUI.color = was;
            }
        }

        private void DrawToasts() {
            // The first toast sits 90 units down, and each next one 46 lower. Five toasts fill
            // down to about 314.
            float y = 90f;
            foreach (Toast t in Toasts) {
                // Width is the text plus 40 units of padding, capped at the screen width minus 40,
                // and the box is centred.
                float w = Mathf.Min(Styles.Toast.CalcSize(new GUIContent(t.Text)).x + 40f, VW - 40f);
                Rect r = new Rect((VW - w) / 2f, y, w, 40f);
                Styles.Fill(r, new Color(0f, 0f, 0f, 0.75f));
                Color was = GUI.color;
                GUI.color = t.Color;
                GUI.Label(r, t.Text, Styles.Toast);
                GUI.color = was;
                // Toasts keep the order they were added, so the oldest is at the top.
                y += 46f;
            }
        }

        // --------------------------------------------------------------- boss badges on the boss HP bar
        // The boss HP bar lives on the game's HUD, so the badge lines are drawn right
        // under it. Where the bar actually is gets read off the game's own UI code, so it
        // sits under the bar at any resolution. If that can't be found, the lines go in a
        // fixed spot under the FishMon box instead.
        private static object _bossUi;
        /// <summary>
        /// The game's own boss-bar transforms, found once by reflection and then reused each frame.
        /// </summary>
        private static RectTransform _bossBar, _bossTimer;
        private static CanvasGroup _bossBarGroup;
        /// <summary>
        /// Marks that a lookup was tried. It stays set once the boss UI object has been found, so a
        /// missing bar is not searched for every frame.
        /// </summary>
        private static bool _bossBarLooked;

        /// <summary>
        /// Gives the on-screen box of the game's boss health bar (and timer) in virtual units.
        /// DrawBossBadges and DrawHud use it to choose where the badge lines go.
        /// </summary>
        private bool BossBarRect(out Rect rect) {
            rect = default;
            if (BossManager.Boss == null) return false;
            try {
                // The reflection lookup runs only while the bar hasn't been found.
                if (_bossBar == null) {
                    // Boss UI found but no bar inside it: give up without searching again.
                    if (_bossBarLooked && _bossUi != null) return false;
                    _bossBarLooked = true;
                    // Reads the non-public singleton field through Harmony's AccessTools, which
                    // returns null when the field doesn't exist.
                    object ui = AccessTools.Field(typeof(PlayerUI), "_instance")?.GetValue(null);
                    _bossUi = ui != null ? AccessTools.Field(typeof(PlayerUI), "_bossUI")?.GetValue(ui) : null;
                    // The boss UI may not exist yet, so the flag is reset and the lookup is
                    // retried on a later call.
                    if (_bossUi == null) { _bossBarLooked = false; return false; }
                    Type t = _bossUi.GetType();
                    // The bar and timer fields are read as Components, and their RectTransforms
                    // are used for the corners.
                    _bossBar = (AccessTools.Field(t, "_bossHealth")?.GetValue(_bossUi) as Component)?.GetComponent<RectTransform>();
                    _bossTimer = (AccessTools.Field(t, "_timeLeftImage")?.GetValue(_bossUi) as Component)?.GetComponent<RectTransform>();
                    // Optional fade group. Without it the alpha check below is skipped.
                    _bossBarGroup = AccessTools.Field(t, "_bossCanvasLerped")?.GetValue(_bossUi) as CanvasGroup;
                    // Warns only once. After this, _bossBarLooked together with a non-null _bossUi
                    // short-circuits the lookup.
                    if (_bossBar == null) {
                        Plugin.Log.LogWarning("Couldn't find the game's boss HP bar, so the badge levels show under the FishMon box instead.");
                        return false;
                    }
                }
                // The bar is treated as hidden whenever the game's boss canvas is off.
                if (!PlayerUI.BossCanvasActive) return false; // between fights, or menus are open
                // Below half opacity the bar is fading in or out, so the badge board waits for it.
                if (_bossBarGroup != null && _bossBarGroup.alpha < 0.5f) return false;
                // An inactive bar object means nothing is on screen to sit under.
                if (!_bossBar.gameObject.activeInHierarchy) return false;

                // The bar is UI, so its positions need converting through its own canvas camera.
                Canvas canvas = _bossBar.GetComponentInParent<Canvas>()?.rootCanvas;
                // On an overlay canvas the world corners are already screen pixels, so no camera
                // is needed. Otherwise the canvas camera is used, or the main camera.
                Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null
                           : canvas.worldCamera != null ? canvas.worldCamera : Camera.main;

                // any marks whether at least one corner was collected, so the first corner seeds
                // the bounds.
                bool any = false;
                float xMin = 0f, xMax = 0f, yMin = 0f, yMax = 0f;
                Vector3[] corners = new Vector3[4];
                // Merges the bar and the timer image into one box, skipping whichever is missing
                // or inactive.
                foreach (RectTransform rt in new[] { _bossBar, _bossTimer }) {
                    if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                    rt.GetWorldCorners(corners);
                    foreach (Vector3 corner in corners) {
                        // Without a camera (overlay canvas) the corner is used as a screen point
                        // as it is.
                        Vector3 sp = cam != null ? cam.WorldToScreenPoint(corner) : corner;
                        // Same flip and scaling as ToGui, giving virtual GUI units.
                        float x = sp.x / _scale, y = (Screen.height - sp.y) / _scale;
                        // The first corner sets all four bounds. Later corners widen them.
                        if (!any) { xMin = xMax = x; yMin = yMax = y; any = true; }
                        else {
                            xMin = Mathf.Min(xMin, x); xMax = Mathf.Max(xMax, x);
                            yMin = Mathf.Min(yMin, y); yMax = Mathf.Max(yMax, y);
                        }
                    }
                }
                // After the y flip, yMin is the bar's upper edge on screen. A bar entirely above
                // or below the visible area counts as not found.
                if (!any || yMax <= 0f || yMin >= VH) return false;
                // MinMaxRect takes edges, not position and size.
                rect = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
                return true;
            } catch { return false; }
        }

        private void DrawBossBadges() {
            // Nothing to show unless Badges has both lines for the current fight.
            if (!Badges.BossBarText(out string boardLine, out string statusLine)) return;
            // When the bar can't be placed, this draws nothing. DrawHud then draws the lines under
            // the FishMon box instead, if a companion is out.
            if (!BossBarRect(out Rect bar)) return;

            // The board is 140 wider than the bar, clamped between 520 and the screen width minus
            // 40. A 600-wide bar gives 740, and a 200-wide bar gives 520.
            float w = Mathf.Clamp(bar.width + 140f, 520f, VW - 40f);
            // Centred under the bar with an 8-unit gap.
            Rect board = new Rect(bar.center.x - w / 2f, bar.yMax + 8f, w, 52f);
            Styles.Fill(board, new Color(0.06f, 0.08f, 0.12f, 0.8f));
            GUI.Label(new Rect(board.x, board.y + 3f, board.width, 22f), "<size=14>" + boardLine + "</size>", Styles.Center);
            GUI.Label(new Rect(board.x, board.y + 26f, board.width, 22f), "<size=13>" + statusLine + "</size>", Styles.Center);
        }

        // ------------------------------------------------------------------- hud
        private void DrawHud() {
            // Drawn before the HUD box, so the game-bar placement is tried first.
            DrawBossBadges();
            // A boss that exists and is alive. It only decides whether the send-out hint shows
            // when nothing is out.
            bool bossUp = BossManager.Boss != null && !BossManager.Boss.IsDead;

            if (Active != null) {
                FishMon m = Active.Mon;
                // Fixed box in the top-right corner, 420 by 120 units.
                Rect r = new Rect(VW - 440f, 20f, 420f, 120f);
                Styles.Fill(r, new Color(0.06f, 0.08f, 0.12f, 0.8f));
                // The border turns orange while the companion is fighting.
                Styles.Border(r, Active.Engaged ? new Color(1f, 0.5f, 0.35f) : Styles.Accent, 2f);

                string shiny = m.Shiny ? "<color=#ffd84a>★ </color>" : "";
                GUI.Label(new Rect(r.x + 12f, r.y + 6f, 260f, 26f), shiny + m.DisplayName, Styles.BodyBold);
                GUI.Label(new Rect(r.xMax - 92f, r.y + 6f, 80f, 26f), "Lv. " + m.Level, Styles.BodyRight);

                // The HP bar leaves 110 units on the right for the numeric readout.
                Styles.HpBar(new Rect(r.x + 12f, r.y + 38f, r.width - 110f, 12f), (float)m.CurrentHp / m.MaxHp);
                GUI.Label(new Rect(r.xMax - 94f, r.y + 32f, 82f, 22f), m.CurrentHp + "/" + m.MaxHp, Styles.SmallRight);
                // Thin Exp bar showing progress toward the next level.
                Styles.Bar(new Rect(r.x + 12f, r.y + 56f, r.width - 110f, 5f), m.ExpProgress, new Color(0.35f, 0.7f, 1f));

                // One diamond per evolution stage: stage 2 shows two. Stage 0 shows none.
                string pips = m.Stage > 0 ? "  <size=12><color=#ffd84a>" + new string('◆', m.Stage) + "</color></size>" : "";
                // The pips and status tag are placed just after the name by measuring the name's
                // width in the bold style.
                GUI.Label(new Rect(r.x + 12f + Styles.BodyBold.CalcSize(new GUIContent(shiny + m.DisplayName)).x, r.y + 6f, 120f, 26f), pips + Statuses.RichTag(m.Status), Styles.Small);
                string note;
                // The note shows, in priority order, a player battle, then an attack (marked as an
                // order when the player chose the target), then staying or following.
                if (Active.InPvp && Battle.Opponent != null) {
                    note = "<color=#ffb38a>Battling " + Battle.PartnerName + "'s " + Battle.Opponent.DisplayName + "!</color>";
                } else if (Active.Engaged && Active.Target != null) {
                    // OrderedTarget set means the player picked the target. Otherwise the
                    // companion chose its own fight.
                    note = Active.OrderedTarget != null
                        ? "<color=#ff8a7a>Attacking " + Active.Target.Name + " (your order)</color>"
                        : "<color=#ffb38a>Fighting " + Active.Target.Name + "!</color>";
                } else {
                    note = Active.Staying ? "<color=#c7d2ff>Staying put</color>" : "Following you";
                }
                // Next is null for a mon with nothing left to evolve into.
                EvoStage next = Evolutions.Next(m);
                string evoNote = next != null ? "   <color=#9aa6bd>evolves at Lv. " + next.Level + "</color>" : "   <color=#ffd84a>fully evolved</color>";
                GUI.Label(new Rect(r.x + 12f, r.y + 66f, r.width - 24f, 24f), note + evoNote, Styles.Small);

                GUI.Label(new Rect(r.x + 12f, r.y + 90f, r.width - 24f, 22f),
                          "<color=#9aa6bd>[" + Plugin.KeyName(Plugin.AttackKey) + "] attack target  [" + Plugin.KeyName(Plugin.StayKey) + "] stay/follow  [" + Plugin.KeyName(Plugin.SummonKey) + "] recall  [" + Plugin.KeyName(Plugin.SwapKey) + "] swap</color>", Styles.Small);

                // Without the game's boss bar to sit under, the badge lines go under this box.
                if (!BossBarRect(out Rect bar) && Badges.BossBarText(out string boardLine, out string statusLine)) {
                    // Only reached when the game's bar couldn't be placed, and DrawBossBadges then
                    // drew nothing, so only one badge board shows.
                    Rect board = new Rect(r.x, r.yMax + 6f, r.width, 50f);
                    Styles.Fill(board, new Color(0.06f, 0.08f, 0.12f, 0.8f));
                    GUI.Label(new Rect(board.x + 12f, board.y + 3f, board.width - 24f, 22f), "<size=13>" + boardLine + "</size>", Styles.Small);
                    GUI.Label(new Rect(board.x + 12f, board.y + 25f, board.width - 24f, 22f), "<size=13>" + statusLine + "</size>", Styles.Small);
                }
            } else if (bossUp && FishMonStorage.Lead != null) {
                // With nothing out during a live boss, a short bar suggests sending out the lead.
                FishMon lead = FishMonStorage.Lead;
                Rect r = new Rect(VW - 440f, 20f, 420f, 44f);
                Styles.Fill(r, new Color(0f, 0f, 0f, 0.6f));
                GUI.Label(r, "  [" + Plugin.KeyName(Plugin.SummonKey) + "]  Send out " + lead.DisplayName + " (Lv. " + lead.Level + ")!", Styles.Body);
            }
        }

        // ------------------------------------------------------------------ party
        private void DrawParty() {
            // The party window is 1040 by 700 units, centred on the virtual screen.
            float w = 1040f, h = 700f;
            Rect win = new Rect((VW - w) / 2f, (VH - h) / 2f, w, h);
            Styles.Window(win, 60f);
            GUI.Label(new Rect(win.x + 20f, win.y + 12f, 400f, 36f), "FishMon", Styles.Title);

            // Rows come from the Box or the party depending on the top tab.
            List<FishMon> list = _showingBox ? FishMonStorage.Box : FishMonStorage.Party;
            // Party and Box read as selected only when neither the Fishdex nor the Players tab is
            // open.
            bool otherTab = _showingDex || _showingTrade;
            // The tab label shows the party size against its limit, for example 4/6.
            if (Styles.Tab(new Rect(win.x + 200f, win.y + 14f, 140f, 34f), "Party (" + FishMonStorage.Party.Count + "/" + FishMonStorage.PartyLimit + ")", !_showingBox && !otherTab)) {
                _showingBox = false;
                _showingDex = _showingTrade = false;
                _confirmRelease = null;
            }
            if (Styles.Tab(new Rect(win.x + 346f, win.y + 14f, 110f, 34f), "Box (" + FishMonStorage.Box.Count + ")", _showingBox && !otherTab)) {
                _showingBox = true;
                _showingDex = _showingTrade = false;
                _confirmRelease = null;
            }
            // A gold "!" is added while any Fishdex reward is ready to claim.
            string dexTab = "Fishdex (" + Fishdex.CaughtCount + "/" + Fishdex.Total + ")" + (DexRewards.ReadyCount > 0 ? " <color=#ffd84a>!</color>" : "");
            if (Styles.Tab(new Rect(win.x + 462f, win.y + 14f, 170f, 34f), dexTab, _showingDex)) {
                _showingDex = true;
                _showingTrade = false;
                _confirmRelease = null;
                CommitRename();
            }
            // Trade and battle invites are counted together, so the Players tab flags pending
            // requests of either kind.
            int invites = Trade.Invites.Count + Battle.Invites.Count;
            if (Styles.Tab(new Rect(win.x + 638f, win.y + 14f, 110f, 34f), invites > 0 ? "Players <color=#ffd84a>(" + invites + ")</color>" : "Players", _showingTrade)) {
                _showingTrade = true;
                _showingDex = false;
                _confirmRelease = null;
                CommitRename();
            }
            // Opens the mod menu over the party panel and stops drawing this frame. OnGUI draws
            // the menu in preference while it is open.
            if (GUI.Button(new Rect(win.x + 756f, win.y + 14f, 100f, 34f), "Settings", Styles.Button)) {
                SetModMenu(true);
                return;
            }
            // Heal All is disabled while the companion out is fighting.
            GUI.enabled = Active == null || !Active.Engaged;
            // The price is the configured cost adjusted by badge perks. The same figure goes to
            // CostLabel and HealAll.
            if (GUI.Button(new Rect(win.x + 862f, win.y + 14f, 124f, 34f), CostLabel("Heal All", Badges.HealAllCost(Plugin.HealAllCost.Value)), Styles.Button))
                HealAll(Badges.HealAllCost(Plugin.HealAllCost.Value));
            GUI.enabled = true;
            if (GUI.Button(new Rect(win.xMax - 48f, win.y + 14f, 36f, 34f), "X", Styles.Button)) {
                SetPartyOpen(false);
                return;
            }

            // The Fishdex and Players tabs draw their own layout and skip the list and detail pane
            // below.
            if (_showingDex) { DrawDex(win, h); return; }
            if (_showingTrade) { DrawTrade(win, h); return; }

            Rect listRect = new Rect(win.x + 16f, win.y + 62f, 330f, h - 78f);
            Styles.Fill(listRect, Styles.PanelDark);
            if (list.Count == 0) {
                GUI.Label(new Rect(listRect.x + 12f, listRect.y + 12f, listRect.width - 24f, 200f),
                          _showingBox ? "The Box is empty." : "No FishMon yet!\n\nHook a fish with your rod, reel it in, then pick it up (E) to catch it.",
                          Styles.BodyWrap);
            } else {
                // Rows are 66 high with 6 between, so the scroll content is count × 72.
                float rowH = 66f;
                Rect view = new Rect(0f, 0f, listRect.width - 20f, list.Count * (rowH + 6f));
                _listScroll = GUI.BeginScrollView(listRect, _listScroll, view);
                // Only row 0 of the party gets the lead flag. Rows in the Box never do.
                for (int i = 0; i < list.Count; i++)
                    DrawListRow(new Rect(6f, i * (rowH + 6f) + 6f, view.width - 8f, rowH), list[i], i == 0 && !_showingBox);
                GUI.EndScrollView();
            }

            // Detail tabs sit to the right of the list. Switching clears any picked move slot.
            float dx = listRect.xMax + 16f;
            if (Styles.Tab(new Rect(dx, win.y + 62f, 140f, 32f), "Summary", _detailTab == 0)) { _detailTab = 0; _moveSlot = -1; }
            if (Styles.Tab(new Rect(dx + 146f, win.y + 62f, 140f, 32f), "Moves", _detailTab == 1)) { _detailTab = 1; _moveSlot = -1; }
            if (Styles.Tab(new Rect(dx + 292f, win.y + 62f, 140f, 32f), "Item", _detailTab == 2)) { _detailTab = 2; _moveSlot = -1; }

            Rect detail = new Rect(dx, win.y + 100f, win.xMax - listRect.xMax - 32f, h - 116f);
            Styles.Fill(detail, Styles.PanelDark);
            // Details are shown only if the selected FishMon is still owned. Otherwise the pane
            // asks for a selection.
            if (_selected != null && (FishMonStorage.Party.Contains(_selected) || FishMonStorage.Box.Contains(_selected))) {
                DrawDetails(detail, _selected);
                return;
            }
            GUI.Label(new Rect(detail.x + 16f, detail.y + 16f, 400f, 30f), "Select a FishMon.", Styles.Dim);
        }

        private void DrawListRow(Rect r, FishMon m, bool isLead) {
            bool selected = m == _selected;
            Styles.Fill(r, selected ? new Color(0.25f, 0.45f, 0.7f, 0.9f) : new Color(1f, 1f, 1f, 0.06f));
            // An invisible button covering the row makes the whole row clickable. Changing the
            // selection commits any pending rename first.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) {
                _selected = m;
                _confirmRelease = null;
                _moveSlot = -1;
                CommitRename();
            }
            string shiny = m.Shiny ? "<color=#ffd84a>★</color> " : "";
            // "OUT" takes priority over "LEAD", so a lead that is out shows OUT.
            string tag = Active != null && Active.Mon == m ? "  <color=#9fffb0>OUT</color>" : isLead ? "  <color=#9fd3ff>LEAD</color>" : "";
            GUI.Label(new Rect(r.x + 10f, r.y + 4f, r.width - 90f, 28f), shiny + m.DisplayName + tag, Styles.BodyBold);
            GUI.Label(new Rect(r.xMax - 80f, r.y + 4f, 72f, 28f), "Lv. " + m.Level, Styles.BodyRight);
            Styles.TypeChip(new Rect(r.x + 10f, r.y + 34f, 70f, 20f), m.Type1);
            if (m.Type2 != MonType.None) Styles.TypeChip(new Rect(r.x + 84f, r.y + 34f, 70f, 20f), m.Type2);
            Styles.HpBar(new Rect(r.x + 164f, r.y + 40f, r.width - 176f, 10f), (float)m.CurrentHp / m.MaxHp);
            if (m.Fainted) GUI.Label(new Rect(r.x + 164f, r.y + 22f, 120f, 20f), "<color=#ff7070>FAINTED</color>", Styles.Small);
        }

        private void DrawDetails(Rect area, FishMon m) {
            float x = area.x + 20f, y = area.y + 14f, w = area.width - 40f;
            // The nickname field reloads from the FishMon whenever a different one is shown.
            if (_renameTarget != m) {
                _renameTarget = m;
                _renameBuffer = m.Nickname;
            }
            string shiny = m.Shiny ? "<color=#ffd84a>★ </color>" : "";
            GUI.Label(new Rect(x, y, w - 200f, 36f), shiny + m.DisplayName, Styles.Title);
            GUI.Label(new Rect(x + w - 190f, y + 4f, 190f, 30f), "Lv. " + m.Level, Styles.TitleRight);
            y += 38f;
            // A FishMon received in a trade shows who it came from instead of its catch date.
            string origin = string.IsNullOrEmpty(m.TradedFrom) ? "caught " + m.CaughtOn : "traded from " + m.TradedFrom;
            // Weight uses up to two decimals: 3.5 prints as "3.5" and 2 as "2".
            GUI.Label(new Rect(x, y, w, 24f), string.Format("{0}  ·  {1} nature  ·  {2:0.##} kg  ·  {3}", m.SpeciesName, Natures.All[m.Nature].Name, m.Weight, origin), Styles.Dim);
            y += 28f;
            Styles.TypeChip(new Rect(x, y, 90f, 24f), m.Type1);
            if (m.Type2 != MonType.None) Styles.TypeChip(new Rect(x + 96f, y, 90f, 24f), m.Type2);
            GUI.Label(new Rect(x + 200f, y, 120f, 24f), "Nickname:", Styles.Small);
            // Nicknames are limited to 16 characters. A null buffer shows as empty.
            _renameBuffer = GUI.TextField(new Rect(x + 280f, y, 200f, 24f), _renameBuffer ?? "", 16, Styles.Field);
            y += 34f;

            // The Moves and Item tabs replace everything below the header.
            if (_detailTab == 1) { DrawMoveEditor(new Rect(x, y, w, area.yMax - y - 14f), m); return; }
            if (_detailTab == 2) { DrawItemTab(new Rect(x, y, w, area.yMax - y - 14f), m); return; }

            GUI.Label(new Rect(x, y, 60f, 20f), "HP", Styles.Small);
            Styles.HpBar(new Rect(x + 40f, y + 5f, w - 160f, 12f), (float)m.CurrentHp / m.MaxHp);
            GUI.Label(new Rect(x + w - 110f, y, 110f, 22f), m.CurrentHp + "/" + m.MaxHp, Styles.SmallRight);
            y += 24f;
            GUI.Label(new Rect(x, y, 60f, 20f), "EXP", Styles.Small);
            Styles.Bar(new Rect(x + 40f, y + 6f, w - 160f, 8f), m.ExpProgress, new Color(0.35f, 0.7f, 1f));
            // Level 100 shows MAX instead of an Exp count.
            GUI.Label(new Rect(x + w - 110f, y, 110f, 22f), m.Level >= 100 ? "MAX" : m.ExpToNext + " to next", Styles.SmallRight);
            y += 32f;

            var nature = Natures.All[m.Nature];
            // Column starts for the stat table, with the held-item box on the right.
            float colStat = x, colValue = x + 110f, colBase = x + 175f, colIv = x + 280f, colJudge = x + 350f;
            GUI.Label(new Rect(colStat, y, 100f, 22f), "Stat", Styles.SmallBold);
            GUI.Label(new Rect(colValue, y, 60f, 22f), "Value", Styles.SmallBold);
            GUI.Label(new Rect(colBase, y, 100f, 22f), "Base", Styles.SmallBold);
            GUI.Label(new Rect(colIv, y, 60f, 22f), "IV", Styles.SmallBold);
            GUI.Label(new Rect(colJudge, y, 200f, 22f), "Judge", Styles.SmallBold);

            // The held-item box sits beside the stat table at its top-right corner.
            Rect held = new Rect(x + w - 168f, y, 168f, 104f);
            Styles.Fill(held, new Color(1f, 1f, 1f, 0.05f));
            GUI.Label(new Rect(held.x + 10f, held.y + 6f, held.width - 20f, 20f), "Held item", Styles.Dim);
            ItemInfo item = m.ItemInfo;
            GUI.Label(new Rect(held.x + 10f, held.y + 26f, held.width - 20f, 24f),
                      item != null ? "<b><color=#ffd84a>" + item.Name + "</color></b>" : "<color=#9aa6bd>None</color>", Styles.Small);
            // The button only switches to the Item tab, where items are given or taken back.
            if (GUI.Button(new Rect(held.x + 10f, held.yMax - 40f, held.width - 20f, 30f), item != null ? "Change" : "Give an item", Styles.Button)) {
                _detailTab = 2;
                _moveSlot = -1;
            }
            y += 24f;

            // Six stats, indexed the same way as BaseStats, IVs and the nature's Up and Down.
            for (int s = 0; s < 6; s++) {
                string name = Stat.Long[s];
                // Up is the raised stat and Down the lowered one. If both name the same stat,
                // only the raised mark shows.
                if (nature.Up == s) name = "<color=#ff8a8a>" + name + " ▲</color>";
                else if (nature.Down == s) name = "<color=#8ab8ff>" + name + " ▼</color>";
                GUI.Label(new Rect(colStat, y, 110f, 22f), name, Styles.Small);
                // The HP row shows max HP. The others show the stat computed from level, base, IV
                // and nature.
                GUI.Label(new Rect(colValue, y, 60f, 22f), (s == Stat.HP ? m.MaxHp : m.CalcStat(s)).ToString(), Styles.SmallBold);
                // The base stat bar is scaled so 160 fills it: a base of 80 fills half.
                Styles.Bar(new Rect(colBase, y + 7f, 95f, 8f), m.BaseStats[s] / 160f, new Color(0.9f, 0.75f, 0.35f));
                int iv = m.IVs[s];
                // IV colours: 31 is gold, 26 to 30 green, 0 to 5 red, anything else white.
                string ivColor = iv >= 31 ? "#ffd84a" : iv >= 26 ? "#9fff9f" : iv <= 5 ? "#ff8a8a" : "#ffffff";
                GUI.Label(new Rect(colIv, y, 60f, 22f), "<color=" + ivColor + ">" + iv + "</color>", Styles.Small);
                GUI.Label(new Rect(colJudge, y, 200f, 22f), FishMon.StatJudge(iv), Styles.Dim);
                y += 22f;
            }

            EvoStage next = Evolutions.Next(m);
            string evo = next != null ? "Evolves into " + next.Name + " at Lv. " + next.Level : "Fully evolved";
            GUI.Label(new Rect(x, y + 2f, w, 22f),
                      "IV total " + m.IVTotal + "/186 — " + m.IVJudge() + "   ·   Bosses defeated: " + m.BossesDefeated + "   ·   " + evo, Styles.Dim);
            y += 32f;

            AbilityInfo ability = m.AbilityInfo;
            if (ability != null) {
                string col = Abilities.RarityColor(ability.Rarity);
                // Abilities not marked implemented carry a "coming soon" note.
                string soon = ability.Implemented ? "" : "  <color=#9aa6bd>(coming soon)</color>";
                GUI.Label(new Rect(x, y, w - 330f, 24f),
                          "Ability: <b><color=" + col + ">" + ability.Name + "</color></b>  <color=" + col + "><size=13>" + ability.Rarity + "</size></color>" + soon, Styles.Small);
                // A switched-off ability still shows its description, marked as off.
                GUI.Label(new Rect(x, y + 22f, w - 330f, 22f), m.AbilityOn ? ability.Desc : "<color=#ff9a9a>Switched off.</color> " + ability.Desc, Styles.Dim);
                if (GUI.Button(new Rect(x + w - 320f, y + 4f, 100f, 30f), m.AbilityOn ? "<color=#9fffb0>ON</color>" : "<color=#ff9a9a>OFF</color>", Styles.Button)) {
                    // Flips the ability on or off and queues a save, not an immediate one.
                    m.AbilityOn = !m.AbilityOn;
                    FishMonStorage.SaveSoon();
                }
                // Rerolling charges the configured price through TryPay before the ability
                // changes.
                if (GUI.Button(new Rect(x + w - 210f, y + 4f, 210f, 30f), CostLabel("Reroll ability", Plugin.AbilityRerollCost.Value), Styles.Button)) RerollAbility(m);
                y += 50f;
            }

            // The heading says whether moves are picked by the player or chosen automatically.
            GUI.Label(new Rect(x, y, w, 22f), m.CustomMoves
                ? "Moves <color=#9aa6bd>(picked by you, change them in the Moves tab)</color>"
                : "Moves <color=#9aa6bd>(auto, pick your own in the Moves tab)</color>", Styles.SmallBold);
            y += 24f;
            // Moves are laid out two per row, 34 units apart: move 3 sits in the right column of
            // the second row.
            List<Move> moves = m.GetMoves();
            for (int i = 0; i < moves.Count; i++) {
                Move mv = moves[i];
                // Integer division picks the row and the remainder picks the column.
                Rect cell = new Rect(x + i % 2 * (w / 2f), y + i / 2 * 34, w / 2f - 8f, 30f);
                Styles.Fill(cell, TypeChart.ColorOf(mv.Type) * new Color(1f, 1f, 1f, 0.55f));
                GUI.Label(new Rect(cell.x + 8f, cell.y, cell.width - 16f, cell.height),
                          "<b>" + mv.Name + "</b>  <size=13>" + mv.Type + " · " + mv.Category + " · Pow " + mv.Power + " · Acc " + mv.Accuracy + "</size>", Styles.Small);
            }

            float bx = x, bw = 150f, bh = 34f;
            y = area.yMax - bh - 14f;
            // Party members get send-out, lead and Box buttons. Box members get add-to-party and
            // revive.
            if (FishMonStorage.Party.Contains(m)) {
                bool isOut = Active != null && Active.Mon == m;
                // A fainted party member can only be revived here, and the send-out button is
                // replaced.
                if (m.Fainted) {
                    if (GUI.Button(new Rect(bx, y, bw, bh), CostLabel("Revive", Plugin.ReviveCost.Value), Styles.Button)) Revive(m);
                } else if (GUI.Button(new Rect(bx, y, bw, bh), isOut ? "Recall" : "Send Out", Styles.Button)) {
                    if (isOut) Recall(true);
                    else SendOut(m);
                }
                // Make Lead is disabled for the FishMon already at index 0.
                GUI.enabled = FishMonStorage.Party.IndexOf(m) != 0;
                if (GUI.Button(new Rect(bx + bw + 10f, y, bw, bh), "Make Lead", Styles.Button)) FishMonStorage.MakeLead(m);
                // Send to Box is disabled when this is the last party member, so the party never
                // empties this way.
                GUI.enabled = FishMonStorage.Party.Count > 1;
                if (GUI.Button(new Rect(bx + (bw + 10f) * 2f, y, bw, bh), "Send to Box", Styles.Button)) FishMonStorage.MoveToBox(m);
                GUI.enabled = true;
            } else {
                // Add to Party is disabled when the party is at its limit.
                GUI.enabled = FishMonStorage.Party.Count < FishMonStorage.PartyLimit;
                if (GUI.Button(new Rect(bx, y, bw, bh), "Add to Party", Styles.Button)) FishMonStorage.MoveToParty(m);
                GUI.enabled = true;
                // A fainted FishMon in the Box can be revived there too.
                if (m.Fainted && GUI.Button(new Rect(bx + bw + 10f, y, bw, bh), CostLabel("Revive", Plugin.ReviveCost.Value), Styles.Button)) Revive(m);
            }

            // The second step of a release: confirm and cancel buttons sit above the bottom row.
            if (_confirmRelease == m) {
                if (GUI.Button(new Rect(area.xMax - 20f - bw * 2f - 10f, y - bh - 8f, bw, bh), "Yes, release", Styles.DangerButton)) {
                    // A held item is handed back to the bag before release, so it isn't lost with
                    // the FishMon.
                    ItemInfo giveBack = m.ItemInfo;
                    ShowToast(giveBack != null
                        ? "Bye bye, " + m.DisplayName + "! Its " + giveBack.Name + " went back in your bag."
                        : "Bye bye, " + m.DisplayName + "!");
                    // The item is cleared from the FishMon before it goes into the bag, so it
                    // can't exist in both places.
                    if (giveBack != null) {
                        m.Item = HeldItem.None;
                        FishMonStorage.AddToBag(giveBack.Id, 1);
                    }
                    // Released only after the item has been returned.
                    FishMonStorage.Release(m);
                    // Selection moves to the first party member, or the first in the Box if the
                    // party is empty, or nothing.
                    _selected = FishMonStorage.Party.FirstOrDefault() ?? FishMonStorage.Box.FirstOrDefault();
                    _confirmRelease = null;
                }
                // Cancel only drops the confirmation. Nothing changes.
                if (GUI.Button(new Rect(area.xMax - 20f - bw, y - bh - 8f, bw, bh), "Cancel", Styles.Button)) _confirmRelease = null;
            } else if (GUI.Button(new Rect(area.xMax - 20f - 110f, y, 110f, bh), "Release", Styles.DangerButton)) {
                _confirmRelease = m;
            }
        }

        private void DrawMoveEditor(Rect r, FishMon m) {
            float x = r.x, y = r.y, w = r.width;
            // Known moves are pruned before they are read, so the slots below reflect what
            // GetMoves will actually use.
            m.PruneMoves();
            List<Move> moves = m.GetMoves();
            // A custom moveset is used as picked. Auto mode uses the four strongest moves.
            string mode = m.CustomMoves
                ? "<b>Custom moveset.</b> It only uses the moves you've picked."
                : "<b>Auto.</b> It always uses its 4 strongest moves. Change one to pick your own.";
            GUI.Label(new Rect(x, y, w - 170f, 26f), mode, Styles.Small);
            // Setting KnownMoves to null returns to auto mode. TeachMove falls back to GetMoves
            // when it is null.
            if (m.CustomMoves && GUI.Button(new Rect(x + w - 160f, y - 2f, 160f, 30f), "Back to Auto", Styles.Button)) {
                // Returning right after, for this frame, avoids drawing slots from the move list
                // read before the change.
                m.KnownMoves = null;
                _moveSlot = -1;
                MovesChanged(m);
                ShowToast(m.DisplayName + " will pick its own moves again.");
                return;
            }
            y += 34f;

            for (int i = 0; i < 4; i++) {
                // Four slots in a 2 by 2 grid 50 units apart: slot 2 is bottom-left and slot 3
                // bottom-right.
                Rect slot = new Rect(x + i % 2 * (w / 2f), y + i / 2 * 50, w / 2f - 8f, 44f);
                bool picked = _moveSlot == i;
                // Slots past the current move count show as empty. Picking one lets a new move
                // fill it.
                if (i < moves.Count) {
                    Move mv = moves[i];
                    Styles.Fill(slot, TypeChart.ColorOf(mv.Type) * new Color(1f, 1f, 1f, 0.55f));
                    GUI.Label(new Rect(slot.x + 8f, slot.y + 1f, slot.width - 16f, 22f), "<b>" + mv.Name + "</b>", Styles.Small);
                    GUI.Label(new Rect(slot.x + 8f, slot.y + 21f, slot.width - 16f, 20f),
                              "<size=12>" + mv.Type + " · " + mv.Category + " · Pow " + mv.Power + " · Acc " + mv.Accuracy + "</size>", Styles.Small);
                } else {
                    Styles.Fill(slot, new Color(1f, 1f, 1f, 0.05f));
                    GUI.Label(slot, "<color=#7f8aa0>(empty slot)</color>", Styles.Center);
                }
                if (picked) Styles.Border(slot, Color.white, 2f);
                // Clicking the picked slot again unpicks it.
                if (GUI.Button(slot, GUIContent.none, GUIStyle.none)) _moveSlot = picked ? -1 : i;
            }
            y += 104f;

            // The hint follows the state: no slot picked, a filled slot (replace), or an empty
            // slot (fill).
            string hint = _moveSlot < 0 ? "Click a slot above, then click a move below to put it there."
                        : _moveSlot < moves.Count ? "Click a move below to replace <b>" + moves[_moveSlot].Name + "</b>."
                        : "Click a move below to fill this slot.";
            GUI.Label(new Rect(x, y, w - 130f, 24f), hint, Styles.Dim);
            // Forget needs a filled, picked slot and more than one move, so a FishMon always keeps
            // at least one.
            if (_moveSlot >= 0 && _moveSlot < moves.Count && moves.Count > 1 &&
                GUI.Button(new Rect(x + w - 120f, y - 3f, 120f, 28f), "Forget", Styles.DangerButton)) {
                // Custom mode is started first, since forgetting edits the KnownMoves list
                // directly.
                m.BeginCustomMoves();
                // The name is taken from the list read earlier in this frame, before the removal.
                string forgot = moves[_moveSlot].Name;
                m.KnownMoves.Remove(forgot);
                _moveSlot = -1;
                MovesChanged(m);
                ShowToast(m.DisplayName + " forgot " + forgot + ".");
                return;
            }
            y += 30f;

            // Every move available to this FishMon's types, learnable or not.
            List<Move> pool = Moves.PoolFor(m.Type1, m.Type2);
            Rect box = new Rect(x, y, w, r.yMax - y);
            Styles.Fill(box, new Color(0f, 0f, 0f, 0.25f));
            // Each move row is 32 units, plus 4 of padding.
            Rect view = new Rect(0f, 0f, box.width - 20f, pool.Count * 32f + 4f);
            _moveScroll = GUI.BeginScrollView(box, _moveScroll, view);
            for (int i = 0; i < pool.Count; i++) {
                Move mv = pool[i];
                Rect row = new Rect(4f, i * 32f + 2f, view.width - 8f, 30f);
                // Moves above the FishMon's level are listed but greyed out.
                bool canLearn = mv.LearnLevel <= m.Level;
                // Compares against the move objects returned by GetMoves.
                bool known = moves.Contains(mv);
                Styles.Fill(row, known ? new Color(0.3f, 0.5f, 0.8f, 0.35f) : new Color(1f, 1f, 1f, canLearn ? 0.06f : 0.02f));
                Styles.TypeChip(new Rect(row.x + 4f, row.y + 5f, 74f, 20f), mv.Type);
                string col = canLearn ? "#ffffff" : "#6f7890";
                GUI.Label(new Rect(row.x + 86f, row.y, 140f, 30f), "<color=" + col + "><b>" + mv.Name + "</b></color>", Styles.Small);
                List<string> notes = new List<string>();
                // Flags moves that share a type with the FishMon.
                if (mv.Type == m.Type1 || mv.Type == m.Type2) notes.Add("same type +50%");
                string traits = Moves.Traits(mv);
                if (traits.Length > 0) notes.Add(traits);
                string extra = notes.Count > 0 ? " · " + string.Join(" · ", notes) : "";
                GUI.Label(new Rect(row.x + 226f, row.y, row.width - 316f, 30f),
                          "<color=" + col + "><size=12>" + mv.Category + " · Pow " + mv.Power + " · Acc " + mv.Accuracy + extra + "</size></color>", Styles.Small);
                // Status column: known, learnable, or the level at which it unlocks.
                string state = known ? "<color=#9fffb0>known</color>" : canLearn ? "<color=#9aa6bd>learn</color>" : "<color=#ff9a7a>Lv. " + mv.LearnLevel + "</color>";
                GUI.Label(new Rect(row.xMax - 84f, row.y, 80f, 30f), state, Styles.SmallRight);
                // Only learnable moves it doesn't already know respond to a click.
                if (canLearn && !known && GUI.Button(row, GUIContent.none, GUIStyle.none)) TeachMove(m, mv);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Puts a move into the picked slot, or into a free slot when none is picked, and saves the
        /// result as a custom moveset.
        /// </summary>
        private void TeachMove(FishMon m, Move mv) {
            // The moveset turns custom only once a move is taught.
            List<string> known = m.KnownMoves ?? m.GetMoves().Select(x => x.Name).ToList();
            // A picked, filled slot is replaced. Otherwise the move is appended if there are fewer
            // than four. Example: an auto set of four with no slot picked is refused with a hint.
            if (_moveSlot >= 0 && _moveSlot < known.Count) {
                string old = known[_moveSlot];
                known[_moveSlot] = mv.Name;
                ShowToast("1, 2 and... Poof! " + m.DisplayName + " forgot " + old + " and learned " + mv.Name + "!", new Color(0.7f, 0.85f, 1f));
            } else if (known.Count < 4) {
                // Appends only when a slot is free.
                known.Add(mv.Name);
                ShowToast(m.DisplayName + " learned " + mv.Name + "!", new Color(0.7f, 0.85f, 1f));
            } else {
                // Nothing changes on refusal, so the moveset stays in auto mode if it was.
                ShowToast("All 4 move slots are full. Click the slot you want to replace first.");
                return;
            }
            // Assigning the list is what makes the moveset custom.
            m.KnownMoves = known;
            _moveSlot = -1;
            MovesChanged(m);
        }

        /// <summary>
        /// Saves and, if this FishMon is out, refreshes the live companion so it fights with the
        /// new moves.
        /// </summary>
        private static void MovesChanged(FishMon m) {
            FishMonStorage.Save();
            // A FishMon in the party or Box picks up the change the next time it is sent out.
            if (Active != null && Active.Mon == m) Active.RefreshMoves();
        }

        // -------------------------------------------------------------------- fishdex panel
        private void DrawDexRewards(Rect area) {
            // The rewards page replaces the species entry inside the Fishdex detail area.
            float x = area.x + 20f, y = area.y + 14f, w = area.width - 40f;
            GUI.Label(new Rect(x, y, w, 36f), "Fishdex rewards", Styles.Title);
            y += 44f;
            // The money range quoted comes from DexRewards.MoneyFor at 25 and 150.
            GUI.Label(new Rect(x, y, w, 44f),
                      "You've caught <b>" + Fishdex.CaughtCount + "</b> of " + Fishdex.Total + " species. Catching a new species also gives a bonus " +
                      "($" + DexRewards.MoneyFor(25) + " to $" + DexRewards.MoneyFor(150) + ", more for rarer fish).", Styles.SmallWrap);
            y += 54f;
            // Milestones in display order. Rows are 68 units apart.
            List<Milestone> list = DexRewards.Sorted;
            // Leaves 52 units at the bottom for the footer and Back button that DrawDex draws.
            Rect box = new Rect(x - 6f, y, w + 12f, area.yMax - 52f - y);
            _dexRewardScroll = GUI.BeginScrollView(box, _dexRewardScroll, new Rect(0f, 0f, box.width - 20f, list.Count * 68f));
            for (int i = 0; i < list.Count; i++) {
                Milestone ms = list[i];
                // Each milestone's target count and its claimed and reached states drive the row
                // colour and its right-hand side.
                int needed = DexRewards.Needed(ms);
                bool claimed = DexRewards.Claimed(ms);
                bool reached = DexRewards.Reached(ms);
                Rect row = new Rect(4f, i * 68f, box.width - 28f, 62f);
                // Claimed rows are green, reached-but-unclaimed rows gold, and the rest neutral.
                Styles.Fill(row, claimed ? new Color(0.5f, 1f, 0.6f, 0.06f) : reached ? new Color(1f, 0.85f, 0.3f, 0.14f) : new Color(1f, 1f, 1f, 0.05f));
                // Percent milestones show the percentage and the species count it works out to.
                // The others show only the count.
                string goal = ms.Percent > 0f ? string.Format("{0:P0} of the Fishdex ({1} species)", ms.Percent, needed) : "Catch " + needed + " species";
                GUI.Label(new Rect(row.x + 12f, row.y + 4f, row.width - 190f, 26f), "<b>" + ms.Name + "</b>  <size=13><color=#9aa6bd>" + goal + "</color></size>", Styles.Small);
                int money = DexRewards.MoneyFor(ms.Money);
                // Money and items are joined with a separator only when both are present.
                string prize = (money > 0 ? "$" + money : "") + (ms.Items.Length != 0 ? (money > 0 ? "  ·  " : "") + DexRewards.ItemsText(ms) : "");
                GUI.Label(new Rect(row.x + 12f, row.y + 30f, row.width - 190f, 26f), prize, Styles.Dim);
                Rect side = new Rect(row.xMax - 170f, row.y + 12f, 160f, 38f);
                // Right side: a claimed mark, a Claim button, or progress, in that priority.
                if (claimed) {
                    GUI.Label(side, "<color=#9fffb0>✔ Claimed</color>", Styles.Center);
                } else if (reached) {
                    if (GUI.Button(side, "Claim", Styles.Button)) DexRewards.Claim(ms);
                } else {
                    // Progress is capped at the target: 25 caught out of 20 reads 20/20.
                    GUI.Label(new Rect(side.x, side.y - 4f, side.width, 22f), Mathf.Min(Fishdex.CaughtCount, needed) + "/" + needed, Styles.Center);
                    // The bar is caught over needed, with the target kept at least 1: 12 of 20
                    // fills 0.6.
                    Styles.Bar(new Rect(side.x + 10f, side.y + 22f, side.width - 20f, 8f), (float)Fishdex.CaughtCount / Mathf.Max(1, needed), new Color(1f, 0.8f, 0.35f));
                }
            }
            GUI.EndScrollView();
        }

        private void DrawDex(Rect win, float h) {
            // Fishdex.All lists creatures in Fishdex order, and a row's index plus one is its
            // number.
            IReadOnlyList<Creature> all = Fishdex.All;
            Rect listRect = new Rect(win.x + 16f, win.y + 62f, 330f, h - 78f);
            Styles.Fill(listRect, Styles.PanelDark);
            // With no creatures loaded yet (outside a game), only a message shows, and the buttons
            // below are skipped.
            if (all.Count == 0) {
                GUI.Label(new Rect(listRect.x + 12f, listRect.y + 12f, listRect.width - 24f, 200f), "The Fishdex fills in once you're in a game.", Styles.BodyWrap);
                return;
            }
            // Rows are 44 units, plus 4 of padding.
            Rect view = new Rect(0f, 0f, listRect.width - 20f, all.Count * 44f + 4f);
            _dexScroll = GUI.BeginScrollView(listRect, _dexScroll, view);
            for (int i = 0; i < all.Count; i++) {
                Creature c = all[i];
                DexEntry e = Fishdex.Get(c.ID);
                bool seen = e != null && e.Seen;
                bool caught = e != null && e.Caught > 0;
                Rect row = new Rect(6f, i * 44f + 4f, view.width - 8f, 40f);
                // The highlight follows the stored index, which may be one that was clamped on the
                // previous frame.
                bool sel = i == _dexSel;
                Styles.Fill(row, sel ? new Color(0.25f, 0.45f, 0.7f, 0.9f) : new Color(1f, 1f, 1f, seen ? 0.06f : 0.03f));
                // Picking a row also leaves the rewards and badges pages.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) {
                    _dexSel = i;
                    _dexRewards = _dexBadges = false;
                }
                // Numbered by position: row 0 shows "#001".
                GUI.Label(new Rect(row.x + 8f, row.y, 52f, 40f), "<color=#9aa6bd>#" + (i + 1).ToString("000") + "</color>", Styles.Small);
                // Unseen creatures keep their name hidden.
                string name = seen ? Species.SafeName(c) : "<color=#6f7890>???</color>";
                GUI.Label(new Rect(row.x + 60f, row.y, row.width - 150f, 40f), name, seen ? Styles.BodyBold : Styles.Body);
                string tag;
                // Bosses show BOSS, with a tick once defeated. Others show CAUGHT (with a star for
                // a drip catch), then seen.
                if (c.BossType != BossType.None) tag = e != null && e.Defeated > 0 ? "<color=#ff9a7a>BOSS ✓</color>" : seen ? "<color=#ff9a7a>BOSS</color>" : "";
                else if (caught) tag = (e.DripCaught ? "<color=#ffd84a>★</color> " : "") + "<color=#9fffb0>CAUGHT</color>";
                else tag = seen ? "<color=#9aa6bd>seen</color>" : "";
                GUI.Label(new Rect(row.xMax - 96f, row.y, 90f, 40f), tag, Styles.SmallRight);
            }
            GUI.EndScrollView();

            Rect detail = new Rect(listRect.xMax + 16f, win.y + 62f, win.xMax - listRect.xMax - 32f, h - 78f);
            Styles.Fill(detail, Styles.PanelDark);
            // Clamps the selection into range, since it can point past the end if the list got
            // shorter. The list has at least one entry here.
            _dexSel = Mathf.Clamp(_dexSel, 0, all.Count - 1);
            // Rewards, then badges, then the species entry.
            if (_dexRewards) DrawDexRewards(detail);
            else if (_dexBadges) DrawBadges(detail);
            else DrawDexEntry(detail, all[_dexSel], _dexSel + 1);

            GUI.Label(new Rect(detail.x + 20f, detail.yMax - 30f, detail.width - 220f, 24f),
                      "Seen " + Fishdex.SeenCount + "  ·  Caught " + Fishdex.CaughtCount + " of " + Fishdex.Total + " catchable creatures", Styles.Dim);
            // The sub-pages get a Back button instead of the Rewards and Badges buttons.
            if (_dexRewards || _dexBadges) {
                if (GUI.Button(new Rect(detail.xMax - 180f, detail.yMax - 42f, 164f, 34f), "Back", Styles.Button)) _dexRewards = _dexBadges = false;
                return;
            }
            // The count of ready rewards is shown on the button.
            int ready = DexRewards.ReadyCount;
            // Placed 10 units under the 230-unit preview that DrawDexEntry puts 56 units below the
            // top of the pane.
            float buttonsY = detail.y + 56f + 230f + 10f;
            if (GUI.Button(new Rect(detail.xMax - 250f, buttonsY, 112f, 34f), ready > 0 ? "Rewards <color=#ffd84a>(" + ready + ")</color>" : "Rewards", Styles.Button)) _dexRewards = true;
            if (GUI.Button(new Rect(detail.xMax - 132f, buttonsY, 112f, 34f), "Badges", Styles.Button)) _dexBadges = true;
        }

        private void DrawBadges(Rect area) {
            float x = area.x + 20f, y = area.y + 14f, w = area.width - 40f;
            GUI.Label(new Rect(x, y, w - 200f, 36f), "Boss badges", Styles.Title);
            // Badge points against the maximum.
            GUI.Label(new Rect(x + w - 200f, y + 4f, 200f, 30f), "<color=#ffd84a>" + Badges.Points + "</color> / " + Badges.MaxPoints + " points", Styles.TitleRight);
            y += 44f;
            // Badges are earned only on the Challenge preset, and the text names the current
            // preset when it is another one.
            string rule = Presets.Current == Preset.Challenge
                ? "<color=#9fffb0>Challenge preset is on: you can earn badges.</color>"
                : "<color=#ffb38a>Badges can only be earned on the Challenge preset (you're on " + Presets.Current + "). Switch in the Mod Menu (" + Plugin.KeyName(Plugin.ModMenuKey) + ").</color>";
            GUI.Label(new Rect(x, y, w, 60f), rule +
                      "\nBeat a boss with every FishMon that fights it at or under the cap: <b>Bronze</b> = the boss's level, <b>Silver</b> = 80% of it, <b>Gold</b> = 60%. Each FishMon's level counts from when it joins the fight. Bronze is 1 point, Silver 2, Gold 3.",
                      Styles.SmallWrap);
            y += 72f;

            // Bosses listed in Badges' order.
            List<Creature> bosses = Badges.Bosses;
            // Content height is 38 per boss, a 34-unit perks header, and 38 per perk.
            float height = bosses.Count * 38f + 34f + Badges.Perks.Length * 38f;
            Rect box = new Rect(x - 6f, y, w + 12f, area.yMax - 52f - y);
            _badgeScroll = GUI.BeginScrollView(box, _badgeScroll, new Rect(0f, 0f, box.width - 20f, height));
            float ry = 0f, rw = box.width - 28f;
            foreach (Creature boss in bosses) {
                DexEntry e = Fishdex.Get(boss.ID);
                bool seen = e != null && e.Seen;
                // The best tier earned for this boss, or None.
                BadgeTier earned = Badges.Earned(boss.ID);
                Rect row = new Rect(4f, ry, rw, 34f);
                Styles.Fill(row, earned != BadgeTier.None ? new Color(1f, 0.85f, 0.3f, 0.1f) : new Color(1f, 1f, 1f, 0.05f));
                // Anything not typed as a full boss is labelled a mini boss.
                string kind = boss.BossType == BossType.Boss ? "Boss" : "Mini boss";
                GUI.Label(new Rect(row.x + 10f, row.y, rw - 280f, 34f),
                          (seen ? "<b>" + Species.SafeName(boss) + "</b>" : "<color=#6f7890>???</color>") + "  <size=12><color=#9aa6bd>" + kind + "</color></size>", Styles.Small);
                // Tiers 1 to 3 map to BadgeTier values. A higher tier lights every lower one:
                // Silver shows Bronze and Silver filled.
                for (int t = 1; t <= 3; t++) {
                    BadgeTier tier = (BadgeTier)t;
                    // Relies on the enum ordering from Bronze up to Gold.
                    bool has = earned >= tier;
                    // Tier columns are 88 units apart, starting 270 from the row's right edge.
                    GUI.Label(new Rect(row.xMax - 270f + (t - 1) * 88, row.y, 84f, 34f),
                              has ? "<color=" + Badges.TierColor(tier) + ">● " + tier + "</color>" : "<color=#4f5870>○ " + tier + "</color>", Styles.Small);
                }
                ry += 38f;
            }
            ry += 6f;
            GUI.Label(new Rect(4f, ry, rw, 24f), "Perks <size=12><color=#9aa6bd>(they work on every preset)</color></size>", Styles.SmallBold);
            ry += 28f;
            foreach (Perk perk in Badges.Perks) {
                bool unlocked = Badges.Has(perk);
                Rect row = new Rect(4f, ry, rw, 34f);
                Styles.Fill(row, unlocked ? new Color(0.5f, 1f, 0.6f, 0.08f) : new Color(1f, 1f, 1f, 0.04f));
                GUI.Label(new Rect(row.x + 10f, row.y, rw - 160f, 34f), "<b>" + perk.Name + "</b>  <color=#9aa6bd>" + perk.Desc + "</color>", Styles.Small);
                GUI.Label(new Rect(row.xMax - 150f, row.y, 140f, 34f),
                          unlocked ? "<color=#9fffb0>✔ Unlocked</color>" : Badges.Points + "/" + Badges.Needed(perk) + " points", Styles.SmallRight);
                ry += 38f;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// dexNumber is the list position plus one, passed in by DrawDex.
        /// </summary>
        private void DrawDexEntry(Rect area, Creature c, int dexNumber) {
            float x = area.x + 20f, y = area.y + 14f, w = area.width - 40f;
            DexEntry e = Fishdex.Get(c.ID);
            bool seen = e != null && e.Seen;
            bool caught = e != null && e.Caught > 0;
            bool boss = c.BossType != BossType.None;
            // Unseen creatures show only the number and a hint on how to see them.
            if (!seen) {
                GUI.Label(new Rect(x, y, w, 36f), "#" + dexNumber.ToString("000") + "  ???", Styles.Title);
                GUI.Label(new Rect(x, y + 50f, w, 200f),
                          "You haven't seen this creature yet.\n\nA creature goes in the Fishdex when you get close to one, hook one, or fight one. Anything you've already killed in the game's own journal counts as seen.",
                          Styles.BodyWrap);
                return;
            }
            // Species info supplies the name, types, worth, weight and base stats shown below.
            Species.Info info = Fishdex.InfoFor(c);
            GUI.Label(new Rect(x, y, w - 160f, 36f), "#" + dexNumber.ToString("000") + "  " + info.Name, Styles.Title);

            // 230-unit preview square in the top-right, the same spot DrawDex uses for its button
            // layout.
            Rect preview = new Rect(area.xMax - 250f, area.y + 56f, 230f, 230f);
            Styles.Fill(preview, new Color(1f, 1f, 1f, 0.04f));
            // The drip look is used only if it was toggled on and this species has been caught in
            // drip.
            bool drip = _dexDrip && e.DripCaught;
            ModelPreview.Draw(preview, c.ID, drip);
            // The toggle button appears only for species with a drip catch.
            if (e.DripCaught && GUI.Button(new Rect(preview.x + 6f, preview.yMax - 30f, 90f, 24f), drip ? "<color=#ffd84a>★ Drip</color>" : "Normal", Styles.Button))
                _dexDrip = !_dexDrip;

            // Text width leaves room for the preview on the right.
            float tw = w - 250f;
            GUI.Label(new Rect(x + w - 160f, y + 4f, 160f, 30f),
                      boss ? "<color=#ff9a7a>BOSS</color>" : caught ? "<color=#9fffb0>CAUGHT</color>" : "<color=#9aa6bd>SEEN</color>", Styles.TitleRight);
            y += 44f;

            // Bosses can't be caught, so they show worth, defeat count and badge, and nothing
            // after that.
            if (boss) {
                GUI.Label(new Rect(x, y, tw, 24f), "Worth $" + info.Worth + "  ·  Bosses can't be caught.", Styles.Dim);
                y += 30f;
                // Plural handling: 1 reads "time", and 0 or more than 1 reads "times".
                GUI.Label(new Rect(x, y, tw, 24f), "Defeated " + e.Defeated + " time" + (e.Defeated == 1 ? "" : "s") + " while you were there.", Styles.Body);
                y += 32f;
                // The badge line points to the Challenge preset when none has been earned.
                BadgeTier badge = Badges.Earned(c.ID);
                GUI.Label(new Rect(x, y, tw, 24f), badge != BadgeTier.None
                    ? "Badge: <b><color=" + Badges.TierColor(badge) + ">" + badge + "</color></b>"
                    : "Badge: <color=#9aa6bd>none yet (earn one on the Challenge preset)</color>", Styles.Body);
                return;
            }

            Styles.TypeChip(new Rect(x, y, 90f, 24f), info.Type1);
            if (info.Type2 != MonType.None) Styles.TypeChip(new Rect(x + 96f, y, 90f, 24f), info.Type2);
            y += 30f;
            // The catch estimate is shown only for catchable creatures with catch difficulty above
            // zero.
            string chance = Fishdex.Catchable(c) && Plugin.CatchDifficulty.Value > 0f
                ? string.Format("  ·  catch chance ~{0:P0}", Catching.Estimate(c, false)) : "";
            GUI.Label(new Rect(x, y, tw, 22f), string.Format("Worth ${0}  ·  about {1:0.##} kg{2}", info.Worth, info.Weight, chance), Styles.Dim);
            // Birds get an extra line saying they can't be caught.
            if (c.Bird != null) {
                y += 22f;
                GUI.Label(new Rect(x, y, tw, 22f), "<color=#ff9a7a>Birds can't be caught.</color>", Styles.Dim);
            }
            // Species added through the API carry their own location text.
            SpeciesDef def = FishMonAPI.FromItem(c);
            if (def != null) {
                y += 22f;
                GUI.Label(new Rect(x, y, tw, 22f), "<color=#9fd3ff>Found on:</color> " + def.WhereText, Styles.Dim);
            }
            y += 30f;

            // The chain comes from the base name, so every evolution after this species is listed.
            EvoStage[] chain = Evolutions.ChainFor(info.Name);
            string line = info.Name;
            foreach (EvoStage st in chain) {
                // Shows the type each stage gains: the new second type if set, otherwise the new
                // first type.
                MonType gained = st.NewType2 != MonType.None ? st.NewType2 : st.NewType1;
                line += "  →  " + st.Name + " <size=12><color=#9aa6bd>(Lv. " + st.Level + (gained != MonType.None ? ", +" + gained : "") + ")</color></size>";
            }
            GUI.Label(new Rect(x, y, tw, 22f), "Evolution", Styles.SmallBold);
            y += 22f;
            // Arrows become line breaks so a long chain wraps one stage per line.
            GUI.Label(new Rect(x, y, tw, 66f), line.Replace("  →  ", "\n→ "), Styles.SmallWrap);
            y += 72f;

            // Base stats and move lists stay hidden until at least one is caught.
            if (!caught) {
                GUI.Label(new Rect(x, y, tw, 80f), "Catch one to see its base stats and the moves it learns.", Styles.BodyWrap);
                return;
            }

            GUI.Label(new Rect(x, y, 200f, 22f), "Base stats", Styles.SmallBold);
            y += 24f;
            for (int s = 0; s < 6; s++) {
                GUI.Label(new Rect(x, y, 120f, 22f), Stat.Long[s], Styles.Small);
                GUI.Label(new Rect(x + 120f, y, 50f, 22f), info.BaseStats[s].ToString(), Styles.SmallBold);
                // The bar is scaled to 160 like on the summary page, and its width is capped at
                // 200.
                Styles.Bar(new Rect(x + 170f, y + 7f, Mathf.Min(200f, tw - 180f), 8f), info.BaseStats[s] / 160f, new Color(0.9f, 0.75f, 0.35f));
                y += 22f;
            }
            GUI.Label(new Rect(x, y, 300f, 22f), "Total " + info.BaseStats.Sum(), Styles.Dim);
            y += 28f;

            // Counts owned FishMon of this species across the party and Box.
            int owned = FishMonStorage.Party.Concat(FishMonStorage.Box).Count(m => m.SpeciesId == c.ID);
            // Best IVs are shown as at least 0.
            GUI.Label(new Rect(x, y, w, 22f),
                      "Caught " + e.Caught + "×  ·  Best IVs " + Mathf.Max(0, e.BestIVs) + "/186  ·  Highest Lv. " + e.BestLevel +
                      (e.DripCaught ? "  ·  <color=#ffd84a>★ Drip caught</color>" : ""), Styles.Small);
            y += 22f;
            GUI.Label(new Rect(x, y, w, 22f), "First caught " + e.FirstCaught + "  ·  You own " + owned + " right now", Styles.Dim);
            y += 30f;

            GUI.Label(new Rect(x, y, w, 22f), "Moves it can learn", Styles.SmallBold);
            y += 24f;
            List<Move> pool = Fishdex.MovePool(info);
            Rect box = new Rect(x, y, w, area.yMax - 40f - y);
            float cw = (w - 20f) / 3f;
            // Three moves per row: 7 moves need 3 rows, giving content 84 units tall.
            int rows = Mathf.CeilToInt(pool.Count / 3f);
            Rect view = new Rect(0f, 0f, w - 20f, rows * 28);
            _dexEntryScroll = GUI.BeginScrollView(box, _dexEntryScroll, view);
            for (int i = 0; i < pool.Count; i++) {
                Move mv = pool[i];
                // Move 4 lands in the middle column of the second row.
                Rect cell = new Rect(i % 3 * cw, i / 3 * 28, cw - 6f, 24f);
                Styles.Fill(cell, TypeChart.ColorOf(mv.Type) * new Color(1f, 1f, 1f, 0.45f));
                GUI.Label(new Rect(cell.x + 6f, cell.y, cell.width - 8f, cell.height),
                          "<size=12><color=#d0d8e8>Lv " + mv.LearnLevel + "</color></size>  <b>" + mv.Name + "</b>", Styles.Small);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Writes the trimmed text back only if it differs, and saves then. A buffer of only spaces
        /// becomes an empty nickname.
        /// </summary>
        private void CommitRename() {
            // Trimming before comparing means adding trailing spaces alone doesn't trigger a save.
            if (_renameTarget != null && _renameBuffer != null && _renameBuffer.Trim() != _renameTarget.Nickname) {
                _renameTarget.Nickname = _renameBuffer.Trim();
                FishMonStorage.Save();
            }
            // Always drops the target, so the next DrawDetails reloads the buffer from the
            // FishMon.
            _renameTarget = null;
        }

        // -------------------------------------------------------------------- paying
        private static bool TryPay(int cost, string what) {
            // A cost of zero or less is free and always succeeds, without touching money.
            if (cost <= 0) return true;
            MoneyManager mm = MoneyManager.Instance;
            Player p = Player.LocalPlayer;
            // Without the money manager or a local player there is nothing to charge, so the
            // purchase fails.
            if (mm == null || p == null) {
                ShowToast("You can't buy anything right now.", Bad);
                return false;
            }
            // Checked up front so the toast can show both the price and the current balance.
            if (!MoneyManager.CanAfford(cost, Currency.Money)) {
                ShowToast("You need $" + cost + " to " + what + ". You have $" + MoneyManager.Money + ".", Bad);
                return false;
            }
            try {
                // Where the server is initialized locally, money is removed directly. Otherwise
                // the charge goes through the server's BuyBait call with a count of 1 and this
                // cost, which is only tried when more than one bait exists.
                if (mm.IsServerInitialized) MoneyManager.RemoveMoney(cost, p, Currency.Money);
                else if (Server.Instance != null && GameInfo.AllBaits.Count > 1) Server.Instance.BuyBait(p, 1, cost);
                else {
                    ShowToast("Couldn't reach the host to pay.", Bad);
                    return false;
                }
            } catch (Exception e) {
                Plugin.Log.LogError("FishMon payment failed: " + e);
                ShowToast("Payment failed.", Bad);
                return false;
            }
            // Reached only after a charge call returned without throwing.
            return true;
        }

        /// <summary>
        /// Heals the party and Box together. Fainted FishMon are not revived.
        /// </summary>
        private void HealAll(int cost) {
            List<FishMon> all = FishMonStorage.Party.Concat(FishMonStorage.Box).ToList();
            int fainted = all.Count(m => m.Fainted);
            // If every non-fainted FishMon is already full, nothing is charged. When all of them
            // have fainted, the set is empty, so this also returns early with the revive hint.
            if (all.Where(m => !m.Fainted).All(m => m.CurrentHp >= m.MaxHp)) {
                ShowToast(fainted > 0 ? "Everyone else is at full health. Fainted FishMon need a Revive." : "Everyone is already at full health!");
                return;
            }
            // Charges before healing, so a failed payment changes nothing.
            if (!TryPay(cost, "heal your FishMon")) return;
            // Healing happens only after a successful payment.
            FishMonStorage.HealAll();
            ShowToast(fainted > 0 ? "Healed! (" + fainted + " fainted FishMon still need a Revive.)" : "Your FishMon are fighting fit!",
                      new Color(0.6f, 1f, 0.7f));
        }

        /// <summary>
        /// A FishMon that isn't fainted is left alone and nothing is charged.
        /// </summary>
        private void Revive(FishMon m) {
            if (!m.Fainted) return;
            // Charges the configured revive price first.
            if (!TryPay(Plugin.ReviveCost.Value, "revive " + m.DisplayName)) return;
            // The setting is a percentage: 50 revives at half of max HP.
            m.Revive(Plugin.ReviveHpPercent.Value / 100f);
            FishMonStorage.Save();
            ShowToast(m.DisplayName + " was revived! (" + m.CurrentHp + "/" + m.MaxHp + " HP)", new Color(0.6f, 1f, 0.7f));
            try { AudioManager.PlayGlobalClip("Confetti", false, 1f, 0.1f, false); } catch { }
        }

        /// <summary>
        /// Charges before rolling, so a failed payment keeps the current ability.
        /// </summary>
        private void RerollAbility(FishMon m) {
            if (!TryPay(Plugin.AbilityRerollCost.Value, "reroll " + m.DisplayName + "'s ability")) return;
            AbilityInfo before = m.AbilityInfo;
            // The current ability and shiny flag are passed to the roll. A fresh random source is
            // made for each reroll.
            m.Ability = Abilities.Roll(new System.Random(), m.Shiny, m.Ability);
            // A new ability always starts switched on.
            m.AbilityOn = true;
            FishMonStorage.Save();
            AbilityInfo after = m.AbilityInfo;
            // Both the old and new names are shown, with "nothing" when there was no ability
            // before.
            ShowToast(m.DisplayName + "'s ability changed from " + (before?.Name ?? "nothing") + " to <color=" +
                      Abilities.RarityColor(after.Rarity) + ">" + after.Name + " (" + after.Rarity + ")</color>!",
                      new Color(0.8f, 0.9f, 1f), 5f);
        }

        /// <summary>
        /// Adds the price only when there is one: "Revive" at 200 becomes "Revive ($200)", and at 0
        /// it stays "Revive".
        /// </summary>
        private static string CostLabel(string label, int cost) {
            return cost <= 0 ? label : label + " ($" + cost + ")";
        }

        // -------------------------------------------------------------------- items
        private void DrawItemTab(Rect r, FishMon m) {
            // Top strip shows what is held. The list below sells every item.
            float x = r.x, w = r.width, y = r.y;
            ItemInfo held = m.ItemInfo;
            Rect top = new Rect(x, y, w, 58f);
            Styles.Fill(top, new Color(1f, 1f, 1f, 0.05f));
            // A held item can be taken back here.
            if (held != null) {
                GUI.Label(new Rect(top.x + 12f, top.y + 4f, w - 180f, 26f), "Holding: <b><color=#ffd84a>" + held.Name + "</color></b>", Styles.Small);
                GUI.Label(new Rect(top.x + 12f, top.y + 28f, w - 180f, 24f), held.Desc, Styles.Dim);
                if (GUI.Button(new Rect(top.xMax - 150f, top.y + 12f, 140f, 34f), "Take back", Styles.Button)) TakeItem(m);
            } else {
                GUI.Label(new Rect(top.x + 12f, top.y + 4f, w - 24f, 26f), "Not holding anything.", Styles.Small);
                GUI.Label(new Rect(top.x + 12f, top.y + 28f, w - 24f, 24f), "Buy an item below, then give it to this FishMon. It can hold one at a time.", Styles.Dim);
            }
            y = top.yMax + 12f;
            GUI.Label(new Rect(x, y, w, 22f), "Items  <color=#9aa6bd>(you have $" + MoneyManager.Money + ")</color>", Styles.SmallBold);
            y += 26f;

            Rect box = new Rect(x, y, w, r.yMax - y);
            float rowH = 54f;
            // Item rows are 54 units plus 6 of spacing.
            _itemScroll = GUI.BeginScrollView(box, _itemScroll, new Rect(0f, 0f, w - 20f, Items.All.Length * (rowH + 6f)));
            for (int i = 0; i < Items.All.Length; i++) {
                ItemInfo it = Items.All[i];
                Rect row = new Rect(0f, i * (rowH + 6f), w - 22f, rowH);
                // Highlights the row of the item this FishMon is holding.
                bool holding = m.Holds(it.Id);
                Styles.Fill(row, holding ? new Color(1f, 0.85f, 0.3f, 0.12f) : new Color(1f, 1f, 1f, 0.05f));
                // Bag count for this item, shown as "×n" when above zero.
                int have = FishMonStorage.BagCount(it.Id);
                string count = have > 0 ? "  <size=13><color=#9fffb0>×" + have + "</color></size>" : "";
                string oneUse = it.OneUse ? "  <size=12><color=#9aa6bd>one use</color></size>" : "";
                GUI.Label(new Rect(row.x + 10f, row.y + 3f, row.width - 250f, 24f), "<b>" + it.Name + "</b>" + count + oneUse, Styles.Small);
                GUI.Label(new Rect(row.x + 10f, row.y + 27f, row.width - 250f, 22f), it.Desc, Styles.Dim);
                // Give works only with one in the bag and when this FishMon isn't already holding
                // that item.
                GUI.enabled = have > 0 && !holding;
                if (GUI.Button(new Rect(row.xMax - 232f, row.y + 10f, 90f, 34f), "Give", Styles.Button)) GiveItem(m, it);
                GUI.enabled = true;
                // A price of zero reads "Get (free)". TryPay treats it as free.
                int price = Items.PriceOf(it);
                // Buying goes into the bag. Giving is a separate step.
                if (GUI.Button(new Rect(row.xMax - 134f, row.y + 10f, 128f, 34f), price > 0 ? "Buy ($" + price + ")" : "Get (free)", Styles.Button)) BuyItem(it);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Pays first. The item is added to the bag only after payment succeeds.
        /// </summary>
        private void BuyItem(ItemInfo it) {
            // Payment failures show their own toast, so this just returns.
            if (!TryPay(Items.PriceOf(it), "buy a " + it.Name)) return;
            FishMonStorage.AddToBag(it.Id, 1);
            ShowToast("Bought a " + it.Name + "! (" + FishMonStorage.BagCount(it.Id) + " in your bag)", new Color(1f, 0.85f, 0.4f), 3f);
            try { AudioManager.PlayGlobalClip("Hitmarker", false, 1f, 0.1f, false); } catch { }
        }

        /// <summary>
        /// Takes one from the bag first, and does nothing if there is none.
        /// </summary>
        private void GiveItem(FishMon m, ItemInfo it) {
            // The bag is checked and reduced in one call before anything else changes.
            if (!FishMonStorage.TakeFromBag(it.Id)) return;
            ItemInfo old = m.ItemInfo;
            // A previously held item goes back into the bag, so swapping never loses an item.
            if (old != null) FishMonStorage.AddToBag(old.Id, 1);
            // The new item is set only after the old one was returned.
            m.Item = it.Id;
            FishMonStorage.Save();
            ShowToast(old != null
                ? m.DisplayName + " is now holding a " + it.Name + ". The " + old.Name + " went back in your bag."
                : m.DisplayName + " is now holding a " + it.Name + ".", new Color(0.7f, 0.9f, 1f), 3.5f);
        }

        /// <summary>
        /// Moves the held item back into the bag and clears the slot. Nothing happens when it holds
        /// nothing.
        /// </summary>
        private void TakeItem(FishMon m) {
            ItemInfo held = m.ItemInfo;
            if (held == null) return;
            // Cleared before the bag is refilled, so the item never counts in both places.
            m.Item = HeldItem.None;
            FishMonStorage.AddToBag(held.Id, 1);
            ShowToast("Took the " + held.Name + " from " + m.DisplayName + ".", new Color(0.7f, 0.9f, 1f), 3f);
        }

        // -------------------------------------------------------------------- players: trades and battles
        private void DrawTrade(Rect win, float h) {
            // The Players tab splits into a left list and a right detail area.
            Rect left = new Rect(win.x + 16f, win.y + 62f, 330f, h - 78f);
            Rect right = new Rect(left.xMax + 10f, win.y + 62f, win.xMax - left.xMax - 26f, h - 78f);
            Styles.Fill(left, Styles.PanelDark);
            Styles.Fill(right, Styles.PanelDark);
            // During a trade, the left side lists FishMon to offer and the right side shows both
            // offers. Battles and requests are hidden until it ends.
            if (Trade.State == Trade.Phase.Trading) {
                DrawTradePickList(left);
                DrawTradeOffers(right);
                return;
            }
            // Otherwise the left side lists players, and the right side shows the battle if one is
            // starting or running, or else the requests.
            DrawTradePlayers(left);
            if (Battle.State != Battle.Phase.Idle) {
                DrawBattlePanel(right);
                return;
            }
            DrawTradeRequests(right);
        }

        /// <summary>
        /// Lists players with the mod, each with Battle and Trade buttons.
        /// </summary>
        private void DrawTradePlayers(Rect r) {
            GUI.Label(new Rect(r.x + 14f, r.y + 10f, r.width - 28f, 26f), "Players with FishMon", Styles.BodyBold);
            // An empty list shows an explanation instead of rows.
            List<Player> players = Net.ModPlayers();
            if (players.Count == 0) {
                GUI.Label(new Rect(r.x + 14f, r.y + 44f, r.width - 28f, 200f),
                          "Nobody else here has the FishMon mod yet.\n\nTo trade or battle, both of you need this version of the mod, and so does the host.", Styles.SmallWrap);
                return;
            }
            Rect box = new Rect(r.x + 6f, r.y + 44f, r.width - 12f, r.height - 52f);
            _tradeScroll = GUI.BeginScrollView(box, _tradeScroll, new Rect(0f, 0f, box.width - 20f, players.Count * 50f));
            for (int i = 0; i < players.Count; i++) {
                Player p = players[i];
                Rect row = new Rect(4f, i * 50f, box.width - 28f, 44f);
                Styles.Fill(row, new Color(1f, 1f, 1f, 0.06f));
                GUI.Label(new Rect(row.x + 10f, row.y, row.width - 196f, row.height), p.SteamName, Styles.Small);
                // Battle is available only when no battle is asked, waiting or running.
                GUI.enabled = Battle.State == Battle.Phase.Idle;
                if (GUI.Button(new Rect(row.xMax - 180f, row.y + 6f, 86f, 32f), "Battle", Styles.Button)) Battle.Ask(p);
                // Trade likewise needs the trade system to be idle.
                GUI.enabled = Trade.State == Trade.Phase.Idle;
                if (GUI.Button(new Rect(row.xMax - 88f, row.y + 6f, 82f, 32f), "Trade", Styles.Button)) Trade.Ask(p);
                GUI.enabled = true;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Shows the state of an outgoing trade request, incoming requests, or help text.
        /// </summary>
        private void DrawTradeRequests(Rect r) {
            float x = r.x + 18f, w = r.width - 36f;
            float y = r.y + 10f;
            // While asking someone to trade, only a waiting message and Cancel are shown.
            if (Trade.State == Trade.Phase.Asking) {
                GUI.Label(new Rect(x, y, w, 26f), "Waiting...", Styles.BodyBold);
                GUI.Label(new Rect(x, y + 34f, w, 60f), "Asked <b>" + Trade.PartnerName + "</b> to trade. Waiting for them to accept.", Styles.SmallWrap);
                if (GUI.Button(new Rect(x, y + 100f, 160f, 36f), "Cancel", Styles.Button)) Trade.CancelNow();
                return;
            }
            GUI.Label(new Rect(x, y, w, 26f), "Requests", Styles.BodyBold);
            // Snapshots of both invite lists, so accepting or declining during the loop can't
            // change the collections being drawn.
            List<Trade.Invite> trades = Trade.Invites.ToList();
            List<Battle.Invite> battles = Battle.Invites.ToList();
            // With no requests, the help text explains how battles and trades work.
            if (trades.Count == 0 && battles.Count == 0) {
                GUI.Label(new Rect(x, y + 34f, w, r.height - 50f),
                    "No one has asked to trade or battle yet.\n\n<b>Battles</b>\nPress <b>Battle</b> next to a player who's close by. Once they accept, the FishMon you both have out fight it out halfway between you, and you can walk around and watch. Afterwards HP and items go back to how they were, and both FishMon get EXP (the winner gets the most).\n\n<b>Trading</b>\n1. Press <b>Trade</b> next to a player.\n2. Once they accept, each of you picks a FishMon to offer. You can see each other's stats, ability and IVs.\n3. When you're both happy, you both press <b>Confirm trade</b>. Changing your offer resets both confirmations.",
                    Styles.SmallWrap);
                return;
            }
            // Battle requests first, then trade requests.
            int total = battles.Count + trades.Count;
            // One scroll list holds both kinds, battles first.
            Rect box = new Rect(r.x + 6f, y + 40f, r.width - 12f, r.height - 50f);
            _tradeInviteScroll = GUI.BeginScrollView(box, _tradeInviteScroll, new Rect(0f, 0f, box.width - 20f, total * 56f));
            for (int i = 0; i < total; i++) {
                // The first rows are battles and the rest trades. Example: 2 battles and 1 trade
                // put the trade at row 2, which is trades[0].
                bool isBattle = i < battles.Count;
                Rect row = new Rect(4f, i * 56f, box.width - 28f, 50f);
                Styles.Fill(row, isBattle ? new Color(1f, 0.5f, 0.3f, 0.1f) : new Color(1f, 0.85f, 0.3f, 0.08f));
                // Trade rows subtract the battle count to get their own index.
                string name = isBattle ? battles[i].Name : trades[i - battles.Count].Name;
                GUI.Label(new Rect(row.x + 12f, row.y, row.width - 260f, row.height), "<b>" + name + "</b> wants to " + (isBattle ? "battle" : "trade"), Styles.Small);
                // Both buttons are drawn before either is handled. Accept wins if both register on
                // the same event.
                bool accept = GUI.Button(new Rect(row.xMax - 236f, row.y + 8f, 110f, 34f), "Accept", Styles.Button);
                bool decline = GUI.Button(new Rect(row.xMax - 118f, row.y + 8f, 110f, 34f), "Decline", Styles.DangerButton);
                // Each click goes to the system that owns the invite.
                if (isBattle) {
                    if (accept) Battle.AcceptInvite(battles[i]);
                    else if (decline) Battle.DeclineInvite(battles[i]);
                } else if (accept) Trade.AcceptInvite(trades[i - battles.Count]);
                else if (decline) Trade.DeclineInvite(trades[i - battles.Count]);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Lists party then Box FishMon for offering, and locks the list once this side has
        /// confirmed.
        /// </summary>
        private void DrawTradePickList(Rect r) {
            // The heading changes once the offer is locked in.
            GUI.Label(new Rect(r.x + 14f, r.y + 10f, r.width - 28f, 26f), Trade.IConfirmed ? "Your offer is locked in" : "Pick a FishMon to offer", Styles.BodyBold);
            // Party first, so index below the party count means party, and the rest are marked
            // Box.
            List<FishMon> all = FishMonStorage.Party.Concat(FishMonStorage.Box).ToList();
            int partyCount = FishMonStorage.Party.Count;
            Rect box = new Rect(r.x + 6f, r.y + 44f, r.width - 12f, r.height - 52f);
            _tradeScroll = GUI.BeginScrollView(box, _tradeScroll, new Rect(0f, 0f, box.width - 20f, all.Count * 46f));
            // Disabled rows can't change the offer after confirming.
            GUI.enabled = !Trade.IConfirmed;
            for (int i = 0; i < all.Count; i++) {
                FishMon m = all[i];
                Rect row = new Rect(4f, i * 46f, box.width - 28f, 40f);
                bool offered = m == Trade.MyOffer;
                Styles.Fill(row, offered ? new Color(0.25f, 0.45f, 0.7f, 0.9f) : new Color(1f, 1f, 1f, 0.06f));
                string shiny = m.Shiny ? "<color=#ffd84a>★</color>" : "";
                // Box members get a tag.
                string where = i < partyCount ? "" : "  <size=12><color=#9aa6bd>Box</color></size>";
                string fainted = m.Fainted ? "  <size=12><color=#ff9a9a>fainted</color></size>" : "";
                GUI.Label(new Rect(row.x + 10f, row.y, row.width - 20f, row.height),
                          shiny + m.DisplayName + "  <size=13>Lv." + m.Level + "</size>" + where + fainted, Styles.Small);
                // Clicking a row makes that FishMon the offer. Trade resets confirmations when the
                // offer changes.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) Trade.SetOffer(m);
            }
            GUI.enabled = true;
            GUI.EndScrollView();
        }

        /// <summary>
        /// Two side-by-side cards for both offers, a status line, and the confirm and cancel
        /// buttons.
        /// </summary>
        private void DrawTradeOffers(Rect r) {
            float pad = 14f, gap = 12f;
            // Card width is the inner width minus the gap, halved.
            float cw = (r.width - pad * 2f - gap) / 2f;
            // Cards leave 140 units below for status and buttons.
            float ch = r.height - 140f;
            Rect mine = new Rect(r.x + pad, r.y + pad, cw, ch);
            Rect theirs = new Rect(mine.xMax + gap, mine.y, cw, ch);
            // Each card gets a green border once its side has confirmed.
            DrawTradeCard(mine, "You offer", Trade.MyOffer, Trade.IConfirmed);
            DrawTradeCard(theirs, Trade.PartnerName + " offers", Trade.TheirOffer, Trade.TheyConfirmed);

            float y = mine.yMax + 14f;
            // Status priority: both confirmed, only this side, only the partner, no offer here, no
            // offer there, then ready to confirm.
            string status = Trade.IConfirmed && Trade.TheyConfirmed ? "Trading..."
                : Trade.IConfirmed ? "You confirmed. Waiting for " + Trade.PartnerName + "..."
                : Trade.TheyConfirmed ? "<color=#9fffb0>" + Trade.PartnerName + " confirmed!</color> Confirm too to trade."
                : Trade.MyOffer == null ? "Pick one of your FishMon on the left."
                : Trade.TheirOffer == null ? "Waiting for " + Trade.PartnerName + " to pick a FishMon..."
                : "Happy with it? Both of you need to confirm.";
            GUI.Label(new Rect(r.x + pad, y, r.width - pad * 2f, 26f), status, Styles.Small);

            // Confirm follows Trade.CanConfirm. Cancel is always available.
            GUI.enabled = Trade.CanConfirm;
            if (GUI.Button(new Rect(r.x + pad, r.yMax - 58f, 220f, 44f), "Confirm trade", Styles.Button)) Trade.ConfirmNow();
            GUI.enabled = true;
            // Cancel ends the trade at any stage.
            if (GUI.Button(new Rect(r.xMax - pad - 180f, r.yMax - 58f, 180f, 44f), "Cancel trade", Styles.DangerButton)) Trade.CancelNow();
        }

        /// <summary>
        /// Shows one side's offer: stats, ability, IVs, HP and moves. An empty offer shows a
        /// placeholder.
        /// </summary>
        private void DrawTradeCard(Rect r, string title, FishMon m, bool confirmed) {
            Styles.Fill(r, new Color(1f, 1f, 1f, 0.05f));
            // A confirmed offer gets a green border.
            if (confirmed) Styles.Border(r, new Color(0.5f, 1f, 0.6f, 0.9f), 2f);
            float x = r.x + 14f, w = r.width - 28f;
            float y = r.y + 10f;
            GUI.Label(new Rect(x, y, w, 22f), title + (confirmed ? "  <color=#9fffb0>✔ confirmed</color>" : ""), Styles.Dim);
            y += 28f;
            // With nothing offered yet, only the title and a centred placeholder are drawn.
            if (m == null) {
                GUI.Label(new Rect(x, r.y + r.height / 2f - 20f, w, 40f), "<color=#9aa6bd>Nothing picked yet</color>", Styles.Center);
                return;
            }
            string shiny = m.Shiny ? "<color=#ffd84a>★ </color>" : "";
            // Evolution stage shown as diamonds, one per stage.
            string pips = m.Stage > 0 ? "  <size=12><color=#ffd84a>" + new string('◆', m.Stage) + "</color></size>" : "";
            GUI.Label(new Rect(x, y, w, 28f), shiny + m.DisplayName + pips, Styles.BodyBold);
            y += 28f;
            GUI.Label(new Rect(x, y, w, 22f), m.SpeciesName + "  ·  Lv. " + m.Level, Styles.Small);
            y += 26f;
            Styles.TypeChip(new Rect(x, y, 78f, 22f), m.Type1);
            // The second type chip is skipped when it is None or repeats the first type.
            if (m.Type2 != MonType.None && m.Type2 != m.Type1) Styles.TypeChip(new Rect(x + 84f, y, 78f, 22f), m.Type2);
            y += 32f;
            GUI.Label(new Rect(x, y, w, 22f), Natures.All[m.Nature].Name + " nature", Styles.Small);
            y += 24f;
            AbilityInfo ability = m.AbilityInfo;
            if (ability != null) {
                string col = Abilities.RarityColor(ability.Rarity);
                GUI.Label(new Rect(x, y, w, 22f),
                          "Ability: <b><color=" + col + ">" + ability.Name + "</color></b> <size=12><color=" + col + ">" + ability.Rarity + "</color></size>", Styles.Small);
                y += 24f;
            }
            GUI.Label(new Rect(x, y, w, 22f), "IVs " + m.IVTotal + "/186  <color=#9aa6bd>(" + m.IVJudge() + ")</color>", Styles.Small);
            y += 24f;
            string hp = m.Fainted ? "<color=#ff9a9a>Fainted</color>" : "HP " + m.CurrentHp + "/" + m.MaxHp;
            GUI.Label(new Rect(x, y, w, 22f), hp + "  ·  Bosses defeated: " + m.BossesDefeated, Styles.Small);
            y += 30f;
            GUI.Label(new Rect(x, y, w, 20f), "Moves", Styles.SmallBold);
            y += 22f;
            // Moves are listed one per line, 21 units apart.
            foreach (Move mv in m.GetMoves()) {
                // Stops listing moves once the next line would pass the card's bottom.
                if (y > r.yMax - 24f) return;
                GUI.Label(new Rect(x, y, w, 20f),
                          "<color=#" + ColorUtility.ToHtmlStringRGB(TypeChart.ColorOf(mv.Type)) + ">■</color> " + mv.Name +
                          " <size=12><color=#9aa6bd>Pow " + mv.Power + "</color></size>", Styles.Small);
                y += 21f;
            }
        }

        // ------------------------------------------------------------------ battles
        private void DrawBattlePanel(Rect r) {
            // Right-hand battle area: the waiting states, then fighter cards, the timer, the rules
            // and Forfeit.
            float x = r.x + 18f, w = r.width - 36f;
            float y = r.y + 10f;

            // While asking or waiting for a start, only a message and Cancel are shown.
            if (Battle.State == Battle.Phase.Asking || Battle.State == Battle.Phase.Waiting) {
                bool asking = Battle.State == Battle.Phase.Asking;
                GUI.Label(new Rect(x, y, w, 26f), asking ? "Waiting..." : "Getting ready...", Styles.BodyBold);
                GUI.Label(new Rect(x, y + 34f, w, 60f), asking
                    ? "Asked <b>" + Battle.PartnerName + "</b> to battle. Waiting for them to accept."
                    : "Starting the battle with <b>" + Battle.PartnerName + "</b>...", Styles.SmallWrap);
                if (GUI.Button(new Rect(x, y + 100f, 160f, 36f), "Cancel", Styles.Button)) Battle.CancelNow();
                return;
            }

            GUI.Label(new Rect(x, y, w, 26f), "Battle vs " + Battle.PartnerName, Styles.BodyBold);
            y += 40f;

            float gap = 12f, half = (w - gap) / 2f, ch = 150f;
            // The local fighter comes from the battle's companion and may be null before one is
            // assigned.
            FishMon mine = Battle.Fighter != null ? Battle.Fighter.Mon : null;
            RemoteCompanion theirs = Battle.OpponentBody;
            // Local HP is computed from the FishMon's own numbers, with max HP kept at least 1. No
            // local fighter shows an empty bar.
            DrawBattleCard(new Rect(x, y, half, ch), "Your FishMon", mine,
                           mine != null ? (float)mine.CurrentHp / Mathf.Max(1, mine.MaxHp) : 0f, mine != null ? mine.Status : null);
            // Opponent HP comes from its remote body, and shows full when there is no body yet.
            DrawBattleCard(new Rect(x + half + gap, y, half, ch), Battle.PartnerName + "'s FishMon", Battle.Opponent,
                           theirs != null ? theirs.HpFrac : 1f, theirs != null ? theirs.Status : null);
            y += ch + 16f;

            // Countdown shows seconds to the start. Otherwise minutes and seconds remain: 75.4 s
            // reads "1:15".
            string timer = Battle.State == Battle.Phase.Countdown
                ? "Starting in <b>" + Battle.CountdownLeft + "</b>..."
                : string.Format("Time left: <b>{0}:{1:00}</b>", Mathf.FloorToInt(Battle.TimeLeft / 60f), Mathf.FloorToInt(Battle.TimeLeft % 60f));
            GUI.Label(new Rect(x, y, w, 24f), timer, Styles.Small);
            y += 30f;
            GUI.Label(new Rect(x, y, w, 90f),
                "Close this menu and walk around to watch! Stay within 80 m of the battle, or you forfeit. " +
                "If time runs out, it's a draw.", Styles.SmallWrap);

            // Forfeit uses the same cancel call as backing out of a request.
            if (GUI.Button(new Rect(x, r.yMax - 58f, 180f, 44f), "Forfeit", Styles.DangerButton)) Battle.CancelNow();
        }

        /// <summary>
        /// Border colour of the battle overlay.
        /// </summary>
        private static readonly Color BattleOrange = new Color(1f, 0.55f, 0.3f);

        // One fighter's card, used for both sides so the fight reads from a glance.
        private void DrawBattleCard(Rect r, string title, FishMon m, float hpFrac, StatusState status) {
            Styles.Fill(r, new Color(1f, 1f, 1f, 0.05f));
            float x = r.x + 12f, w = r.width - 24f;
            float y = r.y + 8f;
            GUI.Label(new Rect(x, y, w, 22f), title, Styles.Dim);
            y += 26f;
            // Without a FishMon only the title is drawn.
            if (m == null) return;

            string shiny = m.Shiny ? "<color=#ffd84a>★ </color>" : "";
            GUI.Label(new Rect(x, y, w, 26f), shiny + m.DisplayName + "  <size=13>Lv." + m.Level + "</size>" + Statuses.RichTag(status), Styles.BodyBold);
            y += 30f;

            Styles.TypeChip(new Rect(x, y, 78f, 22f), m.Type1);
            if (m.Type2 != MonType.None && m.Type2 != m.Type1) Styles.TypeChip(new Rect(x + 84f, y, 78f, 22f), m.Type2);
            y += 32f;

            // Bar and percentage both use the fraction passed in.
            Styles.HpBar(new Rect(x, y, w, 12f), hpFrac);
            y += 18f;
            // Fraction is clamped and rounded to a whole percent: 0.456 shows 46%.
            GUI.Label(new Rect(x, y, w, 22f), "HP " + Mathf.RoundToInt(Mathf.Clamp01(hpFrac) * 100f) + "%", Styles.Small);
        }

        // The fight's state over the top of the screen while you're off in the world.
        private void DrawBattleHud() {
            // Shown only during a live battle, and only when both fighters are known.
            if (!Battle.InBattle) return;
            FishMon mine = Battle.Fighter != null ? Battle.Fighter.Mon : null;
            FishMon theirs = Battle.Opponent;
            // Either side missing means there is nothing to compare yet, so nothing is drawn.
            if (mine == null || theirs == null) return;
            RemoteCompanion enemy = Battle.OpponentBody;

            // 640 by 66 plate centred at the top of the virtual screen.
            float w = 640f, h = 66f;
            Rect plate = new Rect((VW - w) / 2f, 16f, w, h);
            Styles.Fill(plate, new Color(0.06f, 0.08f, 0.12f, 0.85f));
            Styles.Border(plate, BattleOrange, 2f);

            // Each side gets (640 − 120) / 2 = 260 units, leaving 120 in the middle for VS and the
            // clock.
            float half = (w - 120f) / 2f;
            Rect left = new Rect(plate.x + 14f, plate.y + 8f, half - 14f, h - 16f);
            // The right half starts half-width from the plate's right edge, mirroring the left.
            Rect right = new Rect(plate.xMax - half, plate.y + 8f, half - 14f, h - 16f);

            GUI.Label(new Rect(left.x, left.y, left.width, 22f), mine.DisplayName + "  <size=12>Lv." + mine.Level + Statuses.RichTag(mine.Status) + "</size>", Styles.SmallBold);
            Styles.HpBar(new Rect(left.x, left.y + 28f, left.width, 10f), (float)mine.CurrentHp / Mathf.Max(1, mine.MaxHp));

            GUI.Label(new Rect(right.x, right.y, right.width, 22f), theirs.DisplayName + "  <size=12>Lv." + theirs.Level + (enemy != null ? Statuses.RichTag(enemy.Status) : "") + "</size>", Styles.SmallBold);
            // The opponent's bar uses its remote body's fraction, or full if it has no body.
            Styles.HpBar(new Rect(right.x, right.y + 28f, right.width, 10f), enemy != null ? enemy.HpFrac : 1f);
            GUI.Label(new Rect(right.x, right.y + 38f, right.width, 18f), "<size=11><color=#9fc4ff>" + Battle.PartnerName + "</color></size>", Styles.Small);

            Rect mid = new Rect(plate.x + half, plate.y, 120f, h);
            // Same clock format as the battle panel: a countdown number, or minutes:seconds left.
            string clock = Battle.State == Battle.Phase.Countdown
                ? "<b>" + Battle.CountdownLeft + "</b>"
                : string.Format("{0}:{1:00}", Mathf.FloorToInt(Battle.TimeLeft / 60f), Mathf.FloorToInt(Battle.TimeLeft % 60f));
            GUI.Label(new Rect(mid.x, mid.y + 6f, mid.width, 26f), "<b><color=#ff9a5a>VS</color></b>", Styles.Center);
            GUI.Label(new Rect(mid.x, mid.y + 32f, mid.width, 26f), "<size=13>" + clock + "</size>", Styles.Center);
        }
    }
}
