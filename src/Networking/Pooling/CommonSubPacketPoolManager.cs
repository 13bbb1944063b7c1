/*
 * Holds the single pool manager for sub-packets of common player packets. Its private constructor
 * fills the inherited factory array, and Release empties the pool through the same Instance.
 */
using Dravanix.Core.Networking.Packets;
using Dravanix.Core.Networking.Packets.Player.Common;
using Dravanix.Core.Networking.Packets.Player.Common.SubPackets;
using System;

namespace Dravanix.Core.Networking.Pooling
{
    /// <summary>
    /// Manages the pooling of <see cref="IPoolSubPacket"/> instances for any CommonPacket id based on their <see cref="ECommonSubPacketType"/> id.
    /// </summary>
    internal sealed class CommonSubPacketPoolManager :
        BasePacketPoolManager<ECommonSubPacketType, IPoolSubPacket>
    {
        /// <summary>
        /// Created eagerly on first access to the class; the private constructor keeps this the
        /// only instance.
        /// </summary>
        public static CommonSubPacketPoolManager Instance { get; } = new();

        private CommonSubPacketPoolManager()
        {
            // Eighteen factories, one per pooled sub-packet kind. Pooling is keyed on
            // ECommonSubPacketType, so a new kind also needs its CreateInstance entry here.
            _subPacketFactories = new Func<IPoolSubPacket>[]
            {
                PhrasePacket.CreateInstance,
                WorldInteractionPacket.CreateInstance,
                ContainerInteractionPacket.CreateInstance,
                ProceedPacket.CreateInstance,
                HeadLightsPacket.CreateInstance,
                InventoryChangedPacket.CreateInstance,
                DropPacket.CreateInstance,
                StationaryPacket.CreateInstance,
                VaultPacket.CreateInstance,
                InteractionPacket.CreateInstance,
                MountingPacket.CreateInstance,
                DamagePacket.CreateInstance,
                ArmorDamagePacket.CreateInstance,
                HealthSyncPacket.CreateInstance,
                UsableItemPacket.CreateInstance,
                DownedSyncPacket.CreateInstance,
                RevivedPlayerPacket.CreateInstance,
                RevivingPlayerPacket.CreateInstance,
            };
        }

        /// <summary>
        /// Static so PoolUtils.ReleaseAll can clear the pool without going through Instance. The
        /// manager object itself is kept.
        /// </summary>
        public static void Release()
        {
            Instance.ClearPool();
        }
    }
}
