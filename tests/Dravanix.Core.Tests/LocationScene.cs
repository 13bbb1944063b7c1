/*
 * Builds small Unity object trees shaped like two game screens so the pre-raid tests can drive
 * them. LocationScene assembles an inactive location-selection screen, fills its private fields,
 * and records every RectTransform's anchored position into Base. It then activates the screen, so
 * Awake and the plug-in's postfix run against a complete hierarchy. ModelRig builds a model
 * preview with a body, a root-level camera rendering into a texture, and a child light. Its
 * Prepare hands these to the lease, with callbacks that count restores and lights and keep the
 * returned texture. Each class owns its objects and destroys them in Dispose.
 */
using System;
using System.Collections.Generic;
using EFT.UI;
using EFT.UI.Matchmaker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Dravanix.Core.Tests.Parts;
using Object = UnityEngine.Object;

namespace Dravanix.Core.Tests
{
    /// <summary>
    /// The location screen as the game's prefab lays it out; its Awake (and the plug-in's postfix) runs on
    /// activation, after the fields are filled.
    /// </summary>
    internal sealed class LocationScene : IDisposable
    {
        /// <summary>
        /// Twelve point labels. Each label's index fixes its point's position in the constructor,
        /// and the count matches the total the tests expect in warnings such as "(0/12)".
        /// </summary>
        public static readonly string[] Labels =
        {
            "THE LAB", "GROUND ZERO", "WOODS", "STREETS OF TARKOV", "FACTORY", "CUSTOMS",
            "LIGHTHOUSE", "RESERVE", "THE LABYRINTH", "INTERCHANGE", "SHORELINE", "TERMINAL"
        };

        /// <summary>
        /// Root of everything the scene builds, so destroying it in Dispose removes the whole
        /// screen at once.
        /// </summary>
        private readonly GameObject _canvas = new GameObject("Canvas", typeof(RectTransform));

        /// <summary>
        /// Holds each RectTransform's anchored position, recorded before the screen is activated.
        /// Tests compare current positions against these untouched values.
        /// </summary>
        public readonly Dictionary<RectTransform, Vector2> Base = new();
        /// <summary>
        /// Each point root, keyed by its label, which is also the key used for per-location
        /// settings in the tests.
        /// </summary>
        public readonly Dictionary<string, RectTransform> Points = new();
        public readonly MatchMakerSelectionLocationScreen Screen;
        public readonly TMP_Text Heading;
        public readonly Image MapArt, Banner, WeatherImage;
        public readonly RectTransform Paths, Route, Time, Weather, WeatherIcon, Info, Navigation, Back, NextRoot;
        public readonly DefaultUIButton Next, MapButton, Ready;
        /// <summary>
        /// Counts how many times the native Next button's OnClick fired, so tests can check that
        /// clicks are forwarded.
        /// </summary>
        public int NextClicks;

