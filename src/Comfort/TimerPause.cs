/*
 * Reports timers as paused only when the setting is on and the given player stands inside a
 * bubble.
 */
using HomeBubble.Bubble;

namespace HomeBubble.Comfort
{
    internal static class TimerPause
    {
        public static bool IsPaused(Player player)
        {
            return BubbleConfig.PauseTimers.Value && player != null &&
                   HomeBubbleZone.FindBubbleInside(player.transform.position) != null;
        }
    }
}
