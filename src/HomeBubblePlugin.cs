/*
 * Sets up the plugin on load: logging, config binding, translations, every Harmony patch in this
 * assembly and a console command. The prefab and its force field are built later, from Jotunn
 * events that fire once vanilla prefabs and locations exist. Each frame it ticks the bubble map,
 * and on unload it tears the map down and removes only this plugin's patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using HomeBubble.Bubble;
using HomeBubble.Core;
using HomeBubble.Prefabs;
using HomeBubble.Raids;
using Jotunn.Managers;
using Jotunn.Utils;

namespace HomeBubble
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class HomeBubblePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "norvedor.homebubble";
        public const string PluginName = "Home Bubble";
        public const string PluginVersion = "1.0.1";

        private Harmony _harmony;

        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;

            BubbleConfig.Bind(Config);
            Translations.Load();
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll();

            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            ZoneManager.OnVanillaLocationsAvailable += BubblePrefab.AttachForceField;
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new StartSiegeCommand());
        }

        private void Update()
        {
            BubbleMap.Tick();
        }

        private void OnDestroy()
        {
            BubbleMap.Destroy();
            _harmony?.UnpatchAll(_harmony.Id);
        }

        private void RegisterPrefabs()
        {
            // Unsubscribing first makes registration run once even if the event fires again, and a
            // failure is logged instead of thrown.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;

            try
            {
                BubblePrefab.Register();
            }
            catch (System.Exception e)
            {
                Log.LogError("Failed to register the Home Bubble prefab: " + e);
            }
        }
    }
}
