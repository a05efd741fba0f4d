using System;
using HarmonyLib;

namespace HowToFishMon
{
    // Angler: fish stay on the line for longer.
    //
    // Hooked where the game extends the underwater timer. The holder of the
    // rod gets half of each extension on top. Only the host applies it.
    [HarmonyPatch(typeof(Bait), nameof(Bait.IncreaseUnderwaterTime))]
    internal static class AnglerPatch
    {
        private static Action<Bait, float> _setTime;
        private static bool _broken;

        /// <summary>
        /// Harmony passes __state from here to Postfix, so the timer is read before the game
        /// changes it.
        /// </summary>
        private static void Prefix(Bait __instance, out float __state)
        {
            __state = __instance.TimeUnderWater;
        }

        private static void Postfix(Bait __instance, float __state)
        {
            if (_broken) return;
            try
            {
                float gained = __instance.TimeUnderWater - __state;
                // Shrinking or unchanged timers get no bonus.
                if (gained <= 0f || !Net.IsHost) return;

                FishingRod rod = __instance.FishingRod;
                if (!rod || !Abilities.PlayerHas(((Item)rod).Holder,
                    Ability.Angler)) return;

                if (_setTime == null)
                {
                    // Built once on first use and then reused; a failed lookup lands in the catch
                    // and disables the patch.
                    _setTime = AccessTools.MethodDelegate<Action<Bait, float>>(
                        AccessTools.PropertySetter(typeof(Bait),
                            "TimeUnderWater"), null, true);
                }
                // The holder gets half the gain on top, so an extension of 4 seconds becomes 6 in
                // total.
                _setTime(__instance, __instance.TimeUnderWater + gained * 0.5f);
            }
            catch (Exception e)
            {
                // Never break the fisherman. Disable the ability for the
                // session instead and say so once.
                _broken = true;
                Plugin.Log.LogWarning("FishMon Angler stopped working, the " +
                    "game probably updated: " + e.Message);
            }
        }
    }
}
