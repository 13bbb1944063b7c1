/*
 * Exercises the character selection overlay end to end on a CharacterScene, whose construction
 * activates the stock screen and so builds the overlay. Tests drive it the way the game would,
 * with Click on the custom buttons, pointer events through ExecuteEvents, setting changes through
 * Set and TestHost.Frames to run later frames. Listeners added to the stock buttons stand in for
 * the game's own reactions, such as leaving the screen on NEXT. PreRaidLocationModelPreviewLease
 * is static and shared by all tests, and CharacterScene's Dispose releases it. Expected numbers
 * are derived from the stock values CharacterScene builds, so changing those there means changing
 * them here.
 */
using Dravanix.Core.PreRaid.UI;
using EFT;
using EFT.UI.Matchmaker;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Dravanix.Core.Tests.CharacterScene;
using static Dravanix.Core.Tests.Parts;
using static Dravanix.Core.Tests.TestHost;

namespace Dravanix.Core.Tests
{
    /// <summary>A reskinned screen whose PMC field holds a card object instead of the Button.</summary>
    public sealed class ReskinnedSideSelectionScreen : MatchMakerSideSelectionScreen
    {
        /// <summary>
        /// Hides the base field by name: the base _pmcBigButton stays a separate field, which the
        /// fallback test sets to null so that only this one leads to the card.
        /// </summary>
        public new GameObject _pmcBigButton;
    }

    /// <summary>The character selection overlay, attached by the plug-in's Awake postfix on the game's screen.</summary>
    public class CharacterSelectionTests
    {
        [Fact]
        public void AwakeBuildsTheOverlayAndHidesTheStockScreen()
        {
            using CharacterScene s = new();

            Transform root = s.Root.transform;
            // The overlay root is the screen's last child, so uGUI draws it over every stock
            // control.
            Assert.Equal(s.Screen.transform.childCount - 1, root.GetSiblingIndex());
            // ModelLayer comes first so the portraits moved into it draw beneath the Content
            // controls.
            Assert.Equal(new[] { "ModelLayer", "Content" }, new[] { root.GetChild(0).name, root.GetChild(1).name });
            // Content is a fixed 1600x900 area inside the 1920x1080 screen.
            Assert.Equal(new Vector2(1600f, 900f), s.Content.rect.size);
            TMP_Text header = s.Content.Find("HeaderTitle").GetComponent<TMP_Text>();
            Assert.Equal(("PREPARE FOR RAID", Font), (header.text, header.font));
            Assert.Equal("SELECT YOUR CHARACTER", s.Content.Find("HeaderSubtitle").GetComponent<TMP_Text>().text);
            // The plates keep the stock layout, Scav left and PMC right, as the big buttons at
            // -400 and 400 are.
            Assert.True(s.Content.Find("ScavPlate").localPosition.x < s.Content.Find("PMCPlate").localPosition.x);
            // Stock controls are switched off through activeSelf, BackSpawner included;
            // NextSpawner is left out because it starts inactive.
            Assert.All(new[] { s.PmcBig.gameObject, s.ScavBig.gameObject, s.Back.gameObject, s.Next.gameObject, s.BackSpawner },
                g => Assert.False(g.activeSelf));
            // Stock art, the Description background and the art beside BACK are hidden; backdrop and portraits stay.
            Assert.All(new Graphic[] { s.Title, s.DescriptionBackground, s.BackGlow, s.PmcBig.GetComponent<Image>() },
                g => Assert.False(g.enabled || g.raycastTarget));
            Assert.True(s.Backdrop.enabled && s.Pmc.Portrait.enabled && s.Scav.Portrait.enabled);
        }

