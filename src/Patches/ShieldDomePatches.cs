/*
 * Harmony patches tie a shield generator to a HomeBubbleZone found on it or a parent. They keep
 * force-field bubbles out of the dome effect and block refuelling of collapsed bubbles. They also
 * extend the hover text and let the zone reapply its state after every shield update. Generators
 * without a zone behave as before.
 */
using HarmonyLib;
using HomeBubble.Bubble;
using UnityEngine;

namespace HomeBubble.Patches
{
    // Bubbles that use the force field are kept out of the dome image effect.
    [HarmonyPatch(typeof(ShieldDomeImageEffect), nameof(ShieldDomeImageEffect.SetShieldData))]
    internal static class ShieldDomeImageEffect_SetShieldData_Patch
    {
        private static bool Prefix(ShieldGenerator shield)
        {
            // Returning false skips the original, so force-field bubbles are never passed to the
            // dome image effect.
            return !HomeBubbleZone.UsesForceField(shield);
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnAddFuel))]
    internal static class ShieldGenerator_OnAddFuel_Patch
    {
        /// <summary>
        /// A collapsed bubble refuses fuel: the reason is shown, the call reports false and the
        /// original never runs.
        /// </summary>
        private static bool Prefix(ShieldGenerator __instance, Humanoid user, ref bool __result)
        {
            HomeBubbleZone zone = __instance.GetComponentInParent<HomeBubbleZone>();
            if (zone == null || !zone.IsCollapsed(out string reason))
            {
                return true;
            }

            user.Message(MessageHud.MessageType.Center, CollapseText.For(reason));
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnHoverAddFuel))]
    internal static class ShieldGenerator_OnHoverAddFuel_Patch
    {
        private static void Postfix(ShieldGenerator __instance, ref string __result)
        {
            HomeBubbleZone zone = __instance.GetComponentInParent<HomeBubbleZone>();
            if (zone == null)
            {
                return;
            }

            if (zone.IsCollapsed(out string reason))
            {
                // A collapsed bubble's hover text is replaced entirely with its name and the
                // collapse reason, dropping the usual refuel prompt.
                __result = Localization.instance.Localize("$piece_homebubble") + "\n<color=red>" +
                           CollapseText.For(reason) + "</color>";
                return;
            }

            string toggle = zone.IsOff ? "$homebubble_turn_on" : "$homebubble_turn_off";
            string extra = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + toggle;
            if (zone.IsOff)
            {
                extra += "\n<color=red>$homebubble_switched_off</color>";
            }

            // The resistance line appears only when upgrades add resistance. Example: a Resistance
            // of 0.25 shows as "25".
            if (BubbleConfig.ResistPerUpgrade.Value > 0f)
            {
                int upgrades = zone.Upgrades;
                string percent = Mathf.RoundToInt(BubbleConfig.Resistance(upgrades) * 100f)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                extra += "\n" + Localization.instance.Localize("$homebubble_resistance", percent,
                         upgrades.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // The appended text is localized as a whole so every $ token in it is resolved.
            __result += Localization.instance.Localize(extra);
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.UpdateShield))]
    internal static class ShieldGenerator_UpdateShield_Patch
    {
        private static void Postfix(ShieldGenerator __instance)
        {
            HomeBubbleZone zone = __instance.GetComponentInParent<HomeBubbleZone>();
            if (zone != null)
            {
                // After each shield update the zone reapplies its generator state, then its
                // volume, then its highlight.
                zone.ApplyGeneratorState();
                zone.ApplyVolume();
                zone.KeepHighlight();
            }
        }
    }
}
