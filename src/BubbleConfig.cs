/*
 * Declares every user setting of the bubble as a BepInEx config entry, grouped into Bubble, Look,
 * Raids, Monsters, Sound and Warnings sections. It also derives two values from these settings for
 * the generator's fuel use and damage. Bind must run once before anything reads an entry, because
 * every field stays null until then; the plugin's Awake calls it first. Entries built with Synced
 * carry the admin-only attribute, which Jotunn uses for settings the server decides, while the
 * others stay local to each player. Numeric entries carry an acceptable range, so BepInEx keeps
 * their values inside the stated bounds.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HomeBubble
{
    internal static class BubbleConfig
    {
        public static ConfigEntry<float> BaseRadius;
        public static ConfigEntry<float> FullRadius;
        public static ConfigEntry<float> MinutesPerBone;
        public static ConfigEntry<int> MaxFuel;
        public static ConfigEntry<bool> PauseTimers;

        public static ConfigEntry<float> Distortion;
        public static ConfigEntry<string> Tint;
        public static ConfigEntry<float> TintOpacity;

        public static ConfigEntry<bool> BlockRaids;
        public static ConfigEntry<bool> DeferRaids;
        public static ConfigEntry<float> DeferMinutes;
        public static ConfigEntry<float> DeferDistance;

        public static ConfigEntry<bool> AttackBubble;
        public static ConfigEntry<float> SiegeSeconds;

        public static ConfigEntry<float> DamagePerBone;
        public static ConfigEntry<float> ResistPerUpgrade;

        public static ConfigEntry<bool> MapCoverage;

        public static ConfigEntry<float> Volume;
        public static ConfigEntry<int> LowFuelWarning;

        /// <summary>
        /// Each Bind call looks up or creates the entry by section and key in the given file, and
        /// uses the default only when the file holds no value yet.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            BaseRadius = config.Bind("Bubble", "BaseRadius", 24f,
                new ConfigDescription("Radius (metres) of a bubble whose crafting stations have no upgrades. (Synced with server)",
                    new AcceptableValueRange<float>(5f, 200f), Synced()));
            FullRadius = config.Bind("Bubble", "FullRadius", 48f,
                new ConfigDescription("Radius (metres) once every upgrade is built on the bubble's crafting stations. (Synced with server)",
                    new AcceptableValueRange<float>(5f, 200f), Synced()));
            MinutesPerBone = config.Bind("Bubble", "MinutesPerBone", 30f,
                new ConfigDescription("Real-time minutes one bone keeps the bubble up. 0 means bones are only used up by monsters hitting the bubble. (Synced with server)",
                    new AcceptableValueRange<float>(0f, 600f), Synced()));
            MaxFuel = config.Bind("Bubble", "MaxFuel", 100,
                new ConfigDescription("The most bones the generator can hold. (Synced with server)",
                    new AcceptableValueRange<int>(1, 1000), Synced()));
            PauseTimers = config.Bind("Bubble", "PauseTimers", true,
                new ConfigDescription("Food and the Rested effect don't wear off while you are inside a bubble that is up, so you can get ready and leave in your own time. (Synced with server)",
                    null, Synced()));

            // Distortion, Tint and TintOpacity are read by BubblePrefab while it builds the force
            // field, so they shape the prefab as it is made.
            Distortion = config.Bind("Look", "Distortion", 4f,
                new ConfigDescription("How strongly the bubble warps what you see through it.",
                    new AcceptableValueRange<float>(0.5f, 20f)));
            // Tint is a free string with no range check; BubblePrefab.ParseTint falls back to the
            // default colour when it isn't a valid HTML colour.
            Tint = config.Bind("Look", "Tint", "#4DB8FF", "Colour of the bubble as a hex code, e.g. #4DB8FF.");
            TintOpacity = config.Bind("Look", "TintOpacity", 0.06f,
                new ConfigDescription("How solid the bubble's coloured surface is. 0 turns it off.",
                    new AcceptableValueRange<float>(0f, 0.6f)));

            BlockRaids = config.Bind("Raids", "BlockRaids", true,
                new ConfigDescription("Raids don't start on players inside a bubble that is up. (Synced with server)",
                    null, Synced()));
            DeferRaids = config.Bind("Raids", "DeferRaids", true,
                new ConfigDescription("A raid that a bubble kept from starting happens later instead, once a player has been far enough from every bubble for long enough. Only used with BlockRaids. (Synced with server)",
                    null, Synced()));
            DeferMinutes = config.Bind("Raids", "DeferMinutes", 3f,
                new ConfigDescription("Minutes a player must stay clear of every bubble before a held-off raid starts on them. (Synced with server)",
                    new AcceptableValueRange<float>(0f, 120f), Synced()));
            DeferDistance = config.Bind("Raids", "DeferDistance", 30f,
                new ConfigDescription("How many metres beyond the edge of every bubble a player must be for a held-off raid to start on them. (Synced with server)",
                    new AcceptableValueRange<float>(0f, 500f), Synced()));

            AttackBubble = config.Bind("Monsters", "AttackBubble", true,
                new ConfigDescription("A monster fighting someone who runs into a bubble attacks the bubble for a while instead of fleeing. Its hits use up bones, like projectiles hitting the shield. Monsters that find players already inside still keep away. (Synced with server)",
                    null, Synced()));
            SiegeSeconds = config.Bind("Monsters", "SiegeSeconds", 30f,
                new ConfigDescription("How many seconds a monster attacks the bubble before it loses interest and wanders off. Hitting it from inside starts the time over. (Synced with server)",
                    new AcceptableValueRange<float>(5f, 300f), Synced()));
            // The lower bound of 10 keeps FuelPerDamage finite, because this value is used as a
            // divisor there.
            DamagePerBone = config.Bind("Monsters", "DamagePerBone", 200f,
                new ConfigDescription("How much damage the bubble takes from monster hits and projectiles to use up one bone. Hits count the monster's star level and the world's difficulty. Lower drains the bubble faster; the vanilla shield generator's rate is 500. (Synced with server)",
                    new AcceptableValueRange<float>(10f, 2000f), Synced()));
            ResistPerUpgrade = config.Bind("Monsters", "ResistPerUpgrade", 1f,
                new ConfigDescription("How much less damage (percent) the bubble takes for each upgrade built on its stations, so a fully upgraded bubble with about 20 upgrades takes about 20% less. 0 turns it off. (Synced with server)",
                    new AcceptableValueRange<float>(0f, 5f), Synced()));

            MapCoverage = config.Bind("Look", "MapCoverage", true,
                "Shade the area each bubble covers on the minimap and the large map, in the bubble's tint.");

            Volume = config.Bind("Sound", "Volume", 0.4f,
                new ConfigDescription("How loud the bubble generator's sounds are, such as its low-fuel hum. 1 is the vanilla shield generator's volume, 0 is silent.",
                    new AcceptableValueRange<float>(0f, 1f)));

            LowFuelWarning = config.Bind("Warnings", "LowFuelWarning", 5,
                new ConfigDescription("Warn you when you are in or near a bubble with fewer bones than this. 0 turns the warning off.",
                    new AcceptableValueRange<int>(0, 1000)));
        }

        /// <summary>
        /// Bones used per point of damage, the reciprocal of DamagePerBone: the default 200 gives
        /// 0.005, so 200 damage costs one bone. BubblePrefab copies it into the generator when it
        /// registers the prefab.
        /// </summary>
        public static float FuelPerDamage => 1f / DamagePerBone.Value;

        /// <summary>
        /// Fraction of incoming damage removed for a given upgrade count: upgrades times
        /// ResistPerUpgrade percent, clamped to 0..0.9. With 20 upgrades at the default 1% this
        /// gives 0.2. With 30 upgrades at 5% it would be 1.5, which is held at 0.9, so the bubble
        /// always takes at least a tenth. A negative count yields 0.
        /// </summary>
        public static float Resistance(int upgrades)
        {
            return Mathf.Clamp(upgrades * ResistPerUpgrade.Value / 100f, 0f, 0.9f);
        }

        /// <summary>
        /// Builds a fresh attribute object for each entry, marked admin-only so that only admins
        /// may change it and Jotunn keeps it in step with the server.
        /// </summary>
        private static ConfigurationManagerAttributes Synced()
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }
    }
}
