/*
 * Server-side helpers behind the party abilities: a Harmony postfix on MoneyManager.SellItem that
 * pays a Haggler bonus, plus static Medic, Merchant and TreasureHunter classes that heal, sell and
 * dig for a player. Merchant and TreasureHunter refuse to act unless MoneyManager is initialized
 * on the server, and Medic and TreasureHunter keep per-player timestamp dictionaries as cooldowns.
 * Merchant sells through MoneyManager.SellItem, so its sales also pass through the Haggler
 * postfix.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace HowToFishMon
{
    // ================================================================== PARTY PERKS

    // 25% of a catch's sell value as a bonus, on caught items that get sold.
    [HarmonyPatch(typeof(MoneyManager), "SellItem")]
    static class HagglerPatch
    {
        /// <summary>
        /// Runs after each sale; any exception is caught inside so the sale itself is not
        /// disturbed, and only the first failure is logged.
        /// </summary>
        static void Postfix(Item item)
        {
            try
            {
                if (!item || !MoneyManager.Instance || !MoneyManager.Instance.IsServerInitialized) return;
                Player owner = item.LastHolder;
                if (!Abilities.PlayerHas(owner, Ability.Haggler)) return;
                _paid.RemoveWhere(i => !i); // marked items that got destroyed
                if (!_paid.Add(item)) return; // one bonus per item
                // At 0.25, a worth of 40 pays 10; worths small enough to round to 0 pay nothing.
                int bonus = Mathf.RoundToInt(item.TotalWorth * Abilities.HagglerBonus);
                if (bonus <= 0) return;
                // Paid in the item's own currency.
                MoneyManager.AddMoney(bonus, owner, item.Currency);
                // The toast appears only when the bonus went to the local player.
                if (owner == Player.LocalPlayer)
                    FishMonController.ShowToast($"{FishMonController.Active.Mon.DisplayName} haggled an extra ${bonus}!",
                        new Color(1f, 0.85f, 0.4f), 3f);
            }
            catch (Exception e)
            {
                if (!_errorLogged) Plugin.Log.LogWarning("FishMon Haggler failed: " + e.Message);
                _errorLogged = true;
            }
        }
        static readonly HashSet<Item> _paid = new HashSet<Item>();
        static bool _errorLogged;
    }

    // Tops a hurt player back up.
    public static class Medic
    {
        public const float Interval = 4f;
        public const int Amount = 2;

        public static int Health(Player p)
        {
            // Returns -1 when there is no player or vitals, or reading them throws.
            try { return p && p.Vitals ? p.Vitals.Health : -1; } catch { return -1; }
        }

        public static bool NeedsHealing(Player p)
        {
            if (!p || !p.Vitals || (p.Dying && p.Dying.IsDead)) return false;
            // A player at 0 health is not healed, and anyone at 99.9% or more counts as full.
            return p.Vitals.Health > 0 && p.Vitals.HealthPercent < 0.999f;
        }

        public static bool HealOnServer(Player p)
        {
            if (!NeedsHealing(p)) return false;
            float last;
            // At most one heal per player every 3 seconds; the time is stamped before healing, so
            // a heal that throws still starts the wait.
            if (_lastHeal.TryGetValue(p, out last) && Time.time - last < 3f) return false;
            _lastHeal[p] = Time.time;
            try { p.Vitals.Heal(Amount); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("FishMon Medic couldn't heal: " + e.Message); return false; }
        }

        static readonly Dictionary<Player, float> _lastHeal = new Dictionary<Player, float>();
    }

    // Sells dead catches and meat for their owner.
    public static class Merchant
    {
        static HashSet<string> _loggedNames = new HashSet<string>();

        // The rigidbody's center of mass, or the transform without one.
        public static Vector3 ItemPos(Item it)
        {
            return !it.Rig ? it.transform.position : it.Rig.worldCenterOfMass;
        }

        // All "is this sellable" checks in one place.
        public static bool CanSell(Item it, Player owner)
        {
            // An item passes only if untouched, worth something, and last held by the owner or
            // nobody; live creatures, hooked catches, non-meat items and grilled items stay.
            if (!it || it.IsDestroying || it.IsDeinitializing || it.DeadPlayer) return false;
            if (it.Holder || it.HasPlayerHolder || it.BirdHolder || it.AttachedRod) return false;
            if (!owner || it.TotalWorth <= 0) return false;
            bool mine = it.LastHolder == owner, unclaimed = !it.LastHolder;
            if (!mine && !unclaimed) return false;
            if (it.Creature)
            {
                if (!it.Creature.IsDead) return false;                 // still alive
                if (HookPatch.HookedByMe.Contains(it.Creature)) return false; // still on my hook
            }
            else if (!IsMeat(it)) // gear and such stay put
                return false;
            return !OnGrill(it);
        }

        // Plain Items named like meat only; anything else is logged once.
        static bool IsMeat(Item it)
        {
            // Exact Item type only, so subclasses are never treated as meat; birds are excluded
            // too.
            if (it.GetType() != typeof(Item) || it.Type == ItemType.Bird) return false;
            string n = it.gameObject.name ?? "";
            if (n.IndexOf("meat", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Logged once per name, since Add returns false for a name already seen.
            if (_loggedNames.Add(n)) Plugin.Log.LogInfo($"Merchant ignores item '{n}' (${it.TotalWorth}).");
            return false;
        }

        // Server-only. Sells through MoneyManager, then destroys the item.
        public static bool SellOnServer(Item it, Player owner)
        {
            if (!MoneyManager.Instance || !MoneyManager.Instance.IsServerInitialized) return false;
            // CanSell is run again on the server, so a client's request alone does not decide the
            // sale.
            if (!CanSell(it, owner)) return false;
            try { MoneyManager.SellItem(it); it.DestroyItem((byte)0, (byte)255); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("FishMon Merchant couldn't sell: " + e.Message); return false; }
        }

        // Handler for a client's sell request.
        public static void OnSellRequest(NetworkConnection from, int objectId)
        {
            NetworkManager mgr = InstanceFinder.NetworkManager;
            // An unknown object id, or one whose NetworkObject is gone, is ignored silently.
            if (!mgr || !mgr.ServerManager.Objects.Spawned.TryGetValue(objectId, out NetworkObject nob) || !nob) return;
            Item it = nob.GetComponent<Item>();
            if (!it) it = nob.GetComponentInChildren<Item>();
            // The owner is the player whose connection has the requester's ClientId; no match
            // means no sale.
            Player owner = PlayerManager.Players.Find(p =>
                p && p.Owner != null && p.Owner.ClientId == from.ClientId);
            if (!it || !owner) return;
            SellOnServer(it, owner);
        }

        static GrillBox[] _grills;
        static float _grillsAt = -999f;
        static bool OnGrill(Item it)
        {
            // Rescanned at most every 10 seconds; the -999 start forces a scan on the first call,
            // and a newer grill is missed until the next scan.
            if (Time.time - _grillsAt > 10f) { _grills = UnityEngine.Object.FindObjectsByType<GrillBox>(); _grillsAt = Time.time; }
            if (_grills == null) return false;
            foreach (GrillBox g in _grills)
                if (g && Traverse.Create(g).Field("_items").GetValue<List<Item>>() is List<Item> list && list.Contains(it))
                    return true;
            return false;
        }
    }

    // Digs up money or a dead creature near the player.
    public static class TreasureHunter
    {
        const float MinDelay = 120f, MaxDelay = 240f;
        const float CashChance = 0.3f; // the rest are buried catches

        public static float NextDelay() { return UnityEngine.Random.Range(MinDelay, MaxDelay); }

        // Server-only. Returns what was unearthed (null on failure), and spawns it.
        public static string DigOnServer(Player p, Vector3 at)
        {
            if (!p || !MoneyManager.Instance || !MoneyManager.Instance.IsServerInitialized || !Server.Instance) return null;
            // Only near the player.
            if ((at - Companion.PlayerPos(p)).sqrMagnitude > 40f * 40f) return null;
            float last;
            // One dig per player per 60 seconds, stamped before the dig so a failed one also
            // waits.
            if (_lastDig.TryGetValue(p, out last) && Time.time - last < 60f) return null;
            _lastDig[p] = Time.time;

            try
            {
                // 30% of digs go straight to cash; the rest still fall back to cash when no
                // creature qualifies.
                Creature c = UnityEngine.Random.value < CashChance ? null : PickCreature();
                if (!c) // nothing worth digging, or the dice said cash
                {
                    // The integer Range excludes its top, so the payout is 15 to 60.
                    int bonus = UnityEngine.Random.Range(15, 61);
                    MoneyManager.AddMoney(bonus, p, Currency.Money);
                    return "$" + bonus;
                }
                Creature made = UnityEngine.Object.Instantiate(c, at,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), Server.Instance.DynamicObjectsHolder);
                // 5% of dug creatures get the drip variant, which also changes the returned label.
                bool drip = UnityEngine.Random.value < 0.05f;
                if (drip) made.SetDrip();
                made.ServerKillOnSpawn(); // a buried carcass, not a live hostile
                Server.Instance.Spawn(made.gameObject);
                return (drip ? "a Drip " : "a ") + Species.SafeName(c);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FishMon Treasure Hunter couldn't dig: " + e.Message);
                return null;
            }
        }

        // Weighted pick, cheaper creatures more likely (1/sqrt of the DefaultWorth).
        static Creature PickCreature()
        {
            List<Creature> all = new List<Creature>();
            List<float> weights = new List<float>();
            float total = 0f;
            int n = Mathf.Min(GameInfo.AllCreatureCount, 1000);
            for (int i = 0; i < n; i++)
            {
                Creature c = GameInfo.GetCreature(i);
                if (!c || c.BossType != BossType.None || c.Bird || c.ExcludeFromJournal || c.DefaultWorth <= 0) continue;
                // Weight 1/sqrt(worth): worth 25 gives 0.2 and worth 100 gives 0.1, so the cheaper
                // creature is twice as likely.
                float w = 1f / Mathf.Sqrt(c.DefaultWorth);
                all.Add(c); weights.Add(w); total += w;
            }
            if (all.Count == 0) return null;
            // Walks the cumulative weights; the last creature is returned if float rounding leaves
            // roll just above zero.
            float roll = UnityEngine.Random.value * total;
            for (int i = 0; i < all.Count; i++)
            {
                roll -= weights[i];
                if (roll <= 0f) return all[i];
            }
            return all[all.Count - 1];
        }

        static readonly Dictionary<Player, float> _lastDig = new Dictionary<Player, float>();
    }
}
