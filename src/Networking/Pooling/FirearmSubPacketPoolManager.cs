/*
 * Holds the single pool manager for sub-packets of firearm packets: shooting, aiming, weapon
 * checks, reloads, grenades, knife and stance actions. Its private constructor fills the inherited
 * factory array with one factory per kind, and Release clears the pool through the same Instance.
 */
using Dravanix.Core.Networking.Packets;
using Dravanix.Core.Networking.Packets.FirearmController;
using Dravanix.Core.Networking.Packets.FirearmController.SubPackets;
using System;

namespace Dravanix.Core.Networking.Pooling
{
    /// <summary>
    /// Manages the pooling of <see cref="IPoolSubPacket"/> instances for any FirearmPacket id based on their <see cref="EFirearmSubPacketType"/> id.
    /// </summary>
    internal sealed class FirearmSubPacketPoolManager :
        BasePacketPoolManager<EFirearmSubPacketType, IPoolSubPacket>
    {
        /// <summary>
        /// Created eagerly on first access to the class, and it is the only instance because the
        /// constructor is private.
        /// </summary>
        public static FirearmSubPacketPoolManager Instance { get; } = new();

        private FirearmSubPacketPoolManager()
        {
            // Thirty factories, the largest of the three sub-packet pools. Pooling is keyed on
            // EFirearmSubPacketType, so adding a firearm action means adding its CreateInstance
            // here too.
            _subPacketFactories = new Func<IPoolSubPacket>[]
            {
                ShotInfoPacket.CreateInstance,
                ChangeFireModePacket.CreateInstance,
                ToggleAimPacket.CreateInstance,
                ExamineWeaponPacket.CreateInstance,
                CheckAmmoPacket.CreateInstance,
                CheckChamberPacket.CreateInstance,
                CheckFireModePacket.CreateInstance,
                LightStatesPacket.CreateInstance,
                ScopeStatesPacket.CreateInstance,
                ToggleLauncherPacket.CreateInstance,
                ToggleInventoryPacket.CreateInstance,
                FirearmLootPacket.CreateInstance,
                ReloadMagPacket.CreateInstance,
                QuickReloadMagPacket.CreateInstance,
                ReloadWithAmmoPacket.CreateInstance,
                CylinderMagPacket.CreateInstance,
                ReloadLauncherPacket.CreateInstance,
                ReloadBarrelsPacket.CreateInstance,
                GrenadePacket.CreateInstance,
                CancelGrenadePacket.CreateInstance,
                CompassChangePacket.CreateInstance,
                KnifePacket.CreateInstance,
                FlareShotPacket.CreateInstance,
                RocketShotPacket.CreateInstance,
                ReloadBoltActionPacket.CreateInstance,
                RollCylinderPacket.CreateInstance,
                UnderbarrelSightingRangeUpPacket.CreateInstance,
                UnderbarrelSightingRangeDownPacket.CreateInstance,
                ToggleBipodPacket.CreateInstance,
                LeftStanceChangePacket.CreateInstance,
            };
        }

        /// <summary>
        /// Static entry point used by PoolUtils.ReleaseAll. It clears the pooled objects but keeps
        /// the singleton.
        /// </summary>
        public static void Release()
        {
            Instance.ClearPool();
        }
    }
}
