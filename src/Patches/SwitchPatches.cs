using HarmonyLib;
using HomeBubble.Bubble;
using UnityEngine;

namespace HomeBubble.Patches
{
    // Switch is shared with other pieces: alt+use toggles the bubble only when the switch belongs to one.
    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    internal static class Switch_Interact_Patch
    {
        private static bool Prefix(Switch __instance, bool hold, bool alt, ref bool __result)
        {
            // Plain use goes to the switch's normal handling.
            if (!alt)
            {
                return true;
            }

            HomeBubbleZone zone = __instance.GetComponentInParent<HomeBubbleZone>();
            if (zone == null)
            {
                return true;
            }

            // Toggles only on a press, not a hold, and only for a player with access to the ward
            // area at the bubble.
            if (!hold && PrivateArea.CheckAccess(zone.transform.position))
            {
                zone.Toggle();
            }

            // Alt on a bubble's switch is always consumed, even when refused, so the switch's own
            // action never runs.
            __result = false;
            return false;
        }
    }

    // Restores the bubble's glow after the piece's highlight has been reset.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ResetHighlight))]
    internal static class WearNTear_ResetHighlight_Patch
    {
        private static void Postfix(WearNTear __instance)
        {
            // TryGetComponent looks on this object only, not its parents.
            if (__instance.TryGetComponent(out HomeBubbleZone zone))
            {
                zone.RestoreGlow();
            }
        }
    }
}
