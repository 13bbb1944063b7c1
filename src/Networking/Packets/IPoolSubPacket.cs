namespace Dravanix.Core.Networking.Packets
{
    /// <summary>
    /// A sub-packet kept in a <see cref="BasePacketPoolManager{TEnum, TPacket}"/>.
    /// </summary>
    public interface IPoolSubPacket
    {
    }
}
