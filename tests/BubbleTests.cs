/*
 * Each test runs the bubble through a disposable Host, advances time with Host.Frames or
 * PlayerLoop.RunSeconds, and reads results in three places: the zone's ZDO keys (HB_station0 to
 * HB_station3, HB_broken, HB_upgrades, HB_radius, HB_off), the ShieldGenerator's fields, and
 * MessageHud.Shown. A string given to Host is config text that overrides settings such as MaxFuel,
 * MinutesPerBone, LowFuelWarning or ResistPerUpgrade. MessageHud.Shown is static and
 * WorldHost.Stop does not clear it. Tests that check that no message appeared therefore first
 * record its Count and look only past it.
 */
using System.Linq;
using BepInEx.Logging;
using HomeBubble.Bubble;
using UnityEngine;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J2–J6: placing the bubble, its stations, radius, fuel and switch.</summary>
    public class BubbleTests
    {
        /// <summary>
        /// Stations, extensions and wards are built at offsets from this point, so those offsets
        /// decide what is in a bubble's reach.
        /// </summary>
        private static readonly Vector3 Here = new Vector3(10f, 0f, 10f);

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Enumerable.Last throws when no message of that type was ever shown, so each assert using
        /// this also proves that such a message appeared.
        /// </summary>
        private static string LastMessage(MessageHud.MessageType type) => MessageHud.Shown.Last(m => m.Type == type).Text;

        [Fact]
        public void GhostNeedsFourFreeStations()
        {
            using var host = new Host();
            host.Player.transform.position = Here;
            Host.Build("piece_workbench", Here);
            Host.Build("forge", Here);
            // With two of the four stations present, placement fails. The ghost is coloured red,
            // the status names a missing station, and the centre message lists the two still
            // needed.
            Assert.False(host.PlaceBubble());
            GameObject ghost = host.Player.m_placementGhost;
            Assert.Equal(Player.PlacementStatus.ExtensionMissingStation, host.Player.m_placementStatus);
            Assert.Equal(Color.red.ToString(), ghost.GetComponentInChildren<MeshRenderer>().PropertyBlock.Colors[ShaderProps._Color].ToString());
            Assert.Equal("The bubble needs these stations nearby: Stonecutter, Artisan table", LastMessage(MessageHud.MessageType.Center));

            Host.Build("piece_stonecutter", Here);
            Host.Build("piece_artisanstation", Here);
            Assert.True(host.PlaceBubble());
            Host.Frames(0.1f);
            Assert.Single(HomeBubbleZone.Instances);

            // A second bubble finds the same stations taken; with a set of its own it claims that one.
            Assert.False(host.PlaceBubble());
            // The second placement finds all four stations already claimed by the first bubble and
            // names each of them.
            Assert.Equal("These stations already keep up another bubble: Workbench, Forge, Stonecutter, Artisan table",
                LastMessage(MessageHud.MessageType.Center));
            Host.BuildStations(Here);
            Assert.True(host.PlaceBubble());
            Host.Frames(0.1f);
            // Each bubble keeps four station slots, HB_station0 to HB_station3. Two bubbles give
            // eight ids, and eight distinct ones means no station serves both bubbles.
            var claimed = HomeBubbleZone.Instances.SelectMany(zone => Enumerable.Range(0, 4).Select(i => Zdo(zone).GetZDOID("HB_station" + i))).ToList();
            Assert.Equal(8, claimed.Distinct().Count());
        }

        [Fact]
        public void LostStationIsReplacedOrTheBubbleCollapses()
        {
            using var host = new Host();
            Host.Build("piece_workbench", Here + new Vector3(0f, 0f, 12f));
            HomeBubbleZone zone = host.Bubble(Here);
            var workbench = ZNetScene.instance.FindInstance(Zdo(zone).GetZDOID("HB_station0"));
            // The claimed workbench is the one 3 m from Here, not the one built 12 m away.
            Assert.Equal(new Vector3(13f, 0f, 10f), workbench.transform.position);
            // ManualLogSource.Lines holds the logged lines, so the claim is checked in the log
            // text.
            Assert.Contains(ManualLogSource.Lines, line => line.Text.Contains("claimed its Workbench"));

            // The destroyed workbench gives way to the other one in reach, after five checks.
            ZDOID lost = Zdo(workbench.transform).m_uid;
            workbench.GetComponent<WearNTear>().Remove();
            // Three seconds after the removal, the slot still holds the removed workbench's id.
            // After three more seconds it points to the workbench 12 m away, and the bubble stays
            // up.
            Host.Frames(3f);
            Assert.Equal(lost, Zdo(zone).GetZDOID("HB_station0"));
            Host.Frames(3f);
            GameObject other = ZNetScene.instance.FindInstance(Zdo(zone).GetZDOID("HB_station0"));
            Assert.Equal(Here + new Vector3(0f, 0f, 12f), other.transform.position);
            Assert.True(zone.IsUp);

            // With none left the bubble falls: a tiny dome, fuel refused, the hover text replaced.
            other.GetComponent<WearNTear>().Remove();
            // With no workbench left in reach, HB_broken becomes 1 and the radius drops to 0.2.
            // Adding fuel returns false and leaves the fuel unchanged, and both the centre message
            // and the red hover line give the same reason.
            Host.Frames(6f);
            Assert.Equal(1, Zdo(zone).GetInt("HB_broken"));
            Assert.Equal(0.2f, Host.Generator(zone).m_radius, 3);
            string fell = "The bubble is down because its Workbench was destroyed. Rebuild it nearby to bring the bubble back.";
            float fuel = Host.Generator(zone).GetFuel();
            Assert.False(Host.Generator(zone).m_addFuelSwitch.Interact(host.Player, false, false));
            Assert.Equal(fuel, Host.Generator(zone).GetFuel());
            Assert.Equal(fell, LastMessage(MessageHud.MessageType.Center));
            Assert.Equal("Home Bubble\n<color=red>" + fell + "</color>", Host.Generator(zone).m_addFuelSwitch.GetHoverText());

            // A new workbench in reach brings it back.
            Host.Build("piece_workbench", Here + new Vector3(0f, 0f, -6f));
            // A workbench 6 m away (z − 6) brings the bubble back within about a second, and
            // HB_broken returns to 0.
            Host.Frames(1.1f);
            Assert.Equal(0, Zdo(zone).GetInt("HB_broken"));
            Assert.True(zone.IsUp);
        }
    

        [Fact]
        public void RadiusGrowsWithUpgrades()
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Here);
            ShieldGenerator generator = Host.Generator(zone);
            // With no upgrades the radius is 24.
            Assert.Equal(24f, generator.m_radius, 3);

            // Two workbench extensions of the seven the four stations can take; the same kind twice counts once.
            Host.Build("piece_workbench_ext1", Here + new Vector3(4f, 0f, 0f));
            Host.Build("piece_workbench_ext2", Here + new Vector3(5f, 0f, 0f));
            Host.Build("piece_workbench_ext2", Here + new Vector3(5f, 0f, 1f));
            Host.Frames(2.1f);
            Assert.Equal(2, Zdo(zone).GetInt("HB_upgrades"));
            Assert.Equal(24f + 24f * 2f / 7f, Zdo(zone).GetFloat("HB_radius"), 3);
            Assert.Equal(Zdo(zone).GetFloat("HB_radius"), generator.m_maxShieldRadius);
            Assert.Equal(Zdo(zone).GetFloat("HB_radius"), generator.m_minShieldRadius);
            Assert.Equal(0.005f * 0.98f, generator.m_fuelPerDamage, 6);

            // An optional blackforge in reach adds its two possible upgrades and the one it has.
            Host.Build("blackforge", Here + new Vector3(0f, 0f, 8f));
            Host.Build("blackforge_ext1", Here + new Vector3(0f, 0f, 10f));
            Host.Frames(1.1f);
            Assert.Equal(3, Zdo(zone).GetInt("HB_upgrades"));
            Assert.Equal(24f + 24f * 3f / 9f, generator.m_radius, 3);
        }

        [Fact]
        public void FuelIsAddedAndBurnsByTime()
        {
            using var host = new Host("[Bubble]\nMaxFuel = 3\nMinutesPerBone = 1\n");
            // Fuel stops at MaxFuel 3 even though bones: 5 is asked. The 47 left is the 50 bones
            // WorldHost.Start gives the player, less those 3, and with 3 left the low-fuel warning
            // shows at once.
            HomeBubbleZone zone = host.Bubble(Here, bones: 5);
            ShieldGenerator generator = Host.Generator(zone);
            Assert.Equal(3f, generator.GetFuel());
            Assert.Equal(47, host.Player.GetInventory().CountItems("$item_bonefragments"));
            Assert.Equal("The bubble is low on bones: 3 left", LastMessage(MessageHud.MessageType.TopLeft));

            // A bone a minute of the world's clock; the warning comes back only after 300 s.
            int shown = MessageHud.Shown.Count;
            // After 70 s one bone has burnt (3 to 2, compared to one decimal), and no top-left
            // message follows the recorded count.
            PlayerLoop.RunSeconds(70f, 0.1f);
            Assert.Equal(2f, generator.GetFuel(), 1);
            Assert.DoesNotContain(MessageHud.Shown.Skip(shown), m => m.Type == MessageHud.MessageType.TopLeft);
            // After 310 s in all, the three bones are gone. The out-of-bones warning shows, the
            // radius is 0, the zone is down, and FindBubbleInside finds no bubble at Here.
            PlayerLoop.RunSeconds(240f, 0.1f);
            Assert.Equal("The bubble is out of bones", LastMessage(MessageHud.MessageType.TopLeft));
            Assert.Equal(0f, generator.m_radius);
            Assert.False(zone.IsUp);
            Assert.Null(HomeBubbleZone.FindBubbleInside(Here));
        }

        [Fact]
        public void NoTimeDrainAndNoWarning()
        {
            // MinutesPerBone 0 stops the burn by time and LowFuelWarning 0 stops the warning. The
            // 2 bones therefore stay 2 after 70 s, and no top-left message appears, not even on
            // placing.
            using var host = new Host("[Bubble]\nMinutesPerBone = 0\n[Warnings]\nLowFuelWarning = 0\n");
            int shown = MessageHud.Shown.Count;
            HomeBubbleZone zone = host.Bubble(Here, bones: 2);
            PlayerLoop.RunSeconds(70f, 0.1f);
            Assert.Equal(2f, Host.Generator(zone).GetFuel());
            Assert.DoesNotContain(MessageHud.Shown.Skip(shown), m => m.Type == MessageHud.MessageType.TopLeft);
        }

        [Fact]
        public void SwitchTurnsTheBubbleOffAndOn()
        {
            using var host = new Host("[Bubble]\nMinutesPerBone = 1\n");
            HomeBubbleZone zone = host.Bubble(Here);
            ShieldGenerator generator = Host.Generator(zone);
            Switch fuel = generator.m_addFuelSwitch;
            // KEY_AltPlace and KEY_Use localize to Shift and E through WorldHost's word list,
            // which gives this hint for the toggle.
            string hint = "\n[<color=yellow><b>Shift + E</b></color>] ";
            Assert.EndsWith(hint + "Turn off\nDamage resistance: 0% (0 upgrades)", fuel.GetHoverText());
            Assert.NotNull(generator.m_lowLoopInstances);

            // Interact with alt set toggles the switch and returns false. After the next frames
            // the off state shows: HB_off is set, the radius is 0.2, the enabled object is hidden,
            // m_lowLoopInstances is null, and lights, audio and particles are stopped.
            Assert.False(fuel.Interact(host.Player, false, true));
            Host.Frames(1.1f);
            Assert.True(Zdo(zone).GetBool("HB_off"));
            Assert.Equal(10f, generator.GetFuel());
            Assert.Equal(0.2f, generator.m_radius, 3);
            Assert.False(generator.m_enabledObject.activeSelf);
            Assert.True(generator.m_disabledObject.activeSelf);
            Assert.Null(generator.m_lowLoopInstances);
            Assert.All(zone.GetComponentsInChildren<Light>(true), light => Assert.False(light.enabled));
            Assert.All(zone.GetComponentsInChildren<AudioSource>(true), audio => Assert.False(audio.enabled));
            Assert.All(zone.GetComponentsInChildren<ParticleSystem>(true), particles => Assert.False(particles.isPlaying));
            Assert.EndsWith(hint + "Turn on\n<color=red>Switched off</color>\nDamage resistance: 0% (0 upgrades)", fuel.GetHoverText());
            // Plain use still adds fuel.
            Assert.True(fuel.Interact(host.Player, false, false));
            Assert.Equal(11f, generator.GetFuel());

            Assert.False(fuel.Interact(host.Player, false, true));
            Host.Frames(1.1f);
            Assert.False(Zdo(zone).GetBool("HB_off"));
            Assert.Equal(24f, generator.m_radius, 3);
            Assert.True(generator.m_enabledObject.activeSelf);
            Assert.All(zone.GetComponentsInChildren<Light>(), light => Assert.True(light.enabled));
            Assert.All(zone.GetComponentsInChildren<ParticleSystem>(), particles => Assert.True(particles.isPlaying));

            // Once the drain has started, minutes spent off burn nothing, neither then nor once it is on again.
            PlayerLoop.RunSeconds(12f, 0.1f);
            Assert.False(fuel.Interact(host.Player, false, true));
            Host.Frames(0.1f);
            float before = generator.GetFuel();
            PlayerLoop.RunSeconds(300f, 0.1f);
            Assert.Equal(before, generator.GetFuel());
            Assert.False(fuel.Interact(host.Player, false, true));
            Host.Frames(3f);
            Assert.InRange(generator.GetFuel(), before - 3f / 60f, before);

            // Switched on and off again every five seconds, it still burns the minute it was on.
            Assert.False(fuel.Interact(host.Player, false, true));
            Host.Frames(0.1f);
            before = generator.GetFuel();
            for (var i = 0; i < 12; i++)
            {
                Assert.False(fuel.Interact(host.Player, false, true));
                PlayerLoop.RunSeconds(5f, 0.1f);
                Assert.False(fuel.Interact(host.Player, false, true));
                PlayerLoop.RunSeconds(5f, 0.1f);
            }

            Assert.Equal(before - 1f, generator.GetFuel(), 1);
        }

        [Fact]
        public void WardRefusesTheToggleAndHoverHidesResistanceWhenOff()
        {
            // With ResistPerUpgrade 0 the hover has no resistance line and ends right after "Turn
            // off".
            using var host = new Host("[Monsters]\nResistPerUpgrade = 0\n");
            HomeBubbleZone zone = host.Bubble(Here);
            Host.Build("guard_stone", Here + new Vector3(0f, 0f, 5f));
            // A guard_stone 5 m from the bubble makes the toggle refused, so HB_off stays false
            // and the fuel stays at 10.
            Assert.False(Host.Generator(zone).m_addFuelSwitch.Interact(host.Player, false, true));
            Host.Frames(1.1f);
            Assert.False(Zdo(zone).GetBool("HB_off"));
            Assert.Equal(10f, Host.Generator(zone).GetFuel());
            Assert.EndsWith("] Turn off", Host.Generator(zone).m_addFuelSwitch.GetHoverText());
        }
    }
}
