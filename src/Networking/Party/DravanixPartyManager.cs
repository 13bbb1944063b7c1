/*
 * Keeps a client-side cache of the local player's party, the unanswered invites and the last
 * status message, all guarded by one lock. User actions go through RunAction, which sends a
 * request on a background task, stores the returned party snapshot, queues that snapshot to three
 * presentation bridges and then runs the caller's success or failure callback. Server
 * notifications arrive through the Handle methods, which replace or clear the cached party and
 * invites and queue the same bridge refreshes. Resync rebuilds the whole cache from a full state
 * request. Leader-only actions are checked locally before any request is sent, and failures are
 * logged and shown as a warning toast unless running headless.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EFT;
using EFT.Communications;
using Diz.Utils;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using Dravanix.Core.Networking.Http;
using Dravanix.Core.Networking.Models.Headless;
using Dravanix.Core.Networking.Models.Party;
using Dravanix.Core.Networking.Websocket.Notifications;
using Dravanix.Core.UI.Patches.MainMenuUI;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using UnityEngine;
using SPT.Common.Http;

namespace Dravanix.Core.Networking.Party
{
    /// <summary>
    /// Client-side persistent-party mirror.
    /// The dedicated server remains authoritative; this object only caches its latest snapshot.
    /// </summary>
    internal sealed class DravanixPartyManager
    {
        /// <summary>
        /// Every write to the three fields below happens inside this lock, and the public getters
        /// read them under it, so a reader gets a whole snapshot reference rather than a
        /// half-updated one.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Latest party snapshot from the server, or null when the local player is not in a party.
        /// CurrentParty returns this same object, so in-place changes such as CommitLocalRaidLaunch
        /// are seen by anyone holding it.
        /// </summary>
        private DravanixPartySnapshot _currentParty;
        /// <summary>
        /// Invites received but not yet answered. HandleInviteReceived keeps at most one entry per
        /// party id by replacing an existing one in place.
        /// </summary>
        private List<DravanixPartyInviteSnapshot> _pendingInvites = [];
        private string _lastStatusMessage = string.Empty;

        /// <summary>
        /// Set only by EnsureCreated, so Exists stays false until that has been called once.
        /// </summary>
        public static DravanixPartyManager Instance { get; private set; }
        public static bool Exists => Instance != null;

        private DravanixPartyManager()
        {
            DravanixGlobals.LogInfo("[Dravanix Party] Phase 1 persistent-party manager initialized. Party size is not capped.");
        }

        public static DravanixPartyManager EnsureCreated()
        {
            Instance ??= new DravanixPartyManager();
            return Instance;
        }

        /// <summary>
        /// Every local-membership and leader check below compares against this session id with
        /// ordinal comparison.
        /// </summary>
        public string LocalSessionId => RequestHandler.SessionId;
        public DravanixPartySnapshot CurrentParty { get { lock (_sync) return _currentParty; } }
        /// <summary>
        /// Returns a fresh array so callers can enumerate it while notification handlers add to or
        /// clear the underlying list.
        /// </summary>
        public DravanixPartyInviteSnapshot[] PendingInvites { get { lock (_sync) return _pendingInvites.ToArray(); } }
        public string LastStatusMessage { get { lock (_sync) return _lastStatusMessage; } }
        /// <summary>
        /// False when there is no cached party, because the property pattern fails on null.
        /// </summary>
        public bool IsLocalLeader => CurrentParty is { } party && string.Equals(party.LeaderSessionId, LocalSessionId, StringComparison.Ordinal);
        /// <summary>
        /// Null when there is no party, the member list is null, or the local session is not
        /// listed.
        /// </summary>
        public DravanixPartyMemberSnapshot LocalMember => CurrentParty?.Members?.FirstOrDefault(member => string.Equals(member.SessionId, LocalSessionId, StringComparison.Ordinal));
        public bool IsLocalReady => LocalMember?.IsReady == true;
        public bool HasActiveRaidPreparation => CurrentParty?.RaidPreparation != null;

        /// <summary>
        /// Matches on SessionId only; a null or empty id, or having no cached party, gives false.
        /// </summary>
        public bool IsMember(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return false;
            }

            return CurrentParty?.Members?.Any(member => string.Equals(member.SessionId, sessionId, StringComparison.Ordinal)) == true;
        }

        /// <summary>
        /// An account id matches either AccountId or SessionId, and a profile id matches either
        /// ProfileId or SessionId, so native EFT ids and session ids are interchangeable here. A
        /// blank id is skipped, so with both blank the result is false; for example accountId null
        /// and profileId "p" matches a member whose ProfileId is "p".
        /// </summary>
        public bool IsMemberByNativeId(string accountId, string profileId = null)
        {
            return CurrentParty?.Members?.Any(member =>
                (!string.IsNullOrWhiteSpace(accountId) && (string.Equals(member.AccountId, accountId, StringComparison.Ordinal) || string.Equals(member.SessionId, accountId, StringComparison.Ordinal)))
                || (!string.IsNullOrWhiteSpace(profileId) && (string.Equals(member.ProfileId, profileId, StringComparison.Ordinal) || string.Equals(member.SessionId, profileId, StringComparison.Ordinal)))) == true;
        }

        /// <summary>
        /// Tries the id against SessionId, AccountId and ProfileId of each member and returns the
        /// first member in list order that matches any of them, or null.
        /// </summary>
        public DravanixPartyMemberSnapshot FindMemberByNativeId(string nativeId)
        {
            if (string.IsNullOrWhiteSpace(nativeId))
            {
                return null;
            }

            return CurrentParty?.Members?.FirstOrDefault(member =>
                string.Equals(member.SessionId, nativeId, StringComparison.Ordinal)
                || string.Equals(member.AccountId, nativeId, StringComparison.Ordinal)
                || string.Equals(member.ProfileId, nativeId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Rejects blank ids, the local player and anyone already in the cached party. With no
        /// cached party any player may invite; inside a party only the leader may.
        /// </summary>
        public bool CanInvite(string targetSessionId)
        {
            if (string.IsNullOrWhiteSpace(targetSessionId)
                || string.Equals(targetSessionId, LocalSessionId, StringComparison.Ordinal)
                || IsMember(targetSessionId))
            {
                return false;
            }

            return CurrentParty == null || IsLocalLeader;
        }

        /// <summary>
        /// Fire-and-forget: returns before the request finishes. On failure only the status is set,
        /// with no toast, and the cache keeps its previous contents.
        /// </summary>
        public void Resync()
        {
            Task.Run(() =>
            {
                try
                {
                    // Resync replaces the whole cache from the server, including clearing the
                    // party when the state or party is null. The cache keeps its own copy of the
                    // invites, since the server's list is walked below outside the lock.
                    PartyStateResponse state = DravanixRequestHandler.GetPartyState();
                    lock (_sync)
                    {
                        _currentParty = state?.Party;
                        _pendingInvites = state?.PendingInvites?.ToList() ?? [];
                        _lastStatusMessage = _currentParty == null
                            ? "Party state synchronized."
                            : BuildPartyStatus("Party synchronized", _currentParty);
                    }

                    DravanixGlobals.LogInfo("[Dravanix Party] " + _lastStatusMessage);
                    NativePartyPresentationBridge.QueuePartyRefresh(state?.Party);
                    PartyReadyUpBridge.QueuePartyState(state?.Party);
                    PartyReadyPortraitBridge.QueuePartyState(state?.Party);
                    // Each invite from the server is queued to the native presentation as a
                    // fallback, so invites received while the client was out of sync can still be
                    // shown.
                    if (state?.PendingInvites != null)
                    {
                        foreach (DravanixPartyInviteSnapshot invite in state.PendingInvites)
                        {
                            NativePartyPresentationBridge.QueuePendingInviteFallback(invite);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SetStatus($"Party state synchronization failed: {ex.Message}", true);
                }
            });
        }

        /// <summary>
        /// Uses RunAction's defaults: a returned party replaces the cache and a null party leaves
        /// the cache as it was.
        /// </summary>
        public void CreateParty()
        {
            RunAction("create party", DravanixRequestHandler.CreateParty);
        }

        /// <summary>
        /// The local check runs first; when it fails the player sees a toast and no request is
        /// sent.
        /// </summary>
        public void Invite(string targetSessionId)
        {
            if (!CanInvite(targetSessionId))
            {
                ReportUserActionFailure("Cannot invite that player from the current party state.");
                return;
            }

            RunAction("invite player", () => DravanixRequestHandler.InviteToParty(targetSessionId));
        }

        /// <summary>
        /// No CanInvite check is made here; only a blank account id is rejected locally and the
        /// server decides the rest. The native callback is typed as Delegate because its signature
        /// is not fixed, so it is inspected before being called.
        /// </summary>
        public void InviteByAccountId(string targetAccountId, Delegate nativeSuccessCallback = null)
        {
            if (string.IsNullOrWhiteSpace(targetAccountId))
            {
                ReportUserActionFailure("Cannot invite that friend: EFT supplied an empty account ID.");
                return;
            }

            RunAction("invite friend from native group panel", () => DravanixRequestHandler.InviteToPartyByAccountId(targetAccountId), successCallback: () =>
            {
                if (nativeSuccessCallback == null)
                {
                    return;
                }

                // RunAction runs success callbacks on its background task, so the native callback
                // is marshalled to the Unity main thread.
                AsyncWorker.RunInMainTread(() =>
                {
                    try
                    {
                        // A callback with no parameters is invoked bare, one taking a single
                        // string receives the target account id, and any other shape is only
                        // logged.
                        ParameterInfo[] parameters = nativeSuccessCallback.GetType().GetMethod("Invoke")?.GetParameters();
                        if (parameters != null && parameters.Length == 0)
                        {
                            nativeSuccessCallback.DynamicInvoke();
                        }
                        else if (parameters != null && parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                        {
                            nativeSuccessCallback.DynamicInvoke(targetAccountId);
                        }
                        else
                        {
                            DravanixGlobals.LogWarning($"[Dravanix Party] Native invite success callback had an unsupported signature: {nativeSuccessCallback.GetType().FullName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the native callback are logged and swallowed, so the
                        // already-successful invite is not reported as failed.
                        DravanixGlobals.LogWarning($"[Dravanix Party] Native invite callback failed open: {ex.Message}");
                    }
                });
            });
        }

        /// <summary>
        /// RunAction stores the response party before calling the success callback, so the accepted
        /// event carries the post-accept snapshot when the server returned one. All pending invites
        /// are dropped locally, not just the accepted one.
        /// </summary>
        public void AcceptInvite(string partyId, Action onSuccess = null, Action<string> onFailure = null)
        {
            RunAction("accept party invite", () => DravanixRequestHandler.AcceptPartyInvite(partyId), successCallback: () =>
            {
                ClearPendingInvites();
                DravanixEventDispatcher.DispatchEvent(new DravanixPartyInviteAcceptedEvent(CurrentParty));
                onSuccess?.Invoke();
            }, failureCallback: onFailure);
        }

        /// <summary>
        /// Only the declined party's invite is removed, and only after the server confirms; on
        /// failure it stays pending.
        /// </summary>
        public void DeclineInvite(string partyId, Action onSuccess = null, Action<string> onFailure = null)
        {
            RunAction("decline party invite", () => DravanixRequestHandler.DeclinePartyInvite(partyId), successCallback: () =>
            {
                RemovePendingInvite(partyId);
                DravanixEventDispatcher.DispatchEvent(new DravanixPartyInviteDeclinedEvent(partyId));
                onSuccess?.Invoke();
            }, failureCallback: onFailure);
        }

        /// <summary>
        /// The party id is read before the request because clearPartyOnNull clears the cache when
        /// the response has no party, after which the left event would otherwise carry no id.
        /// </summary>
        public void LeaveParty(Action onSuccess = null, Action<string> onFailure = null)
        {
            string partyId = CurrentParty?.PartyId;
            RunAction("leave party", DravanixRequestHandler.LeaveParty, clearPartyOnNull: true, () =>
            {
                DravanixEventDispatcher.DispatchEvent(new DravanixPartyLeftEvent(partyId));
                onSuccess?.Invoke();
            }, onFailure);
        }

        /// <summary>
        /// No local leader check is made and no mod event is dispatched here; the server decides
        /// and a null response party clears the cache.
        /// </summary>
        public void DisbandParty(Action onSuccess = null, Action<string> onFailure = null)
        {
            RunAction("disband party", DravanixRequestHandler.DisbandParty, clearPartyOnNull: true, onSuccess, onFailure);
        }

        /// <summary>
        /// The target is not checked against the cached member list. The same message goes to the
        /// toast and to onFailure.
        /// </summary>
        public void KickMember(string targetSessionId, Action onSuccess = null, Action<string> onFailure = null)
        {
            if (!IsLocalLeader || string.IsNullOrWhiteSpace(targetSessionId))
            {
                ReportUserActionFailure("Only the party leader can remove a valid member.");
                onFailure?.Invoke("Only the party leader can remove a valid member.");
                return;
            }

            RunAction("remove party member", () => DravanixRequestHandler.KickPartyMember(targetSessionId), false, onSuccess, onFailure);
        }

        public void TransferLeadership(string targetSessionId, Action onSuccess = null, Action<string> onFailure = null)
        {
            if (!IsLocalLeader || string.IsNullOrWhiteSpace(targetSessionId))
            {
                ReportUserActionFailure("Only the party leader can transfer leadership to a valid member.");
                onFailure?.Invoke("Only the party leader can transfer leadership to a valid member.");
                return;
            }

            RunAction("transfer party leadership", () => DravanixRequestHandler.TransferPartyLeadership(targetSessionId), false, onSuccess, onFailure);
        }

        /// <summary>
        /// Rejects when the local player is not leader (which includes having no party), when the
        /// cached member count is below two, or when the settings are null.
        /// </summary>
        public void BeginRaidPreparation(RaidSettings raidSettings, Action onSuccess = null, Action<string> onFailure = null)
        {
            if (!IsLocalLeader || CurrentParty?.Members?.Count < 2 || raidSettings == null)
            {
                ReportUserActionFailure("A two-or-more-player party leader is required to begin ready-up.");
                onFailure?.Invoke("A two-or-more-player party leader is required to begin ready-up.");
                return;
            }

            // Two location ids are sent: LocationId and the selected location's _Id, and a blank
            // _Id is rejected. Side and date-time are sent as their ToString text.
            string headlessLocationId = raidSettings.SelectedLocation?._Id;
            if (string.IsNullOrWhiteSpace(headlessLocationId))
            {
                ReportUserActionFailure("The selected raid location did not expose its dedicated-server location key.");
                onFailure?.Invoke("The selected raid location did not expose its dedicated-server location key.");
                return;
            }

            RunAction(
                "begin party raid preparation",
                () => DravanixRequestHandler.BeginPartyRaidPreparation(
                    raidSettings.LocationId,
                    headlessLocationId,
                    raidSettings.Side.ToString(),
                    raidSettings.SelectedDateTime.ToString()),
                false,
                onSuccess,
                onFailure);
        }

        /// <summary>
        /// Requires an active raid preparation in the cache.
        /// </summary>
        public void SetReady(bool ready, Action onSuccess = null, Action<string> onFailure = null)
        {
            if (CurrentParty?.RaidPreparation == null)
            {
                ReportUserActionFailure("The party is not currently preparing a raid.");
                onFailure?.Invoke("The party is not currently preparing a raid.");
                return;
            }

            // The portrait is built on the calling thread before the background request starts;
            // marking not ready sends a null portrait.
            string visualRepresentation = ready
                ? PartyReadyPortraitBridge.BuildCurrentVisualRepresentation()
                : null;

            RunAction(
                ready ? "mark ready" : "mark not ready",
                () => DravanixRequestHandler.SetPartyReady(ready, visualRepresentation, null),
                false,
                onSuccess,
                onFailure);
        }

        /// <summary>
        /// Unlike the other actions, a missing preparation or blank portrait returns silently, with
        /// no toast and no onFailure.
        /// </summary>
        public void UpdateReadyPortrait(string readyPortrait, Action onSuccess = null, Action<string> onFailure = null)
        {
            if (CurrentParty?.RaidPreparation == null || string.IsNullOrWhiteSpace(readyPortrait))
            {
                return;
            }

            RunAction(
                "publish ready portrait",
                () => DravanixRequestHandler.UpdatePartyReadyPortrait(readyPortrait),
                false,
                onSuccess,
                onFailure);
        }

        /// <summary>
        /// The revision must equal the cached preparation revision, so a caller holding revision 3
        /// while the cache is at 4 is rejected locally, and so is any call when no preparation is
        /// cached.
        /// </summary>
        public void BeginPartyRaidLaunch(int revision, StartHeadlessRequest request, Action onSuccess = null, Action<string> onFailure = null)
        {
            if (!IsLocalLeader || CurrentParty?.RaidPreparation?.Revision != revision)
            {
                ReportUserActionFailure("Only the current party leader can start this raid preparation.");
                onFailure?.Invoke("Only the current party leader can start this raid preparation.");
                return;
            }

            RunAction(
                "start party raid",
                () => DravanixRequestHandler.BeginPartyRaidLaunch(revision, request),
                false,
                onSuccess,
                onFailure);
        }

        /// <summary>
        /// Checks only leadership and a non-blank match id; the match id is not compared with
        /// cached state.
        /// </summary>
        public void ConfirmPartyRaidLaunchReady(string matchId, Action onSuccess = null, Action<string> onFailure = null)
        {
            if (!IsLocalLeader || string.IsNullOrWhiteSpace(matchId))
            {
                ReportUserActionFailure("Only the current party leader can complete the party raid launch.");
                onFailure?.Invoke("Only the current party leader can complete the party raid launch.");
                return;
            }

            RunAction(
                "complete party raid launch",
                () => DravanixRequestHandler.ConfirmPartyRaidLaunchReady(matchId),
                false,
                onSuccess,
                onFailure);
        }

        public void CancelRaidPreparation(Action onSuccess = null, Action<string> onFailure = null)
        {
            if (!IsLocalLeader)
            {
                ReportUserActionFailure("Only the party leader can cancel raid preparation.");
                onFailure?.Invoke("Only the party leader can cancel raid preparation.");
                return;
            }

            RunAction(
                "cancel party raid preparation",
                DravanixRequestHandler.CancelPartyRaidPreparation,
                false,
                onSuccess,
                onFailure);
        }

        /// <summary>
        /// A notification without an invite is ignored. An invite for a party already pending
        /// replaces the old entry at the same position; otherwise it is appended.
        /// </summary>
        public void HandleInviteReceived(PartyInviteReceivedNotification notification)
        {
            if (notification?.Invite == null)
            {
                return;
            }

            lock (_sync)
            {
                int existingIndex = _pendingInvites.FindIndex(invite => string.Equals(invite.PartyId, notification.Invite.PartyId, StringComparison.Ordinal));
                if (existingIndex >= 0)
                {
                    _pendingInvites[existingIndex] = notification.Invite;
                }
                else
                {
                    _pendingInvites.Add(notification.Invite);
                }

                _lastStatusMessage = $"Party invite received from {notification.Invite.InviterNickname}.";
            }

            DravanixGlobals.LogInfo("[Dravanix Party] " + _lastStatusMessage);
            // Presentation and mod event run after the lock is released, so their handlers can
            // read this manager without contention on _sync.
            NativePartyPresentationBridge.QueueIncomingInvite(notification);
            DravanixEventDispatcher.DispatchEvent(new DravanixPartyInviteReceivedEvent(notification.Invite));
        }

        /// <summary>
        /// Ignored unless the local session appears in the new member list, so a state change for a
        /// party the player has left cannot restore it to the cache. Being confirmed as a member
        /// clears every pending invite.
        /// </summary>
        public void HandleStateChanged(PartyStateChangedNotification notification)
        {
            if (notification?.Party == null
                || notification.Party.Members?.Any(member => string.Equals(member.SessionId, LocalSessionId, StringComparison.Ordinal)) != true)
            {
                return;
            }

            lock (_sync)
            {
                _currentParty = notification.Party;
                _pendingInvites.Clear();
                _lastStatusMessage = BuildPartyStatus("Party updated", _currentParty);
            }

            DravanixGlobals.LogInfo("[Dravanix Party] " + _lastStatusMessage);
            NativePartyPresentationBridge.QueuePartyRefresh(notification.Party);
            PartyReadyUpBridge.QueuePartyState(notification.Party);
            PartyReadyPortraitBridge.QueuePartyState(notification.Party);
            DravanixEventDispatcher.DispatchEvent(new DravanixPartyUpdatedEvent(notification.Party));
        }

        /// <summary>
        /// Needs both a preparation and local membership. The ready-up bridge is given
        /// QueueRaidPreparationStarted rather than a plain state update, and no mod event is
        /// dispatched.
        /// </summary>
        public void HandleRaidPreparationStarted(
            PartyRaidPreparationStartedNotification notification)
        {
            if (notification?.Party?.RaidPreparation == null)
            {
                return;
            }

            if (notification.Party.Members?.Any(member =>
                string.Equals(member.SessionId, LocalSessionId, StringComparison.Ordinal)) != true)
            {
                return;
            }

            lock (_sync)
            {
                _currentParty = notification.Party;
                _pendingInvites.Clear();
                _lastStatusMessage =
                    $"Party ready-up revision {notification.Party.RaidPreparation.Revision} " +
                    "received.";
            }

            DravanixGlobals.LogInfo(
                "[Dravanix Party] Phase 3A follower received dedicated ready-up revision " +
                $"{notification.Party.RaidPreparation.Revision}: " +
                $"{notification.Party.RaidPreparation.LocationId} / " +
                $"{notification.Party.RaidPreparation.Time} / " +
                $"{notification.Party.RaidPreparation.Side}.");

            NativePartyPresentationBridge.QueuePartyRefresh(notification.Party);
            PartyReadyUpBridge.QueueRaidPreparationStarted(
                notification.Party);
            PartyReadyPortraitBridge.QueuePartyState(notification.Party);
        }

        /// <summary>
        /// Only records and logs the decline as an informational status; the cache is not touched.
        /// </summary>
        public void HandleInviteDeclined(PartyInviteDeclinedNotification notification)
        {
            if (notification == null)
            {
                return;
            }

            SetStatus($"{notification.DeclinerNickname} declined the party invite.", false);
        }

        public void HandleDisbanded(PartyDisbandedNotification notification)
        {
            if (notification == null)
            {
                return;
            }

            DravanixPartySnapshot party;
            lock (_sync)
            {
                // The cached party is cleared only when the disbanded id matches, so a
                // notification about another party's invite does not drop the current party, and
                // the screens are told the party that remains.
                if (_currentParty != null && string.Equals(_currentParty.PartyId, notification.PartyId, StringComparison.Ordinal))
                {
                    _currentParty = null;
                }

                // Captured inside the lock so all three bridges below receive the same value,
                // which is null when the disbanded party was the cached one.
                party = _currentParty;

                // Invites from the disbanded party are dropped whether or not it was the cached
                // party.
                _pendingInvites.RemoveAll(invite => string.Equals(invite.PartyId, notification.PartyId, StringComparison.Ordinal));
                // The server's reason becomes the status when it is non-blank.
                _lastStatusMessage = string.IsNullOrWhiteSpace(notification.Reason) ? "Party disbanded." : notification.Reason;
            }

            DravanixGlobals.LogInfo("[Dravanix Party] " + _lastStatusMessage);
            NativePartyPresentationBridge.QueuePartyRefresh(party);
            PartyReadyUpBridge.QueuePartyState(party);
            PartyReadyPortraitBridge.QueuePartyState(party);
            DravanixEventDispatcher.DispatchEvent(new DravanixPartyDisbandedEvent(notification.PartyId));
        }

        /// <summary>
        /// Local-only: no request is sent and no bridge is refreshed. It acts only when the cached
        /// preparation revision matches, then clears the preparation and every member's ready flag
        /// and portrait in place on the cached snapshot.
        /// </summary>
        public void CommitLocalRaidLaunch(int revision)
        {
            lock (_sync)
            {
                if (_currentParty?.RaidPreparation == null
                    || _currentParty.RaidPreparation.Revision != revision)
                {
                    return;
                }

                _currentParty.RaidPreparation = null;
                if (_currentParty.Members != null)
                {
                    foreach (DravanixPartyMemberSnapshot member in _currentParty.Members)
                    {
                        member.IsReady = false;
                        member.ReadyPortrait = string.Empty;
                    }
                }

                _lastStatusMessage = "Party raid launch committed; ready-up state cleared for the next raid.";
            }
        }

        /// <summary>
        /// Every action follows this path on a background task. Three failure cases exist, a null
        /// response, Success false and an exception, and each sets a warning status, shows a toast
        /// and passes a message to failureCallback. Both callbacks therefore run off the main
        /// thread.
        /// </summary>
        private void RunAction(
            string actionName,
            Func<PartyActionResponse> request,
            bool clearPartyOnNull = false,
            Action successCallback = null,
            Action<string> failureCallback = null)
        {
            Task.Run(() =>
            {
                try
                {
                    PartyActionResponse response = request();
                    if (response == null)
                    {
                        string emptyMessage = $"Could not {actionName}: empty server response.";
                        SetStatus(emptyMessage, true);
                        ShowNativeWarningToast(emptyMessage);
                        failureCallback?.Invoke(emptyMessage);
                        return;
                    }

                    if (!response.Success)
                    {
                        // The toast and callback get the server error or a generic line, while the
                        // status always has the action prefix; with a null error the player sees
                        // "Could not invite player." and the log reads "Could not invite player:
                        // unknown error".
                        string failure = string.IsNullOrWhiteSpace(response.Error) ? $"Could not {actionName}." : response.Error;
                        string statusMessage = $"Could not {actionName}: {response.Error ?? "unknown error"}";
                        SetStatus(statusMessage, true);
                        ShowNativeWarningToast(failure);
                        failureCallback?.Invoke(failure);
                        return;
                    }

                    lock (_sync)
                    {
                        // A returned party always replaces the cache; a null party clears it only
                        // when clearPartyOnNull is set and otherwise keeps the current party.
                        if (response.Party != null)
                        {
                            _currentParty = response.Party;
                        }
                        else if (clearPartyOnNull)
                        {
                            _currentParty = null;
                        }

                        _lastStatusMessage = response.Party == null
                            ? $"Party action completed: {actionName}."
                            : BuildPartyStatus($"Party action completed: {actionName}", response.Party);
                    }

                    // Bridges get the response party, or null when clearing, or else the existing
                    // cache, so a success without a party still refreshes screens with what is
                    // cached.
                    DravanixPartySnapshot nativeParty = response.Party ?? (clearPartyOnNull ? null : CurrentParty);
                    NativePartyPresentationBridge.QueuePartyRefresh(nativeParty);
                    PartyReadyUpBridge.QueuePartyState(nativeParty);
                    PartyReadyPortraitBridge.QueuePartyState(nativeParty);
                    // The success callback runs after the cache and bridges are updated; an
                    // exception it throws falls into the catch below and is reported as a failure,
                    // including a call to failureCallback.
                    successCallback?.Invoke();

                    DravanixGlobals.LogInfo("[Dravanix Party] " + LastStatusMessage);
                }
                catch (Exception ex)
                {
                    string message = $"Could not {actionName}: {ex.Message}";
                    SetStatus(message, true);
                    ShowNativeWarningToast(message);
                    failureCallback?.Invoke(message);
                }
            });
        }

        /// <summary>
        /// Does not call any callback; callers that take onFailure invoke it themselves.
        /// </summary>
        private void ReportUserActionFailure(string message)
        {
            SetStatus(message, true);
            ShowNativeWarningToast(message);
        }

        /// <summary>
        /// Skipped for blank messages and on headless clients. The toast is marshalled to the main
        /// thread and any exception there is logged rather than rethrown.
        /// </summary>
        private static void ShowNativeWarningToast(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || DravanixBackendUtils.IsHeadless)
            {
                return;
            }

            AsyncWorker.RunInMainTread(() =>
            {
                try
                {
                    NotificationManagerClass.DisplayWarningNotification(message);
                }
                catch (Exception ex)
                {
                    DravanixGlobals.LogWarning($"[Dravanix Party] Native warning toast failed open: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Builds a one-line summary for logs and status; for three members with one ready, a
        /// follower view and no preparation it ends "3 member(s). Leader=nickname (id);
        /// LocalRole=Follower; Ready=1/3; Preparation=none.".
        /// </summary>
        private string BuildPartyStatus(string prefix, DravanixPartySnapshot party)
        {
            if (party == null)
            {
                return $"{prefix}: no party.";
            }

            List<DravanixPartyMemberSnapshot> members = party.Members ?? [];
            DravanixPartyMemberSnapshot leader = members.FirstOrDefault(member => string.Equals(member.SessionId, party.LeaderSessionId, StringComparison.Ordinal));
            // The leader's nickname falls back to the leader session id, then to "<unknown>".
            string leaderNickname = string.IsNullOrWhiteSpace(leader?.Nickname) ? party.LeaderSessionId ?? "<unknown>" : leader.Nickname;
            int readyCount = members.Count(member => member.IsReady);
            string localRole = string.Equals(party.LeaderSessionId, LocalSessionId, StringComparison.Ordinal) ? "Leader" : "Follower";
            string raid = party.RaidPreparation == null
                ? "none"
                : $"rev {party.RaidPreparation.Revision} {party.RaidPreparation.LocationId}/{party.RaidPreparation.Time}";

            return $"{prefix}: {members.Count} member(s). Leader={leaderNickname} ({party.LeaderSessionId}); " +
                   $"LocalRole={localRole}; Ready={readyCount}/{members.Count}; Preparation={raid}.";
        }

        /// <summary>
        /// Drops one invite from the local cache without any server request.
        /// </summary>
        internal void DiscardPendingInvite(string partyId)
        {
            RemovePendingInvite(partyId);
        }

        private void ClearPendingInvites()
        {
            lock (_sync)
            {
                _pendingInvites.Clear();
            }
        }

        /// <summary>
        /// Removes every invite with this party id by ordinal match; an unknown id leaves the list
        /// unchanged.
        /// </summary>
        private void RemovePendingInvite(string partyId)
        {
            lock (_sync)
            {
                _pendingInvites.RemoveAll(invite => string.Equals(invite.PartyId, partyId, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Only the write is locked; logging happens outside the lock.
        /// </summary>
        private void SetStatus(string message, bool warning)
        {
            lock (_sync)
            {
                _lastStatusMessage = message;
            }

            if (warning)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] " + message);
            }
            else
            {
                DravanixGlobals.LogInfo("[Dravanix Party] " + message);
            }
        }
    }
}
