using HarmonyLib;
using HomeBubble.Bubble;
using UnityEngine;

namespace HomeBubble.Patches
{
    /// <summary>
    /// What a monster does about a bubble that is up. A monster that is besieging a bubble runs
    /// the siege instead of its own update; one that ends up inside a bubble either heads for the
    /// edge, when its target is outside, or flees from the bubble's centre.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAI_UpdateAI_Patch
    {
        /// <summary>
        /// Runs ahead of the game's own update, because a running siege replaces it entirely.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (!BubbleSiege.Run(__instance, dt))
            {
                return true;
            }

            // The original update is skipped, but the caller is told the update ran.
            __result = true;
            return false;
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix skipped the original, hence the besieging
        /// check first.
        /// </summary>
        private static void Postfix(MonsterAI __instance, float dt, bool __result)
        {
            // A monster already attacking the bubble is left to the siege.
            if (BubbleSiege.IsBesieging(__instance))
            {
                return;
            }

            Character monster = __instance.m_character;
            if (!__result || monster == null || monster.IsTamed() || __instance.IsSleeping())
            {
                return;
            }

            Character.Faction faction = monster.GetFaction();
            // Creatures of the Players or Dverger faction are never pushed out of a bubble.
            if (faction == Character.Faction.Players || faction == Character.Faction.Dverger)
            {
                return;
            }

            HandleBubble(__instance, monster, dt);
        }

        private static bool HandleBubble(MonsterAI instance, Character monster, float dt)
        {
            // A siege just started by Watch runs at once, rather than waiting for the next update.
            if (BubbleSiege.Watch(instance, monster))
            {
                BubbleSiege.Run(instance, dt);
                return true;
            }

            HomeBubbleZone bubble = HomeBubbleZone.FindBubbleInside(monster.transform.position);
            if (bubble == null)
            {
                return false;
            }

            Character target = instance.m_targetCreature;
            // A target outside draws the monster out through the nearest exit, towards it. With no
            // target, or one inside, the monster flees from the centre.
            if (target != null && HomeBubbleZone.FindBubbleInside(target.transform.position) == null)
            {
                instance.MoveTo(dt, bubble.ExitPoint(monster.transform.position), 0.5f, true);
            }
            else
            {
                instance.Flee(dt, bubble.Centre);
            }
            return true;
        }
    }
}
