/*
 * Cheat console command that spawns one biome's pack of monsters aimed at the local player. Run
 * checks for a player and a valid tier. It then picks a spawn centre: just beyond the bubble's
 * edge on the player's side when the player is inside a bubble, or ahead of the player otherwise.
 * Each monster is scattered, dropped to the ground, turned to face the player, tagged with the
 * test group, alerted and given the player as its target. Inside a bubble each monster is also
 * primed through BubbleSiege. The console is told how many monsters spawned and which prefabs
 * could not be found.
 */
using System.Collections.Generic;
using System.Globalization;
using HomeBubble.Bubble;
using Jotunn.Entities;
using UnityEngine;

namespace HomeBubble.Core
{
    // Console test tool for bubble sieges: 'startsiege <1-5>' spawns a pack of the tier's monsters
    // hunting the player.
    internal sealed class StartSiegeCommand : ConsoleCommand
    {
        public override string Name => "startsiege";

        public override string Help =>
            "[1-5] Spawns a group of monsters hunting you to test Home Bubble sieges: " +
            "1 Mountains, 2 Plains, 3 Mistlands, 4 Ashlands, 5 Deep North. " +
            "In a bubble they attack it at once.";

        public override bool IsCheat => true;

        private const float SpawnDistance = 15f;
        private const float SpawnSpread = 4f;

        // One group per biome.
        private static readonly (string Name, (string Prefab, int Amount)[] Monsters)[] Tiers =
        {
            ("Mountains", new[] { ("Wolf", 3), ("Ulv", 2), ("Fenring", 1), ("Fenring_Cultist", 1),
                ("StoneGolem", 1) }),
            ("Plains", new[] { ("Goblin", 3), ("GoblinArcher", 2), ("GoblinBrute", 1), ("GoblinShaman", 1) }),
            ("Mistlands", new[] { ("Seeker", 3), ("Tick", 2), ("SeekerBrute", 1) }),
            ("Ashlands", new[] { ("Charred_Melee", 3), ("Charred_Archer", 2), ("Charred_Mage", 1),
                ("Asksvin", 2), ("Morgen_NonSleeping", 1) }),
            ("Deep North", new[] { ("Greydwarf_Frozen", 3), ("Skeleton_DeepNorth", 2), ("JotunWarrior", 2),
                ("JotunWitch", 1), ("TrollFrost", 1) })
        };

        // Group given to every spawned monster.
        private const string GroupName = "HomeBubbleSiegeTest";

        /// <summary>
        /// Offers "1" up to the number of tiers, so a tier added to Tiers is offered without
        /// further changes.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            var options = new List<string>();
            for (int i = 1; i <= Tiers.Length; i++)
            {
                options.Add(i.ToString(CultureInfo.InvariantCulture));
            }

            return options;
        }

        public override void Run(string[] args)
        {
            // The context-free overload forwards to the console instance.
            Run(args, Console.instance);
        }

        public override void Run(string[] args, Terminal context)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                context.AddString("startsiege: no player in the world.");
                return;
            }

            // Missing, non-numeric, zero or too-large arguments print the usage text and spawn
            // nothing.
            if (args.Length < 1 ||
                !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier) ||
                tier < 1 || tier > Tiers.Length)
            {
                context.AddString("Usage: startsiege " + Help);
                return;
            }

            (string name, (string prefab, int amount)[] monsters) = Tiers[tier - 1];
            Vector3 playerPos = player.transform.position;
            // Whether the player is in a bubble decides both where the pack spawns and whether it
            // is primed for the chase.
            HomeBubbleZone bubble = HomeBubbleZone.FindBubbleInside(playerPos);
            Vector3 centre = SpawnCentre(player, bubble);
            int spawned = 0;
            var missing = new List<string>();

            foreach (var entry in monsters)
            {
                // Prefabs are looked up by name; a missing one is listed and skipped while the
                // rest still spawn.
                GameObject prefab = ZNetScene.instance.GetPrefab(entry.prefab);
                if (prefab == null)
                {
                    missing.Add(entry.prefab);
                    continue;
                }

                for (int i = 0; i < entry.amount; i++)
                {
                    Spawn(prefab, centre, playerPos, player, bubble);
                    spawned++;
                }
            }

            string where = bubble != null
                ? " outside the bubble; they attack it now."
                : " in front of you; run into a bubble to start the siege.";
            context.AddString($"startsiege: spawned {spawned} {name} monsters{where}");

            if (missing.Count > 0)
            {
                context.AddString("startsiege: these prefabs were not found: " + string.Join(", ", missing));
            }
        }

        /// <summary>
        /// Example: a bubble of radius 30 with the player 10 metres east of its centre gives a
        /// point 45 metres east of the centre, 15 metres past the edge on the player's side.
        /// </summary>
        private static Vector3 SpawnCentre(Player player, HomeBubbleZone bubble)
        {
            Vector3 playerPos = player.transform.position;
            if (bubble == null)
            {
                Vector3 forward = player.transform.forward;
                forward.y = 0f;
                // The forward vector is flattened so pitch does not tilt the spawn point. Looking
                // straight down leaves a near-zero vector, which Unity normalises to zero, putting
                // the pack on the player.
                return playerPos + forward.normalized * SpawnDistance;
            }

            Vector3 direction = playerPos - bubble.Centre;
            direction.y = 0f;
            // A player within 0.1 metres of the centre has no usable direction outward, so their
            // facing is used instead.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = player.transform.forward;
                direction.y = 0f;
            }

            return bubble.Centre + direction.normalized * (bubble.Radius + SpawnDistance);
        }

        private static void Spawn(GameObject prefab, Vector3 centre, Vector3 origin, Player player,
            HomeBubbleZone bubble)
        {
            // Scatter the pack over a few metres and drop it on the ground.
            Vector2 offset = Random.insideUnitCircle * SpawnSpread;
            Vector3 position = new Vector3(centre.x + offset.x, 0f, centre.z + offset.y);
            // The point starts at height zero and is lifted to the ground plus half a metre so the
            // monster does not spawn underground.
            position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.5f;

            Vector3 toPlayer = origin - position;
            toPlayer.y = 0f;
            // The length check keeps LookRotation from being given a zero vector when a monster
            // lands on the player's spot.
            Quaternion rotation = toPlayer.sqrMagnitude > 0.01f ?
                Quaternion.LookRotation(toPlayer) :
                Quaternion.identity;

            GameObject instance = Object.Instantiate(prefab, position, rotation);

            // Join the test group, then alert the monster and set the player as its target.
            if (instance.GetComponent<Character>() is Character character)
            {
                character.m_group = GroupName;
            }

            // Monsters without a MonsterAI keep the group but are not alerted or given a target.
            if (instance.GetComponent<MonsterAI>() is not MonsterAI ai)
            {
                return;
            }

            ai.SetAlerted(true);
            ai.m_targetCreature = player;
            if (bubble != null)
            {
                // Only sieges started inside a bubble are primed; a pack spawned outside one
                // relies on the alert and target alone.
                BubbleSiege.PrimeChase(ai, player);
            }
        }
    }
}
