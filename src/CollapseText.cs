/*
 * Builds the centred message that says which destroyed station has collapsed the bubble.
 */
namespace HomeBubble
{
    internal static class CollapseText
    {
        public static string For(string station)
        {
            return "The bubble is down because its " + station + " was destroyed. " +
                   "Rebuild it nearby to bring the bubble back.";
        }
    }
}
