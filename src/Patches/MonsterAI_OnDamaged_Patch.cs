using HarmonyLib;
using HomeBubble.Bubble;

namespace HomeBubble.Patches
{
    /// <summary>
    /// Hands every hit a monster takes to the siege logic, which may start it attacking the bubble.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    internal static class MonsterAI_OnDamaged_Patch
    {
        /// <summary>
        /// Runs after the game's own handling, for every monster hit; BubbleSiege decides whether
        /// it matters.
        /// </summary>
        private static void Postfix(MonsterAI __instance, Character attacker)
        {
            BubbleSiege.OnDamaged(__instance, attacker);
        }
    }
}