        [Fact]
        public void SelectAndBackButtonsReachTheGamesControls()
        {
            using CharacterScene s = new(screen => screen._nextButton.Interactable = false);
            // The game's side choice shows its stock art again and unlocks NEXT.
            s.ScavBig.onClick.AddListener(() =>
            {
                s.Title.enabled = true;
                s.Next.gameObject.SetActive(true);
                s.Next.Interactable = true;
            });
            // The custom NEXT copies the native button's locked state set in beforeAwake.
            Assert.False(s.Custom("NextButton").interactable);

            // The click is forwarded to the stock ScavBig onClick, so its listener runs; the test
            // then expects the overlay to hide the Title and NEXT again while the custom NEXT
            // picks up the unlocked state.
            Click(s.Custom("ScavSelectButton"));
            Assert.Equal(ESideType.Savage, s.Screen.SelectedSide);
            Assert.False(s.Title.enabled || s.Next.gameObject.activeSelf);
            Assert.True(s.Custom("NextButton").interactable);

            Click(s.Custom("PMCSelectButton"));
            Assert.Equal(ESideType.Pmc, s.Screen.SelectedSide);

            Click(s.Custom("BackButton"));
            // BACK reaches the native button exactly once.
            Assert.Equal(1, s.BackClicks);
        }

        [Fact]
        public void NextForwardsOnlyWhileNativeNextIsInteractableAndHandsTheChosenModelToTheLease()
        {
            using CharacterScene s = new();
            // Stands in for the game leaving the screen when NEXT goes through.
            s.Next.OnClick.AddListener(() => s.Screen.gameObject.SetActive(false));
            Click(s.Custom("ScavSelectButton"));

            // The game locks NEXT after the custom button last mirrored it.
            s.Next.Interactable = false;
            // The native button's state is checked at click time, so nothing is forwarded and no
            // model is handed off.
            Click(s.Custom("NextButton"));
            Assert.Equal(0, s.NextClicks);
            Assert.False(PreRaidLocationModelPreviewLease.IsPrepared);
            Assert.Equal("MenuScene", s.Scav.View.transform.parent.name);

            s.Next.Interactable = true;
            // Now the click goes through: the listener deactivates the screen and the lease holds
            // the Scav side, the one last selected.
            Click(s.Custom("NextButton"));
            Assert.Equal(1, s.NextClicks);
            Assert.True(PreRaidLocationModelPreviewLease.IsPrepared);
            Assert.Equal("Scav", PreRaidLocationModelPreviewLease.Side);

            // Back from Location: the screen reclaims its model and shows it again.
            s.Screen.gameObject.SetActive(true);
            Assert.False(PreRaidLocationModelPreviewLease.IsPrepared);
            Assert.Equal("MenuScene", s.Scav.View.transform.parent.name);
            Assert.Same(s.ModelLayer, s.Scav.Portrait.transform.parent);
        }

        [Fact]
        public void PortraitsMoveIntoTheModelLayerWithTransparentScreenTextures()
        {
            using CharacterScene s = new();
            TestHost.Frames(1);

            // Scav portrait first, then PMC, both reparented into ModelLayer.
            Assert.Same(s.Scav.Portrait.transform, s.ModelLayer.GetChild(0));
            Assert.Same(s.Pmc.Portrait.transform, s.ModelLayer.GetChild(1));
            // The PMC portrait keeps its built world position, (400, 50).
            Near(new Vector3(400f, 50f, 0f), s.Pmc.Portrait.transform.position);
            foreach (ModelSide side in new[] { s.Pmc, s.Scav })
            {
                // Each portrait is resized to cover the full 1920x1080 screen.
                Assert.Equal(new Vector2(1920f, 1080f), side.Portrait.rectTransform.sizeDelta);
                // 512x1024 rendered into a 256x512 portrait: ratio 2, so twice the 1920x1080 screen.
                RenderTexture wide = Assert.IsType<RenderTexture>(side.Portrait.texture);
                Assert.Same(wide, side.Camera.targetTexture);
                Assert.Equal((3840, 2160, true), (wide.width, wide.height, wide.IsCreated()));
                // A clear solid background keeps the texture transparent around the model;
                // 3840/2160 is the 16:9 aspect of the wide target.
                Assert.Equal((CameraClearFlags.SolidColor, Color.clear, 3840f / 2160f), (side.Camera.clearFlags, side.Camera.backgroundColor, side.Camera.aspect));
            }

            RenderTexture pmcWide = s.Pmc.Camera.targetTexture;
            // Turning the transparent overlay off puts the portrait back under the screen, gives
            // portrait and camera the original texture again and releases the wide one.
            s.Set(Settings.PreRaidTransparentModelOverlayEnabled, false);
            Assert.Same(s.Screen.transform, s.Pmc.Portrait.transform.parent);
            Assert.All(new Texture[] { s.Pmc.Portrait.texture, s.Pmc.Camera.targetTexture }, t => Assert.Same(s.Pmc.Texture, t));
            Assert.False(pmcWide.IsCreated());
        }

