/*
 * Mirrors the mod's party state into the game's own menu group UI and routes the game's invite
 * windows to the mod's party manager. Party snapshots are moved onto the main thread and compared
 * by a signature; when a snapshot has changed, it is rebuilt into the shared
 * DravanixBackendUtils.GroupPlayers collection, and then the captured GroupPanel and the
 * PartyInfoPanel are shown again. Incoming invites open the native GroupInviteWindow with a built
 * PartyInviteClass, and RewireNativeInviteWindow swaps its button handlers for AcceptInvite and
 * DeclineInvite calls. Invites that arrive before the matchmaker controller exists wait until
 * OnMenuScreenReady. SuspendForRaidTransition and ResumeAfterRaidTransition bracket raid loading,
 * and no menu writes happen between them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Comfort.Common;
using Comfort.Unity;
using Diz.Utils;
using EFT;
using EFT.Ballistics;
using EFT.MovingPlatforms;
using EFT.UI;
using EFT.UI.Matchmaker;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking;
using Dravanix.Core.Networking.Http;
using Dravanix.Core.Networking.LiteNetLib.Utils;
using Dravanix.Core.Networking.Models.Party;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.Networking.Websocket.Notifications;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dravanix.Core.UI.Patches.MainMenuUI;

/// <summary>
/// All state is static, so the class holds one projection and one active invite window for the
/// whole process. The collections and projection flags are read and written under Sync. The
/// invite-window and panel fields are only touched from main-thread paths.
/// </summary>
internal static class NativePartyPresentationBridge
{
    /// <summary>
    /// Guards the invite sets, the deferred-invite map, the projection flag and signature, the
    /// lease list and the suspension flag. UI calls are made outside the lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Party ids of invites this class opened in a native window. TryResolvePartyId checks this set
    /// after the manager's pending invites, so a native invite id can still be mapped back to its
    /// party.
    /// </summary>
    private static readonly HashSet<string> SyntheticInvitePartyIds = new(StringComparer.Ordinal);
    /// <summary>
    /// One deferred notification per party id. A later notification for the same party overwrites
    /// the earlier one, and OnMenuScreenReady drains the whole map in one pass.
    /// </summary>
    private static readonly Dictionary<string, PartyInviteReceivedNotification> DeferredIncomingInvites = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by RewireNativeInviteWindow and cleared by CloseNativeInviteWindow. ShowIncomingInvite
    /// closes this window before it opens another, so at most one wired window is tracked.
    /// </summary>
    private static GroupInviteWindow _activeInviteWindow;
    private static string _activeInvitePartyId;
    /// <summary>
    /// True while GroupPlayers holds a projection built from a party snapshot. When it is false,
    /// ReleasePersistentPartyProjection leaves GroupPlayers and the panel alone.
    /// </summary>
    private static bool _hasPersistentPartyProjection;
    /// <summary>
    /// Signature of the snapshot behind the current projection. It is compared with
    /// BuildProjectionSignature output to skip a rebuild when nothing changed.
    /// </summary>
    private static string _persistentPartyProjectionSignature;
    /// <summary>
    /// Controller fields that PrimeNativeReadyGroupController replaced, each with the value it held
    /// before. RestoreNativeReadyGroupController empties this list.
    /// </summary>
    private static readonly List<NativeReadyControllerFieldLease> NativeReadyControllerFieldLeases = [];
    /// <summary>
    /// Resolved once when the type is first used. If the private field cannot be found this is
    /// null, and SuppressStockGroupRaidEntry logs a single warning instead of throwing.
    /// </summary>
    private static readonly FieldInfo StockGroupInRaidButtonField = AccessTools.Field(typeof(BaseGroupPanel), "_inRaidButton");
    /// <summary>
    /// Panel, controller and social network captured together in CaptureNativeGroupPanel.
    /// RebindNativeGroupPanel needs all three to call Show again.
    /// </summary>
    private static GroupPanel _nativeGroupPanel;
    private static MatchmakerPlayerControllerClass _nativeGroupPanelController;
    private static SocialNetworkClass _nativeGroupPanelSocialNetwork;
    /// <summary>
    /// Re-entrancy guard for RebindNativeGroupPanel. It stops a call made while Show is running
    /// from starting a second Show.
    /// </summary>
    private static bool _nativeGroupPanelRebindInProgress;
    /// <summary>
    /// Set by SuspendForRaidTransition and cleared by ResumeAfterRaidTransition. While it is set,
    /// CanTouchMenuGroupPresentation is false and the refresh and priming paths return early.
    /// </summary>
    private static bool _raidLaunchProjectionSuspended;
    /// <summary>
    /// Log-once flags, so the suppression message and the resolve-failure warning each appear only
    /// once per process, however often the panel is shown.
    /// </summary>
    private static bool _loggedStockGroupRaidEntrySuppressed;
    private static bool _loggedStockGroupRaidEntryResolveFailure;

    /// <summary>
    /// A constant false, so callers are always told that no fallback presentation is needed.
    /// </summary>
    internal static bool FoundationFallbackRequired => false;

    /// <summary>
    /// Menu UI may only be changed on a non-headless client, outside a raid, and while no
    /// raid-launch suspension is active.
    /// </summary>
    private static bool CanTouchMenuGroupPresentation =>
        !DravanixBackendUtils.IsHeadless && !DravanixGlobals.IsInRaid && !_raidLaunchProjectionSuspended;

    /// <summary>
    /// True only when menu writes are allowed and the party manager exists and reports a current
    /// party.
    /// </summary>
    internal static bool OwnsMenuGroupState
        => CanTouchMenuGroupPresentation && DravanixPartyManager.Exists && DravanixPartyManager.Instance.CurrentParty != null;

    /// <summary>
    /// Entry point for party-state changes. The work runs on the main thread, and the checks repeat
    /// there because the raid or suspension state can change before the queued action runs.
    /// </summary>
    internal static void QueuePartyRefresh(DravanixPartySnapshot party)
    {
        if (DravanixBackendUtils.IsHeadless)
        {
            return;
        }

        AsyncWorker.RunInMainTread(() =>
        {
            if (!CanTouchMenuGroupPresentation)
            {
                return;
            }

            // A null snapshot means there is no party. The friend-list invite panel is invalidated
            // only if a projection existed, and then the projection is released.
            if (party == null)
            {
                bool hadProjection;
                lock (Sync)
                {
                    hadProjection = _hasPersistentPartyProjection;
                }

                if (hadProjection)
                {
                    FriendListInvitePlayerPanel_DravanixPartyFriends_Patch.InvalidateOpenPanelForPartyStateChange();
                }

                ReleasePersistentPartyProjection();
                return;
            }

            // Computed here only to decide on side effects. When the member set or any signed
            // field differs, open friend panels are refreshed and invite windows are closed.
            // RefreshPartyPresentation computes the same check again itself.
            int memberCount = party.Members?.Count ?? 0;
            string signature = BuildProjectionSignature(party);
            bool sameProjection;
            lock (Sync)
            {
                sameProjection = _hasPersistentPartyProjection
                    && string.Equals(_persistentPartyProjectionSignature, signature, StringComparison.Ordinal)
                    && DravanixBackendUtils.GroupPlayers.Count == memberCount;
            }

            if (!sameProjection)
            {
                FriendListInvitePlayerPanel_DravanixPartyFriends_Patch.InvalidateOpenPanelForPartyStateChange();
                // A changed party means this client joined or changed party. Deferred and shown
                // invites no longer apply, so they are dropped and the active window is closed.
                ClearInvitePresentationsAfterPartyJoin();
            }

            RefreshPartyPresentation(party, false);
        });
    }

    /// <summary>
    /// Used when a native screen is about to show. forceRebind makes RefreshPartyPresentation
    /// repaint the PartyInfoPanel even when the projection signature is unchanged.
    /// </summary>
    internal static void RefreshCurrentPartyForNativeShow()
    {
        if (!CanTouchMenuGroupPresentation)
        {
            return;
        }

        DravanixPartySnapshot party = DravanixPartyManager.Exists ? DravanixPartyManager.Instance.CurrentParty : null;
        if (party == null)
        {
            ReleasePersistentPartyProjection();
            return;
        }

        RefreshPartyPresentation(party, true);
    }

    /// <summary>
    /// Makes a screen controller's group collection match the projected party. Each instance field
    /// whose value or declared type fits the group collection type is replaced with a collection
    /// filled from GroupPlayers, and the original value is kept in a lease.
    /// </summary>
    internal static void PrimeNativeReadyGroupController(object controller)
    {
        if (controller == null || DravanixBackendUtils.IsHeadless || DravanixGlobals.IsInRaid || _raidLaunchProjectionSuspended)
        {
            return;
        }

        DravanixPartySnapshot party = DravanixPartyManager.EnsureCreated().CurrentParty;
        // Solo or empty parties leave the controller untouched. The same two-member minimum is
        // checked again on GroupPlayers after the refresh.
        if (party?.Members == null || party.Members.Count < 2)
        {
            return;
        }

        // Refresh our presentation projection, then repair the concrete
        // screen controller field that holds the group collection.
        RefreshPartyPresentation(party, false);
        GClass1628<GroupPlayerViewModelClass> groupPlayers = DravanixBackendUtils.GroupPlayers;
        if (groupPlayers == null || groupPlayers.Count < 2)
        {
            return;
        }

        try
        {
            // Walks from the runtime type up through each base type. DeclaredOnly makes each level
            // return only its own fields, so a field is not visited twice through inheritance.
            for (Type type = controller.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo[] fields = type.GetFields(
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    if (field.IsStatic)
                    {
                        continue;
                    }

                    object currentValue;
                    try
                    {
                        // A field whose getter throws is skipped rather than ending the whole
                        // walk.
                        currentValue = field.GetValue(controller);
                    }
                    catch
                    {
                        continue;
                    }

                    // A field matches if it currently holds a group collection, or if its declared
                    // type is the collection type or a subtype of it. A field declared as object
                    // or as an interface therefore matches only when its value is a group
                    // collection.
                    if (currentValue is not GClass1628<GroupPlayerViewModelClass>
                        && !typeof(GClass1628<GroupPlayerViewModelClass>).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }

                    object readyCollection = BuildCompatibleReadyGroupCollection(field.FieldType, currentValue, groupPlayers);
                    if (readyCollection == null)
                    {
                        continue;
                    }

                    // A lease is added only the first time a field is replaced. Later priming
                    // would otherwise record the replacement collection as the original, and
                    // restore would not bring back the controller's own value.
                    bool alreadyManaged;
                    lock (Sync)
                    {
                        alreadyManaged = NativeReadyControllerFieldLeases.Any(
                            lease => lease.Controller == controller && Equals(lease.Field, field));
                    }

                    try
                    {
                        field.SetValue(controller, readyCollection);
                        if (!alreadyManaged)
                        {
                            lock (Sync)
                            {
                                NativeReadyControllerFieldLeases.Add(
                                    new NativeReadyControllerFieldLease(controller, field, currentValue));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A field that rejects SetValue is logged and skipped, so the other
                        // matching fields are still replaced.
                        DravanixGlobals.LogWarning(
                            "[Dravanix Party] READY controller field '" + type.FullName + "." + field.Name
                            + "' could not be rebound and was skipped: " + ex.GetType().Name + ": " + ex.Message,
                            nameof(PrimeNativeReadyGroupController));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] native READY controller priming failed open: " + ex.GetType().Name + ": " + ex.Message,
                nameof(PrimeNativeReadyGroupController));
        }
    }

    /// <summary>
    /// Builds a value that can be stored in the field. It prefers a fresh instance of the current
    /// value's concrete type, falls back to the field type, and copies players through a
    /// single-parameter Add. If no instance can be made, it returns the source itself when
    /// assignable, otherwise null. For example, a field declared as an interface whose value is
    /// null cannot be instantiated, so the source is returned only if it implements that interface.
    /// </summary>
    private static object BuildCompatibleReadyGroupCollection(
        Type fieldType,
        object currentValue,
        GClass1628<GroupPlayerViewModelClass> source)
    {
        if (fieldType == null || source == null)
        {
            return null;
        }

        // The current value's type is used only if it is concrete and fits the field. Otherwise
        // the declared field type is tried, and it may itself be abstract.
        Type concreteType = currentValue?.GetType();
        if (concreteType == null
            || concreteType.IsAbstract
            || concreteType.IsInterface
            || !fieldType.IsAssignableFrom(concreteType))
        {
            concreteType = fieldType;
        }

        if (!concreteType.IsAbstract && !concreteType.IsInterface)
        {
            try
            {
                // The true argument allows a non-public parameterless constructor. A type without
                // one throws, and the catch below sends it to the source fallback.
                object collection = Activator.CreateInstance(concreteType, true);
                if (collection != null)
                {
                    // Takes the first method named Add that has one parameter able to accept a
                    // GroupPlayerViewModelClass. Overload order decides which Add is used when
                    // several qualify.
                    MethodInfo add = concreteType.GetMethods(
                            BindingFlags.Instance
                            | BindingFlags.Public
                            | BindingFlags.NonPublic)
                        .FirstOrDefault(
                            method =>
                            {
                                if (!string.Equals(method.Name, "Add", StringComparison.Ordinal))
                                {
                                    return false;
                                }

                                ParameterInfo[] parameters = method.GetParameters();
                                return parameters.Length == 1
                                    && parameters[0].ParameterType.IsAssignableFrom(typeof(GroupPlayerViewModelClass));
                            });
                    if (add != null)
                    {
                        foreach (GroupPlayerViewModelClass player in source)
                        {
                            add.Invoke(collection, new object[] { player });
                        }

                        // Even a filled collection is returned only if the field can hold it.
                        // Otherwise the code drops to the source fallback.
                        if (fieldType.IsAssignableFrom(collection.GetType()))
                        {
                            return collection;
                        }
                    }
                }
            }
            catch
            {
                // Some EFT collection constructors are non-public and may
                // throw; fall back to the source collection below.
            }
        }

        return fieldType.IsAssignableFrom(source.GetType()) ? source : null;
    }

    /// <summary>
    /// Copies and clears the leases under the lock, then writes fields outside it, so a restore
    /// failure cannot leave leases behind to be applied twice. Each field gets back exactly the
    /// value it held before the first priming, including null.
    /// </summary>
    internal static void RestoreNativeReadyGroupController()
    {
        NativeReadyControllerFieldLease[] leases;
        lock (Sync)
        {
            if (NativeReadyControllerFieldLeases.Count == 0)
            {
                return;
            }

            leases = NativeReadyControllerFieldLeases.ToArray();
            NativeReadyControllerFieldLeases.Clear();
        }

        foreach (NativeReadyControllerFieldLease lease in leases)
        {
            try
            {
                // A failed write is logged and that lease is discarded. Later leases are still
                // restored.
                lease.Field.SetValue(lease.Controller, lease.OriginalValue);
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning(
                    "[Dravanix Party] could not restore a native READY controller collection: " + ex.Message,
                    nameof(RestoreNativeReadyGroupController));
            }
        }
    }

    /// <summary>
    /// Order matters. Controller fields are restored first, so the game gets back its own
    /// collections, and then the suspension flag blocks further writes. Only after that is
    /// GroupPlayers cleared, and queued refreshes that run afterward see the flag and return.
    /// </summary>
    internal static void SuspendForRaidTransition()
    {
        if (DravanixBackendUtils.IsHeadless)
        {
            return;
        }

        RestoreNativeReadyGroupController();
        lock (Sync)
        {
            // The projection flag and signature are reset, so the first refresh after resuming
            // rebuilds GroupPlayers instead of finding a matching signature.
            _raidLaunchProjectionSuspended = true;
            _hasPersistentPartyProjection = false;
            _persistentPartyProjectionSignature = null;
        }

        DravanixBackendUtils.GroupPlayers.Clear();
        DravanixGlobals.LogInfo(
            "[Dravanix Party] suspended persistent GroupPlayers ownership for native raid transition.",
            nameof(SuspendForRaidTransition));
    }

    /// <summary>
    /// The flag is cleared even on headless or in-raid calls. The party is reprojected only when a
    /// suspension was actually active, and forceRebind makes the info panel repaint.
    /// </summary>
    internal static void ResumeAfterRaidTransition()
    {
        bool wasSuspended;
        lock (Sync)
        {
            wasSuspended = _raidLaunchProjectionSuspended;
            _raidLaunchProjectionSuspended = false;
        }

        if (!wasSuspended || DravanixBackendUtils.IsHeadless || DravanixGlobals.IsInRaid)
        {
            return;
        }

        DravanixPartySnapshot party = DravanixPartyManager.Exists ? DravanixPartyManager.Instance.CurrentParty : null;
        if (party != null)
        {
            RefreshPartyPresentation(party, true);
        }
    }

    /// <summary>
    /// Invites with no snapshot are dropped. Display is marshalled to the main thread because
    /// ShowIncomingInvite touches Unity UI.
    /// </summary>
    internal static void QueueIncomingInvite(PartyInviteReceivedNotification notification)
    {
        if (DravanixBackendUtils.IsHeadless || notification?.Invite == null)
        {
            return;
        }

        AsyncWorker.RunInMainTread(() => ShowIncomingInvite(notification));
    }

    /// <summary>
    /// Wraps a bare pending invite in a notification with no party. ShowIncomingInvite then builds
    /// a one-member party from the inviter's session id and nickname.
    /// </summary>
    internal static void QueuePendingInviteFallback(DravanixPartyInviteSnapshot invite)
    {
        if (invite == null)
        {
            return;
        }

        QueueIncomingInvite(new PartyInviteReceivedNotification
        {
            Invite = invite,
            Party = null
        });
    }

    /// <summary>
    /// Serializes the local profile to base64 with NetDataWriter and sends it through
    /// UpdatePartyPresentation on a worker thread. If serialization fails, the empty string is
    /// still sent. Failed or empty responses and exceptions are logged and not rethrown, and the
    /// caller does not wait for the task.
    /// </summary>
    internal static void PublishLocalPartyPresentation()
    {
        if (DravanixBackendUtils.IsHeadless || DravanixBackendUtils.Profile == null)
        {
            return;
        }

        string visualPayload = string.Empty;
        try
        {
            NetDataWriter writer = new();
            writer.PutProfile(DravanixBackendUtils.Profile);
            visualPayload = Convert.ToBase64String(writer.CopyData());
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Local party-head visual serialization failed open: " + ex.Message,
                nameof(PublishLocalPartyPresentation));
        }

        _ = Task.Run(() =>
        {
            try
            {
                PartyActionResponse response = DravanixRequestHandler.UpdatePartyPresentation(visualPayload, true);
                if (response == null || !response.Success)
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] Could not publish native-menu party presentation state: " + (response?.Error ?? "empty response"),
                        nameof(PublishLocalPartyPresentation));
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning(
                    "[Dravanix Party] Could not publish native-menu party presentation state: " + ex.Message,
                    nameof(PublishLocalPartyPresentation));
            }
        });
    }

    /// <summary>
    /// An invite can be acted on only while the client has no current party and the manager still
    /// lists a pending invite with this exact party id (ordinal match). Blank ids are never
    /// actionable.
    /// </summary>
    private static bool IsInviteActionable(string partyId)
    {
        if (string.IsNullOrWhiteSpace(partyId))
        {
            return false;
        }

        DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
        if (manager.CurrentParty != null)
        {
            return false;
        }

        return manager.PendingInvites.Any(invite => string.Equals(invite.PartyId, partyId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Forgets both the deferred notification and the synthetic-invite mark for one party. Removing
    /// an id that is absent does nothing.
    /// </summary>
    private static void DropDeferredInvite(string partyId)
    {
        lock (Sync)
        {
            DeferredIncomingInvites.Remove(partyId);
            SyntheticInvitePartyIds.Remove(partyId);
        }
    }

    /// <summary>
    /// Both invite collections are cleared under the lock, but the window is closed outside it,
    /// because CloseNativeInviteWindow takes the same lock itself.
    /// </summary>
    private static void ClearInvitePresentationsAfterPartyJoin()
    {
        GroupInviteWindow window;
        string partyId;
        lock (Sync)
        {
            DeferredIncomingInvites.Clear();
            SyntheticInvitePartyIds.Clear();
            window = _activeInviteWindow;
            partyId = _activeInvitePartyId;
        }

        if (window != null)
        {
            CloseNativeInviteWindow(window, partyId);
        }
    }

    /// <summary>
    /// Called when the menu can show UI. Raid suspension is lifted first, then the deferred invites
    /// are drained. The map is cleared before the invites are shown, so an invite that is deferred
    /// again (for example, the controller is still missing) goes back into the map for the next
    /// call.
    /// </summary>
    internal static void OnMenuScreenReady()
    {
        ResumeAfterRaidTransition();

        PartyInviteReceivedNotification[] invites;
        lock (Sync)
        {
            if (DeferredIncomingInvites.Count == 0)
            {
                return;
            }

            invites = DeferredIncomingInvites.Values.ToArray();
            DeferredIncomingInvites.Clear();
        }

        foreach (PartyInviteReceivedNotification invite in invites)
        {
            ShowIncomingInvite(invite);
        }
    }

    /// <summary>
    /// Stale invites are dropped instead of stored. Invites that are still actionable replace any
    /// earlier entry for the same party.
    /// </summary>
    private static void DeferIncomingInvite(PartyInviteReceivedNotification notification, string reason)
    {
        if (notification?.Invite == null || string.IsNullOrWhiteSpace(notification.Invite.PartyId))
        {
            return;
        }

        if (!IsInviteActionable(notification.Invite.PartyId))
        {
            DropDeferredInvite(notification.Invite.PartyId);
            return;
        }

        lock (Sync)
        {
            DeferredIncomingInvites[notification.Invite.PartyId] = notification;
        }

        DravanixGlobals.LogInfo(
            "[Dravanix Party] Deferred native invite " + notification.Invite.PartyId + " until the native menu is ready: " + reason + ".",
            nameof(DeferIncomingInvite));
    }

    /// <summary>
    /// All three references are required, and a partial set is ignored. The stock raid button is
    /// hidden as soon as the panel is captured.
    /// </summary>
    internal static void CaptureNativeGroupPanel(
        GroupPanel panel,
        MatchmakerPlayerControllerClass controller,
        SocialNetworkClass socialNetwork)
    {
        if (panel == null || controller == null || socialNetwork == null)
        {
            return;
        }

        _nativeGroupPanel = panel;
        _nativeGroupPanelController = controller;
        _nativeGroupPanelSocialNetwork = socialNetwork;
        SuppressStockGroupRaidEntry(panel);
    }

    internal static void SuppressStockGroupRaidEntry(BaseGroupPanel panel = null)
    {
        if (!CanTouchMenuGroupPresentation)
        {
            return;
        }

        // Falls back to the captured panel when none is passed, so a call with no arguments acts
        // on the last panel seen.
        panel ??= _nativeGroupPanel;
        if (panel == null)
        {
            return;
        }

        try
        {
            // Reads the private _inRaidButton through the cached FieldInfo. If the field is
            // missing or holds something other than a Button, the code takes the log-once failure
            // path.
            Button stockButton = StockGroupInRaidButtonField?.GetValue(panel) as Button;
            if (stockButton == null)
            {
                if (!_loggedStockGroupRaidEntryResolveFailure)
                {
                    _loggedStockGroupRaidEntryResolveFailure = true;
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] Could not resolve EFT.UI.BaseGroupPanel._inRaidButton; stock raid/insurance entry suppression could not be asserted.",
                        nameof(SuppressStockGroupRaidEntry));
                }

                return;
            }

            // The button is made non-interactable and also deactivated, and both steps are
            // repeated on every call because Show may enable it again.
            stockButton.interactable = false;
            stockButton.gameObject.SetActive(false);
            if (!_loggedStockGroupRaidEntrySuppressed)
            {
                _loggedStockGroupRaidEntrySuppressed = true;
                DravanixGlobals.LogInfo(
                    "[Dravanix Party] Suppressed EFT.UI.BaseGroupPanel._inRaidButton; the stock menu insurance entry is permanently unavailable while this client owns the menu flow.",
                    nameof(SuppressStockGroupRaidEntry));
            }
        }
        catch (Exception ex)
        {
            if (!_loggedStockGroupRaidEntryResolveFailure)
            {
                _loggedStockGroupRaidEntryResolveFailure = true;
                DravanixGlobals.LogWarning(
                    "[Dravanix Party] BaseGroupPanel stock raid-entry suppression failed open: " + ex.Message,
                    nameof(SuppressStockGroupRaidEntry));
            }
        }
    }

    /// <summary>
    /// Rebind a live native panel so it reflects the current GroupPlayers
    /// without requiring the user to leave and reopen the Team screen.
    /// </summary>
    private static void RebindNativeGroupPanel()
    {
        // Skips the rebind when one is already running, when any captured reference is missing, or
        // when the panel is not active in the hierarchy, so hidden screens are not shown again.
        if (_nativeGroupPanelRebindInProgress
            || _nativeGroupPanel == null
            || _nativeGroupPanelController == null
            || _nativeGroupPanelSocialNetwork == null)
        {
            return;
        }

        if (!_nativeGroupPanel.gameObject.activeInHierarchy)
        {
            return;
        }

        try
        {
            _nativeGroupPanelRebindInProgress = true;
            // Show is called again with the captured controller so the panel reads the current
            // GroupPlayers. The stock raid button is hidden again right after, since Show may
            // bring it back.
            _nativeGroupPanel.Show(_nativeGroupPanelController, _nativeGroupPanelSocialNetwork);
            SuppressStockGroupRaidEntry(_nativeGroupPanel);
            DravanixGlobals.LogInfo(
                string.Format("[Dravanix Party] Rebound EFT native GroupPanel to {0} persistent member(s).", DravanixBackendUtils.GroupPlayers.Count),
                nameof(RebindNativeGroupPanel));
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Native GroupPanel rebind failed open: " + ex.Message,
                nameof(RebindNativeGroupPanel));
        }
        finally
        {
            // Cleared in finally, so a throwing Show cannot leave later rebinds blocked.
            _nativeGroupPanelRebindInProgress = false;
        }
    }

    /// <summary>
    /// Rebuilds GroupPlayers from the snapshot only when the signature or member count differs from
    /// the last projection, then updates the info panel and group panel. When nothing changed,
    /// forceRebind only repaints the info panel.
    /// </summary>
    private static void RefreshPartyPresentation(DravanixPartySnapshot party, bool forceRebind)
    {
        if (party == null)
        {
            ReleasePersistentPartyProjection();
            return;
        }

        try
        {
            int memberCount = party.Members?.Count ?? 0;
            string signature = BuildProjectionSignature(party);
            bool sameProjection;
            lock (Sync)
            {
                sameProjection = _hasPersistentPartyProjection
                    && string.Equals(_persistentPartyProjectionSignature, signature, StringComparison.Ordinal)
                    && DravanixBackendUtils.GroupPlayers.Count == memberCount;
            }

            // The group panel is not rebound on this path. Only the PartyInfoPanel is repainted,
            // and only when forceRebind is set.
            if (sameProjection)
            {
                if (forceRebind)
                {
                    RefreshNativePartyInfoPanel();
                }

                return;
            }

            // GroupPlayers is cleared and refilled in leader-first order. If a view-model build
            // throws partway through, the flag below stays unset and the next call rebuilds from
            // scratch.
            DravanixBackendUtils.GroupPlayers.Clear();
            if (party.Members != null)
            {
                foreach (DravanixPartyMemberSnapshot member in GetLiveReadyOrderedMembers(party))
                {
                    DravanixBackendUtils.GroupPlayers.Add(BuildNativePlayerViewModel(member));
                }
            }

            // Recorded only after every member was added, so a partial projection never has a
            // matching signature.
            lock (Sync)
            {
                _hasPersistentPartyProjection = true;
                _persistentPartyProjectionSignature = signature;
            }

            DravanixGlobals.LogInfo(
                string.Format("[Dravanix Party] Phase 2B native GroupPanel projection refreshed: {0} member(s).", memberCount),
                nameof(RefreshPartyPresentation));
            RefreshNativePartyInfoPanel();
            RebindNativeGroupPanel();
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Native GroupPanel projection failed open; Foundation fallback is retired: " + ex.Message,
                nameof(RefreshPartyPresentation));
        }
    }

    /// <summary>
    /// Reaches MenuUI's private _partyInfoPanel through Harmony Traverse, then closes and shows it
    /// with GroupPlayers and the local profile. It returns quietly when the menu, the profile or
    /// the panel is not available.
    /// </summary>
    private static void RefreshNativePartyInfoPanel()
    {
        try
        {
            if (!Singleton<MenuUI>.Instantiated || DravanixBackendUtils.Profile == null)
            {
                return;
            }

            MatchmakerTimeHasCome timeHasCome = Singleton<MenuUI>.Instance?.MatchmakerTimeHasCome;
            if (timeHasCome == null)
            {
                return;
            }

            PartyInfoPanel panel = Traverse.Create(timeHasCome)
                .Field("_partyInfoPanel")
                .GetValue<PartyInfoPanel>();
            if (panel == null)
            {
                return;
            }

            panel.Close();
            panel.Show(DravanixBackendUtils.GroupPlayers, DravanixBackendUtils.Profile, false);
            panel.SetEquipmentViewClicksAvailable(true);

            DravanixGlobals.LogInfo(
                string.Format("[Dravanix Party] Rebound native PartyInfoPanel to {0} persistent member(s).", DravanixBackendUtils.GroupPlayers.Count),
                nameof(RefreshNativePartyInfoPanel));
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Native PartyInfoPanel rebind failed open: " + ex.Message,
                nameof(RefreshNativePartyInfoPanel));
        }
    }

    /// <summary>
    /// Returns the members with the leader first, then the others in their original order, with
    /// null entries left out. For example, [A, B(leader), C] becomes [B, A, C]. If no leader is
    /// found, the order is unchanged apart from removing nulls.
    /// </summary>
    internal static IReadOnlyList<DravanixPartyMemberSnapshot> GetLiveReadyOrderedMembers(DravanixPartySnapshot party)
    {
        if (party?.Members == null || party.Members.Count == 0)
        {
            return Array.Empty<DravanixPartyMemberSnapshot>();
        }

        List<DravanixPartyMemberSnapshot> ordered = new(party.Members.Count);
        // The IsLeader flag wins. LeaderSessionId is consulted only when no member has the flag
        // set. If several members are flagged, the first one is treated as leader.
        DravanixPartyMemberSnapshot leader = party.Members.FirstOrDefault(member => member != null && member.IsLeader)
            ?? party.Members.FirstOrDefault(member =>
                member != null && string.Equals(member.SessionId, party.LeaderSessionId, StringComparison.Ordinal));
        if (leader != null)
        {
            ordered.Add(leader);
        }

        foreach (DravanixPartyMemberSnapshot member in party.Members)
        {
            // ReferenceEquals keeps the chosen leader from appearing twice. A second, separate
            // member object with the same data is still added.
            if (member != null && !ReferenceEquals(member, leader))
            {
                ordered.Add(member);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Joins each member's fields with one control-character separator and joins the members with
    /// another, keeping their order. Any change, such as a ready toggle, a reconnect or a reordered
    /// list, gives a new string and a rebuild. The visual payload enters only as a string hash, and
    /// an empty party yields the empty string.
    /// </summary>
    private static string BuildProjectionSignature(DravanixPartySnapshot party)
    {
        if (party?.Members == null || party.Members.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(
            "\u001F",
            party.Members.Select(member => string.Join(
                "\u001E",
                member?.SessionId ?? string.Empty,
                member?.AccountId ?? string.Empty,
                member?.ProfileId ?? string.Empty,
                member?.Nickname ?? string.Empty,
                member?.Level.ToString() ?? "0",
                member?.Side ?? string.Empty,
                member?.GameVersion ?? string.Empty,
                member?.MemberCategory ?? string.Empty,
                member?.SelectedMemberCategory ?? string.Empty,
                StringComparer.Ordinal.GetHashCode(member?.VisualRepresentation ?? string.Empty).ToString(),
                member != null && member.Connected ? "1" : "0",
                member != null && member.IsLeader ? "1" : "0",
                member != null && member.IsReady ? "1" : "0")));
    }

    /// <summary>
    /// Controller leases are always restored. GroupPlayers is cleared and the panel rebound only if
    /// a projection existed, so repeated calls with no party do not touch the UI.
    /// </summary>
    private static void ReleasePersistentPartyProjection()
    {
        // Clear the projected group only after a persistent Dravanix party ends.
        RestoreNativeReadyGroupController();
        bool hadProjection;
        lock (Sync)
        {
            hadProjection = _hasPersistentPartyProjection;
            _hasPersistentPartyProjection = false;
            _persistentPartyProjectionSignature = null;
        }

        if (!hadProjection)
        {
            return;
        }

        DravanixBackendUtils.GroupPlayers.Clear();
        RebindNativeGroupPanel();
        DravanixGlobals.LogInfo(
            "[Dravanix Party] Persistent-party GroupPanel projection released; native solo group state is authoritative.",
            nameof(ReleasePersistentPartyProjection));
    }

    /// <summary>
    /// Shows the game's invite window for an actionable invite. Stale invites are dropped and
    /// logged, and if the matchmaker controller is missing or showing the window throws, the invite
    /// is deferred instead.
    /// </summary>
    private static void ShowIncomingInvite(PartyInviteReceivedNotification notification)
    {
        DravanixPartyInviteSnapshot inviteSnapshot = notification?.Invite;
        if (inviteSnapshot == null || !IsInviteActionable(inviteSnapshot.PartyId))
        {
            if (inviteSnapshot != null)
            {
                DropDeferredInvite(inviteSnapshot.PartyId);
                DravanixGlobals.LogInfo(
                    "[Dravanix Party] Dropped stale native invite presentation for " + inviteSnapshot.PartyId + "; it is no longer pending or the client already joined a party.",
                    nameof(ShowIncomingInvite));
            }

            return;
        }

        try
        {
            // Before the application and its matchmaker controller exist there is nowhere to show
            // the window, so OnMenuScreenReady retries the invite later.
            if (!TarkovApplication.Exist(out TarkovApplication application) || application.matchmakerPlayerController == null)
            {
                DeferIncomingInvite(notification, "native matchmaker controller is not initialized");
                return;
            }

            DravanixPartySnapshot party = notification.Party;
            // The inviter row comes from the party members by session id. If the party is absent
            // or the inviter is not among the members, a minimal leader row is made from the
            // invite's session id and nickname.
            DravanixPartyMemberSnapshot inviter = party?.Members?.FirstOrDefault(member =>
                                                  string.Equals(member.SessionId, inviteSnapshot.InviterSessionId, StringComparison.Ordinal))
                                              ?? new DravanixPartyMemberSnapshot
                                              {
                                                  SessionId = inviteSnapshot.InviterSessionId,
                                                  Nickname = inviteSnapshot.InviterNickname,
                                                  IsLeader = true,
                                                  Connected = true
                                              };
            GroupPlayerDataClass fromProfile = BuildNativePlayerData(inviter);
            // Without a party snapshot the window lists only the inviter.
            GroupPlayerDataClass[] members = party?.Members?.Select(BuildNativePlayerData).ToArray()
                ?? new[] { fromProfile };

            PartyInviteClass nativeInvite = new()
            {
                // The backend party id serves as both the invite id and the
                // request id.
                Id = inviteSnapshot.PartyId,
                RequestId = inviteSnapshot.PartyId,
                From = inviteSnapshot.InviterSessionId,
                To = DravanixPartyManager.EnsureCreated().LocalSessionId,
                FromProfile = fromProfile,
                Members = members
            };

            // Only one native invite window is kept open; a new invite replaces the previous one.
            // It is closed first, since closing forgets its party id, which may be this one.
            if (_activeInviteWindow != null)
            {
                // Closing the old window also removes its party id from SyntheticInvitePartyIds
                // and clears the active window fields.
                CloseNativeInviteWindow(_activeInviteWindow, _activeInvitePartyId);
            }

            lock (Sync)
            {
                // Marked before the window opens, so TryResolvePartyId can map the window's invite
                // id back to this party even if the manager's pending list no longer has it.
                SyntheticInvitePartyIds.Add(inviteSnapshot.PartyId);
            }

            application.matchmakerPlayerController.ShowInviteInGroupWindow(nativeInvite);
            DravanixGlobals.LogInfo(
                "[Dravanix Party] Phase 2B opened EFT's native GroupInviteWindow for " + inviteSnapshot.InviterNickname + ".",
                nameof(ShowIncomingInvite));
        }
        catch (Exception ex)
        {
            // Any exception, including one from the window call, results in a deferral.
            // DeferIncomingInvite still drops the invite if it is no longer actionable.
            DeferIncomingInvite(notification, "native incoming invite presentation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes over the window's buttons. ACCEPT and DECLINE (and the close button, when present)
    /// call BeginNativeInviteDecision with the resolved party id. Invites that cannot be resolved
    /// are ignored, and stale invites close the window at once.
    /// </summary>
    internal static void RewireNativeInviteWindow(GroupInviteWindow window, PartyInviteClass nativeInvite)
    {
        if (window == null || nativeInvite == null || !TryResolvePartyId(
                nativeInvite.Id,
                nativeInvite.RequestId,
                out string partyId))
        {
            return;
        }

        try
        {
            if (!IsInviteActionable(partyId))
            {
                CloseNativeInviteWindow(window, partyId);
                return;
            }

            DefaultUIButton acceptButton = window.AcceptButton;
            // The cancel button is private, so it is found by walking base types with FindField.
            // AcceptButton is read directly.
            FieldInfo cancelField = FindField(window.GetType(), "_cancelButton");
            DefaultUIButton cancelButton = cancelField?.GetValue(window) as DefaultUIButton;
            if (acceptButton == null || cancelButton == null)
            {
                // Without both buttons the window stays as the game built it, and EnableFallback
                // only writes a log line.
                EnableFallback("native GroupInviteWindow buttons could not be resolved");
                return;
            }

            // Recorded so a later invite or a party join can close this window.
            _activeInviteWindow = window;
            _activeInvitePartyId = partyId;

            // Both buttons are enabled, activated and made interactable, whatever state the game
            // left them in, so the new handlers can be reached.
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

            // Bind our async party decision. Closing the window through the
            // outer X declines the invite.
            acceptButton.OnClick.RemoveAllListeners();
            // Removing all listeners drops the game's own handlers, so a click only starts the
            // mod's decision call.
            cancelButton.OnClick.RemoveAllListeners();
            acceptButton.OnClick.AddListener(() => BeginNativeInviteDecision(
                partyId,
                true,
                window,
                acceptButton,
                cancelButton));
            cancelButton.OnClick.AddListener(() => BeginNativeInviteDecision(
                partyId,
                false,
                window,
                acceptButton,
                cancelButton));
            // Runs after the handlers are bound, and any failure in it is logged inside the
            // method, so the buttons stay wired even if the text lookup fails.
            ExpandNativeInviteNickname(window, nativeInvite);

            if (window.CloseButton != null)
            {
                window.CloseButton.onClick.RemoveAllListeners();
                // The close button's listeners are replaced too, so closing the window counts as a
                // decline rather than leaving the invite pending.
                window.CloseButton.onClick.AddListener(() =>
                    BeginNativeInviteDecision(partyId, false, window, acceptButton, cancelButton));
            }

            DravanixGlobals.LogInfo(
                "[Dravanix Party] Phase 2B wired native ACCEPT/DECLINE for party "
                + partyId + ".",
                nameof(RewireNativeInviteWindow));
        }
        catch (Exception ex)
        {
            EnableFallback("native invite button wiring failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Finds the text element that shows the inviter's name, either exactly or cut short with
    /// trailing dots or an ellipsis, and writes the full name into it. For "Commander123" shown as
    /// "Comm...", trimming gives "Comm" (4 characters, at least 3, shorter than 12, a prefix), so
    /// it matches. At most 15 characters are then shown.
    /// </summary>
    private static void ExpandNativeInviteNickname(GroupInviteWindow window, PartyInviteClass nativeInvite)
    {
        string nickname = nativeInvite?.FromProfile?.Info?.Nickname;
        if (window == null || string.IsNullOrWhiteSpace(nickname))
        {
            return;
        }

        try
        {
            TMP_Text nicknameText = null;
            foreach (TMP_Text text in window.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null)
                {
                    continue;
                }

                string current = (text.text ?? string.Empty).Trim();
                if (string.Equals(current, nickname, StringComparison.Ordinal))
                {
                    nicknameText = text;
                    break;
                }

                // Candidates shorter than three characters are rejected, so short labels are not
                // taken as a prefix of the name.
                string clampedCandidate = current.TrimEnd('.', '…').Trim();
                if (clampedCandidate.Length >= 3
                    && clampedCandidate.Length < nickname.Length
                    && nickname.StartsWith(clampedCandidate, StringComparison.Ordinal))
                {
                    nicknameText = text;
                    break;
                }
            }

            if (nicknameText == null)
            {
                return;
            }

            nicknameText.text = nickname;
            // Caps the visible characters at 15. A 12-character name shows fully, and a
            // 20-character name shows its first 15.
            nicknameText.maxVisibleCharacters = Math.Min(15, nickname.Length);
            nicknameText.enableWordWrapping = false;
            nicknameText.enableAutoSizing = true;
            // Allows auto-sizing to shrink the text to 65 percent of its current size, but never
            // below 10. A size of 20 lowers the minimum to 13, and a size of 12 is held at 10. The
            // maximum is kept at least at the current size.
            nicknameText.fontSizeMin = Math.Max(10f, nicknameText.fontSize * 0.65f);
            nicknameText.fontSizeMax = Math.Max(nicknameText.fontSizeMax, nicknameText.fontSize);
            nicknameText.overflowMode = TextOverflowModes.Overflow;
            nicknameText.SetAllDirty();
            DravanixGlobals.LogInfo(
                string.Format(
                    "[Dravanix Party] Native invite nickname presentation expanded for {0}-character name '{1}'.",
                    nickname.Length,
                    nickname),
                nameof(ExpandNativeInviteNickname));
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Native invite nickname expansion failed open: " + ex.Message,
                nameof(ExpandNativeInviteNickname));
        }
    }

    /// <summary>
    /// Same matching as the inviter name, applied to every distinct member nickname. Each text
    /// element takes the first name it matches, and elements with blank text are skipped. The font
    /// floor here is 60 percent with a minimum of 9: size 20 allows 12, and size 14 is held at 9.
    /// </summary>
    internal static void ExpandNativePartyMemberNicknames(GroupInviteWindow window, IEnumerable<GroupPlayerDataClass> members)
    {
        if (window == null || members == null)
        {
            return;
        }

        try
        {
            // Blank names are removed and duplicates collapsed by ordinal comparison, so each name
            // is tried once per text element.
            string[] names = members
                .Select(member => member?.Info?.Nickname)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (names.Length == 0)
            {
                return;
            }

            foreach (TMP_Text text in window.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null)
                {
                    continue;
                }

                string current = (text.text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(current))
                {
                    continue;
                }

                foreach (string name in names)
                {
                    // A text element matches a name if it equals it exactly, or if, after trailing
                    // dots and ellipses are removed, it is a prefix of at least three characters
                    // that is shorter than the name.
                    string clampedCandidate = current.TrimEnd('.', '…').Trim();
                    if (!string.Equals(current, name, StringComparison.Ordinal)
                        && !(clampedCandidate.Length >= 3
                            && clampedCandidate.Length < name.Length
                            && name.StartsWith(clampedCandidate, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    text.text = name;
                    text.maxVisibleCharacters = Math.Min(15, name.Length);
                    text.enableWordWrapping = false;
                    text.enableAutoSizing = true;
                    text.fontSizeMin = Math.Max(9f, text.fontSize * 0.6f);
                    text.fontSizeMax = Math.Max(text.fontSizeMax, text.fontSize);
                    text.overflowMode = TextOverflowModes.Overflow;
                    text.SetAllDirty();
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Native party-member nickname expansion failed open: " + ex.Message,
                nameof(ExpandNativePartyMemberNicknames));
        }
    }


    /// <summary>
    /// Sends the accept or decline call for one party. Both buttons are locked until the call
    /// reports back, and on success the window is closed on the main thread. On failure the window
    /// is closed if the invite is gone, and otherwise the buttons are unlocked.
    /// </summary>
    private static void BeginNativeInviteDecision(
        string partyId,
        bool accept,
        GroupInviteWindow window,
        DefaultUIButton acceptButton,
        DefaultUIButton cancelButton)
    {
        if (string.IsNullOrWhiteSpace(partyId))
        {
            return;
        }

        // Locking both buttons stops a second click from sending another request while the first
        // is pending.
        acceptButton.Interactable = false;
        cancelButton.Interactable = false;

        // The callbacks are wrapped in RunInMainTread because the manager may call them from
        // another thread, and they touch Unity objects.
        void OnSuccess()
        {
            AsyncWorker.RunInMainTread(() =>
            {
                CloseNativeInviteWindow(window, partyId);
                lock (Sync)
                {
                    SyntheticInvitePartyIds.Remove(partyId);
                }
            });
        }

        void OnFail(string message)
        {
            AsyncWorker.RunInMainTread(() =>
            {
                // The invite is treated as finished when it is no longer actionable, when the
                // client already has a party, or when the message equals one of the two server
                // strings. The comparison is ordinal and exact, so reworded messages count as
                // retryable.
                if (!IsInviteActionable(partyId)
                    || DravanixPartyManager.EnsureCreated().CurrentParty != null
                    || string.Equals(message, "You are already in a party.", StringComparison.Ordinal)
                    || string.Equals(message, "That party invite is no longer available.", StringComparison.Ordinal))
                {
                    // The pending invite, the deferred entry and the window are all dropped, so
                    // the same invite is not shown again.
                    DravanixPartyManager.EnsureCreated().DiscardPendingInvite(partyId);
                    DropDeferredInvite(partyId);
                    CloseNativeInviteWindow(window, partyId);
                    return;
                }

                if (window != null)
                {
                    acceptButton.Interactable = true;
                    cancelButton.Interactable = true;
                }
            });
            // Logged on the thread that called OnFail, before or alongside the queued UI work.
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Native invite decision failed: " + message,
                nameof(BeginNativeInviteDecision));
        }

        if (accept)
        {
            DravanixPartyManager.EnsureCreated().AcceptInvite(partyId, OnSuccess, OnFail);
        }
        else
        {
            DravanixPartyManager.EnsureCreated().DeclineInvite(partyId, OnSuccess, OnFail);
        }
    }

    /// <summary>
    /// Lets callers route the game's own accept or decline into the party manager. It returns false
    /// when the id does not resolve to a pending or synthetic party. On success it closes whatever
    /// window is active at that moment, not a particular one.
    /// </summary>
    internal static bool TryHandleNativeAcceptDecline(string nativeInviteId, bool accept)
    {
        if (!TryResolvePartyId(nativeInviteId, null, out string partyId))
        {
            return false;
        }

        if (accept)
        {
            DravanixPartyManager.EnsureCreated().AcceptInvite(
                partyId,
                () => AsyncWorker.RunInMainTread(() => CloseNativeInviteWindow(_activeInviteWindow, partyId)),
                null);
        }
        else
        {
            DravanixPartyManager.EnsureCreated().DeclineInvite(
                partyId,
                () => AsyncWorker.RunInMainTread(() => CloseNativeInviteWindow(_activeInviteWindow, partyId)),
                null);
        }

        return true;
    }

    /// <summary>
    /// Pending invites are checked first, matching either token. Synthetic ids are checked next,
    /// with the first token before the second. Null or blank tokens never match a synthetic id.
    /// </summary>
    private static bool TryResolvePartyId(string firstToken, string secondToken, out string partyId)
    {
        partyId = null;
        foreach (DravanixPartyInviteSnapshot invite in DravanixPartyManager.EnsureCreated().PendingInvites)
        {
            if (string.Equals(invite.PartyId, firstToken, StringComparison.Ordinal)
                || string.Equals(invite.PartyId, secondToken, StringComparison.Ordinal))
            {
                partyId = invite.PartyId;
                return true;
            }
        }

        lock (Sync)
        {
            if (!string.IsNullOrWhiteSpace(firstToken) && SyntheticInvitePartyIds.Contains(firstToken))
            {
                partyId = firstToken;
                return true;
            }

            if (!string.IsNullOrWhiteSpace(secondToken) && SyntheticInvitePartyIds.Contains(secondToken))
            {
                partyId = secondToken;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Strips the mod's listeners and re-enables the buttons before closing, so the game's window
    /// is left in its normal state for the next time it is used. Then the synthetic id is
    /// forgotten, and the active window fields are cleared if they refer to this window or this
    /// party.
    /// </summary>
    private static void CloseNativeInviteWindow(GroupInviteWindow window, string partyId)
    {
        try
        {
            if (window != null)
            {
                DefaultUIButton acceptButton = window.AcceptButton;
                DefaultUIButton cancelButton = FindField(window.GetType(), "_cancelButton")?.GetValue(window) as DefaultUIButton;
                if (acceptButton != null)
                {
                    acceptButton.OnClick.RemoveAllListeners();
                    acceptButton.enabled = true;
                    acceptButton.Interactable = true;
                }

                if (cancelButton != null)
                {
                    cancelButton.OnClick.RemoveAllListeners();
                    cancelButton.enabled = true;
                    cancelButton.Interactable = true;
                }

                if (window.CloseButton != null)
                {
                    window.CloseButton.onClick.RemoveAllListeners();
                    window.CloseButton.interactable = true;
                }
            }

            // Closing happens inside the try, so a throwing Close is logged and the bookkeeping
            // below still runs.
            window?.Close();
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Native invite window close failed open: " + ex.Message,
                nameof(CloseNativeInviteWindow));
        }

        lock (Sync)
        {
            if (!string.IsNullOrWhiteSpace(partyId))
            {
                SyntheticInvitePartyIds.Remove(partyId);
            }
        }

        // Matching either the window or the party id is enough. Closing by id alone also clears a
        // tracked window for that party, even when the window passed in is null.
        if (ReferenceEquals(_activeInviteWindow, window) || string.Equals(_activeInvitePartyId, partyId, StringComparison.Ordinal))
        {
            _activeInviteWindow = null;
            _activeInvitePartyId = null;
        }
    }

    /// <summary>
    /// Writes a warning only; nothing else is shown to the user.
    /// </summary>
    private static void EnableFallback(string reason)
    {
        DravanixGlobals.LogWarning(
            "[Dravanix Party] Native invite presentation failed; retired Foundation fallback will not be shown: " + reason + ".",
            nameof(EnableFallback));
    }

    /// <summary>
    /// Builds a full view model from a resolved profile, including level, health and visual
    /// equipment. If no profile is found, or building from it throws, the row is built from the
    /// snapshot fields alone through BuildNativePlayerData.
    /// </summary>
    private static GroupPlayerViewModelClass BuildNativePlayerViewModel(DravanixPartyMemberSnapshot member)
    {
        if (TryResolvePresentationProfile(member, out Profile profile))
        {
            try
            {
                InfoClass info = profile.Info;
                // The profile's corrected nickname is preferred, then the snapshot nickname, then
                // "Unknown". The same value fills both Nickname and SavageNickname.
                string profileNickname = GClass945.GetCorrectedNickname(profile);
                string nickname = string.IsNullOrWhiteSpace(profileNickname)
                    ? (string.IsNullOrWhiteSpace(member?.Nickname) ? "Unknown" : member.Nickname)
                    : profileNickname;
                return new GroupPlayerViewModelClass(new GroupPlayerDataClass
                {
                    AccountId = profile.AccountId,
                    Id = profile.Id,
                    IsLeader = member?.IsLeader ?? false,
                    IsReady = member?.IsReady ?? false,
                    LookingForGroup = false,
                    Info = new GClass1410
                    {
                        Level = info.Level,
                        PrestigeLevel = info.PrestigeLevel,
                        MemberCategory = info.MemberCategory,
                        SelectedMemberCategory = info.SelectedMemberCategory,
                        Nickname = nickname,
                        Side = info.Side,
                        SavageLockTime = info.SavageLockTime,
                        SavageNickname = nickname,
                        GameVersion = info.GameVersion ?? string.Empty,
                        HasCoopExtension = info.HasCoopExtension,
                        Health = profile.Health
                    }
                })
                {
                    // Equipment visuals come from the resolved profile. The snapshot-only path
                    // below sets them to null.
                    PlayerVisualRepresentation = profile.GetVisualEquipmentState(false)
                };
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning(
                    "[Dravanix Party] Full native party view-model build failed for "
                    + (member?.Nickname ?? "<unknown>")
                    + "; falling back to snapshot identity: " + ex.Message,
                    nameof(BuildNativePlayerViewModel));
            }
        }

        return new GroupPlayerViewModelClass(BuildNativePlayerData(member));
    }

    /// <summary>
    /// The local member, found by matching session id, uses the live local profile. Other members
    /// are decoded from their base64 VisualRepresentation with NetDataReader.GetProfile, the
    /// reverse of the PutProfile format written in PublishLocalPartyPresentation. Blank,
    /// undecodable or null results return false.
    /// </summary>
    private static bool TryResolvePresentationProfile(DravanixPartyMemberSnapshot member, out Profile profile)
    {
        profile = null;
        if (member == null)
        {
            return false;
        }

        if (string.Equals(member.SessionId, DravanixPartyManager.EnsureCreated().LocalSessionId, StringComparison.Ordinal)
            && DravanixBackendUtils.Profile != null)
        {
            profile = DravanixBackendUtils.Profile;
            return true;
        }

        if (string.IsNullOrWhiteSpace(member.VisualRepresentation))
        {
            return false;
        }

        try
        {
            NetDataReader reader = new(Convert.FromBase64String(member.VisualRepresentation));
            profile = reader.GetProfile();
            return profile != null;
        }
        catch (Exception ex)
        {
            DravanixGlobals.LogWarning(
                "[Dravanix Party] Could not restore full native party profile for "
                + (member.Nickname ?? "<unknown>") + ": " + ex.Message,
                nameof(TryResolvePresentationProfile));
            profile = null;
            return false;
        }
    }

    /// <summary>
    /// Makes an identity-only row. A missing account or profile id falls back to the session id,
    /// and a blank nickname becomes "Unknown". Prestige, savage lock time and visuals are zeroed.
    /// For example, {SessionId "s1", AccountId "", ProfileId ""} gives AccountId "s1" and Id "s1".
    /// </summary>
    internal static GroupPlayerDataClass BuildNativePlayerData(DravanixPartyMemberSnapshot member)
    {
        string nickname = string.IsNullOrWhiteSpace(member?.Nickname) ? "Unknown" : member.Nickname;
        string accountId = string.IsNullOrWhiteSpace(member?.AccountId) ? member?.SessionId : member.AccountId;
        string profileId = string.IsNullOrWhiteSpace(member?.ProfileId) ? member?.SessionId : member.ProfileId;
        EPlayerSide side = default;
        if (!string.IsNullOrWhiteSpace(member?.Side))
        {
            // Parsing ignores case. An unparsable value makes TryParse write the enum's zero
            // value, so the field does not keep the earlier default.
            Enum.TryParse(member.Side, true, out side);
        }

        EMemberCategory memberCategory = EMemberCategory.Default;
        EMemberCategory selectedCategory = EMemberCategory.Default;
        if (!string.IsNullOrWhiteSpace(member?.MemberCategory))
        {
            Enum.TryParse(member.MemberCategory, true, out memberCategory);
        }

        if (!string.IsNullOrWhiteSpace(member?.SelectedMemberCategory))
        {
            Enum.TryParse(member.SelectedMemberCategory, true, out selectedCategory);
        }

        return new GroupPlayerDataClass
        {
            AccountId = accountId ?? string.Empty,
            Id = profileId ?? string.Empty,
            LookingForGroup = false,
            IsLeader = member?.IsLeader ?? false,
            IsReady = member?.IsReady ?? false,
            Info = new GClass1410
            {
                // Keep this as a member identity row, not player stats.
                Level = member?.Level ?? 0,
                PrestigeLevel = 0,
                MemberCategory = memberCategory,
                SelectedMemberCategory = selectedCategory,
                SavageLockTime = 0d,
                SavageNickname = nickname,
                GameVersion = member?.GameVersion ?? string.Empty,
                Nickname = nickname,
                Side = side,
                HasCoopExtension = true
            },
            PlayerVisualRepresentation = null
        };
    }

    /// <summary>
    /// Runs the game's callback on the main thread. Exceptions are logged instead of propagated,
    /// and a null callback does nothing.
    /// </summary>
    internal static void RunNativeSuccessCallback(Action callback)
    {
        if (callback == null)
        {
            return;
        }

        AsyncWorker.RunInMainTread(() =>
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] Native group callback failed open: " + ex.Message, nameof(RunNativeSuccessCallback));
            }
        });
    }

    /// <summary>
    /// Walks up the hierarchy because GetField with NonPublic does not return private fields
    /// declared on base classes. The first declaration found, nearest the runtime type, is
    /// returned.
    /// </summary>
    private static FieldInfo FindField(Type type, string name)
    {
        for (; type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(
                name,
                BindingFlags.Instance
                | BindingFlags.NonPublic
                | BindingFlags.Public);
            if (field != null)
            {
                return field;
            }
        }

        return null;
    }

    /// <summary>
    /// Immutable record of one replaced controller field and the value it held before priming. It
    /// is used only to write that value back.
    /// </summary>
    private sealed class NativeReadyControllerFieldLease
    {
        internal NativeReadyControllerFieldLease(object controller, FieldInfo field, object originalValue)
        {
            Controller = controller;
            Field = field;
            OriginalValue = originalValue;
        }

        internal object Controller { get; }
        internal FieldInfo Field { get; }
        internal object OriginalValue { get; }
    }
}
