/*
 * Exercises the location-screen overlay end to end. Most tests change settings, open a fresh
 * LocationScene whose activation runs the patched Awake, advance frames through TestHost, and
 * check the result. Positions are measured against the scene's Base record, and overlay objects
 * are found by path under the screen. The lease tests build a ModelRig and check where TryPrepare
 * moves the preview. They also check that return, accept, raid start and game end put it back.
 * Dispose releases the lease before destroying the scene and rig, then calls the base Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using Dravanix.Core.PreRaid;
using Dravanix.Core.PreRaid.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Dravanix.Core.Tests.TestHost;

namespace Dravanix.Core.Tests
{
    public sealed class LocationSelectionTests : SettingChanges
    {
        private LocationScene _scene;
        private ModelRig _rig;

        /// <summary>
        /// Reads TestHost.Plugin only so it is evaluated before any test runs; the value is
        /// discarded.
        /// </summary>
        public LocationSelectionTests() => _ = TestHost.Plugin;

        /// <summary>
        /// The lease is released while the rig's objects still exist. The null-conditional calls
        /// cover tests that never built a scene or rig.
        /// </summary>
        public override void Dispose()
        {
            PreRaidLocationModelPreviewLease.Release();
            _scene?.Dispose();
            _rig?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Stores the scene so Dispose and the helpers below can reach it.
        /// </summary>
        private LocationScene Open(bool mapLabels = true, string pathsName = "Paths Container") => _scene = new LocationScene(mapLabels, pathsName);

        /// <summary>
        /// Expects the anchored position to equal Base plus (x, y) and the scale to be (scale,
        /// scale, 1). With the defaults it asserts the rect is unmoved and unscaled.
        /// </summary>
        private void AtBase(RectTransform rect, float x = 0f, float y = 0f, float scale = 1f)
        {
            Near(_scene.Base[rect] + new Vector2(x, y), rect.anchoredPosition);
            Near(new Vector3(scale, scale, 1f), rect.localScale);
        }

        /// <summary>
        /// Turns a local point in the overlay's Content into world space for comparison with
        /// Back.position. For example, (-675, -414) is Back's default footer spot.
        /// </summary>
        private Vector2 FooterPoint(float x, float y) => _scene.Overlay("Content").TransformPoint(new Vector3(x, y, 0f));

        private Button ReplacementNext => _scene.Overlay("Content/LocationNextButton").GetComponent<Button>();

        /// <summary>
        /// Captures console output while run executes. It restores the original writer in finally,
        /// even if run throws, and keeps only lines containing both "[Warning" and "[PreRaid v".
        /// </summary>
        private static string[] Warnings(Action run)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(console);
            }
            return captured.ToString().Split('\n').Where(line => line.Contains("[Warning") && line.Contains("[PreRaid v")).ToArray();
        }

        [Fact]
        public void AwakeBuildsTheHeaderAndHidesTheNativeHeading()
        {
            Open();

            Transform root = _scene.Overlay();
            // The overlay must be the screen's last child, so it draws above the native children.
            Assert.Equal(_scene.Screen.transform.childCount - 1, root.GetSiblingIndex());
            Assert.Equal("PREPARE FOR RAID", _scene.Overlay("Content/HeaderTitle").GetComponent<TMP_Text>().text);
            Assert.Equal("SELECT LOCATION", _scene.Overlay("Content/HeaderSubtitle").GetComponent<TMP_Text>().text);
            Assert.NotNull(_scene.Overlay("Content/HeaderPlate").GetComponent<Image>());
            Assert.False(_scene.Heading.enabled);
        }

        [Fact]
        public void MapPointsFollowTheirSettingsAndDecorationsHideOnceAllAreFound()
        {
            Set(Settings.PreRaidLocationPointXOffset["WOODS"], 15f);
            Set(Settings.PreRaidLocationPointYOffset["WOODS"], -5f);
            Set(Settings.PreRaidLocationPointScale["WOODS"], 1.5f);
            Set(Settings.PreRaidLocationPointVisible["CUSTOMS"], false);
            Open();
            // Two frames let any deferred passes apply the settings before the checks.
            TestHost.Frames(2);

            AtBase(_scene.Points["WOODS"], 15f, -5f, 1.5f);
            AtBase(_scene.Points["FACTORY"]);
            Assert.False(_scene.Points["CUSTOMS"].gameObject.activeSelf);
            // Only CUSTOMS is set hidden here, yet TERMINAL is also hidden while RESERVE stays
            // shown.
            Assert.False(_scene.Points["TERMINAL"].gameObject.activeSelf);
            Assert.True(_scene.Points["RESERVE"].gameObject.activeSelf);
            // Once every point is found, the route and map art are hidden, while Paths itself
            // stays where it was.
            Assert.False(_scene.Route.gameObject.activeSelf);
            Assert.False(_scene.MapArt.enabled);
            AtBase(_scene.Paths);
        }

        [Fact]
        public void PointClickReappliesTheNavigationOnTheNextFrame()
        {
            Open();
            // After the native Next is disabled and ten frames pass, the replacement mirrors it as
            // non-interactable.
            _scene.Next.Interactable = false;
            TestHost.Frames(10);
            Assert.False(ReplacementNext.interactable);
            // Back is displaced so the later check proves the click led to a full reapply, not
            // just an interactable update.
            _scene.Back.anchoredPosition = Vector2.zero;

            Click(_scene.Points["WOODS"].GetComponentInChildren<Button>());
            // The point's listener enables the native Next immediately, but the replacement only
            // catches up after the next frame.
            Assert.False(ReplacementNext.interactable);
            TestHost.Frames(1);

            Assert.True(ReplacementNext.interactable);
            Near(FooterPoint(-675f, -414f), (Vector2)_scene.Back.position);
        }

        [Fact]
        public void ConditionsAndInfoMoveAndScaleFromSettingsAndTheBannerHides()
        {
            Set(Settings.PreRaidLocationTimeXOffset, 10f);
            Set(Settings.PreRaidLocationTimeScale, 1.2f);
            Set(Settings.PreRaidLocationWeatherYOffset, -8f);
            Set(Settings.PreRaidLocationWeatherIconXOffset, 7f);
            Set(Settings.PreRaidLocationWeatherIconScale, 2f);
            Set(Settings.PreRaidLocationInfoYOffset, 30f);
            Set(Settings.PreRaidLocationInfoScale, 0.8f);
            Open();
            TestHost.Frames(2);

            AtBase(_scene.Time, 10f, 0f, 1.2f);
            AtBase(_scene.Weather, 0f, -8f);
            AtBase(_scene.WeatherIcon, 7f, 0f, 2f);
            AtBase(_scene.Info, 0f, 30f, 0.8f);
            // The banner graphic is hidden while the weather image stays enabled.
            Assert.False(_scene.Banner.enabled);
            Assert.True(_scene.WeatherImage.enabled);
        }

        [Fact]
        public void BackIsLockedAtTheCharacterFooter()
        {
            Set(Settings.PreRaidLocationBackButtonScale, 1.1f);
            Open();
            TestHost.Frames(1);

            // ignoreLayout keeps the Navigation layout from moving Back. The Navigation container
            // itself is left at its recorded position.
            Assert.True(_scene.Back.GetComponent<LayoutElement>().ignoreLayout);
            Near(FooterPoint(-675f, -414f), (Vector2)_scene.Back.position);
            Near(new Vector3(1.1f, 1.1f, 1f), _scene.Back.localScale);
            AtBase(_scene.Navigation);
        }

        [Fact]
        public void ReplacementNextFollowsTheNativeNextAndForwardsItsClick()
        {
            Open();
            TestHost.Frames(1);

            RectTransform next = (RectTransform)ReplacementNext.transform;
            // Sits at (675, -414), mirroring Back's (-675, -414).
            Near(new Vector2(675f, -414f), next.anchoredPosition);
            Assert.Equal("NEXT", next.GetComponentInChildren<TMP_Text>().text);
            Assert.True(ReplacementNext.gameObject.activeSelf && ReplacementNext.interactable);
            // Every graphic under the native Next, inactive ones included, is disabled so only the
            // replacement shows.
            Assert.All(_scene.NextRoot.GetComponentsInChildren<Graphic>(true), graphic => Assert.False(graphic.enabled));
            // Invoking the replacement forwards exactly one click to the native Next.
            ReplacementNext.onClick.Invoke();
            Assert.Equal(1, _scene.NextClicks);

            // While the native Next is not interactable, forwarding is skipped and the count stays
            // at 1.
            _scene.Next.Interactable = false;
            ReplacementNext.onClick.Invoke();
            Assert.Equal(1, _scene.NextClicks);

            // After Info, Time and the native Next root are deactivated, the reapply that follows
            // a point click hides the replacement.
            _scene.Info.gameObject.SetActive(false);
            _scene.Time.gameObject.SetActive(false);
            _scene.NextRoot.gameObject.SetActive(false);
            Click(_scene.Points["WOODS"].GetComponentInChildren<Button>());
            TestHost.Frames(1);
            Assert.False(ReplacementNext.gameObject.activeSelf);
        }

        [Fact]
        public void MapAndReadyAreRemoved()
        {
            Open();

            // Map and Ready are hidden both by deactivation and by a CanvasGroup with alpha 0 that
            // blocks input and raycasts.
            foreach (Component button in new Component[] { _scene.MapButton, _scene.Ready })
            {
                CanvasGroup group = button.GetComponent<CanvasGroup>();
                Assert.False(button.gameObject.activeSelf);
                Assert.True(group.alpha == 0f && !group.interactable && !group.blocksRaycasts);
            }
        }

        [Fact]
        public void FinalizeWindowReappliesOverTheFirstFramesAndStopsAfterFiveStableOnes()
        {
            Open();
            TestHost.Frames(2);
            RectTransform woods = _scene.Points["WOODS"];

            // Two frames after opening, a displaced point is restored within one frame.
            woods.anchoredPosition = Vector2.zero;
            TestHost.Frames(1);
            AtBase(woods);

            // Eight frames after opening, the reapply window has ended, so the same displacement
            // persists through three more frames.
            TestHost.Frames(5);
            woods.anchoredPosition = Vector2.zero;
            TestHost.Frames(3);
            Near(Vector2.zero, woods.anchoredPosition);
        }

        [Fact]
        public void SettingChangesReapplyLive()
        {
            Open();
            TestHost.Frames(10);

            // No frames pass before the assertions, so every change here is applied while the
            // setting is being set.
            Set(Settings.PreRaidCharacterUiScale, 0.9f);
            Set(Settings.PreRaidLocationPointXOffset["WOODS"], 12f);
            Set(Settings.PreRaidBackXOffset, 20f);
            Set(Settings.PreRaidBackYOffset, 5f);
            Set(Settings.PreRaidNextXOffset, -30f);
            Set(Settings.PreRaidNextYOffset, 6f);
            Set(Settings.PreRaidNextScale, 1.25f);

            Near(new Vector3(0.9f, 0.9f, 1f), _scene.Overlay("Content").localScale);
            AtBase(_scene.Points["WOODS"], 12f);
            // Back moves by its offsets, (-675 + 20, -414 + 5) = (-655, -409). Next becomes (675 -
            // 30, -414 + 6) = (645, -408) at scale 1.25.
            Near(FooterPoint(-655f, -409f), (Vector2)_scene.Back.position);
            RectTransform next = (RectTransform)ReplacementNext.transform;
            Near(new Vector2(645f, -408f), next.anchoredPosition);
            Near(new Vector3(1.25f, 1.25f, 1f), next.localScale);
        }

        [Fact]
        public void TheLeasedModelIsShownWithTheLockedPoseAndKeptFromClosing()
        {
            // The lease is prepared before the screen opens, so the screen's setup can find and
            // show the leased model.
            _rig = new ModelRig();
            Assert.True(_rig.Prepare("PMC"));
            Open();
            TestHost.Frames(1);

            Transform display = _scene.Overlay("SelectedModelLayer/SelectedCharacterModel");
            Assert.Same(_rig.Texture, display.GetComponent<RawImage>().texture);
            // Index 0 places the model layer behind the rest of the overlay.
            Assert.Equal(0, _scene.Overlay("SelectedModelLayer").GetSiblingIndex());
            Transform translation = _rig.View.transform.Find("DravanixPreRaidLocationTranslation");
            Near(new Vector3(0.06f, 0.362f, 0f), translation.localPosition);
            Transform offset = translation.Find("DravanixPreRaidLocationRotationAnchor/DravanixPreRaidLocationModelOffset");
            // Unity's Quaternion == compares with a small tolerance, so the fixed pose matches
            // despite float rounding.
            Assert.True(Quaternion.Euler(1.63f, -40.72f, 3.26f) == offset.localRotation);
            // One node lies between the offset and the body.
            Assert.Same(offset, _rig.Body.parent.parent);
            // The light callback ran once during Prepare (see the single count in the lease test)
            // and at least once more when the model was shown.
            Assert.True(_rig.Lights >= 2);
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, _rig.Animator.cullingMode);

            _rig.View.Close();
            // A leased view keeps its body through Close. After release, Close clears it, as the
            // last test shows.
            Assert.NotNull(_rig.View.PlayerBody);
        }

        [Fact]
        public void TurningTheFeatureOffRestoresTheStockScreen()
        {
            Set(Settings.PreRaidLocationPointXOffset["WOODS"], 20f);
            Set(Settings.PreRaidLocationTimeXOffset, 10f);
            Open();
            TestHost.Frames(2);

            // Turning the feature off must undo every change: overlay, heading, offsets, hidden
            // points and art, LayoutElement, Next graphics, and Map/Ready with their CanvasGroup.
            Set(Settings.PreRaidCharacterUiEnabled, false);
            TestHost.Frames(1);

            Assert.Null(_scene.Overlay());
            Assert.True(_scene.Heading.enabled);
            AtBase(_scene.Points["WOODS"]);
            AtBase(_scene.Time);
            AtBase(_scene.Back);
            Assert.True(_scene.Points["TERMINAL"].gameObject.activeSelf && _scene.Route.gameObject.activeSelf);
            Assert.True(_scene.MapArt.enabled && _scene.Banner.enabled);
            Assert.Null(_scene.Back.GetComponent<LayoutElement>());
            Assert.All(_scene.NextRoot.GetComponentsInChildren<Graphic>(true), graphic => Assert.True(graphic.enabled));
            Assert.True(_scene.MapButton.gameObject.activeSelf && _scene.Ready.gameObject.activeSelf);
            Assert.Null(_scene.MapButton.GetComponent<CanvasGroup>());

            // Turning it back on rebuilds the overlay and reapplies the earlier settings,
            // including WOODS's +20 offset and the footer positions.
            Set(Settings.PreRaidCharacterUiEnabled, true);
            TestHost.Frames(1);
            Assert.Equal("PREPARE FOR RAID", _scene.Overlay("Content/HeaderTitle").GetComponent<TMP_Text>().text);
            Assert.False(_scene.Heading.enabled);
            AtBase(_scene.Points["WOODS"], 20f);
            Assert.False(_scene.Points["TERMINAL"].gameObject.activeSelf);
            Near(FooterPoint(-675f, -414f), (Vector2)_scene.Back.position);
            Near(new Vector2(675f, -414f), ((RectTransform)ReplacementNext.transform).anchoredPosition);
            Assert.All(_scene.NextRoot.GetComponentsInChildren<Graphic>(true), graphic => Assert.False(graphic.enabled));

            Set(Settings.PreRaidCharacterUiEnabled, false);
            TestHost.Frames(1);
            Assert.Null(_scene.Overlay());
            Assert.True(_scene.Heading.enabled);
            AtBase(_scene.Points["WOODS"]);
            // While the feature is off, a manual position survives a setting change, so settings
            // no longer drive the screen.
            _scene.Time.anchoredPosition = new Vector2(3f, 4f);
            Set(Settings.PreRaidLocationTimeXOffset, 5f);
            Near(new Vector2(3f, 4f), _scene.Time.anchoredPosition);
        }

        [Fact]
        public void WithoutMapLabelsTheMapIsLeftUntouchedWithOneWarning()
        {
            string[] warnings = Warnings(() =>
            {
                Open(mapLabels: false);
                // 125 frames give repeated search attempts room to run. The warning must still
                // appear exactly once and report 0 of 12 points found.
                TestHost.Frames(125);
            });

            Assert.Contains("(0/12)", Assert.Single(warnings));
            // With no point found, the map is left intact, but the overlay and its replacement
            // Next are still built.
            Assert.True(_scene.MapArt.enabled && _scene.Route.gameObject.activeSelf);
            Assert.True(_scene.Points["TERMINAL"].gameObject.activeSelf);
            Assert.NotNull(_scene.Overlay("Content/LocationNextButton"));
        }

        [Fact]
        public void MapGroupFallsBackToTheDeepestSharedAncestorAndPointRootsAreItsDirectChildren()
        {
            Set(Settings.PreRaidLocationPointXOffset["WOODS"], 9f);
            // Renaming the container means it cannot be found by name. The deepest ancestor shared
            // by the points is Pins itself, and the offset lands on each Point root rather than
            // its Button.
            Open(pathsName: "Pins");
            TestHost.Frames(1);

            AtBase(_scene.Points["WOODS"], 9f);
            RectTransform button = (RectTransform)_scene.Points["WOODS"].GetComponentInChildren<Button>().transform;
            Near(_scene.Base[button], button.anchoredPosition);
            AtBase(_scene.Paths);
            Assert.False(_scene.Route.gameObject.activeSelf);
        }

        [Fact]
        public void LeasePrepareMovesThePreviewUnderItsHostAndReturnPutsItBack()
        {
            _rig = new ModelRig();
            RenderTexture texture = _rig.Camera.targetTexture;
            // Without a target texture, Prepare fails and leaves the lease unprepared. The texture
            // is then restored for the real attempt.
            _rig.Camera.targetTexture = null;
            Assert.False(_rig.Prepare("PMC"));
            Assert.False(PreRaidLocationModelPreviewLease.IsPrepared);
            _rig.Camera.targetTexture = texture;

            // A lowercase side is accepted and stored as "PMC".
            Assert.True(_rig.Prepare("pmc"));
            Transform host = _rig.View.transform.parent;
            Assert.Equal("DravanixPreRaidExactNativeModelHost", host.name);
            Assert.Same(host, _rig.Camera.transform.parent);
            // The camera is reparented under the host while its world position is preserved.
            Near(new Vector3(1f, 2f, 3f), _rig.Camera.transform.position);
            Assert.Equal("PMC", PreRaidLocationModelPreviewLease.Side);
            Assert.True(PreRaidLocationModelPreviewLease.IsLeasedModelView(_rig.View));
            Assert.Equal(1, _rig.Lights);
            // Attaches a display to a throwaway layer so the return path also covers a shown
            // display.
            PreRaidLocationModelPreviewLease.AttachDisplay((RectTransform)new GameObject("Layer", typeof(RectTransform)).transform);

            PreRaidLocationModelPreviewLease.ReturnToCharacter();
            TestHost.Frames(1);

            // Returning hands back the original texture without using the restore callback.
            Assert.Same(texture, _rig.Returned);
            Assert.Equal(0, _rig.Restores);
            Assert.Same(_rig.Holder.transform, _rig.View.transform.parent);
            // The view returns to index 1, after "Sibling", with the body directly under it again.
            Assert.Equal(1, _rig.View.transform.GetSiblingIndex());
            Assert.Same(_rig.View.transform, _rig.Body.parent);
            Assert.Equal(AnimatorCullingMode.CullCompletely, _rig.Animator.cullingMode);
            Assert.True(_rig.Camera != null && _rig.Camera.transform.parent == null);
            // Unity's overloaded == reports the destroyed host as null.
            Assert.True(host == null);
            Assert.False(PreRaidLocationModelPreviewLease.IsPrepared);
        }

        [Fact]
        public void LeaseIsReleasedOnAcceptRaidStartAndGameEnd()
        {
            _rig = new ModelRig();
            // Three release triggers are checked in turn. Each round prepares the lease as Scav,
            // fires one trigger, and waits a frame. Restores must then reach i + 1 while the
            // camera is back at root.
            Action[] releases =
            {
                () => PreRaidController.ObserveNativeAcceptInvoked("accept"),
                () => DravanixEventDispatcher.DispatchEvent(new DravanixRaidStartedEvent()),
                () => DravanixEventDispatcher.DispatchEvent(new DravanixGameEndedEvent())
            };
            for (int i = 0; i < releases.Length; i++)
            {
                Assert.True(_rig.Prepare("Scav"));
                releases[i]();
                TestHost.Frames(1);

                Assert.Equal(i + 1, _rig.Restores);
                Assert.False(PreRaidLocationModelPreviewLease.IsPrepared);
                Assert.True(_rig.Camera != null && _rig.Camera.transform.parent == null);
            }

            // Once released, Close clears the body, unlike the leased case.
            _rig.View.Close();
            Assert.Null(_rig.View.PlayerBody);
        }
    }
}
