using HarmonyLib;
using HomeBubble.Raids;

namespace HomeBubble.Patches
{
    /// <summary>
    /// Keeps the list of bubbles and the held-off raid up to date, on the server only.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
    internal static class RandEventSystem_FixedUpdate_Patch
    {
        private static void Postfix(RandEventSystem __instance)
        {
            // Clients return here; the registry and the owed raid live only on the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // The registry is refreshed first, so the deferral reads the current list of bubbles.
            BubbleRegistry.Tick();
            RaidDeferral.Tick(__instance);
        }
    }
}