        [Fact]
        public void ModelPlacementFollowsConfigFromThePlacedBaseline()
        {
            // The game has not placed the Scav body yet: no baseline, so no tuning for that side.
            using CharacterScene s = new(screen => screen._savageModelView._playerBody.localPosition = Vector3.zero);
            // With BodyBase (0, -1, 2), the PMC offset of 0.5 gives (0.5, -1, 2); yaw 90 sets the
            // rotation and scale 1.2 applies to all three axes.
            s.Set(Settings.PreRaidPmcModelXOffset, 0.5f);
            s.Set(Settings.PreRaidPmcModelYaw, 90f);
            s.Set(Settings.PreRaidPmcModelScale, 1.2f);
            s.Set(Settings.PreRaidScavModelXOffset, 0.5f);

            Assert.Equal(BodyBase + new Vector3(0.5f, 0f, 0f), s.Pmc.Body.localPosition);
            Assert.True(Quaternion.Euler(0f, 90f, 0f) == s.Pmc.Body.localRotation);
            Assert.Equal(new Vector3(1.2f, 1.2f, 1.2f), s.Pmc.Body.localScale);
            // The Scav offset was set too, but with no baseline the body stays at zero.
            Assert.Equal(Vector3.zero, s.Scav.Body.localPosition);
            TestHost.Frames(1);

            // The game places the Scav and overwrites the PMC; the finalize window converges both.
            s.Scav.Body.localPosition = BodyBase;
            s.Pmc.Body.localPosition = BodyBase;
            TestHost.Frames(1);
            Assert.Equal(BodyBase + new Vector3(0.5f, 0f, 0f), s.Pmc.Body.localPosition);
            Assert.Equal(BodyBase + new Vector3(0.5f, 0f, 0f), s.Scav.Body.localPosition);
        }

        [Fact]
        public void OnlyTheMainLightIsTunedRelativeToItsNativeValues()
        {
            // Declared outside so the test can check the extra light added inside beforeAwake.
            Light muzzle = null;
            using CharacterScene s = new(screen =>
            {
                muzzle = Child<Light>(screen._pmcModelView.transform, "Muzzle Light");
                // Made the view's first child, ahead of Main Light, so picking the first Light
                // under the view would tune the wrong one.
                muzzle.transform.SetSiblingIndex(0);
            });
            s.Set(Settings.PreRaidPmcLightIntensity, 1.5f);
            s.Set(Settings.PreRaidPmcLightRange, -1f);
            s.Set(Settings.PreRaidPmcLightSpotAngle, 200f);
            s.Set(Settings.PreRaidPmcLightXOffset, 0.25f);
            s.Set(Settings.PreRaidPmcLightPitch, 10f);

            Light light = s.Pmc.Light;
            // The tuned light is switched on although CharacterScene builds it disabled.
            Assert.True(light.enabled);
            // Values are relative to native: intensity 1.5 x 2 = 3; a range of -1 is clamped to 0;
            // a spot angle of 200 is capped at 179.
            Assert.Equal((3f, 0f, 179f), (light.intensity, light.range, light.spotAngle));
            // The X offset of 0.25 is added to the native (1, 1, 1).
            Assert.Equal(new Vector3(1.25f, 1f, 1f), light.transform.localPosition);
            Assert.True(Quaternion.Euler(10f, 0f, 0f) == light.transform.localRotation);
            // The muzzle light keeps the stub's defaults of 1, 10 and 30, and the Scav light keeps
            // its native 2.
            Assert.Equal((1f, 10f, 30f), (muzzle.intensity, muzzle.range, muzzle.spotAngle));
            Assert.Equal(2f, s.Scav.Light.intensity);

            s.Set(Settings.PreRaidPmcLightSpotAngle, -100f);
            // At the low end the spot angle is clamped to 1.
            Assert.Equal(1f, light.spotAngle);
        }

