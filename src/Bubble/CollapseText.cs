namespace HomeBubble.Bubble
{
    /// <summary>Composes the localized line for a bubble that just fell.</summary>
    internal static class CollapseText
    {
        public static string For(string station)
        {
            // The station name is localized first, then passed as the argument of the collapse
            // message.
            return Localization.instance.Localize("$homebubble_collapsed", Localization.instance.Localize(station));
        }
    }
}
