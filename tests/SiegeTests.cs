/*
 * Runs the startsiege console command through Console.TryRunCommand and checks its terminal
 * replies, the monsters it spawns and where they stand. Pack finds the spawned monsters by their
 * group tag, so other characters in the world are not counted. Output and log are compared only
 * from marks taken just before the command runs.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HomeBubble.Bubble;
using UnityEngine;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J12: the startsiege console command.</summary>
    public class SiegeTests
    {
        /// <summary>
        /// Every bad argument gets this same reply, whether it is missing, not a number, or outside
        /// 1 to 5.
        /// </summary>
        private const string Usage = "Usage: startsiege [1-5] Spawns a group of monsters hunting you to test Home Bubble sieges: "
            + "1 Mountains, 2 Plains, 3 Mistlands, 4 Ashlands, 5 Deep North. In a bubble they attack it at once.";

        private static List<Character> Pack() => Character.s_characters.Where(c => c.m_group == "HomeBubbleSiegeTest").ToList();

        [Fact]
        public void StartSiegeInABubbleSendsAPackAtIt()
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            // With the player at x = 5, the line from the centre through the player runs along +x.
            // A pack 15 m past the 24 m rim should therefore stand near x = 39, within 4 m to
            // allow for the monsters' spread.
            host.Player.transform.position = new Vector3(5f, 0f, 0f);
            int output = Terminal.Output.Count;
            int log = ManualLogSource.Lines.Count;
            global::Console.instance.TryRunCommand("startsiege 2");

            Assert.Equal(new[] { "startsiege: spawned 7 Plains monsters outside the bubble; they attack it now." }, Terminal.Output.Skip(output));
            Assert.Equal(7, Pack().Count);
            foreach (Character monster in Pack())
            {
                // 15 m past the rim, on the line from the centre through the player, on the ground, facing the player.
                Assert.InRange(Vector3.Distance(monster.transform.position, new Vector3(39f, 0.5f, 0f)), 0f, 4f);
                Assert.True(monster.m_baseAI.IsLookingAt(host.Player.transform.position, 1f, false));
                Assert.True(monster.m_baseAI.IsAlerted());
                Assert.Same(host.Player, ((MonsterAI)monster.m_baseAI).m_targetCreature);
            }

            // All but the shaman, who carries no weapon for enemies, attack at once.
            Host.Frames(0.02f);
            // Of the seven monsters spawned, six log an attack at once.
            Assert.Equal(6, Host.Logged(log, "attacks the bubble"));
            // The command also offers the five biome numbers as completions.
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Terminal.commands["startsiege"].OptionsFetcher());
        }

        [Theory]
        [InlineData("startsiege 1", "startsiege: spawned 8 Mountains monsters in front of you; run into a bubble to start the siege.")]
        [InlineData("startsiege 5", "startsiege: spawned 0 Deep North monsters in front of you; run into a bubble to start the siege.|startsiege: these prefabs were not found: Greydwarf_Frozen, Skeleton_DeepNorth, JotunWarrior, JotunWitch, TrollFrost")]
        [InlineData("startsiege", Usage)]
        [InlineData("startsiege two", Usage)]
        [InlineData("startsiege 6", Usage)]
        [InlineData("", "startsiege: no player in the world.")]
        public void StartSiegeAnswers(string line, string expected)
        {
            using var host = new Host();
            // An empty line stands for the no-player case. The player is destroyed and a valid
            // command is run, so the reply comes from the missing player and not from the
            // argument.
            if (line == "")
            {
                Object.DestroyImmediate(host.Player.gameObject);
                line = "startsiege 2";
            }

            int output = Terminal.Output.Count;
            global::Console.instance.TryRunCommand(line);
            // The expected text holds one output line for each part split on '|'. This lets the
            // Deep North case check both its zero spawn count and its list of prefabs not found.
            Assert.Equal(expected.Split('|'), Terminal.Output.Skip(output));
            // Outside a bubble the pack stands 15 m ahead of the player.
            Assert.Equal(line == "startsiege 1" ? 8 : 0, Pack().Count);
            // Assert.All passes on an empty pack, so only the Mountains case actually checks
            // positions.
            Assert.All(Pack(), monster => Assert.InRange(Vector3.Distance(monster.transform.position, new Vector3(0f, 0.5f, 15f)), 0f, 4f));
        }
    }
}
