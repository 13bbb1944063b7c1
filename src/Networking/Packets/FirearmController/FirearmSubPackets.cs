namespace Dravanix.Core.Networking.Packets.FirearmController
{
    /// <summary>
    /// Sub-packet ids of a FirearmPacket; each value is the index of its factory in the pool manager.
    /// </summary>
    public enum EFirearmSubPacketType
    {
        ShotInfo,
        ChangeFireMode,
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
        LeftStanceChange,
    }
}

namespace Dravanix.Core.Networking.Packets.FirearmController.SubPackets
{
    public sealed class ShotInfoPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ShotInfoPacket(); }
    public sealed class ChangeFireModePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ChangeFireModePacket(); }
    public sealed class ToggleAimPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ToggleAimPacket(); }
    public sealed class ExamineWeaponPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ExamineWeaponPacket(); }
    public sealed class CheckAmmoPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new CheckAmmoPacket(); }
    public sealed class CheckChamberPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new CheckChamberPacket(); }
    public sealed class CheckFireModePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new CheckFireModePacket(); }
    public sealed class LightStatesPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new LightStatesPacket(); }
    public sealed class ScopeStatesPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ScopeStatesPacket(); }
    public sealed class ToggleLauncherPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ToggleLauncherPacket(); }
    public sealed class ToggleInventoryPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ToggleInventoryPacket(); }
    public sealed class FirearmLootPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new FirearmLootPacket(); }
    public sealed class ReloadMagPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ReloadMagPacket(); }
    public sealed class QuickReloadMagPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new QuickReloadMagPacket(); }
    public sealed class ReloadWithAmmoPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ReloadWithAmmoPacket(); }
    public sealed class CylinderMagPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new CylinderMagPacket(); }
    public sealed class ReloadLauncherPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ReloadLauncherPacket(); }
    public sealed class ReloadBarrelsPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ReloadBarrelsPacket(); }
    public sealed class GrenadePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new GrenadePacket(); }
    public sealed class CancelGrenadePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new CancelGrenadePacket(); }
    public sealed class CompassChangePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new CompassChangePacket(); }
    public sealed class KnifePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new KnifePacket(); }
    public sealed class FlareShotPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new FlareShotPacket(); }
    public sealed class RocketShotPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new RocketShotPacket(); }
    public sealed class ReloadBoltActionPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ReloadBoltActionPacket(); }
    public sealed class RollCylinderPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new RollCylinderPacket(); }
    public sealed class UnderbarrelSightingRangeUpPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new UnderbarrelSightingRangeUpPacket(); }
    public sealed class UnderbarrelSightingRangeDownPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new UnderbarrelSightingRangeDownPacket(); }
    public sealed class ToggleBipodPacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new ToggleBipodPacket(); }
    public sealed class LeftStanceChangePacket : IPoolSubPacket { public static IPoolSubPacket CreateInstance() => new LeftStanceChangePacket(); }
}
