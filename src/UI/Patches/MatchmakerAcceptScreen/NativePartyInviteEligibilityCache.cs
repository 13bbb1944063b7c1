/*
 * Keeps a shared snapshot of account ids eligible for party invites, fetched in the background
 * from DravanixRequestHandler. RefreshAsync runs at most one fetch at a time. A call made while a
 * fetch runs only queues its callback, and each queued callback runs once when that fetch ends,
 * whether it succeeded or failed. Reads and writes take the same lock, and the set is replaced
 * whole rather than edited.
 */
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dravanix.Core.UI.Patches.MatchmakerAcceptScreen
{
    internal static class NativePartyInviteEligibilityCache
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Ids match exactly and case-sensitively under the ordinal comparer. The set is replaced,
        /// not mutated, on each successful refresh.
        /// </summary>
        private static HashSet<string> _eligibleAccountIds = new(StringComparer.Ordinal);
        private static readonly List<Action> RefreshCompletedCallbacks = new List<Action>();
        /// <summary>
        /// This stays false until the first fetch succeeds. An empty set after a success still
        /// reads as true.
        /// </summary>
        private static bool _hasSnapshot;
        private static bool _refreshInFlight;

        internal static bool HasSnapshot
        {
            get
            {
                lock (Sync)
                {
                    return _hasSnapshot;
                }
            }
        }

        internal static bool IsEligibleAccount(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return false;
            }

            lock (Sync)
            {
                return _eligibleAccountIds.Contains(accountId);
            }
        }

        internal static void RefreshAsync(Action onComplete = null)
        {
            lock (Sync)
            {
                if (onComplete != null)
                {
                    RefreshCompletedCallbacks.Add(onComplete);
                }

                // A callback queued here is run by the in-flight fetch's finally block.
                if (_refreshInFlight)
                {
                    return;
                }

                _refreshInFlight = true;
            }

            Task.Run(async () =>
            {
                try
                {
                    // A null response becomes an empty set, blank ids are dropped and duplicates
                    // collapse.
                    HashSet<string> eligible = new(
                        (await DravanixRequestHandler.GetPartyInviteEligibleAccountIdsAsync() ?? Array.Empty<string>())
                            .Where(id => !string.IsNullOrWhiteSpace(id)),
                        StringComparer.Ordinal);
                    lock (Sync)
                    {
                        _eligibleAccountIds = eligible;
                        _hasSnapshot = true;
                    }

                    DravanixGlobals.LogInfo($"[Dravanix Party] Refreshed real-player invite eligibility cache: {eligible.Count} friend profile(s).");
                }
                catch (Exception ex)
                {
                    DravanixGlobals.LogWarning($"[Dravanix Party] Real-player invite eligibility refresh failed open: {ex.Message}");
                }
                finally
                {
                    // Callbacks are taken and cleared under the lock but run outside it on a
                    // thread-pool thread. A callback that calls RefreshAsync therefore starts a
                    // new fetch instead of blocking.
                    Action[] callbacks;
                    lock (Sync)
                    {
                        _refreshInFlight = false;
                        callbacks = RefreshCompletedCallbacks.ToArray();
                        RefreshCompletedCallbacks.Clear();
                    }

                    foreach (Action callback in callbacks)
                    {
                        try
                        {
                            // Each callback's exception is logged, and the remaining callbacks
                            // still run.
                            callback?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            DravanixGlobals.LogWarning($"[Dravanix Party] Invite eligibility refresh completion callback failed open: {ex.Message}");
                        }
                    }
                }
            });
        }
    }
}