        /// <summary>
        /// Passing false for mapLabels gives every point button an empty label, so no point can be
        /// matched by text. pathsName renames the container that holds the points.
        /// </summary>
        public LocationScene(bool mapLabels = true, string pathsName = "Paths Container")
        {
            ((RectTransform)_canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            RectTransform screen = Rect<RectTransform>(_canvas.transform, "MatchMakerSelectionLocationScreen", 0, 0, 1920, 1080);
            // The screen stays inactive while components are added and fields are wired, so Awake
            // is deferred until the SetActive(true) at the end of the constructor.
            screen.gameObject.SetActive(false);
            Screen = screen.gameObject.AddComponent<MatchMakerSelectionLocationScreen>();
            Heading = Label(screen, "SELECT LOCATION");

            MapArt = Rect<Image>(screen, "Map", -200, 0, 1000, 700);
            Paths = Rect<RectTransform>(MapArt.transform, pathsName, 0, 0, 1000, 700);
            for (int i = 0; i < Labels.Length; i++)
            {
                // Spreads the points along a staggered line. For example, WOODS at index 2 lands
                // at (-400 + 140, 80 * 2) = (-260, 160).
                RectTransform point = Rect<RectTransform>(Paths, "Point", -400 + 70 * i, 80 * (i % 3), 60, 60);
                Button button = Rect<Button>(point, "Button", 0, 0, 60, 60);
                // Clicking any point makes the native Next button interactable, which mimics
                // choosing a location.
                button.onClick.AddListener(() => Next.Interactable = true);
                Label(button.transform, mapLabels ? Labels[i] : "");
                Points[Labels[i]] = point;
            }
            // Route is a non-point sibling under Paths, so tests can see whether map decorations
            // are hidden.
            Route = Rect<Image>(Paths, "Route", 0, 0, 900, 600).rectTransform;

            LocationTimePanel timePanel = Rect<LocationTimePanel>(screen, "Conditions Panel", 600, 300, 400, 200);
            Transform conditions = timePanel.transform;
            Banner = Rect<Image>(conditions, "Background", 0, 0, 400, 60);
            Time = Rect<RectTransform>(conditions, "TimePhaseContainer", -100, 40, 150, 40);
            Label(Time, "12:00");
            Rect<Button>(Time, "Day", 0, -20, 60, 20);
            Weather = Rect<RectTransform>(conditions, "Weather Caption", 60, 40, 120, 30);
            Label(Weather, "WEATHER");
            WeatherImage = Rect<Image>(conditions, "Weather", 160, 40, 40, 40);
            WeatherIcon = WeatherImage.rectTransform;
            // Fills the time panel's private references to the time and weather objects it
            // controls.
            timePanel._timePanel = Time;
            timePanel._weatherIcon = WeatherIcon.gameObject;

            Info = Rect<Image>(screen, "Location Info", 600, -100, 400, 300).rectTransform;

            Navigation = Rect<RectTransform>(screen, "Navigation", 0, -480, 1600, 80);
            Back = (RectTransform)NavButton(Navigation, "BACKButton", "BACK", -700, 0).transform;
            Next = NavButton(Navigation, "NEXTButton", "NEXT", 700, 0);
            NextRoot = (RectTransform)Next.transform;
            Next.OnClick.AddListener(() => NextClicks++);
            MapButton = NavButton(screen, "MAPButton", "MAP", -700, 0);
            Ready = NavButton(screen, "READYButton", "READY", 200, 0);

            Screen._nextButton = Next;
            Screen._mapButton = MapButton;
            Screen._readyButton = Ready;
            Screen._locationTimePanel = timePanel;
            Screen._locationInfo = Info.gameObject.AddComponent<LocationInfoPanel>();
            // The true argument includes inactive children. Running this before activation means
            // Base holds the layout before the plug-in moves anything.
            foreach (RectTransform rect in screen.GetComponentsInChildren<RectTransform>(true))
            {
                Base[rect] = rect.anchoredPosition;
            }

            screen.gameObject.SetActive(true);
        }

        /// <summary>The overlay object at a path under the screen, or null.</summary>
        public Transform Overlay(string path = null) => Screen.transform.Find("DravanixPreRaidLocationSelection" + (path == null ? "" : "/" + path));

        public void Dispose() => Object.DestroyImmediate(_canvas);
    }

    /// <summary>The character screen's model preview: a PlayerModelView with its body, a scene-root camera and its light.</summary>
    internal sealed class ModelRig : IDisposable
    {
        /// <summary>
        /// Root of the character screen. Sibling is created first, so the PlayerModelView sits at
        /// sibling index 1.
        /// </summary>
        public readonly GameObject Holder = new GameObject("CharacterScreen");
        public readonly PlayerModelView View;
        public readonly Transform Body;
        public readonly Animator Animator;
        public readonly Camera Camera;
        /// <summary>
        /// The camera renders into this 512×512 texture with 24-bit depth; tests compare it by
        /// identity.
        /// </summary>
        public readonly RenderTexture Texture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
        /// <summary>
        /// Lights and Restores count the lease's light and restore callbacks. Returned keeps the
        /// texture handed back on return.
        /// </summary>
        public int Lights, Restores;
        public RenderTexture Returned;

        public ModelRig()
        {
            Child<Transform>(Holder.transform, "Sibling");
            View = Child<PlayerModelView>(Holder.transform, "PlayerModelView");
            Body = View._playerBody = Child<Transform>(View.transform, "MenuPlayer");
            Body.localPosition = new Vector3(0f, 0f, 2f);
            Animator = Body.gameObject.AddComponent<Animator>();
            // Starts at CullCompletely, so tests can see the lease switch it to AlwaysAnimate and
            // later put it back.
            Animator.cullingMode = AnimatorCullingMode.CullCompletely;
            // The camera is created at scene root, outside Holder, so tests can check that it is
            // reparented under the host and later returned to no parent.
            Camera = new GameObject("ModelCamera").AddComponent<Camera>();
            Camera.transform.position = new Vector3(1f, 2f, 3f);
            Camera.targetTexture = Texture;
            Child<Light>(Camera.transform, "Light");
        }

        /// <summary>
        /// Returns TryPrepare's result. The lease gets the view, body, camera and the camera's
        /// child light, plus callbacks that bump Restores and Lights and record the returned
        /// texture.
        /// </summary>
        public bool Prepare(string side) => Dravanix.Core.PreRaid.UI.PreRaidLocationModelPreviewLease.TryPrepare(
            side, View, null, Body, Camera, Camera.GetComponentInChildren<Light>(), () => Restores++, rt => Returned = rt, () => Lights++);

        /// <summary>
        /// The camera is not under Holder, so it needs its own destroy call.
        /// </summary>
        public void Dispose()
        {
            Object.DestroyImmediate(Holder);
            Object.DestroyImmediate(Camera.gameObject);
        }
    }
}
