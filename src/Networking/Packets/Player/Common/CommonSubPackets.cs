/*
 * Ids of the common player sub-packets, paired by position with the classes below.
 * BasePacketPoolManager.CreatePool indexes _subPacketFactories with each value's int form and
 * stores one instance per id. Inserting a member anywhere but the end moves every later index and
 * must be matched in the factory order.
 */
namespace Dravanix.Core.Networking.Packets.Player.Common
{
    /// <summary>
    /// Sub-packet ids of a CommonPacket; each value is the index of its factory in the pool manager.
    /// </summary>
    public enum ECommonSubPacketType
    {
        /// <summary>
        /// Value 0, built by factory index 0.
        /// </summary>
        Phrase,
        WorldInteraction,
        ContainerInteraction,
        Proceed,
        HeadLights,
        InventoryChanged,
        Drop,
        Stationary,
        Vault,
        Interaction,
        Mounting,
        /// <summary>
        /// Value 11: CreatePool builds it with _subPacketFactories[11].
        /// </summary>
        Damage,
        ArmorDamage,
        HealthSync,
        UsableItem,
        DownedSync,
        RevivedPlayer,
        /// <summary>
        /// Value 17, the last of 18 members.
        /// </summary>
        RevivingPlayer,
    }
}

namespace Dravanix.Core.Networking.Packets.Player.Common.SubPackets
{
    /// <summary>
    /// Supplies CreateInstance through PoolSubPacket&lt;T&gt;; it holds no fields of its own.
    /// </summary>
    public sealed class PhrasePacket : PoolSubPacket<PhrasePacket> { }
    public sealed class WorldInteractionPacket : PoolSubPacket<WorldInteractionPacket> { }
    public sealed class ContainerInteractionPacket : PoolSubPacket<ContainerInteractionPacket> { }
    public sealed class ProceedPacket : PoolSubPacket<ProceedPacket> { }
    public sealed class HeadLightsPacket : PoolSubPacket<HeadLightsPacket> { }
    public sealed class InventoryChangedPacket : PoolSubPacket<InventoryChangedPacket> { }
    public sealed class DropPacket : PoolSubPacket<DropPacket> { }
    public sealed class StationaryPacket : PoolSubPacket<StationaryPacket> { }
    public sealed class VaultPacket : PoolSubPacket<VaultPacket> { }
    public sealed class InteractionPacket : PoolSubPacket<InteractionPacket> { }
    public sealed class MountingPacket : PoolSubPacket<MountingPacket> { }
    public sealed class DamagePacket : PoolSubPacket<DamagePacket> { }
    public sealed class ArmorDamagePacket : PoolSubPacket<ArmorDamagePacket> { }
    public sealed class HealthSyncPacket : PoolSubPacket<HealthSyncPacket> { }
    public sealed class UsableItemPacket : PoolSubPacket<UsableItemPacket> { }
    public sealed class DownedSyncPacket : PoolSubPacket<DownedSyncPacket> { }
    public sealed class RevivedPlayerPacket : PoolSubPacket<RevivedPlayerPacket> { }
    public sealed class RevivingPlayerPacket : PoolSubPacket<RevivingPlayerPacket> { }
}
