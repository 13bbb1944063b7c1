/*
 * After each ShowAction call on a GClass3871, this Harmony postfix sets the main menu presence to
 * IN_STASH, unless the instance reports InRaid or an IDravanixNetworkManager singleton has been
 * instantiated.
 */
using Comfort.Common;
using EFT.UI.InventoryScreen;
using Dravanix.Core.Networking;
using Dravanix.Core.UI.Custom;
using SPT.Reflection.Patching;
using System.Reflection;
using static Dravanix.Core.UI.DravanixUIGlobals;

namespace Dravanix.Core.UI.Patches.MainMenuUI
{
    public class GClass3871_ShowAction_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(GClass3871).GetMethod(nameof(GClass3871.ShowAction));
        }

        [PatchPostfix]
        public static void Postfix(GClass3871 __instance)
        {
            // Either condition returns early and leaves the last presence as it was.
            if (__instance.InRaid || Singleton<IDravanixNetworkManager>.Instantiated)
            {
                return;
            }

            // The script may not exist yet, for example before MenuScreen_method_9_Patch adds it,
            // and then no presence is sent.
            if (MainMenuUIScript.Exist)
            {
                MainMenuUIScript.Instance.UpdatePresence(EDravanixPlayerPresence.IN_STASH);
            }
        }
    }
}
