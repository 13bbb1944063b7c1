namespace Dravanix.Core.Networking.Packets
{
    /// <summary>
    /// A sub-packet kept in a <see cref="BasePacketPoolManager{TEnum, TPacket}"/>.
    /// </summary>
    public interface IPoolSubPacket
    {
    }

    /// <summary>
    /// Gives each sub-packet type the CreateInstance factory the pool managers list.
    /// </summary>
    public abstract class PoolSubPacket<T> : IPoolSubPacket where T : PoolSubPacket<T>, new()
    {
        public static IPoolSubPacket CreateInstance() => new T();
    }
}
