using EFT.UI;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.UI.Custom;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using SPT.Reflection.Patching;
using System.Reflection;
using static Dravanix.Core.UI.DravanixUIGlobals;

namespace Dravanix.Core.UI.Patches.MainMenuUI
{
    /// <summary>
    /// Postfix on MenuScreen.method_9; the minimized flag decides whether presence and party state
    /// are refreshed.
    /// </summary>
    public class MenuScreen_method_9_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(MenuScreen).GetMethod(nameof(MenuScreen.method_9));
        }

        [PatchPostfix]
        public static void Postfix(bool minimized)
        {
            // Presence, party presentation and party resync run only when the menu is shown full
            // size.
            if (!minimized)
            {
                if (MainMenuUIScript.Exist)
                {
                    MainMenuUIScript.Instance.UpdatePresence(EDravanixPlayerPresence.IN_MENU);
                }

                NativePartyPresentationBridge.PublishLocalPartyPresentation();
                NativePartyPresentationBridge.OnMenuScreenReady();
                // EnsureCreated makes sure a manager exists before Resync, so this works even on
                // the first menu show.
                DravanixPartyManager.EnsureCreated().Resync();
            }

            // Ready controls are refreshed on both paths so they match the current minimized
            // state.
            PartyReadyUpBridge.RefreshMenuReadyControls();
        }
    }
}
