/*
 * Ids of the generic sub-packets, paired by position with the classes below. CreatePool converts
 * each value to an int and uses it to index _subPacketFactories, so declaration order fixes each
 * id's factory. Some classes carry a Packet suffix and some do not; the pairing still rests only
 * on factory order.
 */
namespace Dravanix.Core.Networking.Packets.Generic
{
    /// <summary>
    /// Sub-packet ids of a GenericPacket; each value is the index of its factory in the pool manager.
    /// </summary>
    public enum EGenericSubPacketType
    {
        /// <summary>
        /// Value 0, built by factory index 0.
        /// </summary>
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
        /// <summary>
        /// Value 11; its class is named CharacterSyncPacket, not CharacterSync.
        /// </summary>
        CharacterSync,
        Inventory,
        OperationCallback,
        Ping,
        SendCharacter,
        SyncableItem,
        /// <summary>
        /// Value 17, the last of 18 members, so at least 18 factories are needed before CreatePool
        /// can fill the pool.
        /// </summary>
        SpawnAI,
    }
}

namespace Dravanix.Core.Networking.Packets.Generic.SubPackets
{
    /// <summary>
    /// Like every class here, it only supplies CreateInstance through PoolSubPacket&lt;T&gt;.
    /// </summary>
    public sealed class ClientExtract : PoolSubPacket<ClientExtract> { }
    public sealed class ClientConnected : PoolSubPacket<ClientConnected> { }
    public sealed class ClientDisconnected : PoolSubPacket<ClientDisconnected> { }
    public sealed class ExfilCountdown : PoolSubPacket<ExfilCountdown> { }
    public sealed class UpdateBackendData : PoolSubPacket<UpdateBackendData> { }
    public sealed class SecretExfilFound : PoolSubPacket<SecretExfilFound> { }
    public sealed class BorderZoneEvent : PoolSubPacket<BorderZoneEvent> { }
    public sealed class MineEvent : PoolSubPacket<MineEvent> { }
    public sealed class DisarmTripwire : PoolSubPacket<DisarmTripwire> { }
    public sealed class MuffledState : PoolSubPacket<MuffledState> { }
    public sealed class BtrSpawn : PoolSubPacket<BtrSpawn> { }
    public sealed class CharacterSyncPacket : PoolSubPacket<CharacterSyncPacket> { }
    public sealed class InventoryPacket : PoolSubPacket<InventoryPacket> { }
    public sealed class OperationCallbackPacket : PoolSubPacket<OperationCallbackPacket> { }
    public sealed class PingPacket : PoolSubPacket<PingPacket> { }
    public sealed class SendCharacterPacket : PoolSubPacket<SendCharacterPacket> { }
    public sealed class SyncableItemPacket : PoolSubPacket<SyncableItemPacket> { }
    public sealed class SpawnAI : PoolSubPacket<SpawnAI> { }
}
