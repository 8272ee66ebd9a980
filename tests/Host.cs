using System;
using System.IO;
using BepInEx.Bootstrap;
using HomeBubble;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HomeBubble.Tests
{
    /// <summary>
    /// The host's part, as the start does it: BepInEx loads the plug-in, the game starts a world, Jötunn
    /// raises its events. Disposing destroys the plug-in (which unpatches) and the world.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public static string ConfigPath => Path.Combine(BepInEx.Paths.ConfigPath, HomeBubblePlugin.PluginGUID + ".cfg");

        public readonly HomeBubblePlugin Plugin;
        public readonly Player Player;

        /// <summary>config: lines written to the config file before the start; leaveOut: vanilla prefabs the world lacks.</summary>
        public Host(string config = null, string[] leaveOut = null, Action<Player> beforeEvents = null)
        {
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.Delete(ConfigPath);
            if (config != null)
            {
                File.WriteAllText(ConfigPath, config);
            }

            Plugin = Chainloader.LoadPlugin<HomeBubblePlugin>();
            Player = WorldHost.Start(leaveOut ?? Array.Empty<string>());
            beforeEvents?.Invoke(Player);
            Jotunn.Main.WorldStarted();
        }

        public static void Frames(float seconds) => PlayerLoop.RunSeconds(seconds);

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            WorldHost.Stop();
        }
    }
}
