/*
 * An SPT module patch that, after MatchMakerSelectionLocationScreen.Awake has run, attaches
 * PreRaidLocationSelectionView to that screen instance.
 */
using EFT.UI.Matchmaker;
using Dravanix.Core.PreRaid.UI;
using SPT.Reflection.Patching;
using System.Reflection;

namespace Dravanix.Core.PreRaid.Patches;

internal sealed class PreRaidLocationSelectionAwakePatch : ModulePatch
{
    protected override MethodBase GetTargetMethod()
    {
        // Both public and non-public flags are passed so that Awake is found whatever its access
        // level.
        return typeof(MatchMakerSelectionLocationScreen).GetMethod(
            "Awake",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    [PatchPostfix]
    private static void Postfix(MatchMakerSelectionLocationScreen __instance)
    {
        // Runs once for each Awake call on a screen instance.
        PreRaidLocationSelectionView.Attach(__instance);
    }
}
