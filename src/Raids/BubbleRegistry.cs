/*
 * Keeps a list of every bubble ZDO and answers how far a point lies beyond the nearest bubble's
 * edge, negative meaning inside. Tick rebuilds the list into _scan while queries keep using the
 * last complete list; when a scan finishes the lists swap and the next scan waits ten seconds.
 */
using System.Collections.Generic;
using HomeBubble.Bubble;
using HomeBubble.Prefabs;
using UnityEngine;

namespace HomeBubble.Raids
{
    /// <summary>
    /// Every bubble in the world, so raid checks and the deferral have them to hand.
    /// Re-scanned every few seconds rather than kept in step.
    /// </summary>
    internal static class BubbleRegistry
    {
        private static List<ZDO> _bubbles = new List<ZDO>();
        private static List<ZDO> _scan = new List<ZDO>();
        private static int _scanIndex;
        private static float _nextScan;

        private const float RescanDelay = 10f;

        public static void Tick()
        {
            if (ZDOMan.instance == null || Time.time < _nextScan)
            {
                return;
            }

            // The iterative call resumes from _scanIndex and returns false until the scan is
            // complete, so one scan spreads over several ticks.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(BubblePrefab.PrefabName, _scan, ref _scanIndex))
            {
                return;
            }

            var previous = _bubbles;
            _bubbles = _scan;
            _scan = previous;
            _scan.Clear();
            _scanIndex = 0;
            _nextScan = Time.time + RescanDelay;
        }

        public static float DistanceBeyondNearestEdge(Vector3 point)
        {
            // With no bubbles this stays at positive infinity, so IsInsideBubble answers false.
            float best = float.PositiveInfinity;
            foreach (var zdo in _bubbles)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                float? distance = HomeBubbleZone.DistanceBeyondEdge(zdo, point);
                if (distance.HasValue && distance.Value < best)
                {
                    best = distance.Value;
                }
            }
            return best;
        }

        public static bool IsInsideBubble(Vector3 point)
        {
            return DistanceBeyondNearestEdge(point) < 0f;
        }
    }
}
