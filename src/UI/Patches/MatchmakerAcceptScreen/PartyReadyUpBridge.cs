/*
 * Runs a persistent party's raid ready-up on a non-headless client by reusing the game's native
 * Confirmation screen and group-invite window. On the leader, showing Confirmation publishes a
 * raid preparation and turns the accept button into START, which reserves a headless client and
 * asks the party backend to launch. On a follower, each new preparation revision brings up an
 * invite window rewired as READY/DECLINE; accepting drives the native menu controller into
 * Confirmation, and READY is committed once that screen shows. Party snapshots come in through the
 * Queue methods and are applied on the main thread against static (party id, revision) markers for
 * prompts presented, accepted, declined and auto-entered, plus launch and join flags. When a
 * launch-ready notification for the current revision arrives, the client joins the dedicated
 * match: the leader goes on through the accept screen and a follower through the application's
 * join path.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Comfort.Common;
using Diz.Utils;
using EFT;
using EFT.Bots;
using EFT.Communications;
using EFT.UI;
using EFT.UI.Matchmaker;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Http;
using Dravanix.Core.Networking.Models.Headless;
using Dravanix.Core.Networking.Models.Party;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.Networking.Websocket;
using Dravanix.Core.Networking.Websocket.Notifications;
using Dravanix.Core.UI.Custom;
using Dravanix.Core.UI.Patches.MainMenuUI;
using HarmonyLib;
using JsonType;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Dravanix.Core.UI.Patches.MatchmakerAcceptScreen
{
    internal static class PartyReadyUpBridge
    {
        /// <summary>
        /// Party id of the last preparation for which this follower reached Confirmation.
        /// ApplyPartyState stops prompting for this party at or below _lastAutoEnteredRevision.
        /// </summary>
        private static string _lastAutoEnteredPartyId;

        /// <summary>
        /// -1 means no revision yet and sits below any non-negative revision. For example, revision
        /// 0 still counts as a first entry in OnReadyScreenShowing.
        /// </summary>
        private static int _lastAutoEnteredRevision = -1;

        /// <summary>
        /// Set when the follower accepts READY or uses INTO RAID, before navigation starts.
        /// OnReadyScreenShowing clears it once Confirmation shows, and failed navigation clears it
        /// too.
        /// </summary>
        private static string _pendingAutoEnterPartyId;

        private static int _pendingAutoEnterRevision = -1;

        /// <summary>
        /// True only while EnterLeaderReadyScreen runs; its finally block clears it. Prompt and
        /// menu logic check it so they present nothing while a transition is being dispatched.
        /// </summary>
        private static bool _navigationInProgress;

        /// <summary>
        /// The Confirmation screen and buttons wired by ConfigureNativeReadyScreen, cleared by
        /// OnReadyScreenClosing. Refresh paths check that the screen is still active in the
        /// hierarchy before they touch them.
        /// </summary>
        private static MatchMakerAcceptScreen _activeReadyScreen;

        private static DefaultUIButton _activeReadyButton;

        private static DefaultUIButton _activeBackButton;

        /// <summary>
        /// Instance id of the screen whose BACK button already has the party listener. That
        /// listener is added without removing others, so this id stops duplicates from stacking
        /// when the same screen is configured again. int.MinValue means no screen is wired.
        /// </summary>
        private static int _backWiredScreenInstanceId = int.MinValue;

        /// <summary>
        /// Leader-side flag held from START until the join begins or the launch fails. While it is
        /// set, START and BACK stay disabled and a second START is refused.
        /// </summary>
        private static bool _partyLaunchInProgress;

        /// <summary>
        /// Set when a launch-ready notification starts the join. It blocks a second join and keeps
        /// START and BACK disabled.
        /// </summary>
        private static bool _partyJoinInProgress;

        /// <summary>
        /// True once Dravanix's raid-join continuation has been handed to EFT's native
        /// MatchMakerAcceptScreen path.
        /// </summary>
        private static bool _nativeRaidTransitionCommitted;

        /// <summary>
        /// Set by the party BACK listener, which already cancels the preparation or clears READY.
        /// OnReadyScreenClosing then skips its own Escape/Close cleanup so the request is not sent
        /// twice.
        /// </summary>
        private static bool _nativeBackExitRequested;

        /// <summary>
        /// Invite window claimed by TryRewireReadyPrompt for the current prompt. It is null until
        /// that method succeeds in resolving the buttons.
        /// </summary>
        private static GroupInviteWindow _activeReadyPromptWindow;

        /// <summary>
        /// Exact invite Id that TryRewireReadyPrompt accepts. It is set before the window is shown
        /// and cleared by CloseReadyPrompt.
        /// </summary>
        private static string _activeReadyPromptToken;

        private static string _activeReadyPromptPartyId;

        private static int _activeReadyPromptRevision = -1;

        /// <summary>
        /// Set by TryRewireReadyPrompt. ShowReadyPrompt reads it right after
        /// ShowInviteInGroupWindow returns, so it reports success only when rewiring ran inside
        /// that call.
        /// </summary>
        private static bool _readyPromptWired;

        /// <summary>
        /// Party and revision for which the follower chose READY. OnReadyScreenShowing commits
        /// SetReady(true) for it once Confirmation shows, and RefreshNativeReadyButton keeps READY
        /// disabled in the meantime.
        /// </summary>
        private static string _acceptedReadyPromptPartyId;

        private static int _acceptedReadyPromptRevision = -1;

        /// <summary>
        /// Prevents a second SetReady(true) while one commit is still waiting for its callback.
        /// </summary>
        private static bool _readyCommitInProgress;

        /// <summary>
        /// Revision the follower declined. ApplyPartyState will not prompt again at or below it,
        /// but a higher revision from the leader prompts again.
        /// </summary>
        private static string _declinedReadyPromptPartyId;

        private static int _declinedReadyPromptRevision = -1;

        /// <summary>
        /// Revision for which a prompt was presented. CloseReadyPrompt does not clear it, so INTO
        /// RAID stays available after the window is closed.
        /// </summary>
        private static string _readyPromptPresentedPartyId;

        private static int _readyPromptPresentedRevision = -1;

        /// <summary>
        /// Marks invite Ids as ready-up prompts so TryRewireReadyPrompt can tell them from real
        /// group invites.
        /// </summary>
        private const string ReadyPromptPrefix = "dravanix-party-ready:";

        /// <summary>
        /// True only when the party has at least two members and every member other than the local
        /// one is connected and ready. For example, in a party of three where the local leader is
        /// joined by one ready follower and one disconnected follower, the result is false. The
        /// only caller is the leader's START tooltip.
        /// </summary>
        private static bool AreOtherMembersReady(DravanixPartySnapshot party, string localSessionId)
        {
            if ((party?.Members) == null || party.Members.Count < 2)
            {
                return false;
            }

            DravanixPartyMemberSnapshot[] others = party.Members
                .Where((member) => !string.Equals(member.SessionId, localSessionId, StringComparison.Ordinal))
                .ToArray();
            return others.Length > 0 && others.All((member) => member.Connected && member.IsReady);
        }

        /// <summary>
        /// Evaluated afresh on each read from the manager's current party, so the answer can change
        /// between calls as snapshots arrive.
        /// </summary>
        internal static bool ShouldUsePersistentPartyReadyFlow
        {
            get
            {
                DravanixPartySnapshot party = DravanixPartyManager.EnsureCreated().CurrentParty;
                return !DravanixBackendUtils.IsHeadless
                    && !DravanixGlobals.IsInRaid
                    && party?.Members is not null
                    && party.Members.Count >= 2;
            }
        }

        /// <summary>
        /// Called as Confirmation shows, with that screen's raid settings. A follower whose party
        /// preparation matches those settings records the revision as auto-entered and commits any
        /// pending READY. A leader publishes a new preparation unless the current one already
        /// matches, then marks itself READY.
        /// </summary>
        internal static void OnReadyScreenShowing(RaidSettings raidSettings)
        {
            if (!ShouldUsePersistentPartyReadyFlow || raidSettings is null)
            {
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            if (!manager.IsLocalLeader)
            {
                DravanixPartySnapshot partySnapshot = manager.CurrentParty;
                DravanixPartyRaidPreparationSnapshot preparation = partySnapshot?.RaidPreparation;
                if (partySnapshot is not null
                    && preparation is not null
                    && Matches(preparation, raidSettings))
                {
                    // retryingSameRevision means a pending navigation for this exact revision has
                    // now landed. firstEntryForRevision means a different party or a higher
                    // revision. For example, with the last auto-entered revision at 3, revision 4
                    // is a first entry; revision 3 again with nothing pending is neither, so no
                    // log line is written.
                    bool retryingSameRevision = string.Equals(
                            _pendingAutoEnterPartyId,
                            partySnapshot.PartyId,
                            StringComparison.Ordinal)
                        && _pendingAutoEnterRevision == preparation.Revision;
                    bool firstEntryForRevision = !string.Equals(
                            _lastAutoEnteredPartyId,
                            partySnapshot.PartyId,
                            StringComparison.Ordinal)
                        || preparation.Revision > _lastAutoEnteredRevision;
                    // Recorded whatever the two checks found, so later ApplyPartyState calls treat
                    // this revision as handled and do not prompt again.
                    _lastAutoEnteredPartyId = partySnapshot.PartyId;
                    _lastAutoEnteredRevision = preparation.Revision;
                    _pendingAutoEnterPartyId = null;
                    _pendingAutoEnterRevision = -1;

                    if (retryingSameRevision || firstEntryForRevision)
                    {
                        DravanixGlobals.LogInfo(
                            $"[Dravanix Party] Phase 3A follower reached native Confirmation through EFT's controller flow for revision {preparation.Revision}. Local profile/model ownership remains on this client.");
                    }

                    RefreshMenuReadyControls(partySnapshot);

                    // An accepted READY is committed only here, after Confirmation is showing, so
                    // the follower is never marked ready while still in the menu.
                    if (string.Equals(_acceptedReadyPromptPartyId, partySnapshot.PartyId, StringComparison.Ordinal)
                        && _acceptedReadyPromptRevision == preparation.Revision
                        && !_readyCommitInProgress)
                    {
                        _readyCommitInProgress = true;
                        string acceptedPartyId = partySnapshot.PartyId;
                        int acceptedRevision = preparation.Revision;
                        manager.SetReady(
                            true,
                            () =>
                            {
                                // The markers are cleared only if they still name the committed
                                // party and revision, so a newer acceptance recorded in the
                                // meantime survives.
                                _readyCommitInProgress = false;
                                if (string.Equals(_acceptedReadyPromptPartyId, acceptedPartyId, StringComparison.Ordinal)
                                    && _acceptedReadyPromptRevision == acceptedRevision)
                                {
                                    _acceptedReadyPromptPartyId = null;
                                    _acceptedReadyPromptRevision = -1;
                                }
                                DravanixGlobals.LogInfo(
                                    $"[Dravanix Party] Phase 3A follower READY accepted and committed for revision {acceptedRevision}.");
                            },
                            (message) =>
                            {
                                // Moved to the main thread because it touches UI. Clearing the
                                // acceptance lets RefreshNativeReadyButton make READY clickable
                                // again.
                                AsyncWorker.RunInMainTread(() =>
                                {
                                    _readyCommitInProgress = false;
                                    _acceptedReadyPromptPartyId = null;
                                    _acceptedReadyPromptRevision = -1;
                                    RefreshNativeReadyButton(_activeReadyButton, manager.CurrentParty);
                                    DravanixGlobals.LogWarning(
                                        "[Dravanix Party] Phase 3A follower reached Confirmation but READY could not be committed: "
                                        + message);
                                });
                            });
                    }
                }

                return;
            }

            // If location, side and time already match (see Matches), reopening Confirmation does
            // not publish a new revision or re-prompt the followers.
            DravanixPartyRaidPreparationSnapshot current = manager.CurrentParty?.RaidPreparation;
            if (current is not null && Matches(current, raidSettings))
            {
                return;
            }

            // Once the backend accepts the preparation, the leader marks itself READY.
            // BeginPartyRaidLaunch later requires every member, leader included, to be ready. The
            // revision is read when the callback runs and is -1 if absent.
            manager.BeginRaidPreparation(
                raidSettings,
                () =>
                {
                    int revision = manager.CurrentParty?.RaidPreparation?.Revision ?? -1;
                    DravanixGlobals.LogInfo($"[Dravanix Party] Phase 3A leader published native ready-up revision {revision}: {raidSettings.LocationId} / {raidSettings.SelectedDateTime}.");
                    manager.SetReady(
                        true,
                        () => DravanixGlobals.LogInfo($"[Dravanix Party] leader READY model state refreshed for revision {revision}."),
                        (message) => DravanixGlobals.LogWarning("[Dravanix Party] leader READY model-state refresh failed open: " + message));
                },
                (message) => DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not begin ready-up: " + message));
        }

        /// <summary>
        /// EFT's native Confirmation screen is reused as the persistent-party ready surface.
        /// </summary>
        internal static void ConfigureNativeReadyScreen(
            MatchMakerAcceptScreen screen,
            RaidSettings raidSettings,
            DefaultUIButton acceptButton,
            DefaultUIButton backButton)
        {
            // The accept button is required and the back button is optional.
            if (!ShouldUsePersistentPartyReadyFlow || screen == null || acceptButton == null)
            {
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            _activeReadyScreen = screen;
            _activeReadyButton = acceptButton;
            _activeBackButton = backButton;

            // Native accept listeners are removed so the button no longer runs the native accept.
            // The new handler checks the local role at click time, not when it is wired, so a
            // leadership change is honored.
            acceptButton.OnClick.RemoveAllListeners();
            acceptButton.gameObject.SetActive(true);
            acceptButton.enabled = true;
            acceptButton.OnClick.AddListener(() =>
            {
                if (manager.IsLocalLeader)
                {
                    // Disabled at once to stop a double START. BeginPartyRaidLaunch restores it
                    // through the refresh paths when the launch is refused or fails.
                    acceptButton.Interactable = false;
                    BeginPartyRaidLaunch(raidSettings, acceptButton);
                    return;
                }

                // An already-ready follower's clicks are ignored. Backing out is how a follower
                // becomes NOT READY.
                if (manager.IsLocalReady)
                {
                    return;
                }

                // Stays disabled while the request is in flight. On success the follower is ready,
                // so refreshes keep the button disabled; on failure the refresh re-enables it.
                acceptButton.Interactable = false;
                manager.SetReady(
                    true,
                    () => DravanixGlobals.LogInfo("[Dravanix Party] Phase 3A local player is READY."),
                    (message) =>
                    {
                        AsyncWorker.RunInMainTread(() =>
                        {
                            RefreshNativeReadyButton(acceptButton, manager.CurrentParty);
                            DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A READY failed: " + message);
                        });
                    });
            });

            if (backButton != null)
            {
                // The party listener is added alongside the native BACK behavior, not in place of
                // it, so the native screen exit still runs.
                int screenInstanceId = screen.GetInstanceID();
                if (_backWiredScreenInstanceId != screenInstanceId)
                {
                    _backWiredScreenInstanceId = screenInstanceId;
                    backButton.OnClick.AddListener(() =>
                    {
                        // The flag tells OnReadyScreenClosing this exit was already handled. A
                        // leader cancels the whole preparation; a follower clears only its own
                        // READY, and only while a preparation exists.
                        _nativeBackExitRequested = true;
                        if (manager.IsLocalLeader)
                        {
                            manager.CancelRaidPreparation();
                        }
                        else if (manager.HasActiveRaidPreparation)
                        {
                            manager.SetReady(false);
                        }
                    });
                }
            }
            // Sets the START/READY label and interactivity from the current snapshot right away
            // instead of waiting for the next update.
            RefreshNativeReadyButton(acceptButton, manager.CurrentParty);
            DravanixGlobals.LogInfo("[Dravanix Party] Phase 3A native MatchMakerAcceptScreen is wired as persistent-party READY/NOT READY UI.");
        }

        /// <summary>
        /// Entry point for party snapshot updates. Headless clients ignore them, and the work is
        /// moved to the main thread because ApplyPartyState touches Unity UI.
        /// </summary>
        internal static void QueuePartyState(DravanixPartySnapshot party)
        {
            if (DravanixBackendUtils.IsHeadless)
            {
                return;
            }
            AsyncWorker.RunInMainTread(() => ApplyPartyState(party, dedicatedPreparationSignal: false));
        }

        /// <summary>
        /// Same path as QueuePartyState. The dedicated flag only adds a log line when the prompt is
        /// actually presented.
        /// </summary>
        internal static void QueueRaidPreparationStarted(DravanixPartySnapshot party)
        {
            if (DravanixBackendUtils.IsHeadless)
            {
                return;
            }
            AsyncWorker.RunInMainTread(() => ApplyPartyState(party, dedicatedPreparationSignal: true));
        }

        /// <summary>
        /// Refreshes the UI, then either resets the ready-up state or decides whether this follower
        /// gets a prompt. A prompt is shown only if every check passes: not leader, not already
        /// ready, not at or below an auto-entered, declined, accepted or pending revision, not on
        /// Confirmation or navigating, and no live prompt for the same revision.
        /// </summary>
        private static void ApplyPartyState(DravanixPartySnapshot party, bool dedicatedPreparationSignal)
        {
            if (_activeReadyButton != null
                && _activeReadyScreen != null
                && _activeReadyScreen.gameObject != null
                && _activeReadyScreen.gameObject.activeInHierarchy)
            {
                RefreshNativeReadyButton(_activeReadyButton, party);
            }
            RefreshMenuReadyControls(party);

            // With no preparation or fewer than two members, every per-revision marker and flag is
            // reset and any prompt is closed. The auto-entered marker is kept unless the party
            // itself is null, so the same party returning with an old revision still won't prompt.
            if (party?.RaidPreparation is null || party.Members is null || party.Members.Count < 2)
            {
                _partyLaunchInProgress = false;
                _partyJoinInProgress = false;
                _pendingAutoEnterPartyId = null;
                _pendingAutoEnterRevision = -1;
                _acceptedReadyPromptPartyId = null;
                _acceptedReadyPromptRevision = -1;
                _readyCommitInProgress = false;
                _declinedReadyPromptPartyId = null;
                _declinedReadyPromptRevision = -1;
                _readyPromptPresentedPartyId = null;
                _readyPromptPresentedRevision = -1;
                CloseReadyPrompt();
                if (party is null)
                {
                    _lastAutoEnteredPartyId = null;
                    _lastAutoEnteredRevision = -1;
                }
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            // A leader never gets the prompt. Clearing the presented marker also keeps INTO RAID
            // hidden for them.
            if (manager.IsLocalLeader)
            {
                _readyPromptPresentedPartyId = null;
                _readyPromptPresentedRevision = -1;
                CloseReadyPrompt();
                RefreshMenuReadyControls(party);
                return;
            }

            int revision = party.RaidPreparation.Revision;
            DravanixPartyMemberSnapshot localMember = party.Members.FirstOrDefault(
                (member) => string.Equals(member.SessionId, manager.LocalSessionId, StringComparison.Ordinal));
            if (localMember?.IsReady == true)
            {
                CloseReadyPrompt();
                return;
            }

            // These checks use <=, so a stale snapshot carrying an older revision never prompts. A
            // higher revision, such as 5 after declining 4, passes all four checks.
            if (string.Equals(_lastAutoEnteredPartyId, party.PartyId, StringComparison.Ordinal)
                && revision <= _lastAutoEnteredRevision)
            {
                return;
            }

            if (string.Equals(_declinedReadyPromptPartyId, party.PartyId, StringComparison.Ordinal)
                && revision <= _declinedReadyPromptRevision)
            {
                return;
            }

            if (string.Equals(_acceptedReadyPromptPartyId, party.PartyId, StringComparison.Ordinal)
                && revision <= _acceptedReadyPromptRevision)
            {
                return;
            }

            if (string.Equals(_pendingAutoEnterPartyId, party.PartyId, StringComparison.Ordinal)
                && revision <= _pendingAutoEnterRevision)
            {
                return;
            }

            // The prompt is not shown over Confirmation or while navigation is being dispatched.
            if (IsNativeReadyScreenActive() || _navigationInProgress)
            {
                return;
            }

            if (IsReadyPromptActiveFor(party.PartyId, revision))
            {
                return;
            }

            if (dedicatedPreparationSignal)
            {
                DravanixGlobals.LogInfo(
                    $"[Dravanix Party] Phase 3A ready-up invitation is being presented for revision {revision}: "
                    + party.RaidPreparation.LocationId + " / " + party.RaidPreparation.Time + " / " + party.RaidPreparation.Side + ".");
            }

            ShowReadyPrompt(party);
            RefreshMenuReadyControls(party);
        }

        /// <summary>
        /// True only when the claimed window still exists and is active, and it belongs to the same
        /// party and revision.
        /// </summary>
        private static bool IsReadyPromptActiveFor(string partyId, int revision)
        {
            return _activeReadyPromptWindow != null
                && _activeReadyPromptWindow.gameObject != null
                && _activeReadyPromptWindow.gameObject.activeInHierarchy
                && string.Equals(_activeReadyPromptPartyId, partyId, StringComparison.Ordinal)
                && _activeReadyPromptRevision == revision;
        }

        /// <summary>
        /// Builds invite data that looks like a group invite from the leader and asks the native
        /// matchmaker controller to show it. TryRewireReadyPrompt claims the window by its token.
        /// Any exception closes the prompt state and logs; the presented markers remain.
        /// </summary>
        private static void ShowReadyPrompt(DravanixPartySnapshot party)
        {
            try
            {
                if (party?.RaidPreparation is null || party.Members is null)
                {
                    return;
                }

                EFT.TarkovApplication tarkovApplication;
                if (!EFT.TarkovApplication.Exist(out tarkovApplication)
                    || tarkovApplication.MatchmakerPlayerControllerClass is null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not present ready-up invitation: native matchmaker controller unavailable.");
                    return;
                }

                // The leader is found by its IsLeader flag, falling back to a match on
                // LeaderSessionId.
                DravanixPartyMemberSnapshot leader = party.Members.FirstOrDefault((member) => member.IsLeader)
                    ?? party.Members.FirstOrDefault((member) => string.Equals(member.SessionId, party.LeaderSessionId, StringComparison.Ordinal));
                if (leader is null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not present ready-up invitation: party leader snapshot unavailable.");
                    return;
                }

                // Any earlier prompt is closed first, so its window and token are dropped before
                // the new token is set.
                CloseReadyPrompt();
                // The token packs the prefix, party id and revision, for example
                // "dravanix-party-ready:" + "abc" + ":" + "4". TryRewireReadyPrompt claims a window
                // only when its Id equals this exact token, so a native invite or an older
                // revision's prompt is never rewired.
                string token = ReadyPromptPrefix + party.PartyId + ":" + party.RaidPreparation.Revision;
                GroupPlayerDataClass nativeLeader =
                    NativePartyPresentationBridge.BuildNativePlayerData(leader);

                // Use the local member as the native invitation's "to"; the
                // AcceptButton is rewired to commit READY locally.
                GClass1413 promptData = new GClass1413
                {
                    Id = token,
                    RequestId = token,
                    From = leader.SessionId,
                    To = DravanixPartyManager.EnsureCreated().LocalSessionId,
                    FromProfile = nativeLeader,
                    Members = party.Members.Select(
                        NativePartyPresentationBridge.BuildNativePlayerData).ToArray()
                };
                // The state is set before ShowInviteInGroupWindow because TryRewireReadyPrompt
                // compares the window Id with _activeReadyPromptToken during that call; set
                // afterwards, the prompt would be rejected. _readyPromptWired is reset so a stale
                // true is not read.
                _activeReadyPromptToken = token;
                _activeReadyPromptPartyId = party.PartyId;
                _activeReadyPromptRevision = party.RaidPreparation.Revision;
                // The presented markers last beyond the window, which lets
                // RefreshMenuReadyControls keep offering INTO RAID for this revision after the
                // prompt closes.
                _readyPromptPresentedPartyId = party.PartyId;
                _readyPromptPresentedRevision = party.RaidPreparation.Revision;
                _readyPromptWired = false;
                tarkovApplication.MatchmakerPlayerControllerClass.ShowInviteInGroupWindow(promptData);
                if (_readyPromptWired)
                {
                    DravanixGlobals.LogInfo($"[Dravanix Party] Phase 3A opened native READY / DECLINE invitation for revision {party.RaidPreparation.Revision}.");
                }
                else
                {
                    DravanixGlobals.LogWarning(
                        $"[Dravanix Party] Phase 3A native ready-up prompt was requested for revision {party.RaidPreparation.Revision}, but GroupInviteWindow.Show did not wire. Follower remains in menu; no forced transition was used.");
                }
            }
            catch (Exception exception)
            {
                // Clears the token and window so a later snapshot can present again. The presented
                // markers from the lines above may already be set and stay.
                CloseReadyPrompt();
                DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A ready-up invitation failed open: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Postfix companion of GroupInviteWindow.Show.
        /// </summary>
        internal static bool TryRewireReadyPrompt(GroupInviteWindow window, GClass1413 nativePrompt)
        {
            if (window == null
                || nativePrompt is null
                || string.IsNullOrWhiteSpace(nativePrompt.Id)
                || !nativePrompt.Id.StartsWith(ReadyPromptPrefix, StringComparison.Ordinal)
                || !string.Equals(nativePrompt.Id, _activeReadyPromptToken, StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                DefaultUIButton acceptButton = window.AcceptButton;
                // The cancel button is read by reflection from the private field _cancelButton. If
                // that field is missing, cancelButton is null and the early return below is taken.
                FieldInfo cancelField = AccessTools.Field(window.GetType(), "_cancelButton");
                DefaultUIButton cancelButton = cancelField?.GetValue(window) as DefaultUIButton;
                if (acceptButton == null || cancelButton == null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A ready-up invitation could not resolve native READY / DECLINE buttons.");
                    return true;
                }

                _activeReadyPromptWindow = window;
                _readyPromptWired = true;
                acceptButton.enabled = true;
                cancelButton.enabled = true;
                acceptButton.gameObject.SetActive(true);
                cancelButton.gameObject.SetActive(true);
                acceptButton.Interactable = true;
                cancelButton.Interactable = true;
                if (window.CloseButton != null)
                {
                    window.CloseButton.interactable = true;
                }

                acceptButton.SetHeaderText("READY", acceptButton.HeaderSize);
                cancelButton.SetHeaderText("DECLINE", cancelButton.HeaderSize);
                RewriteReadyPromptText(window);
                NativePartyPresentationBridge.ExpandNativePartyMemberNicknames(
                    window, nativePrompt.Members);

                // Native listeners are removed so the window can no longer act as a group invite.
                // DECLINE and the close button both lead to a decline.
                acceptButton.OnClick.RemoveAllListeners();
                cancelButton.OnClick.RemoveAllListeners();
                acceptButton.OnClick.AddListener(() => BeginReadyPromptDecision(true, window, acceptButton, cancelButton));
                cancelButton.OnClick.AddListener(() => BeginReadyPromptDecision(false, window, acceptButton, cancelButton));
                if (window.CloseButton != null)
                {
                    window.CloseButton.onClick.RemoveAllListeners();
                    window.CloseButton.onClick.AddListener(() => BeginReadyPromptDecision(false, window, acceptButton, cancelButton));
                }

                DravanixGlobals.LogInfo($"[Dravanix Party] Phase 3A native ready-up invitation wired for revision {_activeReadyPromptRevision}.");
                RefreshMenuReadyControls();
            }
            catch (Exception exception)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A native ready-up invitation wiring failed open: " + exception.GetType().Name + ": " + exception.Message);
            }
            return true;
        }

        /// <summary>
        /// Scans every text label, inactive ones included. A label containing "Group invite"
        /// becomes the title, and a label with the invite phrase or the leader's name becomes the
        /// question. The length check skips a label that is just the nickname: for a 6-character
        /// nickname, only labels longer than 14 characters are rewritten.
        /// </summary>
        private static void RewriteReadyPromptText(GroupInviteWindow window)
        {
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            DravanixPartySnapshot party = manager.CurrentParty;
            DravanixPartyMemberSnapshot leader = party?.Members?.FirstOrDefault((member) => member.IsLeader)
                ?? party?.Members?.FirstOrDefault((member) => string.Equals(member.SessionId, party?.LeaderSessionId, StringComparison.Ordinal));
            // Falls back to a generic name when the current snapshot has no leader nickname.
            string leaderName = string.IsNullOrWhiteSpace(leader?.Nickname) ? "Party leader" : leader.Nickname;
            string message = leaderName + " is ready to start the raid. Are you ready?";

            TMP_Text[] labels = window.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                TMP_Text label = labels[i];
                string text = label?.text?.Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (text.IndexOf("Group invite", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    label.text = "RAID READY";
                }
                else if (text.IndexOf("invites you to join the group", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf(leaderName, StringComparison.OrdinalIgnoreCase) >= 0 && text.Length > leaderName.Length + 8)
                {
                    label.text = message;
                }
            }
        }

        /// <summary>
        /// Acts only if the prompt still matches the current party and revision; otherwise it just
        /// closes. Both buttons are disabled while the decision is sent. Decline records the
        /// declined revision before the request; on failure the buttons come back but the marker
        /// stays. Accept records the accepted and pending markers, then dispatches navigation to
        /// Confirmation.
        /// </summary>
        private static void BeginReadyPromptDecision(
            bool ready,
            GroupInviteWindow window,
            DefaultUIButton acceptButton,
            DefaultUIButton cancelButton)
        {
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            DravanixPartySnapshot party = manager.CurrentParty;
            DravanixPartyRaidPreparationSnapshot preparation = party?.RaidPreparation;
            if (party is null
                || preparation is null
                || !string.Equals(party.PartyId, _activeReadyPromptPartyId, StringComparison.Ordinal)
                || preparation.Revision != _activeReadyPromptRevision)
            {
                // A stale prompt for a replaced or withdrawn preparation is closed without
                // changing READY.
                CloseReadyPrompt();
                return;
            }

            acceptButton.Interactable = false;
            cancelButton.Interactable = false;

            if (!ready)
            {
                _declinedReadyPromptPartyId = party.PartyId;
                _declinedReadyPromptRevision = preparation.Revision;
                manager.SetReady(
                    false,
                    () => AsyncWorker.RunInMainTread(() =>
                    {
                        DravanixGlobals.LogInfo($"[Dravanix Party] Phase 3A follower DECLINED ready-up revision {preparation.Revision}; player remains in the persistent group.");
                        CloseReadyPrompt();
                    }),
                    (message) => AsyncWorker.RunInMainTread(() =>
                    {
                        acceptButton.Interactable = true;
                        cancelButton.Interactable = true;
                        DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A DECLINE could not be recorded: " + message);
                    }));
                return;
            }

            // Set before navigation so OnReadyScreenShowing finds them when Confirmation shows and
            // commits READY there.
            _acceptedReadyPromptPartyId = party.PartyId;
            _acceptedReadyPromptRevision = preparation.Revision;
            _pendingAutoEnterPartyId = party.PartyId;
            _pendingAutoEnterRevision = preparation.Revision;
            RefreshMenuReadyControls(party);

            // When navigation cannot start, every marker is rolled back and the buttons are
            // re-enabled so the player can choose again.
            if (!EnterLeaderReadyScreen(preparation))
            {
                _acceptedReadyPromptPartyId = null;
                _acceptedReadyPromptRevision = -1;
                _pendingAutoEnterPartyId = null;
                _pendingAutoEnterRevision = -1;
                RefreshMenuReadyControls(party);
                acceptButton.Interactable = true;
                cancelButton.Interactable = true;
                DravanixGlobals.LogWarning($"[Dravanix Party] Phase 3A READY was accepted, but native Confirmation navigation could not start for revision {preparation.Revision}.");
                return;
            }

            DravanixGlobals.LogInfo($"[Dravanix Party] Phase 3A follower accepted READY invitation for revision {preparation.Revision}; entering native Confirmation.");
            // The prompt is closed only after navigation was dispatched. On failure it stays open
            // for a retry.
            CloseReadyPrompt();
        }

        /// <summary>
        /// Clears the prompt state before closing the window, so any reentrant call sees no active
        /// prompt. Errors from Close are logged and swallowed. The presented markers are left
        /// alone, and menu controls are refreshed so INTO RAID reflects the change.
        /// </summary>
        private static void CloseReadyPrompt()
        {
            GroupInviteWindow window = _activeReadyPromptWindow;
            _activeReadyPromptWindow = null;
            _activeReadyPromptToken = null;
            _activeReadyPromptPartyId = null;
            _activeReadyPromptRevision = -1;
            _readyPromptWired = false;

            if (window != null)
            {
                try
                {
                    window.Close();
                }
                catch (Exception exception)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A ready-up invitation close failed open: " + exception.Message);
                }
            }
            RefreshMenuReadyControls();
        }

        /// <summary>
        /// Explicit main-menu fallback for a live persistent-party preparation. This never
        /// invokes EFT's native group JoinGroup state; it only re-enters the same native
        /// Confirmation path the leader uses.
        /// </summary>
        internal static void TryEnterCurrentPreparationFromMenu()
        {
            // Works only for a non-leader member who is not yet ready and has a live preparation;
            // otherwise it just refreshes the menu controls.
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            DravanixPartySnapshot party = manager.CurrentParty;
            DravanixPartyRaidPreparationSnapshot preparation = party?.RaidPreparation;
            DravanixPartyMemberSnapshot localMember = party?.Members?.FirstOrDefault(
                (member) => string.Equals(member.SessionId, manager.LocalSessionId, StringComparison.Ordinal));
            if (party is null || preparation is null || localMember is null
                || manager.IsLocalLeader || localMember.IsReady)
            {
                RefreshMenuReadyControls(party);
                return;
            }
            // Returns without changes when Confirmation is showing, navigation is running or a
            // prompt for this revision is open.
            if (IsNativeReadyScreenActive() || _navigationInProgress || IsReadyPromptActiveFor(party.PartyId, preparation.Revision))
            {
                return;
            }

            // The button is the explicit equivalent of READY.
            _acceptedReadyPromptPartyId = party.PartyId;
            // The markers match those set by accepting the prompt, so OnReadyScreenShowing commits
            // READY the same way.
            _acceptedReadyPromptRevision = preparation.Revision;
            _pendingAutoEnterPartyId = party.PartyId;
            _pendingAutoEnterRevision = preparation.Revision;
            RefreshMenuReadyControls(party);
            // A failed dispatch rolls back the markers so INTO RAID becomes available again.
            if (!EnterLeaderReadyScreen(preparation))
            {
                _acceptedReadyPromptPartyId = null;
                _acceptedReadyPromptRevision = -1;
                _pendingAutoEnterPartyId = null;
                _pendingAutoEnterRevision = -1;
                RefreshMenuReadyControls(party);
                DravanixGlobals.LogWarning($"[Dravanix Party] Phase 3A INTO RAID could not start native Confirmation navigation for revision {preparation.Revision}.");
                return;
            }

            DravanixGlobals.LogInfo($"[Dravanix Party] Phase 3A follower used INTO RAID for preparation revision {preparation.Revision}; entering native Confirmation.");
        }

        /// <summary>
        /// Refresh only lightweight menu affordances whose label would otherwise lag behind the
        /// raid-preparation state (notably INTO RAID).
        /// </summary>
        internal static void RefreshMenuReadyControls()
        {
            // Overload that uses the manager's current party snapshot.
            RefreshMenuReadyControls(DravanixPartyManager.EnsureCreated().CurrentParty);
        }

        /// <summary>
        /// Computes the member counts and decides whether INTO RAID is offered, then hands these to
        /// NativeIntoRaidBridge. A connected leader counts as ready whatever its IsReady flag says.
        /// For example, a connected leader, one ready follower and one unready follower give 2 of
        /// 3.
        /// </summary>
        private static void RefreshMenuReadyControls(DravanixPartySnapshot party)
        {
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            DravanixPartyMemberSnapshot localMember = party?.Members?.FirstOrDefault(
                (member) => string.Equals(member.SessionId, manager.LocalSessionId, StringComparison.Ordinal));
            int partyMemberCount = party?.Members?.Count ?? 0;
            int readyMemberCount = party?.Members?.Count((member) => member.Connected && (member.IsLeader || member.IsReady)) ?? 0;
            int revision = party?.RaidPreparation?.Revision ?? -1;
            bool promptForRevision = party?.RaidPreparation is not null
                && string.Equals(_readyPromptPresentedPartyId, party.PartyId, StringComparison.Ordinal)
                && _readyPromptPresentedRevision == revision;
            bool acceptedForRevision = party?.RaidPreparation is not null
                && string.Equals(_acceptedReadyPromptPartyId, party.PartyId, StringComparison.Ordinal)
                && _acceptedReadyPromptRevision == revision;
            // INTO RAID requires a prompt presented for this revision but not accepted, no prompt
            // currently open, Confirmation not showing and no navigation running.
            bool canEnterFromMenu = party?.RaidPreparation is not null
                && party.Members is not null
                && party.Members.Count >= 2
                && localMember is not null
                && !manager.IsLocalLeader
                && !localMember.IsReady
                && promptForRevision
                && !acceptedForRevision
                && !IsReadyPromptActiveFor(party.PartyId, revision)
                && !IsNativeReadyScreenActive()
                && !_navigationInProgress;

            NativeIntoRaidBridge.Refresh(party, canEnterFromMenu, readyMemberCount, partyMemberCount);
        }

        /// <summary>
        /// True while the wired Confirmation screen exists and is active in the hierarchy.
        /// </summary>
        private static bool IsNativeReadyScreenActive()
        {
            return _activeReadyScreen != null
                && _activeReadyScreen.gameObject != null
                && _activeReadyScreen.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Moves a follower to Confirmation using the leader's preparation. It resolves the
        /// location by id case-insensitively and parses side and time as enum names ignoring case.
        /// It then overwrites the shared raid settings and invokes the controller's method_77 by
        /// reflection. True means the call was dispatched, not that Confirmation has shown; every
        /// failure logs and returns false.
        /// </summary>
        private static bool EnterLeaderReadyScreen(DravanixPartyRaidPreparationSnapshot preparation)
        {
            // Held for the whole attempt; the finally block clears it on every path, including
            // exceptions.
            _navigationInProgress = true;
            try
            {
                EFT.TarkovApplication tarkovApplication;
                if (!EFT.TarkovApplication.Exist(out tarkovApplication) || tarkovApplication.Session is null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not follow leader to ready screen: TarkovApplication/session unavailable.");
                    return false;
                }

                LocationSettingsClass.Location selectedLocation = tarkovApplication.Session.LocationSettings.locations.Values
                    .FirstOrDefault((candidate) => string.Equals(candidate.Id, preparation.LocationId, StringComparison.OrdinalIgnoreCase));
                if (selectedLocation is null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not resolve leader location '" + preparation.LocationId + "'.");
                    return false;
                }

                ESideType selectedSide;
                if (!Enum.TryParse(preparation.Side, true, out selectedSide))
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not parse leader side '" + preparation.Side + "'.");
                    return false;
                }

                EDateTime selectedTime;
                if (!Enum.TryParse(preparation.Time, true, out selectedTime))
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not parse leader time '" + preparation.Time + "'.");
                    return false;
                }

                // The controller is the first instance field of type MainMenuControllerClass on
                // the application, whatever that field is named.
                FieldInfo controllerField = typeof(EFT.TarkovApplication).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault((field) => field.FieldType == typeof(MainMenuControllerClass));
                MainMenuControllerClass controller = controllerField?.GetValue(tarkovApplication) as MainMenuControllerClass;
                if (controller is null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not follow leader to ready screen: MainMenuControllerClass unavailable.");
                    return false;
                }

                Traverse tarkovTraverse = Traverse.Create(tarkovApplication);
                Traverse controllerTraverse = Traverse.Create(controller);
                // Prefers the controller's raidSettings_0 and falls back to the application's
                // _raidSettings. The same object is written back to both fields and the cache so
                // they agree.
                RaidSettings raidSettings = controllerTraverse.Field<RaidSettings>("raidSettings_0").Value
                    ?? tarkovTraverse.Field<RaidSettings>("_raidSettings").Value;
                if (raidSettings is null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not follow leader to ready screen: native RaidSettings_0 is unavailable.");
                    return false;
                }

                raidSettings.Side = selectedSide;
                raidSettings.SelectedDateTime = selectedTime;
                raidSettings.SelectedLocation = selectedLocation;
                raidSettings.isInTransition = false;
                // The mode values are set here for Confirmation.
                // ContinueFollowerThroughDravanixJoinPath later rewrites the same settings for the
                // follower's join.
                raidSettings.RaidMode = ERaidMode.Online;
                raidSettings.IsPveOffline = false;
                raidSettings.OnlinePveRaid = true;
                controllerTraverse.Field<RaidSettings>("raidSettings_0").Value = raidSettings;
                tarkovTraverse.Field<RaidSettings>("_raidSettings").Value = raidSettings;
                DravanixBackendUtils.CachedRaidSettings = raidSettings;
                DravanixBackendUtils.IsScav = raidSettings.IsScav;

                MethodInfo method = AccessTools.Method(typeof(MainMenuControllerClass), "method_77");
                if (method is null)
                {
                    DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not follow leader to ready screen: native location-next controller callback method_77 was not found.");
                    return false;
                }

                DravanixGlobals.LogInfo(
                    $"[Dravanix Party] Phase 3A dispatching follower through EFT's native "
                    + $"location-next controller flow (method_77): {preparation.LocationId} / {preparation.Time} / {preparation.Side} "
                    + $"(revision {preparation.Revision}).");
                method.Invoke(controller, null);

                DravanixGlobals.LogInfo(
                    $"[Dravanix Party] Phase 3A native controller transition dispatched for revision {preparation.Revision}; awaiting MatchMakerAcceptScreen.Show confirmation.");
                return true;
            }
            catch (TargetInvocationException exception)
            {
                Exception cause = exception.InnerException ?? exception;
                DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A controller ready-screen transition failed open: " + cause.GetType().Name + ": " + cause.Message);
                return false;
            }
            catch (Exception exception)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A ready-screen transition failed open: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
            finally
            {
                _navigationInProgress = false;
            }
        }

        /// <summary>
        /// Leader START: reserves the first available headless client (ordered by alias)
        /// and asks the party backend to launch the prepared raid on it.
        /// </summary>
        private static void BeginPartyRaidLaunch(RaidSettings raidSettings, DefaultUIButton acceptButton)
        {
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            DravanixPartySnapshot snapshot = manager.CurrentParty;
            DravanixPartyRaidPreparationSnapshot preparation = snapshot?.RaidPreparation;
            if (!manager.IsLocalLeader || preparation is null || raidSettings is null
                || _partyLaunchInProgress || _partyJoinInProgress)
            {
                RefreshNativeReadyButton(acceptButton, snapshot);
                return;
            }

            // This check uses the snapshot, not the button state, so a member who dropped or
            // unreadied after START was enabled still blocks the launch.
            if (snapshot.Members is null
                || snapshot.Members.Count < 2
                || snapshot.Members.Any((member) => !member.Connected || !member.IsReady))
            {
                DravanixGlobals.LogWarning("[Dravanix Party] refused START because the authoritative party snapshot is no longer fully READY/connected.");
                RecoverLeaderReadyAfterLaunchFailure(manager, acceptButton);
                return;
            }

            try
            {
                AvailableHeadlessClientsRequest[] headlessClients = DravanixRequestHandler.GetAvailableHeadlesses();
                if (headlessClients is null || headlessClients.Length == 0)
                {
                    NotificationManagerClass.DisplayWarningNotification(
                        "No headless client is available.",
                        ENotificationDurationType.Default);
                    RecoverLeaderReadyAfterLaunchFailure(manager, acceptButton);
                    return;
                }

                // Sorting by alias ignoring case makes the pick deterministic. For example,
                // aliases "beta" and "Alpha" select "Alpha".
                Array.Sort(
                    headlessClients,
                    (left, right) => string.Compare(left.Alias, right.Alias, StringComparison.OrdinalIgnoreCase));
                AvailableHeadlessClientsRequest selected = headlessClients[0];

                // The requester websocket is created if missing and connected if not connected. It
                // is closed once the match completes, or when Confirmation closes during a launch.
                if (DravanixPlugin.HeadlessRequesterWebSocket is null)
                {
                    DravanixPlugin.HeadlessRequesterWebSocket = new HeadlessRequesterWebSocket();
                }
                if (!DravanixPlugin.HeadlessRequesterWebSocket.Connected)
                {
                    DravanixPlugin.HeadlessRequesterWebSocket.Connect();
                }

                EDateTime selectedTime;
                ESideType selectedSide;
                if (!Enum.TryParse(preparation.Time, true, out selectedTime)
                    || !Enum.TryParse(preparation.Side, true, out selectedSide))
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] could not parse authoritative launch preparation: "
                        + preparation.LocationId + " / " + preparation.Time + " / " + preparation.Side + ".");
                    RecoverLeaderReadyAfterLaunchFailure(manager, acceptButton);
                    return;
                }

                // The request carries the selected location's _Id from the raid settings, not
                // preparation.LocationId. Without it the launch is refused.
                string headlessLocationId = raidSettings.SelectedLocation?._Id;
                if (string.IsNullOrWhiteSpace(headlessLocationId))
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] could not resolve EFT's dedicated location key for logical location "
                        + preparation.LocationId + ".");
                    RecoverLeaderReadyAfterLaunchFailure(manager, acceptButton);
                    return;
                }

                StartHeadlessRequest request = new StartHeadlessRequest
                {
                    HeadlessSessionID = selected.HeadlessSessionID,
                    Time = selectedTime,
                    LocationId = headlessLocationId,
                    SpawnPlace = raidSettings.PlayersSpawnPlace,
                    MetabolismDisabled = raidSettings.MetabolismDisabled,
                    BotSettings = raidSettings.BotSettings,
                    Side = selectedSide,
                    TimeAndWeatherSettings = raidSettings.TimeAndWeatherSettings,
                    WavesSettings = raidSettings.WavesSettings,
                    CustomRaidSettings = DravanixBackendUtils.CustomRaidSettings,
                    UseEvent = raidSettings.transitionType.HasFlagNoBox(ELocationTransition.Event)
                };

                // The flag is set before the request so the refreshes below disable START and BACK
                // while it is pending.
                _partyLaunchInProgress = true;
                RefreshNativeReadyButton(acceptButton, snapshot);
                RefreshNativeBackButton(snapshot);
                manager.BeginPartyRaidLaunch(
                    preparation.Revision,
                    request,
                    () =>
                    {
                        // Success only marks this client as the requester. The launch stays in
                        // progress until TryHandleHeadlessRequesterJoinReady and
                        // HandlePartyRaidLaunchReady move it on.
                        DravanixBackendUtils.IsHeadlessRequester = true;
                        DravanixGlobals.LogInfo(
                            $"[Dravanix Party] leader START reserved dedicated client '{selected.Alias}' ({selected.HeadlessSessionID}) "
                            + $"for preparation revision {preparation.Revision}; logicalLocation={preparation.LocationId}, headlessLocation={headlessLocationId}.");
                    },
                    (message) => AsyncWorker.RunInMainTread(() =>
                    {
                        _partyLaunchInProgress = false;
                        DravanixBackendUtils.IsHeadlessRequester = false;
                        RecoverLeaderReadyAfterLaunchFailure(manager, acceptButton);
                        DravanixGlobals.LogWarning("[Dravanix Party] party launch failed before headless readiness: " + message);
                    }));
            }
            catch (Exception exception)
            {
                _partyLaunchInProgress = false;
                DravanixBackendUtils.IsHeadlessRequester = false;
                NotificationManagerClass.DisplayWarningNotification(
                    "Could not start the party raid.",
                    ENotificationDurationType.Default);
                RecoverLeaderReadyAfterLaunchFailure(manager, acceptButton);
                DravanixGlobals.LogWarning("[Dravanix Party] party launch setup failed open: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Resets nothing itself; it re-reads the current snapshot and refreshes START and BACK.
        /// Callers that set flags clear them first.
        /// </summary>
        private static void RecoverLeaderReadyAfterLaunchFailure(DravanixPartyManager manager, DefaultUIButton acceptButton)
        {
            RefreshNativeReadyButton(acceptButton, manager?.CurrentParty);
            RefreshNativeBackButton(manager?.CurrentParty);
        }

        /// <summary>
        /// Ignores any screen other than the wired one. After a committed raid transition it only
        /// resets local flags and references. Otherwise, while a preparation is active and no join
        /// is running, it releases the launch lock and closes the websocket if a launch was under
        /// way. Unless BACK already handled the exit, the leader then cancels the preparation or a
        /// ready follower clears READY.
        /// </summary>
        internal static void OnReadyScreenClosing(MatchMakerAcceptScreen screen)
        {
            if (screen == null || !ReferenceEquals(screen, _activeReadyScreen))
            {
                return;
            }

            if (_nativeRaidTransitionCommitted)
            {
                _nativeRaidTransitionCommitted = false;
                _partyJoinInProgress = false;
                _partyLaunchInProgress = false;
                _nativeBackExitRequested = false;
                _activeReadyScreen = null;
                _activeReadyButton = null;
                _activeBackButton = null;
                PartyReadyPortraitBridge.OnReadyScreenClosing(screen);
                DravanixGlobals.LogInfo("[Dravanix Party] Confirmation closed for committed native raid transition; BACK/Escape cleanup skipped.");
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            // Read before being reset, so this close uses the value that BACK set.
            bool explicitNativeBackExit = _nativeBackExitRequested;
            bool launchWasInProgress = _partyLaunchInProgress;
            _nativeBackExitRequested = false;

            if (!_partyJoinInProgress && manager.HasActiveRaidPreparation)
            {
                _partyLaunchInProgress = false;
                DravanixBackendUtils.IsHeadlessRequester = false;
                if (launchWasInProgress)
                {
                    DravanixPlugin.HeadlessRequesterWebSocket?.Close();
                }

                if (!explicitNativeBackExit)
                {
                    if (manager.IsLocalLeader)
                    {
                        manager.CancelRaidPreparation();
                        DravanixGlobals.LogInfo("[Dravanix Party] Escape/native Close canceled the active party raid preparation and released the START/BACK launch lock.");
                    }
                    else if (manager.IsLocalReady)
                    {
                        manager.SetReady(false);
                        DravanixGlobals.LogInfo("[Dravanix Party] Escape/native Close cleared follower READY state for the active preparation.");
                    }
                }
            }

            _activeReadyScreen = null;
            _activeReadyButton = null;
            _activeBackButton = null;
            PartyReadyPortraitBridge.OnReadyScreenClosing(screen);
        }

        /// <summary>
        /// Takes the match id only while this leader's launch is in progress; otherwise it returns
        /// false. It returns true once the confirm request is sent, whatever its outcome.
        /// _partyLaunchInProgress stays set on success; HandlePartyRaidLaunchReady clears it.
        /// </summary>
        internal static bool TryHandleHeadlessRequesterJoinReady(string matchId)
        {
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            DravanixPartySnapshot snapshot = manager.CurrentParty;
            DravanixPartyRaidPreparationSnapshot preparation = snapshot?.RaidPreparation;
            if (!_partyLaunchInProgress || !manager.IsLocalLeader || preparation is null || string.IsNullOrWhiteSpace(matchId))
            {
                return false;
            }

            manager.ConfirmPartyRaidLaunchReady(
                matchId,
                () =>
                {
                    DravanixGlobals.LogInfo("[Dravanix Party] dedicated match " + matchId + " reached COMPLETE; authoritative party join broadcast requested.");
                    DravanixPlugin.HeadlessRequesterWebSocket?.Close();
                },
                (message) => AsyncWorker.RunInMainTread(() =>
                {
                    _partyLaunchInProgress = false;
                    DravanixBackendUtils.IsHeadlessRequester = false;
                    RefreshNativeReadyButton(_activeReadyButton, manager.CurrentParty);
                    RefreshNativeBackButton(manager.CurrentParty);
                    DravanixGlobals.LogWarning("[Dravanix Party] could not fan out the completed headless match to the party: " + message);
                }));
            return true;
        }

        /// <summary>
        /// Ignores notifications without a match id, for a different revision than the current
        /// preparation, or arriving while a join is running. The requester flag follows the local
        /// role, and the join runs fire-and-forget.
        /// </summary>
        internal static void HandlePartyRaidLaunchReady(PartyRaidLaunchReadyNotification notification)
        {
            if (notification is null || string.IsNullOrWhiteSpace(notification.MatchId))
            {
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            DravanixPartyRaidPreparationSnapshot preparation = manager.CurrentParty?.RaidPreparation;
            if (preparation is null || preparation.Revision != notification.Revision || _partyJoinInProgress)
            {
                return;
            }

            _partyLaunchInProgress = false;
            _partyJoinInProgress = true;
            _nativeRaidTransitionCommitted = false;
            DravanixBackendUtils.IsHeadlessRequester = manager.IsLocalLeader;

            TaskExtensions.Forget(JoinPartyRaidAsync(notification.MatchId, notification.Revision));
        }

        /// <summary>
        /// Joins the match with the local profile id. A refused join resets the flags and resyncs
        /// the party. On success it commits the local launch and marks the transition committed,
        /// then continues: the leader through the accept screen's method_22, a follower through
        /// ContinueFollowerThroughDravanixJoinPath. Any exception resets the flags, resumes party
        /// presentation, shows a warning and resyncs.
        /// </summary>
        private static async Task JoinPartyRaidAsync(string matchId, int revision)
        {
            try
            {
                EFT.TarkovApplication tarkovApplication = Singleton<EFT.ClientApplication<ISession>>.Instance as EFT.TarkovApplication;
                string profileId = tarkovApplication?.Session?.Profile?.Id;
                if (string.IsNullOrWhiteSpace(profileId))
                {
                    throw new InvalidOperationException("Local profile was unavailable while joining the party raid.");
                }

                DravanixGlobals.LogInfo($"[Dravanix Party] joining completed dedicated match {matchId} for preparation revision {revision}.");
                bool joined = await MatchMakerUIScript.JoinMatch(profileId, matchId);
                if (!joined)
                {
                    _partyJoinInProgress = false;
                    _partyLaunchInProgress = false;
                    _nativeRaidTransitionCommitted = false;
                    DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
                    manager.Resync();
                    RefreshNativeReadyButton(_activeReadyButton, manager.CurrentParty);
                    RefreshNativeBackButton(manager.CurrentParty);
                    return;
                }

                Dravanix.Core.PreRaid.PreRaidController.ObserveNativeAcceptInvoked("Persistent party dedicated join accepted");

                // Prefers the instance cached by the backend utilities and falls back to the wired
                // screen.
                MatchMakerAcceptScreen acceptScreen =
                    DravanixBackendUtils.MatchMakerAcceptScreenInstance ?? _activeReadyScreen;
                if (acceptScreen == null)
                {
                    throw new InvalidOperationException("Native MatchMakerAcceptScreen was unavailable after party JoinMatch succeeded.");
                }

                DravanixPartyManager manager2 = DravanixPartyManager.EnsureCreated();
                bool isLeader = manager2.IsLocalLeader;

                // Party presentation is suspended before committing. The catch block resumes it,
                // but the refused-join return above happens before suspension and needs no resume.
                Dravanix.Core.UI.Patches.MainMenuUI.NativePartyPresentationBridge.SuspendForRaidTransition();

                manager2.CommitLocalRaidLaunch(revision);
                _partyLaunchInProgress = false;
                // Set before the continuation closes Confirmation, so OnReadyScreenClosing takes
                // the committed branch and does not cancel the preparation.
                _nativeRaidTransitionCommitted = true;

                // The leader continues through the accept screen's native continuation. Followers
                // go through the join-running-raid path in ContinueFollowerThroughDravanixJoinPath.
                if (isLeader)
                {
                    // The leader's continuation is not awaited; its exceptions go to
                    // HandleExceptions rather than to the catch below.
                    TasksExtensions.HandleExceptions(acceptScreen.method_22());
                    DravanixGlobals.LogInfo($"[Dravanix Party] leader/requester invoked Dravanix's native MatchMakerAcceptScreen continuation for match {matchId}.");
                }
                else
                {
                    await ContinueFollowerThroughDravanixJoinPath(tarkovApplication);
                    DravanixGlobals.LogInfo($"[Dravanix Party] follower invoked Dravanix's native join-running-raid continuation for match {matchId}.");
                }
            }
            catch (Exception exception)
            {
                _partyJoinInProgress = false;
                _partyLaunchInProgress = false;
                _nativeRaidTransitionCommitted = false;
                Dravanix.Core.UI.Patches.MainMenuUI.NativePartyPresentationBridge.ResumeAfterRaidTransition();
                DravanixGlobals.LogWarning($"[Dravanix Party] party join failed open: {exception.GetType().Name}: {exception.Message}");
                NotificationManagerClass.DisplayWarningNotification("Could not join the party raid.", ENotificationDurationType.Default);
                DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
                manager.Resync();
                RefreshNativeReadyButton(_activeReadyButton, manager.CurrentParty);
                RefreshNativeBackButton(manager.CurrentParty);
            }
        }

        /// <summary>
        /// Takes the application's _raidSettings or the cached copy, sets the follower's mode
        /// values, and stores the settings back in both places. It stamps the matchmaker's start
        /// time when a controller is found, then awaits method_41 with the time-and-weather
        /// settings. Missing settings or location throw, which JoinPartyRaidAsync's catch handles.
        /// </summary>
        private static async Task ContinueFollowerThroughDravanixJoinPath(EFT.TarkovApplication tarkovApplication)
        {
            if (tarkovApplication == null)
            {
                throw new InvalidOperationException("TarkovApplication was unavailable for the follower raid continuation.");
            }

            Traverse applicationTraverse = Traverse.Create(tarkovApplication);
            RaidSettings raidSettings = applicationTraverse.Field<RaidSettings>("_raidSettings").Value
                ?? DravanixBackendUtils.CachedRaidSettings;
            if (raidSettings is null || raidSettings.SelectedLocation is null)
            {
                throw new InvalidOperationException("RaidSettings/SelectedLocation were unavailable for the follower raid continuation.");
            }

            raidSettings.RaidMode = ERaidMode.Local;
            raidSettings.IsPveOffline = true;
            raidSettings.OnlinePveRaid = false;
            DravanixBackendUtils.IsScav = raidSettings.IsScav;
            DravanixBackendUtils.CachedRaidSettings = raidSettings;
            applicationTraverse.Field<RaidSettings>("_raidSettings").Value = raidSettings;

            MatchmakerPlayerControllerClass matchmakerController =
                applicationTraverse.Field<MainMenuControllerClass>("mainMenuControllerClass").Value?.MatchmakerPlayerControllerClass
                ?? tarkovApplication.MatchmakerPlayerControllerClass;
            if (matchmakerController is not null)
            {
                matchmakerController.MatchingStartTime = EFTDateTimeClass.Now;
            }

            await tarkovApplication.method_41(raidSettings.TimeAndWeatherSettings, false);
        }

        /// <summary>
        /// Location ids are compared ignoring case, and side and time are compared as enum names
        /// against the preparation strings. For example, a preparation Time stored in lower case
        /// still matches SelectedDateTime.ToString().
        /// </summary>
        private static bool Matches(DravanixPartyRaidPreparationSnapshot preparation, RaidSettings raidSettings)
        {
            return preparation is not null
                && raidSettings is not null
                && string.Equals(preparation.LocationId, raidSettings.LocationId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(preparation.Side, raidSettings.Side.ToString(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(preparation.Time, raidSettings.SelectedDateTime.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Labels the button START for the leader and READY otherwise; the leader is found by the
        /// member flag or LeaderSessionId. It is disabled with no preparation, no local member or
        /// an accepted READY awaiting commit. A leader can press it only when ready with no launch
        /// or join running; a follower only until ready. It also refreshes BACK and logs on each
        /// call while every member is ready.
        /// </summary>
        private static void RefreshNativeReadyButton(DefaultUIButton acceptButton, DravanixPartySnapshot party)
        {
            if (acceptButton == null || party?.Members is null)
            {
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            string localSessionId = manager.LocalSessionId;
            DravanixPartyMemberSnapshot localMember = party.Members.FirstOrDefault(
                (member) => string.Equals(member.SessionId, localSessionId, StringComparison.Ordinal));
            bool isLeader = localMember is not null && localMember.IsLeader
                || string.Equals(party.LeaderSessionId, localSessionId, StringComparison.Ordinal);
            bool hasPreparation = party.RaidPreparation is not null;
            acceptButton.SetHeaderText(isLeader ? "START" : "READY", acceptButton.HeaderSize);

            bool readyAccepted = string.Equals(_acceptedReadyPromptPartyId, party.PartyId, StringComparison.Ordinal)
                && party.RaidPreparation is not null
                && _acceptedReadyPromptRevision == party.RaidPreparation.Revision;
            if (!hasPreparation || localMember is null || readyAccepted)
            {
                acceptButton.Interactable = false;
            }
            else if (isLeader)
            {
                // START does not require the others to be ready here. BeginPartyRaidLaunch checks
                // the full snapshot when it is pressed.
                acceptButton.Interactable = localMember.IsReady && !_partyLaunchInProgress && !_partyJoinInProgress;
            }
            else
            {
                acceptButton.Interactable = !localMember.IsReady;
            }

            if (isLeader)
            {
                acceptButton.SetEnabledTooltip(
                    AreOtherMembersReady(party, localSessionId)
                        ? "START the party raid."
                        : "START checks the party's authoritative READY state.",
                    false);
                acceptButton.SetDisabledTooltip("Starting the party raid...", false);
            }
            else
            {
                acceptButton.SetEnabledTooltip("Mark yourself READY for the party", false);
                acceptButton.SetDisabledTooltip(
                    readyAccepted
                        ? "READY accepted. Synchronizing party state..."
                        : "You are READY. Back out to become NOT READY.",
                    false);
            }

            RefreshNativeBackButton(party);
            if (party.RaidPreparation is not null
                && party.Members.Count > 0
                && party.Members.All((member) => member.IsReady))
            {
                DravanixGlobals.LogInfo("[Dravanix Party] all party members are READY; leader START is available.");
            }
        }

        /// <summary>
        /// Touches BACK only while the wired Confirmation is active, and disables it while a launch
        /// or join is pending so the player cannot leave mid-launch.
        /// </summary>
        private static void RefreshNativeBackButton(DravanixPartySnapshot party)
        {
            if (_activeBackButton == null
                || _activeReadyScreen == null
                || _activeReadyScreen.gameObject == null
                || !_activeReadyScreen.gameObject.activeInHierarchy)
            {
                return;
            }

            _activeBackButton.Interactable = !_partyLaunchInProgress && !_partyJoinInProgress;
        }
    }
}
