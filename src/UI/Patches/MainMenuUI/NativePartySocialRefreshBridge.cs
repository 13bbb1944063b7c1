/*
 * Keeps EFT's native Invite-to-group popup in step with fresh friend data and party state. A
 * postfix on SocialNetworkClass.method_1 stores the social network and the IChatInteractions found
 * in its arguments in NativePartySocialRefreshBridge. The bridge later requests the friends list
 * through that interface and feeds the result back into method_13. Postfixes on method_13 and
 * AcceptAllFriendRequests, and a prefix on ChatInvitePlayersPanel.Show, start those refreshes and
 * eligibility-cache updates. The FriendListInvitePlayerPanel.Show prefix holds back a fresh open
 * until a forced refresh completes, replays Show on the main thread with the refreshed list,
 * filters the list, and records the arguments so later friend-list changes can rebuild the panel
 * through static flags shared by these patches.
 */
using Comfort.Common;
using ChatShared;
using EFT;
using EFT.UI.Chat;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using HarmonyLib;
using SPT.Reflection.Patching;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UI.Matchmaker.Group;
using UnityEngine;

namespace Dravanix.Core.UI.Patches.MainMenuUI
{
    /// <summary>
    /// Captures the native Chat System object that drives EFT's Invite-to-group
    /// FriendList, so party invite eligibility can be refreshed from EFT itself.
    /// </summary>
    internal static class NativePartySocialRefreshBridge
    {
        /// <summary>
        /// Resolved once by name through reflection; if the member cannot be found this is null,
        /// and RefreshFriendsList then logs and runs the callback instead of invoking it.
        /// </summary>
        private static readonly MethodInfo ApplyFriendsMethod = AccessTools.Method(typeof(SocialNetworkClass), nameof(SocialNetworkClass.method_13));
        /// <summary>
        /// Null if the property cannot be found, in which case GetCurrentFriendsList returns null
        /// through the null-conditional read.
        /// </summary>
        private static readonly PropertyInfo FriendsListProperty = AccessTools.Property(typeof(SocialNetworkClass), nameof(SocialNetworkClass.FriendsList));
        /// <summary>
        /// Both are set by Capture and both must be non-null before RefreshFriendsList does any
        /// work; until then every refresh request only runs its callback.
        /// </summary>
        private static SocialNetworkClass _socialNetwork;
        private static IChatInteractions _chatInteractions;
        /// <summary>
        /// Realtime-clock threshold for unforced refreshes. Each refresh that passes the gate moves
        /// it one second ahead, so repeated non-forced calls within that second are skipped.
        /// </summary>
        private static float _nextAllowedRefresh;

        /// <summary>
        /// Called from the method_1 postfix with that method's raw arguments. The social network is
        /// always replaced, but the chat interface is only replaced when an argument implements
        /// IChatInteractions, so with null args or no match an earlier captured interface stays in
        /// place.
        /// </summary>
        internal static void Capture(SocialNetworkClass socialNetwork, object[] args)
        {
            _socialNetwork = socialNetwork;

            if (args != null)
            {
                foreach (object arg in args)
                {
                    if (arg is IChatInteractions chatInteractions)
                    {
                        _chatInteractions = chatInteractions;
                        break;
                    }
                }
            }

            // Warns only when no interface has ever been captured, since a value from an earlier
            // call survives a call that lacks one.
            if (_chatInteractions == null)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Native social refresh could not capture IChatInteractions; native friend-list refresh is unavailable.", nameof(Capture));
            }
        }

