/*
 * Tests how monsters treat a home bubble: they keep out of it, leave it when caught inside, and
 * besiege it when the target they are hunting runs in. Each test builds a fresh Host with a bubble
 * and spawns alerted monsters through Spawn or Chase. It then advances time with Host.Frames and
 * checks positions, facing, targets, the bubble's fuel and the log. Log and message assertions
 * count only what comes after a mark taken just before the step under test, so output from setup
 * is not counted.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HomeBubble.Bubble;
using UnityEngine;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J10: monsters keep out of a bubble; J11: sieges.</summary>
    public class MonsterTests
    {
        /// <summary>A monster of the prefab, alerted and hunting the target, as the game sets one that has seen its prey.</summary>
        private static MonsterAI Spawn(string prefab, Vector3 at, Character target)
        {
            MonsterAI ai = Host.Build(prefab, at).GetComponent<MonsterAI>();
            ai.SetAlerted(true);
            ai.m_targetCreature = target;
            return ai;
        }

        /// <summary>A monster depth metres outside the bubble (radius 24) at the centre chases the player, who then steps inside.</summary>
        private static MonsterAI Chase(Host host, float depth, string prefab = "Goblin")
        {
            // The player starts 30 m out on the far side, so the monster at 24 + depth on +x first
            // chases a target that is outside the bubble. One 0.02 s step lets that chase run
            // before the player jumps to the centre, which makes it a fresh chase into the bubble.
            host.Player.transform.position = new Vector3(-30f, 0f, 0f);
            MonsterAI ai = Spawn(prefab, new Vector3(24f + depth, 0f, 0f), host.Player);
            Host.Frames(0.02f);
            host.Player.transform.position = Vector3.zero;
            return ai;
        }


        [Fact]
        public void AMonsterDoesNotFollowAPlayerIntoABubble()
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            Assert.NotNull(EffectArea.IsPointInsideNoMonsterArea(new Vector3(23f, 0f, 0f)));
            int log = ManualLogSource.Lines.Count;
            // Spawned at x = 60, the goblin should end up 24 + 15 = 39 m from the centre, which is
            // why the range checked below is 38 to 39 m.
            MonsterAI goblin = Spawn("Goblin", new Vector3(60f, 0f, 0f), host.Player);
            Host.Frames(5f);

            // It holds back 15 m from the dome, facing the player, and starts no siege: the player was inside already.
            Assert.InRange(Utils.DistanceXZ(goblin.transform.position, zone.Centre), 38f, 39f);
            Assert.True(goblin.IsLookingAt(Vector3.zero, 1f, false));
            Assert.Equal(0, Host.Logged(log, "attacks the bubble"));
        }

        [Theory]
        [InlineData("", 30f, true)] // target outside: out through the nearest exit, not away from the target
        [InlineData("", 5f, true)] // target inside: away from the centre, not from the target
        [InlineData("Players", 5f, false)]
        [InlineData("Dverger", 5f, false)]
        [InlineData("tamed", 5f, false)]
        [InlineData("sleeping", 5f, false)]
        public void AMonsterInsideLeaves(string kind, float targetX, bool leaves)
        {
            using var host = new Host();
            host.Bubble(Vector3.zero);
            host.Player.transform.position = new Vector3(targetX, 0f, 10f);
            MonsterAI goblin = Spawn("Goblin", new Vector3(0f, 0f, 10f), host.Player);
            // An empty kind does not parse as a faction, so the two plain cases keep the goblin's
            // own faction.
            if (Enum.TryParse(kind, out Character.Faction faction))
            {
                goblin.m_character.m_faction = faction;
            }

            goblin.m_character.m_tamed = kind == "tamed";
            goblin.m_sleeping = kind == "sleeping";
            Host.Frames(1f);
            Vector3 at = goblin.transform.position;
            // Leaving is read as moving straight out along +z from (0, 0, 10), reaching past z =
            // 15 with x still near 0. A goblin that moved away from a target at x = 5 or x = 30
            // would drift in x and fail the check.
            Assert.Equal(leaves, at.z > 15f && Mathf.Abs(at.x) < 0.1f);
        }

        [Fact]
        public void MonstersBesiegeTheBubbleTheirTargetRanInto()
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            host.Player.transform.position = new Vector3(-40f, 0f, 0f);
            MonsterAI goblin = Spawn("Goblin", new Vector3(50f, 0f, 0f), host.Player);
            MonsterAI archer = Spawn("GoblinArcher", new Vector3(0f, 0f, 50f), host.Player);
            Host.Frames(0.1f);
            // The marks are taken after 0.1 s of chasing the player at x = -40, so only the sieges
            // that follow the player's step to the centre are counted.
            int log = ManualLogSource.Lines.Count;
            int shown = MessageHud.Shown.Count;
            host.Player.transform.position = Vector3.zero;
            Host.Frames(5f);

            // Each monster logs the distance it stands out from the rim. The goblin's 1.3 m and
            // the archer's 18.0 m put them about 25.3 m and 42 m from the centre, which matches
            // the ranges below.
            Assert.Equal(1, Host.Logged(log, "$enemy_goblin attacks the bubble, standing 1.3 m out"));
            Assert.Equal(1, Host.Logged(log, "$enemy_goblinarcher attacks the bubble, standing 18.0 m out"));
            Assert.InRange(Utils.DistanceXZ(goblin.transform.position, zone.Centre), 24.8f, 25.8f);
            Assert.InRange(Utils.DistanceXZ(archer.transform.position, zone.Centre), 41.5f, 42.5f);
            // Both monsters face the centre rather than the player. Their hits, 40 + 30 + 30 = 100
            // damage at 1/200 bone each, take the fuel from 10 to 9.5, which is checked to 3
            // decimals.
            Assert.True(goblin.IsLookingAt(zone.Centre, 1f, false) && archer.IsLookingAt(zone.Centre, 1f, false));
            // A sword hit (40 damage) and two arrows (30 each) at 1/200 bone per damage.
            Assert.Equal(9.5f, zone.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel), 3);
            Assert.Contains(MessageHud.Shown.Skip(shown), m => m.Text.StartsWith("The bubble is under attack!"));
        }

        [Theory]
        [InlineData("Goblin", 29f, 0f, true, true)]
        [InlineData("Goblin", 31f, 0f, true, false)]
        [InlineData("Goblin", 10f, 4.5f, true, true)]
        [InlineData("Goblin", 10f, 5.5f, true, false)]
        [InlineData("GoblinShaman", 10f, 0f, true, false)]
        [InlineData("Goblin", 10f, 0f, false, false)]
        public void ASiegeNeedsAFreshChaseCloseByAndAWeapon(string prefab, float depth, float alertAfter, bool attackBubble, bool starts)
        {
            // A null config keeps the defaults; only the last case passes ini text that turns
            // AttackBubble off.
            using var host = new Host(attackBubble ? null : "[Monsters]\nAttackBubble = false\n");
            host.Bubble(Vector3.zero);
            MonsterAI ai = Chase(host, depth, prefab);
            // When alertAfter is non-zero, the monster is un-alerted for that many seconds and
            // then alerted again. The 4.5 s and 5.5 s cases bracket how stale a chase may be, and
            // depths 29 and 31 bracket how far out it may start.
            ai.SetAlerted(alertAfter == 0f);
            Host.Frames(alertAfter);
            ai.SetAlerted(true);
            int log = ManualLogSource.Lines.Count;
            Host.Frames(0.02f);
            Assert.Equal(starts ? 1 : 0, Host.Logged(log, "attacks the bubble"));
        }

        [Fact]
        public void AMeleeSwingLandsHalfASecondLater()
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            ZDO zdo = zone.GetComponent<ZNetView>().GetZDO();
            // Depth 1.3 matches the goblin's logged stand-off, so the timing of the swing is
            // measured from the start of the chase.
            MonsterAI goblin = Chase(host, 1.3f);
            goblin.m_character.m_level = 3;
            int shown = MessageHud.Shown.Count;
            // At 0.46 s the swing has not landed and the fuel is still the full 10; by 0.56 s it
            // has landed.
            Host.Frames(0.46f);
            Assert.Equal(10f, zdo.GetFloat(ZDOVars.s_fuel), 3);
            Host.Frames(0.1f);
            // 40 damage, times 2 for level 3, at 1/200 bone per damage.
            Assert.Equal(9.6f, zdo.GetFloat(ZDOVars.s_fuel), 3);
            Assert.Contains((MessageHud.MessageType.TopLeft, "The bubble is under attack! 10 bones left"), MessageHud.Shown.Skip(shown));
        }

        [Fact]
        public void AlertedPackmatesCloseByJoin()
        {
            using var host = new Host();
            host.Bubble(Vector3.zero);
            // These three are spawned with no target. Chase then places a goblin at x = 34, 15 m
            // from the brute and the wolf and 25 m from the goblin at x = 59. Only the brute is
            // expected to take the player as its target.
            MonsterAI brute = Spawn("GoblinBrute", new Vector3(34f, 0f, 15f), null);
            MonsterAI wolf = Spawn("Wolf", new Vector3(34f, 0f, -15f), null);
            MonsterAI far = Spawn("Goblin", new Vector3(59f, 0f, 0f), null);
            int log = ManualLogSource.Lines.Count;
            Chase(host, 10f);
            Host.Frames(0.02f);
            Assert.Same(host.Player, brute.m_targetCreature);
            // The brute logs its own stand-off distance of 1.6 m, which differs from the goblin's
            // 1.3 m.
            Assert.Equal(1, Host.Logged(log, "$enemy_goblinbrute attacks the bubble, standing 1.6 m out"));
            Assert.Null(wolf.m_targetCreature);
            Assert.Null(far.m_targetCreature);
        }

        [Theory]
        [InlineData("time", 31f, true)]
        [InlineData("hit", 20f, false)]
        [InlineData("dead", 0.1f, true)]
        [InlineData("off", 0.1f, true)]
        public void ASiegeEnds(string how, float after, bool givesUp)
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            MonsterAI goblin = Chase(host, 5f);
            // The hit case waits 20 s first, so the 20 s after the hit bring the total to 40 s.
            // That is past the 31 s after which the time case gives up, yet no give-up is
            // expected.
            Host.Frames(how == "hit" ? 20f : 0.1f);
            int log = ManualLogSource.Lines.Count;
            if (how == "hit")
            {
                // A player's hit from inside starts the 30 s over.
                goblin.m_character.Damage(new HitData { m_attacker = host.Player, m_damage = { m_blunt = 1f } });
            }
            else if (how == "dead")
            {
                host.Player.Damage(new HitData { m_damage = { m_blunt = 1000f } });
            }
            else if (how == "off")
            {
                // Interacting with the generator's add-fuel switch switches the bubble off, which
                // should end the siege.
                zone.GetComponent<ShieldGenerator>().m_addFuelSwitch.Interact(host.Player, false, true);
            }

            Host.Frames(after);
            Assert.Equal(givesUp ? 1 : 0, Host.Logged(log, "stops attacking the bubble"));
            // A monster that gives up drops both its alert and its target; one still besieging
            // keeps both.
            Assert.Equal(!givesUp, goblin.IsAlerted());
            Assert.Equal(givesUp, goblin.m_targetCreature == null);
        }
    }
}
