using HarmonyLib;
using HomeBubble.Bubble;
using UnityEngine;

namespace HomeBubble.Patches
{
    /// <summary>
    /// A bubble generator with no crafting station nearby would otherwise look placeable.
    /// It is reported with vanilla's missing-station status, which turns the ghost red.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class Player_UpdatePlacementGhost_Patch
    {
        private static void Postfix(Player __instance)
        {
            GameObject ghost = __instance.m_placementGhost;
            // Only a ghost the game already judged valid is downgraded, so any other status keeps
            // its own message.
            if (ghost == null
                || ghost.GetComponent<HomeBubbleZone>() == null
                || __instance.m_placementStatus != Player.PlacementStatus.Valid)
            {
                return;
            }

            if (!HomeBubbleZone.TryFindStations(ghost.transform.position, out _, out _))
            {
                // Status and ghost colour are set together, so the red ghost and the placement
                // check agree.
                __instance.m_placementStatus = Player.PlacementStatus.ExtensionMissingStation;
                __instance.SetPlacementGhostValid(false);
            }
        }
    }
}
