using HarmonyLib;

namespace HomeBubble
{
    /// <summary>
    /// Skips the shield generator's own dome effect for bubbles that use the trader's force field.
    /// </summary>
    [HarmonyPatch(typeof(ShieldDomeImageEffect), "SetShieldData")]
    internal static class HideVanillaDomePatch
    {
        private static bool Prefix(ShieldGenerator shield)
        {
            return !HomeBubbleZone.UsesForceField(shield);
        }
    }
}
