using HarmonyLib;

namespace HomeBubble
{
    /// <summary>
    /// A collapsed bubble takes no fuel; the player is told which station is missing.
    /// </summary>
    [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel")]
    internal static class AddFuelPatch
    {
        private static bool Prefix(ShieldGenerator __instance, Humanoid user, ref bool __result)
        {
            var zone = __instance.GetComponentInParent<HomeBubbleZone>();
            if (zone == null || !zone.IsCollapsed(out var station)) return true;

            user.Message(MessageHud.MessageType.Center, CollapseText.For(station));
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Hovering it says which station is missing when the bubble has collapsed,
    /// otherwise adds the on/off hint.
    /// </summary>
    [HarmonyPatch(typeof(ShieldGenerator), "OnHoverAddFuel")]
    internal static class HoverFuelPatch
    {
        private static void Postfix(ShieldGenerator __instance, ref string __result)
        {
            var zone = __instance.GetComponentInParent<HomeBubbleZone>();
            if (zone == null) return;

            if (zone.IsCollapsed(out var station))
                __result = "Home Bubble\n<color=red>" + CollapseText.For(station) + "</color>";
            else
            {
                var action = zone.IsOff ? "Turn on" : "Turn off";
                __result = __result + "\n[<color=yellow><b>Shift + E</b></color>] " + action;
                if (zone.IsOff) __result = __result + "\n<color=red>Switched off</color>";
            }
        }
    }

    /// <summary>
    /// Applies the bubble's state after each shield update.
    /// </summary>
    [HarmonyPatch(typeof(ShieldGenerator), "UpdateShield")]
    internal static class GeneratorOffPatch
    {
        private static void Postfix(ShieldGenerator __instance)
        {
            __instance.GetComponentInParent<HomeBubbleZone>()?.ApplyGeneratorState();
        }
    }

    /// <summary>
    /// The alternate interaction (Shift + E) on the bubble's switch toggles the bubble.
    /// </summary>
    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class ToggleBubblePatch
    {
        private static bool Prefix(Switch __instance, bool hold, bool alt, ref bool __result)
        {
            if (!alt) return true;

            var zone = __instance.GetComponentInParent<HomeBubbleZone>();
            if (zone == null) return true;

            if (!hold) zone.Toggle();
            __result = false;
            return false;
        }
    }
}
