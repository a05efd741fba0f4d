/*
 * Keeps the Fishdex: a lazily built list of the game's creatures plus per-species DexEntry records
 * held in FishMonStorage.Dex, and the milestone rewards that pay money and bag items. The first
 * read of Fishdex.All while the list is empty fills it from GameInfo, backfills entries from the
 * party, the box and the game's kill journal, and logs counts; Invalidate clears it for a new
 * save. Dex counts and milestone thresholds come from the catchable creatures in that list. Claim
 * pays money locally when the server is initialised, or asks the host otherwise, and marks a
 * milestone claimed only after payment succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HowToFishMon
{
    /// <summary>One Fishdex entry: how far the player's gotten with a species.</summary>
    public class DexEntry
    {
        public bool Seen;
        /// <summary>Times caught.</summary>
        public int Caught;
        /// <summary>
        /// Set whenever a shiny of this species is caught or found in the party or box; never
        /// unset.
        /// </summary>
        public bool DripCaught;
        /// <summary>
        /// Starts at -1 so any real IV total, even 0, replaces it through Math.Max.
        /// </summary>
        public int BestIVs = -1;
        public int BestLevel;
        /// <summary>
        /// The CaughtOn text of the first fish recorded; kept once set.
        /// </summary>
        public string FirstCaught;

        public int Defeated; // how many of this species have been defeated
    }

    /// <summary>
    /// The Fishdex: the game's own list of every creature, and the player's records
    /// of each species.
    /// </summary>
    public static class Fishdex
    {
        /// <summary>The game's catch journal in its own order, the way the game lists it.</summary>
        static List<Creature> _species;

        /// <summary>
        /// Rebuilt whenever the list is null or empty, so a read made before the game's creatures
        /// exist is retried on the next access.
        /// </summary>
        public static IReadOnlyList<Creature> All
        {
            get
            {
                if (_species == null || _species.Count == 0)
                {
                    _species = new List<Creature>();
                    try
                    {
                        // Null creatures are skipped, so list positions can differ from the game's
                        // indices; Number uses list positions.
                        for (int i = 0; i < GameInfo.AllCreatureCount; i++)
                        {
                            Creature c = GameInfo.GetCreature(i);
                            if (c != null) _species.Add(c);
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Couldn't read the creature list: " + e.Message); }
                    if (_species.Count > 0)
                    {
                        // Backfill iterates _species, so it runs only after the list is filled.
                        Backfill(); // so a party caught before this list existed still shows up caught
                        FishMonStorage.RefreshGameTypes(); // and the custom species' gear types, too
                        // These counts are only for the log line.
                        int bosses = _species.Count(c => c.BossType != BossType.None);
                        int birds = _species.Count(c => c.Bird && c.BossType == BossType.None);
                        Plugin.Log.LogInfo($"Fishdex: the game's journal has {_species.Count} creatures: {Total} catchable " +
                                           $"({_species.Count(c => Catchable(c) && Api.FishMonAPI.FromItem(c) != null)} of them custom species), {bosses} bosses, {birds} birds.");
                    }
                }
                return _species;
            }
        }

        public static bool Loaded => _species != null && _species.Count > 0;

        /// <summary>Species info, computed once and kept: the views ask every frame.</summary>
        public static Species.Info InfoFor(Creature prefab)
        {
            // Cached by the prefab's byte ID; Invalidate empties the cache along with the list.
            if (!InfoCache.TryGetValue(prefab.ID, out var i)) InfoCache[prefab.ID] = i = Species.Describe(prefab);
            return i;
        }

        /// <summary>New save: start the species list over from the game's again.</summary>
        public static void Invalidate()
        {
            // The next read of All rebuilds the list and reruns the backfill.
            _species = null;
            InfoCache.Clear();
        }

        /// <summary>The Fishdex holds what you can catch: bosses are one-offs, birds don't swim.</summary>
        public static bool Catchable(Creature c) =>
            c && !c.Bird && c.BossType == BossType.None;

        /// <summary>
        /// Returns null for a species never recorded, which is why the counts below use ?. with
        /// defaults.
        /// </summary>
        public static DexEntry Get(int id) => FishMonStorage.Dex.TryGetValue(id, out var e) ? e : null;

        /// <summary>
        /// Creates and stores an empty entry on first touch, so later updates mutate the stored
        /// object.
        /// </summary>
        static DexEntry GetOrAdd(int id) =>
            FishMonStorage.Dex.TryGetValue(id, out var e) ? e : FishMonStorage.Dex[id] = new DexEntry();

        /// <summary>
        /// A 1-based position in All found by linear scan, or 0 when absent. Bosses and birds take
        /// positions too, so numbers count every listed creature.
        /// </summary>
        public static int Number(int id)
        {
            var all = All;
            for (int i = 0; i < all.Count; i++) if (all[i].ID == id) return i + 1;
            return 0;
        }

        /// <summary>Number of catchable species.</summary>
        public static int Total => All.Count(Catchable);
        public static int CaughtCount => All.Count(c => Catchable(c) && (Get(c.ID)?.Caught ?? 0) > 0);
        /// <summary>
        /// Only catchable species count here, even though MarkSeen and RecordDefeat also mark
        /// others.
        /// </summary>
        public static int SeenCount => All.Count(c => Catchable(c) && (Get(c.ID)?.Seen ?? false));

        /// <summary>Mark a species seen (meeting it in the wild counts, even uncaught).</summary>
        public static bool MarkSeen(Creature c)
        {
            // Journal-excluded creatures are ignored, and an already-seen species returns false,
            // so the toast appears only once per species.
            if (!c || c.ExcludeFromJournal) return false;
            var d = GetOrAdd(c.ID);
            if (d.Seen) return false;
            d.Seen = true;
            int n = Number(c.ID);
            // The number is zero-padded to three digits (7 shows as 007), and there is no toast
            // for a creature missing from the list.
            if (n > 0) FishMonController.ShowToast($"Fishdex #{n:000}: {Species.SafeName(c)} seen!", new Color(0.75f, 0.8f, 1f), 3f);
            FishMonStorage.SaveSoon();
            return true;
        }

        /// <summary>Record a catch. Returns true if it's a new species.</summary>
        public static bool RecordCatch(FishMon m)
        {
            var d = GetOrAdd(m.SpeciesId);
            // Checked before the increment, so only the first catch of a species returns true.
            bool first = d.Caught == 0;
            d.Seen = true;
            d.Caught++;
            if (m.Shiny) d.DripCaught = true;
            d.BestIVs = Math.Max(d.BestIVs, m.IVTotal);
            d.BestLevel = Math.Max(d.BestLevel, m.Level);
            if (string.IsNullOrEmpty(d.FirstCaught)) d.FirstCaught = m.CaughtOn;
            return first;
        }

        public static void RecordDefeat(Creature c)
        {
            // The implicit bool check on c rejects a missing creature before any entry is created.
            if (!c) return;
            var d = GetOrAdd(c.ID);
            d.Seen = true;
            d.Defeated++;
            FishMonStorage.SaveSoon();
        }

        public static void Refill()
        {
            // Skipped until the list is loaded, because Backfill reads _species.
            if (Loaded) Backfill();
        }

        /// <summary>Anything you've caught is marked caught; anything the game's journal knows you've killed is marked seen.</summary>
        static void Backfill()
        {
            // Caught is raised to 1 only from zero, so repeated backfills never inflate catch
            // counts.
            foreach (var m in FishMonStorage.Party.Concat(FishMonStorage.Box))
            {
                var d = GetOrAdd(m.SpeciesId);
                d.Seen = true;
                if (d.Caught == 0) d.Caught = 1;
                if (m.Shiny) d.DripCaught = true;
                d.BestIVs = Math.Max(d.BestIVs, m.IVTotal);
                d.BestLevel = Math.Max(d.BestLevel, m.Level);
                if (string.IsNullOrEmpty(d.FirstCaught)) d.FirstCaught = m.CaughtOn;
            }
            try
            {
                // The game's kill journal is read only when a local save exists, and it only ever
                // marks species seen.
                if (SaveManager.HasLocalSave)
                    foreach (var c in _species.Where(c => SaveManager.HasKilledCreature(c.ID, false)))
                        GetOrAdd(c.ID).Seen = true;
            }
            catch (Exception e) { Plugin.Log.LogInfo("Couldn't read the game's journal: " + e.Message); }
            // Schedules a save because the backfill may have changed entries.
            FishMonStorage.SaveSoon();
        }

        /// <summary>The move pool for a species' types.</summary>
        public static List<Move> MovePool(Species.Info info) => Moves.PoolFor(info.Type1, info.Type2);

        /// <summary>
        /// Keyed by the creature's byte ID.
        /// </summary>
        static readonly Dictionary<byte, Species.Info> InfoCache = new Dictionary<byte, Species.Info>();
    }

    // ===================================================================== //

    /// <summary>
    /// Fishdex milestones: completion thresholds that each pay out money and items once,
    /// plus a bonus for every new species that scales with how rare the fish is.
    /// </summary>
    public static class DexRewards
    {
        /// <summary>
        /// Count milestones use an absolute number of species and Percent ones a share of the
        /// catchable total. Id is the key passed to IsClaimed and MarkClaimed.
        /// </summary>
        public static readonly Milestone[] All = new[]
        {
            new Milestone { Id = "c5",    Name = "Rookie Angler", Count = 5,    Money = 150,  Items = new[] { (HeldItem.SitrusBerry, 2) } },
            new Milestone { Id = "c10",   Name = "Keen Angler",   Count = 10,   Money = 300,  Items = new[] { (HeldItem.LumBerry, 2), (HeldItem.FocusSash, 1) } },
            new Milestone { Id = "p25",   Name = "Fish Collector", Percent = .25f, Money = 500,  Items = new[] { (HeldItem.ScopeLens, 1) } },
            new Milestone { Id = "p50",   Name = "Fish Expert",    Percent = .50f, Money = 1000, Items = new[] { (HeldItem.LuckyEgg, 1) } },
            new Milestone { Id = "p75",   Name = "Fish Professor", Percent = .75f, Money = 1500, Items = new[] { (HeldItem.Leftovers, 1) } },
            new Milestone { Id = "p100",  Name = "Fishdex Master", Percent = 1f,   Money = 3000, Items = new[] { (HeldItem.ChoiceBand, 1), (HeldItem.ChoiceSpecs, 1), (HeldItem.ExpertBelt, 1) } },
        };

        static readonly Color Gold = new Color(1f, 0.85f, 0.4f);

        /// <summary>Where a milestone sits once this area's species count is known.</summary>
        public static int Needed(Milestone m) => m.Percent > 0f
            ? Mathf.Max(1, Mathf.CeilToInt(Fishdex.Total * m.Percent))
            : (Fishdex.Total > 0 ? Mathf.Min(m.Count, Fishdex.Total) : m.Count);

        /// <summary>Milestones in the order they're actually reached in this area.</summary>
        public static System.Collections.Generic.List<Milestone> Sorted => All.OrderBy(Needed).ToList();

        /// <summary>
        /// Never true while the total is 0. Example with 30 catchable species: p25 needs ceil(7.5)
        /// = 8 and c10 needs 10. With only 8, c10 is cut to 8 while p25 needs 2, which is why
        /// Sorted reorders them.
        /// </summary>
        public static bool Reached(Milestone m) => Fishdex.Total > 0 && Fishdex.CaughtCount >= Needed(m);
        public static bool Claimed(Milestone m) => FishMonStorage.IsClaimed(m.Id);
        /// <summary>
        /// Reached but unclaimed; OnNewSpecies compares this to a count taken before the catch.
        /// </summary>
        public static int ReadyCount => All.Count(m => Reached(m) && !Claimed(m));

        /// <summary>A milestone reward amount, scaled by the config multiplier.</summary>
        public static int MoneyFor(int baseAmount) =>
            Mathf.Max(0, Mathf.RoundToInt(baseAmount * Plugin.DexRewardMultiplier.Value));

        /// <summary>New species bonus: $25 for a common fish up to $150 for a rare one,
        /// times the config multiplier.</summary>
        public static int NewSpeciesBonus(Creature c) =>
            MoneyFor(Mathf.RoundToInt(25f + 125f * Catching.Rarity(c)));

        /// <summary>
        /// Example: (SitrusBerry, 2) reads "2× " plus the item's name, falling back to the enum
        /// name when Items.Get gives null.
        /// </summary>
        public static string ItemsText(Milestone m) => string.Join(", ",
            m.Items.Select(i => ((i.Amount > 1 ? i.Amount + "× " : "") + (Items.Get(i.Id)?.Name ?? i.Id.ToString()))));

        /// <summary>Called on a first-ever catch: pays the bonus and prompts a claim if
        /// it completed any milestone.</summary>
        public static void OnNewSpecies(Creature c, int readyBefore)
        {
            int bonus = NewSpeciesBonus(c);
            // A failed payment shows no toast and isn't retried.
            if (bonus > 0 && GiveMoney(bonus))
                FishMonController.ShowToast($"New species bonus: +${bonus}!", Gold, 4f);
            // readyBefore has to be counted before the new catch is recorded; otherwise the
            // increase can't show.
            if (ReadyCount > readyBefore)
                FishMonController.ShowToast($"Fishdex milestone reached! Claim your reward: " +
                    $"{Plugin.KeyName(Plugin.PartyKey)} → Fishdex → Rewards.", Gold, 6f);
        }

        public static void Claim(Milestone m)
        {
            // Makes repeated claims a no-op.
            if (!Reached(m) || Claimed(m)) return;
            int money = MoneyFor(m.Money);
            // A payout scaled to 0 skips payment entirely and the milestone is still claimed.
            if (money > 0 && !GiveMoney(money))
            {
                FishMonController.ShowToast("Couldn't reach the host to hand out the money. Try again in a moment.",
                    new Color(1f, 0.6f, 0.6f), 4f);
                return;
            }
            FishMonStorage.MarkClaimed(m.Id); // only once the money has actually arrived
            // Items are added only after the claim is marked, so a failed payment grants neither.
            foreach (var (item, amount) in m.Items) FishMonStorage.AddToBag(item, amount);

            string got = money > 0 ? $"${money}" : "";
            // Example: c10 at multiplier 1 reads "$300 and 2× …, 1× …".
            if (m.Items.Length > 0) got += (got.Length > 0 ? " and " : "") + ItemsText(m);
            FishMonController.ShowToast($"{m.Name} reward: {got}! Items go in your bag (pick a FishMon → Item tab).", Gold, 6f);
            try { AudioManager.PlayGlobalClip("Confetti"); } catch { /* fanfare is just flavour */ }
            Plugin.Log.LogInfo($"Claimed Fishdex reward {m.Id} ({got})");
        }

        /// <summary>Give the local player money: their MoneyManager when they're a server,
        /// otherwise asks the host to pay out. False if that can't happen right now.</summary>
        public static bool GiveMoney(int amount)
        {
            // Zero or negative amounts count as paid, so rewards scaled to nothing don't block a
            // claim.
            if (amount <= 0) return true;
            var local = Player.LocalPlayer;
            var mm = MoneyManager.Instance;
            // Without a local player or a MoneyManager, false is returned and Claim leaves the
            // milestone unclaimed.
            if (!local || !mm) return false;
            try
            {
                // A server-side player is paid directly; otherwise the result is whatever
                // Net.SendReward reports.
                if (mm.IsServerInitialized)
                {
                    MoneyManager.AddMoney(amount, local);
                    return true;
                }
                return Net.SendReward(amount);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FishMon couldn't give reward money: " + e.Message);
                return false;
            }
        }

        /// <summary>Host side of a "money, please" request (capped at MaxReward).</summary>
        public static void GiveOnServer(Player p, int amount)
        {
            // Ignores bad players and non-positive amounts, and does nothing unless this side's
            // MoneyManager is server-initialised.
            if (!p || amount <= 0 || !MoneyManager.Instance || !MoneyManager.Instance.IsServerInitialized) return;
            // Example: a request for 12000 pays 10000.
            MoneyManager.AddMoney(Mathf.Min(amount, MaxReward), p); // clamp a bogus request
        }

        public const int MaxReward = 10000;
    }
}
