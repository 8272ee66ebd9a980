using HarmonyLib;
using HomeBubble.Bubble;
using UnityEngine;

namespace HomeBubble.Patches
{
    /// <summary>
    /// A point inside a working bubble counts for the game as inside a no-monster area, so monsters
    /// keep out of it and do not follow a player who is in it.
    /// </summary>
    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointInsideNoMonsterArea))]
    internal static class EffectArea_IsPointInsideNoMonsterArea_Patch
    {
        private static void Postfix(Vector3 p, ref EffectArea __result)
        {
            // The game's own areas (the trader's camp and the like) answer first; the bubble only
            // fills in where there is none.
            if (__result == null)
            {
                __result = HomeBubbleZone.FindInside(p);
            }
        }
    }

    /// <summary>
    /// A point within a margin of a working bubble counts as close to a no-monster area, where the
    /// game's monsters hold back from a target that stands inside.
    /// </summary>
    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointCloseToNoMonsterArea))]
    internal static class EffectArea_IsPointCloseToNoMonsterArea_Patch
    {
        private static void Postfix(Vector3 p, ref EffectArea __result)
        {
            // As above: an area the game found itself is kept.
            if (__result == null)
            {
                __result = HomeBubbleZone.FindClose(p);
            }
        }
    }
}
