using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HowToFishMon
{
    [HarmonyPatch(typeof(Item), nameof(Item.InitializeBait))]
    internal static class HookPatch
    {
        public static readonly HashSet<Creature> HookedByMe = new HashSet<Creature>();
        private static void Postfix(Item __instance, FishingRod rod)
        {
            try
            {
                bool mine = rod && rod.Holder && rod.Holder == Player.LocalPlayer;
                if (!mine) return;
                var c = __instance ? __instance.Creature : null;
                if (c)
                {
                    Fishdex.MarkSeen(c);
                }
                if (c && HookedByMe.Add(c))
                {
                    string odds = "";
                    if (Fishdex.Catchable(c) && Plugin.CatchDifficulty.Value > 0)
                        odds = " Catch chance about " + Catching.Estimate(c, Abilities.PlayerHas(rod.Holder, Ability.LuckyCharm)).ToString("P0") + ".";
                    FishMonController.ShowToast(Species.SafeName(c) + " is hooked! Land it and pick it up (E) to catch it." + odds, new Color(0.7f, 0.9f, 1f), 3.5f);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("FishMon hook tracking failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.PickUp))]
    internal static class CatchPatch
    {
        private static readonly HashSet<Creature> Caught = new HashSet<Creature>();

        private static void Postfix(Item __instance, Player player)
        {
            try
            {
                if (!player || player != Player.LocalPlayer) return;
                var c = __instance ? __instance.Creature : null;
                if (!c || c.Bird || c.BossType != BossType.None) return;
                if (c.ExcludeFromJournal && Api.FishMonAPI.FromItem(c) == null) return;
                if (Plugin.OnlyCatchHooked.Value && !HookPatch.HookedByMe.Contains(c)) return;
                if (!Caught.Add(c)) return;
                HookPatch.HookedByMe.Remove(c);

                bool lucky = Abilities.PlayerHas(player, Ability.LuckyCharm);
                var mon = Species.CreateFromCreature(c, lucky);
                float chance = Catching.Chance(c, mon.Level, lucky);
                if (chance < 1f && UnityEngine.Random.value >= chance)
                {
                    Catching.BrokeFree(c, chance);
                    return;
                }
                bool firstTime = (Fishdex.Get(c.ID)?.Caught ?? 0) == 0;
                int readyBefore = DexRewards.ReadyCount;
                bool toParty = FishMonStorage.Add(mon);
                FishMonController.OnCaught(mon, toParty);
                if (lucky) FishMonController.ShowToast(FishMonController.Active.Mon.DisplayName + "'s Lucky Charm gave " + mon.SpeciesName + " a boost!", new Color(1f, 0.75f, 0.3f), 4f);
                if (firstTime) DexRewards.OnNewSpecies(c, readyBefore);
            }
            catch (Exception e) { Plugin.Log.LogError("FishMon catch failed: " + e); }
        }
    }
}
