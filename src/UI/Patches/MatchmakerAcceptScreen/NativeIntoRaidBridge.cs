/*
 * Controls the main menu's raid-entry buttons for a party follower. It hides the stock in-raid
 * control it finds on the MenuScreen, locks the ESCAPE FROM TARKOV button while the local player
 * is a follower, and shows a copy of the stock control, or a built fallback tab, labelled INTO
 * RAID with a staged count that calls PartyReadyUpBridge.TryEnterCurrentPreparationFromMenu. All
 * state is static and tied to one attached MenuScreen. Attach and Detach put back the interactable
 * and active flags captured earlier before they drop references. Refresh sets the whole visible
 * state each time it runs, while EnforceStockRaidEntrySuppressed only re-hides the stock control.
 */
using Comfort.Common;
using EFT.UI;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Models.Party;
using Dravanix.Core.Networking.Party;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dravanix.Core.UI.Patches.MatchmakerAcceptScreen
{
    internal static class NativeIntoRaidBridge
    {
        /// <summary>
        /// This name is given to the clone or the fallback tab. The named-member, field and
        /// child-name searches skip objects with it.
        /// </summary>
        private const string IntoRaidCloneName = "DravanixParty::IntoRaidButton";
        /// <summary>
        /// This is the attached screen. The resolved buttons and the clone below belong to it and
        /// are reset when it changes.
        /// </summary>
        private static MenuScreen _menuScreen;
        private static DefaultUIButton _mainButton;
        /// <summary>
        /// True once _mainButtonOriginalInteractable holds the value from before the first lock.
        /// Capturing only once keeps a second lock from recording false as the original.
        /// </summary>
        private static bool _mainButtonStateCaptured;
        private static bool _mainButtonOriginalInteractable;
        private static GameObject _nativeInRaidSource;
        /// <summary>
        /// This is the same capture-once pair for the stock control's activeSelf, so repeated
        /// hiding keeps the value from before the first hide.
        /// </summary>
        private static bool _nativeSourceStateCaptured;
        private static bool _nativeSourceOriginalActive;
        private static bool _nativeSourceSuppressedByParty;
        /// <summary>
        /// These hold the clone and its parts. A clone of the stock control usually carries a
        /// DefaultUIButton. The fallback sets only the Unity Button and the label.
        /// </summary>
        private static GameObject _intoRaidObject;
        private static DefaultUIButton _intoRaidDefaultButton;
        private static Button _intoRaidUnityButton;
        private static TMP_Text _intoRaidLabel;
        /// <summary>
        /// These flags make each resolve failure and fallback creation log once. Attach clears them
        /// for a new screen.
        /// </summary>
        private static bool _loggedNativeResolveFailure;
        private static bool _loggedMainButtonResolveFailure;
        private static bool _loggedFallbackCreation;

        internal static void Attach(MenuScreen menuScreen)
        {
            if (menuScreen == null)
            {
                return;
            }

            // Re-attaching the same screen does nothing, so the states captured earlier are not
            // overwritten.
            if (ReferenceEquals(_menuScreen, menuScreen))
            {
                return;
            }

            // The old screen's objects get their captured states back before their references are
            // dropped, because once cleared those states could not be restored.
            RestoreOwnedNativeState();
            DestroyIntoRaidClone();
            _menuScreen = menuScreen;
            _mainButton = null;
            _nativeInRaidSource = null;
            _nativeSourceSuppressedByParty = false;
            _loggedNativeResolveFailure = false;
            _loggedMainButtonResolveFailure = false;
            _loggedFallbackCreation = false;
            ResolveMainButton();
            ResolveNativeInRaidSource();
            // The stock control is hidden as soon as a screen is attached, and its activeSelf is
            // captured first.
            SetNativeSourceSuppressed(true);
        }

        /// <summary>
        /// Rebuilds the follower view from a party snapshot. In headless mode or in raid it only
        /// hides the clone. Otherwise it locks or unlocks ESCAPE FROM TARKOV by follower status. It
        /// shows INTO RAID only when showIntoRaid is set, the local player is a follower, a raid
        /// preparation exists and the local member isn't ready.
        /// </summary>
        internal static void Refresh(DravanixPartySnapshot party, bool showIntoRaid, int stagedCount, int totalCount)
        {
            if (DravanixBackendUtils.IsHeadless || DravanixGlobals.IsInRaid)
            {
                HideIntoRaid();
                return;
            }

            EnsureMenuScreen();
            if (_menuScreen == null)
            {
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            // The local member is found by an ordinal session-id match with the manager's
            // LocalSessionId. A null party or member list gives null.
            DravanixPartyMemberSnapshot local = party?.Members?.FirstOrDefault(member =>
                string.Equals(member.SessionId, manager.LocalSessionId, StringComparison.Ordinal));
            // A follower is in a party of two or more, has a matching member entry, isn't flagged
            // leader, and isn't the party's LeaderSessionId. A solo player or the leader gets
            // false, which unlocks the main button again.
            bool localIsFollower = party?.Members != null
                && party.Members.Count >= 2
                && local != null
                && !local.IsLeader
                && !string.Equals(party.LeaderSessionId, manager.LocalSessionId, StringComparison.Ordinal);

            ApplyEscapeFromTarkovLock(localIsFollower);
            // The stock control is hidden again on every refresh, whether or not the local player
            // is a follower.
            SetNativeSourceSuppressed(true);

            // local can't be null when IsReady is read, because localIsFollower being true
            // requires it.
            if (!showIntoRaid || !localIsFollower || party?.RaidPreparation == null || local.IsReady)
            {
                HideIntoRaid();
                return;
            }

            EnsureIntoRaidClone();
            if (_intoRaidObject == null)
            {
                return;
            }

            // staged is clamped into 0..total before total is raised to at least 1. For example
            // staged 5 with total 3 gives 3/3, staged -1 gives 0/3, and total 0 gives 0/1.
            stagedCount = Math.Max(0, Math.Min(stagedCount, totalCount));
            totalCount = Math.Max(totalCount, 1);
            SetIntoRaidText($"INTO RAID ({stagedCount}/{totalCount})");
            _intoRaidObject.SetActive(true);
            // Both button types are forced enabled and interactable, because Instantiate copies
            // whatever enabled and interactable state the stock control had.
            if (_intoRaidDefaultButton != null)
            {
                _intoRaidDefaultButton.enabled = true;
                _intoRaidDefaultButton.Interactable = true;
                _intoRaidDefaultButton.SetEnabledTooltip("Join the party's current raid preparation", false);
            }
            if (_intoRaidUnityButton != null)
            {
                _intoRaidUnityButton.enabled = true;
                _intoRaidUnityButton.interactable = true;
            }
        }

        /// <summary>
        /// Re-hides only the stock control. The clone and the main-button lock are left alone, and
        /// nothing happens in headless mode or in raid.
        /// </summary>
        internal static void EnforceStockRaidEntrySuppressed()
        {
            if (DravanixBackendUtils.IsHeadless || DravanixGlobals.IsInRaid)
            {
                return;
            }

            EnsureMenuScreen();
            if (_menuScreen == null)
            {
                return;
            }

            SetNativeSourceSuppressed(true);
        }

        /// <summary>
        /// Puts back the captured states, destroys the clone and forgets the screen. A later
        /// EnsureMenuScreen can attach again.
        /// </summary>
        internal static void Detach()
        {
            RestoreOwnedNativeState();
            DestroyIntoRaidClone();
            _menuScreen = null;
            _mainButton = null;
            _nativeInRaidSource = null;
            _nativeSourceSuppressedByParty = false;
        }

        private static void EnsureMenuScreen()
        {
            // Unity's overloaded null check also treats a destroyed MenuScreen as null, so a
            // destroyed screen leads to re-attaching.
            if (_menuScreen != null && _menuScreen.gameObject != null)
            {
                return;
            }

            // Any exception from the lookup or from Attach is swallowed. Callers then check
            // _menuScreen and return if it is still null.
            try
            {
                MenuScreen screen = Singleton<CommonUI>.Instance?.MenuScreen;
                if (screen != null)
                {
                    Attach(screen);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// First it tries MenuScreen's _mainButton field by reflection, which is accepted only when
        /// one of its texts contains ESCAPE FROM TARKOV. Otherwise it takes the first descendant
        /// button, inactive ones included, with that text. The result stays cached until Attach or
        /// Detach clears it.
        /// </summary>
        private static void ResolveMainButton()
        {
            if (_menuScreen == null || _mainButton != null)
            {
                return;
            }

            DefaultUIButton fieldButton = ResolveDefaultButton(AccessTools.Field(_menuScreen.GetType(), "_mainButton")?.GetValue(_menuScreen));
            if (fieldButton != null && HasLabel(fieldButton, "ESCAPE FROM TARKOV"))
            {
                _mainButton = fieldButton;
            }
            else
            {
                _mainButton = _menuScreen.GetComponentsInChildren<DefaultUIButton>(true)
                    .FirstOrDefault(button => HasLabel(button, "ESCAPE FROM TARKOV"));
            }

            if (_mainButton == null && !_loggedMainButtonResolveFailure)
            {
                _loggedMainButtonResolveFailure = true;
                DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not resolve the MenuScreen ESCAPE FROM TARKOV button; follower raid-entry lock could not be projected visually.");
            }
        }

        /// <summary>
        /// The result is cached like the main button. A failed lookup is retried on every call but
        /// logged only once per screen.
        /// </summary>
        private static void ResolveNativeInRaidSource()
        {
            if (_menuScreen == null || _nativeInRaidSource != null)
            {
                return;
            }

            _nativeInRaidSource = ResolveNativeInRaidSourceByStructure();
            if (_nativeInRaidSource == null && !_loggedNativeResolveFailure)
            {
                _loggedNativeResolveFailure = true;
                DravanixGlobals.LogWarning("[Dravanix Party] Phase 3A could not structurally resolve EFT's native InRaidButton; a minimal green fallback tab will be used if needed.");
            }
        }

        /// <summary>
        /// Four passes run and the first hit wins. They try the named members _inRaidButton,
        /// InRaidButton, _inRaidTab and InRaidTab. Then any field on any type level whose name
        /// contains InRaid or IntoRaid. Then any descendant whose name passes
        /// LooksLikeInRaidControlName. Last comes any DefaultUIButton other than the main button
        /// whose text contains INTO RAID.
        /// </summary>
        private static GameObject ResolveNativeInRaidSourceByStructure()
        {
            if (_menuScreen == null)
            {
                return null;
            }

            foreach (string memberName in new[] { "_inRaidButton", "InRaidButton", "_inRaidTab", "InRaidTab" })
            {
                GameObject source = ResolveGameObject(ResolveNamedInstanceMember(_menuScreen, memberName));
                if (source != null && !string.Equals(source.name, IntoRaidCloneName, StringComparison.Ordinal))
                {
                    return source;
                }
            }

            // DeclaredOnly returns only each level's own fields, so walking BaseType is what
            // reaches private fields declared on base classes.
            for (Type type = _menuScreen.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.Name.IndexOf("InRaid", StringComparison.OrdinalIgnoreCase) < 0
                        && field.Name.IndexOf("IntoRaid", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    GameObject source = ResolveGameObject(field.GetValue(_menuScreen));
                    if (source != null && !string.Equals(source.name, IntoRaidCloneName, StringComparison.Ordinal))
                    {
                        return source;
                    }
                }
            }

            // Inactive children are included because the stock control may already have been
            // hidden by this class.
            foreach (Transform transform in _menuScreen.GetComponentsInChildren<Transform>(true))
            {
                if (transform == null || transform == _menuScreen.transform)
                {
                    continue;
                }

                if (string.Equals(transform.gameObject.name, IntoRaidCloneName, StringComparison.Ordinal))
                {
                    continue;
                }

                if (LooksLikeInRaidControlName(transform.name))
                {
                    return transform.gameObject;
                }
            }

            return _menuScreen.GetComponentsInChildren<DefaultUIButton>(true)
                .Where(button => button != _mainButton && HasLabel(button, "INTO RAID"))
                .Select(button => button.gameObject)
                .FirstOrDefault();
        }

        /// <summary>
        /// From the runtime type up through its bases, a field is tried before a property at each
        /// level. Indexed properties and properties with no getter are skipped. A missing member
        /// and a member holding null both return null.
        /// </summary>
        private static object ResolveNamedInstanceMember(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = instance.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(memberName, flags);
                if (field != null)
                {
                    return field.GetValue(instance);
                }

                PropertyInfo property = type.GetProperty(memberName, flags);
                if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null)
                {
                    return property.GetValue(instance);
                }
            }

            return null;
        }

        /// <summary>
        /// Spaces, underscores and hyphens are removed before matching. For example "In_Raid
        /// Button" becomes InRaidButton and matches. A bare InRaid or IntoRaid must match the whole
        /// name, so "InRaidTimer" is rejected.
        /// </summary>
        private static bool LooksLikeInRaidControlName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string normalized = name.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
            return normalized.IndexOf("InRaidButton", StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf("IntoRaidButton", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(normalized, "InRaid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "IntoRaid", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passing false puts back the captured activeSelf. Passing true resolves the stock
        /// control, captures activeSelf on first use and deactivates the control.
        /// </summary>
        private static void SetNativeSourceSuppressed(bool shouldSuppress)
        {
            _nativeSourceSuppressedByParty = shouldSuppress;
            if (!shouldSuppress)
            {
                RestoreNativeSourceVisibility();
                return;
            }

            ResolveNativeInRaidSource();
            if (_nativeInRaidSource == null)
            {
                return;
            }

            // The capture happens only once, so a control this class already hid is not recorded
            // as originally inactive.
            if (!_nativeSourceStateCaptured)
            {
                _nativeSourceOriginalActive = _nativeInRaidSource.activeSelf;
                _nativeSourceStateCaptured = true;
            }

            _nativeInRaidSource.SetActive(false);
        }

        /// <summary>
        /// The first lock records Interactable. Unlocking restores it once and clears the capture,
        /// so an unlock with nothing captured leaves the button untouched.
        /// </summary>
        private static void ApplyEscapeFromTarkovLock(bool shouldLock)
        {
            ResolveMainButton();
            if (_mainButton == null)
            {
                return;
            }

            if (shouldLock)
            {
                if (!_mainButtonStateCaptured)
                {
                    _mainButtonOriginalInteractable = _mainButton.Interactable;
                    _mainButtonStateCaptured = true;
                }

                _mainButton.Interactable = false;
            }
            else if (_mainButtonStateCaptured)
            {
                _mainButton.Interactable = _mainButtonOriginalInteractable;
                _mainButtonStateCaptured = false;
            }
        }

        private static void EnsureIntoRaidClone()
        {
            if (_intoRaidObject != null)
            {
                return;
            }

            ResolveNativeInRaidSource();
            if (_nativeInRaidSource != null)
            {
                try
                {
                    // The copy goes under the stock control's parent with local layout kept
                    // (instantiateInWorldSpace false), and is placed right after it in sibling
                    // order.
                    _intoRaidObject = UnityEngine.Object.Instantiate(_nativeInRaidSource, _nativeInRaidSource.transform.parent, false);
                    _intoRaidObject.name = IntoRaidCloneName;
                    _intoRaidObject.transform.SetSiblingIndex(_nativeInRaidSource.transform.GetSiblingIndex() + 1);
                    // The copy starts inactive, and Refresh activates it only when the follower
                    // conditions hold.
                    _intoRaidObject.SetActive(false);
                    _intoRaidDefaultButton = _intoRaidObject.GetComponent<DefaultUIButton>()
                        ?? _intoRaidObject.GetComponentInChildren<DefaultUIButton>(true);
                    _intoRaidUnityButton = _intoRaidObject.GetComponent<Button>()
                        ?? _intoRaidObject.GetComponentInChildren<Button>(true);
                    // The first text component, inactive ones included, is taken as the label.
                    _intoRaidLabel = _intoRaidObject.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault();
                    WireIntoRaidClick();
                    DravanixGlobals.LogInfo("[Dravanix Party] Phase 3A cloned EFT's native MenuScreen INTO RAID button for persistent-party re-entry.");
                }
                catch (Exception ex)
                {
                    DravanixGlobals.LogWarning($"[Dravanix Party] Phase 3A native INTO RAID button clone failed open: {ex.Message}");
                    // A partly built copy is destroyed and its references are cleared, so the
                    // fallback below is tried next.
                    DestroyIntoRaidClone();
                }
            }

            if (_intoRaidObject == null)
            {
                CreateFallbackIntoRaidButton();
            }
        }

        /// <summary>
        /// Builds an Image plus Button with a centred black TextMeshPro label stretched over it.
        /// Anchors and pivot at the MenuScreen's bottom-left corner place the 210 by 34 tab 282 and
        /// 42 units from that corner.
        /// </summary>
        private static void CreateFallbackIntoRaidButton()
        {
            if (_menuScreen == null || _intoRaidObject != null)
            {
                return;
            }

            try
            {
                var root = new GameObject(
                    IntoRaidCloneName,
                    typeof(RectTransform),
                    typeof(Image),
                    typeof(Button));
                root.transform.SetParent(_menuScreen.transform, false);
                // As the last sibling it draws over the menu's other children.
                root.transform.SetAsLastSibling();
                root.layer = _menuScreen.gameObject.layer;

                RectTransform rootRect = root.GetComponent<RectTransform>();
                rootRect.anchorMin = Vector2.zero;
                rootRect.anchorMax = Vector2.zero;
                rootRect.pivot = Vector2.zero;
                rootRect.anchoredPosition = new Vector2(282f, 42f);
                rootRect.sizeDelta = new Vector2(210f, 34f);
                Image image = root.GetComponent<Image>();
                image.color = new Color32(105, 168, 47, 235);

                var labelObject = new GameObject(
                    "Label",
                    typeof(RectTransform),
                    typeof(TextMeshProUGUI));
                labelObject.transform.SetParent(root.transform, false);
                labelObject.layer = root.layer;
                RectTransform labelRect = labelObject.GetComponent<RectTransform>();
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = Vector2.zero;
                labelRect.offsetMax = Vector2.zero;

                TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
                label.font = TMP_Settings.defaultFontAsset;
                label.fontSize = 20f;
                label.alignment = TextAlignmentOptions.Center;
                label.color = Color.black;
                // With raycastTarget off, clicks on the text reach the Button instead of stopping
                // at the label.
                label.raycastTarget = false;

                _intoRaidObject = root;
                // No DefaultUIButton is set here, so the click wiring and the text use the Unity
                // Button and label path.
                _intoRaidUnityButton = root.GetComponent<Button>();
                _intoRaidLabel = label;
                root.SetActive(false);
                WireIntoRaidClick();
                if (!_loggedFallbackCreation)
                {
                    _loggedFallbackCreation = true;
                    DravanixGlobals.LogInfo("[Dravanix Party] Phase 3A created fallback green INTO RAID tab because EFT's serialized native button was unavailable.");
                }
            }
            catch (Exception ex)
            {
                DestroyIntoRaidClone();
                DravanixGlobals.LogWarning($"[Dravanix Party] Phase 3A fallback INTO RAID tab creation failed open: {ex.Message}");
            }
        }

        /// <summary>
        /// The DefaultUIButton's OnClick is used when present, and the Unity Button only otherwise.
        /// Runtime listeners are removed first so that repeated wiring doesn't stack handlers.
        /// </summary>
        private static void WireIntoRaidClick()
        {
            if (_intoRaidDefaultButton != null)
            {
                _intoRaidDefaultButton.OnClick.RemoveAllListeners();
                _intoRaidDefaultButton.OnClick.AddListener(PartyReadyUpBridge.TryEnterCurrentPreparationFromMenu);
            }
            else if (_intoRaidUnityButton != null)
            {
                _intoRaidUnityButton.onClick.RemoveAllListeners();
                _intoRaidUnityButton.onClick.AddListener(PartyReadyUpBridge.TryEnterCurrentPreparationFromMenu);
            }
        }

        /// <summary>
        /// Each target that exists gets the text. The header keeps its current size, and the
        /// fallback has only the label.
        /// </summary>
        private static void SetIntoRaidText(string value)
        {
            if (_intoRaidDefaultButton != null)
            {
                _intoRaidDefaultButton.SetHeaderText(value, _intoRaidDefaultButton.HeaderSize);
            }
            if (_intoRaidLabel != null)
            {
                _intoRaidLabel.text = value;
            }
        }

        /// <summary>
        /// Hiding the copy also re-hides the stock control, so after this neither one is shown.
        /// </summary>
        private static void HideIntoRaid()
        {
            if (_intoRaidObject != null)
            {
                _intoRaidObject.SetActive(false);
            }
            SetNativeSourceSuppressed(true);
        }

        /// <summary>
        /// Puts back the main button's captured interactable state and the stock control's captured
        /// active state.
        /// </summary>
        private static void RestoreOwnedNativeState()
        {
            if (_mainButton != null && _mainButtonStateCaptured)
            {
                _mainButton.Interactable = _mainButtonOriginalInteractable;
            }
            // Cleared even when the button is gone, so the next screen's button is captured fresh.
            _mainButtonStateCaptured = false;
            _nativeSourceSuppressedByParty = false;
            RestoreNativeSourceVisibility();
        }

        /// <summary>
        /// The capture flag is cleared even if the object is gone, so the next suppression records
        /// a fresh original.
        /// </summary>
        private static void RestoreNativeSourceVisibility()
        {
            if (_nativeInRaidSource != null && _nativeSourceStateCaptured)
            {
                _nativeInRaidSource.SetActive(_nativeSourceOriginalActive);
            }

            _nativeSourceStateCaptured = false;
        }

        /// <summary>
        /// Object.Destroy takes effect later in the frame, but the references are cleared now so
        /// that EnsureIntoRaidClone rebuilds at once.
        /// </summary>
        private static void DestroyIntoRaidClone()
        {
            if (_intoRaidObject != null)
            {
                UnityEngine.Object.Destroy(_intoRaidObject);
            }
            _intoRaidObject = null;
            _intoRaidDefaultButton = null;
            _intoRaidUnityButton = null;
            _intoRaidLabel = null;
        }

        /// <summary>
        /// A GameObject or Component is resolved directly. For any other object, each type level is
        /// searched for a gameObject, GameObject, transform or Transform getter, and the first one
        /// yielding a GameObject or Component wins. Getters that throw are skipped.
        /// </summary>
        private static GameObject ResolveGameObject(object raw)
        {
            if (raw is GameObject gameObject)
            {
                return gameObject;
            }

            if (raw is Component component)
            {
                return component.gameObject;
            }

            if (raw == null)
            {
                return null;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = raw.GetType(); type != null; type = type.BaseType)
            {
                foreach (string memberName in new[] { "gameObject", "GameObject", "transform", "Transform" })
                {
                    PropertyInfo property = type.GetProperty(memberName, flags);
                    if (property == null || property.GetIndexParameters().Length != 0 || property.GetGetMethod(true) == null)
                    {
                        continue;
                    }

                    try
                    {
                        object value = property.GetValue(raw);
                        if (value is GameObject resolved)
                        {
                            return resolved;
                        }

                        if (value is Component resolvedComponent)
                        {
                            return resolvedComponent.gameObject;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the object itself, then its own GameObject, then its descendants with inactive
        /// ones included. Values that are none of these types give null.
        /// </summary>
        private static DefaultUIButton ResolveDefaultButton(object raw)
        {
            if (raw is DefaultUIButton button)
            {
                return button;
            }

            if (raw is Component component)
            {
                return component.GetComponent<DefaultUIButton>() ?? component.GetComponentInChildren<DefaultUIButton>(true);
            }

            if (raw is GameObject gameObject)
            {
                return gameObject.GetComponent<DefaultUIButton>() ?? gameObject.GetComponentInChildren<DefaultUIButton>(true);
            }

            return null;
        }

        /// <summary>
        /// This is a case-insensitive substring test over every descendant text, inactive ones
        /// included, so a label with extra words still matches. A null button or blank expected
        /// text gives false.
        /// </summary>
        private static bool HasLabel(DefaultUIButton button, string expected)
        {
            if (button == null || string.IsNullOrWhiteSpace(expected))
            {
                return false;
            }

            return button.GetComponentsInChildren<TMP_Text>(true)
                .Any(text => !string.IsNullOrWhiteSpace(text?.text)
                    && text.text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
