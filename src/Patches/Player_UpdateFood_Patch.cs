using HarmonyLib;
using HomeBubble.Comfort;
using UnityEngine;

namespace HomeBubble.Patches
{
    /// <summary>
    /// Keeps food from wearing off while you are inside a bubble that is up.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class Player_UpdateFood_Patch
    {
        private const float TickSeconds = 1f;

        private static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            // Just before the game takes a second off each food, that second is added back.
            if (forceUpdate
                || __instance.m_foodUpdateTimer + dt * Game.m_foodRate < TickSeconds
                || !TimerPause.IsPaused(__instance))
            {
                return;
            }

            foreach (Player.Food food in __instance.m_foods)
            {
                food.m_time++;
            }
        }
    }
}