        [Fact]
        public void NativeCornerHighlightsJoinTheCardsBelowTheirTitles()
        {
            using CharacterScene s = new();
            TestHost.Frames(1);

            // Each highlight is moved into Content directly before its title, so the title draws
            // over it.
            foreach ((RectTransform highlight, string title) in new[] { (s.PmcHighlight, "PmcTitle"), (s.ScavHighlight, "ScavTitle") })
            {
                Assert.Same(s.Content, highlight.parent);
                Assert.Equal(title, s.Content.GetChild(highlight.GetSiblingIndex() + 1).name);
            }
            // The move keeps the world position it was built at, (400, -320).
            Near(new Vector3(400f, -320f, 0f), s.PmcHighlight.position);

            // Offsets are measured from the position after the move; the scale applies to x and y
            // only, and z stays 1.
            Vector2 basePosition = s.PmcHighlight.anchoredPosition;
            s.Set(Settings.PreRaidPmcNativeHighlightXOffset, 12f);
            s.Set(Settings.PreRaidPmcNativeHighlightScale, 1.5f);
            Assert.Equal(basePosition + new Vector2(12f, 0f), s.PmcHighlight.anchoredPosition);
            Assert.Equal(new Vector3(1.5f, 1.5f, 1f), s.PmcHighlight.localScale);
        }

        [Fact]
        public void LayoutSettingsReLayOutLiveFromTheBuiltPositions()
        {
            using CharacterScene s = new();
            // UI scale and X offset act on Content; the BACK offsets act on the button inside it.
            s.Set(Settings.PreRaidCharacterUiScale, 0.8f);
            s.Set(Settings.PreRaidCharacterUiXOffset, 40f);
            s.Set(Settings.PreRaidBackXOffset, 5f);
            s.Set(Settings.PreRaidBackYOffset, -6f);
            s.Set(Settings.PreRaidPmcTitleScale, 1.2f);

            RectTransform back = (RectTransform)s.Content.Find("BackButton");
            Assert.Equal(new Vector3(0.8f, 0.8f, 1f), s.Content.localScale);
            Assert.Equal(new Vector2(40f, 0f), s.Content.anchoredPosition);
            // BACK's built position is (-675, -414), so an x offset of 5 and a y offset of -6 give
            // (-670, -420).
            Assert.Equal(new Vector2(-670f, -420f), back.anchoredPosition);
            Assert.Equal(new Vector3(1.2f, 1.2f, 1f), s.Content.Find("PmcTitle").localScale);

            s.Set(Settings.PreRaidBackXOffset, 10f);
            // Raising the X offset to 10 gives -665, not -660: offsets are applied to the built
            // position each time rather than added up.
            Assert.Equal(new Vector2(-665f, -420f), back.anchoredPosition);
        }

