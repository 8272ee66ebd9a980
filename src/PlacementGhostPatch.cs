using HarmonyLib;
using UnityEngine;

namespace HomeBubble
{
    /// <summary>
    /// Marks the bubble's placement ghost invalid when the stations it needs are not around it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class PlacementGhostPatch
    {
        private static void Postfix(Player __instance)
        {
            var ghost = __instance.m_placementGhost;
            if (ghost == null || ghost.GetComponent<HomeBubbleZone>() == null) return;
            if (__instance.m_placementStatus != Player.PlacementStatus.Valid) return;

            if (!HomeBubbleZone.TryFindStations(ghost.transform.position, out _, out _))
            {
                __instance.m_placementStatus = Player.PlacementStatus.ExtensiveWork;
                __instance.SetPlacementGhostValid(false);
            }
        }
    }

    /// <summary>
    /// For the click itself: tell the player which stations are missing.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PlacementMessagePatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            var ghost = __instance.m_placementGhost;
            if (__result || ghost == null || ghost.GetComponent<HomeBubbleZone>() == null) return;
            if (__instance.m_placementStatus != Player.PlacementStatus.ExtensiveWork) return;

            if (!HomeBubbleZone.TryFindStations(ghost.transform.position, out _, out var reason))
                __instance.Message(MessageHud.MessageType.Center, reason);
        }
    }
}
