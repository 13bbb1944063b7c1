/*
 * Releases the pre-raid location model preview lease at three points: when a raid starts, when a
 * game ends, and when the native accept is reported. Initialize runs its body once, so the two
 * event subscriptions and the cleanup guard patch are set up a single time. Also provides prefixed
 * logging helpers for the character and location UI.
 */
using System;
using System.Diagnostics;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using Dravanix.Core.PreRaid.UI;

namespace Dravanix.Core.PreRaid
{
    internal static class PreRaidController
    {
        internal const string ProjectVersion = "1.0.0";

        private static bool _initialized;

        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            DravanixEventDispatcher.SubscribeEvent<DravanixRaidStartedEvent>((Action<DravanixRaidStartedEvent>)OnRaidStarted);
            DravanixEventDispatcher.SubscribeEvent<DravanixGameEndedEvent>((Action<DravanixGameEndedEvent>)OnRaidEnded);

            Dravanix.Core.PreRaid.Patches.PreRaidPlayerModelViewCleanupGuard.Install();
        }

        /// <summary>
        /// The reason argument is ignored, so every caller gets the same release.
        /// </summary>
        internal static void ObserveNativeAcceptInvoked(string reason)
        {
            PreRaidLocationModelPreviewLease.Release();
        }

        private static void OnRaidStarted(DravanixRaidStartedEvent raidStartedEvent)
        {
            PreRaidLocationModelPreviewLease.Release();
        }

        private static void OnRaidEnded(DravanixGameEndedEvent gameEndedEvent)
        {
            PreRaidLocationModelPreviewLease.Release();
        }

        /// <summary>
        /// Calls to these Conditional methods, argument evaluation included, are removed unless
        /// DRAVANIX_PRERAID_DIAGNOSTICS is defined, and their bodies are empty in any case.
        /// </summary>
        [Conditional("DRAVANIX_PRERAID_DIAGNOSTICS")]
        internal static void LogCharacterUiInfo(string message)
        {
        }

        [Conditional("DRAVANIX_PRERAID_DIAGNOSTICS")]
        internal static void LogCharacterUiTrace(string message)
        {
        }

        /// <summary>
        /// Not conditional, so warnings are logged in every build. Nothing is logged while the
        /// plugin instance is null.
        /// </summary>
        internal static void LogCharacterUiWarning(string message)
        {
            DravanixPlugin.Instance?.DravanixLogger.LogWarning("[PreRaid v" + ProjectVersion + "] [CharacterUI] " + message);
        }

        [Conditional("DRAVANIX_PRERAID_DIAGNOSTICS")]
        internal static void LogLocationUiInfo(string message)
        {
        }

        internal static void LogLocationUiWarning(string message)
        {
            DravanixPlugin.Instance?.DravanixLogger.LogWarning("[PreRaid v" + ProjectVersion + "] [LocationUI] " + message);
        }
    }
}
