using System.Reflection;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using EFT;
using SPT.Reflection.Patching;

namespace Dravanix.Core.UI.Patches
{
    /// <summary>
    /// The game starts loading the raid: the client is in raid until the raid ends.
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
            DravanixEventDispatcher.DispatchEvent(new DravanixGameEndedEvent());
        }
    }
}
