/*
 * Replaces the single center model on the matchmaker READY screen with one cloned player preview
 * per party member, each shown from the game's own group view-models and raid settings. The screen
 * hooks (prepare, shown, closing) and party snapshot updates all lead into
 * RebindNativeAnimatedGroupPreviewAsync. That method clones the group preview's template at the
 * center anchor and at reordered comrade slots, awaits each Show, and copies anchor and body
 * geometry onto the clone. Shared static state ties these calls together: the active screen, the
 * list of spawned clones, a generation counter checked after each await, an in-progress flag with
 * a replay request, and the signature of the last complete bind. Failures are logged and leave the
 * stock previews visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Diz.Utils;
using EFT;
using EFT.UI.Matchmaker;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking;
using Dravanix.Core.Networking.LiteNetLib.Utils;
using Dravanix.Core.Networking.Models.Party;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.UI.Patches.MainMenuUI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Dravanix.Core.UI.Patches.MatchmakerAcceptScreen
{
    /// <summary>
    /// Binds every Party member into EFT's real READY lineup.
    /// The stock MatchMakerGroupPreview remains the renderer; each member gets
    /// a clone of its MatchMakerPlayerPreview template shown with the member's
    /// native view-model, the leader in the center and followers in the comrade slots.
    /// </summary>
    internal static class PartyReadyPortraitBridge
    {
        /// <summary>
        /// Every preview clone this class instantiates, the leader included.
        /// CreateNativeReadyPreview adds to it and RemoveManualPreview takes out, so a cleanup pass
        /// destroys exactly the clones created here and no stock object.
        /// </summary>
        private static readonly List<MatchMakerPlayerPreview> ManualComradePreviews = [];
        /// <summary>
        /// Screen the lineup is bound to. It is set by prepare and shown, and cleared only by
        /// OnReadyScreenClosing for that same instance; while it is null, queued updates and binds
        /// do nothing.
        /// </summary>
        private static MatchMakerAcceptScreen _activeScreen;
        /// <summary>
        /// Raid settings handed in at prepare; a bind uses them for Show ahead of the raid settings
        /// fields read from the screen.
        /// </summary>
        private static RaidSettings _activeRaidSettings;
        /// <summary>
        /// True while a bind pass owns the clones; a second call during that time only sets the
        /// replay flag below.
        /// </summary>
        private static bool _nativeGroupRebindInProgress;
        /// <summary>
        /// Signature of the last bind that finished with every preview placed; an identical new
        /// signature skips the pass. It is reset to null on prepare and close, so a reopened screen
        /// always binds at least once.
        /// </summary>
        private static string _lastNativeGroupBindSignature;
        /// <summary>
        /// Bumped by every bind, every prepare and every close. A running bind captures its value
        /// and stops after any await at which the value no longer matches.
        /// </summary>
        private static int _nativeGroupBindGeneration;
        /// <summary>
        /// Set when a bind was requested during another one; the finally block of the running bind
        /// clears it and starts one more pass with the manager's current party.
        /// </summary>
        private static bool _nativeGroupBindRequestedDuringBind;
        /// <summary>
        /// Returns the local profile written by NetDataWriter.PutProfile and Base64-encoded. It
        /// returns an empty string when there is no profile or the write throws, so callers always
        /// get a string and never an exception.
        /// </summary>
        internal static string BuildCurrentVisualRepresentation()
        {
            if (DravanixBackendUtils.Profile == null)
            {
                return string.Empty;
            }

            try
            {
                NetDataWriter writer = new();
                writer.PutProfile(DravanixBackendUtils.Profile);
                return Convert.ToBase64String(writer.CopyData());
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] READY model-state serialization failed open: " + ex.Message,
                    nameof(BuildCurrentVisualRepresentation));
                return string.Empty;
            }
        }

        internal static string LatestPortraitBase64 => string.Empty;

        /// <summary>
        /// Resets per-screen state before a READY screen is shown again: stores the screen and its
        /// raid settings, clears the signature and bumps the generation so any bind still awaiting
        /// from an earlier screen gives up. It then destroys old clones and re-enables both stock
        /// previews. Does nothing when headless or when the screen is null.
        /// </summary>
        internal static void PrepareForReadyScreenReuse(
            MatchMakerAcceptScreen screen,
            RaidSettings raidSettings)
        {
            if (screen == null || DravanixBackendUtils.IsHeadless)
            {
                return;
            }

            _activeScreen = screen;
            _activeRaidSettings = raidSettings;
            _lastNativeGroupBindSignature = null;
            _nativeGroupBindGeneration++;

            // Every READY session creates fresh preview components, so the
            // cache must never span screen instances even if the previous
            // Destroyed callback failed. Only these instances are destroyed here.
            CleanupManualComradePreviews(screen);
            DestroyLegacyPortraitRoot(screen);
            EnableNativeLocalPreview(screen);
            EnableNativeGroupPreview(screen);
        }

        /// <summary>
        /// Starts a bind for the manager's current party once the screen is visible, and only when
        /// the persistent party ready flow is in use. The bind is not awaited; its errors are
        /// handled inside the async method.
        /// </summary>
        internal static void OnReadyScreenShown(MatchMakerAcceptScreen screen)
        {
            if (screen == null
                || !PartyReadyUpBridge.ShouldUsePersistentPartyReadyFlow
                || DravanixBackendUtils.IsHeadless)
            {
                return;
            }

            _activeScreen = screen;
            DestroyLegacyPortraitRoot(screen);
            EnableNativeGroupPreview(screen);
            // Refresh the native shell first, then rebind the complete roster from snapshot.
            NativePartyPresentationBridge.RefreshCurrentPartyForNativeShow();
            _ = RebindNativeAnimatedGroupPreviewAsync(DravanixPartyManager.EnsureCreated().CurrentParty);
        }

        /// <summary>
        /// Tears down only when the closing screen is the one being bound, so a close on another
        /// instance leaves the active lineup alone. The generation is bumped first, so a bind still
        /// in flight stops at its next check instead of placing clones on a closed screen.
        /// </summary>
        internal static void OnReadyScreenClosing(MatchMakerAcceptScreen screen)
        {
            if (screen == null || !ReferenceEquals(screen, _activeScreen))
            {
                return;
            }

            _nativeGroupBindGeneration++;
            CleanupManualComradePreviews(screen);
            _activeScreen = null;
            _activeRaidSettings = null;
            _nativeGroupRebindInProgress = false;
            _lastNativeGroupBindSignature = null;
            NativePartyPresentationBridge.RestoreNativeReadyGroupController();
        }

        /// <summary>
        /// Entry point for party updates. The work is marshalled through AsyncWorker.RunInMainTread
        /// because it touches Unity objects, and it is dropped unless the active screen still
        /// exists and is active in the hierarchy when it runs.
        /// </summary>
        internal static void QueuePartyState(DravanixPartySnapshot party)
        {
            if (DravanixBackendUtils.IsHeadless)
            {
                return;
            }

            _ = AsyncWorker.RunInMainTread(() =>
            {
                if (_activeScreen == null
                    || _activeScreen.gameObject == null
                    || !_activeScreen.gameObject.activeInHierarchy)
                {
                    return;
                }

                DestroyLegacyPortraitRoot(_activeScreen);
                EnableNativeGroupPreview(_activeScreen);
                NativePartyPresentationBridge.RefreshCurrentPartyForNativeShow();
                // The snapshot passed in is the one bound. If a bind is already running, this
                // snapshot is not kept, and the replay later uses the manager's current party
                // instead.
                _ = RebindNativeAnimatedGroupPreviewAsync(party);
            });
        }

        private static async Task RebindNativeAnimatedGroupPreviewAsync(DravanixPartySnapshot party)
        {
            // A single bind runs at a time. A request that arrives while one is in flight is
            // noted, and when that bind ends the party as it is then is bound. A party with fewer
            // than two members leaves the stock solo screen as it is.
            if (_nativeGroupRebindInProgress)
            {
                _nativeGroupBindRequestedDuringBind = true;
                return;
            }

            // Example: a two-member party goes on, while a solo party returns here. So does any
            // call made during a raid or without an active screen. These early exits leave the
            // in-progress flag untouched.
            if (party?.Members == null
                || party.Members.Count < 2
                || _activeScreen == null
                || DravanixBackendUtils.IsHeadless
                || DravanixGlobals.IsInRaid)
            {
                return;
            }

            // A blank signature never matches, so a party whose signature is empty is always
            // bound.
            string bindSignature = BuildNativeGroupBindSignature(party);
            if (!string.IsNullOrWhiteSpace(bindSignature)
                && string.Equals(
                    bindSignature,
                    _lastNativeGroupBindSignature,
                    StringComparison.Ordinal))
            {
                return;
            }

            // Pre-increment: the captured value is the new generation, so any later prepare, close
            // or bind makes it stale.
            int generation = ++_nativeGroupBindGeneration;
            try
            {
                // Set inside the try so that the finally block resets it and replays a pending
                // request on every exit path below, the early returns included.
                _nativeGroupRebindInProgress = true;
                NativePartyPresentationBridge.RefreshCurrentPartyForNativeShow();

                // Without the application's GClass3927_0 controller, Show cannot be called, so
                // nothing is changed.
                if (!TarkovApplication.Exist(out TarkovApplication application)
                    || application.GClass3927_0 == null)
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] READY lineup could not resolve MatchmakerPlayerControllerClass; native previews left untouched.",
                        nameof(RebindNativeAnimatedGroupPreviewAsync));
                    return;
                }

                MatchmakerPlayerControllerClass controller = application.GClass3927_0;
                NativePartyPresentationBridge.PrimeNativeReadyGroupController(controller);
                // The cached group preview from DravanixBackendUtils is preferred, and the
                // screen's private fields are read by name as a fallback. The stock center preview
                // serves both as the leader's anchor and as the source of the body pose.
                MatchMakerGroupPreview groupPreview =
                    DravanixBackendUtils.MatchMakerGroupPreview ??
                    AccessTools.Field(_activeScreen.GetType(), "_groupPreview")
                        ?.GetValue(_activeScreen) as MatchMakerGroupPreview;
                object playerModelField =
                    AccessTools.Field(_activeScreen.GetType(), "_playerModelView")
                        ?.GetValue(_activeScreen);
                MatchMakerPlayerPreview stockCenterPreview =
                    playerModelField as MatchMakerPlayerPreview;
                if (groupPreview == null || stockCenterPreview == null)
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] READY lineup could not resolve EFT's native main/group player previews.",
                        nameof(RebindNativeAnimatedGroupPreviewAsync));
                    return;
                }

                // Order of preference: the settings stored at prepare, then raidSettings_0, then
                // raidSettings_1 on the screen.
                RaidSettings raidSettings = _activeRaidSettings
                    ?? AccessTools.Field(_activeScreen.GetType(), "raidSettings_0")
                        ?.GetValue(_activeScreen) as RaidSettings
                    ?? AccessTools.Field(_activeScreen.GetType(), "raidSettings_1")
                        ?.GetValue(_activeScreen) as RaidSettings;
                if (raidSettings == null)
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] READY lineup had no native RaidSettings; previews left untouched.",
                        nameof(RebindNativeAnimatedGroupPreviewAsync));
                    return;
                }

                // Members and native view-models are paired by index, so both lists must be the
                // same length with at least two entries. Example: a snapshot of three against two
                // view-models logs snapshot=3, nativeViewModels=2 and binds nothing.
                DravanixPartyMemberSnapshot[] orderedMembers =
                    NativePartyPresentationBridge.GetLiveReadyOrderedMembers(party).ToArray();
                GroupPlayerViewModelClass[] nativeViewModels =
                    DravanixBackendUtils.GroupPlayers.ToArray();
                if (orderedMembers.Length < 2 || nativeViewModels.Length < 2
                    || nativeViewModels.Length != orderedMembers.Length)
                {
                    DravanixGlobals.LogWarning(
                        $"[Dravanix Party] READY lineup projection mismatch: snapshot={orderedMembers.Length}, nativeViewModels={nativeViewModels.Length}.",
                        nameof(RebindNativeAnimatedGroupPreviewAsync));
                    return;
                }

                // Both stock previews are re-enabled and old clones destroyed before new ones are
                // made, so a bind that stops partway leaves the stock center model showing.
                EnableNativeGroupPreview(_activeScreen);
                EnableNativeLocalPreview(_activeScreen);
                CleanupManualComradePreviews(_activeScreen);

                // Checked here so that a missing template aborts before the leader is touched;
                // CreateNativeReadyPreview reads it again for each clone.
                MatchMakerPlayerPreview templatePreview =
                    AccessTools.Field(groupPreview.GetType(), "_playerPreviewTemplate")
                        ?.GetValue(groupPreview) as MatchMakerPlayerPreview;
                if (templatePreview == null)
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] READY lineup could not resolve MatchMakerGroupPreview._playerPreviewTemplate.",
                        nameof(RebindNativeAnimatedGroupPreviewAsync));
                    return;
                }

                List<Component> nativeSlots = ResolveLiveOrderedComradeSlots(groupPreview);
                // At most four followers fit: with six members this is 4, with three it is 2.
                // Having too few slots only logs a warning, and the loop below binds as many slots
                // as exist.
                int nativeFollowerCapacity = Math.Min(4, orderedMembers.Length - 1);
                if (nativeSlots.Count < nativeFollowerCapacity)
                {
                    DravanixGlobals.LogWarning(
                        $"[Dravanix Party] READY lineup found only {nativeSlots.Count} native comrade slot(s) for {orderedMembers.Length - 1} follower(s).",
                        nameof(RebindNativeAnimatedGroupPreviewAsync));
                }

                _ = orderedMembers[0];
                // Index 0 of the view-models is treated as the leader and goes to the center
                // anchor.
                GroupPlayerViewModelClass leaderViewModel = nativeViewModels[0];
                if (leaderViewModel == null)
                {
                    DravanixGlobals.LogWarning(
                        "[Dravanix Party] READY lineup leader view-model was null; native center preview left untouched.",
                        nameof(RebindNativeAnimatedGroupPreviewAsync));
                    return;
                }

                // The leader clone takes the stock center preview as its anchor and index 0, so it
                // is named DravanixPartyReadyNativeLeader1.
                MatchMakerPlayerPreview leaderPreview = CreateNativeReadyPreview(
                    groupPreview, stockCenterPreview, 0, "Leader");
                if (leaderPreview != null)
                {
                    // The visual Show is native and fail-open; the stock RaidSettings
                    // object is intentionally used for bind identity, as in stock UI.
                    try
                    {
                        // Layout is applied once after Show and again after yielding, with the
                        // generation checked after each await. The stock center is hidden only
                        // when both passes ran, so the local model stays visible until a
                        // replacement is in place.
                        leaderPreview.PlayerAid = leaderViewModel.AccountId;
                        await leaderPreview.Show(controller, raidSettings, leaderViewModel);
                        if (!IsReadyBindStillCurrent(generation))
                        {
                            return;
                        }

                        ApplyNativeReadyPreviewLayout(
                            leaderPreview, stockCenterPreview, stockCenterPreview);
                        await Task.Yield();
                        if (!IsReadyBindStillCurrent(generation))
                        {
                            return;
                        }

                        ApplyNativeReadyPreviewLayout(
                            leaderPreview, stockCenterPreview, stockCenterPreview);
                        SetNativeLocalPreviewVisible(_activeScreen, false);
                    }
                    catch (Exception ex)
                    {
                        // On failure the leader clone is destroyed and the stock center model
                        // restored; the followers are still bound.
                        RemoveManualPreview(leaderPreview);
                        EnableNativeLocalPreview(_activeScreen);
                        DravanixGlobals.LogWarning(
                            $"[Dravanix Party] READY leader model failed open; EFT's original center preview was preserved. {ex}",
                            nameof(RebindNativeAnimatedGroupPreviewAsync));
                    }
                }

                // The bound follower count is the smallest of four, the view-model count minus the
                // leader, and the number of available slots. Example: four members with four slots
                // bind 3 slots; four members with two slots bind 2.
                int nativeSlotCount = Math.Min(4, nativeViewModels.Length - 1);
                int boundSlotCount = Math.Min(nativeSlotCount, nativeSlots.Count);
                // Rows one through four, intentionally row-major: native
                // parents/penalties place members 1/2 in the upper row and
                // members 3/4 in the lower row.
                for (int i = 0; i < boundSlotCount; i++)
                {
                    // Slot i pairs with member and view-model i + 1 because index 0 is the leader.
                    Component comradeSlot = nativeSlots[i];
                    DravanixPartyMemberSnapshot member = orderedMembers[i + 1];
                    GroupPlayerViewModelClass memberViewModel = nativeViewModels[i + 1];
                    // A null slot or view-model skips that follower without a clone, which later
                    // keeps the signature from being stored.
                    if (comradeSlot == null || memberViewModel == null)
                    {
                        continue;
                    }

                    // Example: i = 0 gives index 1 and role Follower2, which names the clone
                    // DravanixPartyReadyNativeFollower22.
                    MatchMakerPlayerPreview preview = CreateNativeReadyPreview(
                        groupPreview, comradeSlot, i + 1,
                        $"Follower{i + 2}");
                    if (preview == null)
                    {
                        DravanixGlobals.LogWarning(
                            $"[Dravanix Party] could not create native READY preview for {member?.Nickname ?? "<unknown>"}.",
                            nameof(RebindNativeAnimatedGroupPreviewAsync));
                        continue;
                    }

                    try
                    {
                        // Followers use the same Show, layout, yield, layout sequence as the
                        // leader. The slot's placeholder is hidden only after the clone has been
                        // laid out twice.
                        preview.PlayerAid = memberViewModel.AccountId;
                        await preview.Show(controller, raidSettings, memberViewModel);
                        if (!IsReadyBindStillCurrent(generation))
                        {
                            return;
                        }

                        ApplyNativeReadyPreviewLayout(preview, comradeSlot, stockCenterPreview);
                        await Task.Yield();
                        if (!IsReadyBindStillCurrent(generation))
                        {
                            return;
                        }

                        ApplyNativeReadyPreviewLayout(preview, comradeSlot, stockCenterPreview);
                        ToggleComradePlaceholder(comradeSlot, false);
                    }
                    catch (Exception ex)
                    {
                        // A failed follower gets its placeholder back and its clone removed, so
                        // that slot looks as it does in the stock screen.
                        ToggleComradePlaceholder(comradeSlot, true);
                        RemoveManualPreview(preview);
                        DravanixGlobals.LogWarning(
                            $"[Dravanix Party] READY native model failed for {member?.Nickname ?? "<unknown>"}: {ex}",
                            nameof(RebindNativeAnimatedGroupPreviewAsync));
                    }
                }

                // Checked again after the loop so that a stale pass does not touch placeholders a
                // newer pass may already have set.
                if (!IsReadyBindStillCurrent(generation))
                {
                    return;
                }
                // Slots past the bound count show their placeholders. Example: three members with
                // four slots bind slots 0 and 1, and slots 2 and 3 get placeholders.
                for (int i = boundSlotCount; i < nativeSlots.Count; i++)
                {
                    ToggleComradePlaceholder(nativeSlots[i], true);
                }
                // The signature is stored only when the whole pass reached the end on the current
                // generation with every member's preview in place. An interrupted or failed bind
                // will not suppress the next identical request.
                if (ManualComradePreviews.Count == 1 + boundSlotCount)
                {
                    // Example: three members with two bound slots need three clones in the list,
                    // the leader plus two followers.
                    _lastNativeGroupBindSignature = bindSignature;
                }
            }
            catch (Exception ex)
            {
                // Anything thrown outside the per-player try blocks, such as a failed reflection
                // lookup, ends the pass here with a log line. Clones made so far stay until the
                // next cleanup.
                DravanixGlobals.LogWarning(
                    $"[Dravanix Party] native READY lineup bind failed open before per-player handling: {ex}",
                    nameof(RebindNativeAnimatedGroupPreviewAsync));
            }
            finally
            {
                // Runs on every exit once the try has started. The replay flag is cleared before
                // the new call so that call does not see it, and the new call reads the manager's
                // current party rather than a dropped snapshot.
                _nativeGroupRebindInProgress = false;
                if (_nativeGroupBindRequestedDuringBind)
                {
                    _nativeGroupBindRequestedDuringBind = false;
                    _ = RebindNativeAnimatedGroupPreviewAsync(DravanixPartyManager.EnsureCreated().CurrentParty);
                }
            }
        }

        /// <summary>
        /// A pass is current only if no prepare, close or newer bind has changed the generation,
        /// the active screen still exists and is active in the hierarchy, and the player is not in
        /// a raid.
        /// </summary>
        private static bool IsReadyBindStillCurrent(int generation)
        {
            return generation == _nativeGroupBindGeneration
                   && _activeScreen != null
                   && _activeScreen.gameObject != null
                   && _activeScreen.gameObject.activeInHierarchy
                   && !DravanixGlobals.IsInRaid;
        }

        /// <summary>
        /// Reads the group preview's private comrade positions and returns them as Components
        /// sorted by world x. When there are exactly four, the sorted list is remapped; any other
        /// count is returned in x order.
        /// </summary>
        private static List<Component> ResolveLiveOrderedComradeSlots(
            MatchMakerGroupPreview groupPreview)
        {
            IEnumerable comradeSlots =
                AccessTools.Field(groupPreview.GetType(), "_comradesPositions")?.GetValue(groupPreview)
                as IEnumerable;
            if (comradeSlots == null)
            {
                return [];
            }

            List<Component> orderedByX = comradeSlots
                .Cast<object>().OfType<Component>().OrderBy(slot => slot.transform.position.x).ToList();
            // Reorder physical slots into EFT's four-deep-row member order:
            // member 1 upper-left, member 2 upper-right, member 3 lower-left,
            // member 4 lower-right.
            if (orderedByX.Count == 4)
            {
                // Example: slots sorted left to right as A, B, C, D come back as B, C, A, D, so
                // index 0 is second from the left and index 2 is the leftmost.
                return [
                    orderedByX[1],
                    orderedByX[2],
                    orderedByX[0],
                    orderedByX[3]
                ];
            }

            return orderedByX;
        }

        /// <summary>
        /// Clones the group preview's player template under the anchor's parent, or under the group
        /// preview when the anchor has none. It then copies the anchor's geometry, activates the
        /// clone and records it in ManualComradePreviews. Returns null when the template or anchor
        /// is missing or instantiation throws.
        /// </summary>
        private static MatchMakerPlayerPreview CreateNativeReadyPreview(
            MatchMakerGroupPreview groupPreview,
            Component anchor,
            int index,
            string role)
        {
            MatchMakerPlayerPreview template =
                AccessTools.Field(groupPreview.GetType(), "_playerPreviewTemplate")?.GetValue(groupPreview)
                as MatchMakerPlayerPreview;
            if (template == null || anchor == null)
            {
                return null;
            }

            try
            {
                Transform parent = anchor.transform.parent != null
                    ? anchor.transform.parent : groupPreview.transform;
                // worldPositionStays is false, so the clone keeps the template's local values
                // until the anchor's geometry overwrites them.
                MatchMakerPlayerPreview preview = UnityEngine.Object.Instantiate(template, parent, false);
                preview.name = $"DravanixPartyReadyNative{role}{index + 1}";
                CopyNativeAnchorGeometry(anchor.transform, preview.transform);
                preview.gameObject.SetActive(true);
                // Registered before returning so that every later cleanup destroys it, even if
                // Show fails.
                ManualComradePreviews.Add(preview);
                return preview;
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning(
                    $"[Dravanix Party] could not instantiate native READY preview '{role}' index={index}: {ex}",
                    nameof(CreateNativeReadyPreview));
                return null;
            }
        }

        /// <summary>
        /// Places the clone on its anchor and copies the stock center preview's player-body local
        /// position, rotation and scale onto the clone's body, so each member stands in the stock
        /// model's pose. For the leader, the anchor and the pose source are the same preview.
        /// Errors are logged and swallowed.
        /// </summary>
        private static void ApplyNativeReadyPreviewLayout(
            MatchMakerPlayerPreview preview,
            Component anchor,
            MatchMakerPlayerPreview stockCenterPreview)
        {
            if (preview == null || anchor == null)
            {
                return;
            }

            try
            {
                CopyNativeAnchorGeometry(anchor.transform, preview.transform);
                Transform sourceBody = ResolvePreviewPlayerBodyTransform(stockCenterPreview);
                Transform previewBody = ResolvePreviewPlayerBodyTransform(preview);
                if (sourceBody != null && previewBody != null)
                {
                    previewBody.localPosition = sourceBody.localPosition;
                    previewBody.localRotation = sourceBody.localRotation;
                    previewBody.localScale = sourceBody.localScale;
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning(
                    "[Dravanix Party] READY layout normalization failed open: " + ex.Message,
                    nameof(ApplyNativeReadyPreviewLayout));
            }
        }

        /// <summary>
        /// Moves target under source's parent when they differ, then copies the anchor's layout.
        /// Both RectTransforms get the full RectTransform set; otherwise only local position,
        /// rotation and scale are copied.
        /// </summary>
        private static void CopyNativeAnchorGeometry(Transform source, Transform target)
        {
            if (source == null || target == null)
            {
                return;
            }
            if (source.parent != null && target.parent != source.parent)
            {
                // worldPositionStays false keeps the local values, which are overwritten right
                // after.
                target.SetParent(source.parent, false);
            }

            if (source is RectTransform sourceRect && target is RectTransform targetRect)
            {
                targetRect.anchorMin = sourceRect.anchorMin;
                targetRect.anchorMax = sourceRect.anchorMax;
                targetRect.pivot = sourceRect.pivot;
                targetRect.sizeDelta = sourceRect.sizeDelta;
                targetRect.anchoredPosition3D = sourceRect.anchoredPosition3D;
                targetRect.localRotation = sourceRect.localRotation;
                targetRect.localScale = sourceRect.localScale;
                return;
            }

            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }

        /// <summary>
        /// Finds the model view by reflection through up to three routes: a PlayerModelView
        /// property, then a _playerModelView field, then the first child component of type
        /// EFT.UI.PlayerModelView, inactive children included. The body is then read from a
        /// PlayerBody property or a _playerBody field and accepted as a Transform, Component or
        /// GameObject. Any miss yields null.
        /// </summary>
        private static Transform ResolvePreviewPlayerBodyTransform(MatchMakerPlayerPreview preview)
        {
            if (preview == null)
            {
                return null;
            }

            object model = null;
            // Errors from the first lookups are ignored so the next route is tried.
            try
            {
                model = AccessTools.Property(preview.GetType(), "PlayerModelView")?.GetValue(preview, null);
            }
            catch
            {
            }

            try
            {
                model ??= preview.GetType()
                    .GetField("_playerModelView", BindingFlags.Instance | BindingFlags.NonPublic |
                                                  BindingFlags.Public)?.GetValue(preview);
            }
            catch
            {
            }

            try
            {
                model ??= preview.GetComponentsInChildren<Component>(true)
                    .FirstOrDefault(component => string.Equals(
                        component?.GetType().FullName, "EFT.UI.PlayerModelView", StringComparison.Ordinal));
            }
            catch
            {
                return null;
            }
            if (model == null)
            {
                return null;
            }

            object body = null;
            try
            {
                body = AccessTools.Property(model.GetType(), "PlayerBody")?.GetValue(model, null);
            }
            catch
            {
            }

            try
            {
                body ??= model.GetType()
                    .GetField("_playerBody", BindingFlags.Instance | BindingFlags.NonPublic |
                                             BindingFlags.Public)?.GetValue(model);
            }
            catch
            {
                return null;
            }
            // Transform is matched before Component because Transform is itself a Component.
            return body switch
            {
                Transform transform => transform,
                Component component => component.transform,
                GameObject gameObject => gameObject.transform,
                _ => null
            };
        }

        /// <summary>
        /// Restores the stock center preview, destroys every recorded clone, then shows every
        /// comrade placeholder again. It iterates over a copy because RemoveManualPreview removes
        /// items from the list being walked.
        /// </summary>
        private static void CleanupManualComradePreviews(MatchMakerAcceptScreen screen)
        {
            EnableNativeLocalPreview(screen);

            foreach (MatchMakerPlayerPreview preview in ManualComradePreviews.ToArray())
            {
                RemoveManualPreview(preview);
            }
            ManualComradePreviews.Clear();

            // A prior native disposal can leave the four comrade placeholders inactive.
            try
            {
                MatchMakerGroupPreview groupPreview =
                    DravanixBackendUtils.MatchMakerGroupPreview ??
                    AccessTools.Field(screen?.GetType(), "_groupPreview")?.GetValue(screen)
                    as MatchMakerGroupPreview;
                IEnumerable comradeSlots = groupPreview == null ? null :
                    AccessTools.Field(groupPreview.GetType(), "_comradesPositions")
                        ?.GetValue(groupPreview) as IEnumerable;
                if (comradeSlots != null)
                {
                    foreach (object slot in comradeSlots)
                    {
                        ToggleComradePlaceholder(slot, true);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls a TogglePlaceholder(bool) method found by reflection on the slot's runtime type. A
        /// slot without that method is left as is, and a call that throws is logged, not rethrown.
        /// </summary>
        private static void ToggleComradePlaceholder(object slot, bool visible)
        {
            if (slot == null)
            {
                return;
            }

            try
            {
                AccessTools.Method(slot.GetType(), "TogglePlaceholder", [typeof(bool)])?.Invoke(slot,
                    [visible]);
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning(
                    "[Dravanix Party] could not toggle native READY placeholder on " + slot.GetType().Name + $": {ex.Message}",
                    nameof(ToggleComradePlaceholder));
            }
        }

        /// <summary>
        /// Removes the clone from the list first, so it is untracked even if Close throws. Close
        /// errors are ignored and the GameObject is destroyed in every case; Unity applies Destroy
        /// at the end of the frame.
        /// </summary>
        private static void RemoveManualPreview(MatchMakerPlayerPreview preview)
        {
            if (preview == null)
            {
                return;
            }

            ManualComradePreviews.Remove(preview);
            try
            {
                preview.Close();
            }
            catch
            {
            }
            if (preview.gameObject != null)
            {
                UnityEngine.Object.Destroy(preview.gameObject);
            }
        }

        /// <summary>
        /// Builds a key for the ordered roster: each member's fields are joined by U+001E and
        /// members by U+001F, in the live ready order, so a reorder changes the key. A null member
        /// becomes empty fields with level 0 and leader 0. The visual representation enters only as
        /// its ordinal hash, so a changed look usually changes the key without storing the full
        /// string.
        /// </summary>
        private static string BuildNativeGroupBindSignature(DravanixPartySnapshot party)
        {
            if (party?.Members == null)
            {
                return string.Empty;
            }

            return string.Join(
                "\u001F",
                NativePartyPresentationBridge
                    .GetLiveReadyOrderedMembers(party)
                    .Select(member => string.Join(
                        "\u001E",
                        member?.SessionId ?? string.Empty,
                        member?.AccountId ?? string.Empty,
                        member?.ProfileId ?? string.Empty,
                        member?.Nickname ?? string.Empty,
                        member == null ? "0" : member.Level.ToString(),
                        member?.Side ?? string.Empty,
                        member?.GameVersion ?? string.Empty,
                        member?.MemberCategory ?? string.Empty,
                        member?.SelectedMemberCategory ?? string.Empty,
                        member != null && member.IsLeader ? "1" : "0",
                        StringComparer.Ordinal
                            .GetHashCode(member?.VisualRepresentation ?? string.Empty)
                            .ToString())));
        }

        /// <summary>
        /// Activates or deactivates the GameObject of the screen's stock _playerModelView; a
        /// failure is logged.
        /// </summary>
        private static void SetNativeLocalPreviewVisible(
            MatchMakerAcceptScreen screen,
            bool visible)
        {
            if (screen == null)
            {
                return;
            }

            try
            {
                if (AccessTools.Field(screen.GetType(), "_playerModelView")
                        ?.GetValue(screen) is Component modelView
                    && modelView.gameObject != null)
                {
                    modelView.gameObject.SetActive(visible);
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning(
                    $"[Dravanix Party] could not change stock center READY preview visibility to {visible}: {ex.Message}",
                    nameof(SetNativeLocalPreviewVisible));
            }
        }

        /// <summary>
        /// Undoes the hiding of the stock center model: activates the _playerModelView object,
        /// enables its _playerVisualImage RawImage and its inner _playerModelView Behaviour, and
        /// activates their GameObjects when they are inactive. Each missing piece is skipped.
        /// </summary>
        private static void EnableNativeLocalPreview(MatchMakerAcceptScreen screen)
        {
            try
            {
                object modelView =
                    AccessTools.Field(screen.GetType(), "_playerModelView")?.GetValue(screen);
                if (modelView == null)
                {
                    return;
                }

                if (modelView is Component modelComponent
                    && modelComponent.gameObject != null
                    && !modelComponent.gameObject.activeSelf)
                {
                    modelComponent.gameObject.SetActive(true);
                }

                RawImage visualImage =
                    AccessTools.Field(modelView.GetType(), "_playerVisualImage")?.GetValue(modelView)
                    as RawImage;
                if (visualImage != null)
                {
                    visualImage.enabled = true;
                    if (visualImage.gameObject != null && !visualImage.gameObject.activeSelf)
                    {
                        visualImage.gameObject.SetActive(true);
                    }
                }
                if (AccessTools.Field(modelView.GetType(), "_playerModelView")
                        ?.GetValue(modelView) is Behaviour animatedImage)
                {
                    animatedImage.enabled = true;
                    if (animatedImage.gameObject != null && !animatedImage.gameObject.activeSelf)
                    {
                        animatedImage.gameObject.SetActive(true);
                    }
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] could not restore EFT's local animated READY model: " + ex.Message,
                    nameof(EnableNativeLocalPreview));
            }
        }

        /// <summary>
        /// Activates the group preview when its GameObject is inactive, taking it from the cached
        /// DravanixBackendUtils value or else the screen's _groupPreview field.
        /// </summary>
        private static void EnableNativeGroupPreview(MatchMakerAcceptScreen screen)
        {
            try
            {
                MatchMakerGroupPreview groupPreview =
                    DravanixBackendUtils.MatchMakerGroupPreview ??
                    AccessTools.Field(screen.GetType(), "_groupPreview")?.GetValue(screen)
                    as MatchMakerGroupPreview;
                if (groupPreview?.gameObject != null && !groupPreview.gameObject.activeSelf)
                {
                    groupPreview.gameObject.SetActive(true);
                }
            }
            catch (Exception ex)
            {
                DravanixGlobals.LogWarning("[Dravanix Party] could not enable EFT's native group preview: " + ex.Message,
                    nameof(EnableNativeGroupPreview));
            }
        }

        /// <summary>
        /// Destroys a direct child of the screen named DravanixPartyReadyPortraits, if one exists.
        /// </summary>
        private static void DestroyLegacyPortraitRoot(MatchMakerAcceptScreen screen)
        {
            if (screen?.transform == null)
            {
                return;
            }

            Transform existingRoot = screen.transform.Find("DravanixPartyReadyPortraits");
            if (existingRoot != null)
            {
                UnityEngine.Object.Destroy(existingRoot.gameObject);
            }
        }
    }
}