        [Fact]
        public void SwitchingTheFeatureOffRestoresTheStockScreenAsCaptured()
        {
            using CharacterScene s = new();
            TestHost.Frames(1);
            // Tuning is applied first so the checks below show it undone on switch-off.
            s.Set(Settings.PreRaidPmcModelXOffset, 0.5f);
            s.Set(Settings.PreRaidPmcLightIntensity, 3f);

            s.Set(Settings.PreRaidCharacterUiEnabled, false);
            Assert.False(s.Root.activeSelf);
            Assert.All(new[] { s.PmcBig.gameObject, s.ScavBig.gameObject, s.Back.gameObject, s.Next.gameObject, s.BackSpawner },
                g => Assert.True(g.activeSelf));
            // NextSpawner was inactive when captured and stays so.
            Assert.False(s.NextSpawner.activeSelf);
            Assert.All(new Graphic[] { s.Title, s.DescriptionBackground, s.BackGlow }, g => Assert.True(g.enabled && g.raycastTarget));
            Assert.Same(s.Screen.transform, s.PmcHighlight.parent);
            // The highlight returns to its built slot among the screen's children, index 5, with
            // its built anchored position.
            Assert.Equal(5, s.PmcHighlight.GetSiblingIndex());
            Assert.Equal(new Vector2(400f, -320f), s.PmcHighlight.anchoredPosition);
            Assert.Same(s.Screen.transform, s.Pmc.Portrait.transform.parent);
            Assert.Same(s.Pmc.Texture, s.Pmc.Camera.targetTexture);
            // The body is back at BodyBase and the light is disabled at intensity 2, despite the
            // 0.5 and 3 set above.
            Assert.Equal((BodyBase, false, 2f), (s.Pmc.Body.localPosition, s.Pmc.Light.enabled, s.Pmc.Light.intensity));

            // Switching back on rebuilds from the same captured state and applies the still-set
            // 0.5 offset again.
            s.Set(Settings.PreRaidCharacterUiEnabled, true);
            Assert.True(s.Root.activeSelf);
            Assert.False(s.PmcBig.gameObject.activeSelf);
            Assert.Same(s.Content, s.PmcHighlight.parent);
            Assert.Same(s.ModelLayer, s.Pmc.Portrait.transform.parent);
            Assert.Equal(BodyBase + new Vector3(0.5f, 0f, 0f), s.Pmc.Body.localPosition);
        }

        [Fact]
        public void BackAndNextCopyTheNativeLookAndLightUpOnHover()
        {
            using CharacterScene s = new();
            Button back = s.Custom("BackButton");
            Image plate = back.GetComponent<Image>();
            TMP_Text label = back.GetComponentInChildren<TMP_Text>();
            Color normalText = label.color;
            // The custom plates take the sprite from each native button's View child image.
            Assert.Same(s.Back.transform.Find("View").GetComponent<Image>().sprite, plate.sprite);
            Assert.Same(s.Next.transform.Find("View").GetComponent<Image>().sprite, s.Custom("NextButton").GetComponent<Image>().sprite);

            // Hover turns the plate white and changes the label colour; leaving makes the plate
            // clear again and restores the label.
            ExecuteEvents.Execute(back.gameObject, new PointerEventData(null), ExecuteEvents.pointerEnterHandler);
            Assert.Equal(Color.white, plate.color);
            Assert.NotEqual(normalText, label.color);

            ExecuteEvents.Execute(back.gameObject, new PointerEventData(null), ExecuteEvents.pointerExitHandler);
            Assert.Equal(Color.clear, plate.color);
            Assert.Equal(normalText, label.color);
        }

