/*
 * Stops EFT's PlayerModelView from running its cleanup while the pre-raid preview lease holds it,
 * and attaches the character selection view when the side selection screen wakes. Install resolves
 * the type by name and looks for Close, Hide, Dispose or OnDisable methods that take no arguments
 * and return void, on the type or its base types. It patches each distinct method found once, with
 * a prefix. Any failure is only logged, so EFT's normal cleanup keeps running. The prefix skips
 * the original method only for a model view that the lease reports as leased.
 */
using EFT.UI;
using EFT.UI.Matchmaker;
using Dravanix.Core.PreRaid;
using Dravanix.Core.PreRaid.UI;
using HarmonyLib;
using SPT.Reflection.Patching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dravanix.Core.PreRaid.Patches;

internal static class PreRaidPlayerModelViewCleanupGuard
{
    private static readonly string[] CleanupMethodNames =
    {
        "Close",
        "Hide",
        "Dispose",
        "OnDisable"
    };

    private static bool _installed;
    private static Harmony _harmony;
    private static readonly HashSet<string> _suppressionLogs =
        new HashSet<string>(StringComparer.Ordinal);

    internal static void Install()
    {
        if (_installed)
            return;
        // Set before the try block, so a failed or partial install is never retried; every later
        // call returns at once.
        _installed = true;

        try
        {
            Type modelViewType = AccessTools.TypeByName("EFT.UI.PlayerModelView");
            if (modelViewType == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    "buildfix7 cleanup guard could not resolve EFT.UI.PlayerModelView; " +
                    "exact native Location handoff will fail open to EFT cleanup.");
                return;
            }

            _harmony = new Harmony("dravanix.preraid.playermodelview.leaseguard");
            HarmonyMethod prefix = new HarmonyMethod(typeof(PreRaidPlayerModelViewCleanupGuard)
                .GetMethod(nameof(CleanupPrefix), BindingFlags.NonPublic | BindingFlags.Static));
            // Two names can resolve to the same inherited method, and Add returning false skips
            // the second patch.
            HashSet<MethodBase> patched = new HashSet<MethodBase>();
            foreach (string methodName in CleanupMethodNames)
            {
                MethodBase method = FindZeroArgumentInstanceMethod(modelViewType, methodName);
                if (method == null || !patched.Add(method))
                    continue;
                _harmony.Patch(method, prefix: prefix);
            }

            // Counts only the methods that were actually found and patched.
            if (patched.Count == 0)
            {
                PreRaidController.LogCharacterUiWarning(
                    "buildfix7 cleanup guard found no Close/Hide/Dispose/OnDisable method on " +
                    "PlayerModelView or its base types. The handoff will fail open rather than " +
                    "patch unrelated methods.");
            }
        }
        catch (Exception error)
        {
            PreRaidController.LogCharacterUiWarning(
                "buildfix7 cleanup guard installation failed open: " +
                error.GetType().Name + ": " + error.Message);
        }
    }

    private static MethodBase FindZeroArgumentInstanceMethod(Type startType, string methodName)
    {
        // Walks from the given type up through its base types, looking only at methods declared at
        // each level, so the most derived match wins. For example, if PlayerModelView declares no
        // Hide but its base does, the base's Hide is returned.
        for (Type current = startType; current != null; current = current.BaseType)
        {
            MethodInfo method = current.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, methodName, StringComparison.Ordinal) &&
                    candidate.GetParameters().Length == 0 &&
                    candidate.ReturnType == typeof(void));
            if (method != null)
                return method;
        }

        return null;
    }

    /// <summary>
    /// A Harmony prefix, with __instance and __originalMethod injected by name. Returning true lets
    /// the original method run; returning false skips it.
    /// </summary>
    private static bool CleanupPrefix(object __instance, MethodBase __originalMethod)
    {
        if (!PreRaidLocationModelPreviewLease.IsLeasedModelView(__instance))
            return true;

        // Null-conditional access still builds a string if the method is unknown. The HashSet
        // keeps one entry per suppressed method, however often it fires.
        string suppressedMethod =
            __originalMethod?.DeclaringType?.FullName + "." + __originalMethod?.Name;
        _suppressionLogs.Add(suppressedMethod);
        return false;
    }
}

internal sealed class PreRaidSideSelectionAwakePatch : ModulePatch
{
    /// <summary>
    /// The lookup covers both public and non-public instance methods, so Awake is found whatever
    /// its visibility.
    /// </summary>
    protected override MethodBase GetTargetMethod()
    {
        return typeof(MatchMakerSideSelectionScreen).GetMethod(
            "Awake",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    [PatchPostfix]
    private static void Postfix(MatchMakerSideSelectionScreen __instance)
    {
        // Runs as a postfix, so the screen's own Awake has finished before the selection view is
        // attached.
        PreRaidCharacterSelectionView.Attach(__instance);
    }
}
