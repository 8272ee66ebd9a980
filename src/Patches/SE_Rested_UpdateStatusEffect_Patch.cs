using HarmonyLib;
using HomeBubble.Comfort;
using UnityEngine;

namespace HomeBubble.Patches
{
    // While timers are paused inside a bubble, the time the base effect has just counted is taken
    // back, so the rested timer holds still.
    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateStatusEffect))]
    internal static class SE_Rested_UpdateStatusEffect_Patch
    {
        private static void Postfix(SE_Rested __instance, float dt)
        {
            // A non-player character gives null here, and IsPaused returns false for null.
            if (TimerPause.IsPaused(__instance.m_character as Player))
            {
                // Max keeps the timer from going below zero when dt is more than it has counted so
                // far.
                __instance.m_time = Mathf.Max(0, __instance.m_time - dt);
            }
        }
    }
}
