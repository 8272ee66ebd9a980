using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J13, J14: raids on players inside a working bubble are held off, and start later on a player clear of every bubble.</summary>
    public class RaidTests
    {
        private const string Quick = "[Raids]\nDeferMinutes = 0.2\n";
        private static readonly Vector3 Away = new Vector3(60f, 0f, 0f);

        private static RandEventSystem Events => RandEventSystem.instance;


        /// <summary>A world set to try an event every 12 s with a sure chance, for one attempt by the game's FixedUpdate; then none.</summary>
        private static void Try()
        {
            Events.m_eventIntervalMin = 0.2f;
            Events.m_eventChance = 100f;
            Host.Frames(12f);
            Events.m_eventIntervalMin = 1000f;
        }

        /// <summary>A 24 m bubble at the centre (Meadows) with the player in it, and the game's attempt.</summary>
        private static void HeldOff(Host host)
        {
            host.Bubble(Vector3.zero);
            Try();
        }

        private static ZNetPeer Peer(Vector3 at, string events = "")
        {
            var peer = new ZNetPeer { m_uid = 2L, m_refPos = at };
            peer.m_serverSyncedPlayerData["baseValue"] = "0";
            peer.m_serverSyncedPlayerData["possibleEvents"] = events;
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        [Theory]
        [InlineData(null, false, null)]
        // A bubble switched off holds nothing off, nor does one with BlockRaids off.
        [InlineData(null, true, "army_theelder")]
        [InlineData("[Raids]\nBlockRaids = false\n", false, "army_theelder")]
        public void RaidsOnPlayersInsideAWorkingBubbleAreHeldOff(string config, bool switchedOff, string started)
        {
            using var host = new Host(config);
            var zone = host.Bubble(Vector3.zero);
            if (switchedOff)
            {
                Host.Generator(zone).m_addFuelSwitch.Interact(host.Player, false, true);
            }

            int log = ManualLogSource.Lines.Count;
            Try();
            Assert.Equal(started, Events.m_randomEvent?.m_name);
            Assert.Equal(started == null ? 1 : 0, Host.Logged(log, "held off the raid army_theelder"));

            // The owed raid outlives the world: dropped, so no later test meets it.
            BubbleConfig.DeferRaids.Value = false;
            Host.Frames(5.1f);
        }

        [Fact]
        public void AnEventKeepingAPointOnTheEdgeStillStarts()
        {
            using var host = new Host();
            Peer(new Vector3(24f, 0f, 0f));
            int log = ManualLogSource.Lines.Count;
            HeldOff(host);
            Assert.Equal(new Vector3(24f, 0f, 0f), Events.m_randomEvent?.m_pos);
            Assert.Equal(0, Host.Logged(log, "held off"));
        }

        [Fact]
        public void AHeldOffRaidStartsOnceOnAPlayerClearOfTheBubbles()
        {
            using var host = new Host(Quick);
            HeldOff(host);
            Events.m_events[0].m_duration = 10f;
            int log = ManualLogSource.Lines.Count;
            host.Player.transform.position = Away;
            Host.Frames(9f);
            Assert.Null(Events.m_randomEvent);
            Host.Frames(12f);
            Assert.Equal("army_theelder", Events.m_randomEvent?.m_name);
            Assert.Equal(Away, Events.m_randomEvent.m_pos);

            // The raid ends and does not come back.
            Host.Frames(35f);
            Assert.Null(Events.m_randomEvent);
            Assert.Equal(1, Host.Logged(log, "Starting the raid army_theelder"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TurningASettingOffDropsTheOwedRaid(bool blockRaids)
        {
            using var host = new Host(Quick);
            HeldOff(host);
            var setting = blockRaids ? BubbleConfig.BlockRaids : BubbleConfig.DeferRaids;
            setting.Value = false;
            Host.Frames(5.1f);
            setting.Value = true;
            host.Player.transform.position = Away;
            Host.Frames(25f);
            Assert.Null(Events.m_randomEvent);
        }

        [Fact]
        public void ANewerHeldOffRaidReplacesTheOwedOne()
        {
            using var host = new Host(Quick);
            HeldOff(host);
            // Now only wolves can come, and they are held off too.
            Events.m_events[0].m_enabled = false;
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            int log = ManualLogSource.Lines.Count;
            Try();
            host.Player.transform.position = Away;
            Host.Frames(21f);
            Assert.Equal("wolves", Events.m_randomEvent?.m_name);
            Assert.Equal(1, Host.Logged(log, "held off the raid wolves"));
        }

        [Fact]
        public void ComingBackNearABubbleStartsTheClockOver()
        {
            using var host = new Host(Quick);
            HeldOff(host);
            Transform player = host.Player.transform;
            player.position = Away;
            Host.Frames(8f);
            // Outside the bubble, but 16 m from its edge.
            player.position = new Vector3(40f, 0f, 0f);
            Host.Frames(8f);
            player.position = Away;
            Host.Frames(9f);
            Assert.Null(Events.m_randomEvent);
            Host.Frames(7f);
            Assert.NotNull(Events.m_randomEvent);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APlayerTheRaidCannotReachIsLoggedOnceAndSkipped(bool playerEvents)
        {
            using var host = new Host(Quick);
            HeldOff(host);
            // In the swamp, or where the world keeps to each player's own events and the host has none.
            if (playerEvents)
            {
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.PlayerEvents);
            }

            host.Player.transform.position = new Vector3(playerEvents ? 100f : 2500f, 0f, 0f);
            int log = ManualLogSource.Lines.Count;
            Host.Frames(30f);
            Assert.Null(Events.m_randomEvent);
            Assert.Equal(1, Host.Logged(log, "can't happen where they are"));

            ZNetPeer peer = Peer(new Vector3(-100f, 0f, 0f), "army_theelder");
            Host.Frames(21f);
            Assert.Equal(peer.m_refPos, Events.m_randomEvent?.m_pos);
        }

        [Fact]
        public void ADedicatedServerTriesOnlyThePeers()
        {
            using var host = new Host(Quick);
            host.Bubble(Vector3.zero);
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            // The server's own view stands clear, but no one plays it; the one peer is in the bubble.
            host.Player.transform.position = Away;
            ZNetPeer peer = Peer(Vector3.zero);
            Try();
            Assert.Null(Events.m_randomEvent);

            peer.m_refPos = new Vector3(-100f, 0f, 0f);
            Host.Frames(21f);
            Assert.Equal(peer.m_refPos, Events.m_randomEvent?.m_pos);
        }
    }
}
