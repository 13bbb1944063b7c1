/*
 * Two unrelated checks. The first starts a raid on a game application object, expects the common,
 * firearm and generic sub-packet pools to hold one packet per id, and expects EndRaid to empty
 * them. The second shows that DispatchEvent reaches every subscriber of the event's own type, goes
 * on past a subscriber that throws, and skips subscribers of other types.
 */
using System;
using System.Collections.Generic;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using Dravanix.Core.Networking.Packets.FirearmController;
using Dravanix.Core.Networking.Packets.FirearmController.SubPackets;
using Dravanix.Core.Networking.Packets.Generic;
using Dravanix.Core.Networking.Packets.Generic.SubPackets;
using Dravanix.Core.Networking.Packets.Player.Common;
using Dravanix.Core.Networking.Packets.Player.Common.SubPackets;
using Dravanix.Core.Networking.Pooling;
using Xunit;

namespace Dravanix.Core.Tests
{
    public class PoolAndEventTests
    {
        /// <summary>
        /// Private, empty event types keep these subscriptions apart from the party events other
        /// tests listen to.
        /// </summary>
        private sealed class PingEvent : DravanixEvent
        {
        }

        private sealed class OtherEvent : DravanixEvent
        {
        }

        [Fact]
        public void RaidStartFillsThePoolsOnePacketPerIdAndRaidEndReleasesThem()
        {
            _ = TestHost.Plugin;
            // The application is given raid settings before method_41 is called, and method_41 is
            // the call that starts the raid here.
            var app = new EFT.TarkovApplication { _raidSettings = new EFT.RaidSettings() };
            app.method_41(null, false);

            var common = CommonSubPacketPoolManager.Instance.Pool;
            var firearm = FirearmSubPacketPoolManager.Instance.Pool;
            var generic = GenericSubPacketPoolManager.Instance.Pool;
            // A count equal to the number of enum members, together with the lookups by id below,
            // shows one packet per id; the firearm pool is checked against a fixed count of 30.
            Assert.Equal(Enum.GetValues<ECommonSubPacketType>().Length, common.Count);
            Assert.Equal(30, firearm.Count);
            Assert.Equal(Enum.GetValues<EGenericSubPacketType>().Length, generic.Count);
            Assert.IsType<PhrasePacket>(common[ECommonSubPacketType.Phrase]);
            Assert.IsType<RevivingPlayerPacket>(common[ECommonSubPacketType.RevivingPlayer]);
            Assert.IsType<ShotInfoPacket>(firearm[EFirearmSubPacketType.ShotInfo]);
            Assert.IsType<LeftStanceChangePacket>(firearm[EFirearmSubPacketType.LeftStanceChange]);
            Assert.IsType<ClientExtract>(generic[EGenericSubPacketType.ClientExtract]);
            Assert.IsType<SpawnAI>(generic[EGenericSubPacketType.SpawnAI]);

            // Ending the raid releases the packets, and all three pools are expected to be empty
            // afterwards.
            app.EndRaid();
            Assert.Empty(common);
            Assert.Empty(firearm);
            Assert.Empty(generic);
        }

        [Fact]
        public void DispatcherRaisesToEverySubscriberOfThatTypeOnly()
        {
            List<string> calls = [];
            // The first subscriber throws; DispatchEvent must not pass the exception on, and the
            // subscriber added after it must still run.
            DravanixEventDispatcher.SubscribeEvent<PingEvent>(_ => throw new InvalidOperationException("boom"));
            DravanixEventDispatcher.SubscribeEvent<PingEvent>(_ => calls.Add("ping"));
            DravanixEventDispatcher.SubscribeEvent<OtherEvent>(_ => calls.Add("other"));

            DravanixEventDispatcher.DispatchEvent(new PingEvent());

            // Exactly one "ping" shows that the throwing handler did not stop the second one, and
            // the missing "other" shows that dispatch goes by type.
            Assert.Equal(["ping"], calls);
        }
    }
}
