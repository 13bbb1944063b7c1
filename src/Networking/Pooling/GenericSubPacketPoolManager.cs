/*
 * Holds the single pool manager for sub-packets of generic packets, such as client connection and
 * extraction events, world events, inventory and character sync, pings and AI spawns. The
 * constructor registers eighteen factories, and Release clears the pool through Instance.
 */
using Dravanix.Core.Networking.Packets;
using Dravanix.Core.Networking.Packets.Generic;
using Dravanix.Core.Networking.Packets.Generic.SubPackets;
using System;

namespace Dravanix.Core.Networking.Pooling
{
    /// <summary>
    /// Manages the pooling of <see cref="IPoolSubPacket"/> instances for any GenericPacket id based on their <see cref="EGenericSubPacketType"/> id.
    /// </summary>
    internal sealed class GenericSubPacketPoolManager :
        BasePacketPoolManager<EGenericSubPacketType, IPoolSubPacket>
    {
        /// <summary>
        /// Created eagerly on first access to the class; it is the only instance because the
        /// constructor is private.
        /// </summary>
        public static GenericSubPacketPoolManager Instance { get; } = new();

        private GenericSubPacketPoolManager()
        {
            // Pooling is keyed on EGenericSubPacketType, so every generic sub-packet kind that
            // should be pooled needs its CreateInstance factory listed here.
            _subPacketFactories = new Func<IPoolSubPacket>[]
            {
                ClientExtract.CreateInstance,
                ClientConnected.CreateInstance,
                ClientDisconnected.CreateInstance,
                ExfilCountdown.CreateInstance,
                UpdateBackendData.CreateInstance,
                SecretExfilFound.CreateInstance,
                BorderZoneEvent.CreateInstance,
                MineEvent.CreateInstance,
                DisarmTripwire.CreateInstance,
                MuffledState.CreateInstance,
                BtrSpawn.CreateInstance,
                CharacterSyncPacket.CreateInstance,
                InventoryPacket.CreateInstance,
                OperationCallbackPacket.CreateInstance,
                PingPacket.CreateInstance,
                SendCharacterPacket.CreateInstance,
                SyncableItemPacket.CreateInstance,
                SpawnAI.CreateInstance
            };
        }

        /// <summary>
        /// Static wrapper so PoolUtils.ReleaseAll can clear this pool alongside the other two.
        /// </summary>
        public static void Release()
        {
            Instance.ClearPool();
        }
    }
}