        /// <summary>
        /// Every early exit still invokes onApplied, so callers that wait on it, such as the
        /// fresh-open replay in the panel prefix, continue even when the refresh is skipped.
        /// </summary>
        internal static void RefreshFriendsList(bool force = false, Action onApplied = null)
        {
            if (_socialNetwork == null || _chatInteractions == null)
            {
                onApplied?.Invoke();
                return;
            }
            if (ApplyFriendsMethod == null)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] SocialNetworkClass.method_13 was not found; native friend-list refresh is unavailable.", nameof(RefreshFriendsList));
                onApplied?.Invoke();
                return;
            }

            // Example: a non-forced call at 10.3 s after one accepted at 10.0 s sees 10.3 < 11.0,
            // runs the callback and returns. force = true ignores this window but still resets it
            // below.
            if (!force && Time.realtimeSinceStartup < _nextAllowedRefresh)
            {
                onApplied?.Invoke();
                return;
            }
            _nextAllowedRefresh = Time.realtimeSinceStartup + 1.0f;

            try
            {
                // The friends list arrives asynchronously. The lambda passes the result into
                // method_13 on the captured social network, and that call also triggers the
                // method_13 postfix further down this file.
                _chatInteractions.GetFriendsList((Result<GClass1055> result) =>
                {
                    try
                    {
                        ApplyFriendsMethod.Invoke(_socialNetwork, [result]);
                        DravanixGlobals.LogInfo("[Dravanix Party] Refreshed EFT's native friends cache for Invite to group.", nameof(RefreshFriendsList));

                        // Intentionally AFTER SocialNetworkClass.method_13 rebinds
                        // EFT's native FriendsList. The eligibility refresh takes over
                        // the onApplied callback, so it is not invoked twice.
                        NativePartyInviteEligibilityCache.RefreshAsync(onApplied);
                        // If the invoke or RefreshAsync throws, this line is never reached, so the
                        // finally block below still runs the callback exactly once.
                        onApplied = null;
                    }
                    catch (Exception ex)
                    {
                        DravanixGlobals.LogWarning("[Dravanix Party] Failed to apply refreshed native friends: " + ex.Message, nameof(RefreshFriendsList));
                    }
                    finally
                    {
                        onApplied?.Invoke();
                    }
                });
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Failed to request native friends refresh: " + ex.Message, nameof(RefreshFriendsList));
                // A synchronous throw from GetFriendsList means no callback will arrive, so the
                // callback is run here instead.
                onApplied?.Invoke();
            }
        }

        /// <summary>
        /// Any reflection failure, such as reading before a social network was captured, is logged
        /// and turns into null, as does a value that is not this list type.
        /// </summary>
        internal static GClass1628<UpdatableChatMember> GetCurrentFriendsList()
        {
            try
            {
                return FriendsListProperty?.GetValue(_socialNetwork) as GClass1628<UpdatableChatMember>;
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Could not read refreshed EFT FriendsList: " + ex.Message, nameof(GetCurrentFriendsList));
                return null;
            }
        }
    }

    /// <summary>
    /// Without this postfix the bridge stays empty, and every refresh request only runs its
    /// callback.
    /// </summary>
    public sealed class SocialNetwork_Init_DravanixPartyFriends_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
            => AccessTools.Method(typeof(SocialNetworkClass), nameof(SocialNetworkClass.method_1));

        [PatchPostfix]
        public static void Postfix(SocialNetworkClass __instance, object[] __args)
            => NativePartySocialRefreshBridge.Capture(__instance, __args);
    }

    /// <summary>
    /// Runs after every method_13 call, including the ones RefreshFriendsList makes from its
    /// callback, and rebuilds an open invite panel once the eligibility cache has been refreshed.
    /// </summary>
    public sealed class SocialNetwork_FriendsApplied_DravanixPartyPanelRefresh_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
            => AccessTools.Method(typeof(SocialNetworkClass), nameof(SocialNetworkClass.method_13));

        [PatchPostfix]
        public static void Postfix()
        {
            // Only rebuild the invite panel when that menu is actually on screen.
            if (!FriendListInvitePlayerPanel_DravanixPartyFriends_Patch.HasOpenPanel)
            {
                return;
            }

            // The completion is handed to AsyncWorker.RunInMainTread so the panel's close and
            // reshow run on the main thread whatever thread RefreshAsync completes on.
            NativePartyInviteEligibilityCache.RefreshAsync(static () =>
            {
                Diz.Utils.AsyncWorker.RunInMainTread(FriendListInvitePlayerPanel_DravanixPartyFriends_Patch.RefreshOpenPanelForFriendListChange);
            });
        }
    }

    /// <summary>
    /// The prefix never blocks Show and uses the non-forced refresh, so reopening the Friends tab
    /// within a second of the last refresh reuses the throttle.
    /// </summary>
    public sealed class ChatInvitePlayersPanel_DravanixPartyFriendsRefresh_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
            => AccessTools.Method(typeof(ChatInvitePlayersPanel), nameof(ChatInvitePlayersPanel.Show));

        [PatchPrefix]
        public static void Prefix()
        {
            // Ask EFT's native Chat System for FriendsList immediately when the
            // Friends tab is opened. Cached friends display at once, then the
            // callback-updated SocialNetworkClass.FriendsList is applied.
            NativePartySocialRefreshBridge.RefreshFriendsList(false);
        }
    }

    /// <summary>
    /// Async void postfix: Harmony's call returns at the first await, so the refresh runs only
    /// after EFT's accept-all task completes. A faulted task rethrows at the await and is logged
    /// here, since nothing else observes it.
    /// </summary>
    public sealed class FriendRequestAcceptAll_DravanixPartyFriendsRefresh_Patch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
            => AccessTools.Method(typeof(SocialNetworkClass), nameof(SocialNetworkClass.AcceptAllFriendRequests));

        [PatchPostfix]
        public static async void Postfix(Task __result)
        {
            try
            {
                if (__result != null)
                {
                    await __result;
                }

                // Accepted entries become invite candidates as soon as EFT's
                // cache catches up. Force a refresh so the list is up to date
                // without waiting for the next regular sync.
                NativePartySocialRefreshBridge.RefreshFriendsList(true);
                // Runs immediately on the current cache, without waiting for the friends fetch;
                // the forced refresh's callback refreshes the cache again once the new friends are
                // applied.
                NativePartyInviteEligibilityCache.RefreshAsync();
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Friend-list refresh after Accept All failed: " + ex.Message, nameof(Postfix));
            }
        }
    }

    /// <summary>
    /// Sanitizes EFT's native "Invite to group" source list before EFT builds
    /// the panel's candidates from it.
    /// </summary>
    public sealed class FriendListInvitePlayerPanel_DravanixPartyFriends_Patch : ModulePatch
    {
        /// <summary>
        /// Record the last panel whose Show completed outside an in-flight fresh open. Both are
        /// reset to null and int.MinValue whenever a panel is closed or about to be replayed.
        /// </summary>
        private static FriendListInvitePlayerPanel _shownPanel;
        private static int _shownPanelInstanceId = int.MinValue;
        /// <summary>
        /// _freshOpenRefreshInFlight stays true from the moment a fresh open defers Show until its
        /// replay finishes; _freshOpenReentry is true only while this code itself invokes Show,
        /// letting that call pass the prefix.
        /// </summary>
        private static bool _freshOpenRefreshInFlight;
        private static bool _freshOpenReentry;
        /// <summary>
        /// Set when a friend-list rebuild is requested during a fresh open; the replay's finally
        /// block consumes it and runs the rebuild once.
        /// </summary>
        private static bool _friendListRefreshQueuedWhileInFlight;
        /// <summary>
        /// Copy of the last Show arguments that passed the prefix, with the sanitized list in the
        /// list slot; used as the template for rebuilds.
        /// </summary>
        private static object[] _lastSuccessfulShowArgs;

        /// <summary>
        /// Any exception while reading the Unity object is treated as a closed panel.
        /// </summary>
        internal static bool HasOpenPanel
        {
            get
            {
                try
                {
                    return _shownPanel != null
                        && _shownPanel.gameObject != null
                        && _shownPanel.gameObject.activeInHierarchy;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Party membership/state is part of the whole-list invite-eligibility
        /// contract. If the party changes while the EFT popup is open, close it
        /// rather than issuing an invite from its old candidate list.
        /// </summary>
        internal static void InvalidateOpenPanelForPartyStateChange()
        {
            // Tracking is cleared before the close, so the old panel cannot be replayed even if
            // closing fails. Clearing the stored arguments means
            // RefreshOpenPanelForFriendListChange has nothing to replay until a new Show succeeds.
            FriendListInvitePlayerPanel panel = _shownPanel;
            _shownPanel = null;
            _shownPanelInstanceId = int.MinValue;
            _lastSuccessfulShowArgs = null;
            _friendListRefreshQueuedWhileInFlight = false;

            if (panel == null)
            {
                return;
            }

            try
            {
                if (panel.gameObject != null && panel.gameObject.activeInHierarchy)
                {
                    // Close is looked up on the panel's runtime type with no parameters; the
                    // null-conditional skips the call when no such method exists.
                    AccessTools.Method(panel.GetType(), "Close", Type.EmptyTypes)?.Invoke(panel, null);
                    DravanixGlobals.LogInfo("[Dravanix Party] Closed the open Invite-to-group panel because party membership/state changed; the next open will rebuild eligible candidates.", nameof(InvalidateOpenPanelForPartyStateChange));
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Could not invalidate the open Invite-to-group panel: " + ex.Message, nameof(InvalidateOpenPanelForPartyStateChange));
            }
        }

        /// <summary>
        /// Rebuild an open Invite-to-group panel when EFT applies refreshed
        /// friends: close the panel and show it again with the last successful
        /// arguments, its friend list swapped for the current
        /// SocialNetworkClass.FriendsList.
        /// </summary>
        internal static void RefreshOpenPanelForFriendListChange()
        {
            // A rebuild during a fresh open is deferred rather than dropped: the flag makes the
            // replay's finally block call this method again once the replay is done.
            if (_freshOpenRefreshInFlight)
            {
                _friendListRefreshQueuedWhileInFlight = true;
                return;
            }

            // _freshOpenReentry also blocks this method while this code is already showing the
            // panel itself.
            if (_freshOpenReentry || !HasOpenPanel)
            {
                return;
            }

            FriendListInvitePlayerPanel panel = _shownPanel;
            // Cloned so swapping in the current list below leaves the stored template unchanged.
            object[] showArgs = _lastSuccessfulShowArgs == null ? null : (object[])_lastSuccessfulShowArgs.Clone();
            if (panel == null || showArgs == null)
            {
                return;
            }

            // When no list can be read, the stored arguments are replayed with the last sanitized
            // list as is. Only the first argument of that list type is replaced.
            GClass1628<UpdatableChatMember> currentFriendsList = NativePartySocialRefreshBridge.GetCurrentFriendsList();
            if (currentFriendsList != null)
            {
                for (int i = 0; i < showArgs.Length; i++)
                {
                    if (showArgs[i] is GClass1628<UpdatableChatMember>)
                    {
                        showArgs[i] = currentFriendsList;
                        break;
                    }
                }
            }

            try
            {
                // Tracking is cleared before Close; the postfix of the Show below records the
                // panel again.
                _shownPanel = null;
                _shownPanelInstanceId = int.MinValue;

                AccessTools.Method(panel.GetType(), "Close", Type.EmptyTypes)?.Invoke(panel, null);

                _freshOpenReentry = true;
                // Invoked reflectively with the full argument array. Because _freshOpenReentry is
                // set, the prefix skips the fresh-open and redundant-show checks but re-filters
                // the new list.
                AccessTools.Method(typeof(FriendListInvitePlayerPanel), nameof(FriendListInvitePlayerPanel.Show))
                    ?.Invoke(panel, showArgs);
                DravanixGlobals.LogInfo("[Dravanix Party] rebound the open Invite-to-group panel after EFT's friend list changed.", nameof(RefreshOpenPanelForFriendListChange));
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Could not refresh the open Invite-to-group panel after a friend-list change: " + ex.Message, nameof(RefreshOpenPanelForFriendListChange));
            }
            finally
            {
                // Reset in finally so a throwing Show cannot leave later Show calls treated as
                // replays.
                _freshOpenReentry = false;
            }
        }

        /// <summary>
        /// A successful native Show can be replayed after a state change: save
        /// the original method arguments with the sanitized candidate list in
        /// place of the original friend list.
        /// </summary>
        private static void RememberSuccessfulShowArgs(object[] args, GClass1628<UpdatableChatMember> friendsList)
        {
            // Null arguments clear the template, so no rebuild can happen until another Show
            // succeeds.
            if (args == null)
            {
                _lastSuccessfulShowArgs = null;
                return;
            }

            // Cloned so later changes to the caller's array do not alter the stored template.
            object[] snapshot = (object[])args.Clone();
            if (friendsList != null)
            {
                for (int i = 0; i < snapshot.Length; i++)
                {
                    if (snapshot[i] is GClass1628<UpdatableChatMember>)
                    {
                        snapshot[i] = friendsList;
                        break;
                    }
                }
            }

            _lastSuccessfulShowArgs = snapshot;
        }

        protected override MethodBase GetTargetMethod()
            => AccessTools.Method(typeof(FriendListInvitePlayerPanel), nameof(FriendListInvitePlayerPanel.Show));

        /// <summary>
        /// Refreshes EFT's friends before the first open, suppresses redundant
        /// shows and replaces the friend list with the eligible invite candidates.
        /// </summary>
        [PatchPrefix]
        public static bool Prefix(FriendListInvitePlayerPanel __instance, ref GClass1628<UpdatableChatMember> friendsList, object[] __args)
        {
            // Runs for every Show, including suppressed ones and replays, before any other check.
            Dravanix.Core.Networking.Party.DravanixPartyManager.EnsureCreated().Resync();

            // While a refresh for a fresh open is in flight, suppress any other
            // Show; only the explicit replay passes through.
            if (!_freshOpenReentry && _freshOpenRefreshInFlight)
            {
                // Returning false skips EFT's Show entirely; the pending replay shows the panel
                // with the refreshed list.
                return false;
            }

            // Opening Invite to group must refresh EFT's native Chat System
            // first. Otherwise its candidate list is built from cached friends. A Show on the
            // popup that is already open is no fresh open; it goes on to the redundant-show check.
            if (!_freshOpenReentry && !_freshOpenRefreshInFlight && __instance != null
                && !(HasOpenPanel && ReferenceEquals(_shownPanel, __instance)))
            {
                // A fresh open: the target panel, the incoming list and a copy of the arguments
                // are captured, a forced refresh is started whose callback replays Show, and the
                // original Show is cancelled by returning false.
                FriendListInvitePlayerPanel targetPanel = __instance;
                var fallbackFriends = friendsList;
                object[] replayArgs = __args == null ? null : (object[])__args.Clone();
                _freshOpenRefreshInFlight = true;
                NativePartySocialRefreshBridge.RefreshFriendsList(true, () =>
                {
                    Diz.Utils.AsyncWorker.RunInMainTread(() =>
                    {
                        try
                        {
                            // Falls back to the list EFT originally passed in when the refreshed
                            // one cannot be read.
                            var refreshed = NativePartySocialRefreshBridge.GetCurrentFriendsList() ?? fallbackFriends;
                            if (replayArgs != null)
                            {
                                for (int i = 0; i < replayArgs.Length; i++)
                                {
                                    if (replayArgs[i] is GClass1628<UpdatableChatMember>)
                                    {
                                        replayArgs[i] = refreshed;
                                        break;
                                    }
                                }
                            }

                            // An active panel is closed first and tracking is cleared, so the
                            // replay starts from a closed panel with no recorded instance.
                            if (targetPanel.gameObject != null && targetPanel.gameObject.activeInHierarchy)
                            {
                                AccessTools.Method(targetPanel.GetType(), "Close", Type.EmptyTypes)?.Invoke(targetPanel, null);
                            }

                            _shownPanel = null;
                            _shownPanelInstanceId = int.MinValue;
                            _freshOpenReentry = true;
                            AccessTools.Method(typeof(FriendListInvitePlayerPanel), nameof(FriendListInvitePlayerPanel.Show))
                                ?.Invoke(targetPanel, replayArgs);
                        }
                        catch (Exception ex)
                        {
                            DravanixGlobals.LogWarning("[Dravanix Party] Fresh Invite-to-group replay failed open: " + ex.Message, nameof(Prefix));
                        }
                        finally
                        {
                            // Both flags are cleared even if the replay throws, so later Shows are
                            // not held by the in-flight check. A rebuild requested during the wait
                            // then runs once.
                            _freshOpenReentry = false;
                            _freshOpenRefreshInFlight = false;

                            if (_friendListRefreshQueuedWhileInFlight)
                            {
                                _friendListRefreshQueuedWhileInFlight = false;
                                RefreshOpenPanelForFriendListChange();
                            }
                        }
                    });
                });
                return false;
            }

            // Suppress a redundant native Show when the same popup is already visible.
            if (!_freshOpenReentry && __instance != null)
            {
                try
                {
                    // Compared by Unity instance ID with the panel the postfix recorded; an
                    // inactive object with the same ID is shown normally.
                    var instanceId = __instance.GetInstanceID();
                    if (_shownPanelInstanceId == instanceId
                        && __instance.gameObject != null
                        && __instance.gameObject.activeInHierarchy)
                    {
                        DravanixGlobals.LogInfo("[Dravanix Party] Suppressed redundant Invite-to-group Show while the native popup is already open.", nameof(Prefix));
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Could not evaluate native invite-popup open state: " + ex.Message, nameof(Prefix));
                }
            }

            // Started without waiting; the filter below uses whatever snapshot the eligibility
            // cache holds at this moment.
            NativePartyInviteEligibilityCache.RefreshAsync();

            // Returning true lets EFT's Show run with the original argument. Neither this early
            // return nor the two below record a replay template.
            if (friendsList == null)
            {
                DravanixGlobals.LogInfo("[Dravanix Party] Native Invite-to-group list is empty/null; nothing to sanitize.", nameof(Prefix));
                return true;
            }

            // The counters only feed the summary log. Duplicates are detected by the keys from
            // GetStableMemberKey, compared ordinally.
            var filtered = new List<UpdatableChatMember>();
            var duplicateKeys = new HashSet<string>(StringComparer.Ordinal);
            int sourceCount = 0;
            int nonPlayers = 0;
            int offline = 0;
            int partyMembers = 0;
            int duplicates = 0;
            int invalid = 0;

            try
            {
                IEnumerable enumerable = friendsList as IEnumerable;
                if (enumerable == null)
                {
                    DravanixGlobals.LogWarning($"[Dravanix Party] Native Invite-to-group friendsList is not enumerable: {friendsList.GetType().FullName}", nameof(Prefix));
                    return true;
                }

                // Each entry is checked in this order: not an UpdatableChatMember, rejected by the
                // eligibility cache, party member, no key, repeated key. A rejected entry counts
                // once, in the first counter that matches.
                foreach (object item in enumerable)
                {
                    sourceCount++;

                    if (item is not UpdatableChatMember member)
                    {
                        invalid++;
                        continue;
                    }

                    // With no eligibility snapshot this check is skipped and every member passes
                    // this step.
                    if (NativePartyInviteEligibilityCache.HasSnapshot
                        && !NativePartyInviteEligibilityCache.IsEligibleAccount(member.AccountId))
                    {
                        nonPlayers++;
                        continue;
                    }

                    string displayName = member.Info?.Nickname;
                    // Offline members are counted but not removed, which is why the summary
                    // reports them as offlineVisible.
                    if (Dravanix.Core.Networking.Party.DravanixOnlinePresenceCache.HasSnapshot
                        && !Dravanix.Core.Networking.Party.DravanixOnlinePresenceCache.IsOnline(member.AccountId, displayName))
                    {
                        offline++;
                    }

                    // Receives both the account ID and Id of the entry; a match drops it from the
                    // candidates.
                    if (Dravanix.Core.Networking.Party.DravanixPartyManager.EnsureCreated().IsMemberByNativeId(member.AccountId, member.Id))
                    {
                        partyMembers++;
                        continue;
                    }

                    string key = GetStableMemberKey(member);
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        invalid++;
                        continue;
                    }

                    // Example: two entries with AccountId 42 both map to aid:42; the first is kept
                    // and the second counts as a duplicate.
                    if (!duplicateKeys.Add(key))
                    {
                        duplicates++;
                        continue;
                    }

                    filtered.Add(member);
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Native Invite-to-group friend collection enumeration failed: " + ex.Message, nameof(Prefix));
                return true;
            }

            // Uses the incoming list's runtime type so EFT receives the same concrete collection
            // type it passed in.
            Type listType = friendsList.GetType();
            var nativeList = CreateNativeList(listType, filtered);
            if (nativeList != null)
            {
                // Assigning the ref parameter hands the filtered list to EFT's Show.
                friendsList = nativeList;
                // Harmony writes __args back over the arguments after the prefix, so the list goes there too.
                __args[Array.FindIndex(__args, arg => arg is GClass1628<UpdatableChatMember>)] = nativeList;
            }
            else
            {
                // In this case Show runs with the unfiltered list, and the template below is
                // recorded with that original list.
                DravanixGlobals.LogWarning($"[Dravanix Party] Could not create a fresh native invite list of runtime type {listType.FullName}; original list left untouched.", nameof(Prefix));
            }

            // presenceSnapshot reports -1 when the presence cache has no snapshot, so that case is
            // distinguishable from an empty snapshot.
            DravanixGlobals.LogInfo(
                $"[Dravanix Party] Native Invite-to-group list sanitized by ref: source={sourceCount}, " +
                $"eligible={filtered.Count}, nonPlayers={nonPlayers}, offlineVisible={offline}, " +
                $"partyMembers={partyMembers}, duplicates={duplicates}, invalid={invalid}, " +
                $"presenceSnapshot={(Dravanix.Core.Networking.Party.DravanixOnlinePresenceCache.HasSnapshot ? Dravanix.Core.Networking.Party.DravanixOnlinePresenceCache.Count : -1)}, " +
                $"runtime={listType.FullName}.", nameof(Prefix));

            // Store the args of this invocation with the sanitized list so the
            // panel can be replayed later.
            RememberSuccessfulShowArgs(__args, friendsList);

            // At most the first ten candidates are logged, keeping the log short for large friend
            // lists.
            int logged = 0;

            foreach (UpdatableChatMember eligible in filtered)
            {
                if (logged >= 10)
                {
                    break;
                }

                string eligibleName = eligible.Info?.Nickname ?? "<unknown>";
                DravanixGlobals.LogInfo($"[Dravanix Party] Native invite candidate: {eligibleName} | AID={eligible.AccountId} | ProfileId={eligible.Id}", nameof(Prefix));
                logged++;
            }

            // True lets EFT's Show run, now with the replaced list.
            return true;
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix returned false. The fresh-open branch sets
        /// the in-flight flag before returning, so the check below skips recording for it, while
        /// replays and redundant-show suppressions are recorded.
        /// </summary>
        [PatchPostfix]
        public static void Postfix(FriendListInvitePlayerPanel __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // While a fresh-open refresh is in flight, leave the tracking fields
            // alone; the replayed Show records the panel.
            if (_freshOpenRefreshInFlight && !_freshOpenReentry)
            {
                return;
            }

            try
            {
                // If reading the Unity object throws, the exception is ignored and the previous
                // tracking stays in place.
                _shownPanelInstanceId = __instance.GetInstanceID();
                _shownPanel = __instance;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a new collection of the given runtime type holding the filtered members, or
        /// returns null. Strings are rejected up front.
        /// </summary>
        private static GClass1628<UpdatableChatMember> CreateNativeList(Type runtimeType, List<UpdatableChatMember> filtered)
        {
            if (runtimeType == null || runtimeType == typeof(string))
            {
                return null;
            }

            // Preferred path: use the native collection's enumerable constructor, where exposed.
            try
            {
                // Takes the first one-parameter constructor, public or not, that accepts a
                // List<UpdatableChatMember>. An exception here falls through to the Add path
                // instead of failing.
                foreach (ConstructorInfo ctor in runtimeType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ParameterInfo[] parameters = ctor.GetParameters();
                    if (parameters.Length != 1 || !parameters[0].ParameterType.IsAssignableFrom(filtered.GetType()))
                    {
                        continue;
                    }

                    if (ctor.Invoke(new object[] { filtered }) is GClass1628<UpdatableChatMember> soloCollaboratorsList)
                    {
                        return soloCollaboratorsList;
                    }
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Native invite-list enumerable constructor failed: " + ex.Message, nameof(CreateNativeList));
            }

            // Fallback: List-like construction/add path.
            try
            {
                // Needs a constructor with no parameters. Each filtered member is then added in
                // order with the Add method found below.
                object instance = Activator.CreateInstance(runtimeType, nonPublic: true);
                if (instance is not GClass1628<UpdatableChatMember> soloCollaboratorsList)
                {
                    return null;
                }

                MethodInfo addMethod = FindCompatibleAddMethod(runtimeType);
                if (addMethod == null)
                {
                    return null;
                }

                foreach (UpdatableChatMember item in filtered)
                {
                    addMethod.Invoke(instance, new object[] { item });
                }

                return soloCollaboratorsList;
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Native invite-list parameterless construction failed: " + ex.Message, nameof(CreateNativeList));
                return null;
            }
        }

        /// <summary>
        /// Returns the first instance method named Add with one parameter that takes an
        /// UpdatableChatMember or an object. Which overload wins depends on reflection order.
        /// </summary>
        private static MethodInfo FindCompatibleAddMethod(Type listType)
        {
            foreach (MethodInfo method in listType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!string.Equals(method.Name, "Add", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1
                    && (parameters[0].ParameterType.IsAssignableFrom(typeof(UpdatableChatMember))
                        || parameters[0].ParameterType == typeof(object)))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers the account ID, treating "0" like a missing one, then falls back to Id. An empty
        /// result makes the caller count the entry as invalid. Example: AccountId "0" with Id "p1"
        /// gives id:p1.
        /// </summary>
        private static string GetStableMemberKey(UpdatableChatMember member)
        {
            if (!string.IsNullOrWhiteSpace(member.AccountId) && member.AccountId != "0")
            {
                return "aid:" + member.AccountId;
            }

            if (!string.IsNullOrWhiteSpace(member.Id))
            {
                return "id:" + member.Id;
            }

            return string.Empty;
        }
    }
}
