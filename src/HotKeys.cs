using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HowToFishMon
{
    /// <summary>While the FishMon UI is open, no other menus open.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.BlockInputs), MethodType.Getter)]
    internal static class BlockInputsPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (FishMonController.UIOpen && __instance == Player.LocalPlayer) __result = true;
        }
    }

    /// <summary>While the FishMon UI is open and the game isn't paused, the pause menu's input is skipped.</summary>
    [HarmonyPatch(typeof(PauseManager), nameof(PauseManager.PauseInput))]
    internal static class PauseInputPatch
    {
        private static bool Prefix()
        {
            return !FishMonController.UIOpen || PauseManager.IsPaused;
        }
    }

    /// <summary>
    /// While the FishMon UI is open, the cursor stays unlocked.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ToggleMouse))]
    internal static class ToggleMousePatch
    {
        private static void Prefix(ref bool unlock)
        {
            if (FishMonController.UIOpen) unlock = true;
        }
    }
}
