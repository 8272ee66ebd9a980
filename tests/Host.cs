using System;
using System.IO;
using System.Linq;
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

        /// <summary>How many log lines since the given count contain the text.</summary>
        public static int Logged(int from, string text) =>
            BepInEx.Logging.ManualLogSource.Lines.Skip(from).Count(line => line.Text.Contains(text));

        public static ShieldGenerator Generator(Component zone) => zone.GetComponentInChildren<ShieldGenerator>();

        /// <summary>A piece built at the point, as the game places it.</summary>
        public static GameObject Build(string prefab, Vector3 position) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

        /// <summary>The four stations the bubble needs, around the point.</summary>
        public static void BuildStations(Vector3 around)
        {
            Build("piece_workbench", around + new Vector3(3f, 0f, 0f));
            Build("forge", around + new Vector3(-3f, 0f, 0f));
            Build("piece_stonecutter", around + new Vector3(0f, 0f, 3f));
            Build("piece_artisanstation", around + new Vector3(0f, 0f, -3f));
        }

        /// <summary>The player picks the bubble from the Hammer, the ghost follows for a frame, and a click places it.</summary>
        public bool PlaceBubble()
        {
            Player.SetSelectedPiece(ZNetScene.instance.GetPrefab("HB_HomeBubble").GetComponent<Piece>());
            PlayerLoop.RunFrame();
            return Player.TryPlacePiece(Player.m_selectedPiece);
        }

        /// <summary>Stations, then a bubble placed among them, fuelled and run for a second; the player stands at the centre.</summary>
        public HomeBubble.Bubble.HomeBubbleZone Bubble(Vector3 at, int bones = 10)
        {
            Player.transform.position = at - Player.transform.forward * Player.m_placeDistance;
            BuildStations(at);
            PlaceBubble();
            Player.SetSelectedPiece(null);
            Switch fuel = ShieldGenerator.s_shields[^1].m_addFuelSwitch;
            for (int i = 0; i < bones; i++)
            {
                fuel.Interact(Player, false, false);
            }

            Player.transform.position = at;
            Frames(1.1f);
            return HomeBubble.Bubble.HomeBubbleZone.Instances[^1];
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            WorldHost.Stop();
        }
    }
}
