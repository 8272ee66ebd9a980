/*
 * Registers every embedded resource whose name carries the translation prefix and suffix as one
 * language's JSON with Jotunn's localization. The language name is the text between the prefix and
 * the suffix.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Managers;

namespace HomeBubble.Core
{
    // Loads the embedded translation files, one JSON per language, named
    // HomeBubble.Translations.<language>.json.
    internal static class Translations
    {
        private const string ResourcePrefix = "HomeBubble.Translations.";
        private const string ResourceSuffix = ".json";

        public static void Load()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            Assembly assembly = Assembly.GetExecutingAssembly();

            foreach (string resource in assembly.GetManifestResourceNames())
            {
                // Ordinal comparison keeps the match independent of the current culture.
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                    !resource.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: "HomeBubble.Translations.English.json" yields "English".
                string language = resource.Substring(ResourcePrefix.Length,
                    resource.Length - ResourcePrefix.Length - ResourceSuffix.Length);
                using Stream stream = assembly.GetManifestResourceStream(resource);
                // Each resource is read whole and its stream and reader are disposed before the
                // next one.
                using var reader = new StreamReader(stream);
                localization.AddJsonFile(language, reader.ReadToEnd());
            }
        }
    }
}
