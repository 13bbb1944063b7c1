/*
 * Patches the game's raid confirmation screen through SPT's ModulePatch, found by reflection on
 * its Show and Close methods. Before Show runs, the portrait bridge readies the screen for reuse
 * and the ready-up bridge learns it is about to appear. After Show, the screen is stored in
 * DravanixBackendUtils, the ready-up bridge takes over its accept and back buttons, and the
 * portrait bridge is told it is shown. Close's prefix tells the ready-up bridge before the game's
 * Close body runs.
 */
using System.Reflection;
using Dravanix.Core.Main.Utils;
using EFT;
using EFT.UI.Matchmaker;
using SPT.Reflection.Patching;

namespace Dravanix.Core.UI.Patches.MatchmakerAcceptScreen
{
    /// <summary>
    /// The raid confirmation screen's show: it becomes the party's READY / START screen with the lineup.
    /// </summary>
    public class MatchMakerAcceptScreen_Show_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(MatchMakerAcceptScreen).GetMethod(nameof(MatchMakerAcceptScreen.Show));
        }

        [PatchPrefix]
        public static void Prefix(MatchMakerAcceptScreen __instance, RaidSettings raidSettings)
        {
            // Portrait preparation runs before the ready-up notice, and both run before the game's
            // own Show body.
            PartyReadyPortraitBridge.PrepareForReadyScreenReuse(__instance, raidSettings);
            PartyReadyUpBridge.OnReadyScreenShowing(raidSettings);
        }

        [PatchPostfix]
        public static void Postfix(MatchMakerAcceptScreen __instance, RaidSettings raidSettings)
        {
            // Overwritten on every show, so it holds the most recently shown screen.
            DravanixBackendUtils.MatchMakerAcceptScreenInstance = __instance;
            PartyReadyUpBridge.ConfigureNativeReadyScreen(__instance, raidSettings, __instance._acceptButton, __instance._backButton);
            PartyReadyPortraitBridge.OnReadyScreenShown(__instance);
        }
    }

    /// <summary>
    /// The raid confirmation screen's close (BACK, Escape or the raid transition).
    /// </summary>
    public class MatchMakerAcceptScreen_Close_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(MatchMakerAcceptScreen).GetMethod(nameof(MatchMakerAcceptScreen.Close));
        }

        [PatchPrefix]
        public static void Prefix(MatchMakerAcceptScreen __instance)
        {
            // The prefix runs ahead of the game's Close, so the bridge still sees the screen
            // before it closes.
            PartyReadyUpBridge.OnReadyScreenClosing(__instance);
        }
    }
}
