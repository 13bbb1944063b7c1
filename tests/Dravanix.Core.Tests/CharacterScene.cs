using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Dravanix.Core.PreRaid.UI;
using EFT.UI;
using EFT.UI.Matchmaker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dravanix.Core.Tests
{
    /// <summary>One side's model preview as the menu scene holds it: view, PlayerBody, camera, Main Light, portrait.</summary>
    internal sealed class ModelSide
    {
        public PlayerModelView View;
        public Transform Body;
        public Camera Camera;
        public Light Light;
        public RawImage Portrait;
        public RenderTexture Texture;
    }

    /// <summary>The side-selection screen built as the game's prefab is; its Awake (and the plug-in's postfix) runs on activation.</summary>
    internal sealed class CharacterScene : IDisposable
    {
        public static readonly Vector3 BodyBase = new Vector3(0f, -1f, 2f);
        public static readonly TMP_FontAsset Font = new TMP_FontAsset { name = "GameFont" };

        private readonly List<Action> _restoreSettings = new List<Action>();
        private readonly GameObject _menuScene;

        public readonly MatchMakerSideSelectionScreen Screen;
        public readonly Button PmcBig, ScavBig;
        public readonly DefaultUIButton Back, Next;
        public readonly RectTransform PmcHighlight, ScavHighlight;
        public readonly GameObject BackSpawner, NextSpawner;
        public readonly Image Title, DescriptionBackground, Backdrop, BackGlow;
        public readonly ModelSide Pmc, Scav;
        public int BackClicks, NextClicks;

        public CharacterScene(Action<MatchMakerSideSelectionScreen> beforeAwake = null, Type screenType = null)
        {
            _ = TestHost.Plugin;
            _menuScene = new GameObject("MenuScene");
            GameObject go = new GameObject("SideSelectionScreen", typeof(RectTransform));
            go.SetActive(false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(1920f, 1080f);
            Screen = (MatchMakerSideSelectionScreen)go.AddComponent(screenType ?? typeof(MatchMakerSideSelectionScreen));
            Transform t = go.transform;

            Backdrop = Rect<Image>(t, "Background", Vector2.zero, new Vector2(1920f, 1080f));
            Title = Rect<Image>(t, "Title", new Vector2(0f, 450f), new Vector2(600f, 80f));
            DescriptionBackground = Rect<Image>(Rect<RectTransform>(t, "Description", new Vector2(0f, 300f), new Vector2(800f, 100f)), "Background", Vector2.zero, new Vector2(800f, 100f));
            PmcBig = BigButton(t, "PMC", new Vector2(400f, 0f));
            ScavBig = BigButton(t, "SCAV", new Vector2(-400f, 0f));
            PmcHighlight = Rect<Image>(t, "PMCSelected", new Vector2(400f, -320f), new Vector2(200f, 60f)).rectTransform;
            ScavHighlight = Rect<Image>(t, "ScavSelected", new Vector2(-400f, -320f), new Vector2(200f, 60f)).rectTransform;
            Back = NavButton(t, "BackButton", "BACK", new Vector2(-800f, -480f));
            Next = NavButton(t, "NextButton", "NEXT", new Vector2(800f, -480f));
            Back.OnClick.AddListener(() => BackClicks++);
            Next.OnClick.AddListener(() => NextClicks++);
            BackGlow = Rect<Image>(t, "NavBackground", new Vector2(-700f, -470f), new Vector2(300f, 80f));
            BackSpawner = Rect<RectTransform>(t, "BackSpawner", new Vector2(-800f, -400f), Vector2.zero).gameObject;
            NextSpawner = Rect<RectTransform>(t, "NextSpawner", new Vector2(800f, -400f), Vector2.zero).gameObject;
            NextSpawner.SetActive(false);
            Pmc = Model(t, "PMC", new Vector2(400f, 50f));
            Scav = Model(t, "Scav", new Vector2(-400f, 50f));

            Screen._pmcBigButton = PmcBig;
            Screen._savagesBigButton = ScavBig;
            Screen._pmcButton = PmcHighlight;
            Screen._savagesButton = ScavHighlight;
            Screen._backButton = Back;
            Screen._nextButton = Next;
            Screen._pmcModelView = Pmc.View;
            Screen._savageModelView = Scav.View;
            Screen._backButtonSpawner = BackSpawner;
            Screen._nextButtonSpawner = NextSpawner;
            beforeAwake?.Invoke(Screen);
            go.SetActive(true);
        }

        public static DravanixConfig Settings => DravanixPlugin.Instance.Settings;

        public GameObject Root => Screen.transform.Find("DravanixPreRaidCharacterSelection")?.gameObject;

        public RectTransform Content => (RectTransform)Root.transform.Find("Content");

        public RectTransform ModelLayer => (RectTransform)Root.transform.Find("ModelLayer");

        public Button Custom(string name) => Content.Find(name).GetComponent<Button>();

        /// <summary>Changes a setting (raising SettingChanged) and puts the old value back on Dispose.</summary>
        public void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _restoreSettings.Add(() => entry.Value = old);
            entry.Value = value;
        }

        public void Dispose()
        {
            PreRaidLocationModelPreviewLease.Release();
            Object.DestroyImmediate(Screen.gameObject);
            Object.DestroyImmediate(_menuScene);
            _restoreSettings.Reverse();
            _restoreSettings.ForEach(r => r());
        }

        private static T Rect<T>(Transform parent, string name, Vector2 position, Vector2 size) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect as T ?? go.AddComponent<T>();
        }

        public static T Child<T>(Transform parent, string name) where T : Component
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.transform as T ?? go.AddComponent<T>();
        }

        private static Button BigButton(Transform screen, string label, Vector2 position)
        {
            Image image = Rect<Image>(screen, label + "BigButton", position, new Vector2(500f, 700f));
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            TextMeshProUGUI text = Rect<TextMeshProUGUI>(image.transform, "Label", new Vector2(0f, -300f), new Vector2(400f, 60f));
            text.text = label;
            text.font = Font;
            return button;
        }

        private static DefaultUIButton NavButton(Transform screen, string name, string label, Vector2 position)
        {
            DefaultUIButton button = Rect<DefaultUIButton>(screen, name, position, new Vector2(200f, 50f));
            Rect<Image>(button.transform, "View", Vector2.zero, new Vector2(200f, 50f)).sprite = new Sprite { name = name + "Sprite" };
            Rect<TextMeshProUGUI>(button.transform, "Label", Vector2.zero, new Vector2(200f, 50f)).text = label;
            return button;
        }

        private ModelSide Model(Transform screen, string side, Vector2 portraitPosition)
        {
            ModelSide m = new ModelSide();
            GameObject view = new GameObject(side + "ModelView");
            view.transform.SetParent(_menuScene.transform, false);
            m.View = view.AddComponent<PlayerModelView>();
            m.Body = Child<Transform>(view.transform, "PlayerBody");
            m.Body.localPosition = BodyBase;
            m.View._playerBody = m.Body;
            m.Texture = new RenderTexture(512, 1024, 16, RenderTextureFormat.ARGB32) { name = side + "RT" };
            m.Camera = Child<Camera>(view.transform, "Camera");
            m.Camera.targetTexture = m.Texture;
            m.Light = Child<Light>(view.transform, "Main Light");
            m.Light.transform.localPosition = new Vector3(1f, 1f, 1f);
            m.Light.type = LightType.Spot;
            m.Light.intensity = 2f;
            m.Light.enabled = false;
            m.Portrait = Rect<RawImage>(screen, side + "PlayerMV", portraitPosition, new Vector2(256f, 512f));
            m.Portrait.texture = m.Texture;
            return m;
        }
    }
}