        [Fact]
        public void DisableRestoresAndReEntersDestroyKeepsOnlyTheHandedOffModel()
        {
            using CharacterScene s = new();
            TestHost.Frames(1);

            // Deactivating the screen restores the stock screen, as switching the feature off
            // does.
            s.Screen.gameObject.SetActive(false);
            Assert.False(s.Root.activeSelf);
            Assert.True(s.PmcBig.gameObject.activeSelf && s.Title.enabled);
            Assert.Same(s.Screen.transform, s.PmcHighlight.parent);
            Assert.Same(s.Scav.Texture, s.Scav.Camera.targetTexture);

            // Reactivating it sets the overlay up again.
            s.Screen.gameObject.SetActive(true);
            Assert.True(s.Root.activeSelf);
            Assert.False(s.PmcBig.gameObject.activeSelf || s.Title.enabled);
            Assert.Same(s.Content, s.PmcHighlight.parent);
            Assert.Same(s.ModelLayer, s.Scav.Portrait.transform.parent);

            // The game moves on to Location with the Scav and then destroys this screen: the handed-off
            // Scav stays with the lease, the PMC returns to its native state.
            s.Set(Settings.PreRaidPmcModelXOffset, 0.5f);
            s.Set(Settings.PreRaidPmcLightIntensity, 3f);
            s.Next.OnClick.AddListener(() => s.Screen.gameObject.SetActive(false));
            // The wide targets are kept so the checks below can tell which side's texture survives
            // the destroy.
            RenderTexture pmcWide = s.Pmc.Camera.targetTexture, scavWide = s.Scav.Camera.targetTexture;
            Click(s.Custom("ScavSelectButton"));
            Click(s.Custom("NextButton"));
            // Unity defers Object.Destroy to the end of the frame, so a frame is run before the
            // checks.
            Object.Destroy(s.Screen.gameObject);
            TestHost.Frames(1);
            Assert.True(PreRaidLocationModelPreviewLease.IsPrepared);
            Assert.Same(scavWide, s.Scav.Camera.targetTexture);
            Assert.Same(s.Pmc.Texture, s.Pmc.Camera.targetTexture);
            Assert.False(pmcWide.IsCreated());
            // The PMC tuning set above, 0.5 and 3, is undone.
            Assert.Equal((BodyBase, 2f), (s.Pmc.Body.localPosition, s.Pmc.Light.intensity));
        }

        [Fact]
        public void MissingRequiredControlLeavesTheStockScreenUntilStartFindsIt()
        {
            using CharacterScene s = new(screen => screen._savagesBigButton = null);
            // Without a required big button no overlay is built and the stock screen is left as it
            // is.
            Assert.Null(s.Root);
            Assert.All(new[] { s.PmcBig.gameObject, s.Back.gameObject, s.Next.gameObject, s.BackSpawner }, g => Assert.True(g.activeSelf));
            Assert.True(s.Title.enabled && s.Title.raycastTarget);
            Assert.Same(s.Pmc.Texture, s.Pmc.Camera.targetTexture);

            // The control is filled in before the first frame: Start presents the overlay.
            s.Screen._savagesBigButton = s.ScavBig;
            // Start runs on the first frame and builds the overlay now that the field is set.
            TestHost.Frames(1);
            Assert.NotNull(s.Root);
            Assert.False(s.ScavBig.gameObject.activeSelf);
        }

        [Fact]
        public void ControlsResolveThroughTheFallbacks()
        {
            // Counts clicks that reach the PMC button, which is no longer reachable through the
            // base field.
            int pmcClicks = 0;
            using CharacterScene s = new(screen =>
            {
                // The PMC button is moved inside a card that the reskinned field points at, and
                // the base field is cleared.
                GameObject card = new GameObject("PMCCard", typeof(RectTransform));
                card.transform.SetParent(screen.transform, false);
                screen._pmcBigButton.transform.SetParent(card.transform, false);
                screen._pmcBigButton.onClick.AddListener(() => pmcClicks++);
                ((ReskinnedSideSelectionScreen)screen)._pmcBigButton = card;
                screen._pmcBigButton = null;
                // BACK is renamed and its field is cleared, so neither its field nor its stock
                // name leads to it; the NEXT and PMC highlight fields are cleared too.
                screen._backButton.gameObject.name = "NavLeft";
                screen._backButton = null;
                screen._nextButton = null;
                screen._pmcButton = null;
            }, typeof(ReskinnedSideSelectionScreen));
            TestHost.Frames(1);

            Click(s.Custom("PMCSelectButton"));
            Click(s.Custom("BackButton"));
            Click(s.Custom("NextButton"));
            // Each forwarded click arrives exactly once.
            Assert.Equal((1, 1, 1), (pmcClicks, s.BackClicks, s.NextClicks));
            Assert.False(s.Back.gameObject.activeSelf || s.Next.gameObject.activeSelf);
            // No highlight field: the big button's target graphic stands in.
            Assert.Same(s.Content, s.PmcBig.transform.parent);
        }
    }
}
