namespace Dravanix.Core.Networking.Packets.Player.Common
{
    /// <summary>
    /// Sub-packet ids of a CommonPacket; each value is the index of its factory in the pool manager.
    /// </summary>
    public enum ECommonSubPacketType
    {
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
        Damage,
        ArmorDamage,
        HealthSync,
        UsableItem,
        DownedSync,
        RevivedPlayer,
        RevivingPlayer,
    }
}

namespace Dravanix.Core.Networking.Packets.Player.Common.SubPackets
{
    public sealed class PhrasePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new PhrasePacket(); }
    public sealed class WorldInteractionPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new WorldInteractionPacket(); }
    public sealed class ContainerInteractionPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ContainerInteractionPacket(); }
    public sealed class ProceedPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ProceedPacket(); }
    public sealed class HeadLightsPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new HeadLightsPacket(); }
    public sealed class InventoryChangedPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new InventoryChangedPacket(); }
    public sealed class DropPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new DropPacket(); }
    public sealed class StationaryPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new StationaryPacket(); }
    public sealed class VaultPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new VaultPacket(); }
    public sealed class InteractionPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new InteractionPacket(); }
    public sealed class MountingPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new MountingPacket(); }
    public sealed class DamagePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new DamagePacket(); }
    public sealed class ArmorDamagePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ArmorDamagePacket(); }
    public sealed class HealthSyncPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new HealthSyncPacket(); }
    public sealed class UsableItemPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new UsableItemPacket(); }
    public sealed class DownedSyncPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new DownedSyncPacket(); }
    public sealed class RevivedPlayerPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new RevivedPlayerPacket(); }
    public sealed class RevivingPlayerPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new RevivingPlayerPacket(); }
}
