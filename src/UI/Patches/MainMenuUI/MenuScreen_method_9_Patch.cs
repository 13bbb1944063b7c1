/*
 * This Harmony postfix runs after MenuScreen.method_9. On the first call it installs the main menu
 * and party UI components on the menu. On each call with minimized false it refreshes the backend
 * profile, sets presence to IN_MENU, publishes party presentation and resyncs the party manager.
 * Ready-up controls are refreshed on every call, minimized or not.
 */
using EFT;
using EFT.UI;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.UI.Custom;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using SPT.Reflection.Patching;
using System.Reflection;
using static Dravanix.Core.UI.DravanixUIGlobals;

namespace Dravanix.Core.UI.Patches.MainMenuUI
{
    public class MenuScreen_method_9_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(MenuScreen).GetMethod(nameof(MenuScreen.method_9));
        }

        [PatchPostfix]
        public static void Postfix(MenuScreen __instance, bool minimized)
        {
            // The menu script lives on the menu from its first show, the IMGUI overlay beside it.
            if (!MainMenuUIScript.Exist)
            {
                __instance.gameObject.AddComponent<MainMenuUIScript>();
                // Both components are added under the same Exist check, so later shows don't add a
                // second copy of either.
                __instance.gameObject.AddComponent<PartyFoundationUIScript>();
            }

            if (!minimized)
            {
                if (TarkovApplication.Exist(out TarkovApplication application))
                {
                    // Profile becomes null when the application has no Session, through the
                    // null-conditional.
                    DravanixBackendUtils.Profile = application.Session?.Profile;
                }

                if (MainMenuUIScript.Exist)
                {
                    MainMenuUIScript.Instance.UpdatePresence(EDravanixPlayerPresence.IN_MENU);
                }

                NativePartyPresentationBridge.PublishLocalPartyPresentation();
                NativePartyPresentationBridge.OnMenuScreenReady();
                // EnsureCreated creates the party manager if none exists, so the resync runs even
                // on the first show.
                DravanixPartyManager.EnsureCreated().Resync();
            }

            // This runs outside the minimized check, so the ready controls follow every call.
            PartyReadyUpBridge.RefreshMenuReadyControls();
        }
    }
}
