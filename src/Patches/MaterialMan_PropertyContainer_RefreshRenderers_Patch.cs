using System.Collections.Generic;
using HarmonyLib;
using HomeBubble.Bubble;
using HomeBubble.Prefabs;
using UnityEngine;

namespace HomeBubble.Patches
{
    /// <summary>
    /// Keeps MaterialMan from managing the renderers of a bubble's force field and dome.
    /// </summary>
    [HarmonyPatch(typeof(MaterialMan.PropertyContainer), "RefreshRenderers")]
    internal static class MaterialMan_PropertyContainer_RefreshRenderers_Patch
    {
        /// <summary>
        /// Runs after the refresh, so the renderers just gathered are dropped from the container's
        /// private list, which Harmony passes in by name. Only objects with a HomeBubbleZone are
        /// touched.
        /// </summary>
        private static void Postfix(GameObject go, List<Renderer> ___m_assignedRenderers)
        {
            if (go != null && go.TryGetComponent(out HomeBubbleZone _))
            {
                BubblePrefab.RemoveDomeRenderers(go.transform, ___m_assignedRenderers);
            }
        }
    }
}
