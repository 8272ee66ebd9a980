// Stand-in for Jötunn's managers: prefabs, zone locations, pieces, console commands and localization.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private GameObject _container;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A prefab the game's scene knows by that name, or null.</summary>
        public GameObject GetPrefab(string name) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        /// <summary>A copy under an inactive container, so it never wakes up as a live object.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (_container == null)
            {
                _container = new GameObject("PrefabContainer");
                _container.SetActive(false);
            }

            GameObject clone = UnityEngine.Object.Instantiate(baseObject, _container.transform);
            clone.name = name;
            return clone;
        }
    }

    public sealed class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();

        public static event Action OnVanillaLocationsAvailable;

        internal static void RaiseVanillaLocationsAvailable() => OnVanillaLocationsAvailable?.Invoke();

        public ZoneSystem.ZoneLocation GetZoneLocation(string name) =>
            ZoneSystem.instance != null ? ZoneSystem.instance.GetLocation(name) : null;
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Applies the config to the piece and adds it to the game's scene and to its piece table.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            Configs.PieceConfig config = customPiece.Config;
            Piece piece = customPiece.Piece;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            // A category name the enum lacks throws here; Jötunn creates a custom piece category
            // for it instead.
            piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), config.Category);
            var requirements = new List<Piece.Requirement>();
            foreach (Configs.RequirementConfig requirement in config.Requirements)
            {
                GameObject item = ZNetScene.instance.GetPrefab(requirement.Item);
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = item != null ? item.GetComponent<ItemDrop>() : null,
                    m_amount = requirement.Amount,
                    m_recover = requirement.Recover
                });
            }

            piece.m_resources = requirements.ToArray();
            ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            GameObject table = ZNetScene.instance.GetPrefab(config.PieceTable);
            PieceTable pieces = table != null ? table.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (pieces == null)
            {
                return false;
            }

            pieces.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>Registers the command with the game's console, which then runs it by name.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            // IsCheat is not handed on in this stub; Jötunn passes it to the game's console, which
            // then runs such a command only with cheats on.
            new Terminal.ConsoleCommand(command.Name, (args, context) => command.Run(args, context), command.CommandOptionList);
        }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    /// <summary>Translations by language, from flat JSON objects of token to text.</summary>
    public sealed class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddJsonFile(string language, string fileContent)
        {
            if (!_languages.TryGetValue(language, out Dictionary<string, string> words))
            {
                _languages[language] = words = new Dictionary<string, string>();
            }

            using var document = System.Text.Json.JsonDocument.Parse(fileContent);
            foreach (System.Text.Json.JsonProperty property in document.RootElement.EnumerateObject())
            {
                words[property.Name] = property.Value.GetString();
            }

            ApplyTo(Localization.instance);
        }

        internal void ApplyTo(Localization localization)
        {
            if (localization != null && _languages.TryGetValue(localization.GetSelectedLanguage(), out Dictionary<string, string> words))
            {
                foreach (KeyValuePair<string, string> word in words)
                {
                    localization.AddWord(word.Key, word.Value);
                }
            }
        }
    }
}
