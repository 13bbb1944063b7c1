/*
 * Overlays the game's matchmaker location-selection screen with a custom header and rearranges the
 * screen's own widgets from plugin settings. Attach adds or reuses this component and calls
 * Present, which hides the stock heading, builds the overlay, records each stock target's starting
 * position and scale, subscribes to setting changes and applies them. Because the game keeps
 * rewriting its layout, ApplySettings runs again from Canvas.willRenderCanvases at the first
 * render and on each frame of a finalize window until the layout holds; a narrower navigation
 * refresh follows location clicks. Every stock change keeps its original value, so disabling the
 * feature or destroying the component restores the screen.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EFT;
using EFT.UI;
using EFT.UI.Matchmaker;
using Dravanix.Core.Main.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Dravanix.Core.PreRaid.UI;

/// <summary>
/// Sits on the screen's own GameObject; Attach adds one only when none is present, so repeated
/// attaches reuse the same view.
/// </summary>
internal sealed class PreRaidLocationSelectionView : MonoBehaviour
{
    /// <summary>
    /// Name of the overlay root created under the screen; the root and everything below it are
    /// excluded from stock-widget searches through IsOurChild.
    /// </summary>
    private const string RootName = "DravanixPreRaidLocationSelection";
    /// <summary>
    /// Immutable position (X, Y, Z), Euler angles (Pitch, Yaw, Roll) and uniform scale, handed
    /// unchanged to the model preview lease by ApplySelectedLocationModelSettings.
    /// </summary>
    private readonly struct LockedLocationModelTransform
    {
        internal LockedLocationModelTransform(
            float x,
            float y,
            float z,
            float pitch,
            float yaw,
            float roll,
            float scale)
        {
            X     = x;
            Y     = y;
            Z     = z;
            Pitch = pitch;
            Yaw   = yaw;
            Roll  = roll;
            Scale = scale;
        }

        internal float X { get; }
        internal float Y { get; }
        internal float Z { get; }
        internal float Pitch { get; }
        internal float Yaw { get; }
        internal float Roll { get; }
        internal float Scale { get; }
    }


    // Fixed selected-location model transforms for the PMC and Scav previews.
    private static readonly LockedLocationModelTransform LockedLocationPmcModelTransform =
        new(0.06f, 0.362f, 0f, 1.63f, -40.72f, 3.26f, 1f);

    /// <summary>
    /// Chosen when the lease reports the side "Scav" in any letter case; every other side,
    /// including none, gets the PMC transform above.
    /// </summary>
    private static readonly LockedLocationModelTransform LockedLocationScavModelTransform =
        new(2.5f, 0.611f, -2.5f, 8.14f, -76.56f, 1.6f, 0.72f);

    /// <summary>
    /// Trimmed stock label texts that mark a location point on the map, matched ignoring case. Its
    /// count of twelve is the bar for all points being captured: map decorations are hidden only
    /// once that many live point roots exist, and the finalize warning compares against it.
    /// </summary>
    internal static readonly HashSet<string> KnownLocationLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "THE LAB",
        "GROUND ZERO",
        "WOODS",
        "STREETS OF TARKOV",
        "FACTORY",
        "CUSTOMS",
        "LIGHTHOUSE",
        "RESERVE",
        "THE LABYRINTH",
        "INTERCHANGE",
        "SHORELINE",
        "TERMINAL"
    };

    /// <summary>
    /// The stock screen this view decorates; Attach sets it before Present, and most methods return
    /// early while it is null.
    /// </summary>
    private MatchMakerSelectionLocationScreen _screen;
    /// <summary>
    /// Overlay root. Non-null means the overlay is presented: Present refuses to build twice, and
    /// the frame callbacks stop once it is gone.
    /// </summary>
    private GameObject _root;
    /// <summary>
    /// Fixed 1600x900 centre-anchored container for every custom element. Footer targets such as
    /// the BACK and NEXT positions are expressed in its local space, so the global UI scale and
    /// offset move them too.
    /// </summary>
    private RectTransform _contentRoot;
    /// <summary>
    /// Full-stretch layer kept as the root's first child, so the preview display renders behind the
    /// header and buttons.
    /// </summary>
    private RectTransform _modelLayer;
    /// <summary>
    /// Display handed back by the preview lease; cleared on disable so the next enable attaches a
    /// new one.
    /// </summary>
    private RawImage _selectedModelDisplay;
    /// <summary>
    /// Font taken from the first stock text that has one; null leaves created texts on the TextMesh
    /// Pro default.
    /// </summary>
    private TMP_FontAsset _font;
    /// <summary>
    /// Prevents subscribing OnSettingChanged twice to the same entries, which would make each
    /// change apply twice.
    /// </summary>
    private bool _settingsBound;
    /// <summary>
    /// True while OnFirstCanvasRender is subscribed to the static render event, so OnDisable and
    /// OnDestroy know to remove it.
    /// </summary>
    private bool _firstRenderScheduled;
    /// <summary>
    /// Longest finalize window, counted in distinct frames rather than in callback invocations.
    /// </summary>
    private const int NativeLocationFinalizeMaxFrames = 120;
    /// <summary>
    /// Consecutive frames in which the stock layout must already match, before ApplySettings runs,
    /// for the window to end early.
    /// </summary>
    private const int NativeLocationFinalizeStableFramesRequired = 5;
    /// <summary>
    /// True while OnNativeLocationFinalizeCanvasWillRender is subscribed; keeps at most one
    /// subscription alive.
    /// </summary>
    private bool _nativeLocationFinalizeScheduled;
    private int _nativeLocationFinalizeFramesRemaining;
    /// <summary>
    /// Frame number of the last counted pass; -1 means none yet. The render event can fire more
    /// than once in a frame, and this stops the extra calls from using up the window.
    /// </summary>
    private int _nativeLocationFinalizeLastProcessedFrame = -1;
    /// <summary>
    /// Count of consecutive matching frames; any mismatch resets it to zero.
    /// </summary>
    private int _nativeLocationFinalizeStableFrames;
    /// <summary>
    /// The map group and the back control are pinned to the position and scale recorded at capture,
    /// undoing any movement the game makes afterwards.
    /// </summary>
    private RectTransform _nativeMapRect;
    private RectTransform _nativeBackRect;
    private Vector2 _nativeMapBasePosition;
    private Vector3 _nativeMapBaseScale;
    private Vector2 _nativeBackBasePosition;
    private Vector3 _nativeBackBaseScale;
    /// <summary>
    /// Each Captured flag means the matching rect and base values are valid;
    /// RefreshNativeReferenceLiveness clears it when Unity has destroyed the rect, so it can be
    /// captured again.
    /// </summary>
    private bool _nativeMapCaptured;
    private bool _nativeBackCaptured;
    /// <summary>
    /// Stock conditions and navigation targets moved by per-element settings. Each base value is
    /// the stock layout at first capture, and offsets are always added to it rather than to the
    /// current position.
    /// </summary>
    private RectTransform _nativeTimeRect;
    private RectTransform _nativeWeatherRect;
    private RectTransform _nativeWeatherIconRect;
    private RectTransform _nativeLocationInfoRect;
    private RectTransform _nativeBackButtonRect;
    private RectTransform _nativeNextButtonRect;
    private Vector2 _nativeTimeBasePosition;
    private Vector3 _nativeTimeBaseScale;
    private Vector2 _nativeWeatherBasePosition;
    private Vector3 _nativeWeatherBaseScale;
    private Vector2 _nativeWeatherIconBasePosition;
    private Vector3 _nativeWeatherIconBaseScale;
    private Vector2 _nativeLocationInfoBasePosition;
    private Vector3 _nativeLocationInfoBaseScale;
    private Vector2 _nativeBackButtonBasePosition;
    private Vector3 _nativeBackButtonBaseScale;
    private Vector2 _nativeNextButtonBasePosition;
    private Vector3 _nativeNextButtonBaseScale;
    private bool _nativeTimeCaptured;
    private bool _nativeWeatherCaptured;
    private bool _nativeWeatherIconCaptured;
    /// <summary>
    /// Keeps the weather-icon warning to one log per capture attempt; cleared when an icon is
    /// captured or its rect dies.
    /// </summary>
    private bool _loggedWeatherIconResolveFailure;
    private bool _nativeLocationInfoCaptured;
    private bool _nativeBackButtonCaptured;
    private bool _nativeNextButtonCaptured;
    /// <summary>
    /// Snapshot that lets the stock BACK button ignore its layout group and later be put back;
    /// default means not locked.
    /// </summary>
    private NativeNavigationLockState _nativeBackButtonLock;
    private NativeNavigationLockState _nativeNextButtonLock;
    /// <summary>
    /// Stock click targets behind the replacement NEXT. ResolveNativeNextClickTarget fills them
    /// lazily and tries DefaultUIButton before a plain Button at each step.
    /// </summary>
    private DefaultUIButton _nativeNextDefaultButton;
    private Button _nativeNextUnityButton;
    /// <summary>
    /// Every Graphic under the stock next button with its original enabled state, captured once and
    /// disabled on each apply, so the stock button stays alive but unseen.
    /// </summary>
    private readonly List<NativeGraphicState> _suppressedNativeNextGraphics = new();
    private Button _nativeNextHitProxy;
    private RectTransform _nativeNextHitProxyRect;
    private NativeNextHoverForwarder _nativeNextHoverForwarder;
    private Image _nativeNextHoverPlate;
    private bool _nativeNextHoverPlateOwned;
    private bool _nativeNextHoverPlateBaseCaptured;
    private Vector2 _nativeNextHoverPlateBasePosition;
    /// <summary>
    /// The overlay's own NEXT button, created once under the content root and destroyed on
    /// teardown.
    /// </summary>
    private Button _locationNextButton;
    private RectTransform _locationNextButtonRect;
    private TMP_Text _locationNextButtonLabel;
    /// <summary>
    /// Stock next button's activeSelf at capture, reapplied on teardown.
    /// </summary>
    private bool _nativeNextButtonBaseActiveSelf;
    /// <summary>
    /// True while a post-click navigation refresh is subscribed to the render event.
    /// </summary>
    private bool _locationSelectionRefreshScheduled;
    /// <summary>
    /// Stock MAP and READY controls are kept hidden while the overlay is up; these hold the
    /// objects, their activeSelf at capture and the CanvasGroup values needed to undo the hiding.
    /// </summary>
    private GameObject _nativeMapButtonObject;
    private GameObject _nativeReadyButtonObject;
    private bool _nativeMapButtonBaseActiveSelf;
    private bool _nativeReadyButtonBaseActiveSelf;
    private bool _nativeMapButtonCaptured;
    private bool _nativeReadyButtonCaptured;
    private NativeCanvasGroupState _nativeMapButtonSuppression;
    private NativeCanvasGroupState _nativeReadyButtonSuppression;
    /// <summary>
    /// Captured location points keyed by trimmed label, ignoring case, so the same place found
    /// twice maps to one entry.
    /// </summary>
    private readonly Dictionary<string, NativeLocationPointState> _nativeLocationPoints =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Graphics on the map's parent and the map's non-point children that were hidden, each with
    /// its original state for restore.
    /// </summary>
    private readonly List<NativeGraphicState> _suppressedMapGraphics = new();
    private readonly List<NativeObjectState> _suppressedMapObjects = new();
    /// <summary>
    /// Banner graphics hidden by SuppressNativeConditionsBanner, each with its original enabled
    /// state.
    /// </summary>
    private readonly List<NativeGraphicState> _suppressedConditionsGraphics = new();
    /// <summary>
    /// True once decorations were captured and hidden; later calls only reassert the hiding instead
    /// of capturing again, which would record the hidden state as the original.
    /// </summary>
    private bool _mapDecorationsSuppressed;
    /// <summary>
    /// Same role for the conditions banner.
    /// </summary>
    private bool _conditionsBannerSuppressed;
    /// <summary>
    /// Overlay elements by key with their build-time position and scale; settings are applied as
    /// offsets from these bases, so repeated applies never accumulate.
    /// </summary>
    private readonly Dictionary<string, RectTransform> _layoutRects = new();
    private readonly Dictionary<string, Vector2> _layoutBasePositions = new();
    private readonly Dictionary<string, Vector3> _layoutBaseScales = new();
    /// <summary>
    /// Stock heading texts hidden by this view, with the enabled state each had before.
    /// </summary>
    private readonly List<NativeTextState> _nativeHeadingTexts = new();

    /// <summary>
    /// Entry point for the screen. It does nothing on a headless client or without a screen, reuses
    /// a component already on the screen so repeated calls don't stack views, and stores the screen
    /// before presenting. Any exception from Present is logged and the overlay is removed so the
    /// stock screen remains usable; the component itself stays attached.
    /// </summary>
    internal static void Attach(MatchMakerSelectionLocationScreen screen)
    {
        if (screen == null || DravanixBackendUtils.IsHeadless)
        {
            return;
        }

        PreRaidLocationSelectionView view = screen.GetComponent<PreRaidLocationSelectionView>();
        if (view == null)
        {
            view = screen.gameObject.AddComponent<PreRaidLocationSelectionView>();
        }

        // Must be set before Present; the OnEnable triggered by AddComponent has already run and
        // returned early because this was still null.
        view._screen = screen;

        try
        {
            view.Present();
        }
        catch (Exception exception)
        {
            PreRaidController.LogLocationUiWarning(
                $"Location shell failed during Awake postfix and will fail open: {exception}");
            // Present hides stock headings before building, so they are shown again when the build
            // throws.
            view.RestoreNativeHeadingTexts();

            if (view._root != null)
            {
                // Destroy is deferred to the end of the frame; clearing the reference now lets a
                // later Present, such as one from a setting change, build a fresh overlay.
                Destroy(view._root);
                view._root = null;
            }
        }
    }

    /// <summary>
    /// Runs each time the screen is shown again. When AddComponent runs on an active screen, Unity
    /// calls OnEnable at once, before Attach has stored the screen, so that call returns early and
    /// first-time setup is left to Present.
    /// </summary>
    private void OnEnable()
    {
        if (_screen == null || _root == null)
        {
            return;
        }

        // The preview display is detached in OnDisable, so it is attached again here.
        EnsureSelectedModelPreviewAttached();
        ApplySettings();
        // Keeps the overlay drawn above any stock children the game added or reordered while the
        // screen was hidden.
        _root.transform.SetAsLastSibling();
        // The game rebuilds its layout on re-entry, so the frame-by-frame reapply window starts
        // over.
        ScheduleNativeLocationFinalize();
    }

    /// <summary>
    /// Removes every static render subscription, because Canvas.willRenderCanvases would otherwise
    /// keep calling into this component while it is hidden or after it is destroyed. Stock layout
    /// changes stay in place and are reasserted on the next enable.
    /// </summary>
    private void OnDisable()
    {
        if (_firstRenderScheduled)
        {
            Canvas.willRenderCanvases -= OnFirstCanvasRender;
            _firstRenderScheduled = false;
        }

        CancelNativeLocationFinalize();
        CancelLocationSelectionNavigationRefresh();
        PreRaidLocationModelPreviewLease.DetachDisplay();
        _selectedModelDisplay = null;
    }

    /// <summary>
    /// Builds the overlay while there is none; a non-null root marks it as presented. Heading texts
    /// are suppressed before the overlay is built so the native "SELECT LOCATION" text is never
    /// shown alongside the custom subtitle.
    /// </summary>
    private void Present()
    {
        // A view without a screen has nothing to decorate, and an existing root means the overlay
        // is already up.
        if (_screen == null || _root != null)
        {
            return;
        }

        DravanixConfig settings = DravanixPlugin.Instance?.Settings;
        // Only an explicit false skips. With no plugin or settings the comparison sees null, which
        // is not equal to false, so the overlay is still built and ApplySettings later returns
        // without changes.
        if (settings?.PreRaidCharacterUiEnabled?.Value == false)
        {
            return;
        }

        // Resolved before any text is created, so CreateText can reuse the stock font.
        _font = ResolveFont();
        CaptureAndSuppressNativeHeadingTexts();
        BuildView();
        EnsureSelectedModelPreviewAttached();
        // Captured after the overlay exists, so IsOurChild can keep the overlay's own subtitle and
        // labels out of the stock searches.
        CaptureNativeLayoutTargets();
        BindSettings();
        ApplySettings();
        // Stock children may not be laid out yet; the first canvas render captures and applies
        // again and then starts the finalize window.
        ScheduleFirstRenderFinalize();
    }

    /// <summary>
    /// Returns the font of the first stock text, inactive ones included, that has a font; null when
    /// none does.
    /// </summary>
    private TMP_FontAsset ResolveFont()
    {
        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text != null && text.font != null)
            {
                return text.font;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds root, model layer and content under the screen. The root is stretched to the whole
    /// screen and moved last so it draws over every stock sibling; the model layer is moved first
    /// so the preview stays behind the content.
    /// </summary>
    private void BuildView()
    {
        _root = CreateRectObject(RootName, _screen.transform);
        RectTransform rootRect = _root.GetComponent<RectTransform>();
        Stretch(rootRect);
        _root.transform.SetAsLastSibling();

        GameObject modelLayer = CreateRectObject("SelectedModelLayer", _root.transform);
        _modelLayer = modelLayer.GetComponent<RectTransform>();
        Stretch(_modelLayer);
        _modelLayer.SetAsFirstSibling();

        GameObject content = CreateRectObject("Content", _root.transform);
        _contentRoot = content.GetComponent<RectTransform>();
        _contentRoot.anchorMin = new Vector2(0.5f, 0.5f);
        _contentRoot.anchorMax = new Vector2(0.5f, 0.5f);
        _contentRoot.pivot = new Vector2(0.5f, 0.5f);
        // The content root is a fixed 1600x900 design area; ApplySettings later scales it and
        // offsets it from the screen centre.
        _contentRoot.sizeDelta = new Vector2(1600f, 900f);
        _contentRoot.anchoredPosition = Vector2.zero;

        BuildHeader();
    }

    /// <summary>
    /// Places the header plate, title and subtitle on a shared left rail at x = -430, so the plate
    /// is centred at (-430, 365), the title at (-430, 385) and the subtitle at (-430, 335). Each is
    /// registered so per-element settings offset and scale it from these starting values.
    /// </summary>
    private void BuildHeader()
    {
        Vector2 sharedLeftRail = new(-430f, 0f);

        GameObject headerPlate = CreatePanel(
            "HeaderPlate",
            _contentRoot,
            sharedLeftRail + new Vector2(0f, 365f),
            new Vector2(700f, 112f),
            new Color(0.018f, 0.028f, 0.032f, 0.78f));
        RegisterLayout("HeaderPlate", headerPlate.GetComponent<RectTransform>());

        TextMeshProUGUI title = CreateText("HeaderTitle", _contentRoot,
            "PREPARE FOR RAID",
            42f, FontStyles.Normal, TextAlignmentOptions.Left,
            sharedLeftRail + new Vector2(0f, 385f), new Vector2(620f, 58f),
            new Color(0.88f, 0.92f, 0.93f, 1f));
        RegisterLayout("HeaderTitle", title.rectTransform);

        TextMeshProUGUI subtitle = CreateText("HeaderSubtitle", _contentRoot,
            "SELECT LOCATION",
            18f, FontStyles.Normal, TextAlignmentOptions.Center,
            sharedLeftRail + new Vector2(0f, 335f), new Vector2(620f, 32f),
            new Color(0.52f, 0.62f, 0.65f, 1f));
        RegisterLayout("HeaderSubtitle", subtitle.rectTransform);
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

        TextMeshProUGUI stage1 = CreateText("Stage1", _contentRoot,
            "CHARACTER",
            18f, FontStyles.Normal, TextAlignmentOptions.Left,
            new Vector2(290f, 373f), new Vector2(190f, 34f),
            new Color(0.44f, 0.52f, 0.54f, 1f));
        RegisterLayout("Stage1", stage1.rectTransform);

        TextMeshProUGUI stage2 = CreateText("Stage2", _contentRoot,
            "LOCATION",
            18f, FontStyles.Bold, TextAlignmentOptions.Left,
            new Vector2(495f, 373f), new Vector2(170f, 34f),
            new Color(0.90f, 0.93f, 0.94f, 1f));
        RegisterLayout("Stage2", stage2.rectTransform);

        TextMeshProUGUI stage3 = CreateText("Stage3", _contentRoot,
            "READY",
            18f, FontStyles.Normal, TextAlignmentOptions.Left,
            new Vector2(680f, 373f), new Vector2(145f, 34f),
            new Color(0.44f, 0.52f, 0.54f, 1f));
        RegisterLayout("Stage3", stage3.rectTransform);

        GameObject underline = CreatePanel(
            "Progress",
            _contentRoot,
            new Vector2(540f, 338f),
            new Vector2(250f, 3f),
            new Color(0.68f, 0.77f, 0.78f, 1f));
        underline.GetComponent<Image>().raycastTarget = false;
        RegisterLayout("StageProgress", underline.GetComponent<RectTransform>());
    }

    /// <summary>
    /// Runs from Present, the first render and every finalize pass, because the game can create or
    /// re-enable heading texts after the overlay is built. A text's enabled state is recorded only
    /// the first time it is seen: recording it again after this method disabled it would store
    /// false, and restore would leave the heading hidden.
    /// </summary>
    private void CaptureAndSuppressNativeHeadingTexts()
    {
        if (_screen == null)
        {
            return;
        }

        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            // The overlay's own subtitle also reads "SELECT LOCATION"; without the IsOurChild test
            // it would be hidden too.
            if (text == null ||
                IsOurChild(text.transform) ||
                !IsNativeLocationHeading(text.text?.Trim()))
            {
                continue;
            }

            if (!ContainsCapturedText(text))
            {
                _nativeHeadingTexts.Add(new NativeTextState(text, text.enabled));
            }

            // Disabled on every pass, not only on first capture, since the game may turn it back
            // on.
            text.enabled = false;
        }
    }

    /// <summary>
    /// Matches the trimmed text exactly against the two stock headings, ignoring case: "Select
    /// Location" matches, while "SELECT LOCATION:" does not.
    /// </summary>
    private static bool IsNativeLocationHeading(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.Equals("SELECT LOCATION", StringComparison.OrdinalIgnoreCase) ||
               text.Equals("PVE ZONE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Transform.IsChildOf also returns true for the root itself. Before the overlay exists this
    /// returns false for everything, so early searches treat every text as stock.
    /// </summary>
    private bool IsOurChild(Transform transform)
    {
        return _root != null && transform != null && transform.IsChildOf(_root.transform);
    }

    /// <summary>
    /// Compares references one by one; the list holds only the few headings found.
    /// </summary>
    private bool ContainsCapturedText(TMP_Text text)
    {
        foreach (NativeTextState captured in _nativeHeadingTexts)
        {
            if (captured.Text == text)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gives each captured heading back its original enabled state, skipping texts Unity has
    /// destroyed, then empties the list so the next Present records fresh originals.
    /// </summary>
    private void RestoreNativeHeadingTexts()
    {
        foreach (NativeTextState captured in _nativeHeadingTexts)
        {
            if (captured.Text != null)
            {
                captured.Text.enabled = captured.Enabled;
            }
        }

        _nativeHeadingTexts.Clear();
    }

    /// <summary>
    /// Subscribes a one-shot callback for the next canvas render; the flag stops a second
    /// subscription, which would run the handler twice.
    /// </summary>
    private void ScheduleFirstRenderFinalize()
    {
        if (_firstRenderScheduled)
        {
            return;
        }

        _firstRenderScheduled = true;
        Canvas.willRenderCanvases += OnFirstCanvasRender;
    }

    /// <summary>
    /// Runs once, just before canvases first render, when stock children have been laid out. It
    /// unsubscribes first so the callback never fires again.
    /// </summary>
    private void OnFirstCanvasRender()
    {
        Canvas.willRenderCanvases -= OnFirstCanvasRender;
        _firstRenderScheduled = false;

        // Unity overloads ==, so this is true when the component was destroyed while the static
        // event still held the delegate.
        if (this == null || _screen == null)
        {
            return;
        }

        CaptureAndSuppressNativeHeadingTexts();
        CaptureNativeLayoutTargets();
        ApplySettings();
        // The first render can come before the game's final placement, so the frame window
        // continues from here.
        ScheduleNativeLocationFinalize();
    }

    /// <summary>
    /// Starts a fresh window of up to 120 counted frames. Cancelling first keeps a single
    /// subscription and discards counts left from a previous window.
    /// </summary>
    private void ScheduleNativeLocationFinalize()
    {
        CancelNativeLocationFinalize();
        _nativeLocationFinalizeFramesRemaining = NativeLocationFinalizeMaxFrames;
        _nativeLocationFinalizeStableFrames = 0;
        _nativeLocationFinalizeLastProcessedFrame = -1;

        ScheduleNextNativeLocationFinalizePass();
    }

    /// <summary>
    /// Subscribes the next one-shot pass unless one is already pending or the window has no frames
    /// left.
    /// </summary>
    private void ScheduleNextNativeLocationFinalizePass()
    {
        if (_nativeLocationFinalizeScheduled ||
            _nativeLocationFinalizeFramesRemaining <= 0)
        {
            return;
        }

        _nativeLocationFinalizeScheduled = true;
        Canvas.willRenderCanvases += OnNativeLocationFinalizeCanvasWillRender;
    }

    /// <summary>
    /// One pass of the finalize window; it resubscribes itself until the window ends. It measures
    /// whether the stock layout already matches before reapplying, so a stable frame means the game
    /// left the previous pass's values alone. The window ends after five such frames in a row or
    /// after 120 counted frames, whichever comes first.
    /// </summary>
    private void OnNativeLocationFinalizeCanvasWillRender()
    {
        Canvas.willRenderCanvases -= OnNativeLocationFinalizeCanvasWillRender;
        _nativeLocationFinalizeScheduled = false;

        // A torn-down, hidden or inactive overlay ends the window outright rather than pausing it.
        if (this == null || _screen == null || _root == null || !isActiveAndEnabled || !_root.activeInHierarchy)
        {
            _nativeLocationFinalizeFramesRemaining = 0;
            _nativeLocationFinalizeStableFrames = 0;
            return;
        }

        // A second callback within the same frame is not counted; it only waits for the next
        // render.
        if (_nativeLocationFinalizeLastProcessedFrame == Time.frameCount)
        {
            ScheduleNextNativeLocationFinalizePass();
            return;
        }

        _nativeLocationFinalizeLastProcessedFrame = Time.frameCount;
        _nativeLocationFinalizeFramesRemaining--;

        CaptureAndSuppressNativeHeadingTexts();
        CaptureNativeLayoutTargets();
        // Must be taken before ApplySettings; measured afterwards it would nearly always match.
        bool targetLayoutStable = NativeLocationLayoutMatchesConfiguredSettings();
        ApplySettings();

        EnforceNativeMapArtworkAndPathsSuppressed();
        // Keeps the overlay above stock siblings the game may have just reordered.
        _root.transform.SetAsLastSibling();

        // Example: frames 10 to 14 all match, so the counter reaches 5 at frame 14 and the window
        // ends; a mismatch at frame 12 would reset it and require five more matching frames.
        if (targetLayoutStable)
        {
            _nativeLocationFinalizeStableFrames++;
        }
        else
        {
            _nativeLocationFinalizeStableFrames = 0;
        }

        if (_nativeLocationFinalizeStableFrames >=
            NativeLocationFinalizeStableFramesRequired)
        {
            _nativeLocationFinalizeFramesRemaining = 0;
            return;
        }

        if (_nativeLocationFinalizeFramesRemaining > 0)
        {
            ScheduleNextNativeLocationFinalizePass();
            return;
        }

        // The window ran out. Counting live point roots tells the two cases apart: fewer than
        // twelve means the map controls never all appeared, twelve means they appeared but the
        // layout kept changing.
        int exactLocationControlCount = 0;
        foreach (NativeLocationPointState state in _nativeLocationPoints.Values)
        {
            if (state != null && state.Root != null)
            {
                exactLocationControlCount++;
            }
        }

        if (exactLocationControlCount < KnownLocationLabels.Count)
        {
            PreRaidController.LogLocationUiWarning(
                "Native Location entry/re-entry finalization window ended before all live map controls were available " +
                $"({exactLocationControlCount}/{KnownLocationLabels.Count}). Persisted F12 values remain authoritative and will be applied when the rebuilt controls are captured.");
        }
        else
        {
            PreRaidController.LogLocationUiWarning(
                "Native Location entry/re-entry finalization window ended because EFT continued overwriting map placement. "
                + "The latest persisted F12 layout was re-applied, but the screen did not reach the requested stable-frame threshold.");
        }
    }

    /// <summary>
    /// Removes a pending pass and zeroes all counters, so ScheduleNextNativeLocationFinalizePass
    /// does nothing until ScheduleNativeLocationFinalize opens a new window.
    /// </summary>
    private void CancelNativeLocationFinalize()
    {
        if (_nativeLocationFinalizeScheduled)
        {
            Canvas.willRenderCanvases -= OnNativeLocationFinalizeCanvasWillRender;
            _nativeLocationFinalizeScheduled = false;
        }

        _nativeLocationFinalizeFramesRemaining = 0;
        _nativeLocationFinalizeStableFrames = 0;
        _nativeLocationFinalizeLastProcessedFrame = -1;
    }

    /// <summary>
    /// Reports whether each captured stock target already sits where ApplySettings would put it,
    /// within 0.1 units of position (squared distance 0.01) and 0.01 of scale (squared 0.0001). It
    /// returns false without settings or before any location point is captured, so the window
    /// cannot settle before the map exists. Most targets never captured count as matching; the
    /// replacement NEXT must exist.
    /// </summary>
    private bool NativeLocationLayoutMatchesConfiguredSettings()
    {
        DravanixConfig settings = DravanixPlugin.Instance?.Settings;
        if (settings == null || _nativeLocationPoints.Count == 0)
        {
            return false;
        }

        // The map group is pinned to its recorded base with no offset and unit scale.
        if (_nativeMapCaptured && _nativeMapRect != null)
        {
            Vector2 expectedPosition = _nativeMapBasePosition;
            Vector2 positionDelta = _nativeMapRect.anchoredPosition - expectedPosition;
            Vector3 scaleDelta = _nativeMapRect.localScale - _nativeMapBaseScale;
            if (positionDelta.sqrMagnitude > 0.01f ||
                scaleDelta.sqrMagnitude > 0.0001f)
            {
                return false;
            }
        }

        foreach (KeyValuePair<string, NativeLocationPointState> pair in _nativeLocationPoints)
        {
            string label = pair.Key;
            NativeLocationPointState state = pair.Value;
            if (state.Root == null)
            {
                return false;
            }

            // These defaults must stay the same as in ApplyNativeLocationPointSettings: visible
            // unless the label is TERMINAL, zero offsets, unit scale. If they differed, a point
            // with no entry would never count as stable.
            bool visible = settings.PreRaidLocationPointVisible.TryGetValue(label, out ConfigEntry<bool> visibleEntry)
                ? visibleEntry.Value
                : !label.Equals("TERMINAL", StringComparison.OrdinalIgnoreCase);
            float configuredX = settings.PreRaidLocationPointXOffset.TryGetValue(label, out ConfigEntry<float> xEntry)
                ? xEntry.Value
                : 0f;
            float configuredY = settings.PreRaidLocationPointYOffset.TryGetValue(label, out ConfigEntry<float> yEntry)
                ? yEntry.Value
                : 0f;
            float configuredScale = settings.PreRaidLocationPointScale.TryGetValue(label, out ConfigEntry<float> scaleEntry)
                ? scaleEntry.Value
                : 1f;

            Vector2 expectedPosition = state.BasePosition + new Vector2(configuredX, configuredY);
            Vector3 expectedScale = Vector3.Scale(state.BaseScale, new Vector3(configuredScale, configuredScale, 1f));
            // Example: a TERMINAL point that was active at capture and has no entry is expected
            // inactive; a point inactive at capture is expected inactive whatever its setting.
            bool expectedActive = state.BaseActiveSelf && visible;

            Vector2 positionDelta = state.Root.anchoredPosition - expectedPosition;
            Vector3 scaleDelta = state.Root.localScale - expectedScale;
            if (positionDelta.sqrMagnitude > 0.01f ||
                scaleDelta.sqrMagnitude > 0.0001f ||
                state.Root.gameObject.activeSelf != expectedActive)
            {
                return false;
            }
        }

        // The back control is pinned the same way as the map.
        if (_nativeBackCaptured && _nativeBackRect != null)
        {
            Vector2 expectedPosition = _nativeBackBasePosition;
            Vector2 positionDelta = _nativeBackRect.anchoredPosition - expectedPosition;
            Vector3 scaleDelta = _nativeBackRect.localScale - _nativeBackBaseScale;
            if (positionDelta.sqrMagnitude > 0.01f ||
                scaleDelta.sqrMagnitude > 0.0001f)
            {
                return false;
            }
        }

        // Per-element conditions targets, the footer BACK button and the replacement NEXT; each
        // helper returns true for a target that was not captured, except the NEXT check.
        if (!NativeRectMatchesConfiguredSettings(
                _nativeTimeRect,
                _nativeTimeCaptured,
                _nativeTimeBasePosition,
                _nativeTimeBaseScale,
                settings.PreRaidLocationTimeXOffset.Value,
                settings.PreRaidLocationTimeYOffset.Value,
                settings.PreRaidLocationTimeScale.Value) ||
            !NativeRectMatchesConfiguredSettings(
                _nativeWeatherRect,
                _nativeWeatherCaptured,
                _nativeWeatherBasePosition,
                _nativeWeatherBaseScale,
                settings.PreRaidLocationWeatherXOffset.Value,
                settings.PreRaidLocationWeatherYOffset.Value,
                settings.PreRaidLocationWeatherScale.Value) ||
            !NativeRectMatchesConfiguredSettings(
                _nativeWeatherIconRect,
                _nativeWeatherIconCaptured,
                _nativeWeatherIconBasePosition,
                _nativeWeatherIconBaseScale,
                settings.PreRaidLocationWeatherIconXOffset.Value,
                settings.PreRaidLocationWeatherIconYOffset.Value,
                settings.PreRaidLocationWeatherIconScale.Value) ||
            !NativeRectMatchesConfiguredSettings(
                _nativeLocationInfoRect,
                _nativeLocationInfoCaptured,
                _nativeLocationInfoBasePosition,
                _nativeLocationInfoBaseScale,
                settings.PreRaidLocationInfoXOffset.Value,
                settings.PreRaidLocationInfoYOffset.Value,
                settings.PreRaidLocationInfoScale.Value) ||
            !NativeNavigationButtonMatchesCharacterFooter(
                _nativeBackButtonRect,
                _nativeBackButtonCaptured,
                _nativeBackButtonBaseScale,
                settings.PreRaidLocationBackButtonScale.Value,
                GetCharacterBackFooterPosition(settings)) ||
            !LocationNextButtonMatchesConfiguredState(settings))
        {
            return false;
        }

        // Any re-enabled stock graphic means the game has undone the hiding since the last pass.
        if (!DormantNativeNextVisualsSuppressed())
        {
            return false;
        }

        foreach (NativeGraphicState graphic in _suppressedConditionsGraphics)
        {
            if (graphic.Graphic != null && graphic.Graphic.enabled)
            {
                return false;
            }
        }

        // MAP and READY are kept inactive; finding either active again counts as a mismatch.
        if ((_nativeMapButtonCaptured &&
             _nativeMapButtonObject != null &&
             _nativeMapButtonObject.activeSelf) ||
            (_nativeReadyButtonCaptured &&
             _nativeReadyButtonObject != null &&
             _nativeReadyButtonObject.activeSelf))
        {
            return false;
        }

        foreach (NativeGraphicState graphic in _suppressedMapGraphics)
        {
            if (graphic.Graphic != null && graphic.Graphic.enabled)
            {
                return false;
            }
        }

        foreach (NativeObjectState native in _suppressedMapObjects)
        {
            if (native.GameObject != null && native.GameObject.activeSelf)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Subscribes OnSettingChanged to each layout, model, light and per-location entry, so any
    /// change re-applies. Without settings it returns without setting the flag, letting a later
    /// call try again. UnbindSettings must walk the same list, or a destroyed view would stay
    /// subscribed.
    /// </summary>
    private void BindSettings()
    {
        if (_settingsBound)
        {
            return;
        }

        DravanixConfig settings = DravanixPlugin.Instance?.Settings;
        if (settings == null)
        {
            return;
        }

        BindSetting(settings.PreRaidCharacterUiScale);
        BindSetting(settings.PreRaidCharacterUiXOffset);
        BindSetting(settings.PreRaidCharacterUiYOffset);
        BindSetting(settings.PreRaidCharacterUiEnabled);
        BindSetting(settings.PreRaidBackXOffset);
        BindSetting(settings.PreRaidBackYOffset);
        BindSetting(settings.PreRaidNextXOffset);
        BindSetting(settings.PreRaidNextYOffset);
        BindSetting(settings.PreRaidNextScale);
        BindSetting(settings.PreRaidHeaderXOffset);
        BindSetting(settings.PreRaidHeaderYOffset);
        BindSetting(settings.PreRaidHeaderScale);
        BindSetting(settings.PreRaidHeaderTitleXOffset);
        BindSetting(settings.PreRaidHeaderTitleYOffset);
        BindSetting(settings.PreRaidHeaderTitleScale);
        BindSetting(settings.PreRaidHeaderSubtitleXOffset);
        BindSetting(settings.PreRaidHeaderSubtitleYOffset);
        BindSetting(settings.PreRaidHeaderSubtitleScale);
        BindSetting(settings.PreRaidStageStripXOffset);
        BindSetting(settings.PreRaidStageStripYOffset);
        BindSetting(settings.PreRaidStageStripScale);
        BindSetting(settings.PreRaidStage1XOffset);
        BindSetting(settings.PreRaidStage1YOffset);
        BindSetting(settings.PreRaidStage1Scale);
        BindSetting(settings.PreRaidStage2XOffset);
        BindSetting(settings.PreRaidStage2YOffset);
        BindSetting(settings.PreRaidStage2Scale);
        BindSetting(settings.PreRaidStage3XOffset);
        BindSetting(settings.PreRaidStage3YOffset);
        BindSetting(settings.PreRaidStage3Scale);
        BindSetting(settings.PreRaidStageProgressXOffset);
        BindSetting(settings.PreRaidStageProgressYOffset);
        BindSetting(settings.PreRaidStageProgressScale);
        BindSetting(settings.PreRaidLocationBackXOffset);
        BindSetting(settings.PreRaidLocationBackYOffset);
        BindSetting(settings.PreRaidLocationBackScale);
        BindSetting(settings.PreRaidLocationTimeXOffset);
        BindSetting(settings.PreRaidLocationTimeYOffset);
        BindSetting(settings.PreRaidLocationTimeScale);
        BindSetting(settings.PreRaidLocationWeatherXOffset);
        BindSetting(settings.PreRaidLocationWeatherYOffset);
        BindSetting(settings.PreRaidLocationWeatherScale);
        BindSetting(settings.PreRaidLocationWeatherIconXOffset);
        BindSetting(settings.PreRaidLocationWeatherIconYOffset);
        BindSetting(settings.PreRaidLocationWeatherIconScale);
        BindSetting(settings.PreRaidLocationInfoXOffset);
        BindSetting(settings.PreRaidLocationInfoYOffset);
        BindSetting(settings.PreRaidLocationInfoScale);
        BindSetting(settings.PreRaidLocationBackButtonXOffset);
        BindSetting(settings.PreRaidLocationBackButtonYOffset);
        BindSetting(settings.PreRaidLocationBackButtonScale);
        BindSetting(settings.PreRaidLocationNextButtonXOffset);
        BindSetting(settings.PreRaidLocationNextButtonYOffset);
        BindSetting(settings.PreRaidLocationNextButtonScale);
        BindSetting(settings.PreRaidLocationNextHoverTagXOffset);
        BindSetting(settings.PreRaidLocationNextHoverTagYOffset);
        BindSetting(settings.PreRaidLocationPmcModelXOffset);
        BindSetting(settings.PreRaidLocationPmcModelYOffset);
        BindSetting(settings.PreRaidLocationPmcModelZOffset);
        BindSetting(settings.PreRaidLocationPmcModelPitch);
        BindSetting(settings.PreRaidLocationPmcModelYaw);
        BindSetting(settings.PreRaidLocationPmcModelRoll);
        BindSetting(settings.PreRaidLocationPmcModelScale);
        BindSetting(settings.PreRaidLocationScavModelXOffset);
        BindSetting(settings.PreRaidLocationScavModelYOffset);
        BindSetting(settings.PreRaidLocationScavModelZOffset);
        BindSetting(settings.PreRaidLocationScavModelPitch);
        BindSetting(settings.PreRaidLocationScavModelYaw);
        BindSetting(settings.PreRaidLocationScavModelRoll);
        BindSetting(settings.PreRaidLocationScavModelScale);
        BindSetting(settings.PreRaidPmcLightXOffset);
        BindSetting(settings.PreRaidPmcLightYOffset);
        BindSetting(settings.PreRaidPmcLightZOffset);
        BindSetting(settings.PreRaidPmcLightPitch);
        BindSetting(settings.PreRaidPmcLightYaw);
        BindSetting(settings.PreRaidPmcLightRoll);
        BindSetting(settings.PreRaidPmcLightIntensity);
        BindSetting(settings.PreRaidPmcLightRange);
        BindSetting(settings.PreRaidPmcLightSpotAngle);
        BindSetting(settings.PreRaidScavLightXOffset);
        BindSetting(settings.PreRaidScavLightYOffset);
        BindSetting(settings.PreRaidScavLightZOffset);
        BindSetting(settings.PreRaidScavLightPitch);
        BindSetting(settings.PreRaidScavLightYaw);
        BindSetting(settings.PreRaidScavLightRoll);
        BindSetting(settings.PreRaidScavLightIntensity);
        BindSetting(settings.PreRaidScavLightRange);
        BindSetting(settings.PreRaidScavLightSpotAngle);
        // Only entries already in the per-location dictionaries at this moment are subscribed.
        foreach (ConfigEntry<bool> entry in settings.PreRaidLocationPointVisible.Values)
        {
            BindSetting(entry);
        }

        foreach (ConfigEntry<float> entry in settings.PreRaidLocationPointXOffset.Values)
        {
            BindSetting(entry);
        }

        foreach (ConfigEntry<float> entry in settings.PreRaidLocationPointYOffset.Values)
        {
            BindSetting(entry);
        }

        foreach (ConfigEntry<float> entry in settings.PreRaidLocationPointScale.Values)
        {
            BindSetting(entry);
        }

        _settingsBound = true;
    }

    /// <summary>
    /// Mirror of BindSettings, run from OnDestroy. If the plugin or its settings are gone there is
    /// nothing to unsubscribe from, and only the flag is cleared.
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
            UnbindSetting(settings.PreRaidCharacterUiScale);
            UnbindSetting(settings.PreRaidCharacterUiXOffset);
            UnbindSetting(settings.PreRaidCharacterUiYOffset);
            UnbindSetting(settings.PreRaidCharacterUiEnabled);
            UnbindSetting(settings.PreRaidBackXOffset);
            UnbindSetting(settings.PreRaidBackYOffset);
            UnbindSetting(settings.PreRaidNextXOffset);
            UnbindSetting(settings.PreRaidNextYOffset);
            UnbindSetting(settings.PreRaidNextScale);
            UnbindSetting(settings.PreRaidHeaderXOffset);
            UnbindSetting(settings.PreRaidHeaderYOffset);
            UnbindSetting(settings.PreRaidHeaderScale);
            UnbindSetting(settings.PreRaidHeaderTitleXOffset);
            UnbindSetting(settings.PreRaidHeaderTitleYOffset);
            UnbindSetting(settings.PreRaidHeaderTitleScale);
            UnbindSetting(settings.PreRaidHeaderSubtitleXOffset);
            UnbindSetting(settings.PreRaidHeaderSubtitleYOffset);
            UnbindSetting(settings.PreRaidHeaderSubtitleScale);
            UnbindSetting(settings.PreRaidStageStripXOffset);
            UnbindSetting(settings.PreRaidStageStripYOffset);
            UnbindSetting(settings.PreRaidStageStripScale);
            UnbindSetting(settings.PreRaidStage1XOffset);
            UnbindSetting(settings.PreRaidStage1YOffset);
            UnbindSetting(settings.PreRaidStage1Scale);
            UnbindSetting(settings.PreRaidStage2XOffset);
            UnbindSetting(settings.PreRaidStage2YOffset);
            UnbindSetting(settings.PreRaidStage2Scale);
            UnbindSetting(settings.PreRaidStage3XOffset);
            UnbindSetting(settings.PreRaidStage3YOffset);
            UnbindSetting(settings.PreRaidStage3Scale);
            UnbindSetting(settings.PreRaidStageProgressXOffset);
            UnbindSetting(settings.PreRaidStageProgressYOffset);
            UnbindSetting(settings.PreRaidStageProgressScale);
            UnbindSetting(settings.PreRaidLocationBackXOffset);
            UnbindSetting(settings.PreRaidLocationBackYOffset);
            UnbindSetting(settings.PreRaidLocationBackScale);
            UnbindSetting(settings.PreRaidLocationTimeXOffset);
            UnbindSetting(settings.PreRaidLocationTimeYOffset);
            UnbindSetting(settings.PreRaidLocationTimeScale);
            UnbindSetting(settings.PreRaidLocationWeatherXOffset);
            UnbindSetting(settings.PreRaidLocationWeatherYOffset);
            UnbindSetting(settings.PreRaidLocationWeatherScale);
            UnbindSetting(settings.PreRaidLocationWeatherIconXOffset);
            UnbindSetting(settings.PreRaidLocationWeatherIconYOffset);
            UnbindSetting(settings.PreRaidLocationWeatherIconScale);
            UnbindSetting(settings.PreRaidLocationInfoXOffset);
            UnbindSetting(settings.PreRaidLocationInfoYOffset);
            UnbindSetting(settings.PreRaidLocationInfoScale);
            UnbindSetting(settings.PreRaidLocationBackButtonXOffset);
            UnbindSetting(settings.PreRaidLocationBackButtonYOffset);
            UnbindSetting(settings.PreRaidLocationBackButtonScale);
            UnbindSetting(settings.PreRaidLocationNextButtonXOffset);
            UnbindSetting(settings.PreRaidLocationNextButtonYOffset);
            UnbindSetting(settings.PreRaidLocationNextButtonScale);
            UnbindSetting(settings.PreRaidLocationNextHoverTagXOffset);
            UnbindSetting(settings.PreRaidLocationNextHoverTagYOffset);
            UnbindSetting(settings.PreRaidLocationPmcModelXOffset);
            UnbindSetting(settings.PreRaidLocationPmcModelYOffset);
            UnbindSetting(settings.PreRaidLocationPmcModelZOffset);
            UnbindSetting(settings.PreRaidLocationPmcModelPitch);
            UnbindSetting(settings.PreRaidLocationPmcModelYaw);
            UnbindSetting(settings.PreRaidLocationPmcModelRoll);
            UnbindSetting(settings.PreRaidLocationPmcModelScale);
            UnbindSetting(settings.PreRaidLocationScavModelXOffset);
            UnbindSetting(settings.PreRaidLocationScavModelYOffset);
            UnbindSetting(settings.PreRaidLocationScavModelZOffset);
            UnbindSetting(settings.PreRaidLocationScavModelPitch);
            UnbindSetting(settings.PreRaidLocationScavModelYaw);
            UnbindSetting(settings.PreRaidLocationScavModelRoll);
            UnbindSetting(settings.PreRaidLocationScavModelScale);
            UnbindSetting(settings.PreRaidPmcLightXOffset);
            UnbindSetting(settings.PreRaidPmcLightYOffset);
            UnbindSetting(settings.PreRaidPmcLightZOffset);
            UnbindSetting(settings.PreRaidPmcLightPitch);
            UnbindSetting(settings.PreRaidPmcLightYaw);
            UnbindSetting(settings.PreRaidPmcLightRoll);
            UnbindSetting(settings.PreRaidPmcLightIntensity);
            UnbindSetting(settings.PreRaidPmcLightRange);
            UnbindSetting(settings.PreRaidPmcLightSpotAngle);
            UnbindSetting(settings.PreRaidScavLightXOffset);
            UnbindSetting(settings.PreRaidScavLightYOffset);
            UnbindSetting(settings.PreRaidScavLightZOffset);
            UnbindSetting(settings.PreRaidScavLightPitch);
            UnbindSetting(settings.PreRaidScavLightYaw);
            UnbindSetting(settings.PreRaidScavLightRoll);
            UnbindSetting(settings.PreRaidScavLightIntensity);
            UnbindSetting(settings.PreRaidScavLightRange);
            UnbindSetting(settings.PreRaidScavLightSpotAngle);
            foreach (ConfigEntry<bool> entry in settings.PreRaidLocationPointVisible.Values)
            {
                UnbindSetting(entry);
            }

            foreach (ConfigEntry<float> entry in settings.PreRaidLocationPointXOffset.Values)
            {
                UnbindSetting(entry);
            }

            foreach (ConfigEntry<float> entry in settings.PreRaidLocationPointYOffset.Values)
            {
                UnbindSetting(entry);
            }

            foreach (ConfigEntry<float> entry in settings.PreRaidLocationPointScale.Values)
            {
                UnbindSetting(entry);
            }
        }

        _settingsBound = false;
    }

    /// <summary>
    /// Generic so one helper covers bool and float entries; a null entry is skipped.
    /// </summary>
    private void BindSetting<T>(ConfigEntry<T> entry)
    {
        if (entry != null)
        {
            entry.SettingChanged += OnSettingChanged;
        }
    }

    /// <summary>
    /// Removes the handler added by BindSetting; a null entry is skipped.
    /// </summary>
    private void UnbindSetting<T>(ConfigEntry<T> entry)
    {
        if (entry != null)
        {
            entry.SettingChanged -= OnSettingChanged;
        }
    }

    private void OnSettingChanged(object sender, EventArgs e)
    {
        // Turning the feature off tears the overlay down and restores the stock screen once. The
        // view stays on the screen and bound, so turning it on again presents the overlay anew;
        // while it is off, Present declines and the stock screen is left to the game.
        if (DravanixPlugin.Instance?.Settings?.PreRaidCharacterUiEnabled?.Value == false && _root != null)
        {
            // Called directly to cancel the frame callbacks and detach the preview; the component
            // itself stays enabled.
            OnDisable();
            // Restores stock placement, hidden decorations, MAP and READY and removes the
            // replacement NEXT; the captured point list is emptied, so the next Present captures
            // the points again.
            RestoreNativeLayoutTargets();
            RestoreNativeHeadingTexts();
            Destroy(_root);
            _root = null;
            return;
        }

        if (_root == null)
        {
            // The feature was turned back on, or the first Present was skipped; build the overlay
            // now.
            Present();
            return;
        }

        // Otherwise every value is re-applied from its base, so the change shows without
        // rebuilding.
        ApplySettings();
    }

    /// <summary>
    /// Attaches the lease's display to the model layer once per enable, and only after the lease
    /// reports it is prepared; until then this returns and later calls retry.
    /// </summary>
    private void EnsureSelectedModelPreviewAttached()
    {
        if (_modelLayer == null || !PreRaidLocationModelPreviewLease.IsPrepared)
        {
            return;
        }

        // Attach the prepared preview display once the native Location screen exists.
        if (_selectedModelDisplay == null)
        {
            _selectedModelDisplay = PreRaidLocationModelPreviewLease.AttachDisplay(_modelLayer);
        }
    }

    /// <summary>
    /// Applies the lease's light settings and then the side's locked transform; returns without
    /// settings or before the lease is prepared.
    /// </summary>
    private static void ApplySelectedLocationModelSettings(DravanixConfig settings)
    {
        if (settings == null || !PreRaidLocationModelPreviewLease.IsPrepared)
        {
            return;
        }

        PreRaidLocationModelPreviewLease.ApplyLightSettings();

        // The selected-location models ignore the configurable model offsets and
        // always use the fixed transform for the current side.
        LockedLocationModelTransform locked = string.Equals(
            PreRaidLocationModelPreviewLease.Side,
            "Scav",
            StringComparison.OrdinalIgnoreCase)
            ? LockedLocationScavModelTransform
            : LockedLocationPmcModelTransform;

        PreRaidLocationModelPreviewLease.ApplyTransform(
            locked.X,
            locked.Y,
            locked.Z,
            locked.Pitch,
            locked.Yaw,
            locked.Roll,
            locked.Scale);
    }

    /// <summary>
    /// Central apply, called from Present, the frame callbacks and setting changes. Every value is
    /// computed from a recorded base plus the current setting, so calling it every frame does not
    /// drift. Example: the header title starts at (-430, 385); with title offsets 10 and -5 it is
    /// set to (-420, 380) on each call, never further.
    /// </summary>
    private void ApplySettings()
    {
        DravanixConfig settings = DravanixPlugin.Instance?.Settings;
        if (_contentRoot == null || settings == null)
        {
            return;
        }

        // X and Y share the UI scale; Z stays at 1.
        _contentRoot.localScale = new Vector3(
            settings.PreRaidCharacterUiScale.Value,
            settings.PreRaidCharacterUiScale.Value,
            1f);
        // The content offset is absolute because its base position is the screen centre, (0, 0).
        _contentRoot.anchoredPosition = new Vector2(
            settings.PreRaidCharacterUiXOffset.Value,
            settings.PreRaidCharacterUiYOffset.Value);

        ApplySelectedLocationModelSettings(settings);

        ApplyLayoutOffset("HeaderPlate",
            settings.PreRaidHeaderXOffset.Value,
            settings.PreRaidHeaderYOffset.Value);
        ApplyLayoutOffset("HeaderTitle",
            settings.PreRaidHeaderTitleXOffset.Value,
            settings.PreRaidHeaderTitleYOffset.Value);
        ApplyLayoutOffset("HeaderSubtitle",
            settings.PreRaidHeaderSubtitleXOffset.Value,
            settings.PreRaidHeaderSubtitleYOffset.Value);
        // Scale and position are separate properties, both taken from the registered bases, so
        // their order does not matter.
        ApplyLayoutScale("HeaderPlate", settings.PreRaidHeaderScale.Value);
        ApplyLayoutScale("HeaderTitle", settings.PreRaidHeaderTitleScale.Value);
        ApplyLayoutScale("HeaderSubtitle", settings.PreRaidHeaderSubtitleScale.Value);

        // Runs after the subtitle offset, so the subtitle's X always follows the plate's and only
        // its Y offset takes visible effect.
        CenterLocationSubtitleUnderHeader();

        // Targets may appear only after the game finishes building; already captured targets are
        // skipped, so repeating this is cheap.
        CaptureNativeLayoutTargets();
        SuppressNativeMapArtworkAndPaths();
        // Map group and back control are pinned to their bases with zero offset and unit scale.
        ApplyNativeRectTransform(_nativeMapRect, _nativeMapCaptured,
            _nativeMapBasePosition, _nativeMapBaseScale, 0f, 0f, 1f);
        ApplyNativeLocationPointSettings(settings);
        ApplyNativeRectTransform(_nativeBackRect, _nativeBackCaptured,
            _nativeBackBasePosition, _nativeBackBaseScale, 0f, 0f, 1f);
        ApplyNativeRectTransform(_nativeTimeRect, _nativeTimeCaptured,
            _nativeTimeBasePosition, _nativeTimeBaseScale,
            settings.PreRaidLocationTimeXOffset.Value,
            settings.PreRaidLocationTimeYOffset.Value,
            settings.PreRaidLocationTimeScale.Value);
        ApplyNativeRectTransform(_nativeWeatherRect, _nativeWeatherCaptured,
            _nativeWeatherBasePosition, _nativeWeatherBaseScale,
            settings.PreRaidLocationWeatherXOffset.Value,
            settings.PreRaidLocationWeatherYOffset.Value,
            settings.PreRaidLocationWeatherScale.Value);
        ApplyNativeRectTransform(_nativeWeatherIconRect, _nativeWeatherIconCaptured,
            _nativeWeatherIconBasePosition, _nativeWeatherIconBaseScale,
            settings.PreRaidLocationWeatherIconXOffset.Value,
            settings.PreRaidLocationWeatherIconYOffset.Value,
            settings.PreRaidLocationWeatherIconScale.Value);
        ApplyNativeRectTransform(_nativeLocationInfoRect, _nativeLocationInfoCaptured,
            _nativeLocationInfoBasePosition, _nativeLocationInfoBaseScale,
            settings.PreRaidLocationInfoXOffset.Value,
            settings.PreRaidLocationInfoYOffset.Value,
            settings.PreRaidLocationInfoScale.Value);
        // The BACK button is freed from its layout group before moving, otherwise the group would
        // put it back at its next rebuild.
        EnsureNativeNavigationButtonsLocked();
        ApplyNativeNavigationButtonCharacterFooterPosition(_nativeBackButtonRect, _nativeBackButtonCaptured,
            _nativeBackButtonBaseScale,
            settings.PreRaidLocationBackButtonScale.Value,
            GetCharacterBackFooterPosition(settings));
        // The stock next button keeps its object active for its callback and state, but its
        // graphics are hidden; the replacement is then created if needed and synced to it.
        SuppressDormantNativeNextButton();
        EnsureLocationNextButton();
        SyncLocationNextButton(settings);
        EnforceNativeConditionsBannerSuppressed();
        EnforceRemovedNativeButtons();
    }

    /// <summary>
    /// Locks the stock BACK button once per capture; the lock resets to default when its rect dies,
    /// so a rebuilt button is locked again.
    /// </summary>
    private void EnsureNativeNavigationButtonsLocked()
    {
        if (_root == null)
        {
            return;
        }

        if (!_nativeBackButtonLock.Locked &&
            _nativeBackButtonCaptured &&
            _nativeBackButtonRect != null)
        {
            _nativeBackButtonLock = NativeNavigationLockState.Lock(
                _nativeBackButtonRect,
                _root.transform);
        }
    }

    /// <summary>
    /// Hides the stock next button's graphics while leaving its object and callbacks alive. The
    /// graphics and their original states are captured once, while the list is empty, and disabled
    /// on every call because the game may re-enable them. Disabled graphics also leave Unity's
    /// raycast registry, so the hidden button no longer receives pointer clicks.
    /// </summary>
    private void SuppressDormantNativeNextButton()
    {
        if (!_nativeNextButtonCaptured || _nativeNextButtonRect == null)
        {
            return;
        }

        if (_suppressedNativeNextGraphics.Count == 0)
        {
            foreach (Graphic graphic in _nativeNextButtonRect.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic != null)
                {
                    _suppressedNativeNextGraphics.Add(
                        new NativeGraphicState(graphic, graphic.enabled));
                }
            }
        }

        foreach (NativeGraphicState captured in _suppressedNativeNextGraphics)
        {
            if (captured.Graphic != null)
            {
                captured.Graphic.enabled = false;
            }
        }
    }

    /// <summary>
    /// True when there is no stock next button to hide. When there is one, it is false until the
    /// graphics have been captured, and stays false while any of them is enabled.
    /// </summary>
    private bool DormantNativeNextVisualsSuppressed()
    {
        if (!_nativeNextButtonCaptured || _nativeNextButtonRect == null)
        {
            return true;
        }

        if (_suppressedNativeNextGraphics.Count == 0)
        {
            return false;
        }

        foreach (NativeGraphicState state in _suppressedNativeNextGraphics)
        {
            if (state.Graphic != null && state.Graphic.enabled)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the replacement NEXT once under the content root. It resolves the stock click target
    /// first, gives the button an invisible raycast Image as its hit area, routes onClick to
    /// InvokeNativeLocationNextFromProxy, adds the NEXT label, and adds a hover feedback component
    /// fed with the stock BACK button's image.
    /// </summary>
    private void EnsureLocationNextButton()
    {
        if (_contentRoot == null || _locationNextButton != null)
        {
            return;
        }

        ResolveNativeNextClickTarget();

        GameObject go = CreateRectObject("LocationNextButton", _contentRoot);

        _locationNextButtonRect = go.GetComponent<RectTransform>();

        _locationNextButtonRect.anchorMin = new Vector2(0.5f, 0.5f);
        _locationNextButtonRect.anchorMax = new Vector2(0.5f, 0.5f);
        _locationNextButtonRect.pivot = new Vector2(0.5f, 0.5f);
        // 210x54 hit area, reapplied on each sync.
        _locationNextButtonRect.sizeDelta = new Vector2(210f, 54f);

        _locationNextButtonRect.localScale = Vector3.one;
        _locationNextButtonRect.localRotation = Quaternion.identity;

        // Required so Unity can raycast this button.
        Image image = go.AddComponent<Image>();
        // Fully transparent so only the label shows; raycasting depends on raycastTarget, not on
        // alpha.
        image.color = new Color(0f, 0f, 0f, 0f);
        image.raycastTarget = true;

        _locationNextButton = go.AddComponent<Button>();
        _locationNextButton.targetGraphic = image;
        // No transition, so the Button does not tint the invisible image; hover feedback comes
        // from PreRaidNavigationHoverFeedback.
        _locationNextButton.transition = Selectable.Transition.None;
        _locationNextButton.interactable = true;

        _locationNextButton.onClick.AddListener(
            InvokeNativeLocationNextFromProxy);

        // This is the visible NEXT label, not a fake background plate.
        _locationNextButtonLabel = CreateText(
            "LocationNextButtonLabel",
            go.transform,
            "NEXT",
            26f,
            FontStyles.Normal,
            TextAlignmentOptions.Center,
            Vector2.zero,
            new Vector2(210f, 54f),
            new Color(0.82f, 0.84f, 0.82f, 1f));
        _locationNextButtonLabel.enableWordWrapping = false;

        // May be null when the stock BACK button is not captured or has no image with a sprite.
        Image hoverPlate = ResolveNativeNavigationHoverImage(_nativeBackButtonRect);
        PreRaidNavigationHoverFeedback feedback =
            go.AddComponent<PreRaidNavigationHoverFeedback>();
        feedback.Initialize(_locationNextButton, image, _locationNextButtonLabel, hoverPlate);
    }

    /// <summary>
    /// Keeps the replacement NEXT at the footer position in content space with the configured
    /// scale, last among its siblings, interactable only when the stock next is, and shown only
    /// while location selection is presented. Example: zero offsets and scale 1.1 place it at (675,
    /// -414) with scale (1.1, 1.1, 1).
    /// </summary>
    private void SyncLocationNextButton(DravanixConfig settings)
    {
        if (_locationNextButton == null ||
            _locationNextButtonRect == null ||
            settings == null)
        {
            return;
        }

        _locationNextButtonRect.anchoredPosition =
            GetCharacterNextFooterPosition(settings);

        _locationNextButtonRect.sizeDelta = new Vector2(210f, 54f);

        float scale = settings.PreRaidNextScale.Value;

        _locationNextButtonRect.localScale = new Vector3(
            scale,
            scale,
            1f);

        _locationNextButtonRect.localRotation = Quaternion.identity;
        _locationNextButtonRect.SetAsLastSibling();

        ResolveNativeNextClickTarget();

        // With no resolved stock target this is false, so the replacement can be shown but not
        // clicked.
        bool nativeNextInteractable =
            _nativeNextDefaultButton != null
                ? _nativeNextDefaultButton.Interactable
                : _nativeNextUnityButton != null &&
                  _nativeNextUnityButton.interactable;

        bool nativeLocationSelectionIsPresented =
            NativeLocationSelectionIsPresented();

        _locationNextButton.interactable =
            nativeLocationSelectionIsPresented &&
            nativeNextInteractable;

        // Hide our replacement when EFT is on Character/Loadout or Ready.
        _locationNextButton.gameObject.SetActive(
            nativeLocationSelectionIsPresented);
    }

    /// <summary>
    /// Judges from the live screen whether the location step is showing: the screen must be active
    /// in the hierarchy, and the stock location info or time must show a visible graphic, or the
    /// stock next object must be active.
    /// </summary>
    private bool NativeLocationSelectionIsPresented()
    {
        // Use the live Location-screen presentation as the authority.
        if (_screen == null ||
            !_screen.gameObject.activeInHierarchy)
        {
            return false;
        }

        return
            NativeRectHasVisiblePresentation(_nativeLocationInfoRect) ||
            NativeRectHasVisiblePresentation(_nativeTimeRect) ||
            (_nativeNextButtonRect != null &&
             _nativeNextButtonRect.gameObject.activeSelf);
    }

    /// <summary>
    /// True when any enabled, active Graphic under the rect has both colour alpha and
    /// CanvasRenderer alpha above 0.01. Example: a label whose colour alpha is 0.005 does not
    /// count, nor does one whose renderer alpha was faded to 0.
    /// </summary>
    private static bool NativeRectHasVisiblePresentation(RectTransform rect)
    {
        if (rect == null || !rect.gameObject.activeInHierarchy)
        {
            return false;
        }

        Graphic[] graphics =
            rect.GetComponentsInChildren<Graphic>(true);

        foreach (Graphic graphic in graphics)
        {
            if (graphic == null ||
                !graphic.enabled ||
                !graphic.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (graphic.color.a <= 0.01f)
            {
                continue;
            }

            if (graphic.canvasRenderer != null &&
                graphic.canvasRenderer.GetAlpha() <= 0.01f)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Stability check for the replacement NEXT, using the same position and scale tolerances plus
    /// its shown state matching NativeLocationSelectionIsPresented. It is false until the button
    /// exists, so the window cannot settle before ApplySettings has created it.
    /// </summary>
    private bool LocationNextButtonMatchesConfiguredState(DravanixConfig settings)
    {
        if (_locationNextButtonRect == null ||
            _locationNextButton == null ||
            settings == null)
        {
            return false;
        }

        Vector2 expectedPos = GetCharacterNextFooterPosition(settings);

        Vector2 posDelta =
            _locationNextButtonRect.anchoredPosition - expectedPos;

        float expectedScale = settings.PreRaidNextScale.Value;

        Vector3 expectedScaleVector = new Vector3(
            expectedScale,
            expectedScale,
            1f);

        Vector3 scaleDelta =
            _locationNextButtonRect.localScale - expectedScaleVector;

        bool activeMatches =
            _locationNextButton.gameObject.activeSelf ==
            NativeLocationSelectionIsPresented();

        return
            activeMatches &&
            posDelta.sqrMagnitude <= 0.01f &&
            scaleDelta.sqrMagnitude <= 0.0001f;
    }

    /// <summary>
    /// Attaches a relay to a location point so a click on it schedules a navigation refresh after
    /// the game handles the click. Unity's event system delivers a click to every
    /// IPointerClickHandler on the first GameObject up the hierarchy that has one, so putting the
    /// relay on the same object as the stock handler makes both run. The relay is excluded from the
    /// search so repeated calls find the stock handler, and Initialize rebinds it to this view each
    /// time.
    /// </summary>
    private void EnsureLocationPointSelectionRefreshRelay(RectTransform pointRoot)
    {
        if (pointRoot == null)
        {
            return;
        }

        GameObject target = null;

        // Prefer an actual native pointer-click object, not a wrapper/root.
        foreach (Component component in pointRoot.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
            {
                continue;
            }

            if (component is IPointerClickHandler &&
                !(component is LocationSelectionRefreshRelay))
            {
                target = component.gameObject;
                break;
            }
        }

        // With no stock click handler the relay goes on the point root.
        if (target == null)
        {
            target = pointRoot.gameObject;
        }

        LocationSelectionRefreshRelay relay =
            target.GetComponent<LocationSelectionRefreshRelay>();

        if (relay == null)
        {
            relay = target.AddComponent<LocationSelectionRefreshRelay>();
        }

        relay.Initialize(this);
    }

    /// <summary>
    /// One-shot refresh before the next canvas render; the flag keeps several clicks in one frame
    /// from subscribing twice.
    /// </summary>
    private void ScheduleLocationSelectionNavigationRefresh()
    {
        if (_locationSelectionRefreshScheduled)
        {
            return;
        }

        _locationSelectionRefreshScheduled = true;
        Canvas.willRenderCanvases += OnLocationSelectionNavigationCanvasWillRender;
    }

    /// <summary>
    /// Reasserts only the navigation pieces after a location click; the full layout is left to the
    /// finalize window and setting changes.
    /// </summary>
    private void OnLocationSelectionNavigationCanvasWillRender()
    {
        Canvas.willRenderCanvases -= OnLocationSelectionNavigationCanvasWillRender;
        _locationSelectionRefreshScheduled = false;

        if (this == null || _screen == null || _root == null || !isActiveAndEnabled || !_root.activeInHierarchy)
        {
            return;
        }

        DravanixConfig settings = DravanixPlugin.Instance?.Settings;
        if (settings == null)
        {
            return;
        }

        // Let EFT finish its click logic, then reassert Back, our replacement
        // Next, and the dormant-button suppression.
        CaptureNativeLayoutTargets();
        EnsureNativeNavigationButtonsLocked();
        ApplyNativeNavigationButtonCharacterFooterPosition(
            _nativeBackButtonRect,
            _nativeBackButtonCaptured,
            _nativeBackButtonBaseScale,
            settings.PreRaidLocationBackButtonScale.Value,
            GetCharacterBackFooterPosition(settings));

        SuppressDormantNativeNextButton();
        EnsureLocationNextButton();
        SyncLocationNextButton(settings);

        // Keeps the overlay on top if the click reordered stock siblings.
        _root.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Removes a pending refresh; does nothing when none is pending.
    /// </summary>
    private void CancelLocationSelectionNavigationRefresh()
    {
        if (!_locationSelectionRefreshScheduled)
        {
            return;
        }

        Canvas.willRenderCanvases -= OnLocationSelectionNavigationCanvasWillRender;
        _locationSelectionRefreshScheduled = false;
    }

    private void EnsureNativeNextHitProxy()
    {
        if (_contentRoot == null || !_nativeNextButtonCaptured || _nativeNextButtonRect == null)
        {
            return;
        }

        ResolveNativeNextClickTarget();

        if (_nativeNextHitProxy != null && _nativeNextHitProxyRect != null)
        {
            return;
        }

        GameObject go = CreateRectObject("NativeNextHitProxy", _contentRoot);
        _nativeNextHitProxyRect = go.GetComponent<RectTransform>();
        _nativeNextHitProxyRect.anchorMin = new Vector2(0.5f, 0.5f);
        _nativeNextHitProxyRect.anchorMax = new Vector2(0.5f, 0.5f);
        _nativeNextHitProxyRect.pivot = new Vector2(0.5f, 0.5f);
        _nativeNextHitProxyRect.sizeDelta = new Vector2(240f, 76f);
        _nativeNextHitProxyRect.localScale = Vector3.one;
        _nativeNextHitProxyRect.localRotation = Quaternion.identity;
        _nativeNextHitProxyRect.SetAsLastSibling();

        Image image = go.AddComponent<Image>();
        image.color = new Color(0f, 0f, 0f, 0.001f);
        image.raycastTarget = true;

        CanvasGroup group = go.AddComponent<CanvasGroup>();
        group.alpha = 1f;
        group.interactable = true;
        group.blocksRaycasts = true;
        group.ignoreParentGroups = true;

        _nativeNextHitProxy = go.AddComponent<Button>();
        _nativeNextHitProxy.targetGraphic = image;
        _nativeNextHitProxy.transition = Selectable.Transition.None;
        _nativeNextHitProxy.interactable = true;

        _nativeNextHitProxy.onClick.AddListener(
            InvokeNativeLocationNextFromProxy);

        _nativeNextHoverPlate = EnsureNativeNextHoverPlate();

        _nativeNextHoverForwarder =
            go.AddComponent<NativeNextHoverForwarder>();

        _nativeNextHoverForwarder.Initialize(
            _nativeNextDefaultButton,
            _nativeNextUnityButton,
            _nativeNextHoverPlate);
    }

    private Image EnsureNativeNextHoverPlate()
    {
        if (_nativeNextButtonRect == null)
        {
            return null;
        }

        if (_nativeNextHoverPlate != null)
        {
            return _nativeNextHoverPlate;
        }

        Image source = ResolveNativeNavigationHoverImage(_nativeBackButtonRect)
                       ?? ResolveNativeNavigationHoverImage(_nativeNextButtonRect);
        if (source == null || source.sprite == null)
        {
            PreRaidController.LogLocationUiWarning(
                "buildfix21 could not resolve a stock EFT navigation Image for the cream NEXT " +
                "hover tag; click/text/sound remain functional and the tag fails open.");
            return null;
        }

        GameObject plateObject = CreateRectObject("DravanixNativeNextHoverPlate", _nativeNextButtonRect);
        RectTransform plateRect = plateObject.GetComponent<RectTransform>();
        plateRect.anchorMin = new Vector2(0.5f, 0.5f);
        plateRect.anchorMax = new Vector2(0.5f, 0.5f);
        plateRect.pivot = new Vector2(0.5f, 0.5f);
        plateRect.anchoredPosition = Vector2.zero;
        plateRect.sizeDelta = new Vector2(210f, 54f);
        plateRect.localScale = Vector3.one;
        plateRect.localRotation = Quaternion.identity;

        Image plateImage = plateObject.AddComponent<Image>();
        plateImage.sprite = source.sprite;
        plateImage.type = source.type;
        plateImage.preserveAspect = source.preserveAspect;
        plateImage.fillCenter = source.fillCenter;
        plateImage.fillMethod = source.fillMethod;
        plateImage.fillOrigin = source.fillOrigin;
        plateImage.fillClockwise = source.fillClockwise;
        plateImage.fillAmount = source.fillAmount;
        plateImage.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        plateImage.material = source.material;
        plateImage.maskable = source.maskable;
        plateImage.raycastTarget = false;
        plateImage.color = new Color(1f, 1f, 1f, 0f);

        // Put the replacement behind NEXT's existing label while keeping it above
        // the native plate child.
        PlaceNativeNextHoverPlateBehindLabel(plateRect);

        _nativeNextHoverPlate = plateImage;
        _nativeNextHoverPlateOwned = true;
        _nativeNextHoverPlateBasePosition = Vector2.zero;
        _nativeNextHoverPlateBaseCaptured = true;
        return plateImage;
    }

    private void PlaceNativeNextHoverPlateBehindLabel(RectTransform plateRect)
    {
        if (plateRect == null || _nativeNextButtonRect == null)
        {
            return;
        }

        // Move the plate to the end, then move NEXT's label branch above it.
        plateRect.SetAsLastSibling();

        TMP_Text nextText = _nativeNextButtonRect.GetComponentInChildren<TMP_Text>(true);
        if (nextText == null)
        {
            return;
        }

        Transform nextLabelTransform = nextText.transform;
        while (nextLabelTransform.parent != null && nextLabelTransform.parent != _nativeNextButtonRect)
        {
            nextLabelTransform = nextLabelTransform.parent;
        }

        if (nextLabelTransform.parent == _nativeNextButtonRect)
        {
            nextLabelTransform.SetAsLastSibling();
        }
    }

    private void ApplyNativeNextHoverTagSettings(DravanixConfig settings)
    {
        if (_nativeNextHoverPlate == null || !_nativeNextHoverPlateBaseCaptured || settings == null)
        {
            return;
        }

        _nativeNextHoverPlate.rectTransform.anchoredPosition =
            _nativeNextHoverPlateBasePosition +
            new Vector2(
                settings.PreRaidLocationNextHoverTagXOffset.Value,
                settings.PreRaidLocationNextHoverTagYOffset.Value);
    }

    /// <summary>
    /// Picks the image a stock navigation button uses as its plate. Images without a sprite are
    /// ignored; one named "View" wins at once, otherwise the first named "Background", otherwise
    /// the first with a sprite. Example: children Icon, Background and View, all with sprites, give
    /// View; without View they give Background. A null button gives null.
    /// </summary>
    private static Image ResolveNativeNavigationHoverImage(Component nativeButton)
    {
        if (nativeButton == null)
        {
            return null;
        }

        Image viewImage = null;
        Image firstImage = null;

        foreach (Image image in nativeButton.GetComponentsInChildren<Image>(true))
        {
            if (image == null || image.sprite == null)
            {
                continue;
            }

            if (firstImage == null)
            {
                firstImage = image;
            }

            if (string.Equals(image.gameObject.name, "View", StringComparison.OrdinalIgnoreCase))
            {
                return image;
            }

            if (viewImage == null &&
                string.Equals(image.gameObject.name, "Background", StringComparison.OrdinalIgnoreCase))
            {
                viewImage = image;
            }
        }

        return viewImage ?? firstImage;
    }

    /// <summary>
    /// Finds the stock object whose click moves on from location selection, and caches it so later
    /// calls return at once. It tries the screen's "_nextButton" field through reflection, then the
    /// captured stock next rect, then the nearest Selectable above a text reading "NEXT",
    /// preferring DefaultUIButton over a Unity Button at each step. A warning is logged while
    /// nothing is found.
    /// </summary>
    private void ResolveNativeNextClickTarget()
    {
        if (_nativeNextDefaultButton != null || _nativeNextUnityButton != null)
        {
            return;
        }

        if (_screen == null)
        {
            return;
        }

        Component nextField = ResolveExactFieldComponent(_screen, "_nextButton");
        // The field can hold the button itself, a plain Unity Button, or another component that
        // carries one on itself or its children.
        if (nextField is DefaultUIButton defaultButton)
        {
            _nativeNextDefaultButton = defaultButton;
        }
        else if (nextField is Button unityButton)
        {
            _nativeNextUnityButton = unityButton;
        }
        else if (nextField != null)
        {
            // The field may hold a wrapper; look for the button on it or its children.
            _nativeNextDefaultButton = nextField.GetComponent<DefaultUIButton>() ??
                                       nextField.GetComponentInChildren<DefaultUIButton>(true);
            if (_nativeNextDefaultButton == null)
            {
                _nativeNextUnityButton = nextField.GetComponent<Button>() ??
                                         nextField.GetComponentInChildren<Button>(true);
            }
        }

        if (_nativeNextDefaultButton == null && _nativeNextUnityButton == null && _nativeNextButtonRect != null)
        {
            _nativeNextDefaultButton = _nativeNextButtonRect.GetComponent<DefaultUIButton>() ??
                                       _nativeNextButtonRect.GetComponentInChildren<DefaultUIButton>(true);
            if (_nativeNextDefaultButton == null)
            {
                _nativeNextUnityButton = _nativeNextButtonRect.GetComponent<Button>() ??
                                         _nativeNextButtonRect.GetComponentInChildren<Button>(true);
            }
        }

        if (_nativeNextDefaultButton == null && _nativeNextUnityButton == null)
        {
            Component labelTarget = ResolveNativeButtonByLabel("NEXT");
            // The label search returns a Selectable; only the cast that matches its actual type
            // yields a value.
            _nativeNextDefaultButton = labelTarget as DefaultUIButton;
            _nativeNextUnityButton = labelTarget as Button;
        }

        // Hands the result to the hover forwarder when one exists.
        _nativeNextHoverForwarder?.Initialize(
            _nativeNextDefaultButton,
            _nativeNextUnityButton,
            _nativeNextHoverPlate);

        if (_nativeNextDefaultButton == null && _nativeNextUnityButton == null)
        {
            PreRaidController.LogLocationUiWarning(
                "buildfix26 could not resolve the dormant Location NEXT callback target; the replacement NEXT stays fail-open.");
        }
    }

    private void SyncNativeNextHitProxyToVisibleButton()
    {
        if (_nativeNextHitProxyRect == null || _contentRoot == null)
        {
            return;
        }

        DravanixConfig settings = DravanixPlugin.Instance?.Settings;
        if (settings == null)
        {
            return;
        }

        _nativeNextHitProxyRect.anchoredPosition = GetCharacterNextFooterPosition(settings);
        _nativeNextHitProxyRect.sizeDelta = new Vector2(240f, 76f);
        _nativeNextHitProxyRect.localScale = Vector3.one;
        _nativeNextHitProxyRect.localRotation = Quaternion.identity;
        _nativeNextHitProxyRect.SetAsLastSibling();
        _nativeNextHitProxy.interactable =
            _nativeNextDefaultButton != null || _nativeNextUnityButton != null;
    }

    /// <summary>
    /// Click handler of the replacement NEXT. It resolves the stock target if needed and invokes
    /// its click event directly, but only while the stock target reports itself interactable, so
    /// the game's own gating still decides whether the step can advance. Each refused or unresolved
    /// click is logged.
    /// </summary>
    private void InvokeNativeLocationNextFromProxy()
    {
        ResolveNativeNextClickTarget();

        if (_nativeNextDefaultButton != null)
        {
            if (!_nativeNextDefaultButton.Interactable)
            {
                PreRaidController.LogLocationUiWarning(
                    "buildfix26 Location NEXT received a click, but EFT's dormant Location NEXT callback is currently not interactable; native state was respected.");
                return;
            }

            _nativeNextDefaultButton.OnClick.Invoke();
            return;
        }

        if (_nativeNextUnityButton != null)
        {
            if (!_nativeNextUnityButton.interactable)
            {
                PreRaidController.LogLocationUiWarning(
                    "buildfix26 Location NEXT received a click, but EFT's dormant Location NEXT callback is currently not interactable; native state was respected.");
                return;
            }

            _nativeNextUnityButton.onClick.Invoke();
            return;
        }

        PreRaidController.LogLocationUiWarning(
            "buildfix26 Location NEXT received a click but no Location-to-Ready callback target could be resolved.");
    }

    /// <summary>
    /// Restores the BACK and NEXT lock snapshots and resets them to default. Restore on a default
    /// snapshot does nothing, so locks never taken need no check.
    /// </summary>
    private void RestoreNativeNavigationButtonLocks()
    {
        _nativeBackButtonLock.Restore();
        _nativeNextButtonLock.Restore();

        _nativeBackButtonLock = default;
        _nativeNextButtonLock = default;
    }

    /// <summary>
    /// Moves the subtitle to the plate's X while keeping its own Y, and forces centred text.
    /// Example: plate at (-410, 365) and subtitle at (-430, 330) give a subtitle at (-410, 330).
    /// Returns when either element is missing.
    /// </summary>
    private void CenterLocationSubtitleUnderHeader()
    {
        if (!_layoutRects.TryGetValue("HeaderPlate", out RectTransform header) ||
            header == null ||
            !_layoutRects.TryGetValue("HeaderSubtitle", out RectTransform subtitle) ||
            subtitle == null)
        {
            return;
        }

        subtitle.anchoredPosition = new Vector2(
            header.anchoredPosition.x,
            subtitle.anchoredPosition.y);

        TextMeshProUGUI tmp = subtitle.GetComponent<TextMeshProUGUI>();
        if (tmp != null)
        {
            tmp.alignment = TextAlignmentOptions.Center;
        }
    }

    private void UpdateDynamicStageUnderline(string activeStageKey)
    {
        if (!_layoutRects.TryGetValue(activeStageKey, out RectTransform labelRect) ||
            labelRect == null ||
            !_layoutRects.TryGetValue("StageProgress", out RectTransform underline) ||
            underline == null)
        {
            return;
        }

        TextMeshProUGUI tmp = labelRect.GetComponent<TextMeshProUGUI>();
        if (tmp == null)
        {
            return;
        }

        tmp.ForceMeshUpdate();

        float textWidth = Mathf.Max(
            1f,
            tmp.preferredWidth * Mathf.Abs(labelRect.localScale.x));

        float labelLeft =
            labelRect.anchoredPosition.x -
            (labelRect.rect.width * 0.5f * labelRect.localScale.x);

        float underlineCenterX = labelLeft + (textWidth * 0.5f);

        underline.anchoredPosition = new Vector2(
            underlineCenterX,
            labelRect.anchoredPosition.y - 22f);

        underline.sizeDelta = new Vector2(textWidth, 3f);
        underline.localScale = Vector3.one;
    }

    /// <summary>
    /// Captures each stock target once, recording its position and scale at that moment as the base
    /// for all later offsets. Dead references are dropped first so a rebuilt hierarchy is captured
    /// afresh. Order matters: points need the map rect, decoration hiding needs all points, and the
    /// navigation button search uses the back control as its boundary.
    /// </summary>
    private void CaptureNativeLayoutTargets()
    {
        if (_screen == null)
        {
            return;
        }

        RefreshNativeReferenceLiveness();

        if (!_nativeMapCaptured)
        {
            RectTransform mapRect = ResolveNativeMapGroup();
            if (mapRect != null)
            {
                _nativeMapRect = mapRect;
                _nativeMapBasePosition = mapRect.anchoredPosition;
                _nativeMapBaseScale = mapRect.localScale;
                _nativeMapCaptured = true;
            }
        }

        CaptureNativeLocationPoints();
        SuppressNativeMapArtworkAndPaths();

        if (!_nativeBackCaptured)
        {
            RectTransform backRect = ResolveNativeBackControl();
            if (backRect != null)
            {
                _nativeBackRect = backRect;
                _nativeBackBasePosition = backRect.anchoredPosition;
                _nativeBackBaseScale = backRect.localScale;
                _nativeBackCaptured = true;
            }
        }

        CaptureNativeAuxiliaryTargets();
    }

    /// <summary>
    /// Drops every cached stock reference Unity has destroyed and undoes or forgets the state tied
    /// to it, so CaptureNativeLayoutTargets can capture again.
    /// </summary>
    private void RefreshNativeReferenceLiveness()
    {
        // EFT/Unity can destroy and rebuild the live Location screen hierarchy
        // while this component stays alive. Never keep a cached
        // RectTransform reference unless Unity still says it is alive.

        if (_nativeMapCaptured && _nativeMapRect == null)
        {
            // The decorations belonged to the dead map, so they are restored where still alive and
            // forgotten; clearing the points forces a fresh capture under the new map.
            RestoreNativeMapArtworkAndPaths();

            _nativeMapRect = null;
            _nativeMapCaptured = false;
            _nativeLocationPoints.Clear();
        }
        else if (_nativeMapCaptured && _nativeMapRect != null)
        {
            List<string> deadPointKeys = null;

            foreach (KeyValuePair<string, NativeLocationPointState> pair in _nativeLocationPoints)
            {
                if (pair.Value == null || pair.Value.Root == null)
                {
                    deadPointKeys ??= new List<string>();
                    deadPointKeys.Add(pair.Key);
                }
            }

            if (deadPointKeys != null && deadPointKeys.Count > 0)
            {
                // A dead point means the map was partly rebuilt; decorations are restored so
                // SuppressNativeMapArtworkAndPaths runs anew, with a fresh keep list, once all
                // twelve points are back.
                RestoreNativeMapArtworkAndPaths();

                foreach (string key in deadPointKeys)
                {
                    _nativeLocationPoints.Remove(key);
                }
            }
        }

        if (_nativeBackCaptured && _nativeBackRect == null)
        {
            // The navigation buttons are resolved inside the back control, so losing it discards
            // their state and the stock next click target as well.
            _nativeBackRect = null;
            _nativeBackCaptured = false;
            _nativeBackButtonLock = default;
            _nativeNextButtonLock = default;
            _nativeBackButtonRect = null;
            _nativeBackButtonCaptured = false;
            _nativeNextButtonRect = null;
            _nativeNextButtonCaptured = false;
            _nativeNextDefaultButton = null;
            _nativeNextUnityButton = null;
            _suppressedNativeNextGraphics.Clear();
        }

        if (_nativeTimeCaptured && _nativeTimeRect == null)
        {
            // The banner's exclusions depend on the time rect, so the banner is restored and
            // suppressed again on the next capture.
            RestoreNativeConditionsBanner();
            _nativeTimeRect = null;
            _nativeTimeCaptured = false;
        }

        if (_nativeWeatherCaptured && _nativeWeatherRect == null)
        {
            _nativeWeatherRect = null;
            _nativeWeatherCaptured = false;
        }

        if (_nativeWeatherIconCaptured && _nativeWeatherIconRect == null)
        {
            _nativeWeatherIconRect = null;
            _nativeWeatherIconCaptured = false;
            // Lets the weather-icon warning be logged again for a rebuilt panel.
            _loggedWeatherIconResolveFailure = false;
        }

        if (_nativeLocationInfoCaptured && _nativeLocationInfoRect == null)
        {
            _nativeLocationInfoRect = null;
            _nativeLocationInfoCaptured = false;
        }

        if (_nativeBackButtonCaptured && _nativeBackButtonRect == null)
        {
            _nativeBackButtonLock = default;
            _nativeBackButtonRect = null;
            _nativeBackButtonCaptured = false;
        }

        if (_nativeNextButtonCaptured && _nativeNextButtonRect == null)
        {
            _nativeNextButtonLock = default;
            _nativeNextButtonRect = null;
            _nativeNextButtonCaptured = false;
            _nativeNextDefaultButton = null;
            _nativeNextUnityButton = null;
            _suppressedNativeNextGraphics.Clear();
            _nativeNextHoverPlate = null;
            _nativeNextHoverForwarder?.Initialize(null, null, null);
        }

        // If every hidden banner graphic is gone, the panel was rebuilt; clearing lets the new one
        // be suppressed.
        if (_conditionsBannerSuppressed)
        {
            bool liveSuppressedGraphic = false;
            foreach (NativeGraphicState state in _suppressedConditionsGraphics)
            {
                if (state.Graphic != null)
                {
                    liveSuppressedGraphic = true;
                    break;
                }
            }

            if (!liveSuppressedGraphic)
            {
                _suppressedConditionsGraphics.Clear();
                _conditionsBannerSuppressed = false;
            }
        }

        if (_nativeMapButtonCaptured && _nativeMapButtonObject == null)
        {
            _nativeMapButtonObject = null;
            _nativeMapButtonCaptured = false;
            _nativeMapButtonSuppression = default;
        }

        if (_nativeReadyButtonCaptured && _nativeReadyButtonObject == null)
        {
            _nativeReadyButtonObject = null;
            _nativeReadyButtonCaptured = false;
            _nativeReadyButtonSuppression = default;
        }
    }

    /// <summary>
    /// Finds the stock container holding the location labels; at least four labels must be present.
    /// A container named "Paths Container" is preferred; otherwise each label votes for every
    /// ancestor below the screen and the ancestor with most votes wins, deeper ones breaking ties.
    /// It is accepted only if it holds at least max(4, labels − 2) labels. Example: with twelve
    /// labels an ancestor covering ten is accepted, one covering nine is rejected with a warning
    /// and null.
    /// </summary>
    private RectTransform ResolveNativeMapGroup()
    {
        List<RectTransform> labels = [];

        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || IsOurChild(text.transform))
            {
                continue;
            }

            string trimmed = text.text?.Trim();
            if (string.IsNullOrEmpty(trimmed) || !KnownLocationLabels.Contains(trimmed))
            {
                continue;
            }

            labels.Add(text.rectTransform);
        }

        if (labels.Count < 4)
        {
            return null;
        }

        RectTransform exactPathsContainer = ResolveExactPathsContainer(labels);
        if (exactPathsContainer != null)
        {
            return exactPathsContainer;
        }

        // Fall back to the deepest ancestor shared by most location labels.
        Dictionary<Transform, int> votes = [];
        foreach (RectTransform label in labels)
        {
            for (Transform parent = label.parent;
                 parent != null && parent != _screen.transform;
                 parent = parent.parent)
            {
                // Skip our own overlay hierarchy.
                if (IsOurChild(parent))
                {
                    continue;
                }

                votes.TryGetValue(parent, out int count);
                votes[parent] = count + 1;
            }
        }

        Transform best = null;
        int bestCount = 0;
        int bestDepth = -1;

        foreach (KeyValuePair<Transform, int> pair in votes)
        {
            // Only RectTransforms with at least four votes can be chosen.
            if (pair.Key is not RectTransform || pair.Value < 4)
            {
                continue;
            }

            int depth = GetDepth(pair.Key);
            if (pair.Value > bestCount ||
                (pair.Value == bestCount && depth > bestDepth))
            {
                best = pair.Key;
                bestCount = pair.Value;
                bestDepth = depth;
            }
        }

        if (best is RectTransform rect &&
            bestCount >= Math.Max(4, labels.Count - 2))
        {
            return rect;
        }

        PreRaidController.LogLocationUiWarning(
            $"Could not safely resolve a common native map group. Found {labels.Count} location labels; best ancestor covered {bestCount}. Native map tuning will fail open.");
        return null;
    }

    /// <summary>
    /// Gives each label one vote for its nearest ancestor named exactly "Paths Container",
    /// case-sensitive, and returns the one with most votes if it has at least four; on a tie the
    /// first one counted wins.
    /// </summary>
    private static RectTransform ResolveExactPathsContainer(
        IReadOnlyList<RectTransform> labels)
    {
        if (labels == null || labels.Count == 0)
        {
            return null;
        }

        Dictionary<RectTransform, int> votes = new();

        foreach (RectTransform label in labels)
        {
            if (label == null)
            {
                continue;
            }

            for (Transform parent = label.parent;
                 parent != null;
                 parent = parent.parent)
            {
                if (parent is not RectTransform rect)
                {
                    continue;
                }

                if (!string.Equals(
                        parent.name,
                        "Paths Container",
                        StringComparison.Ordinal))
                {
                    continue;
                }

                votes.TryGetValue(rect, out int count);
                votes[rect] = count + 1;
                break;
            }
        }

        RectTransform best = null;
        int bestCount = 0;

        foreach (KeyValuePair<RectTransform, int> pair in votes)
        {
            if (pair.Value > bestCount)
            {
                best = pair.Key;
                bestCount = pair.Value;
            }
        }

        if (best != null && bestCount >= 4)
        {
            return best;
        }

        return null;
    }

    /// <summary>
    /// Records a state for every stock location label under the captured map that has no live
    /// entry. The root's position, scale and activeSelf at this moment become the base; a duplicate
    /// label maps to the existing entry, and an entry whose root died is replaced. Each new root
    /// gets a click relay.
    /// </summary>
    private void CaptureNativeLocationPoints()
    {
        if (!_nativeMapCaptured || _nativeMapRect == null || _screen == null)
        {
            return;
        }

        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || IsOurChild(text.transform))
            {
                continue;
            }

            string trimmed = text.text?.Trim();
            if (string.IsNullOrEmpty(trimmed) || !KnownLocationLabels.Contains(trimmed))
            {
                continue;
            }

            if (_nativeLocationPoints.TryGetValue(trimmed, out NativeLocationPointState existing))
            {
                if (existing != null && existing.Root != null)
                {
                    continue;
                }

                // If EFT rebuilt the Location screen, the cached root is gone.
                // Remove it so the rebuilt native label/root can be captured again.
                _nativeLocationPoints.Remove(trimmed);
            }

            // Null only when the label sits outside the map container; that label is logged and
            // left where the game puts it.
            RectTransform root = ResolveLocationPointRoot(text.rectTransform, _nativeMapRect);
            if (root == null)
            {
                PreRaidController.LogLocationUiWarning(
                    $"Could not resolve an independent native root for location '{trimmed}'. That point will fail open and remain at EFT's native position.");
                continue;
            }

            NativeLocationPointState state = new(
                trimmed,
                root,
                root.anchoredPosition,
                root.localScale,
                root.gameObject.activeSelf);
            _nativeLocationPoints[trimmed] = state;

            EnsureLocationPointSelectionRefreshRelay(root);
        }
    }

    /// <summary>
    /// Returns the map's direct child that contains the label, so each location moves as one unit.
    /// If that child is not a RectTransform, the nearest Selectable ancestor is used, then the
    /// label itself; a label not under the map yields null. Example: Paths
    /// Container/Customs/Button/Label yields Customs.
    /// </summary>
    private static RectTransform ResolveLocationPointRoot(RectTransform labelRect, RectTransform mapContainer)
    {
        if (labelRect == null || mapContainer == null || !labelRect.IsChildOf(mapContainer))
        {
            return null;
        }

        Transform current = labelRect.transform;
        Transform candidate = null;
        while (current != null && current != mapContainer.transform)
        {
            if (current.parent == mapContainer.transform)
            {
                candidate = current;
                break;
            }

            current = current.parent;
        }

        if (candidate is RectTransform ownerRect)
        {
            return ownerRect;
        }

        current = labelRect.transform;
        while (current != null && current != mapContainer.transform)
        {
            if (current.GetComponent<Selectable>() != null)
            {
                RectTransform selectableRect = current as RectTransform;
                if (selectableRect != null)
                {
                    return selectableRect;
                }
            }

            current = current.parent;
        }

        return labelRect;
    }

    /// <summary>
    /// Sets each live point to its base plus configured offsets and scale, with the same defaults
    /// as the stability check. Example: a point based at (100, 50) with offsets 20 and −10 and
    /// scale 1.2 goes to (120, 40) with its base scale times 1.2 in X and Y. Dead roots are
    /// skipped; settings must not be null.
    /// </summary>
    private void ApplyNativeLocationPointSettings(DravanixConfig settings)
    {
        foreach (KeyValuePair<string, NativeLocationPointState> pair in _nativeLocationPoints)
        {
            string label = pair.Key;
            NativeLocationPointState state = pair.Value;
            if (state.Root == null)
            {
                continue;
            }

            bool visible = settings.PreRaidLocationPointVisible.TryGetValue(label, out ConfigEntry<bool> visibleEntry)
                ? visibleEntry.Value
                : !label.Equals("TERMINAL", StringComparison.OrdinalIgnoreCase);
            float x = settings.PreRaidLocationPointXOffset.TryGetValue(label, out ConfigEntry<float> xEntry)
                ? xEntry.Value
                : 0f;
            float y = settings.PreRaidLocationPointYOffset.TryGetValue(label, out ConfigEntry<float> yEntry)
                ? yEntry.Value
                : 0f;
            float scale = settings.PreRaidLocationPointScale.TryGetValue(label, out ConfigEntry<float> scaleEntry)
                ? scaleEntry.Value
                : 1f;

            state.Root.anchoredPosition = state.BasePosition + new Vector2(x, y);
            state.Root.localScale = Vector3.Scale(state.BaseScale, new Vector3(scale, scale, 1f));
            state.Root.gameObject.SetActive(state.BaseActiveSelf && visible);
        }
    }

    /// <summary>
    /// Hides the Graphics on the map group's parent object itself, not its children, and
    /// deactivates every direct child of the map group that is not a point root, recording the
    /// original state of each.
    /// </summary>
    private void SuppressNativeMapArtworkAndPaths()
    {
        if (_mapDecorationsSuppressed)
        {
            EnforceNativeMapArtworkAndPathsSuppressed();
            return;
        }

        if (!_nativeMapCaptured || _nativeMapRect == null)
        {
            return;
        }

        // Do not hide graphics until the map already has its complete set of live
        // per-location roots. Otherwise the first settings pass hides the
        // native location labels before they can become movable/restorable.
        if (_nativeLocationPoints.Count < KnownLocationLabels.Count)
        {
            return;
        }

        // Track every native graphic that this method is responsible for.
        if (_nativeMapRect.parent != null)
        {
            foreach (Graphic graphic in _nativeMapRect.parent.GetComponents<Graphic>())
            {
                if (graphic == null)
                {
                    continue;
                }

                _suppressedMapGraphics.Add(new NativeGraphicState(graphic, graphic.enabled));
                graphic.enabled = false;
            }
        }

        HashSet<Transform> keepUntouched = [];

        foreach (NativeLocationPointState state in _nativeLocationPoints.Values)
        {
            if (state.Root != null)
            {
                keepUntouched.Add(state.Root.transform);
            }
        }

        for (int i = 0; i < _nativeMapRect.childCount; i++)
        {
            Transform child = _nativeMapRect.GetChild(i);
            if (child == null)
            {
                continue;
            }

            if (keepUntouched.Contains(child))
            {
                continue;
            }

            _suppressedMapObjects.Add(
                new NativeObjectState(child.gameObject, child.gameObject.activeSelf));

            child.gameObject.SetActive(false);
        }

        _mapDecorationsSuppressed = true;

        // Apply once immediately using the same method used by the callback.
        EnforceNativeMapArtworkAndPathsSuppressed();
    }

    // EFT can re-enable the suppressed map decorations after it handles button state changes.
    private void EnforceNativeMapArtworkAndPathsSuppressed()
    {
        // Nothing hidden yet means nothing to reassert; destroyed entries are skipped below.
        if (!_mapDecorationsSuppressed)
        {
            return;
        }

        foreach (NativeGraphicState state in _suppressedMapGraphics)
        {
            if (state.Graphic != null)
            {
                state.Graphic.enabled = false;
            }
        }

        foreach (NativeObjectState state in _suppressedMapObjects)
        {
            if (state.GameObject != null)
            {
                state.GameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Puts back every recorded graphic and object state, skipping destroyed ones, and clears the
    /// records and the flag so the next suppression captures fresh originals.
    /// </summary>
    private void RestoreNativeMapArtworkAndPaths()
    {
        foreach (NativeGraphicState state in _suppressedMapGraphics)
        {
            if (state.Graphic != null)
            {
                state.Graphic.enabled = state.Enabled;
            }
        }

        _suppressedMapGraphics.Clear();

        foreach (NativeObjectState state in _suppressedMapObjects)
        {
            if (state.GameObject != null)
            {
                state.GameObject.SetActive(state.ActiveSelf);
            }
        }

        _suppressedMapObjects.Clear();
        _mapDecorationsSuppressed = false;
    }

    /// <summary>
    /// Captures the conditions targets, info panel, navigation buttons and MAP and READY controls,
    /// each once. The time panel comes from the screen's "_locationTimePanel" or "_timePanel" field
    /// or a component type named LocationTimePanel, and the conditions panel is resolved again on
    /// each call. Time, weather and icon targets must lie strictly inside that panel when it is
    /// known; the banner is suppressed only after they are captured so they can be excluded from
    /// it.
    /// </summary>
    private void CaptureNativeAuxiliaryTargets()
    {
        if (_screen == null)
        {
            return;
        }

        Component timePanel = ResolveExactFieldComponent(_screen, "_locationTimePanel") ??
                               ResolveExactFieldComponent(_screen, "_timePanel") ??
                               ResolveComponentByTypeName(_screen.transform, "LocationTimePanel");

        RectTransform conditionsPanelRect = ResolveNativeConditionsPanelRect(timePanel);

        if (!_nativeTimeCaptured)
        {
            // A child named TimePhaseContainer is tried first, then the time panel's own
            // "_timePanel" field, then the clock-text searches.
            Component timeField = timePanel != null
                ? ResolveExactFieldComponent(timePanel, "_timePanel")
                : null;

            RectTransform timePhaseRect =
                ResolveNamedConditionsChild(
                    conditionsPanelRect,
                    "TimePhaseContainer");

            if (timePhaseRect == null)
            {
                timePhaseRect =
                    timeField?.transform as RectTransform ??
                    (timePanel != null
                        ? ResolveNativeTimeSelectorRect(timePanel)
                        : ResolveNativeTimeSelectorRectFromScreen());
            }

            if (IsIndependentConditionsTarget(timePhaseRect, conditionsPanelRect))
            {
                _nativeTimeRect = timePhaseRect;
                _nativeTimeBasePosition = timePhaseRect.anchoredPosition;
                _nativeTimeBaseScale = timePhaseRect.localScale;
                _nativeTimeCaptured = true;
            }
        }

        if (!_nativeWeatherCaptured)
        {
            RectTransform weatherCaptionRect =
                ResolveNamedConditionsChild(
                    conditionsPanelRect,
                    "Weather Caption") ??
                (timePanel != null
                    ? ResolveNativeWeatherCaptionRect(timePanel)
                    : ResolveNativeWeatherRectFromScreen());

            // The weather caption must neither contain nor sit inside the time target, so moving
            // one never drags the other.
            if (IsIndependentConditionsTarget(weatherCaptionRect, conditionsPanelRect) &&
                !IsSameOrChildOf(weatherCaptionRect, _nativeTimeRect) &&
                !IsSameOrChildOf(_nativeTimeRect, weatherCaptionRect))
            {
                _nativeWeatherRect = weatherCaptionRect;
                _nativeWeatherBasePosition = weatherCaptionRect.anchoredPosition;
                _nativeWeatherBaseScale = weatherCaptionRect.localScale;
                _nativeWeatherCaptured = true;
            }
        }

        if (!_nativeWeatherIconCaptured)
        {
            RectTransform weatherIconRect =
                ResolveNamedConditionsChild(conditionsPanelRect, "Weather") ??
                ResolveNativeWeatherIconRect(timePanel, conditionsPanelRect) ??
                ResolveNativeWeatherIconRectFromScreen();

            if (IsIndependentConditionsTarget(weatherIconRect, conditionsPanelRect) &&
                IsUsableWeatherIconRect(weatherIconRect, conditionsPanelRect))
            {
                _nativeWeatherIconRect = weatherIconRect;
                _nativeWeatherIconBasePosition = weatherIconRect.anchoredPosition;
                _nativeWeatherIconBaseScale = weatherIconRect.localScale;
                _nativeWeatherIconCaptured = true;
                _loggedWeatherIconResolveFailure = false;
            }
        }

        // Logs once per capture attempt, and only when a conditions panel exists to search.
        if (!_nativeWeatherIconCaptured &&
            conditionsPanelRect != null &&
            !_loggedWeatherIconResolveFailure)
        {
            _loggedWeatherIconResolveFailure = true;

            PreRaidController.LogLocationUiWarning(
                $"Could not resolve the independently movable native weather icon under '{GetHierarchyPath(conditionsPanelRect.transform)}'.");
        }

        SuppressNativeConditionsBanner(conditionsPanelRect);

        if (!_nativeLocationInfoCaptured)
        {
            Component locationInfo =
                ResolveExactFieldComponent(_screen, "_locationInfo") ??
                ResolveComponentByTypeName(_screen.transform, "LocationInfoPanel");

            RectTransform locationInfoRect = locationInfo?.transform as RectTransform ?? ResolveNativeLocationInfoRectFromScreen();
            if (locationInfoRect != null)
            {
                _nativeLocationInfoRect = locationInfoRect;
                _nativeLocationInfoBasePosition = locationInfoRect.anchoredPosition;
                _nativeLocationInfoBaseScale = locationInfoRect.localScale;
                _nativeLocationInfoCaptured = true;
            }
        }

        if (!_nativeBackButtonCaptured)
        {
            RectTransform backButtonRect = ResolveNativeNavigationButtonRoot("BACK");
            // The back control itself is pinned separately; the footer BACK button must be a
            // different rect.
            if (backButtonRect != null && backButtonRect != _nativeBackRect)
            {
                _nativeBackButtonRect = backButtonRect;
                _nativeBackButtonBasePosition = backButtonRect.anchoredPosition;
                _nativeBackButtonBaseScale = backButtonRect.localScale;
                _nativeBackButtonCaptured = true;
            }
        }

        if (!_nativeNextButtonCaptured)
        {
            RectTransform nextButtonRect = ResolveNativeNavigationButtonRoot("NEXT");
            if (nextButtonRect != null &&
                nextButtonRect != _nativeBackRect &&
                nextButtonRect != _nativeBackButtonRect)
            {
                _nativeNextButtonRect = nextButtonRect;
                _nativeNextButtonBasePosition = nextButtonRect.anchoredPosition;
                _nativeNextButtonBaseScale = nextButtonRect.localScale;
                _nativeNextButtonBaseActiveSelf = nextButtonRect.gameObject.activeSelf;
                _nativeNextButtonCaptured = true;
                // Resolves the click target as soon as the stock next is known, so the replacement
                // can mirror its interactable state.
                ResolveNativeNextClickTarget();
            }
        }

        if (!_nativeMapButtonCaptured)
        {
            Component mapButton = ResolveExactFieldComponent(_screen, "_pocketMapButton") ?? ResolveExactFieldComponent(_screen, "_mapButton") ?? ResolveNativeButtonByLabel("MAP");
            if (mapButton != null)
            {
                _nativeMapButtonObject = mapButton.gameObject;
                _nativeMapButtonBaseActiveSelf = _nativeMapButtonObject.activeSelf;
                _nativeMapButtonCaptured = true;
                // MAP and READY are hidden at the moment of capture; EnforceRemovedNativeButtons
                // keeps them hidden.
                _nativeMapButtonSuppression = CaptureNativeButtonSuppression(_nativeMapButtonObject);
            }
        }

        if (!_nativeReadyButtonCaptured)
        {
            Component readyButton = ResolveExactFieldComponent(_screen, "_readyButton") ?? ResolveNativeButtonByLabel("READY");
            if (readyButton != null)
            {
                _nativeReadyButtonObject = readyButton.gameObject;
                _nativeReadyButtonBaseActiveSelf = _nativeReadyButtonObject.activeSelf;
                _nativeReadyButtonCaptured = true;
                _nativeReadyButtonSuppression = CaptureNativeButtonSuppression(_nativeReadyButtonObject);
            }
        }

        EnforceRemovedNativeButtons();
    }

    /// <summary>
    /// Returns the first component below root, inactive ones included, whose short type name equals
    /// typeName exactly; used where a type can only be named, not referenced.
    /// </summary>
    private static Component ResolveComponentByTypeName(Transform root, string typeName)
    {
        if (root == null || string.IsNullOrEmpty(typeName))
        {
            return null;
        }

        foreach (Component component in root.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
            {
                continue;
            }

            if (string.Equals(
                    component.GetType().Name,
                    typeName,
                    StringComparison.Ordinal))
            {
                return component;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the time selector from clock-like texts anywhere on the stock screen, taking their
    /// common ancestor below the screen and returning its direct child that holds every clock, or
    /// the ancestor itself. Example: clocks under Time/Left/Text and Time/Right/Text give Time,
    /// since they lie under different children of it. A single clock text gives that text's own
    /// rect; an ancestor equal to the screen gives null.
    /// </summary>
    private RectTransform ResolveNativeTimeSelectorRectFromScreen()
    {
        if (_screen == null)
        {
            return null;
        }

        List<TMP_Text> clockTexts = new();
        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || IsOurChild(text.transform) || !LooksLikeClockValue(text.text))
            {
                continue;
            }

            clockTexts.Add(text);
        }

        if (clockTexts.Count == 0)
        {
            return null;
        }

        Transform clockCommonAncestor = clockTexts[0].transform;
        for (int index = 1; index < clockTexts.Count && clockCommonAncestor != null; index++)
        {
            clockCommonAncestor = FindCommonAncestor(
                clockCommonAncestor,
                clockTexts[index].transform,
                _screen.transform);
        }

        if (clockCommonAncestor is RectTransform clockAncestorRect &&
            clockAncestorRect != _screen.transform)
        {
            Transform directClockChild = GetDirectChildUnderAncestor(
                clockTexts[0].transform,
                clockAncestorRect.transform);

            if (directClockChild is RectTransform directClockRect)
            {
                bool everyClockInSameDirectChild = true;

                for (int index = 1; index < clockTexts.Count; index++)
                {
                    Transform candidateChild = GetDirectChildUnderAncestor(
                        clockTexts[index].transform,
                        clockAncestorRect.transform);

                    if (candidateChild != directClockChild)
                    {
                        everyClockInSameDirectChild = false;
                        break;
                    }
                }

                if (everyClockInSameDirectChild)
                {
                    return directClockRect;
                }
            }

            return clockAncestorRect;
        }

        return null;
    }

    /// <summary>
    /// Finds the weather caption from the first stock text containing "WEATHER", climbing while the
    /// next ancestor holds no clock-like text, so the result is the largest block that stays clear
    /// of the time display. Without such text it returns the first stock rect whose name contains
    /// "WEATHER", or null.
    /// </summary>
    private RectTransform ResolveNativeWeatherRectFromScreen()
    {
        if (_screen == null)
        {
            return null;
        }

        TMP_Text weatherText = null;
        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null ||
                IsOurChild(text.transform) ||
                string.IsNullOrEmpty(text.text) ||
                text.text.IndexOf("WEATHER", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            weatherText = text;
            break;
        }

        if (weatherText != null)
        {
            RectTransform current = weatherText.rectTransform;
            Transform parent = weatherText.transform.parent;
            while (parent != null && parent != _screen.transform)
            {
                if (parent is not RectTransform parentRect)
                {
                    parent = parent.parent;
                    continue;
                }

                bool parentOwnsClock = false;
                foreach (TMP_Text ownedText in parentRect.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (ownedText != null && LooksLikeClockValue(ownedText.text))
                    {
                        parentOwnsClock = true;
                        break;
                    }
                }

                if (parentOwnsClock)
                {
                    break;
                }

                current = parentRect;
                parent = parent.parent;
            }

            return current;
        }

        foreach (RectTransform rect in _screen.GetComponentsInChildren<RectTransform>(true))
        {
            if (rect == null ||
                IsOurChild(rect.transform) ||
                rect.name.IndexOf("WEATHER", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            return rect;
        }

        return null;
    }

    /// <summary>
    /// Finds the location info panel by component type name, then by the first stock rect whose
    /// name contains both "LOCATION" and "INFO", ignoring case.
    /// </summary>
    private RectTransform ResolveNativeLocationInfoRectFromScreen()
    {
        if (_screen == null)
        {
            return null;
        }

        Component locationInfo =
            ResolveComponentByTypeName(_screen.transform, "LocationInfoPanel");

        if (locationInfo?.transform is RectTransform directRect)
        {
            return directRect;
        }

        foreach (RectTransform rect in _screen.GetComponentsInChildren<RectTransform>(true))
        {
            if (rect == null ||
                IsOurChild(rect.transform) ||
                rect.name.IndexOf(
                    "LOCATION",
                    StringComparison.OrdinalIgnoreCase) < 0 ||
                rect.name.IndexOf(
                    "INFO",
                    StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            return rect;
        }

        return null;
    }

    /// <summary>
    /// Hides the conditions banner once, then only reasserts it. Every Graphic on the panel object
    /// is hidden. Below it, text, anything inside the time, weather or icon targets, and anything
    /// on or under a Selectable are kept; the rest is hidden if its object or sprite name contains
    /// background, banner, pattern, stripe or substrate, or it measures at least 240x35. Example: a
    /// 300x40 Image named Fill is hidden; a 200x40 one named Line is kept. If nothing matched, the
    /// flag stays false and a warning is logged.
    /// </summary>
    private void SuppressNativeConditionsBanner(RectTransform panelRect)
    {
        if (_conditionsBannerSuppressed)
        {
            EnforceNativeConditionsBannerSuppressed();
            return;
        }

        if (panelRect == null)
        {
            return;
        }

        foreach (Graphic graphic in panelRect.GetComponents<Graphic>())
        {
            CaptureGraphic(graphic);
        }

        foreach (Graphic graphic in panelRect.GetComponentsInChildren<Graphic>(true))
        {
            if (graphic == null ||
                graphic is TMP_Text ||
                BelongsToPreservedContent(graphic.transform) ||
                graphic.GetComponent<Selectable>() != null ||
                graphic.GetComponentInParent<Selectable>() != null)
            {
                continue;
            }

            RectTransform rect = graphic.rectTransform;
            if (rect == null)
            {
                continue;
            }

            float width = Mathf.Abs(rect.rect.width);
            float height = Mathf.Abs(rect.rect.height);

            string objectName =
                graphic.gameObject.name ?? string.Empty;

            string spriteName =
                graphic is Image image && image.sprite != null
                    ? image.sprite.name ?? string.Empty
                    : string.Empty;

            string identity =
                objectName + " " + spriteName;

            bool namedAsBanner =
                identity.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("pattern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("stripe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("substrate", StringComparison.OrdinalIgnoreCase) >= 0;

            bool largeBackdrop = width >= 240f && height >= 35f;

            if (namedAsBanner || largeBackdrop)
            {
                CaptureGraphic(graphic);
            }
        }

        if (_suppressedConditionsGraphics.Count > 0)
        {
            _conditionsBannerSuppressed = true;
            EnforceNativeConditionsBannerSuppressed();
            return;
        }

        PreRaidController.LogLocationUiWarning(
            $"Conditions Panel was resolved at '{GetHierarchyPath(panelRect.transform)}', but no banner/background Graphic matched suppression rules.");

        // Records a graphic's original enabled state once, skipping text and graphics already
        // recorded, then disables it.
        void CaptureGraphic(Graphic graphic)
        {
            if (graphic == null || graphic is TMP_Text)
            {
                return;
            }

            foreach (NativeGraphicState state in _suppressedConditionsGraphics)
            {
                if (state.Graphic == graphic)
                {
                    return;
                }
            }

            _suppressedConditionsGraphics.Add(new NativeGraphicState(graphic, graphic.enabled));
            graphic.enabled = false;
        }

        // True for anything inside the targets the user can move, which must stay visible.
        bool BelongsToPreservedContent(Transform candidate)
        {
            return IsSameOrChildOf(candidate, _nativeTimeRect) ||
                   IsSameOrChildOf(candidate, _nativeWeatherRect) ||
                   IsSameOrChildOf(candidate, _nativeWeatherIconRect);
        }
    }

    /// <summary>
    /// Re-disables every hidden banner graphic still alive; does nothing before the banner was
    /// suppressed.
    /// </summary>
    private void EnforceNativeConditionsBannerSuppressed()
    {
        if (!_conditionsBannerSuppressed)
        {
            return;
        }

        foreach (NativeGraphicState state in _suppressedConditionsGraphics)
        {
            if (state.Graphic != null)
            {
                state.Graphic.enabled = false;
            }
        }
    }

    /// <summary>
    /// Puts back each banner graphic's original state and clears the records, so the next call
    /// suppresses afresh.
    /// </summary>
    private void RestoreNativeConditionsBanner()
    {
        foreach (NativeGraphicState state in _suppressedConditionsGraphics)
        {
            if (state.Graphic != null)
            {
                state.Graphic.enabled = state.Enabled;
            }
        }

        _suppressedConditionsGraphics.Clear();
        _conditionsBannerSuppressed = false;
    }

    /// <summary>
    /// Finds the root of a stock navigation button from the first stock text reading the label. It
    /// climbs toward the boundary, the back control once captured or else the screen, keeping the
    /// highest ancestor whose subtree holds no other BACK or NEXT text, and stops at the boundary's
    /// direct child. Example: Footer/BackButton/Text "BACK" beside Footer/NextButton/Text "NEXT"
    /// gives BackButton, because Footer also contains NEXT.
    /// </summary>
    private RectTransform ResolveNativeNavigationButtonRoot(string label)
    {
        if (_screen == null || string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        TMP_Text labelText = null;
        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || IsOurChild(text.transform))
            {
                continue;
            }

            if (string.Equals(text.text?.Trim(), label, StringComparison.OrdinalIgnoreCase))
            {
                labelText = text;
                break;
            }
        }

        if (labelText == null)
        {
            return null;
        }

        Transform boundary = _nativeBackCaptured && _nativeBackRect != null
            ? _nativeBackRect.transform
            : _screen.transform;

        RectTransform root = labelText.rectTransform;
        for (Transform current = labelText.transform;
             current != null && current != boundary;
             current = current.parent)
        {
            if (current is RectTransform rect && !ContainsOtherNavigationLabel(rect, label))
            {
                root = rect;
            }

            if (current.parent == boundary)
            {
                break;
            }
        }

        return root;
    }

    /// <summary>
    /// True when any text below root, other than targetLabel, reads BACK or NEXT; texts such as
    /// READY do not count.
    /// </summary>
    private static bool ContainsOtherNavigationLabel(RectTransform root, string targetLabel)
    {
        if (root == null)
        {
            return false;
        }

        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            string trimmed = text?.text?.Trim();
            if (string.IsNullOrEmpty(trimmed) ||
                string.Equals(trimmed, targetLabel, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (trimmed.Equals("BACK", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("NEXT", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the nearest Selectable at or above a stock text equal to the label, in hierarchy
    /// order; a matching text with no Selectable below the screen is passed over for the next one.
    /// </summary>
    private Component ResolveNativeButtonByLabel(string label)
    {
        if (_screen == null || string.IsNullOrEmpty(label))
        {
            return null;
        }

        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || IsOurChild(text.transform))
            {
                continue;
            }

            if (!string.Equals(text.text?.Trim(), label, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            for (Transform current = text.transform;
                 current != null && current != _screen.transform;
                 current = current.parent)
            {
                Selectable selectable = current.GetComponent<Selectable>();
                if (selectable != null)
                {
                    return selectable;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a field by exact name and returns it only if it is a Component; otherwise null.
    /// </summary>
    private static Component ResolveExactFieldComponent(
        object instance,
        string fieldName)
    {
        object value = ResolveExactFieldValue(instance, fieldName);
        return value as Component;
    }

    /// <summary>
    /// Looks up an instance field by exact name, public or not, walking from the runtime type
    /// through each base type, since private fields of a base class are not returned for the
    /// derived type. The most derived match wins; null when there is none or the inputs are empty.
    /// </summary>
    private static object ResolveExactFieldValue(
        object instance,
        string fieldName)
    {
        if (instance == null || string.IsNullOrEmpty(fieldName))
        {
            return null;
        }

        Type type = instance.GetType();

        while (type != null)
        {
            FieldInfo field = type.GetField(
                fieldName,
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly);

            if (field != null)
            {
                return field.GetValue(instance);
            }

            type = type.BaseType;
        }

        return null;
    }

    /// <summary>
    /// Returns the first descendant of the panel, in hierarchy order and excluding the panel
    /// itself, whose name equals any given name ignoring case; blank names are skipped.
    /// </summary>
    private static RectTransform ResolveNamedConditionsChild(
        RectTransform conditionsPanelRect,
        params string[] names)
    {
        if (conditionsPanelRect == null || names == null || names.Length == 0)
        {
            return null;
        }

        foreach (RectTransform candidate in
                 conditionsPanelRect.GetComponentsInChildren<RectTransform>(true))
        {
            if (candidate == null || candidate == conditionsPanelRect)
            {
                continue;
            }

            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (string.Equals(
                        candidate.name,
                        name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// With no known panel any rect is accepted; otherwise the rect must lie strictly inside it, so
    /// the panel itself is rejected.
    /// </summary>
    private static bool IsIndependentConditionsTarget(
        RectTransform candidate,
        RectTransform conditionsPanelRect)
    {
        if (candidate == null)
        {
            return false;
        }

        if (conditionsPanelRect == null)
        {
            return true;
        }

        if (candidate == conditionsPanelRect)
        {
            return false;
        }

        return candidate.IsChildOf(conditionsPanelRect);
    }

    /// <summary>
    /// Finds the time selector inside a known time panel. With clock-like texts it returns the
    /// panel's direct child holding them all, or else their common ancestor when that is not the
    /// panel. Example: TimePanel/Clock/Hours and TimePanel/Clock/Minutes give Clock.
    /// </summary>
    private RectTransform ResolveNativeTimeSelectorRect(Component timePanel)
    {
        if (timePanel == null || timePanel.transform is not RectTransform timePanelRect)
        {
            return null;
        }

        List<TMP_Text> clockTexts = [];
        foreach (TMP_Text text in timePanel.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || !LooksLikeClockValue(text.text))
            {
                continue;
            }

            clockTexts.Add(text);
        }

        if (clockTexts.Count == 0)
        {
            // Fallback only if the text value is not HH:MM in this EFT build.
            RectTransform fallback = null;
            int fallbackScore = 0;
            foreach (RectTransform rect in timePanel.GetComponentsInChildren<RectTransform>(true))
            {
                if (rect == null || rect == timePanelRect)
                {
                    continue;
                }

                if (rect.name.IndexOf("TIME", StringComparison.OrdinalIgnoreCase) < 0 ||
                    rect.name.IndexOf("WEATHER", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                // Example: a rect named TimeSelector holding two texts and one button scores 3 and
                // wins over one named TimeLabel scoring 1, which is below the minimum of 2 anyway.
                int score = rect.GetComponentsInChildren<TMP_Text>(true).Length + rect.GetComponentsInChildren<Selectable>(true).Length;
                if (score >= 2 && score > fallbackScore)
                {
                    fallback = rect;
                    fallbackScore = score;
                }
            }

            return fallback;
        }

        Transform clockCommonAncestor = clockTexts[0].transform;
        for (int index = 1; index < clockTexts.Count; index++)
        {
            clockCommonAncestor = FindCommonAncestor(
                clockCommonAncestor,
                clockTexts[index].transform,
                timePanelRect.transform);
        }

        // Prefer the direct child under the shared time panel ancestor. The clock
        // and Time Phase buttons are usually siblings under one local container.
        Transform clockContainer = GetDirectChildUnderAncestor(clockTexts[0].transform, timePanelRect.transform);
        if (clockContainer != null)
        {
            bool everyClockInSameDirectContainer = true;
            for (int index = 1; index < clockTexts.Count; index++)
            {
                Transform candidateContainer = GetDirectChildUnderAncestor(
                    clockTexts[index].transform,
                    timePanelRect.transform);
                if (candidateContainer != clockContainer)
                {
                    everyClockInSameDirectContainer = false;
                    break;
                }
            }

            if (everyClockInSameDirectContainer && clockContainer is RectTransform clockRect)
            {
                return clockRect;
            }
        }

        Transform commonAncestor = clockCommonAncestor;
        if (commonAncestor is RectTransform ancestorRect && ancestorRect != timePanelRect)
        {
            return ancestorRect;
        }

        return null;
    }

    /// <summary>
    /// Same climb as ResolveNativeWeatherRectFromScreen, bounded by the time panel: from the first
    /// text containing "WEATHER" up to the largest ancestor holding no clock-like text. Null when
    /// no such text exists.
    /// </summary>
    private static RectTransform ResolveNativeWeatherCaptionRect(Component timePanel)
    {
        if (timePanel == null || timePanel.transform is not RectTransform timePanelRect)
        {
            return null;
        }

        foreach (TMP_Text text in timePanel.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null ||
                string.IsNullOrWhiteSpace(text.text) ||
                text.text.IndexOf("WEATHER", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            RectTransform current = text.rectTransform;
            Transform parent = text.transform.parent;

            while (parent != null && parent != timePanelRect.transform)
            {
                if (parent is not RectTransform parentRect)
                {
                    parent = parent.parent;
                    continue;
                }

                bool parentOwnsClock = false;
                foreach (TMP_Text ownedText in parentRect.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (ownedText != null && LooksLikeClockValue(ownedText.text))
                    {
                        parentOwnsClock = true;
                        break;
                    }
                }

                if (parentOwnsClock)
                {
                    break;
                }

                current = parentRect;
                parent = parent.parent;
            }

            return current;
        }

        return null;
    }

    /// <summary>
    /// Finds a movable weather icon in three tiers over the time panel and every component under
    /// the conditions panel: a field named "_weatherIcon"; then a "_weatherCanvasGroups" field
    /// whose usable items give the single item, their common ancestor if usable, or the first item;
    /// then a scored scan. Each result except a usable common ancestor is grown by
    /// PromoteWeatherIconRoot.
    /// </summary>
    private RectTransform ResolveNativeWeatherIconRect(
        Component timePanel,
        RectTransform conditionsPanelRect)
    {
        List<Component> owners = [];

        if (timePanel != null)
        {
            owners.Add(timePanel);
        }

        if (conditionsPanelRect != null)
        {
            foreach (Component component in
                conditionsPanelRect.GetComponentsInChildren<Component>(true))
            {
                if (component != null &&
                    !owners.Contains(component))
                {
                    owners.Add(component);
                }
            }
        }

        // Preferred path: exact live member named _weatherIcon.
        foreach (Component owner in owners)
        {
            RectTransform candidate =
                ResolveExactFieldTransform(owner, "_weatherIcon") as RectTransform;

            if (IsUsableWeatherIconRect(candidate, conditionsPanelRect))
            {
                return PromoteWeatherIconRoot(
                    candidate,
                    conditionsPanelRect);
            }
        }

        // Secondary: exact live canvas groups, if exposed by the owner.
        foreach (Component owner in owners)
        {
            object value = ResolveExactFieldValue(owner, "_weatherCanvasGroups");
            if (value is not System.Collections.IEnumerable enumerable)
            {
                continue;
            }

            List<RectTransform> groupRects = [];

            foreach (object item in enumerable)
            {
                RectTransform groupRect =
                    ResolveObjectTransform(item) as RectTransform;

                if (IsUsableWeatherIconRect(
                        groupRect,
                        conditionsPanelRect))
                {
                    groupRects.Add(groupRect);
                }
            }

            if (groupRects.Count == 1)
            {
                return PromoteWeatherIconRoot(
                    groupRects[0],
                    conditionsPanelRect);
            }

            if (groupRects.Count > 1)
            {
                Transform commonAncestor = groupRects[0];

                for (int i = 1; i < groupRects.Count && commonAncestor != null; i++)
                {
                    commonAncestor = FindCommonAncestor(
                        commonAncestor,
                        groupRects[i],
                        conditionsPanelRect != null
                            ? conditionsPanelRect.transform
                            : _screen.transform);
                }

                RectTransform ancestorRect = commonAncestor as RectTransform;

                if (ancestorRect != null &&
                    ancestorRect != conditionsPanelRect &&
                    IsUsableWeatherIconRect(
                        ancestorRect,
                        conditionsPanelRect))
                {
                    return ancestorRect;
                }

                return PromoteWeatherIconRoot(
                    groupRects[0],
                    conditionsPanelRect);
            }
        }

        // Last-resort conservative scan: choose only a small rectangular
        // icon-like graphic inside the native Conditions Panel.
        if (conditionsPanelRect != null)
        {
            RectTransform best = null;
            int bestScore = int.MinValue;

            foreach (Graphic graphic in
                conditionsPanelRect.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == null ||
                    graphic is TMP_Text ||
                    graphic.rectTransform == null)
                {
                    continue;
                }

                if (IsSameOrChildOf(graphic.transform, _nativeTimeRect) ||
                    IsSameOrChildOf(graphic.transform, _nativeWeatherRect))
                {
                    continue;
                }

                RectTransform rect = graphic.rectTransform;

                float width = Mathf.Abs(rect.rect.width);
                float height = Mathf.Abs(rect.rect.height);

                // Only graphics between 8 and 180 units on each side are considered.
                if (width < 8f ||
                    height < 8f ||
                    width > 180f ||
                    height > 180f)
                {
                    continue;
                }

                if (graphic.GetComponentInChildren<TMP_Text>(true) != null)
                {
                    continue;
                }

                string name =
                    graphic.gameObject.name ?? string.Empty;

                string spriteName =
                    graphic is Image image && image.sprite != null
                        ? image.sprite.name ?? string.Empty
                        : string.Empty;

                string identity =
                    name + " " + spriteName;

                // Example: a 64x64 enabled, active Image named WeatherIcon scores 20 + 12 + 6 + 4
                // + 2 = 44; an active 50x50 one named Image with no sprite scores 6 + 4 + 2 = 12
                // and still passes the minimum of 8; a hidden 10x40 graphic scores 0 and is
                // rejected.
                int score = 0;

                if (identity.IndexOf("weather", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }

                if (identity.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 12;
                }

                if (identity.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 12;
                }

                if (identity.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 12;
                }

                if (identity.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 10;
                }

                if (identity.IndexOf("sun", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 10;
                }

                if (identity.IndexOf("wind", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 10;
                }

                if (identity.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 10;
                }

                if (width >= 20f &&
                    width <= 120f &&
                    height >= 20f &&
                    height <= 120f)
                {
                    score += 6;
                }

                float aspectRatio =
                    height > 0.01f
                        ? width / height
                        : 99f;

                if (aspectRatio >= 0.55f &&
                    aspectRatio <= 1.8f)
                {
                    score += 4;
                }

                if (graphic.enabled &&
                    graphic.gameObject.activeInHierarchy)
                {
                    score += 2;
                }

                if (score > bestScore)
                {
                    best = rect;
                    bestScore = score;
                }
            }

            if (best != null && bestScore >= 8)
            {
                return PromoteWeatherIconRoot(
                    best,
                    conditionsPanelRect);
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the conditions panel: the first ancestor of the time panel, then of the captured time
    /// rect, whose name contains "CONDITION"; then any stock rect named exactly "Conditions Panel";
    /// then the common ancestor of the time and weather targets; finally the time panel itself.
    /// Each climb stops at the screen or at a parent that is not a RectTransform.
    /// </summary>
    private RectTransform ResolveNativeConditionsPanelRect(Component timePanel)
    {
        if (timePanel?.transform is RectTransform timeRect)
        {
            for (RectTransform current = timeRect;
                 current != null && current != _screen.transform;
                 current = current.parent as RectTransform)
            {
                if (string.Equals(current.name, "Conditions Panel", StringComparison.OrdinalIgnoreCase) ||
                    current.name.IndexOf("CONDITION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return current;
                }
            }
        }

        if (_nativeTimeRect != null)
        {
            for (RectTransform current = _nativeTimeRect;
                 current != null && current != _screen.transform;
                 current = current.parent as RectTransform)
            {
                if (string.Equals(current.name, "Conditions Panel", StringComparison.OrdinalIgnoreCase) ||
                    current.name.IndexOf("CONDITION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return current;
                }
            }
        }

        foreach (RectTransform rect in _screen.GetComponentsInChildren<RectTransform>(true))
        {
            if (rect == null || IsOurChild(rect.transform))
            {
                continue;
            }

            if (string.Equals(rect.name, "Conditions Panel", StringComparison.OrdinalIgnoreCase))
            {
                return rect;
            }
        }

        if (_nativeTimeRect != null && _nativeWeatherRect != null)
        {
            Transform ancestor = FindCommonAncestor(
                _nativeTimeRect,
                _nativeWeatherRect,
                _screen.transform);

            if (ancestor is RectTransform ancestorRect &&
                ancestorRect != _screen.transform)
            {
                return ancestorRect;
            }
        }

        return timePanel?.transform as RectTransform;
    }

    /// <summary>
    /// An icon target must not be the panel, nor be, contain or sit inside the time or weather
    /// targets, so the three can be moved independently.
    /// </summary>
    private bool IsUsableWeatherIconRect(
        RectTransform rect,
        RectTransform conditionsPanelRect)
    {
        if (rect == null)
        {
            return false;
        }

        if (rect == conditionsPanelRect)
        {
            return false;
        }

        if (rect == _nativeTimeRect ||
            rect == _nativeWeatherRect)
        {
            return false;
        }

        if (IsSameOrChildOf(rect, _nativeTimeRect) ||
            IsSameOrChildOf(rect, _nativeWeatherRect))
        {
            return false;
        }

        if (IsSameOrChildOf(_nativeTimeRect, rect) ||
            IsSameOrChildOf(_nativeWeatherRect, rect))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Grows an icon to its container while the parent holds no text and is at most 190 in each
    /// dimension, stopping below the panel. Example: a 48x48 icon in a 64x64 frame inside a 300x60
    /// row gives the frame.
    /// </summary>
    private static RectTransform PromoteWeatherIconRoot(
        RectTransform candidate,
        RectTransform conditionsPanelRect)
    {
        if (candidate == null)
        {
            return null;
        }

        RectTransform promoted = candidate;

        RectTransform parent =
            candidate.parent as RectTransform;

        while (parent != null &&
               parent != conditionsPanelRect)
        {
            if (parent.GetComponentInChildren<TMP_Text>(true) != null)
            {
                break;
            }

            float width =
                Mathf.Abs(parent.rect.width);

            float height =
                Mathf.Abs(parent.rect.height);

            if (width > 190f ||
                height > 190f)
            {
                break;
            }

            promoted = parent;
            parent = parent.parent as RectTransform;
        }

        return promoted;
    }

    /// <summary>
    /// Null on either side gives false; a transform counts as inside itself.
    /// </summary>
    private static bool IsSameOrChildOf(
        Transform candidate,
        Transform ancestor)
    {
        if (candidate == null ||
            ancestor == null)
        {
            return false;
        }

        if (candidate == ancestor)
        {
            return true;
        }

        return candidate.IsChildOf(ancestor);
    }

    /// <summary>
    /// Last fallback: the first stock rect carrying a Graphic whose name contains "WEATHER"
    /// together with "ICON" or "IMAGE".
    /// </summary>
    private RectTransform ResolveNativeWeatherIconRectFromScreen()
    {
        if (_screen == null)
        {
            return null;
        }

        foreach (RectTransform rect in _screen.GetComponentsInChildren<RectTransform>(true))
        {
            if (rect == null ||
                IsOurChild(rect.transform) ||
                rect.GetComponent<Graphic>() == null)
            {
                continue;
            }

            string name = rect.name ?? string.Empty;
            if (name.IndexOf("WEATHER", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            if (name.IndexOf("ICON", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("IMAGE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return rect;
            }
        }

        return null;
    }

    private static Transform ResolveExactFieldTransform(object instance, string fieldName)
    {
        return ResolveObjectTransform(ResolveExactFieldValue(instance, fieldName));
    }

    /// <summary>
    /// Turns a reflected value into a Transform when it is a Transform, Component or GameObject;
    /// anything else gives null.
    /// </summary>
    private static Transform ResolveObjectTransform(object value)
    {
        if (value is Transform transform)
        {
            return transform;
        }

        if (value is Component component)
        {
            return component.transform;
        }

        if (value is GameObject gameObject)
        {
            return gameObject.transform;
        }

        return null;
    }

    /// <summary>
    /// True for text made only of digits and colons, with at least one colon and three digits.
    /// Examples: "12:30" and "9:05" pass; "1:2" has too few digits; "12:30 PM" fails on the space.
    /// </summary>
    private static bool LooksLikeClockValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string trimmed = value.Trim();
        int colonCount = 0;
        int digitCount = 0;
        foreach (char c in trimmed)
        {
            if (c == ':')
            {
                colonCount++;
                continue;
            }

            if (char.IsDigit(c))
            {
                digitCount++;
                continue;
            }

            return false;
        }

        return colonCount >= 1 && digitCount >= 3;
    }

    /// <summary>
    /// Returns the ancestor's direct child on the path from child, or null when child is not
    /// strictly below the ancestor. Example: A/B/C/D with ancestor A gives B.
    /// </summary>
    private static Transform GetDirectChildUnderAncestor(Transform child, Transform ancestor)
    {
        if (child == null || ancestor == null || child == ancestor || !child.IsChildOf(ancestor))
        {
            return null;
        }

        Transform current = child;
        while (current.parent != null && current.parent != ancestor)
        {
            current = current.parent;
        }

        return current.parent == ancestor ? current : null;
    }

    /// <summary>
    /// Collects first's ancestors up to and including the boundary, then returns the first of
    /// second's ancestors found among them. Without a match before the boundary, the boundary
    /// itself is returned. Example: A/B/C and A/B/D with boundary A give B.
    /// </summary>
    private static Transform FindCommonAncestor(
        Transform first,
        Transform second,
        Transform boundary)
    {
        if (first == null || second == null)
        {
            return null;
        }

        HashSet<Transform> firstAncestors = [];
        for (Transform current = first; current != null; current = current.parent)
        {
            firstAncestors.Add(current);
            if (current == boundary)
            {
                break;
            }
        }

        for (Transform current = second; current != null; current = current.parent)
        {
            if (firstAncestors.Contains(current))
            {
                return current;
            }

            if (current == boundary)
            {
                break;
            }
        }

        return boundary;
    }

    /// <summary>
    /// Reasserts the hiding of MAP and READY, recapturing the CanvasGroup record if the game
    /// removed the group.
    /// </summary>
    private void EnforceRemovedNativeButtons()
    {
        if (_nativeMapButtonCaptured && _nativeMapButtonObject != null)
        {
            ApplyNativeButtonSuppression(_nativeMapButtonObject, ref _nativeMapButtonSuppression);
        }

        if (_nativeReadyButtonCaptured && _nativeReadyButtonObject != null)
        {
            ApplyNativeButtonSuppression(_nativeReadyButtonObject, ref _nativeReadyButtonSuppression);
        }
    }

    /// <summary>
    /// Records the button's CanvasGroup values, adding a group when there is none and noting that,
    /// then hides the button. The recorded values are the originals that
    /// RestoreNativeButtonSuppression puts back.
    /// </summary>
    private static NativeCanvasGroupState CaptureNativeButtonSuppression(GameObject buttonObject)
    {
        if (buttonObject == null)
        {
            return default;
        }

        CanvasGroup group = buttonObject.GetComponent<CanvasGroup>();
        bool addedByUs = group == null;
        if (group == null)
        {
            group = buttonObject.AddComponent<CanvasGroup>();
        }

        NativeCanvasGroupState state = new(
            group,
            group.alpha,
            group.interactable,
            group.blocksRaycasts,
            addedByUs);
        ApplyNativeButtonSuppression(buttonObject, ref state);
        return state;
    }

    /// <summary>
    /// Hides through both the CanvasGroup (invisible, not interactive, no raycasts) and
    /// deactivation. A destroyed group is recaptured first, which records the current values as the
    /// new originals.
    /// </summary>
    private static void ApplyNativeButtonSuppression(GameObject buttonObject, ref NativeCanvasGroupState state)
    {
        if (buttonObject == null)
        {
            return;
        }

        CanvasGroup group = state.Group;
        if (group == null)
        {
            state = CaptureNativeButtonSuppression(buttonObject);
            group = state.Group;
        }

        if (group != null)
        {
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        buttonObject.SetActive(false);
    }

    /// <summary>
    /// Puts back the recorded CanvasGroup values and destroys a group added during capture; a
    /// destroyed group only clears the record.
    /// </summary>
    private static void RestoreNativeButtonSuppression(ref NativeCanvasGroupState state)
    {
        CanvasGroup group = state.Group;
        if (group == null)
        {
            state = default;
            return;
        }

        group.alpha = state.Alpha;
        group.interactable = state.Interactable;
        group.blocksRaycasts = state.BlocksRaycasts;

        if (state.AddedByUs)
        {
            UnityEngine.Object.Destroy(group);
        }

        state = default;
    }

    /// <summary>
    /// True when the rect sits at base plus offset with base scale times scale in X and Y, within
    /// the shared tolerances; uncaptured or destroyed targets count as matching. Example: base (10,
    /// 20), offsets 5 and 0 and scale 2 expect (15, 20) and the base scale doubled in X and Y.
    /// </summary>
    private static bool NativeRectMatchesConfiguredSettings(
        RectTransform rect,
        bool captured,
        Vector2 basePosition,
        Vector3 baseScale,
        float x,
        float y,
        float scale)
    {
        if (!captured || rect == null)
        {
            return true;
        }

        Vector2 expectedPosition = basePosition + new Vector2(x, y);
        Vector3 expectedScale = Vector3.Scale(
            baseScale,
            new Vector3(scale, scale, 1f));

        Vector2 positionDelta =
            rect.anchoredPosition - expectedPosition;

        Vector3 scaleDelta =
            rect.localScale - expectedScale;

        return
            positionDelta.sqrMagnitude <= 0.01f &&
            scaleDelta.sqrMagnitude <= 0.0001f;
    }

    /// <summary>
    /// Footer BACK position in content-root space: (-675, -414) plus the back offsets. Example: an
    /// X offset of 15 gives (-660, -414).
    /// </summary>
    private static Vector2 GetCharacterBackFooterPosition(DravanixConfig settings)
    {
        return new Vector2(
            -675f +
            settings.PreRaidBackXOffset.Value,
            -414f +
            settings.PreRaidBackYOffset.Value);
    }

    /// <summary>
    /// Footer NEXT position in content-root space, mirrored to x = 675; the replacement NEXT uses
    /// it directly as its anchored position.
    /// </summary>
    private static Vector2 GetCharacterNextFooterPosition(DravanixConfig settings)
    {
        return new Vector2(
            675f +
            settings.PreRaidNextXOffset.Value,
            -414f +
            settings.PreRaidNextYOffset.Value);
    }

    /// <summary>
    /// Compares in world space because the stock BACK button stays in the game's hierarchy: the
    /// target point in the content root is converted with TransformPoint, and only X and Y are
    /// compared. An uncaptured target or a missing content root counts as matching.
    /// </summary>
    private bool NativeNavigationButtonMatchesCharacterFooter(
        RectTransform rect,
        bool captured,
        Vector3 baseScale,
        float scale,
        Vector2 targetContentPosition)
    {
        if (!captured || rect == null || _contentRoot == null)
        {
            return true;
        }

        Vector3 expectedScale =
            Vector3.Scale(
                baseScale,
                new Vector3(scale, scale, 1f));

        Vector3 expectedWorld =
            _contentRoot.TransformPoint(
                new Vector3(
                    targetContentPosition.x,
                    targetContentPosition.y,
                    0f));

        Vector3 currentWorld =
            rect.position;

        float dx =
            currentWorld.x - expectedWorld.x;

        float dy =
            currentWorld.y - expectedWorld.y;

        Vector3 scaleDelta =
            rect.localScale - expectedScale;

        return
            dx * dx + dy * dy <= 0.01f &&
            scaleDelta.sqrMagnitude <= 0.0001f;
    }

    /// <summary>
    /// Scales the stock BACK button from its base, then moves its pivot to the world point of the
    /// target in the content root, keeping its own Z. Working in world space lets a rect under
    /// another parent land on a content-space position.
    /// </summary>
    private void ApplyNativeNavigationButtonCharacterFooterPosition(
        RectTransform rect,
        bool captured,
        Vector3 baseScale,
        float scale,
        Vector2 targetContentPosition)
    {
        if (!captured ||
            rect == null ||
            _contentRoot == null)
        {
            return;
        }

        rect.localScale =
            Vector3.Scale(
                baseScale,
                new Vector3(scale, scale, 1f));

        Vector3 contentLocalPoint =
            new(
                targetContentPosition.x,
                targetContentPosition.y,
                0f);

        Vector3 targetWorldPoint =
            _contentRoot.TransformPoint(contentLocalPoint);

        Vector3 currentWorldPoint =
            rect.position;

        rect.position =
            new Vector3(
                targetWorldPoint.x,
                targetWorldPoint.y,
                currentWorldPoint.z);
    }

    /// <summary>
    /// Finds the back control from the first stock "BACK" text: the nearest Selectable at or above
    /// it, or, without one, the outermost RectTransform below the screen. Null when no such text
    /// exists.
    /// </summary>
    private RectTransform ResolveNativeBackControl()
    {
        foreach (TMP_Text text in _screen.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text == null || IsOurChild(text.transform))
            {
                continue;
            }

            if (!string.Equals(text.text?.Trim(), "BACK", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Transform current = text.transform;
            RectTransform firstRect = text.rectTransform;

            while (current != null && current != _screen.transform)
            {
                if (current is RectTransform rect)
                {
                    firstRect = rect;
                }

                if (current.GetComponent<Selectable>() != null)
                {
                    return current as RectTransform ?? firstRect;
                }

                current = current.parent;
            }

            return firstRect;
        }

        return null;
    }

    /// <summary>
    /// Counts the transform and each ancestor, so a scene-root object has depth 1.
    /// </summary>
    private static int GetDepth(Transform transform)
    {
        int depth = 0;
        Transform current = transform;
        while (current != null)
        {
            depth++;
            current = current.parent;
        }

        return depth;
    }

    /// <summary>
    /// Slash-separated names from the scene root, used in log messages; "&lt;null&gt;" for a
    /// missing transform.
    /// </summary>
    private static string GetHierarchyPath(Transform transform)
    {
        if (transform == null)
        {
            return "<null>";
        }

        List<string> names = new();
        Transform current = transform;

        while (current != null)
        {
            names.Add(current.name);
            current = current.parent;
        }

        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>
    /// Sets position and scale absolutely from the base, so repeated calls give the same result;
    /// skipped when uncaptured or destroyed.
    /// </summary>
    private static void ApplyNativeRectTransform(RectTransform rect, bool captured, Vector2 basePosition, Vector3 baseScale, float x, float y, float scale)
    {
        if (!captured || rect == null)
        {
            return;
        }

        rect.anchoredPosition = basePosition + new Vector2(x, y);
        rect.localScale = Vector3.Scale(baseScale, new Vector3(scale, scale, 1f));
    }

    /// <summary>
    /// Puts every stock change back. Locks are undone first so the BACK button returns to its
    /// original parent, order and layout element before its base values are set again. Points are
    /// restored and forgotten, decorations and banner restored, each captured rect returned to its
    /// base, the stock next button's graphics and activeSelf restored, the replacement NEXT
    /// destroyed, and MAP and READY given back their CanvasGroup values and activeSelf.
    /// </summary>
    private void RestoreNativeLayoutTargets()
    {
        RestoreNativeNavigationButtonLocks();

        if (_nativeNextHoverPlate != null)
        {
            if (_nativeNextHoverPlateOwned)
            {
                UnityEngine.Object.Destroy(_nativeNextHoverPlate.gameObject);
            }
            else if (_nativeNextHoverPlateBaseCaptured)
            {
                _nativeNextHoverPlate.rectTransform.anchoredPosition =
                    _nativeNextHoverPlateBasePosition;
            }

            _nativeNextHoverPlate = null;
            _nativeNextHoverPlateOwned = false;
            _nativeNextHoverPlateBaseCaptured = false;
            _nativeNextHoverPlateBasePosition = Vector2.zero;
        }

        foreach (NativeLocationPointState state in _nativeLocationPoints.Values)
        {
            if (state.Root == null)
            {
                continue;
            }

            state.Root.anchoredPosition = state.BasePosition;
            state.Root.localScale = state.BaseScale;
            state.Root.gameObject.SetActive(state.BaseActiveSelf);
        }

        _nativeLocationPoints.Clear();
        RestoreNativeMapArtworkAndPaths();
        RestoreNativeConditionsBanner();

        if (_nativeBackCaptured && _nativeBackRect != null)
        {
            _nativeBackRect.anchoredPosition = _nativeBackBasePosition;
            _nativeBackRect.localScale = _nativeBackBaseScale;
        }

        if (_nativeTimeCaptured && _nativeTimeRect != null)
        {
            _nativeTimeRect.anchoredPosition = _nativeTimeBasePosition;
            _nativeTimeRect.localScale = _nativeTimeBaseScale;
        }

        if (_nativeWeatherCaptured && _nativeWeatherRect != null)
        {
            _nativeWeatherRect.anchoredPosition = _nativeWeatherBasePosition;
            _nativeWeatherRect.localScale = _nativeWeatherBaseScale;
        }

        if (_nativeWeatherIconCaptured && _nativeWeatherIconRect != null)
        {
            _nativeWeatherIconRect.anchoredPosition = _nativeWeatherIconBasePosition;
            _nativeWeatherIconRect.localScale = _nativeWeatherIconBaseScale;
        }

        if (_nativeLocationInfoCaptured && _nativeLocationInfoRect != null)
        {
            _nativeLocationInfoRect.anchoredPosition = _nativeLocationInfoBasePosition;
            _nativeLocationInfoRect.localScale = _nativeLocationInfoBaseScale;
        }

        if (_nativeBackButtonCaptured && _nativeBackButtonRect != null)
        {
            _nativeBackButtonRect.anchoredPosition = _nativeBackButtonBasePosition;
            _nativeBackButtonRect.localScale = _nativeBackButtonBaseScale;
        }

        if (_nativeNextButtonCaptured && _nativeNextButtonRect != null)
        {
            foreach (NativeGraphicState state in _suppressedNativeNextGraphics)
            {
                if (state.Graphic != null)
                {
                    state.Graphic.enabled = state.Enabled;
                }
            }

            _suppressedNativeNextGraphics.Clear();
            _nativeNextButtonRect.anchoredPosition = _nativeNextButtonBasePosition;
            _nativeNextButtonRect.localScale = _nativeNextButtonBaseScale;
            _nativeNextButtonRect.gameObject.SetActive(_nativeNextButtonBaseActiveSelf);
        }

        if (_locationNextButton != null)
        {
            UnityEngine.Object.Destroy(_locationNextButton.gameObject);
            _locationNextButton = null;
            _locationNextButtonRect = null;
            _locationNextButtonLabel = null;
        }

        if (_nativeMapButtonCaptured && _nativeMapButtonObject != null)
        {
            // The CanvasGroup is restored before reactivation, so the control comes back with its
            // original visibility.
            RestoreNativeButtonSuppression(ref _nativeMapButtonSuppression);
            _nativeMapButtonObject.SetActive(_nativeMapButtonBaseActiveSelf);
        }

        if (_nativeReadyButtonCaptured && _nativeReadyButtonObject != null)
        {
            RestoreNativeButtonSuppression(ref _nativeReadyButtonSuppression);
            _nativeReadyButtonObject.SetActive(_nativeReadyButtonBaseActiveSelf);
        }
    }

    /// <summary>
    /// Records a created element and its build-time position and scale under a key; reusing a key
    /// replaces the old record.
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
    /// Sets the element to its base plus (x, y); unknown keys and destroyed rects are ignored.
    /// </summary>
    private void ApplyLayoutOffset(string key, float x, float y)
    {
        if (!_layoutRects.TryGetValue(key, out RectTransform rect) ||
            rect == null ||
            !_layoutBasePositions.TryGetValue(key, out Vector2 basePosition))
        {
            return;
        }

        rect.anchoredPosition = basePosition + new Vector2(x, y);
    }

    /// <summary>
    /// Multiplies the element's base scale by scale in X and Y, keeping Z.
    /// </summary>
    private void ApplyLayoutScale(string key, float scale)
    {
        if (!_layoutRects.TryGetValue(key, out RectTransform rect) ||
            rect == null ||
            !_layoutBaseScales.TryGetValue(key, out Vector3 baseScale))
        {
            return;
        }

        rect.localScale = Vector3.Scale(baseScale, new Vector3(scale, scale, 1f));
    }

    /// <summary>
    /// Creates a centre-anchored coloured panel; its image ignores raycasts, so it never blocks
    /// clicks on stock controls underneath.
    /// </summary>
    private GameObject CreatePanel(string name, Transform parent, Vector2 position, Vector2 size, Color color)
    {
        GameObject go = CreateRectObject(name, parent);
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f,
0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        Image image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;

        return go;
    }

    /// <summary>
    /// Creates a centre-anchored, non-wrapping, non-raycast text in the stock font when one was
    /// found.
    /// </summary>
    private TextMeshProUGUI CreateText(string name, Transform parent, string value, float fontSize, FontStyles style, TextAlignmentOptions alignment, Vector2 position, Vector2 size, Color color)
    {
        GameObject go = CreateRectObject(name, parent);
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f,
0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;

        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.text = value;
        tmp.fontSize = fontSize;
        tmp.fontStyle = style;
        tmp.alignment = alignment;
        tmp.color = color;
        tmp.enableWordWrapping = false;
        tmp.raycastTarget = false;

        if (_font != null)
        {
            tmp.font = _font;
        }

        return tmp;
    }

    /// <summary>
    /// SetParent with worldPositionStays false keeps the new object's local defaults instead of
    /// preserving a world position.
    /// </summary>
    private static GameObject CreateRectObject(string name, Transform parent)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// Anchors to the parent's corners with zero offsets, so the rect fills the parent at any
    /// resolution.
    /// </summary>
    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Final teardown when the screen is destroyed: static render subscriptions go first so no
    /// callback can reach a half-restored view, then the preview, the settings subscriptions, the
    /// stock layout and the headings.
    /// </summary>
    private void OnDestroy()
    {
        if (_firstRenderScheduled)
        {
            Canvas.willRenderCanvases -= OnFirstCanvasRender;
            _firstRenderScheduled = false;
        }

        CancelNativeLocationFinalize();
        CancelLocationSelectionNavigationRefresh();
        PreRaidLocationModelPreviewLease.DetachDisplay();
        _selectedModelDisplay = null;
        UnbindSettings();
        RestoreNativeLayoutTargets();
        RestoreNativeHeadingTexts();
    }

    /// <summary>
    /// Graphic with the enabled state it had when first captured.
    /// </summary>
    private readonly struct NativeGraphicState
    {
        internal NativeGraphicState(Graphic graphic, bool enabled)
        {
            Graphic = graphic;
            Enabled = enabled;
        }
        internal Graphic Graphic { get; }
        internal bool Enabled { get; }
    }

    /// <summary>
    /// Added to a location point's click object; a click schedules a navigation refresh on the
    /// owning view, and nothing happens before Initialize.
    /// </summary>
    private sealed class LocationSelectionRefreshRelay :
        MonoBehaviour,
        IPointerClickHandler
    {
        private PreRaidLocationSelectionView _owner;

        internal void Initialize(PreRaidLocationSelectionView owner)
        {
            _owner = owner;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            _owner?.ScheduleLocationSelectionNavigationRefresh();
        }
    }

    private sealed class NativeNextHoverForwarder :
        MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        private DefaultUIButton _defaultButton;
        private Button _unityButton;
        private Image _hoverPlate;
        private bool _hovered;
        private bool _normalPlateColorCaptured;
        private Color _normalPlateColor;

        internal void Initialize(
            DefaultUIButton defaultButton,
            Button unityButton,
            Image hoverPlate)
        {
            _defaultButton = defaultButton;
            _unityButton = unityButton;

            if (_hoverPlate != hoverPlate)
            {
                _hoverPlate = hoverPlate;
                _normalPlateColorCaptured = _hoverPlate != null;
                _normalPlateColor = _hoverPlate != null
                    ? _hoverPlate.color
                    : Color.clear;
            }

            ApplyPlate(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!IsNativeTargetInteractable())
            {
                return;
            }

            GameObject target = GetNativeTarget();
            if (target == null)
            {
                return;
            }

            _hovered = true;

            // Forward first so EFT's own hover callbacks can run, then
            // show the replacement plate.
            ExecuteEvents.Execute(
                target,
                eventData,
                ExecuteEvents.pointerEnterHandler);

            ApplyPlate(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            ForwardPointerExit(eventData);
        }

        private void OnDisable()
        {
            if (!_hovered || EventSystem.current == null)
            {
                _hovered = false;
                ApplyPlate(false);
                return;
            }

            ForwardPointerExit(new PointerEventData(EventSystem.current));
        }

        private void ForwardPointerExit(PointerEventData eventData)
        {
            if (!_hovered)
            {
                return;
            }

            _hovered = false;

            GameObject target = GetNativeTarget();
            if (target != null)
            {
                ExecuteEvents.Execute(
                    target,
                    eventData,
                    ExecuteEvents.pointerExitHandler);
            }

            // Restore unconditionally so the plate does not stay visible.
            ApplyPlate(false);
        }

        private void ApplyPlate(bool visible)
        {
            if (_hoverPlate == null)
            {
                return;
            }

            _hoverPlate.color = visible
                ? Color.white
                : (_normalPlateColorCaptured
                    ? _normalPlateColor
                    : new Color(1f, 1f, 1f, 0f));
        }

        private GameObject GetNativeTarget()
        {
            if (_defaultButton != null)
            {
                return _defaultButton.gameObject;
            }

            return _unityButton != null
                ? _unityButton.gameObject
                : null;
        }

        private bool IsNativeTargetInteractable()
        {
            if (_defaultButton != null)
            {
                return _defaultButton.Interactable;
            }

            return _unityButton != null && _unityButton.interactable;
        }
    }

    /// <summary>
    /// GameObject with its activeSelf at capture.
    /// </summary>
    private readonly struct NativeObjectState
    {
        internal NativeObjectState(GameObject gameObject, bool activeSelf)
        {
            GameObject = gameObject;
            ActiveSelf = activeSelf;
        }
        internal GameObject GameObject { get; }
        internal bool ActiveSelf { get; }
    }

    /// <summary>
    /// CanvasGroup values from before hiding, and whether the group was added during capture and
    /// must be destroyed on restore.
    /// </summary>
    private readonly struct NativeCanvasGroupState
    {
        internal NativeCanvasGroupState(CanvasGroup group, float alpha, bool interactable, bool blocksRaycasts, bool addedByUs)
        {
            Group = group;
            Alpha = alpha;
            Interactable = interactable;
            BlocksRaycasts = blocksRaycasts;
            AddedByUs = addedByUs;
        }
        internal CanvasGroup Group { get; }
        internal float Alpha { get; }
        internal bool Interactable { get; }
        internal bool BlocksRaycasts { get; }
        internal bool AddedByUs { get; }
    }

    /// <summary>
    /// Location point captured under the map: its label, root, and the root's position, scale and
    /// activeSelf at capture, which are the bases for settings and restore.
    /// </summary>
    private sealed class NativeLocationPointState
    {
        internal NativeLocationPointState(string label, RectTransform root, Vector2 basePosition, Vector3 baseScale, bool baseActiveSelf)
        {
            Label = label;
            Root = root;
            BasePosition = basePosition;
            BaseScale = baseScale;
            BaseActiveSelf = baseActiveSelf;
        }

        internal string Label { get; }
        internal RectTransform Root { get; }
        internal Vector2 BasePosition { get; }
        internal Vector3 BaseScale { get; }
        internal bool BaseActiveSelf { get; }
    }

    /// <summary>
    /// Snapshot of a navigation button taken when it is locked: parent, sibling index, anchors,
    /// pivot, position, size, scale, rotation, and the LayoutElement whose ignoreLayout was
    /// switched on. A default value has no rect and counts as not locked.
    /// </summary>
    private readonly struct NativeNavigationLockState
    {
        private readonly RectTransform _rect;
        private readonly Transform _parent;
        private readonly int _siblingIndex;
        private readonly Vector2 _anchorMin;
        private readonly Vector2 _anchorMax;
        private readonly Vector2 _pivot;
        private readonly Vector2 _anchoredPosition;
        private readonly Vector2 _sizeDelta;
        private readonly Vector3 _localScale;
        private readonly Quaternion _localRotation;
        private readonly LayoutElement _layoutElement;
        private readonly bool _layoutElementAddedByUs;
        private readonly bool _layoutElementOriginalIgnoreLayout;

        private NativeNavigationLockState(
            RectTransform rect,
            Transform parent,
            int siblingIndex,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Vector2 pivot,
            Vector2 anchoredPosition,
            Vector2 sizeDelta,
            Vector3 localScale,
            Quaternion localRotation,
            LayoutElement layoutElement,
            bool layoutElementAddedByUs,
            bool layoutElementOriginalIgnoreLayout)
        {
            _rect = rect;
            _parent = parent;
            _siblingIndex = siblingIndex;
            _anchorMin = anchorMin;
            _anchorMax = anchorMax;
            _pivot = pivot;
            _anchoredPosition = anchoredPosition;
            _sizeDelta = sizeDelta;
            _localScale = localScale;
            _localRotation = localRotation;

            _layoutElement = layoutElement;
            _layoutElementAddedByUs = layoutElementAddedByUs;
            _layoutElementOriginalIgnoreLayout = layoutElementOriginalIgnoreLayout;
        }

        internal bool Locked =>
            _rect != null &&
            _parent != null;

        /// <summary>
        /// Records the rect's state, adds a LayoutElement if missing, and sets ignoreLayout so a
        /// layout group on the parent stops positioning it; the parent is marked for rebuild so its
        /// other children are laid out without it. A rect without a parent gives default.
        /// </summary>
        internal static NativeNavigationLockState Lock(
            RectTransform rect,
            Transform stableParent)
        {
            if (rect == null || rect.parent == null)
            {
                return default;
            }

            LayoutElement layoutElement =
                rect.GetComponent<LayoutElement>();

            bool addedByUs = false;
            bool originalIgnoreLayout = false;

            if (layoutElement == null)
            {
                layoutElement =
                    rect.gameObject.AddComponent<LayoutElement>();

                addedByUs = true;
            }
            else
            {
                originalIgnoreLayout =
                    layoutElement.ignoreLayout;
            }

            NativeNavigationLockState state = new(
                rect,
                rect.parent,
                rect.GetSiblingIndex(),
                rect.anchorMin,
                rect.anchorMax,
                rect.pivot,
                rect.anchoredPosition,
                rect.sizeDelta,
                rect.localScale,
                rect.localRotation,
                layoutElement,
                addedByUs,
                originalIgnoreLayout);

            layoutElement.ignoreLayout = true;

            if (rect.parent is RectTransform parentRect)
            {
                LayoutRebuilder.MarkLayoutForRebuild(parentRect);
            }

            return state;
        }

        /// <summary>
        /// Returns the rect to its recorded parent and values, clamps the sibling index to the
        /// parent's current child count, and removes or resets the LayoutElement. Example: a saved
        /// index of 5 under a parent now holding 3 children becomes 2. Destroy of an added
        /// LayoutElement takes effect at the end of the frame.
        /// </summary>
        internal void Restore()
        {
            if (_rect == null || _parent == null)
            {
                return;
            }

            if (_rect.parent != _parent)
            {
                _rect.SetParent(_parent, false);
            }

            _rect.anchorMin = _anchorMin;
            _rect.anchorMax = _anchorMax;
            _rect.pivot = _pivot;
            _rect.anchoredPosition = _anchoredPosition;
            _rect.sizeDelta = _sizeDelta;
            _rect.localScale = _localScale;
            _rect.localRotation = _localRotation;
            int maxSiblingIndex = Math.Max(0, _parent.childCount - 1);
            _rect.SetSiblingIndex(Math.Min(_siblingIndex, maxSiblingIndex));

            if (_layoutElement != null)
            {
                if (_layoutElementAddedByUs)
                {
                    UnityEngine.Object.Destroy(_layoutElement);
                }
                else
                {
                    _layoutElement.ignoreLayout =
                        _layoutElementOriginalIgnoreLayout;
                }
            }

            if (_parent is RectTransform parentRect)
            {
                LayoutRebuilder.MarkLayoutForRebuild(
                    parentRect);
            }
        }
    }

    /// <summary>
    /// Heading text with the enabled state it had when first captured.
    /// </summary>
    private readonly struct NativeTextState
    {
        internal NativeTextState(TMP_Text text, bool enabled)
        {
            Text = text;
            Enabled = enabled;
        }
        internal TMP_Text Text { get; }
        internal bool Enabled { get; }
    }
}
