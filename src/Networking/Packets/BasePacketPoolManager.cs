using System;
using System.Collections.Generic;

namespace Dravanix.Core.Networking.Packets
{
    /// <summary>
    /// Holds one pooled packet per sub-packet id, built by the factory at the id's position.
    /// </summary>
    internal abstract class BasePacketPoolManager<TEnum, TPacket>
        where TEnum : struct, Enum
        where TPacket : class
    {
        protected Func<TPacket>[] _subPacketFactories;

        private readonly Dictionary<TEnum, TPacket> _pool = [];

        internal IReadOnlyDictionary<TEnum, TPacket> Pool => _pool;

        public void CreatePool()
        {
            foreach (TEnum type in Enum.GetValues<TEnum>())
            {
                _pool[type] = _subPacketFactories[Convert.ToInt32(type)]();
            }
        }

        protected void ClearPool()
        {
            _pool.Clear();
        }
    }
}
