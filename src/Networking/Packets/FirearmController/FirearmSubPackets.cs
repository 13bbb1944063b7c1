/*
 * Ids of the firearm sub-packets, paired by position with the empty sub-packet classes below.
 * BasePacketPoolManager.CreatePool walks every enum value, turns it into an int with
 * Convert.ToInt32, and calls the factory at that index of _subPacketFactories. That call stores
 * one instance per id in the pool and replaces any instance left from an earlier call. Because
 * values follow declaration order, inserting or reordering a member moves every later index, so
 * the factory list must change in step. Nothing in these declarations links a member to its class;
 * only the order of the factories does.
 */
namespace Dravanix.Core.Networking.Packets.FirearmController
{
    /// <summary>
    /// Sub-packet ids of a FirearmPacket; each value is the index of its factory in the pool manager.
    /// </summary>
    public enum EFirearmSubPacketType
    {
        /// <summary>
        /// Value 0, so its packet is built by _subPacketFactories[0].
        /// </summary>
        ShotInfo,
        ChangeFireMode,
        /// <summary>
        /// Value 2: CreatePool calls _subPacketFactories[2] and stores the result under ToggleAim.
        /// </summary>
        ToggleAim,
        ExamineWeapon,
        CheckAmmo,
        CheckChamber,
        CheckFireMode,
        LightStates,
        ScopeStates,
        ToggleLauncher,
        ToggleInventory,
        FirearmLoot,
        ReloadMag,
        QuickReloadMag,
        ReloadWithAmmo,
        CylinderMag,
        ReloadLauncher,
        ReloadBarrels,
        Grenade,
        CancelGrenade,
        CompassChange,
        Knife,
        FlareShot,
        RocketShot,
        ReloadBoltAction,
        RollCylinder,
        UnderbarrelSightingRangeUp,
        UnderbarrelSightingRangeDown,
        ToggleBipod,
        /// <summary>
        /// Value 29, the last of 30 members, so the factory list needs at least 30 entries; a
        /// shorter list makes CreatePool throw IndexOutOfRangeException.
        /// </summary>
        LeftStanceChange,
    }
}

namespace Dravanix.Core.Networking.Packets.FirearmController.SubPackets
{
    /// <summary>
    /// Each class inherits CreateInstance from PoolSubPacket&lt;T&gt;, which returns a new instance
    /// typed as IPoolSubPacket; the sealed classes need the public parameterless constructor that
    /// the new() constraint requires.
    /// </summary>
    public sealed class ShotInfoPacket : PoolSubPacket<ShotInfoPacket> { }
    public sealed class ChangeFireModePacket : PoolSubPacket<ChangeFireModePacket> { }
    public sealed class ToggleAimPacket : PoolSubPacket<ToggleAimPacket> { }
    public sealed class ExamineWeaponPacket : PoolSubPacket<ExamineWeaponPacket> { }
    public sealed class CheckAmmoPacket : PoolSubPacket<CheckAmmoPacket> { }
    public sealed class CheckChamberPacket : PoolSubPacket<CheckChamberPacket> { }
    public sealed class CheckFireModePacket : PoolSubPacket<CheckFireModePacket> { }
    public sealed class LightStatesPacket : PoolSubPacket<LightStatesPacket> { }
    public sealed class ScopeStatesPacket : PoolSubPacket<ScopeStatesPacket> { }
    public sealed class ToggleLauncherPacket : PoolSubPacket<ToggleLauncherPacket> { }
    public sealed class ToggleInventoryPacket : PoolSubPacket<ToggleInventoryPacket> { }
    public sealed class FirearmLootPacket : PoolSubPacket<FirearmLootPacket> { }
    public sealed class ReloadMagPacket : PoolSubPacket<ReloadMagPacket> { }
    public sealed class QuickReloadMagPacket : PoolSubPacket<QuickReloadMagPacket> { }
    public sealed class ReloadWithAmmoPacket : PoolSubPacket<ReloadWithAmmoPacket> { }
    public sealed class CylinderMagPacket : PoolSubPacket<CylinderMagPacket> { }
    public sealed class ReloadLauncherPacket : PoolSubPacket<ReloadLauncherPacket> { }
    public sealed class ReloadBarrelsPacket : PoolSubPacket<ReloadBarrelsPacket> { }
    public sealed class GrenadePacket : PoolSubPacket<GrenadePacket> { }
    public sealed class CancelGrenadePacket : PoolSubPacket<CancelGrenadePacket> { }
    public sealed class CompassChangePacket : PoolSubPacket<CompassChangePacket> { }
    public sealed class KnifePacket : PoolSubPacket<KnifePacket> { }
    public sealed class FlareShotPacket : PoolSubPacket<FlareShotPacket> { }
    public sealed class RocketShotPacket : PoolSubPacket<RocketShotPacket> { }
    public sealed class ReloadBoltActionPacket : PoolSubPacket<ReloadBoltActionPacket> { }
    public sealed class RollCylinderPacket : PoolSubPacket<RollCylinderPacket> { }
    public sealed class UnderbarrelSightingRangeUpPacket : PoolSubPacket<UnderbarrelSightingRangeUpPacket> { }
    public sealed class UnderbarrelSightingRangeDownPacket : PoolSubPacket<UnderbarrelSightingRangeDownPacket> { }
    public sealed class ToggleBipodPacket : PoolSubPacket<ToggleBipodPacket> { }
    /// <summary>
    /// Pairs with LeftStanceChange, index 29.
    /// </summary>
    public sealed class LeftStanceChangePacket : PoolSubPacket<LeftStanceChangePacket> { }
}
