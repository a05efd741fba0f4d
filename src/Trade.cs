/*
 * Runs a two-player FishMon trade as a static state machine: Net.SendTrade sends packets and
 * OnMessage takes them in. The asker goes from Idle to Asking, and then to Trading when a matching
 * Accept arrives. The invited player goes straight to Trading in AcceptInvite. Later packets count
 * only if they match the partner and the random session number. Offers travel as FishMon JSON, and
 * confirms carry both Uids. Tick must run regularly to expire invites, time out asks and notice a
 * partner who left.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Transporting;
using Newtonsoft.Json;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>
    /// Player-to-player FishMon trading.
    ///
    /// Each side sends a packet per change. Nobody clicks "swap": you each confirm
    /// your own offer, and the trade completes once you've both confirmed.
    /// </summary>
    public static class Trade
    {
        // Message kinds.
        public const byte Request = 0, Accept = 1, Decline = 2, Offer = 3, Confirm = 4, Cancel = 5;

        /// <summary>Where a trade is, from this player's point of view.</summary>
        public enum Phase { Idle, Asking, Trading }

        public static Phase State { get; private set; } = Phase.Idle;
        /// <summary>
        /// Client id of the other player; -1 while idle.
        /// </summary>
        public static int Partner { get; private set; } = -1;
        public static string PartnerName { get; private set; } = "";

        /// <summary>The FishMon you're offering.</summary>
        public static FishMon MyOffer { get; private set; }

        /// <summary>The FishMon they're offering, once it reaches you.</summary>
        public static FishMon TheirOffer { get; private set; }

        public static bool IConfirmed { get; private set; }
        public static bool TheyConfirmed { get; private set; }

        /// <summary>Trade offers from other players.</summary>
        public static readonly List<Invite> Invites = new List<Invite>();

        /// <summary>
        /// Timeouts are measured in unscaled seconds, so pausing or changing the time scale doesn't
        /// stretch them.
        /// </summary>
        private const float AskTimeout = 30f;
        private const float InviteTimeout = 60f;
        private static readonly Color Info = new Color(0.7f, 0.9f, 1f), Bad = new Color(1f, 0.6f, 0.5f);
        /// <summary>
        /// Both sides share this id for one trade; Reset sets it to 0.
        /// </summary>
        private static int _session;
        private static float _askedAt;

        /// <summary>
        /// A pending request: the sender's id and session, the name looked up on arrival, and the
        /// arrival time that Tick uses to expire it.
        /// </summary>
        public class Invite
        {
            public int From;
            public int Session;
            public string Name;
            public float At;
        }

        private static string NameOf(int clientId)
        {
            var p = Net.PlayerFor(clientId);
            return p != null && !string.IsNullOrEmpty(p.SteamName) ? p.SteamName : "Another player";
        }

        /// <summary>Ask a player you're standing near to trade.</summary>
        public static void Ask(Player p)
        {
            // Ignored while already asking or trading.
            if (State != Phase.Idle || p == null || p.Owner == null) return;
            Partner = p.Owner.ClientId;
            PartnerName = NameOf(Partner);
            // The int Random.Range excludes its upper bound, so the id is never 0.
            _session = UnityEngine.Random.Range(1, int.MaxValue);
            _askedAt = Time.unscaledTime;
            State = Phase.Asking;
            Net.SendTrade(Partner, Request, _session, "");
        }

        public static void AcceptInvite(Invite inv)
        {
            // The invite is used up first. Any open trade is cancelled, with a Cancel sent to its
            // partner. If the sender has gone, the player stays idle and nothing is sent.
            Invites.Remove(inv);
            if (State != Phase.Idle) CancelNow();
            if (Net.PlayerFor(inv.From) == null)
            {
                FishMonController.ShowToast(inv.Name + " isn't here any more.", Bad, 4f);
                return;
            }
            Partner = inv.From;
            PartnerName = inv.Name;
            _session = inv.Session;
            // The invited side needs no further answer, so it enters Trading at once.
            State = Phase.Trading;
            Net.SendTrade(Partner, Accept, _session, "");
        }

        public static void DeclineInvite(Invite inv)
        {
            Invites.Remove(inv);
            Net.SendTrade(inv.From, Decline, inv.Session, "");
        }

        /// <summary>Put a different FishMon in your half of the trade.</summary>
        public static void SetOffer(FishMon m)
        {
            // After confirming, the offer is locked until the partner changes terms or the trade
            // ends. Picking the same FishMon again sends nothing. A change clears both
            // confirmations here, and the Offer packet clears them on the other side.
            if (State != Phase.Trading || IConfirmed || m == MyOffer) return;
            MyOffer = m;
            TheyConfirmed = IConfirmed = false;
            // A null offer goes out as an empty payload, which Parse on the other side turns into
            // no offer.
            Net.SendTrade(Partner, Offer, _session, m == null ? "" : JsonConvert.SerializeObject(m));
        }

        /// <summary>Whether your side of the trade can be confirmed right now.</summary>
        public static bool CanConfirm => State == Phase.Trading && !IConfirmed && MyOffer != null && TheirOffer != null && Owned(MyOffer);

        /// <summary>Confirm your side. The trade completes once they've confirmed too.</summary>
        public static void ConfirmNow()
        {
            if (!CanConfirm) return;
            IConfirmed = true;
            // Example: offering a1 for their b2 sends "a1>b2". The partner, whose TheirOffer is a1
            // and MyOffer is b2, builds the same string when checking it.
            Net.SendTrade(Partner, Confirm, _session, MyOffer.Uid + ">" + TheirOffer.Uid);
            // The trade completes only when they answer this confirm, so a partner who cancelled or
            // changed their offer meanwhile never leaves one side swapped alone.
        }

        public static void CancelNow()
        {
            // Cancel is only sent when there is a partner; local state is reset either way.
            if (State != Phase.Idle && Partner >= 0) Net.SendTrade(Partner, Cancel, _session, "");
            Reset();
        }

        /// <summary>
        /// With the session back at 0 and State Idle, Ours rejects every later packet from the old
        /// trade.
        /// </summary>
        private static void Reset()
        {
            State = Phase.Idle;
            Partner = -1;
            PartnerName = "";
            TheirOffer = MyOffer = null;
            TheyConfirmed = IConfirmed = false;
            _session = 0;
        }

        private static bool Owned(FishMon m) => m != null && (FishMonStorage.Party.Contains(m) || FishMonStorage.Box.Contains(m));

        /// <summary>Is this packet for the trade we're actually in?</summary>
        private static bool Ours(MonTradeMsg m) => State != Phase.Idle && m.Owner == Partner && m.Session == _session;

        public static void OnMessage(MonTradeMsg m)
        {
            switch (m.Kind)
            {
                case Request:
                    // A new request replaces any earlier one from the same player, keeping only
                    // the newest session. This player's own trade state is untouched.
                    Invites.RemoveAll(i => i.From == m.Owner);
                    var inv = new Invite { From = m.Owner, Session = m.Session, Name = NameOf(m.Owner), At = Time.unscaledTime };
                    Invites.Add(inv);
                    FishMonController.ShowToast(inv.Name + " wants to trade FishMon! Open the party menu (" + Plugin.KeyName(Plugin.PartyKey) + ") → Trade.", Info, 6f);
                    break;

                case Accept:
                    // Accept and Decline count only while asking, only from the player asked and
                    // only for this session.
                    if (State != Phase.Asking || m.Owner != Partner || m.Session != _session) return;
                    State = Phase.Trading;
                    FishMonController.ShowToast(PartnerName + " wants to trade! Pick a FishMon to offer.", Info, 4f);
                    break;

                case Decline:
                    if (State != Phase.Asking || m.Owner != Partner || m.Session != _session) return;
                    FishMonController.ShowToast(PartnerName + " doesn't want to trade right now.", Bad, 4f);
                    Reset();
                    break;

                case Offer:
                    if (!Ours(m) || State != Phase.Trading) return;
                    // Parse gives null for an empty payload or unreadable JSON, so a withdrawn
                    // offer clears TheirOffer.
                    TheirOffer = Parse(m.Payload);
                    // New terms, so any previous confirmation doesn't count.
                    TheyConfirmed = IConfirmed = false;
                    break;

                case Confirm:
                    if (!Ours(m) || State != Phase.Trading || MyOffer == null || TheirOffer == null) return;
                    // Confirming is only meaningful for the exact two FishMon being traded.
                    if (m.Payload != TheirOffer.Uid + ">" + MyOffer.Uid) return;
                    TheyConfirmed = true;
                    // Answering with our own confirm lets the partner finish as well.
                    if (IConfirmed) Net.SendTrade(Partner, Confirm, _session, MyOffer.Uid + ">" + TheirOffer.Uid);
                    // Trace: A confirms first, so B only records TheyConfirmed. When B confirms, A
                    // gets B's packet, answers with its own confirm and finishes. B then gets that
                    // answer and finishes too. The confirm B sends back reaches A after A has
                    // reset, so A ignores it.
                    TryFinish();
                    break;

                case Cancel:
                    // A pending invite with this session is dropped even when no trade with the
                    // sender is open.
                    Invites.RemoveAll(i => i.From == m.Owner && i.Session == m.Session);
                    if (!Ours(m)) return;
                    FishMonController.ShowToast(PartnerName + " cancelled the trade.", Bad, 4f);
                    Reset();
                    break;
            }
        }

        /// <summary>
        /// Read a FishMon that came off the network, pulling odd data back into range.
        /// </summary>
        internal static FishMon Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var m = JsonConvert.DeserializeObject<FishMon>(json);
                if (m == null) return null;
                if (m.BaseStats == null || m.BaseStats.Length != 6) m.BaseStats = new[] { 50, 50, 50, 50, 50, 50 };
                if (m.IVs == null || m.IVs.Length != 6) m.IVs = new int[6];
                if (m.EVs == null || m.EVs.Length != 6) m.EVs = new int[6];
                // Example: an IV of 40 becomes 31, an EV of -5 becomes 0 and a level of 0 becomes
                // 1. Arrays of the wrong length were replaced first, so every index exists.
                for (int i = 0; i < 6; i++) { m.IVs[i] = Mathf.Clamp(m.IVs[i], 0, 31); m.EVs[i] = Mathf.Clamp(m.EVs[i], 0, 252); }
                m.Level = Mathf.Clamp(m.Level, 1, 100);
                m.Nature = Mathf.Clamp(m.Nature, 0, Natures.All.Length - 1);
                if (string.IsNullOrEmpty(m.SpeciesName)) m.SpeciesName = "Fish";
                // A missing Uid gets a fresh one.
                if (string.IsNullOrEmpty(m.Uid)) m.Uid = Guid.NewGuid().ToString("N");
                m.CurrentHp = Mathf.Clamp(m.CurrentHp, 0, m.MaxHp);
                return m;
            }
            catch (Exception e)
            {
                // Any error while reading is logged and treated as no offer.
                Plugin.Log.LogWarning("FishMon: couldn't read the other player's FishMon: " + e.Message);
                return null;
            }
        }

        private static void TryFinish()
        {
            if (!IConfirmed || !TheyConfirmed) return;
            // The offers and name are copied because Reset clears them. Resetting first leaves the
            // trade closed whatever happens next.
            var mine = MyOffer;
            var theirs = TheirOffer;
            string who = PartnerName;
            Reset();

            // If this player's FishMon has left the party and Box, nothing is swapped on this
            // side.
            if (!Owned(mine))
            {
                FishMonController.ShowToast("The trade failed: your FishMon isn't in your party or Box any more.", Bad, 5f);
                return;
            }
            // This side gives up its FishMon and keeps the received copy, tagged with the
            // partner's name and with JustEvolved cleared. If AddTraded returns false, the message
            // says it went to the Box.
            FishMonController.ReleaseForTrade(mine);
            theirs.TradedFrom = who;
            theirs.JustEvolved = false;
            bool added = FishMonStorage.AddTraded(theirs);
            FishMonController.ShowToast("Traded " + mine.DisplayName + " for " + who + "'s " + theirs.DisplayName + "!" + (added ? "" : " It went to your Box."), new Color(0.6f, 1f, 0.7f), 6f);
            // Errors from the sound are swallowed so they can't stop the trade.
            try { AudioManager.PlayGlobalClip("Confetti", false, 1f, 0.1f, false); } catch { }
            Plugin.Log.LogInfo("Traded " + mine.SpeciesName + " (Lv " + mine.Level + ") for " + theirs.SpeciesName + " (Lv " + theirs.Level + ") with " + who);
        }

        public static void Tick()
        {
            // Invites expire after 60 seconds, or at once if their sender is gone, whatever the
            // trade state.
            Invites.RemoveAll(i => Time.unscaledTime - i.At > InviteTimeout || Net.PlayerFor(i.From) == null);
            if (State == Phase.Idle) return;
            if (Net.PlayerFor(Partner) == null)
            {
                FishMonController.ShowToast(PartnerName + " left, so the trade was cancelled.", Bad, 4f);
                Reset();
                return;
            }
            // An unanswered ask is cancelled after 30 seconds. The Cancel it sends lets the other
            // side drop the invite.
            if (State == Phase.Asking && Time.unscaledTime - _askedAt > AskTimeout)
            {
                FishMonController.ShowToast(PartnerName + " didn't answer. (They need the latest FishMon mod to trade.)", Bad, 5f);
                CancelNow();
                return;
            }
            // Fainted (or otherwise gone) while in the trade: that offer can't go through.
            if (MyOffer != null && !Owned(MyOffer))
            {
                // The offer is withdrawn with an empty Offer packet, which clears the partner's
                // copy and both sides' confirmations.
                MyOffer = null;
                TheyConfirmed = IConfirmed = false;
                Net.SendTrade(Partner, Offer, _session, "");
            }
        }

        /// <summary>Cancel trades and invites when the save/world goes away.</summary>
        public static void Abort()
        {
            // Cancels any open trade, with a message to the partner, then drops every pending
            // invite.
            if (State != Phase.Idle) CancelNow();
            Invites.Clear();
        }
    }
}
