using HarmonyLib;
using HomeBubble.Bubble;
using UnityEngine;

namespace HomeBubble.Patches
{
    /// <summary>
    /// Explains why a bubble generator can't be placed when no station of its kind is within
    /// reach - otherwise the ghost placement looks merely unavailable.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Player_TryPlacePiece_Patch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            GameObject ghost = __instance.m_placementGhost;
            // Only a failed placement of a bubble with the missing-station status, which the
            // placement-ghost patch sets.
            if (__result || ghost == null
                || ghost.GetComponent<HomeBubbleZone>() == null
                || __instance.m_placementStatus != Player.PlacementStatus.ExtensionMissingStation)
            {
                return;
            }

            // Stations are looked up again to get the reason. If they are found now, no message is
            // shown.
            if (!HomeBubbleZone.TryFindStations(ghost.transform.position, out _, out string reason))
            {
                __instance.Message(MessageHud.MessageType.Center, reason);
            }
        }
    }
}
