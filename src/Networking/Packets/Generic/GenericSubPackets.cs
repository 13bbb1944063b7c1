namespace Dravanix.Core.Networking.Packets.Generic
{
    /// <summary>
    /// Sub-packet ids of a GenericPacket; each value is the index of its factory in the pool manager.
    /// </summary>
    public enum EGenericSubPacketType
    {
        ClientExtract,
        ClientConnected,
        ClientDisconnected,
        ExfilCountdown,
        UpdateBackendData,
        SecretExfilFound,
        BorderZoneEvent,
        MineEvent,
        DisarmTripwire,
        MuffledState,
        BtrSpawn,
        CharacterSync,
        Inventory,
        OperationCallback,
        Ping,
        SendCharacter,
        SyncableItem,
        SpawnAI,
    }
}

namespace Dravanix.Core.Networking.Packets.Generic.SubPackets
{
    public sealed class ClientExtract : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ClientExtract(); }
    public sealed class ClientConnected : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ClientConnected(); }
    public sealed class ClientDisconnected : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ClientDisconnected(); }
    public sealed class ExfilCountdown : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ExfilCountdown(); }
    public sealed class UpdateBackendData : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new UpdateBackendData(); }
    public sealed class SecretExfilFound : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new SecretExfilFound(); }
    public sealed class BorderZoneEvent : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new BorderZoneEvent(); }
    public sealed class MineEvent : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new MineEvent(); }
    public sealed class DisarmTripwire : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new DisarmTripwire(); }
    public sealed class MuffledState : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new MuffledState(); }
    public sealed class BtrSpawn : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new BtrSpawn(); }
    public sealed class CharacterSyncPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new CharacterSyncPacket(); }
    public sealed class InventoryPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new InventoryPacket(); }
    public sealed class OperationCallbackPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new OperationCallbackPacket(); }
    public sealed class PingPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new PingPacket(); }
    public sealed class SendCharacterPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new SendCharacterPacket(); }
    public sealed class SyncableItemPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new SyncableItemPacket(); }
    public sealed class SpawnAI : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new SpawnAI(); }
}
