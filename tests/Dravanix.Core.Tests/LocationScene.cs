using System;
using System.Collections.Generic;
using EFT.UI;
using EFT.UI.Matchmaker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dravanix.Core.Tests
{
    /// <summary>
    /// The location screen as the game's prefab lays it out; its Awake (and the plug-in's postfix) runs on
    /// activation, after the fields are filled.
    /// </summary>
    internal sealed class LocationScene : IDisposable
    {
        public static readonly string[] Labels =
        {
            "THE LAB", "GROUND ZERO", "WOODS", "STREETS OF TARKOV", "FACTORY", "CUSTOMS",
            "LIGHTHOUSE", "RESERVE", "THE LABYRINTH", "INTERCHANGE", "SHORELINE", "TERMINAL"
        };

        private readonly GameObject _canvas = new GameObject("Canvas", typeof(RectTransform));

        public readonly Dictionary<RectTransform, Vector2> Base = new();
        public readonly Dictionary<string, RectTransform> Points = new();
        public readonly MatchMakerSelectionLocationScreen Screen;
        public readonly TMP_Text Heading;
        public readonly Image MapArt, Banner, WeatherImage;
        public readonly RectTransform Paths, Route, Time, Weather, WeatherIcon, Info, Navigation, Back, NextRoot;
        public readonly DefaultUIButton Next, MapButton, Ready;
        public int NextClicks;

        public LocationScene(bool mapLabels = true, string pathsName = "Paths Container")
        {
            ((RectTransform)_canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            RectTransform screen = Rect("MatchMakerSelectionLocationScreen", _canvas.transform, 0, 0, 1920, 1080);
            screen.gameObject.SetActive(false);
            Screen = screen.gameObject.AddComponent<MatchMakerSelectionLocationScreen>();
            Heading = Label(screen, "SELECT LOCATION");

            RectTransform map = Rect("Map", screen, -200, 0, 1000, 700);
            MapArt = map.gameObject.AddComponent<Image>();
            Paths = Rect(pathsName, map, 0, 0, 1000, 700);
            for (int i = 0; i < Labels.Length; i++)
            {
                RectTransform point = Rect("Point", Paths, -400 + 70 * i, 80 * (i % 3), 60, 60);
                Button button = Rect("Button", point, 0, 0, 60, 60).gameObject.AddComponent<Button>();
                button.onClick.AddListener(() => Next.Interactable = true);
                Label(button.transform, mapLabels ? Labels[i] : "");
                Points[Labels[i]] = point;
            }
            Route = Rect("Route", Paths, 0, 0, 900, 600);
            Route.gameObject.AddComponent<Image>();

            RectTransform conditions = Rect("Conditions Panel", screen, 600, 300, 400, 200);
            LocationTimePanel timePanel = conditions.gameObject.AddComponent<LocationTimePanel>();
            Banner = Rect("Background", conditions, 0, 0, 400, 60).gameObject.AddComponent<Image>();
            Time = Rect("TimePhaseContainer", conditions, -100, 40, 150, 40);
            Label(Time, "12:00");
            Rect("Day", Time, 0, -20, 60, 20).gameObject.AddComponent<Button>();
            Weather = Rect("Weather Caption", conditions, 60, 40, 120, 30);
            Label(Weather, "WEATHER");
            WeatherIcon = Rect("Weather", conditions, 160, 40, 40, 40);
            WeatherImage = WeatherIcon.gameObject.AddComponent<Image>();
            timePanel._timePanel = Time;
            timePanel._weatherIcon = WeatherIcon.gameObject;

            Info = Rect("Location Info", screen, 600, -100, 400, 300);
            Info.gameObject.AddComponent<Image>();

            Navigation = Rect("Navigation", screen, 0, -480, 1600, 80);
            NavButton(Navigation, "BACK", -700, out Back);
            Next = NavButton(Navigation, "NEXT", 700, out NextRoot);
            Next.OnClick.AddListener(() => NextClicks++);
            MapButton = NavButton(screen, "MAP", -700, out _);
            Ready = NavButton(screen, "READY", 200, out _);

            Screen._nextButton = Next;
            Screen._mapButton = MapButton;
            Screen._readyButton = Ready;
            Screen._locationTimePanel = timePanel;
            Screen._locationInfo = Info.gameObject.AddComponent<LocationInfoPanel>();
            screen.gameObject.SetActive(true);
        }

        /// <summary>The overlay object at a path under the screen, or null.</summary>
        public Transform Overlay(string path = null) => Screen.transform.Find("DravanixPreRaidLocationSelection" + (path == null ? "" : "/" + path));

        /// <summary>A click as the event system delivers it: to every pointer-click handler on the object.</summary>
        public static void Click(Component target)
        {
            foreach (UnityEngine.EventSystems.IPointerClickHandler handler in target.GetComponents<UnityEngine.EventSystems.IPointerClickHandler>())
            {
                handler.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
            }
        }

        public void Dispose() => Object.DestroyImmediate(_canvas);

        private DefaultUIButton NavButton(Transform parent, string text, float x, out RectTransform root)
        {
            root = Rect(text + "Button", parent, x, 0, 200, 50);
            Rect("View", root, 0, 0, 200, 50).gameObject.AddComponent<Image>().sprite = new Sprite { name = "button_view" };
            Label(root, text);
            return root.gameObject.AddComponent<DefaultUIButton>();
        }

        private RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = Base[rect] = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private TMP_Text Label(Transform parent, string text)
        {
            TMP_Text label = Rect("Label", parent, 0, 0, 100, 30).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }
    }

    /// <summary>The character screen's model preview: a PlayerModelView with its body, a scene-root camera and its light.</summary>
    internal sealed class ModelRig : IDisposable
    {
        public readonly GameObject Holder = new GameObject("CharacterScreen");
        public readonly PlayerModelView View;
        public readonly Transform Body;
        public readonly Animator Animator;
        public readonly Camera Camera;
        public readonly RenderTexture Texture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
        public int Lights, Restores;
        public RenderTexture Returned;

        public ModelRig()
        {
            new GameObject("Sibling").transform.SetParent(Holder.transform, false);
            View = new GameObject("PlayerModelView").AddComponent<PlayerModelView>();
            View.transform.SetParent(Holder.transform, false);
            Body = View._playerBody = new GameObject("MenuPlayer").transform;
            Body.SetParent(View.transform, false);
            Body.localPosition = new Vector3(0f, 0f, 2f);
            Animator = Body.gameObject.AddComponent<Animator>();
            Animator.cullingMode = AnimatorCullingMode.CullCompletely;
            Camera = new GameObject("ModelCamera").AddComponent<Camera>();
            Camera.transform.position = new Vector3(1f, 2f, 3f);
            Camera.targetTexture = Texture;
            new GameObject("Light").AddComponent<Light>().transform.SetParent(Camera.transform, false);
        }

        public bool Prepare(string side) => Dravanix.Core.PreRaid.UI.PreRaidLocationModelPreviewLease.TryPrepare(
            side, View, null, Body, Camera, Camera.GetComponentInChildren<Light>(), () => Restores++, rt => Returned = rt, () => Lights++);

        public void Dispose()
        {
            Object.DestroyImmediate(Holder);
            Object.DestroyImmediate(Camera.gameObject);
        }
    }
}
