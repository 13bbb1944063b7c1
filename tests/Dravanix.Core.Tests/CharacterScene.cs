/*
 * Builds, for each test, a side-selection screen laid out like the game's prefab, plus a separate
 * MenuScene object that holds one model preview per side. It then wires the screen's serialized
 * fields to those parts and activates the screen, which runs Awake and the plug-in's postfix. The
 * optional beforeAwake callback gets the wired but still inactive screen, so a test can clear or
 * replace fields, or add objects that Awake must handle; screenType swaps in a subclass. Public
 * fields keep every stock part so tests can check what the overlay hides, moves and restores.
 * BackClicks and NextClicks count the clicks that reach the native navigation buttons.
 */
using System;
using Dravanix.Core.PreRaid.UI;
using EFT.UI;
using EFT.UI.Matchmaker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Dravanix.Core.Tests.Parts;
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
    internal sealed class CharacterScene : SettingChanges
    {
        /// <summary>
        /// Local position each PlayerBody starts at, which placement tests add offsets to: an X
        /// offset of 0.5 gives (0.5, -1, 2).
        /// </summary>
        public static readonly Vector3 BodyBase = new Vector3(0f, -1f, 2f);
        public static readonly TMP_FontAsset Font = new TMP_FontAsset { name = "GameFont" };

        /// <summary>
        /// Parent of both model views, kept apart from the screen; Dispose destroys it after the
        /// screen.
        /// </summary>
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
            // Read only for its side effect, before any screen exists.
            _ = TestHost.Plugin;
            _menuScene = new GameObject("MenuScene");
            GameObject go = new GameObject("SideSelectionScreen", typeof(RectTransform));
            // Built inactive so that Awake waits until every field below is wired; the
            // SetActive(true) at the end triggers it.
            go.SetActive(false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(1920f, 1080f);
            Screen = (MatchMakerSideSelectionScreen)go.AddComponent(screenType ?? typeof(MatchMakerSideSelectionScreen));
            Transform t = go.transform;

            Backdrop = Rect<Image>(t, "Background", 0f, 0f, 1920f, 1080f);
            Title = Rect<Image>(t, "Title", 0f, 450f, 600f, 80f);
            DescriptionBackground = Rect<Image>(Rect<RectTransform>(t, "Description", 0f, 300f, 800f, 100f), "Background", 0f, 0f, 800f, 100f);
            PmcBig = BigButton(t, "PMC", 400f);
            ScavBig = BigButton(t, "SCAV", -400f);
            PmcHighlight = Rect<Image>(t, "PMCSelected", 400f, -320f, 200f, 60f).rectTransform;
            ScavHighlight = Rect<Image>(t, "ScavSelected", -400f, -320f, 200f, 60f).rectTransform;
            Back = NavButton(t, "BackButton", "BACK", -800f, -480f);
            Next = NavButton(t, "NextButton", "NEXT", 800f, -480f);
            Back.OnClick.AddListener(() => BackClicks++);
            Next.OnClick.AddListener(() => NextClicks++);
            BackGlow = Rect<Image>(t, "NavBackground", -700f, -470f, 300f, 80f);
            BackSpawner = Rect<RectTransform>(t, "BackSpawner", -800f, -400f, 0f, 0f).gameObject;
            NextSpawner = Rect<RectTransform>(t, "NextSpawner", 800f, -400f, 0f, 0f).gameObject;
            // Only NextSpawner starts inactive, so a restore that puts back the captured state,
            // rather than switching everything on, leaves it off.
            NextSpawner.SetActive(false);
            Pmc = Model(t, "PMC", 400f);
            Scav = Model(t, "Scav", -400f);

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

        /// <summary>
        /// Null until the overlay is built, for example when a required control was missing at
        /// Awake.
        /// </summary>
        public GameObject Root => Screen.transform.Find("DravanixPreRaidCharacterSelection")?.gameObject;

        public RectTransform Content => (RectTransform)Root.transform.Find("Content");

        public RectTransform ModelLayer => (RectTransform)Root.transform.Find("ModelLayer");

        public Button Custom(string name) => Content.Find(name).GetComponent<Button>();

        public override void Dispose()
        {
            // The lease is released before the screen and the menu scene with its model views are
            // destroyed, so no test leaves a prepared lease, which is shared static state, to the
            // next.
            PreRaidLocationModelPreviewLease.Release();
            Object.DestroyImmediate(Screen.gameObject);
            Object.DestroyImmediate(_menuScene);
            base.Dispose();
        }

        private static Button BigButton(Transform screen, string label, float x)
        {
            Image image = Rect<Image>(screen, label + "BigButton", x, 0f, 500f, 700f);
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            TextMeshProUGUI text = Rect<TextMeshProUGUI>(image.transform, "Label", 0f, -300f, 400f, 60f);
            text.text = label;
            text.font = Font;
            return button;
        }

        private ModelSide Model(Transform screen, string side, float x)
        {
            ModelSide m = new ModelSide();
            m.View = Child<PlayerModelView>(_menuScene.transform, side + "ModelView");
            Transform view = m.View.transform;
            m.Body = Child<Transform>(view, "PlayerBody");
            m.Body.localPosition = BodyBase;
            m.View._playerBody = m.Body;
            // A 512x1024 target is twice the 256x512 portrait in each dimension, and that ratio of
            // 2 is what the portrait test's wide texture is derived from.
            m.Texture = new RenderTexture(512, 1024, 16, RenderTextureFormat.ARGB32) { name = side + "RT" };
            m.Camera = Child<Camera>(view, "Camera");
            m.Camera.targetTexture = m.Texture;
            m.Light = Child<Light>(view, "Main Light");
            m.Light.transform.localPosition = new Vector3(1f, 1f, 1f);
            m.Light.type = LightType.Spot;
            m.Light.intensity = 2f;
            // Native light state that tuning is measured from and that restores must return to:
            // spot, intensity 2, disabled, at (1, 1, 1).
            m.Light.enabled = false;
            // PMC portrait at x 400 and Scav at x -400, the same x as their big buttons.
            m.Portrait = Rect<RawImage>(screen, side + "PlayerMV", x, 50f, 256f, 512f);
            m.Portrait.texture = m.Texture;
            return m;
        }
    }
}
