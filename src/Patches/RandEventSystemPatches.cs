using HarmonyLib;
using HomeBubble.Raids;

namespace HomeBubble.Patches
{
    // Event points inside a bubble are dropped. If that leaves an event with no point at all, it is
    // recorded as blocked.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetValidEventPoints))]
    internal static class RandEventSystem_GetValidEventPoints_Patch
    {
        /// <summary>
        /// __result is the list the game will pick a point from, so points removed here can never
        /// be chosen.
        /// </summary>
        private static void Postfix(RandomEvent ev, System.Collections.Generic.List<UnityEngine.Vector3> __result)
        {
            // A list that was already empty is left alone, so an event with no point anyway is not
            // put down to a bubble.
            if (!BubbleConfig.BlockRaids.Value || __result.Count == 0)
            {
                return;
            }

            // Only an event whose every point was removed here is noted; one that keeps any point
            // can still start.
            if (__result.RemoveAll(BubbleRegistry.IsInsideBubble) > 0 && __result.Count == 0)
            {
                RaidDeferral.NoteBlocked(ev);
            }
        }
    }

    // Records whether an attempt to start a random event actually started one.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.StartRandomEvent))]
    internal static class RandEventSystem_StartRandomEvent_Patch
    {
        private static void Prefix(RandEventSystem __instance, out RandomEvent __state)
        {
            // The running event before the call, for the postfix to compare against.
            __state = __instance.m_randomEvent;
            RaidDeferral.BeginAttempt();
        }

        private static void Postfix(RandEventSystem __instance, RandomEvent __state)
        {
            // The attempt counts as a start only when the running event changed during the call.
            RaidDeferral.EndAttempt(__instance.m_randomEvent != __state);
        }
    }
}
