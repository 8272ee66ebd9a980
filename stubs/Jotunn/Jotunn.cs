// Stand-in for Jötunn: its plug-in GUID, network attribute, config attributes, entities and configs the plug-in uses.
using System;
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>What Jötunn does once the game has started a world: its translations go into the game's, then the vanilla events are raised.</summary>
        public static void WorldStarted()
        {
            LocalizationManager.Instance.GetLocalization().ApplyTo(Localization.instance);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ZoneManager.RaiseVanillaLocationsAvailable();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public bool Recover;
    }

    public sealed class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public CustomPiece(UnityEngine.GameObject piecePrefab, bool fixReference, Configs.PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
            Piece = piecePrefab.GetComponent<Piece>();
        }

        public UnityEngine.GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public Configs.PieceConfig Config { get; }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        public virtual void Run(string[] args, Terminal context) => Run(args);

        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

/// <summary>Jötunn's attributes for the configuration manager; IsAdminOnly entries are synced from the server.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
