using System.Reflection;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using Dravanix.Core.Networking.Pooling;
using EFT;
using SPT.Reflection.Patching;

namespace Dravanix.Core.UI.Patches
{
    /// <summary>
    /// The game starts loading the raid: the client is in raid, with its sub-packet pools, until the raid ends.
    /// </summary>
    public class TarkovApplication_RaidStart_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(TarkovApplication).GetMethod(nameof(TarkovApplication.method_41));
        }

        [PatchPostfix]
        public static void Postfix()
        {
            DravanixGlobals.IsInRaid = true;
            PoolUtils.CreateAll();
            DravanixEventDispatcher.DispatchEvent(new DravanixRaidStartedEvent());
        }
    }

    /// <summary>
    /// The game ends the raid and goes back to the menu.
    /// </summary>
    public class TarkovApplication_RaidEnd_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(TarkovApplication).GetMethod(nameof(TarkovApplication.EndRaid));
        }

        [PatchPostfix]
        public static void Postfix()
        {
            DravanixGlobals.IsInRaid = false;
            PoolUtils.ReleaseAll();
            DravanixEventDispatcher.DispatchEvent(new DravanixGameEndedEvent());
        }
    }
}
