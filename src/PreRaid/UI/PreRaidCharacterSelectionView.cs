/*
 * Restyles the stock side-selection screen while leaving every action to the stock controls.
 * Private fields yield the PMC, Scav, Back and NEXT controls; their state and the screen's
 * graphics are recorded and hidden, and custom plates and buttons forward clicks to them. Each
 * portrait RawImage moves to a full-screen layer with a wider transparent texture, and config
 * offsets move the model body and Main Light from captured baselines. Present resolves, captures,
 * binds, builds, then applies; config changes rerun ApplySettings, and a Canvas.willRenderCanvases
 * pass reapplies model changes within a bounded window. NEXT lends the model to a Location lease;
 * disabling, destroying or switching off restores baselines.
 */
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.UI;
using EFT.UI.DragAndDrop;
using EFT.UI.Matchmaker;
using Dravanix.Core.Main.Utils;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dravanix.Core.PreRaid.UI
{
    /// <summary>
    /// Attached after the client's real side-selection screen has built its native
    /// controls. The native MatchMakerSideSelectionScreen remains the single owner of
    /// game state, controller commands, view-list commands, input, and validation.
    ///
    /// Our visual hierarchy is kept above the stock controls rather than being nested
    /// inside them, because stock button layout groups continuously own child lifetimes.
    /// Every event forwards to the captured native control and never invokes the
    /// controller directly.
    /// </summary>
    internal sealed class PreRaidCharacterSelectionView : MonoBehaviour
    {
        /// <summary>
        /// Name given to the root GameObject that BuildView creates under the stock screen; every
        /// custom element, the model layer included, hangs below that root.
        /// </summary>
        private const string RootName = "DravanixPreRaidCharacterSelection";

        /// <summary>
        /// Stock screen this view decorates. Attach sets it, and Present looks it up on the same
        /// GameObject when it is still null; every reflective field read goes through this
        /// instance.
        /// </summary>
        private MatchMakerSideSelectionScreen _screen;

        /// <summary>
        /// Stock big PMC and Scav buttons read from the screen's private fields. The custom select
        /// buttons call their onClick, and the interactable values captured by CaptureNativeState
        /// decide whether the custom copies can be pressed.
        /// </summary>
        private UnityEngine.UI.Button _nativePmcButton;
        private UnityEngine.UI.Button _nativeScavButton;
        /// <summary>
        /// Stock Back control, taken from the '_backButton' field or, failing that, from the first
        /// DefaultUIButton whose name or label contains 'back'.
        /// </summary>
        private DefaultUIButton _nativeBackButton;
        /// <summary>
        /// The stock NEXT can be either kind of button. ResolveNextButton fills at most one of
        /// these two fields, preferring DefaultUIButton, and the rest of the class likewise checks
        /// the DefaultUIButton field first.
        /// </summary>
        private UnityEngine.UI.Button _nativeNextUnityButton;
        private DefaultUIButton _nativeNextDefaultButton;

        /// <summary>
        /// Custom buttons built by BuildChoicePlate and BuildFooter. ApplySettings copies
        /// interactability onto them from the captured stock state, and for NEXT from the live
        /// stock control.
        /// </summary>
        private UnityEngine.UI.Button _customPmcButton;
        private UnityEngine.UI.Button _customScavButton;
        private UnityEngine.UI.Button _customBackButton;
        private UnityEngine.UI.Button _customNextButton;
        /// <summary>
        /// Optional serialized navigation objects of the stock screen. They are deactivated
        /// together with the stock buttons and put back to the activeSelf values held in the three
        /// state fields that follow.
        /// </summary>
        private GameObject _nativeBackButtonSpawnerObject;
        private GameObject _nativeNextButtonSpawnerObject;
        private GameObject _nativeAlternativeBackButtonObject;
        private NativeGameObjectState _backButtonSpawnerState;
        private NativeGameObjectState _nextButtonSpawnerState;
        private NativeGameObjectState _alternativeBackButtonState;
        /// <summary>
        /// True when at least one of the three navigation objects was found at capture time; hiding
        /// and restoring them does nothing while it is false.
        /// </summary>
        private bool _nativeNavigationObjectsCaptured;
        /// <summary>
        /// Plate and accent images that RefreshCustomSelectionVisuals recolours to mark which side
        /// is chosen.
        /// </summary>
        private Image _scavPlateImage;
        private Image _scavAccentImage;
        private Image _pmcPlateImage;
        private Image _pmcAccentImage;
        /// <summary>
        /// Side picked through a custom select button: 'PMC', 'Scav' or null before any pick. Null
        /// leaves both plates in their unselected colours, and the Location handoff treats every
        /// value except 'Scav' as PMC.
        /// </summary>
        private string _selectedSide;

        /// <summary>
        /// Stock corner-highlight rects. After the first canvas render they are reparented under
        /// the content root, and their base position and scale below are what the highlight offset
        /// and scale settings are added to or multiplied into.
        /// </summary>
        private RectTransform _nativePmcSelectionVisualRect;
        private RectTransform _nativeScavSelectionVisualRect;
        private Vector2 _nativePmcSelectionVisualBasePosition;
        private Vector2 _nativeScavSelectionVisualBasePosition;
        private Vector3 _nativePmcSelectionVisualBaseScale = Vector3.one;
        private Vector3 _nativeScavSelectionVisualBaseScale = Vector3.one;
        /// <summary>
        /// Set once base positions have been read; ApplyNativeSelectionVisualOffsets and
        /// RestoreNativeSelectionVisualPositions do nothing before then.
        /// </summary>
        private bool _nativeSelectionVisualPositionsCaptured;
        /// <summary>
        /// Full rect state (parent, sibling index, anchors, size, scale, rotation) recorded before
        /// reparenting, so RestoreNativeSelectionVisualIntegration can put each highlight back
        /// under its stock parent at its stock place in the draw order.
        /// </summary>
        private NativeRectTransformState _nativePmcSelectionVisualState;
        private NativeRectTransformState _nativeScavSelectionVisualState;
        /// <summary>
        /// Integrated means the highlights currently sit under the content root; finalized means
        /// the one-shot first-render pass has run; scheduled means that pass is subscribed and has
        /// not fired yet.
        /// </summary>
        private bool _nativeSelectionVisualsIntegrated;
        private bool _nativeSelectionVisualLayoutFinalized;
        private bool _nativeSelectionVisualFinalizeScheduled;

        /// <summary>
        /// Stock model-view objects held as plain objects; their PlayerBody member, cameras and
        /// lights are all reached from these through reflection or hierarchy searches.
        /// </summary>
        private object _nativePmcModelView;
        private object _nativeScavModelView;
        /// <summary>
        /// PlayerBody transforms whose ready local pose becomes the baseline that model offsets are
        /// added to. A side counts as captured only after IsNativeMenuPlayerTransformReady accepts
        /// its pose.
        /// </summary>
        private Transform _nativePmcModelTransform;
        private Transform _nativeScavModelTransform;
        private NativeTransformState _nativePmcModelTransformState;
        private NativeTransformState _nativeScavModelTransformState;
        private bool _nativePmcModelTransformCaptured;
        private bool _nativeScavModelTransformCaptured;
        /// <summary>
        /// Bounds of the model finalize window: it runs for at most 120 distinct rendered frames
        /// and ends early once five frames in a row already match the configured pose. At 60 frames
        /// per second the full window lasts about two seconds.
        /// </summary>
        private const int NativeModelFinalizeMaxFrames = 120;
        private const int NativeModelFinalizeStableFramesRequired = 5;
        private bool _nativeModelFinalizeScheduled;
        /// <summary>
        /// Frames left in the window, consecutive matching frames, and the Time.frameCount of the
        /// last counted pass, which lets repeated canvas callbacks within one frame be skipped; -1
        /// means no frame has been counted yet.
        /// </summary>
        private int _nativeModelFinalizeFramesRemaining;
        private int _nativeModelFinalizeStableFrames;
        private int _nativeModelFinalizeLastProcessedFrame = -1;

        /// <summary>
        /// Full-screen layer under the custom root. It is the root's first child, so the models
        /// draw beneath the plates and text, and the stock portrait RawImages are moved into it.
        /// </summary>
        private RectTransform _modelLayer;
        /// <summary>
        /// Stock portrait RawImages named 'PMCPlayerMV' and 'ScavPlayerMV'. A side is captured only
        /// while its texture is a RenderTexture, and the captured state includes the rect layout so
        /// the move into the model layer can be undone.
        /// </summary>
        private RawImage _nativePmcModelRawImage;
        private RawImage _nativeScavModelRawImage;
        private NativeRawImageState _nativePmcModelRawImageState;
        private NativeRawImageState _nativeScavModelRawImageState;
        private bool _nativePmcModelRawImageCaptured;
        private bool _nativeScavModelRawImageCaptured;

        /// <summary>
        /// Cameras that render each portrait. Their captured state keeps the stock target
        /// RenderTexture, which also sizes and formats the wide replacement texture.
        /// </summary>
        private Camera _nativePmcModelCamera;
        private Camera _nativeScavModelCamera;
        private NativeCameraState _nativePmcModelCameraState;
        private NativeCameraState _nativeScavModelCameraState;
        private bool _nativePmcModelCameraCaptured;
        private bool _nativeScavModelCameraCaptured;
        /// <summary>
        /// Wide transparent textures created by this view and assigned to the cameras and
        /// RawImages. They are released on restore, except a texture handed to the Location lease,
        /// whose field is nulled so only the lease's restore callback releases it.
        /// </summary>
        private RenderTexture _pmcWideModelRenderTexture;
        private RenderTexture _scavWideModelRenderTexture;
        private bool _nativeModelOverlayIntegrated;
        /// <summary>
        /// True after NEXT handed a model to the Location lease. It keeps ApplySettings from
        /// touching the screen while it is disabled and keeps OnDestroy from releasing that lease.
        /// </summary>
        private bool _locationModelHandoffPrepared;

        /// <summary>
        /// Each side's 'Main Light'; the light settings offset and scale its captured baseline
        /// transform, intensity, range and spot angle.
        /// </summary>
        private Light _nativePmcModelLight;
        private Light _nativeScavModelLight;
        private NativeLightState _nativePmcModelLightState;
        private NativeLightState _nativeScavModelLightState;
        private bool _nativePmcModelLightCaptured;
        private bool _nativeScavModelLightCaptured;

        /// <summary>
        /// Custom root stretched over the screen, and the 1600 by 900 content root whose children
        /// are laid out around its centre.
        /// </summary>
        private GameObject _root;
        private RectTransform _contentRoot;
        /// <summary>
        /// Font taken from the first stock label found on the PMC, Scav or Back control; null
        /// leaves TextMeshPro's default font on new labels.
        /// </summary>
        private TMP_FontAsset _font;
        /// <summary>
        /// Layout registry keyed by names such as 'PmcPlate' or 'Back'. Positions and scales are
        /// stored at registration, and every offset or scale is applied to these bases, so applying
        /// settings repeatedly never drifts.
        /// </summary>
        private readonly Dictionary<string, RectTransform> _layoutRects = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, Vector2> _layoutBasePositions = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector3> _layoutBaseScales = new Dictionary<string, Vector3>();
        /// <summary>
        /// Stock graphics that are disabled while the custom UI is on, each with its captured
        /// enabled and raycastTarget values.
        /// </summary>
        private readonly List<NativeGraphicState> _nativeGraphics = new List<NativeGraphicState>();
        private bool _settingsBound;
        /// <summary>
        /// Set by CaptureNativeState; SetNativeControlsVisible and RestoreNativeControls do nothing
        /// before it.
        /// </summary>
        private bool _nativeStateCaptured;
        /// <summary>
        /// Active, enabled and interactable values of the stock buttons as Present last captured
        /// them; the custom select and Back buttons copy their interactable values from here.
        /// </summary>
        private NativeUnityButtonState _pmcState;
        private NativeUnityButtonState _scavState;
        private NativeButtonState _backState;
        private NativeUnityButtonState _nextUnityState;
        private NativeButtonState _nextDefaultState;
        /// <summary>
        /// Guards CaptureNativePresentationState so the graphics list is filled only on the first
        /// successful Present, before the custom root exists.
        /// </summary>
        private bool _nativePresentationStateCaptured;
        /// <summary>
        /// True once a Present call built the root, so Start does not present a second time.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Adds this view to the given stock screen, or reuses the one already there, and presents
        /// it at once. When the screen is null or DravanixBackendUtils reports headless nothing is
        /// attached. A throw during presentation is logged, the stock controls and graphics are
        /// restored, and any half-built root is destroyed so a later Present builds a new one.
        /// </summary>
        internal static void Attach(MatchMakerSideSelectionScreen screen)
        {
            if (screen == null || DravanixBackendUtils.IsHeadless)
            {
                return;
            }

            // Reusing an existing component keeps repeated attach calls from stacking several
            // views on one screen.
            PreRaidCharacterSelectionView view = screen.GetComponent<PreRaidCharacterSelectionView>();
            if (view == null)
            {
                // When the screen's GameObject is active, AddComponent runs OnEnable straight
                // away; _started is still false at that point, so OnEnable returns before _screen
                // is set.
                view = screen.gameObject.AddComponent<PreRaidCharacterSelectionView>();
            }

            view._screen = screen;
            try
            {
                view.Present("Awake postfix");
                view._started = view._root != null;
            }
            catch (Exception ex)
            {
                PreRaidController.LogCharacterUiWarning(
                    "Awake postfix: presentation threw " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace);
                // RestoreNativeControls does nothing unless CaptureNativeState has already run, so
                // a failure before capture leaves the controls as they were; the presentation
                // graphics likewise.
                view.RestoreNativeControls();
                view.RestoreNativePresentation();
                if (view._root != null)
                {
                    // Present builds only while _root is null, so clearing both references lets
                    // the next attempt start from scratch instead of reusing a broken hierarchy.
                    Destroy(view._root);
                    view._root = null;
                    view._contentRoot = null;
                }
            }
        }

        /// <summary>
        /// Unity Start fallback: retries presentation when Attach did not end with a built root,
        /// for example because a required stock control could not be resolved at that moment.
        /// </summary>
        private void Start()
        {
            if (_started)
            {
                return;
            }

            Present("Unity Start fallback");
            _started = _root != null;
        }

        /// <summary>
        /// Re-entry path after the screen was disabled. OnDisable reset all model captures, so
        /// ApplySettings and the fresh finalize window rediscover the portraits, and the root is
        /// brought back above the stock children.
        /// </summary>
        private void OnEnable()
        {
            if (!_started || _root == null)
            {
                return;
            }

            // When the lease still reports a prepared model from an earlier NEXT press,
            // ReturnToCharacter is called before this screen reapplies its own portrait changes.
            if (PreRaidLocationModelPreviewLease.IsPrepared)
            {
                PreRaidLocationModelPreviewLease.ReturnToCharacter();
            }
            // The flag only describes a handoff made by the last NEXT press, so it is cleared once
            // the lease has been returned.
            _locationModelHandoffPrepared = false;

            ApplySettings();
            ScheduleNativeModelFinalize();
            // Moving the root last among the screen's children draws it above every stock sibling.
            _root.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Runs the presentation steps in a fixed order: resolve stock controls, record their
        /// state, record and classify the stock graphics, bind settings, build the custom hierarchy
        /// once, then apply settings and start the model finalize window. If a required control is
        /// missing, the stock screen stays in charge and any existing root is hidden. The source
        /// text only appears in log messages.
        /// </summary>
        private void Present(string source)
        {
            if (_screen == null)
            {
                _screen = GetComponent<MatchMakerSideSelectionScreen>();
            }

            if (_screen == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    source + ": MatchMakerSideSelectionScreen reference was unavailable. Leaving stock UI active.");
                return;
            }

            if (!TryResolveNativeControls())
            {
                PreRaidController.LogCharacterUiWarning(
                    source + ": required native side-selection controls were not found. Leaving stock EFT screen active.");
                // Any earlier capture is put back so a failed re-present never leaves the stock
                // controls hidden.
                RestoreNativeControls();

                if (_root != null)
                {
                    _root.SetActive(false);
                }

                return;
            }

            // Recaptured on every successful Present, so the stored values are whatever the stock
            // controls hold at this moment.
            CaptureNativeState();
            // Must run before BuildView: the graphics list is gathered from everything under the
            // screen, and on the first call the custom root does not exist yet.
            CaptureNativePresentationState();
            // Subscriptions are made once per component; when the config is not available yet, the
            // next Present tries again.
            BindSettingsOnce();

            if (_root == null)
            {
                BuildView();
            }

            ApplySettings();
            // A fresh 120-frame window starts on every Present, discarding any window still
            // running.
            ScheduleNativeModelFinalize();
            _root.transform.SetAsLastSibling();
            _ = DravanixPlugin.Instance?.Settings;
        }

        /// <summary>
        /// Resolves every stock object the view uses and reports whether the four required controls
        /// exist: PMC, Scav, Back and one form of NEXT. Navigation spawners, corner highlights and
        /// model views are optional and only reduce what gets customised.
        /// </summary>
        private bool TryResolveNativeControls()
        {
            _nativePmcButton = ResolveUnityButtonField("_pmcBigButton", "PMC");
            _nativeScavButton = ResolveUnityButtonField("_savagesBigButton", "Scav");
            _nativeBackButton = ResolveDefaultButtonField("_backButton", "Back");
            // Runs after the PMC and Scav lookups because the NEXT fallback search skips those two
            // buttons; the Back fallback below runs later, so that search only skips a Back found
            // through its field.
            ResolveNextButton();
            ResolveNativeNavigationObjects();
            // Needs the big buttons already resolved, since their targetGraphic is the fallback
            // highlight.
            ResolveNativeSelectionVisuals();
            ResolveNativeModelViews();

            if (_nativeBackButton == null)
            {
                _nativeBackButton = FindBackButtonFallback();
                if (_nativeBackButton != null)
                {
                    PreRaidController.LogCharacterUiTrace("Back: using local fallback search; field '_backButton' was unavailable.");
                }
            }

            bool hasNext = _nativeNextUnityButton != null || _nativeNextDefaultButton != null;
            return _nativePmcButton != null && _nativeScavButton != null && _nativeBackButton != null && hasNext;
        }

        /// <summary>
        /// Reads a private field of the stock screen and turns its value into a Unity Button. The
        /// value is used directly when it already is one; otherwise the same object, then its
        /// children including inactive ones, then its parents are searched. A missing field, a null
        /// value, or a value that yields no Button is logged and returns null.
        /// </summary>
        private UnityEngine.UI.Button ResolveUnityButtonField(string fieldName, string label)
        {
            // The runtime type is tried first so a derived screen's own field wins; the declared
            // stock screen type is the second lookup.
            FieldInfo field = AccessTools.Field(_screen.GetType(), fieldName)
                ?? AccessTools.Field(typeof(MatchMakerSideSelectionScreen), fieldName);

            if (field == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": private field '" + fieldName + "' was not found on " + _screen.GetType().FullName + ".");
                return null;
            }

            object raw = field.GetValue(_screen);
            if (raw == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": field '" + fieldName + "' exists as " + field.FieldType.FullName + ", but its runtime value is null during Awake postfix.");
                return null;
            }

            UnityEngine.UI.Button direct = raw as UnityEngine.UI.Button;
            if (direct != null)
            {
                return direct;
            }

            UnityEngine.UI.Button resolved = null;
            // Only used in log text, naming the object the field value lives on.
            string rawOwner = "<non-Unity-object>";
            if (raw is Component component)
            {
                rawOwner = component.gameObject.name;
                resolved = component.GetComponent<UnityEngine.UI.Button>()
                    ?? component.GetComponentInChildren<UnityEngine.UI.Button>(true)
                    ?? component.GetComponentInParent<UnityEngine.UI.Button>();
            }
            else if (raw is GameObject gameObject)
            {
                rawOwner = gameObject.name;
                resolved = gameObject.GetComponent<UnityEngine.UI.Button>()
                    ?? gameObject.GetComponentInChildren<UnityEngine.UI.Button>(true)
                    ?? gameObject.GetComponentInParent<UnityEngine.UI.Button>();
            }

            if (resolved != null)
            {
                PreRaidController.LogCharacterUiTrace(
                    label + ": field '" + fieldName + "' is " + field.FieldType.FullName +
                    "; runtime value " + raw.GetType().FullName + " on '" + rawOwner + "' resolved to '" +
                    resolved.gameObject.name + "'.");
                return resolved;
            }

            PreRaidController.LogCharacterUiWarning(
                label + ": field '" + fieldName + "' is " + field.FieldType.FullName +
                "; runtime value is " + raw.GetType().FullName + " on '" + rawOwner +
                "', and no UnityEngine.UI.Button could be resolved from it.");
            return null;
        }

        /// <summary>
        /// Same lookup as ResolveUnityButtonField, producing the game's DefaultUIButton type
        /// instead of a Unity Button.
        /// </summary>
        private DefaultUIButton ResolveDefaultButtonField(string fieldName, string label)
        {
            FieldInfo field = AccessTools.Field(_screen.GetType(), fieldName)
                ?? AccessTools.Field(typeof(MatchMakerSideSelectionScreen), fieldName);

            if (field == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": private field '" + fieldName + "' was not found on " + _screen.GetType().FullName + ".");
                return null;
            }

            object raw = field.GetValue(_screen);
            if (raw == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": field '" + fieldName + "' exists as " + field.FieldType.FullName + ", but its runtime value is null during Awake postfix.");
                return null;
            }

            DefaultUIButton direct = raw as DefaultUIButton;
            if (direct != null)
            {
                return direct;
            }

            DefaultUIButton resolved = null;
            string rawOwner = "<non-Unity-object>";
            if (raw is Component component)
            {
                rawOwner = component.gameObject.name;
                resolved = component.GetComponent<DefaultUIButton>()
                    ?? component.GetComponentInChildren<DefaultUIButton>(true)
                    ?? component.GetComponentInParent<DefaultUIButton>();
            }
            else if (raw is GameObject gameObject)
            {
                rawOwner = gameObject.name;
                resolved = gameObject.GetComponent<DefaultUIButton>()
                    ?? gameObject.GetComponentInChildren<DefaultUIButton>(true)
                    ?? gameObject.GetComponentInParent<DefaultUIButton>();
            }

            if (resolved != null)
            {
                PreRaidController.LogCharacterUiTrace(
                    label + ": field '" + fieldName + "' is " + field.FieldType.FullName +
                    "; runtime value " + raw.GetType().FullName + " on '" + rawOwner + "' resolved to '" +
                    resolved.gameObject.name + "'.");
                return resolved;
            }

            PreRaidController.LogCharacterUiWarning(
                label + ": field '" + fieldName + "' is " + field.FieldType.FullName +
                "; runtime value is " + raw.GetType().FullName + " on '" + rawOwner +
                "', and no DefaultUIButton could be resolved from it.");
            return null;
        }

        /// <summary>
        /// Finds the stock NEXT control, which may be a DefaultUIButton or a Unity Button. On a
        /// Component or GameObject value the DefaultUIButton search runs first and the Unity Button
        /// search only when that finds nothing, so at most one field ends up set. With no usable
        /// field value, the screen's hierarchy is searched by name and label.
        /// </summary>
        private void ResolveNextButton()
        {
            // Cleared first so a control found by an earlier Present cannot outlive a failed
            // lookup now.
            _nativeNextUnityButton = null;
            _nativeNextDefaultButton = null;

            FieldInfo field = AccessTools.Field(_screen.GetType(), "_nextButton")
                ?? AccessTools.Field(typeof(MatchMakerSideSelectionScreen), "_nextButton");

            if (field != null)
            {
                object raw = field.GetValue(_screen);
                if (raw is DefaultUIButton defaultButton)
                {
                    _nativeNextDefaultButton = defaultButton;
                }
                else if (raw is UnityEngine.UI.Button unityButton)
                {
                    _nativeNextUnityButton = unityButton;
                }
                else if (raw is Component component)
                {
                    _nativeNextDefaultButton = component.GetComponent<DefaultUIButton>()
                        ?? component.GetComponentInChildren<DefaultUIButton>(true)
                        ?? component.GetComponentInParent<DefaultUIButton>();

                    if (_nativeNextDefaultButton == null)
                    {
                        _nativeNextUnityButton = component.GetComponent<UnityEngine.UI.Button>()
                            ?? component.GetComponentInChildren<UnityEngine.UI.Button>(true)
                            ?? component.GetComponentInParent<UnityEngine.UI.Button>();
                    }
                }
                else if (raw is GameObject gameObject)
                {
                    _nativeNextDefaultButton = gameObject.GetComponent<DefaultUIButton>()
                        ?? gameObject.GetComponentInChildren<DefaultUIButton>(true)
                        ?? gameObject.GetComponentInParent<DefaultUIButton>();

                    if (_nativeNextDefaultButton == null)
                    {
                        _nativeNextUnityButton = gameObject.GetComponent<UnityEngine.UI.Button>()
                            ?? gameObject.GetComponentInChildren<UnityEngine.UI.Button>(true)
                            ?? gameObject.GetComponentInParent<UnityEngine.UI.Button>();
                    }
                }
            }

            if (_nativeNextDefaultButton == null && _nativeNextUnityButton == null)
            {
                FindNextButtonFallback();
            }

            if (_nativeNextDefaultButton == null && _nativeNextUnityButton == null)
            {
                PreRaidController.LogCharacterUiWarning("Next: unable to resolve the native NEXT control from '_nextButton' or the local screen hierarchy.");
            }
            else if (_nativeNextDefaultButton != null)
            {
                PreRaidController.LogCharacterUiTrace("Next: resolved DefaultUIButton '" + _nativeNextDefaultButton.gameObject.name + "'.");
            }
            else
            {
                PreRaidController.LogCharacterUiTrace("Next: resolved UnityEngine.UI.Button '" + _nativeNextUnityButton.gameObject.name + "'.");
            }
        }

        /// <summary>
        /// Picks the first DefaultUIButton, and failing that the first Unity Button, whose
        /// GameObject name or first TextMeshPro label contains 'next' in any letter case; an object
        /// named 'NextButton' or a label reading 'NEXT' both match. Back is skipped in the first
        /// pass and the big PMC and Scav buttons in the second. Inactive buttons are included in
        /// both searches.
        /// </summary>
        private void FindNextButtonFallback()
        {
            foreach (DefaultUIButton button in _screen.GetComponentsInChildren<DefaultUIButton>(true))
            {
                if (button == null || button == _nativeBackButton)
                {
                    continue;
                }

                string name = button.gameObject.name ?? string.Empty;
                // Only the first label in the button's hierarchy is checked; a missing label
                // counts as an empty string and cannot match.
                string label = button.GetComponentInChildren<TMP_Text>(true)?.text ?? string.Empty;

                if (name.IndexOf("next", StringComparison.OrdinalIgnoreCase) >= 0
                    || label.IndexOf("next", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _nativeNextDefaultButton = button;
                    return;
                }
            }

            foreach (UnityEngine.UI.Button button in _screen.GetComponentsInChildren<UnityEngine.UI.Button>(true))
            {
                if (button == null || button == _nativePmcButton || button == _nativeScavButton)
                {
                    continue;
                }

                string name = button.gameObject.name ?? string.Empty;
                string label = button.GetComponentInChildren<TMP_Text>(true)?.text ?? string.Empty;

                if (name.IndexOf("next", StringComparison.OrdinalIgnoreCase) >= 0
                    || label.IndexOf("next", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _nativeNextUnityButton = button;
                    return;
                }
            }
        }

        /// <summary>
        /// Looks up the optional navigation objects hidden alongside the stock buttons; any that
        /// are missing stay null and are skipped when hiding and restoring.
        /// </summary>
        private void ResolveNativeNavigationObjects()
        {
            _nativeBackButtonSpawnerObject = ResolveSerializedGameObject("_backButtonSpawner", "Back navigation spawner");
            _nativeNextButtonSpawnerObject = ResolveSerializedGameObject("_nextButtonSpawner", "Next navigation spawner");
            _nativeAlternativeBackButtonObject = ResolveSerializedGameObject("_alternativeBackButton", "Alternative Back control");
        }

        /// <summary>
        /// Reads a serialized field and returns the GameObject behind it. A missing field returns
        /// null silently, a non-null value with no GameObject is logged, and exceptions from the
        /// reflective read are caught and logged.
        /// </summary>
        private GameObject ResolveSerializedGameObject(string fieldName, string label)
        {
            FieldInfo field = AccessTools.Field(_screen.GetType(), fieldName)
                ?? AccessTools.Field(typeof(MatchMakerSideSelectionScreen), fieldName);
            if (field == null)
            {
                return null;
            }

            try
            {
                object raw = field.GetValue(_screen);
                GameObject gameObject = TryGetGameObject(raw);
                if (gameObject != null)
                {
                    PreRaidController.LogCharacterUiTrace(label + ": resolved '" + gameObject.name + "'.");
                    return gameObject;
                }

                if (raw != null)
                {
                    PreRaidController.LogCharacterUiWarning(
                        label + ": serialized field '" + fieldName + "' is " + raw.GetType().FullName +
                        ", but no GameObject could be resolved.");
                }
            }
            catch (Exception ex)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": reading serialized field '" + fieldName + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Accepts a GameObject as is or any Component through its GameObject; every other value,
        /// null included, gives null.
        /// </summary>
        private static GameObject TryGetGameObject(object rawValue)
        {
            if (rawValue is GameObject gameObject)
            {
                return gameObject;
            }

            if (rawValue is Component component)
            {
                return component.gameObject;
            }

            return null;
        }

        private static string DescribeGameObject(GameObject gameObject)
        {
            return gameObject == null
                ? "<missing>"
                : gameObject.name + " activeSelf=" + gameObject.activeSelf;
        }

        /// <summary>
        /// Reads the two stock model-view fields; the values are stored without a type check and
        /// are later treated as Components only when they are one.
        /// </summary>
        private void ResolveNativeModelViews()
        {
            _nativePmcModelView = ResolveNativeModelViewField("_pmcModelView", "PMC");
            _nativeScavModelView = ResolveNativeModelViewField("_savageModelView", "Scav");
        }

        /// <summary>
        /// Returns the raw field value or null; a missing field, a null value and a throwing read
        /// are each logged as warnings.
        /// </summary>
        private object ResolveNativeModelViewField(string fieldName, string label)
        {
            FieldInfo field = AccessTools.Field(_screen.GetType(), fieldName)
                ?? AccessTools.Field(typeof(MatchMakerSideSelectionScreen), fieldName);

            if (field == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": native model-view field '" + fieldName + "' was not found on " + _screen.GetType().FullName + ".");
                return null;
            }

            try
            {
                object raw = field.GetValue(_screen);
                if (raw == null)
                {
                    PreRaidController.LogCharacterUiWarning(
                        label + ": native model-view field '" + fieldName + "' is currently null.");
                    return null;
                }

                PreRaidController.LogCharacterUiTrace(
                    label + ": resolved native model-view field '" + fieldName + "' as " + DescribeRuntimeObject(raw) + ".");
                return raw;
            }
            catch (Exception ex)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": reading native model-view field '" + fieldName + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Log text: the full type name, plus the GameObject name for Components.
        /// </summary>
        private static string DescribeRuntimeObject(object value)
        {
            if (value == null)
            {
                return "<missing>";
            }

            if (value is Component component)
            {
                return value.GetType().FullName + "('" + component.gameObject.name + "')";
            }

            return value.GetType().FullName;
        }

        /// <summary>
        /// Captures each side's PlayerBody baseline once it is ready and keeps it until reset. A
        /// captured transform that has since been destroyed compares equal to null under Unity's
        /// rules, so its flag is cleared and capture is tried again. It is called on every finalize
        /// pass, settings change and NEXT press, so a side that was not ready earlier is picked up
        /// later.
        /// </summary>
        private void EnsureNativeModelTransformsCaptured()
        {
            if (_nativePmcModelTransformCaptured && _nativePmcModelTransform == null)
            {
                _nativePmcModelTransformCaptured = false;
            }

            if (_nativeScavModelTransformCaptured && _nativeScavModelTransform == null)
            {
                _nativeScavModelTransformCaptured = false;
            }

            if (!_nativePmcModelTransformCaptured)
            {
                _nativePmcModelTransformCaptured = TryCaptureNativeModelTransform(
                    _nativePmcModelView,
                    "PMC",
                    ref _nativePmcModelTransform,
                    ref _nativePmcModelTransformState);
            }

            if (!_nativeScavModelTransformCaptured)
            {
                _nativeScavModelTransformCaptured = TryCaptureNativeModelTransform(
                    _nativeScavModelView,
                    "Scav",
                    ref _nativeScavModelTransform,
                    ref _nativeScavModelTransformState);
            }
        }

        /// <summary>
        /// Finds the model view's PlayerBody, turns it into a Transform, and records its local pose
        /// when it looks placed. It returns false, leaving the side for a later retry, when there
        /// is no model view, no PlayerBody, or the pose is not ready. The transform reference is
        /// assigned even on a false result; only the state waits for readiness.
        /// </summary>
        private bool TryCaptureNativeModelTransform(
            object modelView,
            string label,
            ref Transform modelTransform,
            ref NativeTransformState state)
        {
            if (modelView == null)
            {
                return false;
            }

            // EFT's _pmcModelView / _savageModelView fields are the model-view Components.
            // PlayerModelView.PlayerBody is the rig object actually positioned by the menu.
            // Capture that exact transform; the container remains untouched.
            object playerBody = TryGetPlayerBody(modelView);
            modelTransform = TryGetTransform(playerBody);
            if (modelTransform == null)
            {
                PreRaidController.LogCharacterUiTrace(
                    label + ": PlayerModelView.PlayerBody is not exposed on " + modelView.GetType().FullName +
                    "; native model transform customization will fail open for this side.");
                return false;
            }

            if (!IsNativeMenuPlayerTransformReady(modelTransform))
            {
                return false;
            }

            // Re-entry can expose an initialized PlayerBody before EFT has applied its
            // state-level initial local transform. Only capture/restore after that
            // re-application is complete so F12 baselines and deltas stay stable.
            state = NativeTransformState.Capture(modelTransform);
            return state.Captured;
        }

        /// <summary>
        /// Treats a transform as placed when it is active in the hierarchy, its local position is
        /// finite, and it lies more than 0.1 units from its parent's origin. Example: (0, 0.05,
        /// 0.05) has squared length 0.005 and is rejected, while (0, 0, 0.2) gives 0.04 and is
        /// accepted, so a body still sitting at the origin is never taken as a baseline.
        /// </summary>
        private static bool IsNativeMenuPlayerTransformReady(Transform transform)
        {
            if (transform == null || !transform.gameObject.activeInHierarchy)
            {
                return false;
            }

            Vector3 local = transform.localPosition;
            if (float.IsNaN(local.x) || float.IsNaN(local.y) || float.IsNaN(local.z)
                || float.IsInfinity(local.x) || float.IsInfinity(local.y) || float.IsInfinity(local.z))
            {
                return false;
            }

            return local.sqrMagnitude > 0.01f;
        }

        /// <summary>
        /// Reads the model view's 'PlayerBody' property and, when that is missing, null or throws,
        /// the '_playerBody' instance field of any visibility. Every reflection error ends in null.
        /// </summary>
        private static object TryGetPlayerBody(object modelView)
        {
            if (modelView == null)
            {
                return null;
            }

            try
            {
                PropertyInfo property = AccessTools.Property(modelView.GetType(), "PlayerBody");
                object value = property?.GetValue(modelView, null);
                if (value != null)
                {
                    return value;
                }
            }
            catch
            {
                // Fail open: the _playerBody field below is tried next.
            }

            try
            {
                FieldInfo field = modelView.GetType().GetField("_playerBody", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                return field?.GetValue(modelView);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a PlayerBody-like value into a Transform: a Transform as is, a Component or
        /// GameObject through its transform, and any other type through a 'transform' or
        /// 'Transform' property. Null, a property value that is not a Transform, or a throwing
        /// getter gives null.
        /// </summary>
        private static Transform TryGetTransform(object value)
        {
            if (value is Transform directTransform)
            {
                return directTransform;
            }

            if (value is Component component)
            {
                return component.transform;
            }

            if (value is GameObject gameObject)
            {
                return gameObject.transform;
            }

            if (value == null)
            {
                return null;
            }

            try
            {
                PropertyInfo property = AccessTools.Property(value.GetType(), "transform")
                    ?? AccessTools.Property(value.GetType(), "Transform");
                return property?.GetValue(value, null) as Transform;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Captures, per side, the portrait RawImage, the camera that renders it and its Main
        /// Light. Each piece is looked up again only while uncaptured or destroyed, so a captured
        /// baseline is kept until ResetNativeModelCaptureForNextEntry. Order matters: the camera
        /// search matches the RawImage's texture, and the light search starts from the camera.
        /// </summary>
        private void EnsureNativeModelViewAssetsCaptured()
        {
            if (_screen == null)
            {
                return;
            }

            if (!_nativePmcModelRawImageCaptured || _nativePmcModelRawImage == null)
            {
                _nativePmcModelRawImage = FindNativeModelRawImage("PMCPlayerMV", "PMC");
                // Only a RawImage already showing a RenderTexture is captured. It is enabled at
                // full alpha before the capture, so the baseline that later restores return to is
                // a visible image.
                if (_nativePmcModelRawImage != null && _nativePmcModelRawImage.texture is RenderTexture)
                {
                    _nativePmcModelRawImage.enabled = true;
                    _nativePmcModelRawImage.canvasRenderer.SetAlpha(1f);
                    _nativePmcModelRawImageState = NativeRawImageState.Capture(_nativePmcModelRawImage);
                    _nativePmcModelRawImageCaptured = _nativePmcModelRawImageState.Captured;
                }
                else if (_nativePmcModelRawImage != null && _nativePmcModelRawImage.texture == null)
                {
                    // A RawImage with no texture yet is hidden and left uncaptured; the next call
                    // finds it again and captures it once a texture is assigned.
                    _nativePmcModelRawImage.enabled = false;
                }
            }

            if (!_nativeScavModelRawImageCaptured || _nativeScavModelRawImage == null)
            {
                _nativeScavModelRawImage = FindNativeModelRawImage("ScavPlayerMV", "Scav");
                if (_nativeScavModelRawImage != null && _nativeScavModelRawImage.texture is RenderTexture)
                {
                    _nativeScavModelRawImage.enabled = true;
                    _nativeScavModelRawImage.canvasRenderer.SetAlpha(1f);
                    _nativeScavModelRawImageState = NativeRawImageState.Capture(_nativeScavModelRawImage);
                    _nativeScavModelRawImageCaptured = _nativeScavModelRawImageState.Captured;
                }
                else if (_nativeScavModelRawImage != null && _nativeScavModelRawImage.texture == null)
                {
                    _nativeScavModelRawImage.enabled = false;
                }
            }

            if (!_nativePmcModelCameraCaptured || _nativePmcModelCamera == null)
            {
                _nativePmcModelCamera = FindModelCamera(_nativePmcModelView, _nativePmcModelRawImage, "PMC");
                // A camera is accepted only with a target texture, because the wide overlay and
                // the camera state both build on it; otherwise the reference is dropped in the
                // next branch so a later call searches again.
                if (_nativePmcModelCamera != null && _nativePmcModelCamera.targetTexture != null)
                {
                    _nativePmcModelCameraState = NativeCameraState.Capture(_nativePmcModelCamera);
                    _nativePmcModelCameraCaptured = _nativePmcModelCameraState.Captured;
                }
                else if (_nativePmcModelCamera != null)
                {
                    _nativePmcModelCamera = null;
                }
            }

            if (!_nativeScavModelCameraCaptured || _nativeScavModelCamera == null)
            {
                _nativeScavModelCamera = FindModelCamera(_nativeScavModelView, _nativeScavModelRawImage, "Scav");
                if (_nativeScavModelCamera != null && _nativeScavModelCamera.targetTexture != null)
                {
                    _nativeScavModelCameraState = NativeCameraState.Capture(_nativeScavModelCamera);
                    _nativeScavModelCameraCaptured = _nativeScavModelCameraState.Captured;
                }
                else if (_nativeScavModelCamera != null)
                {
                    _nativeScavModelCamera = null;
                }
            }

            if (!_nativePmcModelLightCaptured || _nativePmcModelLight == null)
            {
                _nativePmcModelLight = FindPrimaryModelLight(_nativePmcModelView, _nativePmcModelCamera, _nativePmcModelTransform, null, "PMC");
                if (_nativePmcModelLight != null)
                {
                    _nativePmcModelLightState = NativeLightState.Capture(_nativePmcModelLight);
                    _nativePmcModelLightCaptured = _nativePmcModelLightState.Captured;
                }
            }

            if (!_nativeScavModelLightCaptured || _nativeScavModelLight == null)
            {
                // The PMC light is excluded, so the two sides never end up tuning one shared Main
                // Light.
                _nativeScavModelLight = FindPrimaryModelLight(_nativeScavModelView, _nativeScavModelCamera, _nativeScavModelTransform, _nativePmcModelLight, "Scav");
                if (_nativeScavModelLight != null)
                {
                    _nativeScavModelLightState = NativeLightState.Capture(_nativeScavModelLight);
                    _nativeScavModelLightCaptured = _nativeScavModelLightState.Captured;
                }
            }
        }

        /// <summary>
        /// Returns the first RawImage under the stock screen, inactive ones included, whose
        /// GameObject name equals the given name in any letter case. The model layer lives under
        /// the screen too, so a RawImage already moved there is still found.
        /// </summary>
        private RawImage FindNativeModelRawImage(string exactName, string label)
        {
            foreach (RawImage rawImage in _screen.GetComponentsInChildren<RawImage>(true))
            {
                if (rawImage == null ||
                    !string.Equals(rawImage.gameObject.name, exactName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _ = rawImage.rectTransform;
                PreRaidController.LogCharacterUiTrace(
                    label + ": resolved exact native model RawImage '" + rawImage.gameObject.name +
                    "', rect=" + DescribeRect(rawImage.rectTransform) +
                    ", texture=" + (rawImage.texture != null
                        ? rawImage.texture.name + " " + rawImage.texture.width + "x" + rawImage.texture.height
                        : "<null>") + ".");
                return rawImage;
            }

            PreRaidController.LogCharacterUiWarning(
                label + ": exact native model RawImage '" + exactName + "' was not found. Transparent fullscreen model overlay will fail open for this side.");
            return null;
        }

        /// <summary>
        /// Looks for the camera that feeds a portrait, in this order: a camera under the model view
        /// whose targetTexture is the RawImage's texture; the only camera under the model view,
        /// whatever it targets; a matching camera above the model view; then any loaded camera
        /// targeting that texture. Without a RenderTexture on the RawImage only the
        /// single-descendant rule can match. Null leaves that side's portrait stock.
        /// </summary>
        private Camera FindModelCamera(object modelView, RawImage rawImage, string label)
        {
            RenderTexture expectedTexture = rawImage?.texture as RenderTexture;
            Component modelComponent = modelView as Component;

            if (modelComponent != null)
            {
                Camera[] descendants = modelComponent.GetComponentsInChildren<Camera>(true);
                Camera exact = FindCameraTargetingTexture(descendants, expectedTexture);
                if (exact != null)
                {
                    LogResolvedModelCamera(label, exact, "PlayerModelView hierarchy");
                    return exact;
                }

                if (descendants.Length == 1)
                {
                    LogResolvedModelCamera(label, descendants[0], "only Camera under PlayerModelView");
                    return descendants[0];
                }

                Camera[] ancestors = modelComponent.GetComponentsInParent<Camera>(true);
                exact = FindCameraTargetingTexture(ancestors, expectedTexture);
                if (exact != null)
                {
                    LogResolvedModelCamera(label, exact, "PlayerModelView parent hierarchy");
                    return exact;
                }
            }

            if (expectedTexture != null)
            {
                // Resources.FindObjectsOfTypeAll also returns inactive cameras, so the texture
                // match is the only filter applied here.
                Camera[] allCameras = Resources.FindObjectsOfTypeAll<Camera>();
                Camera exact = FindCameraTargetingTexture(allCameras, expectedTexture);
                if (exact != null)
                {
                    LogResolvedModelCamera(label, exact, "exact targetTexture match");
                    return exact;
                }
            }

            PreRaidController.LogCharacterUiWarning(
                label + ": no Camera could be resolved for native model RawImage '" + (rawImage?.gameObject.name ?? "<missing>") +
                "'. The stock portrait viewport will be left untouched for this side.");
            return null;
        }

        /// <summary>
        /// Returns the first camera whose targetTexture is exactly this texture; a null array or
        /// null texture gives null, so an untargeted camera never matches a missing texture.
        /// </summary>
        private static Camera FindCameraTargetingTexture(Camera[] cameras, RenderTexture targetTexture)
        {
            if (cameras == null || targetTexture == null)
            {
                return null;
            }

            foreach (Camera camera in cameras)
            {
                if (camera != null && camera.targetTexture == targetTexture)
                {
                    return camera;
                }
            }

            return null;
        }

        private static void LogResolvedModelCamera(string label, Camera camera, string source)
        {
            PreRaidController.LogCharacterUiTrace(
                label + ": resolved model Camera '" + camera.name + "' from " + source +
                ", targetTexture=" + (camera.targetTexture != null
                    ? camera.targetTexture.name + " " + camera.targetTexture.width + "x" + camera.targetTexture.height + " depth=" + camera.targetTexture.depth
                    : "<none>") + ".");
        }

        /// <summary>
        /// Picks one light named exactly 'Main Light', in any letter case, from the hierarchies
        /// around the model view and its camera, skipping excludedLight. A candidate at or under
        /// the model view wins immediately; otherwise the first match in gathering order is kept. A
        /// null result is logged, and a later capture pass tries again.
        /// </summary>
        private Light FindPrimaryModelLight(object modelView, Camera modelCamera, Transform modelTransform, Light excludedLight, string label)
        {
            var candidates = new List<Light>();

            // Candidates come from the PlayerModelView hierarchy and the model camera's
            // hierarchy; only a light named exactly "Main Light" is accepted below.
            if (modelView is Component modelComponent)
            {
                AddUniqueLights(candidates, modelComponent.GetComponentsInChildren<Light>(true), excludedLight);
                if (modelComponent.transform.parent != null)
                {
                    // The parent's subtree adds objects placed next to the model view, so a light
                    // beside it rather than under it is also a candidate.
                    AddUniqueLights(candidates, modelComponent.transform.parent.GetComponentsInChildren<Light>(true), excludedLight);
                }
            }

            if (modelCamera != null)
            {
                AddUniqueLights(candidates, modelCamera.GetComponentsInChildren<Light>(true), excludedLight);
                if (modelCamera.transform.parent != null)
                {
                    AddUniqueLights(candidates, modelCamera.transform.parent.GetComponentsInChildren<Light>(true), excludedLight);
                }
            }

            Light primary = null;
            foreach (Light light in candidates)
            {
                if (light == null || light == excludedLight)
                {
                    continue;
                }

                // Exact EFT name wins. Do not fall back to Muzzle/Down/effect lights.
                if (!string.Equals(light.gameObject.name, "Main Light", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (modelView is Component modelComponentForScore
                    && (light.transform == modelComponentForScore.transform || light.transform.IsChildOf(modelComponentForScore.transform)))
                {
                    primary = light;
                    break;
                }

                // Prefer a Main Light inside PlayerModelView; otherwise keep the first match.
                if (primary == null)
                {
                    primary = light;
                }
            }

            if (primary == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": exact PlayerModelView 'Main Light' is not ready yet. " +
                    "Light tuning will retry on the next bounded presentation-finalize pass; Muzzle/Down/effect lights will not be used as fallbacks.");
                return null;
            }

            PreRaidController.LogCharacterUiTrace(
                label + ": resolved exact PlayerModelView 'Main Light' GameObject '" + primary.gameObject.name + "'.");

            return primary;
        }

        private static void AddUniqueLights(List<Light> list, Light[] lights, Light excludedLight)
        {
            if (lights == null)
            {
                return;
            }

            foreach (Light light in lights)
            {
                AddUniqueLight(list, light, excludedLight);
            }
        }

        /// <summary>
        /// Skips null, the excluded light and duplicates, so a light reachable from both the
        /// model-view and camera hierarchies appears once.
        /// </summary>
        private static void AddUniqueLight(List<Light> list, Light light, Light excludedLight)
        {
            if (light == null || light == excludedLight || list.Contains(light))
            {
                return;
            }

            list.Add(light);
        }

        private static float ScoreModelLight(Light light, Component modelView, Camera camera, Transform modelTransform)
        {
            float score = 0f;

            if (light.type == LightType.Spot)
            {
                score += 10000f;
            }
            else if (light.type == LightType.Point)
            {
                score += 4000f;
            }
            else if (light.type == LightType.Directional)
            {
                score += 500f;
            }

            if (camera != null)
            {
                if (light.cullingMask == camera.cullingMask)
                {
                    score += 2500f;
                }
                else if ((light.cullingMask & camera.cullingMask) != 0)
                {
                    score += 1000f;
                }

                if (light.transform.root == camera.transform.root)
                {
                    score += 1500f;
                }
            }

            if (modelView != null && light.transform.IsChildOf(modelView.transform))
            {
                score += 5000f;
            }

            if (modelTransform != null)
            {
                score -= Vector3.Distance(light.transform.position, modelTransform.position) * 5f;
            }

            return score;
        }

        /// <summary>
        /// Turns the transparent overlay on for both sides, or restores the stock portraits when
        /// settings are missing or the overlay entry is false. Each side integrates on its own, so
        /// one side failing leaves the other overlaid. The sibling indices place Scav first and PMC
        /// above it in the model layer.
        /// </summary>
        private void ApplyNativeModelOverlay()
        {
            DravanixConfig settings = DravanixPlugin.Instance?.Settings;
            // A missing overlay entry counts as enabled, while missing settings as a whole restore
            // the stock portraits.
            bool enabled = settings?.PreRaidTransparentModelOverlayEnabled?.Value ?? true;
            if (settings == null || !enabled)
            {
                RestoreNativeModelOverlay();
                return;
            }

            if (_modelLayer == null)
            {
                return;
            }

            EnsureNativeModelViewAssetsCaptured();

            bool pmcIntegrated = IntegrateNativeModelOverlaySide(
                _nativePmcModelRawImage,
                _nativePmcModelRawImageState,
                _nativePmcModelCamera,
                _nativePmcModelCameraState,
                ref _pmcWideModelRenderTexture,
                "PMC",
                siblingIndex: 1);

            bool scavIntegrated = IntegrateNativeModelOverlaySide(
                _nativeScavModelRawImage,
                _nativeScavModelRawImageState,
                _nativeScavModelCamera,
                _nativeScavModelCameraState,
                ref _scavWideModelRenderTexture,
                "Scav",
                siblingIndex: 0);

            _nativeModelOverlayIntegrated = pmcIntegrated || scavIntegrated;
        }

        /// <summary>
        /// Moves one stock portrait into the model layer and feeds it from a screen-sized
        /// transparent texture. It needs a captured RawImage and camera plus an existing model
        /// layer, and returns false otherwise. The wide texture is created once per side and reused
        /// on later passes.
        /// </summary>
        private bool IntegrateNativeModelOverlaySide(
            RawImage rawImage,
            NativeRawImageState rawState,
            Camera camera,
            NativeCameraState cameraState,
            ref RenderTexture wideRenderTexture,
            string label,
            int siblingIndex)
        {
            if (rawImage == null || !rawState.Captured || camera == null || !cameraState.Captured || _modelLayer == null)
            {
                return false;
            }

            if (wideRenderTexture == null)
            {
                // The RawImage's size is read here, before it is reparented and resized below, so
                // the resolution ratio compares the stock texture with the stock portrait area.
                wideRenderTexture = CreateWideModelRenderTexture(cameraState.TargetTexture, rawImage.rectTransform.rect.size, label);
                if (wideRenderTexture == null)
                {
                    return false;
                }
            }

            RectTransform rect = rawImage.rectTransform;
            // Stored first and written back after resizing, so the image keeps its centre; running
            // this on every pass therefore leaves the layout where it already was.
            Vector3 originalWorldPosition = rect.position;

            // Move EFT's own RawImage into the full-screen ModelLayer, keeping its
            // world position, and stretch it over the layer.
            rect.SetParent(_modelLayer, worldPositionStays: true);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition3D = Vector3.zero;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;

            // Sizes the image to the layer; a layer not yet laid out, below 100 on either axis
            // such as 0 by 0 on an early pass, gets 1600 by 900 instead.
            Vector2 viewport = _modelLayer.rect.size;
            if (viewport.x < 100f || viewport.y < 100f)
            {
                viewport = new Vector2(1600f, 900f);
            }
            rect.sizeDelta = viewport;
            rect.position = originalWorldPosition;
            // Clamped to the existing child count. Example: PMC asks for 1 while it is the only
            // child and lands at 0; Scav then takes 0 and pushes PMC to 1, leaving Scav drawn
            // below PMC.
            rect.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, Math.Max(0, _modelLayer.childCount - 1)));

            // Clearing to a fully transparent colour leaves only the model's pixels, so the custom
            // background shows around it; the aspect follows the texture, so 3840 by 2160 gives
            // about 1.78.
            camera.targetTexture = wideRenderTexture;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.aspect = (float)wideRenderTexture.width / wideRenderTexture.height;

            rawImage.texture = wideRenderTexture;
            rawImage.color = Color.white;
            rawImage.uvRect = new Rect(0f, 0f, 1f, 1f);
            // The full-screen image must not catch clicks meant for the plates and buttons above
            // it.
            rawImage.raycastTarget = false;
            rawImage.enabled = true;

            PreRaidController.LogCharacterUiTrace(
                label + ": integrated '" + rawImage.gameObject.name + "' into bottom ModelLayer as wide " +
                wideRenderTexture.width + "x" + wideRenderTexture.height +
                "; native texture " + cameraState.TargetTexture.width + "x" + cameraState.TargetTexture.height +
                ", overlay=" + FormatVector(_modelLayer.rect.size) +
                ", camera=" + camera.name +
                ", camera.targetTexture=" + (camera.targetTexture != null ? camera.targetTexture.name : "<none>") + " (same RenderTexture).");
            return true;
        }

        /// <summary>
        /// Sizes a texture to the screen times the stock supersampling ratio: the stock texture's
        /// pixels per portrait unit on the larger axis, clamped to 1..2, or 2 without a source.
        /// Example: a 1024 by 1024 texture in a 512 by 512 portrait gives 2, so a 1920 by 1080
        /// screen gets 3840 by 2160.
        /// </summary>
        private static RenderTexture CreateWideModelRenderTexture(RenderTexture source, Vector2 nativeViewportSize, string label)
        {
            int screenWidth = Mathf.Max(1, Screen.width);
            int screenHeight = Mathf.Max(1, Screen.height);
            float nativeWidthRatio = source != null && nativeViewportSize.x > 1f ? source.width / nativeViewportSize.x : 2f;
            float nativeHeightRatio = source != null && nativeViewportSize.y > 1f ? source.height / nativeViewportSize.y : 2f;
            float inheritedRatio = Mathf.Clamp(Mathf.Max(nativeWidthRatio, nativeHeightRatio), 1f, 2f);

            int width = Mathf.CeilToInt(screenWidth * inheritedRatio);
            int height = Mathf.CeilToInt(screenHeight * inheritedRatio);

            // The cap is the device limit held between 1024 and 4096. Example: 2560 by 1440 at
            // ratio 2 is 5120 by 2880; scaling by min(4096/5120, 4096/2880) = 0.8 gives 4096 by
            // 2304, and neither side falls below the screen size.
            int maxTextureSize = Mathf.Max(1024, Mathf.Min(SystemInfo.maxTextureSize, 4096));
            if (width > maxTextureSize || height > maxTextureSize)
            {
                float downscale = Mathf.Min((float)maxTextureSize / width, (float)maxTextureSize / height);
                width = Mathf.Max(screenWidth, Mathf.FloorToInt(width * downscale));
                height = Mathf.Max(screenHeight, Mathf.FloorToInt(height * downscale));
            }

            // The stock format is reused when the device supports it, otherwise ARGB32; depth is
            // at least 16 bits with a source and 24 without one.
            RenderTextureFormat format = source != null && SystemInfo.SupportsRenderTextureFormat(source.format)
                ? source.format
                : RenderTextureFormat.ARGB32;
            int depth = source != null ? Math.Max(16, source.depth) : 24;

            var texture = new RenderTexture(width, height, depth, format)
            {
                name = "DravanixPreRaid_" + label + "_TransparentModelRT",
                filterMode = source != null ? source.filterMode : FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                antiAliasing = source != null && source.antiAliasing > 0 ? source.antiAliasing : 1
            };
            // Create allocates the GPU texture now rather than on first use.
            texture.Create();

            PreRaidController.LogCharacterUiTrace(
                label + ": created transparent wide model RenderTexture " + texture.width + "x" + texture.height +
                " from source " + (source != null ? source.width + "x" + source.height : "<null>") +
                ", screen " + screenWidth + "x" + screenHeight +
                ", native viewport " + FormatVector(nativeViewportSize) +
                ", ratio " + inheritedRatio.ToString("0.###") + "x.");

            return texture;
        }

        /// <summary>
        /// Puts both portraits back on their stock cameras and textures, including each RawImage's
        /// parent and layout, then frees the wide textures so the next integration creates new
        /// ones.
        /// </summary>
        private void RestoreNativeModelOverlay()
        {
            // Render targets are released only after the camera/RawImage state has
            // been restored to the native object owned by the serialized View field.
            if (_nativePmcModelCameraCaptured) { _nativePmcModelCameraState.Restore(_nativePmcModelCamera); }
            if (_nativeScavModelCameraCaptured) { _nativeScavModelCameraState.Restore(_nativeScavModelCamera); }
            if (_nativePmcModelRawImageCaptured) { _nativePmcModelRawImageState.Restore(_nativePmcModelRawImage); }
            if (_nativeScavModelRawImageCaptured) { _nativeScavModelRawImageState.Restore(_nativeScavModelRawImage); }

            ReleaseWideRenderTexture(ref _pmcWideModelRenderTexture);
            ReleaseWideRenderTexture(ref _scavWideModelRenderTexture);
            _nativeModelOverlayIntegrated = false;
        }

        /// <summary>
        /// Frees the GPU memory, destroys the texture object and clears the caller's field, so
        /// later integration sees null and creates a new texture.
        /// </summary>
        private static void ReleaseWideRenderTexture(ref RenderTexture renderTexture)
        {
            if (renderTexture == null)
            {
                return;
            }

            if (renderTexture.IsCreated())
            {
                renderTexture.Release();
            }
            Destroy(renderTexture);
            renderTexture = null;
        }
        /// <summary>
        /// Applies the light settings to each captured Main Light. Missing entries fall back to
        /// zero offsets, multipliers of 1 and no spot change, which reproduces the captured
        /// baseline apart from switching the light on.
        /// </summary>
        private void ApplyNativeModelLights()
        {
            // Captures any part still missing first, so a light found late is tuned in the same
            // call.
            EnsureNativeModelViewAssetsCaptured();

            DravanixConfig settings = DravanixPlugin.Instance?.Settings;
            if (settings == null)
            {
                return;
            }

            // Tune EFT's own model Main Lights from the sliders. Muzzle/Down and effect
            // lights are never used as fallbacks.
            if (_nativePmcModelLightCaptured && _nativePmcModelLight != null)
            {
                ApplyNativeModelLight(
                    _nativePmcModelLight,
                    _nativePmcModelLightState,
                    settings.PreRaidPmcLightXOffset?.Value ?? 0f,
                    settings.PreRaidPmcLightYOffset?.Value ?? 0f,
                    settings.PreRaidPmcLightZOffset?.Value ?? 0f,
                    settings.PreRaidPmcLightPitch?.Value ?? 0f,
                    settings.PreRaidPmcLightYaw?.Value ?? 0f,
                    settings.PreRaidPmcLightRoll?.Value ?? 0f,
                    settings.PreRaidPmcLightIntensity?.Value ?? 1f,
                    settings.PreRaidPmcLightRange?.Value ?? 1f,
                    settings.PreRaidPmcLightSpotAngle?.Value ?? 0f);
            }

            if (_nativeScavModelLightCaptured && _nativeScavModelLight != null)
            {
                ApplyNativeModelLight(
                    _nativeScavModelLight,
                    _nativeScavModelLightState,
                    settings.PreRaidScavLightXOffset?.Value ?? 0f,
                    settings.PreRaidScavLightYOffset?.Value ?? 0f,
                    settings.PreRaidScavLightZOffset?.Value ?? 0f,
                    settings.PreRaidScavLightPitch?.Value ?? 0f,
                    settings.PreRaidScavLightYaw?.Value ?? 0f,
                    settings.PreRaidScavLightRoll?.Value ?? 0f,
                    settings.PreRaidScavLightIntensity?.Value ?? 1f,
                    settings.PreRaidScavLightRange?.Value ?? 1f,
                    settings.PreRaidScavLightSpotAngle?.Value ?? 0f);
            }
        }

        /// <summary>
        /// Derives the light's pose and strength from its captured baseline, never from its current
        /// values, so repeated calls do not accumulate.
        /// </summary>
        private static void ApplyNativeModelLight(
            Light light,
            NativeLightState state,
            float x,
            float y,
            float z,
            float pitch,
            float yaw,
            float roll,
            float intensityMultiplier,
            float rangeMultiplier,
            float spotAngleOffset)
        {
            if (light == null || !state.Captured)
            {
                return;
            }

            // The offset is in the parent's local space; the rotation is applied after the
            // baseline, so pitch, yaw and roll turn the light about its own baseline axes.
            light.transform.localPosition = state.Transform.LocalPosition + new Vector3(x, y, z);
            light.transform.localRotation = state.Transform.LocalRotation * Quaternion.Euler(pitch, yaw, roll);
            light.enabled = true;

            // Scale EFT's authored per-character values rather than injecting a global
            // replacement.
            light.intensity = state.Intensity * Mathf.Max(0f, intensityMultiplier);
            light.range = state.Range * Mathf.Max(0f, rangeMultiplier);
            if (light.type == LightType.Spot)
            {
                // Clamped to 1..179 degrees. Example: a 60-degree baseline plus 150 gives 179.
                light.spotAngle = Mathf.Clamp(state.SpotAngle + spotAngleOffset, 1f, 179f);
            }
        }

        /// <summary>
        /// Puts each captured Main Light back to its recorded transform, enabled flag, intensity,
        /// range, spot angle and colour.
        /// </summary>
        private void RestoreNativeModelLights()
        {
            if (_nativePmcModelLightCaptured)
            {
                _nativePmcModelLightState.Restore(_nativePmcModelLight);
            }

            if (_nativeScavModelLightCaptured)
            {
                _nativeScavModelLightState.Restore(_nativeScavModelLight);
            }
        }

        /// <summary>
        /// Resolves the stock corner highlights from the '_pmcButton' and '_savagesButton' fields,
        /// which are separate from the big buttons. Clearing both flags makes the next first-render
        /// pass read fresh base positions.
        /// </summary>
        private void ResolveNativeSelectionVisuals()
        {
            _nativePmcSelectionVisualRect = ResolveNativeSelectionVisualRect("_pmcButton", "PMC", _nativePmcButton);
            _nativeScavSelectionVisualRect = ResolveNativeSelectionVisualRect("_savagesButton", "Scav", _nativeScavButton);
            _nativeSelectionVisualPositionsCaptured = false;
            _nativeSelectionVisualLayoutFinalized = false;
        }

        /// <summary>
        /// Returns the RectTransform behind the field's value. When the field is missing,
        /// unreadable or yields no RectTransform, the big button's targetGraphic rect is used
        /// instead; with neither, the result is null.
        /// </summary>
        private RectTransform ResolveNativeSelectionVisualRect(string fieldName, string label, UnityEngine.UI.Button largeButton)
        {
            FieldInfo field = AccessTools.Field(_screen.GetType(), fieldName)
                ?? AccessTools.Field(typeof(MatchMakerSideSelectionScreen), fieldName);

            if (field != null)
            {
                try
                {
                    object raw = field.GetValue(_screen);
                    RectTransform rect = TryGetRectTransform(raw);
                    if (rect != null)
                    {
                        PreRaidController.LogCharacterUiTrace(
                            label + ": resolved native corner-highlight field '" + fieldName +
                            "' to RectTransform '" + rect.gameObject.name +
                            "', anchoredPosition=" + FormatVector(rect.anchoredPosition) +
                            ", size=" + FormatVector(rect.rect.size) + ".");
                        return rect;
                    }

                    if (raw != null)
                    {
                        PreRaidController.LogCharacterUiWarning(
                            label + ": native selection visual field '" + fieldName +
                            "' is " + raw.GetType().FullName + ", but no RectTransform could be resolved from it.");
                    }
                }
                catch (Exception ex)
                {
                    PreRaidController.LogCharacterUiWarning(
                        label + ": reading native selection visual field '" + fieldName +
                        "' failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            else
            {
                PreRaidController.LogCharacterUiWarning(
                    label + ": native selection visual field '" + fieldName +
                    "' was not found; trying the large button targetGraphic.");
            }

            Graphic targetGraphic = largeButton?.targetGraphic;
            if (targetGraphic?.rectTransform != null)
            {
                PreRaidController.LogCharacterUiTrace(
                    label + ": using native large button targetGraphic '" + targetGraphic.rectTransform.gameObject.name +
                    "' as the fallback corner highlight.");
                return targetGraphic.rectTransform;
            }

            return null;
        }

        /// <summary>
        /// A RectTransform as is, or the RectTransform on a Component's or GameObject's object;
        /// anything else gives null.
        /// </summary>
        private static RectTransform TryGetRectTransform(object rawValue)
        {
            if (rawValue is RectTransform rectTransform)
            {
                return rectTransform;
            }

            if (rawValue is Component component)
            {
                return component.GetComponent<RectTransform>();
            }

            if (rawValue is GameObject gameObject)
            {
                return gameObject.GetComponent<RectTransform>();
            }

            return null;
        }

        /// <summary>
        /// Subscribes a one-shot handler to Canvas.willRenderCanvases so highlight positions are
        /// read on the first render after the stock controls are hidden. The guards stop a second
        /// subscription, a second finalize, and scheduling before the content root exists or when
        /// no highlight was found.
        /// </summary>
        private void ScheduleNativeSelectionVisualFinalize()
        {
            if (_nativeSelectionVisualLayoutFinalized
                || _nativeSelectionVisualFinalizeScheduled
                || _contentRoot == null)
            {
                return;
            }

            if (_nativePmcSelectionVisualRect == null && _nativeScavSelectionVisualRect == null)
            {
                return;
            }

            _nativeSelectionVisualFinalizeScheduled = true;
            Canvas.willRenderCanvases += OnFirstCharacterCanvasWillRender;
        }

        /// <summary>
        /// Removes a pending one-shot handler; does nothing when none is subscribed.
        /// </summary>
        private void CancelNativeSelectionVisualFinalize()
        {
            if (!_nativeSelectionVisualFinalizeScheduled)
            {
                return;
            }

            Canvas.willRenderCanvases -= OnFirstCharacterCanvasWillRender;
            _nativeSelectionVisualFinalizeScheduled = false;
        }

        /// <summary>
        /// Starts a fresh finalize window of 120 counted frames. Cancelling first keeps at most one
        /// subscription and resets the counters of any earlier window.
        /// </summary>
        private void ScheduleNativeModelFinalize()
        {
            CancelNativeModelFinalize();
            _nativeModelFinalizeFramesRemaining = NativeModelFinalizeMaxFrames;
            _nativeModelFinalizeStableFrames = 0;
            _nativeModelFinalizeLastProcessedFrame = -1;
            ScheduleNextNativeModelFinalizePass();
        }

        /// <summary>
        /// Subscribes the next pass unless one is pending or the window is used up; each pass
        /// unsubscribes itself before doing any work.
        /// </summary>
        private void ScheduleNextNativeModelFinalizePass()
        {
            if (_nativeModelFinalizeScheduled || _nativeModelFinalizeFramesRemaining <= 0)
            {
                return;
            }

            _nativeModelFinalizeScheduled = true;
            Canvas.willRenderCanvases += OnNativeModelFinalizeCanvasWillRender;
        }

        /// <summary>
        /// Unsubscribes a pending pass and zeroes the window, so no further pass is scheduled.
        /// </summary>
        private void CancelNativeModelFinalize()
        {
            if (_nativeModelFinalizeScheduled)
            {
                Canvas.willRenderCanvases -= OnNativeModelFinalizeCanvasWillRender;
                _nativeModelFinalizeScheduled = false;
            }

            _nativeModelFinalizeFramesRemaining = 0;
            _nativeModelFinalizeStableFrames = 0;
            _nativeModelFinalizeLastProcessedFrame = -1;
        }

        /// <summary>
        /// One finalize pass, run just before canvases render. It reapplies overlay, model
        /// transforms and lights, and counts frames in which both model transforms already matched
        /// the settings before this pass applied them, meaning nothing moved them since the last
        /// pass. Five such frames in a row end the window; otherwise it continues until 120 frames
        /// are used, then logs why it stopped.
        /// </summary>
        private void OnNativeModelFinalizeCanvasWillRender()
        {
            Canvas.willRenderCanvases -= OnNativeModelFinalizeCanvasWillRender;
            _nativeModelFinalizeScheduled = false;

            // A missing screen or a hidden root ends the window without applying anything.
            if (_screen == null || _root == null || !_root.activeInHierarchy)
            {
                _nativeModelFinalizeFramesRemaining = 0;
                _nativeModelFinalizeStableFrames = 0;
                return;
            }

            // Canvases can request more than one render during a single frame. Count real
            // presentation frames only, otherwise one re-entry could consume its bounded
            // finalization window before EFT has made a later layout/placement pass.
            if (_nativeModelFinalizeLastProcessedFrame == Time.frameCount)
            {
                ScheduleNextNativeModelFinalizePass();
                return;
            }

            _nativeModelFinalizeLastProcessedFrame = Time.frameCount;
            _nativeModelFinalizeFramesRemaining--;

            EnsureNativeModelTransformsCaptured();
            EnsureNativeModelViewAssetsCaptured();
            bool transformsReady =
                _nativePmcModelTransformCaptured && _nativePmcModelTransform != null &&
                _nativeScavModelTransformCaptured && _nativeScavModelTransform != null;
            // Checked before applying, so a match shows the previous pass's pose survived a whole
            // frame. Example: stock placement overwrites frames 1 to 3, frames 4 to 8 match, and
            // the window ends at frame 8 with 112 frames unused.
            bool targetMatches = transformsReady && NativeModelTransformsMatchConfiguredSettings();

            // Keep applying the RawImage/camera/light overlay during the bounded
            // finalize window, but do not treat it as the model-finalize blocker. EFT's
            // model-view objects can be ready before every portrait camera/light is fully
            // initialized on modal re-entry.
            ApplyNativeModelOverlay();
            ApplyNativeModelTransforms();
            ApplyNativeModelLights();

            if (transformsReady && targetMatches)
            {
                _nativeModelFinalizeStableFrames++;
            }
            else
            {
                _nativeModelFinalizeStableFrames = 0;
            }

            if (transformsReady && _nativeModelFinalizeStableFrames >=
                NativeModelFinalizeStableFramesRequired)
            {
                _nativeModelFinalizeFramesRemaining = 0;
            }
            else if (_nativeModelFinalizeFramesRemaining > 0)
            {
                ScheduleNextNativeModelFinalizePass();
            }
            else if (!transformsReady)
            {
                // The window is used up; the two warnings tell apart a capture that never
                // succeeded from a pose that kept being overwritten.
                PreRaidController.LogCharacterUiWarning(
                    "Native model entry/re-entry finalization window ended before both READY PlayerBody transforms became available. The screen remains fail-open; live F12 changes can still retry capture.");
            }
            else
            {
                PreRaidController.LogCharacterUiWarning(
                    "Native model entry/re-entry finalization window ended because EFT continued overwriting model placement. The latest persisted F12 transforms were re-applied, but the screen did not reach the requested stable-frame threshold.");
            }
        }

        /// <summary>
        /// True only when both sides' PlayerBody transforms equal the pose the settings ask for;
        /// missing settings count as no match. The defaults here must stay the same as in
        /// ApplyNativeModelTransforms.
        /// </summary>
        private bool NativeModelTransformsMatchConfiguredSettings()
        {
            DravanixConfig settings = DravanixPlugin.Instance?.Settings;
            if (settings == null)
            {
                return false;
            }

            return NativeModelTransformMatchesConfiguredSettings(
                    _nativePmcModelTransform,
                    _nativePmcModelTransformState,
                    settings.PreRaidPmcModelXOffset?.Value ?? 0f,
                    settings.PreRaidPmcModelYOffset?.Value ?? 0f,
                    settings.PreRaidPmcModelZOffset?.Value ?? 0f,
                    settings.PreRaidPmcModelPitch?.Value ?? 0f,
                    settings.PreRaidPmcModelYaw?.Value ?? 0f,
                    settings.PreRaidPmcModelRoll?.Value ?? 0f,
                    settings.PreRaidPmcModelScale?.Value ?? 1f)
                && NativeModelTransformMatchesConfiguredSettings(
                    _nativeScavModelTransform,
                    _nativeScavModelTransformState,
                    settings.PreRaidScavModelXOffset?.Value ?? 0f,
                    settings.PreRaidScavModelYOffset?.Value ?? 0f,
                    settings.PreRaidScavModelZOffset?.Value ?? 0f,
                    settings.PreRaidScavModelPitch?.Value ?? 0f,
                    settings.PreRaidScavModelYaw?.Value ?? 0f,
                    settings.PreRaidScavModelRoll?.Value ?? 0f,
                    settings.PreRaidScavModelScale?.Value ?? 1f);
        }

        /// <summary>
        /// Rebuilds the expected pose with the same formula as ApplyNativeModelTransform and
        /// compares with tolerance: a squared distance of 0.0001, that is 0.01 units, for position
        /// and scale, and 0.1 degrees for rotation. An uncaptured state never matches.
        /// </summary>
        private static bool NativeModelTransformMatchesConfiguredSettings(
            Transform transform,
            NativeTransformState state,
            float x,
            float y,
            float z,
            float pitch,
            float yaw,
            float roll,
            float scale)
        {
            if (transform == null || !state.Captured)
            {
                return false;
            }

            Vector3 expectedPosition = state.LocalPosition + new Vector3(x, y, z);
            Quaternion expectedRotation = state.LocalRotation * Quaternion.Euler(pitch, yaw, roll);
            Vector3 expectedScale = Vector3.Scale(state.LocalScale, new Vector3(scale, scale, scale));

            return (transform.localPosition - expectedPosition).sqrMagnitude <= 0.0001f
                && Quaternion.Angle(transform.localRotation, expectedRotation) <= 0.1f
                && (transform.localScale - expectedScale).sqrMagnitude <= 0.0001f;
        }

        /// <summary>
        /// One-shot pass on the first canvas render after scheduling. It records each highlight's
        /// position and full rect state while it still sits under its stock parent, marks layout
        /// finalized, then moves the highlights into the custom hierarchy, applies their offsets
        /// and the model changes, and keeps the custom root on top.
        /// </summary>
        private void OnFirstCharacterCanvasWillRender()
        {
            // Unsubscribes first so the handler runs once even when it returns early below.
            CancelNativeSelectionVisualFinalize();

            // If the root is gone or hidden nothing is recorded; layout stays unfinalized, and
            // ApplySettings schedules the pass again whenever the feature is on.
            if (_screen == null || _contentRoot == null || _root == null || !_root.activeInHierarchy)
            {
                return;
            }

            // Record the native highlight positions after the stock controls and
            // graphics have been hidden on this first frame.
            if (_nativePmcSelectionVisualRect != null)
            {
                _nativePmcSelectionVisualBasePosition = _nativePmcSelectionVisualRect.anchoredPosition;
                _nativePmcSelectionVisualState = NativeRectTransformState.Capture(_nativePmcSelectionVisualRect);
            }

            if (_nativeScavSelectionVisualRect != null)
            {
                _nativeScavSelectionVisualBasePosition = _nativeScavSelectionVisualRect.anchoredPosition;
                _nativeScavSelectionVisualState = NativeRectTransformState.Capture(_nativeScavSelectionVisualRect);
            }

            _nativeSelectionVisualPositionsCaptured =
                _nativePmcSelectionVisualRect != null || _nativeScavSelectionVisualRect != null;
            _nativeSelectionVisualLayoutFinalized = true;

            EnsureNativeModelTransformsCaptured();
            EnsureNativeModelViewAssetsCaptured();
            bool transformsReady =
                _nativePmcModelTransformCaptured && _nativePmcModelTransform != null &&
                _nativeScavModelTransformCaptured && _nativeScavModelTransform != null;

            IntegrateNativeSelectionVisualsIntoCustomLayer();
            ApplyNativeSelectionVisualOffsets();
            ApplyNativeModelOverlay();
            ApplyNativeModelTransforms();
            ApplyNativeModelLights();

            _root.transform.SetAsLastSibling();

            PreRaidController.LogCharacterUiTrace(
                "Native selection-visual layout finalized after one hidden stock frame: " +
                "PMCBase=" + FormatVector(_nativePmcSelectionVisualBasePosition) +
                ", ScavBase=" + FormatVector(_nativeScavSelectionVisualBasePosition) +
                ", integrated=" + _nativeSelectionVisualsIntegrated +
                ", modelTransformsReady=" + transformsReady +
                ".");
        }

        private static string FormatVector(Vector2 value)
        {
            return "(" + value.x.ToString("0.0") + "," + value.y.ToString("0.0") + ")";
        }

        private static string FormatFloat(float value)
        {
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Product of the CanvasGroup alphas from the graphic up, stopping at ignoreParentGroups.</summary>
        private static float GetEffectiveCanvasGroupAlpha(Graphic graphic)
        {
            float alpha = 1f;
            foreach (CanvasGroup group in graphic.GetComponentsInParent<CanvasGroup>(true))
            {
                alpha *= group.alpha;
                if (group.ignoreParentGroups)
                {
                    break;
                }
            }

            return alpha;
        }

        /// <summary>
        /// Moves both stock highlights under the content root once, after the first-render pass.
        /// While integrated they follow the custom layout and the highlight settings; restoring
        /// clears the flag so a later ApplySettings integrates them again.
        /// </summary>
        private void IntegrateNativeSelectionVisualsIntoCustomLayer()
        {
            if (_nativeSelectionVisualsIntegrated || _contentRoot == null || !_nativeSelectionVisualLayoutFinalized)
            {
                return;
            }

            // Put the highlight directly above its generated card and below that card's
            // own title text.
            IntegrateNativeSelectionVisual(_nativeScavSelectionVisualRect, "ScavTitle", ref _nativeScavSelectionVisualBasePosition, "Scav");
            IntegrateNativeSelectionVisual(_nativePmcSelectionVisualRect, "PmcTitle", ref _nativePmcSelectionVisualBasePosition, "PMC");

            _nativeSelectionVisualsIntegrated =
                _nativeScavSelectionVisualRect != null || _nativePmcSelectionVisualRect != null;

            PreRaidController.LogCharacterUiTrace(
                "Native corner highlights integrated below custom cards/text in stable Dravanix hierarchy; " +
                "PMCScale=" + (_nativePmcSelectionVisualRect != null ? FormatVector(_nativePmcSelectionVisualRect.localScale) : "<missing>") +
                ", ScavScale=" + (_nativeScavSelectionVisualRect != null ? FormatVector(_nativeScavSelectionVisualRect.localScale) : "<missing>") +
                ".");
        }

        /// <summary>
        /// Reparents one highlight under the content root and slots it at its title's sibling
        /// index, which pushes the title one place up so it draws over the highlight. The base
        /// position and scale are read after reparenting, in content-root space, because offsets
        /// and scales are applied against those values.
        /// </summary>
        private void IntegrateNativeSelectionVisual(RectTransform rect, string titleLayoutKey, ref Vector2 basePosition, string label)
        {
            if (rect == null || _contentRoot == null)
            {
                return;
            }

            // With worldPositionStays the local position and scale are recomputed, so the
            // highlight neither moves nor resizes on screen at this moment.
            rect.SetParent(_contentRoot, worldPositionStays: true);

            // Without a registered title the highlight stays last among the content root's
            // children, above everything built there.
            if (_layoutRects.TryGetValue(titleLayoutKey, out RectTransform titleRect) && titleRect != null)
            {
                rect.SetSiblingIndex(titleRect.GetSiblingIndex());
            }

            basePosition = rect.anchoredPosition;

            // The native corner art is a separately authored graphic. Scale it as an
            // independent element around its own rectangle rather than forcing it to
            // bind to the generated plate dimensions and shifting the whole card.
            if (string.Equals(label, "PMC", StringComparison.OrdinalIgnoreCase))
            {
                _nativePmcSelectionVisualBaseScale = rect.localScale;
            }
            else
            {
                _nativeScavSelectionVisualBaseScale = rect.localScale;
            }
        }

        /// <summary>
        /// Undoes the integration by restoring each highlight's recorded parent, sibling index and
        /// layout; without integration only positions are reset. Afterwards the base positions are
        /// read again, because the content-root values no longer refer to the parent the highlight
        /// now has.
        /// </summary>
        private void RestoreNativeSelectionVisualIntegration()
        {
            if (!_nativeSelectionVisualsIntegrated)
            {
                RestoreNativeSelectionVisualPositions();
                return;
            }

            _nativePmcSelectionVisualState.Restore(_nativePmcSelectionVisualRect);
            _nativeScavSelectionVisualState.Restore(_nativeScavSelectionVisualRect);
            _nativeSelectionVisualsIntegrated = false;

            if (_nativePmcSelectionVisualRect != null)
            {
                _nativePmcSelectionVisualBasePosition = _nativePmcSelectionVisualRect.anchoredPosition;
            }

            if (_nativeScavSelectionVisualRect != null)
            {
                _nativeScavSelectionVisualBasePosition = _nativeScavSelectionVisualRect.anchoredPosition;
            }
        }

        private static string DescribeRect(RectTransform rect)
        {
            return rect == null
                ? "<missing>"
                : "RectTransform('" + rect.gameObject.name + "', pos=" +
                  rect.anchoredPosition.x.ToString("0.0") + "," +
                  rect.anchoredPosition.y.ToString("0.0") + ", size=" +
                  rect.sizeDelta.x.ToString("0.0") + "x" + rect.sizeDelta.y.ToString("0.0") + ")";
        }

        private string DescribeNextButton()
        {
            if (_nativeNextDefaultButton != null)
            {
                return DescribeDefaultButton(_nativeNextDefaultButton);
            }

            return DescribeUnityButton(_nativeNextUnityButton);
        }

        private static string DescribeUnityButton(UnityEngine.UI.Button button)
        {
            return button == null
                ? "<missing>"
                : button.GetType().FullName + "('" + button.gameObject.name + "')";
        }

        private static string DescribeDefaultButton(DefaultUIButton button)
        {
            return button == null
                ? "<missing>"
                : button.GetType().FullName + "('" + button.gameObject.name + "')";
        }

        /// <summary>
        /// Returns the first DefaultUIButton under the screen, inactive ones included, whose
        /// GameObject name, or else first TextMeshPro label, contains 'back' in any letter case;
        /// null when none does.
        /// </summary>
        private DefaultUIButton FindBackButtonFallback()
        {
            foreach (DefaultUIButton button in _screen.GetComponentsInChildren<DefaultUIButton>(true))
            {
                if (button == null)
                {
                    continue;
                }

                string name = button.gameObject.name;
                if (!string.IsNullOrEmpty(name) && name.IndexOf("back", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return button;
                }

                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label != null && !string.IsNullOrEmpty(label.text)
                    && label.text.IndexOf("back", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return button;
                }
            }

            return null;
        }

        /// <summary>
        /// Records the active, enabled and interactable values of the stock buttons and the
        /// activeSelf of the navigation objects, then borrows a font for the custom labels. A
        /// missing control captures a default state, and Restore returns early for that same null
        /// reference. The three buttons read for the font are non-null because
        /// TryResolveNativeControls succeeded.
        /// </summary>
        private void CaptureNativeState()
        {
            _nativeStateCaptured = true;
            _pmcState = NativeUnityButtonState.Capture(_nativePmcButton);
            _scavState = NativeUnityButtonState.Capture(_nativeScavButton);
            _backState = NativeButtonState.Capture(_nativeBackButton);
            _nextUnityState = NativeUnityButtonState.Capture(_nativeNextUnityButton);
            _nextDefaultState = NativeButtonState.Capture(_nativeNextDefaultButton);
            _backButtonSpawnerState = NativeGameObjectState.Capture(_nativeBackButtonSpawnerObject);
            _nextButtonSpawnerState = NativeGameObjectState.Capture(_nativeNextButtonSpawnerObject);
            _alternativeBackButtonState = NativeGameObjectState.Capture(_nativeAlternativeBackButtonObject);
            _nativeNavigationObjectsCaptured =
                _nativeBackButtonSpawnerObject != null
                || _nativeNextButtonSpawnerObject != null
                || _nativeAlternativeBackButtonObject != null;
            // The first label found on PMC, then Scav, then Back supplies the font; when none has
            // one, _font stays null.
            _font = _nativePmcButton.GetComponentInChildren<TMP_Text>(true)?.font
                ?? _nativeScavButton.GetComponentInChildren<TMP_Text>(true)?.font
                ?? _nativeBackButton.GetComponentInChildren<TMP_Text>(true)?.font;
        }

        /// <summary>
        /// Sorts every Graphic under the stock screen, once per component lifetime, into hidden and
        /// preserved groups. Description backgrounds and graphics at or near the stock navigation
        /// controls are hidden; RawImages and graphics under background-named objects or model-view
        /// components are preserved; all others are hidden. Only the hidden group is stored, and
        /// SetNativePresentationVisible toggles it.
        /// </summary>
        private void CaptureNativePresentationState()
        {
            if (_nativePresentationStateCaptured)
            {
                return;
            }

            // Set before the walk, so later Present calls never add the custom graphics built
            // after this first capture.
            _nativePresentationStateCaptured = true;
            _nativeGraphics.Clear();

            Graphic[] graphics = _screen.GetComponentsInChildren<Graphic>(true);
            int excluded = 0;
            int navigationArtifactsHidden = 0;
            int descriptionBackgroundsHidden = 0;

            foreach (Graphic graphic in graphics)
            {
                if (graphic == null)
                {
                    continue;
                }

                // Checked before the preserve rule, because the name 'Background' would otherwise
                // keep this graphic visible.
                if (IsStockDescriptionBackground(graphic))
                {
                    _nativeGraphics.Add(NativeGraphicState.Capture(graphic));
                    descriptionBackgroundsHidden++;
                    PreRaidController.LogCharacterUiTrace(
                        "Native hidden description background: " +
                        BuildHierarchyPath(graphic.transform, _screen.transform) +
                        DescribeNativeGraphic(graphic));
                    continue;
                }

                // Also checked before the preserve rule, so navigation art under a
                // background-named object is still hidden.
                if (IsNativeNavigationArtifact(graphic))
                {
                    _nativeGraphics.Add(NativeGraphicState.Capture(graphic));
                    navigationArtifactsHidden++;
                    PreRaidController.LogCharacterUiTrace(
                        "Native hidden navigation artifact: " +
                        BuildHierarchyPath(graphic.transform, _screen.transform) +
                        DescribeNativeGraphic(graphic));
                    continue;
                }

                // Preserved graphics are only counted, for the summary log line.
                if (GetNativeGraphicPreserveReason(graphic) != null)
                {
                    excluded++;
                    continue;
                }

                _nativeGraphics.Add(NativeGraphicState.Capture(graphic));
            }

            PreRaidController.LogCharacterUiTrace(
                "Native presentation captured: graphics=" + graphics.Length +
                ", hidden=" + _nativeGraphics.Count +
                ", preservedForReview=" + excluded +
                ", navigationArtifacts=" + navigationArtifactsHidden +
                ", descriptionBackgrounds=" + descriptionBackgroundsHidden + ".");
        }

        /// <summary>
        /// Matches only a graphic named 'Background' whose parent is named 'Description' and sits
        /// directly under the stock screen, with names compared in any letter case.
        /// </summary>
        private bool IsStockDescriptionBackground(Graphic graphic)
        {
            if (graphic == null || graphic.transform == null)
            {
                return false;
            }

            Transform parent = graphic.transform.parent;
            return graphic.gameObject.name.Equals("Background", StringComparison.OrdinalIgnoreCase)
                && parent != null
                && parent.gameObject.name.Equals("Description", StringComparison.OrdinalIgnoreCase)
                && parent.parent == _screen.transform;
        }

        /// <summary>
        /// A graphic is navigation art when it lies in the Back or NEXT control's hierarchy, or
        /// when it is at most 900 by 180 and its centre is within 360 horizontally and 70
        /// vertically of one of those controls' centres. Example: a 300 by 60 bar centred 200 left
        /// of and 30 below Back is hidden; a 1200-wide strip never is by proximity.
        /// </summary>
        private bool IsNativeNavigationArtifact(Graphic graphic)
        {
            if (graphic == null)
            {
                return false;
            }

            Transform transform = graphic.transform;
            if (IsSameOrChildOf(transform, _nativeBackButton?.transform)
                || IsSameOrChildOf(transform, _nativeNextDefaultButton?.transform)
                || IsSameOrChildOf(transform, _nativeNextUnityButton?.transform))
            {
                return true;
            }

            RectTransform rect = graphic.rectTransform;
            // Zero-sized or unmeasured graphics are never hidden by position.
            if (rect == null || rect.rect.width <= 0f || rect.rect.height <= 0f)
            {
                return false;
            }

            // Do not hide arbitrary large art by position; only a bounded shape adjacent
            // to a resolved native navigation control counts.
            if (rect.rect.width > 900f || rect.rect.height > 180f)
            {
                return false;
            }

            return IsNearNativeNavigationRect(rect, _nativeBackButton?.GetComponent<RectTransform>())
                || IsNearNativeNavigationRect(rect, _nativeNextDefaultButton?.GetComponent<RectTransform>())
                || IsNearNativeNavigationRect(rect, _nativeNextUnityButton?.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Compares the centres of both rects' bounds expressed in the stock screen's local space,
        /// so scaling above the screen does not change the result.
        /// </summary>
        private bool IsNearNativeNavigationRect(RectTransform candidate, RectTransform control)
        {
            if (candidate == null || control == null || _screen == null)
            {
                return false;
            }

            Bounds candidateBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(_screen.transform, candidate);
            Bounds controlBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(_screen.transform, control);
            Vector3 delta = candidateBounds.center - controlBounds.center;

            // Bottom-left button placeholders can sit behind their labels/list spawners.
            // Keep this deliberately generous in X and tighter in Y.
            return Math.Abs(delta.x) <= 360f && Math.Abs(delta.y) <= 70f;
        }

        /// <summary>
        /// True for the ancestor itself or anything below it; false when either transform is null.
        /// </summary>
        private static bool IsSameOrChildOf(Transform candidate, Transform ancestor)
        {
            if (candidate == null || ancestor == null)
            {
                return false;
            }

            return candidate == ancestor || candidate.IsChildOf(ancestor);
        }

        /// <summary>
        /// Returns why a graphic must stay visible, or null. RawImages always stay; otherwise the
        /// graphic and its ancestors up to the stock screen are checked for a name containing
        /// 'background', a name equal to 'bg' or starting 'bg_', or a component whose type name
        /// contains PlayerModel, ModelView or CharacterView. Example: a graphic under
        /// 'ScreenBackground' is kept, one under 'Bgm' is not.
        /// </summary>
        private string GetNativeGraphicPreserveReason(Graphic graphic)
        {
            if (graphic is RawImage)
            {
                return "RawImage";
            }

            Transform current = graphic.transform;
            while (current != null)
            {
                string name = current.gameObject.name ?? string.Empty;
                if (name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "ancestor-name:" + name + ":background";
                }

                if (name.Equals("bg", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("bg_", StringComparison.OrdinalIgnoreCase))
                {
                    return "ancestor-name:" + name + ":bg";
                }

                Component[] components = current.GetComponents<Component>();
                foreach (Component component in components)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    string typeName = component.GetType().Name;
                    if (typeName.IndexOf("PlayerModel", StringComparison.OrdinalIgnoreCase) >= 0
                        || typeName.IndexOf("ModelView", StringComparison.OrdinalIgnoreCase) >= 0
                        || typeName.IndexOf("CharacterView", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return "component:" + typeName + "@" + current.gameObject.name;
                    }
                }

                // The walk ends after checking the screen itself, so objects above it never count.
                if (current == _screen.transform)
                {
                    break;
                }

                current = current.parent;
            }

            return null;
        }

        private void LogPreservedNativeGraphic(Graphic graphic, string preserveReason, int index)
        {
            if (graphic == null || _screen == null)
            {
                return;
            }

            try
            {
                RectTransform rect = graphic.rectTransform;
                Transform transform = graphic.transform;
                string path = BuildHierarchyPath(transform, _screen.transform);
                Bounds bounds = rect != null
                    ? RectTransformUtility.CalculateRelativeRectTransformBounds(_screen.transform, rect)
                    : new Bounds();
                Vector2 anchoredPosition = rect != null ? rect.anchoredPosition : Vector2.zero;
                Vector2 size = rect != null ? rect.rect.size : Vector2.zero;

                string details = DescribeNativeGraphic(graphic);
                PreRaidController.LogCharacterUiTrace(
                    "Preserved possible model/portrait graphic from hiding #" + index + ": " +
                    transform.gameObject.name +
                    ", parent='" + (transform.parent != null ? transform.parent.gameObject.name : "<none>") + "'" +
                    ", path=" + path +
                    ", type=" + graphic.GetType().FullName +
                    ", reason=" + preserveReason +
                    ", enabled=" + graphic.enabled +
                    ", active=" + graphic.gameObject.activeInHierarchy +
                    ", raycast=" + graphic.raycastTarget +
                    ", depth=" + graphic.depth +
                    ", canvasGroupAlpha=" + GetEffectiveCanvasGroupAlpha(graphic) +
                    ", anchoredPosition=(" + FormatFloat(anchoredPosition.x) + ", " + FormatFloat(anchoredPosition.y) + ")" +
                    ", size=(" + FormatFloat(size.x) + " x " + FormatFloat(size.y) + ")" +
                    ", screenBounds=center(" + FormatFloat(bounds.center.x) + ", " + FormatFloat(bounds.center.y) + ")" +
                    ", width=" + FormatFloat(bounds.size.x) +
                    ", height=" + FormatFloat(bounds.size.y) +
                    ", screenArea=" + FormatFloat(bounds.size.x * bounds.size.y) +
                    details);
            }
            catch (Exception ex)
            {
                PreRaidController.LogCharacterUiWarning(
                    "Failed to describe preserved native Graphic #" + index + " '" + graphic.gameObject.name + "': " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a slash-separated path from stopAt down to the transform, for example
        /// 'Screen/Description/Background'. When stopAt is not an ancestor, the path runs up to the
        /// scene root.
        /// </summary>
        private static string BuildHierarchyPath(Transform transform, Transform stopAt)
        {
            if (transform == null)
            {
                return "<null>";
            }

            var names = new List<string>();
            Transform current = transform;
            while (current != null)
            {
                names.Add(current.gameObject.name ?? "<unnamed>");
                if (current == stopAt)
                {
                    break;
                }
                current = current.parent;
            }

            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Log suffix with the sprite or texture name and size for images, and the colour with two
        /// decimals for every graphic.
        /// </summary>
        private static string DescribeNativeGraphic(Graphic graphic)
        {
            Color color = graphic.color;

            switch (graphic)
            {
                case Image image:
                    string spriteName = image.sprite != null ? image.sprite.name : "<null>";
                    Color imageColor = image.color;
                    return ", imageSprite='" + spriteName +
                        "', imageType=" + image.type +
                        ", color=(" + imageColor.r.ToString("F2") + "," + imageColor.g.ToString("F2") + "," + imageColor.b.ToString("F2") + "," + imageColor.a.ToString("F2") + ")";

                case RawImage rawImage:
                    Texture texture = rawImage.texture;
                    string textureName = texture != null ? texture.name : "<null>";
                    string textureSize = texture != null ? texture.width + "x" + texture.height : "<null>";
                    Color rawColor = rawImage.color;
                    return ", rawTexture='" + textureName +
                        "', rawTextureSize=" + textureSize +
                        ", color=(" + rawColor.r.ToString("F2") + "," + rawColor.g.ToString("F2") + "," + rawColor.b.ToString("F2") + "," + rawColor.a.ToString("F2") + ")";

                default:
                    return ", color=(" + color.r.ToString("F2") + "," + color.g.ToString("F2") + "," + color.b.ToString("F2") + "," + color.a.ToString("F2") + ")";
            }
        }

        /// <summary>
        /// Hides every stored stock graphic by disabling it and its raycast target, or puts back
        /// the captured values; does nothing before the first capture.
        /// </summary>
        private void SetNativePresentationVisible(bool visible)
        {
            if (!_nativePresentationStateCaptured)
            {
                return;
            }

            foreach (NativeGraphicState state in _nativeGraphics)
            {
                if (visible)
                {
                    state.Restore();
                }
                else
                {
                    state.Hide();
                }
            }
        }

        private void RestoreNativePresentation()
        {
            SetNativePresentationVisible(true);
        }

        /// <summary>
        /// Subscribes OnLayoutSettingChanged to every layout, overlay, model and light entry, so a
        /// change to any of them reruns ApplySettings. When the config or its feature entry is not
        /// available yet, nothing is bound and the next Present tries again. UnbindSettings must
        /// list the same entries so no handler is left behind.
        /// </summary>
        private void BindSettingsOnce()
        {
            if (_settingsBound)
            {
                return;
            }

            DravanixConfig settings = DravanixPlugin.Instance?.Settings;
            if (settings?.PreRaidCharacterUiEnabled == null)
            {
                return;
            }

            BindSetting(settings.PreRaidCharacterUiEnabled);
            BindSetting(settings.PreRaidCharacterUiScale);
            BindSetting(settings.PreRaidCharacterUiXOffset);
            BindSetting(settings.PreRaidCharacterUiYOffset);
            BindSetting(settings.PreRaidTransparentModelOverlayEnabled);

            BindSetting(settings.PreRaidHeaderXOffset);
            BindSetting(settings.PreRaidHeaderYOffset);
            BindSetting(settings.PreRaidHeaderTitleXOffset);
            BindSetting(settings.PreRaidHeaderTitleYOffset);
            BindSetting(settings.PreRaidHeaderSubtitleXOffset);
            BindSetting(settings.PreRaidHeaderSubtitleYOffset);
            BindSetting(settings.PreRaidHeaderScale);
            BindSetting(settings.PreRaidHeaderTitleScale);
            BindSetting(settings.PreRaidHeaderSubtitleScale);

            BindSetting(settings.PreRaidStageStripXOffset);
            BindSetting(settings.PreRaidStageStripYOffset);
            BindSetting(settings.PreRaidStage1XOffset);
            BindSetting(settings.PreRaidStage1YOffset);
            BindSetting(settings.PreRaidStage2XOffset);
            BindSetting(settings.PreRaidStage2YOffset);
            BindSetting(settings.PreRaidStage3XOffset);
            BindSetting(settings.PreRaidStage3YOffset);
            BindSetting(settings.PreRaidStageProgressXOffset);
            BindSetting(settings.PreRaidStageProgressYOffset);
            BindSetting(settings.PreRaidStageStripScale);
            BindSetting(settings.PreRaidStage1Scale);
            BindSetting(settings.PreRaidStage2Scale);
            BindSetting(settings.PreRaidStage3Scale);
            BindSetting(settings.PreRaidStageProgressScale);

            BindSetting(settings.PreRaidScavPlateXOffset);
            BindSetting(settings.PreRaidScavPlateYOffset);
            BindSetting(settings.PreRaidScavAccentXOffset);
            BindSetting(settings.PreRaidScavAccentYOffset);
            BindSetting(settings.PreRaidScavKickerXOffset);
            BindSetting(settings.PreRaidScavKickerYOffset);
            BindSetting(settings.PreRaidScavTitleXOffset);
            BindSetting(settings.PreRaidScavTitleYOffset);
            BindSetting(settings.PreRaidScavDescriptionXOffset);
            BindSetting(settings.PreRaidScavDescriptionYOffset);
            BindSetting(settings.PreRaidScavSelectXOffset);
            BindSetting(settings.PreRaidScavSelectYOffset);
            BindSetting(settings.PreRaidScavNativeHighlightXOffset);
            BindSetting(settings.PreRaidScavNativeHighlightYOffset);
            BindSetting(settings.PreRaidScavPlateScale);
            BindSetting(settings.PreRaidScavAccentScale);
            BindSetting(settings.PreRaidScavKickerScale);
            BindSetting(settings.PreRaidScavTitleScale);
            BindSetting(settings.PreRaidScavDescriptionScale);
            BindSetting(settings.PreRaidScavSelectScale);
            BindSetting(settings.PreRaidScavNativeHighlightScale);
            BindSetting(settings.PreRaidScavModelXOffset);
            BindSetting(settings.PreRaidScavModelYOffset);
            BindSetting(settings.PreRaidScavModelZOffset);
            BindSetting(settings.PreRaidScavModelPitch);
            BindSetting(settings.PreRaidScavModelYaw);
            BindSetting(settings.PreRaidScavModelRoll);
            BindSetting(settings.PreRaidScavModelScale);
            BindSetting(settings.PreRaidScavLightXOffset);
            BindSetting(settings.PreRaidScavLightYOffset);
            BindSetting(settings.PreRaidScavLightZOffset);
            BindSetting(settings.PreRaidScavLightPitch);
            BindSetting(settings.PreRaidScavLightYaw);
            BindSetting(settings.PreRaidScavLightRoll);
            BindSetting(settings.PreRaidScavLightIntensity);
            BindSetting(settings.PreRaidScavLightRange);
            BindSetting(settings.PreRaidScavLightSpotAngle);

            BindSetting(settings.PreRaidPmcPlateXOffset);
            BindSetting(settings.PreRaidPmcPlateYOffset);
            BindSetting(settings.PreRaidPmcAccentXOffset);
            BindSetting(settings.PreRaidPmcAccentYOffset);
            BindSetting(settings.PreRaidPmcKickerXOffset);
            BindSetting(settings.PreRaidPmcKickerYOffset);
            BindSetting(settings.PreRaidPmcTitleXOffset);
            BindSetting(settings.PreRaidPmcTitleYOffset);
            BindSetting(settings.PreRaidPmcDescriptionXOffset);
            BindSetting(settings.PreRaidPmcDescriptionYOffset);
            BindSetting(settings.PreRaidPmcSelectXOffset);
            BindSetting(settings.PreRaidPmcSelectYOffset);
            BindSetting(settings.PreRaidPmcNativeHighlightXOffset);
            BindSetting(settings.PreRaidPmcNativeHighlightYOffset);
            BindSetting(settings.PreRaidPmcPlateScale);
            BindSetting(settings.PreRaidPmcAccentScale);
            BindSetting(settings.PreRaidPmcKickerScale);
            BindSetting(settings.PreRaidPmcTitleScale);
            BindSetting(settings.PreRaidPmcDescriptionScale);
            BindSetting(settings.PreRaidPmcSelectScale);
            BindSetting(settings.PreRaidPmcNativeHighlightScale);
            BindSetting(settings.PreRaidPmcModelXOffset);
            BindSetting(settings.PreRaidPmcModelYOffset);
            BindSetting(settings.PreRaidPmcModelZOffset);
            BindSetting(settings.PreRaidPmcModelPitch);
            BindSetting(settings.PreRaidPmcModelYaw);
            BindSetting(settings.PreRaidPmcModelRoll);
            BindSetting(settings.PreRaidPmcModelScale);
            BindSetting(settings.PreRaidPmcLightXOffset);
            BindSetting(settings.PreRaidPmcLightYOffset);
            BindSetting(settings.PreRaidPmcLightZOffset);
            BindSetting(settings.PreRaidPmcLightPitch);
            BindSetting(settings.PreRaidPmcLightYaw);
            BindSetting(settings.PreRaidPmcLightRoll);
            BindSetting(settings.PreRaidPmcLightIntensity);
            BindSetting(settings.PreRaidPmcLightRange);
            BindSetting(settings.PreRaidPmcLightSpotAngle);

            BindSetting(settings.PreRaidBackXOffset);
            BindSetting(settings.PreRaidBackYOffset);
            BindSetting(settings.PreRaidNextXOffset);
            BindSetting(settings.PreRaidNextYOffset);
            BindSetting(settings.PreRaidHintXOffset);
            BindSetting(settings.PreRaidHintYOffset);
            BindSetting(settings.PreRaidBackScale);
            BindSetting(settings.PreRaidNextScale);
            BindSetting(settings.PreRaidHintScale);
            _settingsBound = true;
        }

        /// <summary>
        /// Removes the handlers added by BindSettingsOnce so no config change reaches this
        /// component after it is destroyed. When the config is no longer available, only the flag
        /// is cleared.
        /// </summary>
        private void UnbindSettings()
        {
            if (!_settingsBound)
            {
                return;
            }

            DravanixConfig settings = DravanixPlugin.Instance?.Settings;
            if (settings != null)
            {
                UnbindSetting(settings.PreRaidCharacterUiEnabled);
                UnbindSetting(settings.PreRaidCharacterUiScale);
                UnbindSetting(settings.PreRaidCharacterUiXOffset);
                UnbindSetting(settings.PreRaidCharacterUiYOffset);
                UnbindSetting(settings.PreRaidTransparentModelOverlayEnabled);
                UnbindSetting(settings.PreRaidHeaderXOffset);
                UnbindSetting(settings.PreRaidHeaderYOffset);
                UnbindSetting(settings.PreRaidHeaderTitleXOffset);
                UnbindSetting(settings.PreRaidHeaderTitleYOffset);
                UnbindSetting(settings.PreRaidHeaderSubtitleXOffset);
                UnbindSetting(settings.PreRaidHeaderSubtitleYOffset);
                UnbindSetting(settings.PreRaidHeaderScale);
                UnbindSetting(settings.PreRaidHeaderTitleScale);
                UnbindSetting(settings.PreRaidHeaderSubtitleScale);
                UnbindSetting(settings.PreRaidStageStripXOffset);
                UnbindSetting(settings.PreRaidStageStripYOffset);
                UnbindSetting(settings.PreRaidStage1XOffset);
                UnbindSetting(settings.PreRaidStage1YOffset);
                UnbindSetting(settings.PreRaidStage2XOffset);
                UnbindSetting(settings.PreRaidStage2YOffset);
                UnbindSetting(settings.PreRaidStage3XOffset);
                UnbindSetting(settings.PreRaidStage3YOffset);
                UnbindSetting(settings.PreRaidStageProgressXOffset);
                UnbindSetting(settings.PreRaidStageProgressYOffset);
                UnbindSetting(settings.PreRaidStageStripScale);
                UnbindSetting(settings.PreRaidStage1Scale);
                UnbindSetting(settings.PreRaidStage2Scale);
                UnbindSetting(settings.PreRaidStage3Scale);
                UnbindSetting(settings.PreRaidStageProgressScale);
                UnbindSetting(settings.PreRaidScavPlateXOffset);
                UnbindSetting(settings.PreRaidScavPlateYOffset);
                UnbindSetting(settings.PreRaidScavAccentXOffset);
                UnbindSetting(settings.PreRaidScavAccentYOffset);
                UnbindSetting(settings.PreRaidScavKickerXOffset);
                UnbindSetting(settings.PreRaidScavKickerYOffset);
                UnbindSetting(settings.PreRaidScavTitleXOffset);
                UnbindSetting(settings.PreRaidScavTitleYOffset);
                UnbindSetting(settings.PreRaidScavDescriptionXOffset);
                UnbindSetting(settings.PreRaidScavDescriptionYOffset);
                UnbindSetting(settings.PreRaidScavSelectXOffset);
                UnbindSetting(settings.PreRaidScavSelectYOffset);
                UnbindSetting(settings.PreRaidScavNativeHighlightXOffset);
                UnbindSetting(settings.PreRaidScavNativeHighlightYOffset);
                UnbindSetting(settings.PreRaidScavPlateScale);
                UnbindSetting(settings.PreRaidScavAccentScale);
                UnbindSetting(settings.PreRaidScavKickerScale);
                UnbindSetting(settings.PreRaidScavTitleScale);
                UnbindSetting(settings.PreRaidScavDescriptionScale);
                UnbindSetting(settings.PreRaidScavSelectScale);
                UnbindSetting(settings.PreRaidScavNativeHighlightScale);
                UnbindSetting(settings.PreRaidScavModelXOffset);
                UnbindSetting(settings.PreRaidScavModelYOffset);
                UnbindSetting(settings.PreRaidScavModelZOffset);
                UnbindSetting(settings.PreRaidScavModelPitch);
                UnbindSetting(settings.PreRaidScavModelYaw);
                UnbindSetting(settings.PreRaidScavModelRoll);
                UnbindSetting(settings.PreRaidScavModelScale);
                UnbindSetting(settings.PreRaidScavLightXOffset);
                UnbindSetting(settings.PreRaidScavLightYOffset);
                UnbindSetting(settings.PreRaidScavLightZOffset);
                UnbindSetting(settings.PreRaidScavLightPitch);
                UnbindSetting(settings.PreRaidScavLightYaw);
                UnbindSetting(settings.PreRaidScavLightRoll);
                UnbindSetting(settings.PreRaidScavLightIntensity);
                UnbindSetting(settings.PreRaidScavLightRange);
                UnbindSetting(settings.PreRaidScavLightSpotAngle);
                UnbindSetting(settings.PreRaidPmcPlateXOffset);
                UnbindSetting(settings.PreRaidPmcPlateYOffset);
                UnbindSetting(settings.PreRaidPmcAccentXOffset);
                UnbindSetting(settings.PreRaidPmcAccentYOffset);
                UnbindSetting(settings.PreRaidPmcKickerXOffset);
                UnbindSetting(settings.PreRaidPmcKickerYOffset);
                UnbindSetting(settings.PreRaidPmcTitleXOffset);
                UnbindSetting(settings.PreRaidPmcTitleYOffset);
                UnbindSetting(settings.PreRaidPmcDescriptionXOffset);
                UnbindSetting(settings.PreRaidPmcDescriptionYOffset);
                UnbindSetting(settings.PreRaidPmcSelectXOffset);
                UnbindSetting(settings.PreRaidPmcSelectYOffset);
                UnbindSetting(settings.PreRaidPmcNativeHighlightXOffset);
                UnbindSetting(settings.PreRaidPmcNativeHighlightYOffset);
                UnbindSetting(settings.PreRaidPmcPlateScale);
                UnbindSetting(settings.PreRaidPmcAccentScale);
                UnbindSetting(settings.PreRaidPmcKickerScale);
                UnbindSetting(settings.PreRaidPmcTitleScale);
                UnbindSetting(settings.PreRaidPmcDescriptionScale);
                UnbindSetting(settings.PreRaidPmcSelectScale);
                UnbindSetting(settings.PreRaidPmcNativeHighlightScale);
                UnbindSetting(settings.PreRaidPmcModelXOffset);
                UnbindSetting(settings.PreRaidPmcModelYOffset);
                UnbindSetting(settings.PreRaidPmcModelZOffset);
                UnbindSetting(settings.PreRaidPmcModelPitch);
                UnbindSetting(settings.PreRaidPmcModelYaw);
                UnbindSetting(settings.PreRaidPmcModelRoll);
                UnbindSetting(settings.PreRaidPmcModelScale);
                UnbindSetting(settings.PreRaidPmcLightXOffset);
                UnbindSetting(settings.PreRaidPmcLightYOffset);
                UnbindSetting(settings.PreRaidPmcLightZOffset);
                UnbindSetting(settings.PreRaidPmcLightPitch);
                UnbindSetting(settings.PreRaidPmcLightYaw);
                UnbindSetting(settings.PreRaidPmcLightRoll);
                UnbindSetting(settings.PreRaidPmcLightIntensity);
                UnbindSetting(settings.PreRaidPmcLightRange);
                UnbindSetting(settings.PreRaidPmcLightSpotAngle);
                UnbindSetting(settings.PreRaidBackXOffset);
                UnbindSetting(settings.PreRaidBackYOffset);
                UnbindSetting(settings.PreRaidNextXOffset);
                UnbindSetting(settings.PreRaidNextYOffset);
                UnbindSetting(settings.PreRaidHintXOffset);
                UnbindSetting(settings.PreRaidHintYOffset);
                UnbindSetting(settings.PreRaidBackScale);
                UnbindSetting(settings.PreRaidNextScale);
                UnbindSetting(settings.PreRaidHintScale);
            }

            _settingsBound = false;
        }

        /// <summary>
        /// Null entries are skipped, so a missing setting neither throws nor subscribes.
        /// </summary>
        private void BindSetting<T>(ConfigEntry<T> entry)
        {
            if (entry != null)
            {
                entry.SettingChanged += OnLayoutSettingChanged;
            }
        }

        private void UnbindSetting<T>(ConfigEntry<T> entry)
        {
            if (entry != null)
            {
                entry.SettingChanged -= OnLayoutSettingChanged;
            }
        }

        /// <summary>
        /// Every bound entry shares this handler, so any single change reapplies the whole layout
        /// and model state.
        /// </summary>
        private void OnLayoutSettingChanged(object sender, EventArgs e)
        {
            ApplySettings();
        }

        /// <summary>
        /// Builds the custom hierarchy under the stock screen: a stretched root, a full-screen
        /// model layer as its first child, and a centred 1600 by 900 content root holding the
        /// header, the Scav plate on the left, the PMC plate on the right and the footer buttons.
        /// Content coordinates are measured from its centre, so (-315, -255) lies left of and below
        /// centre.
        /// </summary>
        private void BuildView()
        {
            _root = CreateRectObject(RootName, _screen.transform);
            RectTransform rootRect = _root.GetComponent<RectTransform>();
            Stretch(rootRect);

            // The full-screen model layer sits beneath the decorative content.
            GameObject modelLayerObject = CreateRectObject("ModelLayer", _root.transform);
            _modelLayer = modelLayerObject.GetComponent<RectTransform>();
            Stretch(_modelLayer);
            // First sibling, so everything in the content root draws over the portraits.
            _modelLayer.SetAsFirstSibling();

            GameObject contentObject = CreateRectObject("Content", _root.transform);
            _contentRoot = contentObject.GetComponent<RectTransform>();
            _contentRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _contentRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _contentRoot.pivot = new Vector2(0.5f, 0.5f);
            _contentRoot.sizeDelta = new Vector2(1600f, 900f);
            _contentRoot.anchoredPosition = Vector2.zero;

            BuildHeader();
            BuildChoicePlate(
                "ScavPlate",
                new Vector2(-315f, -255f),
                "SCAV",
                "SCAVENGER RUN",
                "Temporary loadout. Survive and transfer recovered items after extraction.",
                "SELECT SCAV",
                _nativeScavButton,
                "Scav");

            BuildChoicePlate(
                "PMCPlate",
                new Vector2(315f, -255f),
                "PMC",
                "YOUR OPERATOR",
                "Enter with your equipped loadout. Progression, tasks and extracted loot remain yours.",
                "SELECT PMC",
                _nativePmcButton,
                "PMC");

            // Highlight integration waits for the first canvas render; the handler runs after this
            // method returns, so building the footer afterwards does not affect it.
            ScheduleNativeSelectionVisualFinalize();

            BuildFooter();
        }

        /// <summary>
        /// Adds the header plate, title and subtitle as separate children of the content root, each
        /// registered under its own key so its offset and scale can be set independently of the
        /// others.
        /// </summary>
        private void BuildHeader()
        {
            Vector2 headerPosition = new Vector2(-430f, 365f);

            GameObject header = CreatePanel(
                "HeaderPlate",
                _contentRoot,
                headerPosition,
                new Vector2(700f, 112f),
                new Color(0.018f, 0.028f, 0.032f, 0.78f));
            RegisterLayout("HeaderPlate", header.GetComponent<RectTransform>());

            TextMeshProUGUI heading = CreateText(
                "HeaderTitle",
                _contentRoot,
                "PREPARE FOR RAID",
                42f,
                FontStyles.Normal,
                TextAlignmentOptions.Left,
                new Vector2(-430f, 385f),
                new Vector2(620f, 58f),
                new Color(0.88f, 0.92f, 0.93f, 1f));
            RegisterLayout("HeaderTitle", heading.rectTransform);

            TextMeshProUGUI subheading = CreateText(
                "HeaderSubtitle",
                _contentRoot,
                "SELECT YOUR CHARACTER",
                18f,
                FontStyles.Normal,
                TextAlignmentOptions.Left,
                new Vector2(-430f, 335f),
                new Vector2(620f, 32f),
                new Color(0.52f, 0.62f, 0.65f, 1f));
            RegisterLayout("HeaderSubtitle", subheading.rectTransform);
        }

        private void BuildStageStrip()
        {
            GameObject strip = CreatePanel(
                "StageStrip",
                _contentRoot,
                new Vector2(480f, 365f),
                new Vector2(560f, 82f),
                new Color(0.026f, 0.043f, 0.049f, 0.82f));
            RegisterLayout("StageStrip", strip.GetComponent<RectTransform>());

            TextMeshProUGUI stage1 = CreateText(
                "Stage1",
                _contentRoot,
                "CHARACTER",
                18f,
                FontStyles.Bold,
                TextAlignmentOptions.Left,
                new Vector2(290f, 373f),
                new Vector2(190f, 34f),
                new Color(0.9f, 0.93f, 0.94f, 1f));
            RegisterLayout("Stage1", stage1.rectTransform);

            TextMeshProUGUI stage2 = CreateText(
                "Stage2",
                _contentRoot,
                "LOCATION",
                18f,
                FontStyles.Normal,
                TextAlignmentOptions.Left,
                new Vector2(495f, 373f),
                new Vector2(170f, 34f),
                new Color(0.44f, 0.52f, 0.54f, 1f));
            RegisterLayout("Stage2", stage2.rectTransform);

            TextMeshProUGUI stage3 = CreateText(
                "Stage3",
                _contentRoot,
                "READY",
                18f,
                FontStyles.Normal,
                TextAlignmentOptions.Left,
                new Vector2(680f, 373f),
                new Vector2(145f, 34f),
                new Color(0.44f, 0.52f, 0.54f, 1f));
            RegisterLayout("Stage3", stage3.rectTransform);

            GameObject progress = CreatePanel(
                "Progress",
                _contentRoot,
                new Vector2(335f, 338f),
                new Vector2(250f, 3f),
                new Color(0.68f, 0.77f, 0.78f, 1f));
            progress.GetComponent<Image>().raycastTarget = false;
            RegisterLayout("StageProgress", progress.GetComponent<RectTransform>());
        }

        private void UpdateDynamicStageUnderline(string activeStageKey)
        {
            if (!_layoutRects.TryGetValue(activeStageKey, out RectTransform activeLabel)
                || activeLabel == null
                || !_layoutRects.TryGetValue("StageProgress", out RectTransform progress)
                || progress == null)
            {
                return;
            }

            TextMeshProUGUI label = activeLabel.GetComponent<TextMeshProUGUI>();
            if (label == null)
            {
                return;
            }

            label.ForceMeshUpdate();
            float width = Mathf.Max(1f, label.preferredWidth * Mathf.Abs(activeLabel.localScale.x));
            float leftEdge = activeLabel.anchoredPosition.x - activeLabel.rect.width * 0.5f * activeLabel.localScale.x;
            progress.anchoredPosition = new Vector2(leftEdge + width * 0.5f, activeLabel.anchoredPosition.y - 22f);
            progress.sizeDelta = new Vector2(width, 3f);
            progress.localScale = Vector3.one;
        }

        /// <summary>
        /// Builds one side's card from separate content-root children: plate, left accent bar,
        /// kicker, title, description and a forwarding select button, all placed relative to the
        /// plate centre and registered with a 'Pmc' or 'Scav' prefix. Example: the plate is 560
        /// wide, so its left edge is at -280; the 5-wide accent centred at -276 spans -278.5 to
        /// -273.5, inside that edge.
        /// </summary>
        private void BuildChoicePlate(
            string objectName,
            Vector2 position,
            string title,
            string kicker,
            string description,
            string buttonText,
            UnityEngine.UI.Button nativeButton,
            string selectionName)
        {
            // Any selection name other than 'PMC' gets the 'Scav' prefix.
            string layoutPrefix = selectionName == "PMC" ? "Pmc" : "Scav";
            GameObject plate = CreatePanel(
                objectName,
                _contentRoot,
                position,
                new Vector2(560f, 238f),
                GetChoicePlateColor(false));

            Image plateImage = plate.GetComponent<Image>();
            RegisterLayout(layoutPrefix + "Plate", plate.GetComponent<RectTransform>());

            GameObject accent = CreatePanel(
                "Accent",
                _contentRoot,
                position + new Vector2(-276f, 0f),
                new Vector2(5f, 238f),
                GetChoiceAccentColor(false));
            Image accentImage = accent.GetComponent<Image>();
            accentImage.raycastTarget = false;
            RegisterLayout(layoutPrefix + "Accent", accent.GetComponent<RectTransform>());

            TextMeshProUGUI kickerLabel = CreateText(
                layoutPrefix + "Kicker",
                _contentRoot,
                kicker,
                15f,
                FontStyles.Normal,
                TextAlignmentOptions.Left,
                position + new Vector2(-225f, 83f),
                new Vector2(440f, 28f),
                new Color(0.49f, 0.59f, 0.61f, 1f));
            RegisterLayout(layoutPrefix + "Kicker", kickerLabel.rectTransform);

            TextMeshProUGUI heading = CreateText(
                layoutPrefix + "Title",
                _contentRoot,
                title,
                40f,
                FontStyles.Bold,
                TextAlignmentOptions.Left,
                position + new Vector2(-225f, 43f),
                new Vector2(440f, 54f),
                new Color(0.92f, 0.94f, 0.95f, 1f));
            RegisterLayout(layoutPrefix + "Title", heading.rectTransform);

            TextMeshProUGUI bodyText = CreateText(
                layoutPrefix + "Description",
                _contentRoot,
                description,
                17f,
                FontStyles.Normal,
                TextAlignmentOptions.TopLeft,
                position + new Vector2(-225f, -15f),
                new Vector2(440f, 62f),
                new Color(0.68f, 0.74f, 0.75f, 1f));
            RegisterLayout(layoutPrefix + "Description", bodyText.rectTransform);

            UnityEngine.UI.Button selectButton = CreateForwardingButton(
                selectionName + "SelectButton",
                _contentRoot,
                buttonText,
                position + new Vector2(0f, -82f),
                new Vector2(455f, 52f),
                () =>
                {
                    // UnityEvent.Invoke runs the stock listeners even though the stock button's
                    // GameObject is inactive, so the stock screen still makes the actual choice.
                    nativeButton.onClick.Invoke();
                    // Hiding is reapplied after the stock handler has run, whatever it changed,
                    // and NEXT is read last so the custom copy reflects the stock state after the
                    // choice.
                    SetNativeControlsVisible(false);
                    SetNativePresentationVisible(false);
                    ApplyNativeSelectionVisualOffsets();
                    SetCustomSelectedSide(selectionName);
                    RefreshCustomNextState();
                });
            if (selectButton != null)
            {
                RegisterLayout(layoutPrefix + "Select", selectButton.GetComponent<RectTransform>());
            }

            if (selectionName == "PMC")
            {
                _customPmcButton = selectButton;
                _pmcPlateImage = plateImage;
                _pmcAccentImage = accentImage;
            }
            else
            {
                _customScavButton = selectButton;
                _scavPlateImage = plateImage;
                _scavAccentImage = accentImage;
            }

            // Colours the new plate to match the current selection right away.
            RefreshCustomSelectionVisuals();
        }

        private static Color GetChoicePlateColor(bool selected)
        {
            return selected
                ? new Color(0.055f, 0.078f, 0.085f, 0.94f)
                : new Color(0.020f, 0.032f, 0.037f, 0.84f);
        }

        private static Color GetChoiceAccentColor(bool selected)
        {
            return selected
                ? new Color(0.90f, 0.94f, 0.95f, 1f)
                : new Color(0.61f, 0.70f, 0.71f, 1f);
        }

        private void SetCustomSelectedSide(string selectionName)
        {
            _selectedSide = selectionName;
            RefreshCustomSelectionVisuals();
        }

        /// <summary>
        /// Recolours plates and accents from _selectedSide using exact, case-sensitive matches;
        /// with no selection both sides show the unselected colours.
        /// </summary>
        private void RefreshCustomSelectionVisuals()
        {
            bool pmcSelected = string.Equals(_selectedSide, "PMC", StringComparison.Ordinal);
            bool scavSelected = string.Equals(_selectedSide, "Scav", StringComparison.Ordinal);
            if (_pmcPlateImage != null)
            {
                _pmcPlateImage.color = GetChoicePlateColor(pmcSelected);
            }

            if (_pmcAccentImage != null)
            {
                _pmcAccentImage.color = GetChoiceAccentColor(pmcSelected);
            }

            if (_scavPlateImage != null)
            {
                _scavPlateImage.color = GetChoicePlateColor(scavSelected);
            }

            if (_scavAccentImage != null)
            {
                _scavAccentImage.color = GetChoiceAccentColor(scavSelected);
            }
        }

        /// <summary>
        /// Builds the BACK and NEXT buttons at the bottom corners, (-675, -414) and (675, -414).
        /// BACK forwards straight to the stock click event; NEXT goes through InvokeNativeNext,
        /// which checks interactability and prepares the model handoff first. Both borrow a stock
        /// image for hover feedback.
        /// </summary>
        private void BuildFooter()
        {
            _customBackButton = CreateForwardingButton(
                "BackButton",
                _contentRoot,
                "BACK",
                new Vector2(-675f, -414f),
                new Vector2(210f, 54f),
                () => _nativeBackButton.OnClick.Invoke(),
                enableNavigationHoverFeedback: true,
                nativeHoverTemplate: ResolveNativeNavigationHoverImage(_nativeBackButton));
            if (_customBackButton != null)
            {
                RegisterLayout("Back", _customBackButton.GetComponent<RectTransform>());
            }

            _customNextButton = CreateForwardingButton(
                "NextButton",
                _contentRoot,
                "NEXT",
                new Vector2(675f, -414f),
                new Vector2(210f, 54f),
                () => InvokeNativeNext(),
                enableNavigationHoverFeedback: true,
                nativeHoverTemplate: ResolveNativeNavigationHoverImage(
                    (_nativeNextDefaultButton as Component) ?? _nativeNextUnityButton as Component));
            if (_customNextButton != null)
            {
                RegisterLayout("Next", _customNextButton.GetComponent<RectTransform>());
            }
        }

        /// <summary>
        /// Stores a rect with its current position and scale as the base values for its key;
        /// registering a key again replaces both bases.
        /// </summary>
        private void RegisterLayout(string key, RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }

            _layoutRects[key] = rect;
            _layoutBasePositions[key] = rect.anchoredPosition;
            _layoutBaseScales[key] = rect.localScale;
        }

        /// <summary>
        /// Sets the position to base plus offset, so repeated calls never drift. Example: base
        /// (-315, -255) with offset (10, -5) gives (-305, -260). Unregistered keys are ignored.
        /// </summary>
        private void ApplyLayoutOffset(string key, float x, float y)
        {
            if (!_layoutRects.TryGetValue(key, out RectTransform rect) || rect == null
                || !_layoutBasePositions.TryGetValue(key, out Vector2 basePosition))
            {
                return;
            }

            rect.anchoredPosition = basePosition + new Vector2(x, y);
        }

        /// <summary>
        /// Scales the base X and Y by the factor and keeps the base Z. Example: base (1, 1, 1) with
        /// 1.2 gives (1.2, 1.2, 1).
        /// </summary>
        private void ApplyLayoutScale(string key, float scale)
        {
            if (!_layoutRects.TryGetValue(key, out RectTransform rect) || rect == null
                || !_layoutBaseScales.TryGetValue(key, out Vector3 baseScale))
            {
                return;
            }

            rect.localScale = Vector3.Scale(baseScale, new Vector3(scale, scale, 1f));
        }

        /// <summary>
        /// Reads the live stock NEXT state, checking the DefaultUIButton first as ResolveNextButton
        /// does; with no NEXT at all the answer is false.
        /// </summary>
        private bool GetNativeNextInteractable()
        {
            if (_nativeNextDefaultButton != null)
            {
                return _nativeNextDefaultButton.Interactable;
            }

            return _nativeNextUnityButton != null && _nativeNextUnityButton.interactable;
        }

        private void RefreshCustomNextState()
        {
            if (_customNextButton != null)
            {
                _customNextButton.interactable = GetNativeNextInteractable();
            }
        }

        /// <summary>
        /// Forwards NEXT only when the stock control is interactable, so a refused NEXT never lends
        /// the model to the Location step. The handoff is prepared before the stock click runs.
        /// </summary>
        private void InvokeNativeNext()
        {
            if (!GetNativeNextInteractable())
            {
                return;
            }

            TryPrepareSelectedModelForLocation();

            if (_nativeNextDefaultButton != null)
            {
                if (_nativeNextDefaultButton.Interactable)
                {
                    _nativeNextDefaultButton.OnClick.Invoke();
                }

                return;
            }

            if (_nativeNextUnityButton != null && _nativeNextUnityButton.interactable)
            {
                _nativeNextUnityButton.onClick.Invoke();
            }
        }

        /// <summary>
        /// Lends the selected side's model, camera, light and portrait to
        /// PreRaidLocationModelPreviewLease with three callbacks: restore puts this screen's
        /// captured state back and frees a handed-off wide texture, renderStatic points the side at
        /// a texture it is given and draws one frame, and tuneLiveLight applies the current light
        /// settings. On success the wide texture's field is cleared so only the restore callback
        /// releases it.
        /// </summary>
        private void TryPrepareSelectedModelForLocation()
        {
            // Leaving a previous lease in OnDisable makes cancel/restart unambiguous:
            // only the current NEXT action enters Location presentation.
            _locationModelHandoffPrepared = false;

            // Any selection other than 'Scav', null included, hands off the PMC side.
            string side = string.Equals(_selectedSide, "Scav", StringComparison.OrdinalIgnoreCase)
                ? "Scav"
                : "PMC";
            bool isScav = string.Equals(side, "Scav", StringComparison.OrdinalIgnoreCase);

            // A real F12 can change native transforms during a modal. Converge once more
            // at the exact handoff point, regardless of whether it ran in a fixed frame.
            EnsureNativeModelTransformsCaptured();
            EnsureNativeModelViewAssetsCaptured();
            ApplyNativeModelOverlay();
            ApplyNativeModelTransforms();
            ApplyNativeModelLights();

            // Capture the current character-screen rendering state before the model
            // is handed to the Location step.
            object modelView = isScav ? _nativeScavModelView : _nativePmcModelView;
            RawImage rawImage = isScav ? _nativeScavModelRawImage : _nativePmcModelRawImage;
            Transform model = isScav ? _nativeScavModelTransform : _nativePmcModelTransform;
            Camera camera = isScav ? _nativeScavModelCamera : _nativePmcModelCamera;
            Light light = isScav ? _nativeScavModelLight : _nativePmcModelLight;
            RenderTexture wideRenderTexture = isScav ? _scavWideModelRenderTexture : _pmcWideModelRenderTexture;

            NativeRawImageState rawState = isScav ? _nativeScavModelRawImageState : _nativePmcModelRawImageState;
            NativeCameraState cameraState = isScav ? _nativeScavModelCameraState : _nativePmcModelCameraState;
            NativeTransformState modelState = isScav ? _nativeScavModelTransformState : _nativePmcModelTransformState;
            NativeLightState lightState = isScav ? _nativeScavModelLightState : _nativePmcModelLightState;

            bool rawCaptured = isScav ? _nativeScavModelRawImageCaptured : _nativePmcModelRawImageCaptured;
            bool cameraCaptured = isScav ? _nativeScavModelCameraCaptured : _nativePmcModelCameraCaptured;
            bool modelCaptured = isScav ? _nativeScavModelTransformCaptured : _nativePmcModelTransformCaptured;
            bool lightCaptured = isScav ? _nativeScavModelLightCaptured : _nativePmcModelLightCaptured;

            RenderTexture handedOffTexture = camera?.targetTexture;
            // The model view, PlayerBody transform, a camera with a target texture and a captured
            // pose are required; the RawImage and light may be missing.
            if (!(modelView is Component) || model == null || camera == null || handedOffTexture == null || !modelCaptured)
            {
                PreRaidController.LogCharacterUiWarning(
                    "Selected " + side +
                    " exact native model could not be handed to Location because its PlayerModelView preview was not fully ready."
                );
                return;
            }

            // Each restore step is skipped when that part was never captured, so the callback only
            // undoes what this screen changed.
            Action restore = () =>
            {
                if (cameraCaptured) { cameraState.Restore(camera); }
                if (rawCaptured) { rawState.Restore(rawImage); }
                if (lightCaptured) { lightState.Restore(light); }
                if (modelCaptured) { modelState.Restore(model); }

                // The camera has been restored first, so the handed-off wide texture is
                // no longer assigned to it when released.
                if (wideRenderTexture != null && handedOffTexture == wideRenderTexture)
                {
                    ReleaseTransferredRenderTexture(wideRenderTexture);
                }
            };

            // Puts the light and model back to their captured baselines, dropping any settings
            // offsets, then binds a freshly found RawImage and camera, falling back to the
            // captured ones, to the given texture and renders one frame. The live references and
            // the frozen states are then written back into this view's fields for that side.
            Action<RenderTexture> renderStatic = (liveRenderTexture) =>
            {
                if (lightCaptured)
                {
                    lightState.Restore(light);
                }

                if (modelCaptured)
                {
                    modelState.Restore(model);
                }

                if (liveRenderTexture == null)
                {
                    return;
                }

                if (!liveRenderTexture.IsCreated())
                {
                    liveRenderTexture.Create();
                }

                // Looked up again by name and texture because OnDisable may have cleared this
                // view's references since the handoff.
                string rawName = isScav ? "ScavPlayerMV" : "PMCPlayerMV";
                RawImage liveRawImage = FindNativeModelRawImage(rawName, side) ?? rawImage;
                Camera liveCamera = FindModelCamera(modelView, liveRawImage, side) ?? camera;

                if (liveCamera != null)
                {
                    liveCamera.targetTexture = liveRenderTexture;
                    liveCamera.clearFlags = CameraClearFlags.SolidColor;
                    liveCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                    liveCamera.aspect = (float)liveRenderTexture.width / liveRenderTexture.height;
                    liveCamera.enabled = true;
                }

                if (liveRawImage != null)
                {
                    liveRawImage.texture = liveRenderTexture;
                    liveRawImage.color = Color.white;
                    liveRawImage.uvRect = new Rect(0f, 0f, 1f, 1f);
                    liveRawImage.raycastTarget = false;
                    liveRawImage.enabled = true;
                    liveRawImage.canvasRenderer.SetAlpha(1f);
                }

                // Draw one frame when the camera is enabled and active.
                if (liveCamera != null && liveCamera.enabled && liveCamera.gameObject.activeInHierarchy)
                {
                    liveCamera.Render();
                }

                // The texture handed in becomes this side's wide texture, so this view's later
                // restore or release handles it.
                if (isScav)
                {
                    _scavWideModelRenderTexture = liveRenderTexture;
                    _nativeScavModelRawImage = liveRawImage;
                    _nativeScavModelRawImageState = rawState;
                    _nativeScavModelRawImageCaptured = rawCaptured;
                    _nativeScavModelCamera = liveCamera;
                    _nativeScavModelCameraState = cameraState;
                    _nativeScavModelCameraCaptured = cameraCaptured;
                    _nativeScavModelTransform = model;
                    _nativeScavModelTransformState = modelState;
                    _nativeScavModelTransformCaptured = modelCaptured;
                    _nativeScavModelLight = light;
                    _nativeScavModelLightState = lightState;
                    _nativeScavModelLightCaptured = lightCaptured;
                }
                else
                {
                    _pmcWideModelRenderTexture = liveRenderTexture;
                    _nativePmcModelRawImage = liveRawImage;
                    _nativePmcModelRawImageState = rawState;
                    _nativePmcModelRawImageCaptured = rawCaptured;
                    _nativePmcModelCamera = liveCamera;
                    _nativePmcModelCameraState = cameraState;
                    _nativePmcModelCameraCaptured = cameraCaptured;
                    _nativePmcModelTransform = model;
                    _nativePmcModelTransformState = modelState;
                    _nativePmcModelTransformCaptured = modelCaptured;
                    _nativePmcModelLight = light;
                    _nativePmcModelLightState = lightState;
                    _nativePmcModelLightCaptured = lightCaptured;
                }
            };

            // Reads the settings when invoked, not when prepared, so later config changes reach
            // the light.
            Action tuneLiveLight = () =>
            {
                if (!lightCaptured || light == null) { return; }
                DravanixConfig locationSettings = DravanixPlugin.Instance?.Settings;
                if (locationSettings == null) { return; }
                if (isScav)
                {
                    ApplyNativeModelLight(
                        light, lightState,
                        locationSettings.PreRaidScavLightXOffset?.Value ?? 0f,
                        locationSettings.PreRaidScavLightYOffset?.Value ?? 0f,
                        locationSettings.PreRaidScavLightZOffset?.Value ?? 0f,
                        locationSettings.PreRaidScavLightPitch?.Value ?? 0f,
                        locationSettings.PreRaidScavLightYaw?.Value ?? 0f,
                        locationSettings.PreRaidScavLightRoll?.Value ?? 0f,
                        locationSettings.PreRaidScavLightIntensity?.Value ?? 1f,
                        locationSettings.PreRaidScavLightRange?.Value ?? 1f,
                        locationSettings.PreRaidScavLightSpotAngle?.Value ?? 0f);
                }
                else
                {
                    ApplyNativeModelLight(
                        light, lightState,
                        locationSettings.PreRaidPmcLightXOffset?.Value ?? 0f,
                        locationSettings.PreRaidPmcLightYOffset?.Value ?? 0f,
                        locationSettings.PreRaidPmcLightZOffset?.Value ?? 0f,
                        locationSettings.PreRaidPmcLightPitch?.Value ?? 0f,
                        locationSettings.PreRaidPmcLightYaw?.Value ?? 0f,
                        locationSettings.PreRaidPmcLightRoll?.Value ?? 0f,
                        locationSettings.PreRaidPmcLightIntensity?.Value ?? 1f,
                        locationSettings.PreRaidPmcLightRange?.Value ?? 1f,
                        locationSettings.PreRaidPmcLightSpotAngle?.Value ?? 0f);
                }
            };

            if (!PreRaidLocationModelPreviewLease.TryPrepare(
                    side,
                    modelView,
                    rawImage,
                    model,
                    camera,
                    light,
                    restore,
                    renderStatic,
                    tuneLiveLight))
            {
                PreRaidController.LogCharacterUiWarning(
                    "Selected " + side +
                    " exact native model handoff failed. Location will remain usable without the decorative character model.");
                return;
            }

            // Only the texture actually handed off is detached; if the camera still rendered into
            // its stock texture, this view keeps and later frees its own wide texture.
            if (wideRenderTexture != null && handedOffTexture == wideRenderTexture)
            {
                if (isScav)
                {
                    _scavWideModelRenderTexture = null;
                }
                else
                {
                    _pmcWideModelRenderTexture = null;
                }
            }

            // Read by ApplySettings, RestoreNativeModelAssetsExceptLocationLease and OnDestroy to
            // leave the lent side alone.
            _locationModelHandoffPrepared = true;
        }

        /// <summary>
        /// Frees and destroys a texture held only by the restore callback; unlike
        /// ReleaseWideRenderTexture there is no field to clear.
        /// </summary>
        private static void ReleaseTransferredRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture == null)
            {
                return;
            }

            if (renderTexture.IsCreated())
            {
                renderTexture.Release();
            }
            Destroy(renderTexture);
        }

        /// <summary>
        /// Restores both portraits' RawImages, then fully restores and frees the wide texture of
        /// each side not currently lent to the Location lease. Example: after NEXT with Scav, PMC's
        /// camera, light and pose return to stock and its wide texture is released, while Scav's
        /// stay with the lease and its field was already cleared.
        /// </summary>
        private void RestoreNativeModelAssetsExceptLocationLease()
        {
            // If the lease is valid, its closure restores the side it holds.
            bool transferredRenderTexture = _locationModelHandoffPrepared && PreRaidLocationModelPreviewLease.IsPrepared;
            bool transferredPmcTexture = transferredRenderTexture
                && string.Equals(PreRaidLocationModelPreviewLease.Side, "PMC", StringComparison.OrdinalIgnoreCase);
            bool transferredScavTexture = transferredRenderTexture
                && string.Equals(PreRaidLocationModelPreviewLease.Side, "Scav", StringComparison.OrdinalIgnoreCase);

            // Restore raw/layout state while the Location lease, when present, still
            // temporarily owns the model camera/light/transform.
            if (_nativePmcModelRawImageCaptured) { _nativePmcModelRawImageState.Restore(_nativePmcModelRawImage); }
            if (_nativeScavModelRawImageCaptured) { _nativeScavModelRawImageState.Restore(_nativeScavModelRawImage); }

            if (!transferredPmcTexture)
            {
                if (_nativePmcModelCameraCaptured) { _nativePmcModelCameraState.Restore(_nativePmcModelCamera); }
                if (_nativePmcModelLightCaptured) { _nativePmcModelLightState.Restore(_nativePmcModelLight); }
                if (_nativePmcModelTransformCaptured) { _nativePmcModelTransformState.Restore(_nativePmcModelTransform); }
                ReleaseWideRenderTexture(ref _pmcWideModelRenderTexture);
            }

            if (!transferredScavTexture)
            {
                if (_nativeScavModelCameraCaptured) { _nativeScavModelCameraState.Restore(_nativeScavModelCamera); }
                if (_nativeScavModelLightCaptured) { _nativeScavModelLightState.Restore(_nativeScavModelLight); }
                if (_nativeScavModelTransformCaptured) { _nativeScavModelTransformState.Restore(_nativeScavModelTransform); }
                ReleaseWideRenderTexture(ref _scavWideModelRenderTexture);
            }

            _nativeModelOverlayIntegrated = false;
        }

        /// <summary>
        /// Picks the hover template from a stock navigation control: a child Image named 'View'
        /// with a sprite, else the first child Image with a sprite, else null, which leaves the
        /// hover component without a stock template.
        /// </summary>
        private Image ResolveNativeNavigationHoverImage(Component nativeButton)
        {
            if (nativeButton == null)
            {
                return null;
            }

            Image fallback = null;
            foreach (Image image in nativeButton.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.sprite == null)
                {
                    continue;
                }

                if (fallback == null)
                {
                    fallback = image;
                }

                if (string.Equals(image.gameObject.name, "View", StringComparison.OrdinalIgnoreCase))
                {
                    return image;
                }
            }

            if (fallback == null)
            {
                PreRaidController.LogCharacterUiTrace(
                    "Navigation hover: native DefaultUIButton has no child Image template; the custom cohesive hover fallback will be used.");
            }

            return fallback;
        }

        /// <summary>
        /// Creates a centred button whose transparent Image receives clicks while the label
        /// provides the visible look; a click runs the given action. Unity Image raycasts ignore
        /// alpha by default, so the zero-alpha fill still catches clicks. Colour transitions are
        /// off, and navigation buttons can add hover feedback built from a stock template.
        /// </summary>
        private UnityEngine.UI.Button CreateForwardingButton(
            string objectName,
            Transform parent,
            string label,
            Vector2 position,
            Vector2 size,
            UnityEngine.Events.UnityAction action,
            bool enableNavigationHoverFeedback = false,
            Image nativeHoverTemplate = null)
        {
            GameObject buttonObject = CreateRectObject(objectName, parent);
            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            rect.localScale = Vector3.one;

            Image image = buttonObject.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;

            UnityEngine.UI.Button button = buttonObject.AddComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            button.interactable = true;
            button.onClick.AddListener(action);

            TextMeshProUGUI text = CreateText(
                objectName + "Label",
                buttonObject.transform,
                label,
                26f,
                FontStyles.Normal,
                TextAlignmentOptions.Center,
                Vector2.zero,
                size,
                new Color(0.82f, 0.84f, 0.82f, 1f));
            // Wrapping is turned off so a long label stays on one line.
            text.enableWordWrapping = false;

            if (enableNavigationHoverFeedback)
            {
                PreRaidNavigationHoverFeedback hoverFeedback = buttonObject.AddComponent<PreRaidNavigationHoverFeedback>();
                hoverFeedback.Initialize(button, image, text, nativeHoverTemplate);
            }

            return button;
        }

        /// <summary>
        /// Central refresh run on presentation, re-entry and every bound config change. It switches
        /// between the custom and stock screen from the feature entry, mirrors stock
        /// interactability onto the custom buttons, applies the content scale and offset and every
        /// per-element offset and scale, then captures and applies the model overlay, transforms
        /// and lights.
        /// </summary>
        private void ApplySettings()
        {
            if (_root == null)
            {
                return;
            }

            // While a Location handoff is prepared and this screen is not active,
            // settings changes must not re-enter the character screen.
            if (_locationModelHandoffPrepared && PreRaidLocationModelPreviewLease.IsPrepared && !isActiveAndEnabled)
            {
                PreRaidController.LogCharacterUiTrace(
                    "ApplySettings: ignored stale reviewed Location return; custom character screen is not active.");
                return;
            }

            DravanixConfig settings = DravanixPlugin.Instance?.Settings;

            // Missing settings or a missing feature entry count as on.
            bool feature = settings?.PreRaidCharacterUiEnabled?.Value ?? true;
            _root.SetActive(feature);
            SetNativeControlsVisible(!feature);
            // The stock controls and graphics are shown exactly when the custom root is not.
            SetNativePresentationVisible(!feature);

            if (feature)
            {
                // Highlights move into the custom layer only after the first-render pass has
                // recorded their stock layout; until then that pass is scheduled.
                if (_nativeSelectionVisualLayoutFinalized)
                {
                    IntegrateNativeSelectionVisualsIntoCustomLayer();
                    ApplyNativeSelectionVisualOffsets();
                }
                else
                {
                    ScheduleNativeSelectionVisualFinalize();
                }
            }
            else
            {
                // Turning the feature off returns the highlights, portraits, lights and model
                // poses to their stock state, in addition to the controls and graphics above.
                CancelNativeSelectionVisualFinalize();
                RestoreNativeSelectionVisualIntegration();
                RestoreNativeModelOverlay();
                RestoreNativeModelLights();
                RestoreNativeModelTransforms();
            }

            // Select and Back use the values captured at the last Present rather than live ones;
            // NEXT alone is read live below.
            if (_customPmcButton != null)
            {
                _customPmcButton.interactable = _pmcState.Interactable;
            }

            if (_customScavButton != null)
            {
                _customScavButton.interactable = _scavState.Interactable;
            }

            if (_customBackButton != null)
            {
                _customBackButton.interactable = _backState.Interactable;
            }

            RefreshCustomNextState();
            RefreshCustomSelectionVisuals();

            // Layout is skipped when the feature is off; element positions stay as they were until
            // it is on again.
            if (!feature || _contentRoot == null || settings == null)
            {
                return;
            }

            float uiScale = settings.PreRaidCharacterUiScale?.Value ?? 1f;
            float uiX = settings.PreRaidCharacterUiXOffset?.Value ?? 0f;
            float uiY = settings.PreRaidCharacterUiYOffset?.Value ?? 0f;

            // Scale and offset on the content root move the whole layout around the screen centre;
            // the per-element values below apply inside it.
            _contentRoot.localScale = new Vector3(uiScale, uiScale, 1f);
            _contentRoot.anchoredPosition = new Vector2(uiX, uiY);

            ApplyLayoutOffset("HeaderPlate", settings.PreRaidHeaderXOffset.Value, settings.PreRaidHeaderYOffset.Value);
            ApplyLayoutOffset("HeaderTitle", settings.PreRaidHeaderTitleXOffset.Value, settings.PreRaidHeaderTitleYOffset.Value);
            ApplyLayoutOffset("HeaderSubtitle", settings.PreRaidHeaderSubtitleXOffset.Value, settings.PreRaidHeaderSubtitleYOffset.Value);
            ApplyLayoutOffset("StageStrip", settings.PreRaidStageStripXOffset.Value, settings.PreRaidStageStripYOffset.Value);
            ApplyLayoutOffset("Stage1", settings.PreRaidStage1XOffset.Value, settings.PreRaidStage1YOffset.Value);
            ApplyLayoutOffset("Stage2", settings.PreRaidStage2XOffset.Value, settings.PreRaidStage2YOffset.Value);
            ApplyLayoutOffset("Stage3", settings.PreRaidStage3XOffset.Value, settings.PreRaidStage3YOffset.Value);
            ApplyLayoutOffset("ScavPlate", settings.PreRaidScavPlateXOffset.Value, settings.PreRaidScavPlateYOffset.Value);
            ApplyLayoutOffset("ScavAccent", settings.PreRaidScavAccentXOffset.Value, settings.PreRaidScavAccentYOffset.Value);
            ApplyLayoutOffset("ScavKicker", settings.PreRaidScavKickerXOffset.Value, settings.PreRaidScavKickerYOffset.Value);
            ApplyLayoutOffset("ScavTitle", settings.PreRaidScavTitleXOffset.Value, settings.PreRaidScavTitleYOffset.Value);
            ApplyLayoutOffset("ScavDescription", settings.PreRaidScavDescriptionXOffset.Value, settings.PreRaidScavDescriptionYOffset.Value);
            ApplyLayoutOffset("ScavSelect", settings.PreRaidScavSelectXOffset.Value, settings.PreRaidScavSelectYOffset.Value);
            ApplyLayoutOffset("PmcPlate", settings.PreRaidPmcPlateXOffset.Value, settings.PreRaidPmcPlateYOffset.Value);
            ApplyLayoutOffset("PmcAccent", settings.PreRaidPmcAccentXOffset.Value, settings.PreRaidPmcAccentYOffset.Value);
            ApplyLayoutOffset("PmcKicker", settings.PreRaidPmcKickerXOffset.Value, settings.PreRaidPmcKickerYOffset.Value);
            ApplyLayoutOffset("PmcTitle", settings.PreRaidPmcTitleXOffset.Value, settings.PreRaidPmcTitleYOffset.Value);
            ApplyLayoutOffset("PmcDescription", settings.PreRaidPmcDescriptionXOffset.Value, settings.PreRaidPmcDescriptionYOffset.Value);
            ApplyLayoutOffset("PmcSelect", settings.PreRaidPmcSelectXOffset.Value, settings.PreRaidPmcSelectYOffset.Value);
            ApplyLayoutOffset("Back", settings.PreRaidBackXOffset.Value, settings.PreRaidBackYOffset.Value);
            ApplyLayoutOffset("Next", settings.PreRaidNextXOffset.Value, settings.PreRaidNextYOffset.Value);

            ApplyLayoutScale("HeaderPlate", settings.PreRaidHeaderScale.Value);
            ApplyLayoutScale("HeaderTitle", settings.PreRaidHeaderTitleScale.Value);
            ApplyLayoutScale("HeaderSubtitle", settings.PreRaidHeaderSubtitleScale.Value);
            ApplyLayoutScale("StageStrip", settings.PreRaidStageStripScale.Value);
            ApplyLayoutScale("Stage1", settings.PreRaidStage1Scale.Value);
            ApplyLayoutScale("Stage2", settings.PreRaidStage2Scale.Value);
            ApplyLayoutScale("Stage3", settings.PreRaidStage3Scale.Value);
            UpdateDynamicStageUnderline("Stage1");
            ApplyLayoutScale("ScavPlate", settings.PreRaidScavPlateScale.Value);
            ApplyLayoutScale("ScavAccent", settings.PreRaidScavAccentScale.Value);
            ApplyLayoutScale("ScavKicker", settings.PreRaidScavKickerScale.Value);
            ApplyLayoutScale("ScavTitle", settings.PreRaidScavTitleScale.Value);
            ApplyLayoutScale("ScavDescription", settings.PreRaidScavDescriptionScale.Value);
            ApplyLayoutScale("ScavSelect", settings.PreRaidScavSelectScale.Value);
            ApplyLayoutScale("PmcPlate", settings.PreRaidPmcPlateScale.Value);
            ApplyLayoutScale("PmcAccent", settings.PreRaidPmcAccentScale.Value);
            ApplyLayoutScale("PmcKicker", settings.PreRaidPmcKickerScale.Value);
            ApplyLayoutScale("PmcTitle", settings.PreRaidPmcTitleScale.Value);
            ApplyLayoutScale("PmcDescription", settings.PreRaidPmcDescriptionScale.Value);
            ApplyLayoutScale("PmcSelect", settings.PreRaidPmcSelectScale.Value);
            ApplyLayoutScale("Back", settings.PreRaidBackScale.Value);
            ApplyLayoutScale("Next", settings.PreRaidNextScale.Value);

            // Model capture runs here too, so a config change can complete a capture that the
            // finalize window did not reach.
            EnsureNativeModelTransformsCaptured();
            EnsureNativeModelViewAssetsCaptured();
            ApplyNativeModelOverlay();
            ApplyNativeModelTransforms();
            ApplyNativeModelLights();
        }

        /// <summary>
        /// Places each highlight at its base position plus the offset settings and scales its base
        /// scale in X and Y; before the bases are recorded it does nothing. Example: base (120, 40)
        /// with offset (5, -5) and scale 1.1 on a unit base scale gives (125, 35) and (1.1, 1.1,
        /// 1).
        /// </summary>
        private void ApplyNativeSelectionVisualOffsets()
        {
            if (!_nativeSelectionVisualPositionsCaptured)
            {
                return;
            }

            DravanixConfig settings = DravanixPlugin.Instance?.Settings;
            if (settings == null)
            {
                return;
            }

            if (_nativePmcSelectionVisualRect != null)
            {
                _nativePmcSelectionVisualRect.anchoredPosition = _nativePmcSelectionVisualBasePosition +
                    new Vector2(settings.PreRaidPmcNativeHighlightXOffset?.Value ?? 0f, settings.PreRaidPmcNativeHighlightYOffset?.Value ?? 0f);
                float highlightScale = settings.PreRaidPmcNativeHighlightScale?.Value ?? 1f;
                _nativePmcSelectionVisualRect.localScale = Vector3.Scale(
                    _nativePmcSelectionVisualBaseScale,
                    new Vector3(highlightScale, highlightScale, 1f));
            }

            if (_nativeScavSelectionVisualRect != null)
            {
                _nativeScavSelectionVisualRect.anchoredPosition = _nativeScavSelectionVisualBasePosition +
                    new Vector2(settings.PreRaidScavNativeHighlightXOffset?.Value ?? 0f, settings.PreRaidScavNativeHighlightYOffset?.Value ?? 0f);
                float highlightScale = settings.PreRaidScavNativeHighlightScale?.Value ?? 1f;
                _nativeScavSelectionVisualRect.localScale = Vector3.Scale(
                    _nativeScavSelectionVisualBaseScale,
                    new Vector3(highlightScale, highlightScale, 1f));
            }
        }

        /// <summary>
        /// Applies the model settings to each captured PlayerBody; missing entries give zero
        /// offsets and scale 1, which reproduces the baseline.
        /// </summary>
        private void ApplyNativeModelTransforms()
        {
            DravanixConfig settings = DravanixPlugin.Instance?.Settings;
            if (settings == null)
            {
                return;
            }

            if (_nativePmcModelTransformCaptured && _nativePmcModelTransform != null)
            {
                ApplyNativeModelTransform(
                    _nativePmcModelTransform,
                    _nativePmcModelTransformState,
                    settings.PreRaidPmcModelXOffset?.Value ?? 0f,
                    settings.PreRaidPmcModelYOffset?.Value ?? 0f,
                    settings.PreRaidPmcModelZOffset?.Value ?? 0f,
                    settings.PreRaidPmcModelPitch?.Value ?? 0f,
                    settings.PreRaidPmcModelYaw?.Value ?? 0f,
                    settings.PreRaidPmcModelRoll?.Value ?? 0f,
                    settings.PreRaidPmcModelScale?.Value ?? 1f);
            }

            if (_nativeScavModelTransformCaptured && _nativeScavModelTransform != null)
            {
                ApplyNativeModelTransform(
                    _nativeScavModelTransform,
                    _nativeScavModelTransformState,
                    settings.PreRaidScavModelXOffset?.Value ?? 0f,
                    settings.PreRaidScavModelYOffset?.Value ?? 0f,
                    settings.PreRaidScavModelZOffset?.Value ?? 0f,
                    settings.PreRaidScavModelPitch?.Value ?? 0f,
                    settings.PreRaidScavModelYaw?.Value ?? 0f,
                    settings.PreRaidScavModelRoll?.Value ?? 0f,
                    settings.PreRaidScavModelScale?.Value ?? 1f);
            }
        }

        /// <summary>
        /// Sets the pose from the captured baseline rather than the current one, so repeated passes
        /// never accumulate. The offset is in the parent's space, rotation follows the baseline,
        /// and scale is uniform. Example: baseline position (0, -1, 3) with X offset 0.2 and scale
        /// 1.1 on a unit baseline gives (0.2, -1, 3) and (1.1, 1.1, 1.1).
        /// </summary>
        private static void ApplyNativeModelTransform(
            Transform transform,
            NativeTransformState state,
            float x,
            float y,
            float z,
            float pitch,
            float yaw,
            float roll,
            float scale)
        {
            if (transform == null || !state.Captured)
            {
                return;
            }

            transform.localPosition = state.LocalPosition + new Vector3(x, y, z);
            transform.localRotation = state.LocalRotation * Quaternion.Euler(pitch, yaw, roll);
            transform.localScale = Vector3.Scale(state.LocalScale, new Vector3(scale, scale, scale));
        }

        /// <summary>
        /// Forgets every captured portrait part and baseline so the next entry discovers them
        /// again. OnDisable runs it after the restore, which still needs these references. The
        /// model-view objects and the wide texture fields are not touched here.
        /// </summary>
        private void ResetNativeModelCaptureForNextEntry()
        {
            _nativePmcModelTransform = null;
            _nativeScavModelTransform = null;
            _nativePmcModelTransformState = default;
            _nativeScavModelTransformState = default;
            _nativePmcModelTransformCaptured = false;
            _nativeScavModelTransformCaptured = false;

            _nativePmcModelRawImage = null;
            _nativeScavModelRawImage = null;
            _nativePmcModelRawImageState = default;
            _nativeScavModelRawImageState = default;
            _nativePmcModelRawImageCaptured = false;
            _nativeScavModelRawImageCaptured = false;

            _nativePmcModelCamera = null;
            _nativeScavModelCamera = null;
            _nativePmcModelCameraState = default;
            _nativeScavModelCameraState = default;
            _nativePmcModelCameraCaptured = false;
            _nativeScavModelCameraCaptured = false;

            _nativePmcModelLight = null;
            _nativeScavModelLight = null;
            _nativePmcModelLightState = default;
            _nativeScavModelLightState = default;
            _nativePmcModelLightCaptured = false;
            _nativeScavModelLightCaptured = false;
        }

        /// <summary>
        /// Returns each captured PlayerBody to its recorded local pose.
        /// </summary>
        private void RestoreNativeModelTransforms()
        {
            if (_nativePmcModelTransformCaptured)
            {
                _nativePmcModelTransformState.Restore(_nativePmcModelTransform);
            }

            if (_nativeScavModelTransformCaptured)
            {
                _nativeScavModelTransformState.Restore(_nativeScavModelTransform);
            }
        }

        /// <summary>
        /// Used when highlights were never integrated: only their anchored positions return to the
        /// recorded bases.
        /// </summary>
        private void RestoreNativeSelectionVisualPositions()
        {
            if (!_nativeSelectionVisualPositionsCaptured)
            {
                return;
            }

            if (_nativePmcSelectionVisualRect != null)
            {
                _nativePmcSelectionVisualRect.anchoredPosition = _nativePmcSelectionVisualBasePosition;
            }

            if (_nativeScavSelectionVisualRect != null)
            {
                _nativeScavSelectionVisualRect.anchoredPosition = _nativeScavSelectionVisualBasePosition;
            }
        }

        /// <summary>
        /// Hiding deactivates the stock buttons' GameObjects and the navigation objects; showing
        /// restores the captured active, enabled and interactable values. Nothing happens before
        /// CaptureNativeState.
        /// </summary>
        private void SetNativeControlsVisible(bool visible)
        {
            if (!_nativeStateCaptured)
            {
                return;
            }

            if (visible)
            {
                _pmcState.Restore(_nativePmcButton);
                _scavState.Restore(_nativeScavButton);
                _backState.Restore(_nativeBackButton);
                _nextUnityState.Restore(_nativeNextUnityButton);
                _nextDefaultState.Restore(_nativeNextDefaultButton);
                RestoreNativeNavigationObjects();
            }
            else
            {
                if (_nativePmcButton != null)
                {
                    _nativePmcButton.gameObject.SetActive(false);
                }

                if (_nativeScavButton != null)
                {
                    _nativeScavButton.gameObject.SetActive(false);
                }

                if (_nativeBackButton != null)
                {
                    _nativeBackButton.gameObject.SetActive(false);
                }

                if (_nativeNextUnityButton != null)
                {
                    _nativeNextUnityButton.gameObject.SetActive(false);
                }

                if (_nativeNextDefaultButton != null)
                {
                    _nativeNextDefaultButton.gameObject.SetActive(false);
                }

                HideNativeNavigationObjects();
            }
        }

        /// <summary>
        /// Deactivates the optional navigation objects; their captured activeSelf values bring them
        /// back on restore.
        /// </summary>
        private void HideNativeNavigationObjects()
        {
            if (!_nativeNavigationObjectsCaptured)
            {
                return;
            }

            if (_nativeBackButtonSpawnerObject != null)
            {
                _nativeBackButtonSpawnerObject.SetActive(false);
            }

            if (_nativeNextButtonSpawnerObject != null)
            {
                _nativeNextButtonSpawnerObject.SetActive(false);
            }

            // In the native stock layout this serialized fallback is the same object as
            // the single BACK button. Do not double-hide the button.
            if (_nativeAlternativeBackButtonObject != null
                && _nativeAlternativeBackButtonObject != _nativeBackButton?.gameObject)
            {
                _nativeAlternativeBackButtonObject.SetActive(false);
            }
        }

        private void RestoreNativeNavigationObjects()
        {
            if (!_nativeNavigationObjectsCaptured)
            {
                return;
            }

            _backButtonSpawnerState.Restore(_nativeBackButtonSpawnerObject);
            _nextButtonSpawnerState.Restore(_nativeNextButtonSpawnerObject);
            _alternativeBackButtonState.Restore(_nativeAlternativeBackButtonObject);
        }

        /// <summary>
        /// Same restore as SetNativeControlsVisible(true); Attach, Present and the lifecycle
        /// handlers use it to hand the screen back.
        /// </summary>
        private void RestoreNativeControls()
        {
            if (!_nativeStateCaptured)
            {
                return;
            }

            _pmcState.Restore(_nativePmcButton);
            _scavState.Restore(_nativeScavButton);
            _backState.Restore(_nativeBackButton);
            _nextUnityState.Restore(_nativeNextUnityButton);
            _nextDefaultState.Restore(_nativeNextDefaultButton);
            RestoreNativeNavigationObjects();
        }

        /// <summary>
        /// Hands the screen back when it is hidden. Pending canvas passes are cancelled first so
        /// none reapplies changes after the restore; model parts are restored before the capture is
        /// reset, and a side lent to the Location step is left to the lease. The root is hidden,
        /// and OnEnable's ApplySettings shows it again.
        /// </summary>
        private void OnDisable()
        {
            CancelNativeSelectionVisualFinalize();
            CancelNativeModelFinalize();
            RestoreNativeSelectionVisualIntegration();
            RestoreNativeModelAssetsExceptLocationLease();
            ResetNativeModelCaptureForNextEntry();
            RestoreNativeControls();
            RestoreNativePresentation();

            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Final cleanup: the same restores as OnDisable plus removal of the config handlers; the
        /// model capture is not reset here.
        /// </summary>
        private void OnDestroy()
        {
            CancelNativeSelectionVisualFinalize();
            CancelNativeModelFinalize();
            UnbindSettings();
            RestoreNativeSelectionVisualIntegration();
            RestoreNativeModelAssetsExceptLocationLease();
            RestoreNativeControls();
            RestoreNativePresentation();

            // A prepared handoff keeps its lease for Location; otherwise release any
            // stale lease.
            if (!_locationModelHandoffPrepared || !PreRaidLocationModelPreviewLease.IsPrepared)
            {
                PreRaidLocationModelPreviewLease.Release();
            }
        }

        /// <summary>
        /// Creates a centred, non-clickable Image panel at a content-space position and size.
        /// </summary>
        private GameObject CreatePanel(
            string name,
            Transform parent,
            Vector2 position,
            Vector2 size,
            Color color)
        {
            GameObject panelObject = CreateRectObject(name, parent);
            RectTransform rect = panelObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            Image image = panelObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return panelObject;
        }

        /// <summary>
        /// Creates a centred, non-clickable TextMeshPro label with wrapping on, using the captured
        /// stock font when there is one.
        /// </summary>
        private TextMeshProUGUI CreateText(
            string name,
            Transform parent,
            string value,
            float fontSize,
            FontStyles fontStyle,
            TextAlignmentOptions alignment,
            Vector2 position,
            Vector2 size,
            Color color)
        {
            GameObject textObject = CreateRectObject(name, parent);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            text.text = value;
            text.fontSize = fontSize;
            text.fontStyle = fontStyle;
            text.alignment = alignment;
            text.color = color;
            text.raycastTarget = false;
            text.enableWordWrapping = true;
            if (_font != null)
            {
                text.font = _font;
            }

            return text;
        }

        /// <summary>
        /// Creates a GameObject with a RectTransform; SetParent with worldPositionStays false keeps
        /// its identity local values, so it starts at the parent's origin.
        /// </summary>
        private static GameObject CreateRectObject(string name, Transform parent)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        /// <summary>
        /// Anchors the rect to all four parent edges with zero margins, so it fills the parent at
        /// unit scale.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Snapshot of a RawImage's rect layout, texture, material, colour, UV rect, enabled and
        /// raycast flags. The rect part lets Restore move an image back out of the model layer. A
        /// default instance is uncaptured and its Restore does nothing.
        /// </summary>
        private readonly struct NativeRawImageState
        {
            private readonly bool _captured;
            private readonly NativeRectTransformState _rectState;
            private readonly Texture _texture;
            private readonly Material _material;
            private readonly Color _color;
            private readonly Rect _uvRect;
            private readonly bool _enabled;
            private readonly bool _raycastTarget;

            private NativeRawImageState(
                bool captured,
                NativeRectTransformState rectState,
                Texture texture,
                Material material,
                Color color,
                Rect uvRect,
                bool enabled,
                bool raycastTarget)
            {
                _captured = captured;
                _rectState = rectState;
                _texture = texture;
                _material = material;
                _color = color;
                _uvRect = uvRect;
                _enabled = enabled;
                _raycastTarget = raycastTarget;
            }

            internal bool Captured => _captured;

            internal static NativeRawImageState Capture(RawImage rawImage)
            {
                if (rawImage == null)
                {
                    return default;
                }

                return new NativeRawImageState(
                    true,
                    NativeRectTransformState.Capture(rawImage.rectTransform),
                    rawImage.texture,
                    rawImage.material,
                    rawImage.color,
                    rawImage.uvRect,
                    rawImage.enabled,
                    rawImage.raycastTarget);
            }

            internal void Restore(RawImage rawImage)
            {
                if (!_captured || rawImage == null)
                {
                    return;
                }

                // Restoring the rect state also undoes the move into the model layer and the
                // full-screen sizing.
                _rectState.Restore(rawImage.rectTransform);
                rawImage.texture = _texture;
                rawImage.material = _material;
                rawImage.color = _color;
                rawImage.uvRect = _uvRect;
                rawImage.enabled = _enabled;
                rawImage.raycastTarget = _raycastTarget;
            }
        }

        /// <summary>
        /// Snapshot of the camera fields the overlay changes. The stored target texture is the
        /// stock one, which also serves as the size and format source for the wide texture.
        /// </summary>
        private readonly struct NativeCameraState
        {
            private readonly bool _captured;
            private readonly RenderTexture _targetTexture;
            private readonly CameraClearFlags _clearFlags;
            private readonly Color _backgroundColor;
            private readonly float _aspect;

            private NativeCameraState(
                bool captured,
                RenderTexture targetTexture,
                CameraClearFlags clearFlags,
                Color backgroundColor,
                float aspect)
            {
                _captured = captured;
                _targetTexture = targetTexture;
                _clearFlags = clearFlags;
                _backgroundColor = backgroundColor;
                _aspect = aspect;
            }

            internal bool Captured => _captured;
            internal RenderTexture TargetTexture => _targetTexture;

            internal static NativeCameraState Capture(Camera camera)
            {
                if (camera == null)
                {
                    return default;
                }

                return new NativeCameraState(
                    true,
                    camera.targetTexture,
                    camera.clearFlags,
                    camera.backgroundColor,
                    camera.aspect);
            }

            internal void Restore(Camera camera)
            {
                if (!_captured || camera == null)
                {
                    return;
                }

                camera.targetTexture = _targetTexture;
                camera.clearFlags = _clearFlags;
                camera.backgroundColor = _backgroundColor;
                camera.aspect = _aspect;
            }
        }

        /// <summary>
        /// Snapshot of a light's local transform, enabled flag, intensity, range, spot angle and
        /// colour; the transform and numeric values are the baselines that the light settings
        /// offset and multiply.
        /// </summary>
        private readonly struct NativeLightState
        {
            private readonly bool _captured;
            private readonly NativeTransformState _transform;
            private readonly bool _enabled;
            private readonly float _intensity;
            private readonly float _range;
            private readonly float _spotAngle;
            private readonly Color _color;

            private NativeLightState(
                bool captured,
                NativeTransformState transform,
                bool enabled,
                float intensity,
                float range,
                float spotAngle,
                Color color)
            {
                _captured = captured;
                _transform = transform;
                _enabled = enabled;
                _intensity = intensity;
                _range = range;
                _spotAngle = spotAngle;
                _color = color;
            }

            internal bool Captured => _captured;
            internal NativeTransformState Transform => _transform;
            internal float Intensity => _intensity;
            internal float Range => _range;
            internal float SpotAngle => _spotAngle;

            internal static NativeLightState Capture(Light light)
            {
                if (light == null)
                {
                    return default;
                }

                return new NativeLightState(
                    true,
                    NativeTransformState.Capture(light.transform),
                    light.enabled,
                    light.intensity,
                    light.range,
                    light.spotAngle,
                    light.color);
            }

            internal void Restore(Light light)
            {
                if (!_captured || light == null)
                {
                    return;
                }

                _transform.Restore(light.transform);
                light.enabled = _enabled;
                light.intensity = _intensity;
                light.range = _range;
                light.spotAngle = _spotAngle;
                light.color = _color;
            }
        }

        /// <summary>
        /// Local position, rotation and scale of a transform. The default instance reports Captured
        /// as false and restores nothing.
        /// </summary>
        private readonly struct NativeTransformState
        {
            private readonly bool _captured;
            private readonly Vector3 _localPosition;
            private readonly Quaternion _localRotation;
            private readonly Vector3 _localScale;

            private NativeTransformState(
                bool captured,
                Vector3 localPosition,
                Quaternion localRotation,
                Vector3 localScale)
            {
                _captured = captured;
                _localPosition = localPosition;
                _localRotation = localRotation;
                _localScale = localScale;
            }

            internal bool Captured => _captured;
            internal Vector3 LocalPosition => _localPosition;
            internal Quaternion LocalRotation => _localRotation;
            internal Vector3 LocalScale => _localScale;

            internal static NativeTransformState Capture(Transform transform)
            {
                if (transform == null)
                {
                    return default;
                }

                return new NativeTransformState(
                    true,
                    transform.localPosition,
                    transform.localRotation,
                    transform.localScale);
            }

            internal void Restore(Transform transform)
            {
                if (!_captured || transform == null)
                {
                    return;
                }

                transform.localPosition = _localPosition;
                transform.localRotation = _localRotation;
                transform.localScale = _localScale;
            }
        }

        /// <summary>
        /// Full RectTransform layout including parent and sibling index. There is no captured flag:
        /// a null parent, as in the default instance, makes Restore a no-op.
        /// </summary>
        private readonly struct NativeRectTransformState
        {
            private readonly Transform _parent;
            private readonly int _siblingIndex;
            private readonly Vector2 _anchorMin;
            private readonly Vector2 _anchorMax;
            private readonly Vector2 _pivot;
            private readonly Vector3 _anchoredPosition3D;
            private readonly Vector2 _sizeDelta;
            private readonly Vector3 _localScale;
            private readonly Quaternion _localRotation;

            private NativeRectTransformState(
                Transform parent,
                int siblingIndex,
                Vector2 anchorMin,
                Vector2 anchorMax,
                Vector2 pivot,
                Vector3 anchoredPosition3D,
                Vector2 sizeDelta,
                Vector3 localScale,
                Quaternion localRotation)
            {
                _parent = parent;
                _siblingIndex = siblingIndex;
                _anchorMin = anchorMin;
                _anchorMax = anchorMax;
                _pivot = pivot;
                _anchoredPosition3D = anchoredPosition3D;
                _sizeDelta = sizeDelta;
                _localScale = localScale;
                _localRotation = localRotation;
            }

            internal static NativeRectTransformState Capture(RectTransform rect)
            {
                if (rect == null)
                {
                    return default;
                }

                return new NativeRectTransformState(
                    rect.parent,
                    rect.GetSiblingIndex(),
                    rect.anchorMin,
                    rect.anchorMax,
                    rect.pivot,
                    rect.anchoredPosition3D,
                    rect.sizeDelta,
                    rect.localScale,
                    rect.localRotation);
            }

            internal void Restore(RectTransform rect)
            {
                if (rect == null || _parent == null)
                {
                    return;
                }

                // Reparenting with worldPositionStays false keeps the local values set below
                // exactly as written.
                rect.SetParent(_parent, false);
                rect.anchorMin = _anchorMin;
                rect.anchorMax = _anchorMax;
                rect.pivot = _pivot;
                rect.anchoredPosition3D = _anchoredPosition3D;
                rect.sizeDelta = _sizeDelta;
                rect.localScale = _localScale;
                rect.localRotation = _localRotation;
                // Set last, after SetParent has appended the rect as the final child, to return it
                // to its stock place in the draw order.
                rect.SetSiblingIndex(_siblingIndex);
            }
        }

        /// <summary>
        /// Records activeSelf rather than activeInHierarchy, so restoring sets the object's own
        /// flag back regardless of its parents.
        /// </summary>
        private readonly struct NativeGameObjectState
        {
            private readonly bool _captured;
            private readonly bool _active;

            private NativeGameObjectState(bool captured, bool active)
            {
                _captured = captured;
                _active = active;
            }

            internal static NativeGameObjectState Capture(GameObject gameObject)
            {
                return gameObject == null
                    ? default
                    : new NativeGameObjectState(true, gameObject.activeSelf);
            }

            internal void Restore(GameObject gameObject)
            {
                if (!_captured || gameObject == null)
                {
                    return;
                }

                gameObject.SetActive(_active);
            }
        }

        /// <summary>
        /// A stock graphic with its captured enabled and raycastTarget values; Capture expects a
        /// non-null graphic, which CaptureNativePresentationState checks before calling it.
        /// </summary>
        private readonly struct NativeGraphicState
        {
            private readonly Graphic _graphic;
            private readonly bool _enabled;
            private readonly bool _raycastTarget;

            private NativeGraphicState(Graphic graphic, bool enabled, bool raycastTarget)
            {
                _graphic = graphic;
                _enabled = enabled;
                _raycastTarget = raycastTarget;
            }

            internal static NativeGraphicState Capture(Graphic graphic)
            {
                return new NativeGraphicState(graphic, graphic.enabled, graphic.raycastTarget);
            }

            internal void Hide()
            {
                if (_graphic == null)
                {
                    return;
                }

                _graphic.raycastTarget = false;
                _graphic.enabled = false;
            }

            internal void Restore()
            {
                if (_graphic == null)
                {
                    return;
                }

                _graphic.enabled = _enabled;
                _graphic.raycastTarget = _raycastTarget;
            }
        }

        /// <summary>
        /// Active, enabled and interactable values of a Unity Button. Restore sets enabled and
        /// interactable before reactivating the GameObject.
        /// </summary>
        private readonly struct NativeUnityButtonState
        {
            private readonly bool _active;
            private readonly bool _enabled;
            private readonly bool _interactable;

            private NativeUnityButtonState(bool active, bool enabled, bool interactable)
            {
                _active = active;
                _enabled = enabled;
                _interactable = interactable;
            }

            internal bool Interactable => _interactable;

            internal static NativeUnityButtonState Capture(UnityEngine.UI.Button button)
            {
                return button == null
                    ? default
                    : new NativeUnityButtonState(button.gameObject.activeSelf, button.enabled, button.interactable);
            }

            internal void Restore(UnityEngine.UI.Button button)
            {
                if (button == null)
                {
                    return;
                }

                button.enabled = _enabled;
                button.interactable = _interactable;
                button.gameObject.SetActive(_active);
            }
        }

        /// <summary>
        /// Same snapshot for the game's DefaultUIButton, read and written through its Interactable
        /// property.
        /// </summary>
        private readonly struct NativeButtonState
        {
            private readonly bool _active;
            private readonly bool _enabled;
            private readonly bool _interactable;

            private NativeButtonState(bool active, bool enabled, bool interactable)
            {
                _active = active;
                _enabled = enabled;
                _interactable = interactable;
            }

            internal bool Interactable => _interactable;

            internal static NativeButtonState Capture(DefaultUIButton button)
            {
                return button == null
                    ? default
                    : new NativeButtonState(button.gameObject.activeSelf, button.enabled, button.Interactable);
            }

            internal void Restore(DefaultUIButton button)
            {
                if (button == null)
                {
                    return;
                }

                button.enabled = _enabled;
                button.Interactable = _interactable;
                button.gameObject.SetActive(_active);
            }
        }
    }
}
