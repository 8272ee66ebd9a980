using System.Collections.Generic;
using UnityEngine;

namespace HomeBubble.Raids
{
    /// <summary>
    /// A raid a bubble talked its way out of doesn't just go away - this keeps one aside until a
    /// player has been far enough from every bubble for long enough.
    /// </summary>
    /// <remarks>
    /// Holds at most one raid at a time, and never remembers one across a restart.
    /// </remarks>
    internal static class RaidDeferral
    {
        /// <summary>
        /// Only filled between BeginAttempt and EndAttempt. NoteBlocked ignores calls outside an
        /// attempt.
        /// </summary>
        private static readonly List<RandomEvent> BlockedThisAttempt = new List<RandomEvent>();
        /// <summary>
        /// Player id (0 for a playing host) to the last time that player was seen near a bubble.
        /// </summary>
        private static readonly Dictionary<long, float> NearBubbleUntil = new Dictionary<long, float>();
        /// <summary>
        /// Reused to avoid allocating a list on every check.
        /// </summary>
        private static readonly List<RandEventSystem.PlayerEventData> Single = new List<RandEventSystem.PlayerEventData>();

        private static RandomEvent _owed;
        private static bool _attempting;
        private static float _nextCheck;
        private static RandomEvent _loggedNotAllowed;

        private const float CheckInterval = 5f;

        public static void BeginAttempt()
        {
            BlockedThisAttempt.Clear();
            _attempting = true;
        }

        public static void NoteBlocked(RandomEvent raid)
        {
            if (_attempting && !BlockedThisAttempt.Contains(raid))
            {
                BlockedThisAttempt.Add(raid);
            }
        }

        public static void EndAttempt(bool started)
        {
            _attempting = false;

            // A newly blocked raid replaces any raid already owed. The clocks are cleared, so
            // every player must stay clear for the full time again.
            if (!started && BlockedThisAttempt.Count > 0 && BubbleConfig.DeferRaids.Value)
            {
                _owed = BlockedThisAttempt[Random.Range(0, BlockedThisAttempt.Count)];
                NearBubbleUntil.Clear();
                HomeBubblePlugin.Log.LogInfo("A Home Bubble held off the raid " + _owed.m_name + "; it starts once a player is clear of the bubbles");
            }

            BlockedThisAttempt.Clear();
        }

        public static void Tick(RandEventSystem events)
        {
            if (Time.time < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.time + CheckInterval;

            // Turning either setting off drops the owed raid for good rather than pausing it.
            if (_owed == null || !BubbleConfig.BlockRaids.Value || !BubbleConfig.DeferRaids.Value)
            {
                _owed = null;
                return;
            }

            if (events.m_randomEvent != null)
            {
                // Another raid is already running.
                return;
            }

            // A host that also plays answers for itself, with an id of 0.
            bool dedicated = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // The host is tried first. The first player who qualifies gets the raid, and the rest
            // are skipped.
            if (!dedicated
                && TryStartOn(events, 0L, ZNet.instance.m_serverSyncedPlayerData, ZNet.instance.GetReferencePosition()))
            {
                return;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && TryStartOn(events, peer.m_uid, peer.m_serverSyncedPlayerData, peer.m_refPos))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps the clock running on every player while a bubble is nearby, so "clear of the
        /// bubbles for N minutes" means that, rather than N minutes since the player last spent
        /// a session of the game near one.
        /// </summary>
        private static bool TryStartOn(RandEventSystem events, long player, Dictionary<string, string> data, Vector3 position)
        {
            RandEventSystem.PlayerEventData eventData = default;
            if (!RandEventSystem.RetrievePlayerEventData(data, position, ref eventData))
            {
                return false;
            }

            float now = Time.time;

            // Inside a bubble the distance is negative, so this check also catches it. Example:
            // DeferDistance 30 and a player 20 m past the edge still resets the clock.
            if (BubbleRegistry.DistanceBeyondNearestEdge(position) < BubbleConfig.DeferDistance.Value)
            {
                NearBubbleUntil[player] = now;
                return false;
            }

            // A player first seen clear only starts the clock here. So even a player who was never
            // near a bubble waits the full DeferMinutes.
            if (!NearBubbleUntil.TryGetValue(player, out float clearSince))
            {
                NearBubbleUntil[player] = now;
                return false;
            }

            // Example: the default 3 minutes is 180 s. Checks come every 5 s, so the raid starts
            // up to 5 s after that.
            if (now - clearSince < BubbleConfig.DeferMinutes.Value * 60f)
            {
                return false;
            }

            Single.Clear();
            Single.Add(eventData);

            // Besides the event rules, the raid is held to a height of 3000 or below. With the
            // PlayerEvents key set, it must also be in this player's own event list.
            bool allowed = _owed.m_enabled
                           && events.HaveGlobalKeys(_owed, Single)
                           && events.InValidBiome(_owed, position)
                           && position.y <= 3000f
                           && (!ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents) || eventData.possibleEvents.Contains(_owed.m_name));

            Single.Clear();

            if (!allowed)
            {
                // Logged once per owed raid, not on every 5-second check.
                if (_loggedNotAllowed != _owed)
                {
                    _loggedNotAllowed = _owed;
                    HomeBubblePlugin.Log.LogInfo("A player is clear of the bubbles, but the held-off raid " + _owed.m_name + " can't happen where they are (wrong biome or bosses not beaten); waiting");
                }
                return false;
            }

            HomeBubblePlugin.Log.LogInfo("Starting the raid " + _owed.m_name + " that a Home Bubble held off");
            events.SetRandomEvent(_owed, position);
            // Cleared straight away, so the same raid starts only once.
            _owed = null;
            NearBubbleUntil.Clear();
            return true;
        }
    }
}
