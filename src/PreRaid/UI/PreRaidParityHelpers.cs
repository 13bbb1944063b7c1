/*
 * Shows the native pre-raid character preview inside the location screen and gives location rows
 * native hover feedback. The lease class takes over the existing model view, its camera, light and
 * render texture. It parks them under its own persistent host and shows the camera's texture
 * through a new RawImage. It inserts a chain of pivot transforms above the model so UI offsets
 * move, turn and scale the body in place. All lease state is static and shared: TryPrepare must
 * succeed before AttachDisplay, ApplyTransform or ApplyLightSettings do anything. Release or
 * ReturnToCharacter undoes every change in reverse order and then clears the state.
 */
using System;
using System.Collections.Generic;
using Color = UnityEngine.Color;
using Comfort.Common;
using DG.Tweening;
using EFT;
using EFT.Communications;
using EFT.UI;
using EFT.UI.Matchmaker;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Rect = UnityEngine.Rect;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using Screen = UnityEngine.Screen;
using Text = UnityEngine.UI.Text;
using TMP_Text = TMPro.TMP_Text;
using Toggle = UnityEngine.UI.Toggle;

namespace Dravanix.Core.PreRaid.UI
{
    // Applies native EFT pointer hover colors and sound to PMC / Scav runtime locations rows.
    internal sealed class PreRaidNavigationHoverFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Light label color for the idle state; when hovered, the plate turns white and the label
        /// uses the near-black color below so it stays readable.
        /// </summary>
        private static readonly Color NormalTextColor = new Color(0.82f, 0.84f, 0.82f, 1f);
        private static readonly Color HoverTextColor = new Color(0.04f, 0.04f, 0.035f, 1f);

        private Button _button;
        private Image _plate;
        private TMP_Text _label;

        /// <summary>
        /// The plate takes the native template's sprite and fill settings only when the template
        /// has a sprite, so a row without a template keeps its own image setup. Every call ends in
        /// the normal, unhovered look.
        /// </summary>
        internal void Initialize(Button button, Image plate, TMP_Text label, Image nativeTemplate)
        {
            _button = button;
            _plate = plate;
            _label = label;
            if (_plate != null && nativeTemplate != null && nativeTemplate.sprite != null)
            {
                _plate.sprite = nativeTemplate.sprite;
                _plate.type = nativeTemplate.type;
                _plate.preserveAspect = nativeTemplate.preserveAspect;
                _plate.fillCenter = nativeTemplate.fillCenter;
                _plate.fillMethod = nativeTemplate.fillMethod;
                _plate.fillOrigin = nativeTemplate.fillOrigin;
                _plate.fillClockwise = nativeTemplate.fillClockwise;
                _plate.fillAmount = nativeTemplate.fillAmount;
                _plate.pixelsPerUnitMultiplier = nativeTemplate.pixelsPerUnitMultiplier;
            }
            ApplyNormal();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A missing or non-interactable button gets no highlight and no sound, so disabled
            // rows stay visually inert.
            if (_button == null || !_button.interactable)
            {
                return;
            }
            if (_plate != null)
            {
                _plate.color = Color.white;
            }
            if (_label != null)
            {
                _label.color = HoverTextColor;
            }
            // The hover sound plays only once the game's GUISounds singleton exists, so hovering
            // before it is created stays silent instead of failing.
            if (Singleton<GUISounds>.Instantiated)
            {
                Singleton<GUISounds>.Instance.PlayUISound(EUISoundType.ButtonOver);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            ApplyNormal();
        }

        /// <summary>
        /// Resets the colors so a row that is disabled while highlighted comes back in its normal
        /// state.
        /// </summary>
        private void OnDisable()
        {
            ApplyNormal();
        }

        private void ApplyNormal()
        {
            if (_plate != null)
            {
                // A fully transparent plate leaves only the label visible until the pointer
                // enters.
                _plate.color = new Color(0f, 0f, 0f, 0f);
            }
            if (_label != null)
            {
                _label.color = NormalTextColor;
            }
        }
    }

    /// <summary>
    /// Keeps one lease at a time on the native character preview; every field is static, so a new
    /// TryPrepare first releases any earlier lease.
    /// </summary>
    internal static class PreRaidLocationModelPreviewLease
    {
        /// <summary>
        /// Holds where a transform sat before it was moved under the host, so it can be put back
        /// under the same parent at the same sibling position.
        /// </summary>
        private sealed class PreservedTransform
        {
            internal Transform Transform;
            internal Transform OriginalParent;
            internal int OriginalSiblingIndex;
        }

        /// <summary>
        /// Holds an animator's culling mode from before it was forced to AlwaysAnimate, so it can
        /// be restored.
        /// </summary>
        private sealed class PreservedAnimatorState
        {
            internal Animator Animator;
            internal AnimatorCullingMode CullingMode;
        }

        private static readonly List<PreservedAnimatorState> _animatorStates =
            new List<PreservedAnimatorState>();

        private static GameObject _host;
        private static Component _modelView;
        private static Transform _transferRoot;
        private static PreservedTransform _transferRootState;
        private static PreservedTransform _cameraState;
        private static PreservedTransform _lightState;
        private static Transform _model;
        private static Transform _modelTranslationPivot;
        private static Transform _modelRotationAnchor;
        private static Transform _modelOffsetPivot;
        private static Transform _modelNativeCounterPivot;
        private static Transform _modelOriginalParent;
        private static int _modelOriginalSiblingIndex;
        private static Camera _camera;
        private static Light _light;
        private static RenderTexture _renderTexture;
        private static RawImage _display;
        private static string _side;
        private static Vector3 _baseLocalPosition;
        private static Quaternion _baseLocalRotation;
        private static Vector3 _baseLocalScale;
        private static Material _displayMaterial;
        private static Color _displayColor = Color.white;
        private static Rect _displayUvRect = new Rect(0f, 0f, 1f, 1f);
        private static Action _restoreAction;
        private static Action<RenderTexture> _returnToCharacterAction;
        private static Action _applyLightAction;
        private static bool _renderStateLogged;

        /// <summary>
        /// Requires the host, model view root, model, camera and render texture; the light and the
        /// display are optional.
        /// </summary>
        internal static bool IsPrepared
        {
            get
            {
                return _host != null
                    && _transferRoot != null
                    && _model != null
                    && _camera != null
                    && _renderTexture != null;
            }
        }

        internal static string Side { get { return _side; } }

        /// <summary>
        /// Matches by reference against the leased component only, so an equal but distinct object
        /// never counts.
        /// </summary>
        internal static bool IsLeasedModelView(object instance)
        {
            return _modelView != null && instance != null && object.ReferenceEquals(instance, _modelView);
        }

        /// <summary>
        /// Returns false and logs a warning when the model view is not a Component, or when the
        /// model, camera or camera target texture is missing. Before that check it releases the
        /// previous lease, which runs that lease's restore callback.
        /// </summary>
        internal static bool TryPrepare(
            string side,
            object sourceModelView,
            RawImage sourceRawImage,
            Transform sourceModel,
            Camera sourceCamera,
            Light sourceLight,
            Action restoreAction,
            Action<RenderTexture> returnToCharacterAction,
            Action applyLightAction)
        {
            Release();
            Component modelView = sourceModelView as Component;
            if (modelView == null || sourceModel == null || sourceCamera == null
                || sourceCamera.targetTexture == null)
            {
                PreRaidController.LogCharacterUiWarning(
                    "Selected " + (side ?? "<unknown>")
                    + " exact native Location handoff could not be prepared because "
                    + "PlayerModelView/MenuPlayer/camera/render target was not fully ready.");
                return false;
            }

            try
            {
                // Any side other than "Scav" (case-insensitive), including null, is treated as
                // "PMC".
                _side = string.Equals(side, "Scav", StringComparison.OrdinalIgnoreCase)
                    ? "Scav"
                    : "PMC";
                _modelView = modelView;
                _transferRoot = modelView.transform;
                _model = sourceModel;
                _camera = sourceCamera;
                _light = sourceLight;
                // The camera keeps its existing target texture; the lease only remembers it so the
                // display and later re-pinning use the same texture.
                _renderTexture = sourceCamera.targetTexture;
                _restoreAction = restoreAction;
                _returnToCharacterAction = returnToCharacterAction;
                _applyLightAction = applyLightAction;
                _renderStateLogged = false;

                // Copies the native RawImage's material, tint and UV rect so the new display draws
                // the texture the same way; without a source it uses white and the full 0..1 UV
                // rect.
                if (sourceRawImage != null)
                {
                    _displayMaterial = sourceRawImage.material;
                    _displayColor = sourceRawImage.color;
                    _displayUvRect = sourceRawImage.uvRect;
                }
                else
                {
                    _displayMaterial = null;
                    _displayColor = Color.white;
                    _displayUvRect = new Rect(0f, 0f, 1f, 1f);
                }

                EnsureHost();
                // The model view root is always moved under the host. The camera and light move
                // separately only when they are outside that subtree, because moving the root
                // already carries its children.
                _transferRootState = PreserveUnderHost(_transferRoot);
                if (!_camera.transform.IsChildOf(_transferRoot)
                    && _camera.transform != _transferRoot)
                {
                    _cameraState = PreserveUnderHost(_camera.transform);
                }
                if (_light != null
                    && !_light.transform.IsChildOf(_transferRoot)
                    && _light.transform != _transferRoot)
                {
                    // Some native MenuScene lights are children of the preserved menu camera.
                    // If the camera subtree is already leased, also reparenting that child
                    // would double-track and double-restore the same transform.
                    bool lightCoveredByPreservedCamera = IsCoveredBy(_light.transform, _cameraState != null
                        ? _cameraState.Transform
                        : null);
                    if (!lightCoveredByPreservedCamera)
                    {
                        _lightState = PreserveUnderHost(_light.transform);
                    }
                }
                // The model's original local pose is kept for the fallback transform path and for
                // building the pivot chain that reproduces this pose.
                _baseLocalPosition = _model.localPosition;
                _baseLocalRotation = _model.localRotation;
                _baseLocalScale = _model.localScale;

                // This is the pinned native handoff: preserve the native PlayerModelView and MenuPlayer
                // subtree and let the native camera keep rendering it into its own render texture.
                if (_camera.targetTexture != _renderTexture)
                {
                    _camera.targetTexture = _renderTexture;
                }

                if (_applyLightAction != null)
                {
                    _applyLightAction();
                }

                // Renderers and animators are gathered, including inactive ones, and counted here;
                // the counts do not change the result.
                Renderer[] renderers = _transferRoot.GetComponentsInChildren<Renderer>(true);
                Animator[] animators = _transferRoot.GetComponentsInChildren<Animator>(true);
                int enabledRenderers = CountActiveEnabledRenderers(renderers);
                int enabledAnimators = CountActiveEnabledAnimators(animators);
                return true;
            }
            catch (Exception exception)
            {
                // Callbacks are cleared before Release so the restore callback passed to this
                // failed call does not run; Release still undoes any reparenting already done.
                PreRaidController.LogCharacterUiWarning(
                    "Selected " + (side ?? "<unknown>") + " exact native Location handoff failed: "
                    + exception.GetType().Name + ": " + exception.Message);
                _restoreAction = null;
                _returnToCharacterAction = null;
                _applyLightAction = null;
                Release();
                return false;
            }
        }

        /// <summary>
        /// Returns null when no lease is prepared or no parent is given. A display from an earlier
        /// call is destroyed first, so only one display exists at a time.
        /// </summary>
        internal static RawImage AttachDisplay(RectTransform parent)
        {
            if (!IsPrepared || parent == null)
            {
                return null;
            }
            if (_display != null)
            {
                UnityEngine.Object.Destroy(_display.gameObject);
                _display = null;
            }

            GameObject displayObject = new GameObject(
                "SelectedCharacterModel",
                typeof(RectTransform),
                typeof(RawImage))
            {
                hideFlags = HideFlags.DontSave
            };
            RectTransform rect = displayObject.GetComponent<RectTransform>();
            // Parenting with worldPositionStays false and zero offsets at anchors 0..1 stretches
            // the image to fill the whole parent.
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            // Being first sibling draws the preview behind the parent's other children.
            rect.SetAsFirstSibling();

            _display = displayObject.GetComponent<RawImage>();
            _display.texture = _renderTexture;
            _display.material = _displayMaterial;
            _display.color = _displayColor;
            _display.uvRect = _displayUvRect;
            // The image ignores raycasts, so pointer events reach the controls above it, and it is
            // not clipped by masks.
            _display.raycastTarget = false;
            _display.maskable = false;
            _display.enabled = true;
            _display.canvasRenderer.SetAlpha(1f);
            displayObject.SetActive(true);
            // Attaching builds the pivot chain and keeps the camera, light and animators running,
            // so the first frame already shows the live model.
            EnsureLocationModelOffsetPivot();
            KeepNativePreviewLive();
            return _display;
        }

        /// <summary>
        /// Only removes the image; the lease, pivots and reparented transforms stay in place.
        /// </summary>
        internal static void DetachDisplay()
        {
            if (_display == null)
            {
                return;
            }
            Object.Destroy(_display.gameObject);
            _display = null;
        }

        /// <summary>
        /// Offsets are relative to the model's native pose. All zeros and scale 1 reproduce the
        /// original placement, apart from the Scav half-turn.
        /// </summary>
        internal static void ApplyTransform(
            float x,
            float y,
            float z,
            float pitch,
            float yaw,
            float roll,
            float scale)
        {
            if (_model == null)
            {
                return;
            }

            EnsureLocationModelOffsetPivot();
            KeepNativePreviewLive();

            // Pivot path: translation is added in the original parent's space and rotation and
            // scale act around the model's own origin. For a Scav, yaw 30 becomes Euler yaw 210.
            // Scale is clamped, so 0 or a negative value becomes 0.01.
            if (_modelTranslationPivot != null && _modelOffsetPivot != null)
            {
                _modelTranslationPivot.localPosition = new Vector3(x, y, z);
                float facingZ = string.Equals(_side, "Scav", StringComparison.OrdinalIgnoreCase)
                    ? 180f
                    : 0f;
                _modelOffsetPivot.localRotation = Quaternion.Euler(pitch, yaw + facingZ, roll);
                float clampedScale = Mathf.Max(0.01f, scale);
                _modelOffsetPivot.localScale = new Vector3(clampedScale, clampedScale, clampedScale);
            }
            else
            {
                // Fallback when the pivot chain could not be built because the model has no
                // parent: offsets go straight onto the model, with rotation composed after the
                // base rotation and scale multiplied by the base scale.
                float facingZ = string.Equals(_side, "Scav", StringComparison.OrdinalIgnoreCase)
                    ? 180f
                    : 0f;
                _model.localPosition = _baseLocalPosition + new Vector3(x, y, z);
                _model.localRotation = _baseLocalRotation * Quaternion.Euler(pitch, yaw + facingZ, roll);
                _model.localScale = Vector3.Scale(_baseLocalScale, new Vector3(scale, scale, scale));
            }

            // Renders the camera once right away so the display shows the new pose this frame; a
            // disabled or inactive camera is skipped.
            if (_camera != null && _camera.enabled && _camera.gameObject.activeInHierarchy)
            {
                _camera.Render();
            }
            if (_display != null)
            {
                LogRenderStateOnce();
            }
        }

        /// <summary>
        /// Does nothing without a prepared lease. Runs the caller's light callback, then forces the
        /// light on and re-renders. Exceptions are logged and not rethrown.
        /// </summary>
        internal static void ApplyLightSettings()
        {
            if (!IsPrepared)
            {
                return;
            }

            try
            {
                KeepNativePreviewLive();
                if (_applyLightAction != null)
                {
                    _applyLightAction();
                }

                if (_light != null)
                {
                    _light.enabled = true;
                }
                if (_camera != null
                    && _camera.enabled
                    && _camera.gameObject.activeInHierarchy)
                {
                    _camera.Render();
                }
            }
            catch (Exception exception)
            {
                PreRaidController.LogLocationUiWarning(
                    "Selected " + _side + " native Location light update failed open: "
                    + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Same teardown as Release, but it hands the render texture to the return-to-character
        /// callback instead of running the restore callback.
        /// </summary>
        internal static void ReturnToCharacter()
        {
            if (!IsPrepared)
            {
                return;
            }

            // The callback and texture are read into locals first because ClearLeaseState nulls
            // the fields.
            Action<RenderTexture> callback = _returnToCharacterAction;
            RenderTexture texture = _renderTexture;
            if (_display != null)
            {
                Object.Destroy(_display.gameObject);
                _display = null;
            }
            // Undoes changes in reverse order of setup: pivots, animator culling, then light,
            // camera and root, which were captured in the opposite order.
            RestoreLocationModelOffsetPivot();
            RestoreAnimatorStates();
            RestorePreservedTransform(_lightState);
            RestorePreservedTransform(_cameraState);
            RestorePreservedTransform(_transferRootState);
            // A failing callback is logged and swallowed so ClearLeaseState still runs and the
            // lease never stays half-released.
            try
            {
                if (callback != null)
                {
                    callback(texture);
                }
            }
            catch (Exception exception)
            {
                PreRaidController.LogCharacterUiWarning(
                    "Selected-model return-to-Character callback failed open: "
                    + exception.GetType().Name + ": " + exception.Message);
            }
            ClearLeaseState();
        }

        /// <summary>
        /// Safe to call with no lease: every step checks for null. The restore callback is read
        /// before state is cleared and runs after the transforms are back under their parents.
        /// </summary>
        internal static void Release()
        {
            Action restore = _restoreAction;
            if (_display != null)
            {
                Object.Destroy(_display.gameObject);
                _display = null;
            }
            RestoreLocationModelOffsetPivot();
            RestoreAnimatorStates();
            RestorePreservedTransform(_lightState);
            RestorePreservedTransform(_cameraState);
            RestorePreservedTransform(_transferRootState);
            try
            {
                if (restore != null)
                {
                    restore();
                }
            }
            catch (Exception exception)
            {
                PreRaidController.LogLocationUiWarning(
                    "Selected-model exact native handoff restore callback failed open: "
                    + exception.GetType().Name + ": " + exception.Message);
            }
            ClearLeaseState();
        }

        /// <summary>
        /// Destroying the host also destroys any preserved transform left under it, such as one
        /// whose original parent was destroyed and so was not moved back.
        /// </summary>
        private static void ClearLeaseState()
        {
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host);
            }
            _host = null;
            _modelView = null;
            _transferRoot = null;
            _transferRootState = null;
            _cameraState = null;
            _lightState = null;
            _model = null;
            _modelTranslationPivot = null;
            _modelRotationAnchor = null;
            _modelOffsetPivot = null;
            _modelNativeCounterPivot = null;
            _modelOriginalParent = null;
            _modelOriginalSiblingIndex = 0;
            _animatorStates.Clear();
            _camera = null;
            _light = null;
            _renderTexture = null;
            _side = null;
            _restoreAction = null;
            _returnToCharacterAction = null;
            _applyLightAction = null;
            _displayMaterial = null;
            _displayColor = Color.white;
            _displayUvRect = new Rect(0f, 0f, 1f, 1f);
            _renderStateLogged = false;
        }

        /// <summary>
        /// Builds, once per lease, a chain in the model's original parent: translation, then
        /// rotation anchor, then offset, then native counter, then model. The counter cancels the
        /// model's base pose. Its position R⁻¹(−p) plus R⁻¹·p gives zero, and its rotation R⁻¹·R
        /// gives identity. The anchor then puts the base pose back, so the offset pivot turns the
        /// body around its own origin.
        /// </summary>
        private static void EnsureLocationModelOffsetPivot()
        {
            if (_modelOffsetPivot != null || _model == null || _model.parent == null)
            {
                return;
            }

            _modelOriginalParent = _model.parent;
            _modelOriginalSiblingIndex = _model.GetSiblingIndex();
            _modelTranslationPivot = new GameObject("DravanixPreRaidLocationTranslation")
            {
                hideFlags = HideFlags.DontSave
            }.transform;
            _modelTranslationPivot.SetParent(_modelOriginalParent, false);
            _modelTranslationPivot.localPosition = Vector3.zero;
            _modelTranslationPivot.localRotation = Quaternion.identity;
            _modelTranslationPivot.localScale = Vector3.one;
            // The translation pivot takes the model's old sibling index so sibling order under the
            // parent stays as the native hierarchy had it.
            _modelTranslationPivot.SetSiblingIndex(_modelOriginalSiblingIndex);

            _modelRotationAnchor = new GameObject("DravanixPreRaidLocationRotationAnchor")
            {
                hideFlags = HideFlags.DontSave
            }.transform;
            _modelRotationAnchor.SetParent(_modelTranslationPivot, false);
            _modelRotationAnchor.localPosition = _baseLocalPosition;
            _modelRotationAnchor.localRotation = _baseLocalRotation;
            _modelRotationAnchor.localScale = Vector3.one;

            _modelOffsetPivot = new GameObject("DravanixPreRaidLocationModelOffset")
            {
                hideFlags = HideFlags.DontSave
            }.transform;
            _modelOffsetPivot.SetParent(_modelRotationAnchor, false);
            _modelOffsetPivot.localPosition = Vector3.zero;
            _modelOffsetPivot.localRotation = Quaternion.identity;
            _modelOffsetPivot.localScale = Vector3.one;

            // Preserve the native body's base orientation around this pivot. Rotation/scale from the
            // UI then pivots in place instead of orbiting from MenuPlayer's original local position.
            _modelNativeCounterPivot = new GameObject("DravanixPreRaidLocationNativeCounter")
            {
                hideFlags = HideFlags.DontSave
            }.transform;
            _modelNativeCounterPivot.SetParent(_modelOffsetPivot, false);
            Quaternion inverseBase = Quaternion.Inverse(_baseLocalRotation);
            _modelNativeCounterPivot.localPosition = inverseBase * (-_baseLocalPosition);
            _modelNativeCounterPivot.localRotation = inverseBase;
            _modelNativeCounterPivot.localScale = Vector3.one;
            // worldPositionStays false keeps the model's local pose at its base values, which the
            // counter pivot exactly cancels.
            _model.SetParent(_modelNativeCounterPivot, false);
        }

        /// <summary>
        /// Resets the pivots to identity and then moves the model back before destroying the chain;
        /// destroying the translation pivot first would destroy the model with it.
        /// </summary>
        private static void RestoreLocationModelOffsetPivot()
        {
            if (_modelTranslationPivot == null)
            {
                return;
            }
            if (_model != null && _modelOriginalParent != null)
            {
                if (_modelTranslationPivot != null)
                {
                    _modelTranslationPivot.localPosition = Vector3.zero;
                }
                if (_modelOffsetPivot != null)
                {
                    _modelOffsetPivot.localRotation = Quaternion.identity;
                    _modelOffsetPivot.localScale = Vector3.one;
                }
                _model.SetParent(_modelOriginalParent, false);
                // The sibling index is clamped to the current child count. An original index of 5
                // under a parent that now has 3 children becomes 2.
                int maxSibling = Math.Max(0, _modelOriginalParent.childCount - 1);
                _model.SetSiblingIndex(Math.Min(_modelOriginalSiblingIndex, maxSibling));
            }
            UnityEngine.Object.Destroy(_modelTranslationPivot.gameObject);
            _modelTranslationPivot = null;
            _modelRotationAnchor = null;
            _modelOffsetPivot = null;
            _modelNativeCounterPivot = null;
            _modelOriginalParent = null;
            _modelOriginalSiblingIndex = 0;
        }

        /// <summary>
        /// Re-pins the camera to the leased texture and forces the camera and light on every time
        /// it is called.
        /// </summary>
        private static void KeepNativePreviewLive()
        {
            if (_camera != null)
            {
                if (_renderTexture != null && _camera.targetTexture != _renderTexture)
                {
                    _camera.targetTexture = _renderTexture;
                }
                _camera.enabled = true;
            }
            if (_light != null)
            {
                _light.enabled = true;
            }

            // Animator culling modes are captured only once per lease; a non-empty list means they
            // are already recorded, so repeated calls do not overwrite the original modes.
            if (_transferRoot == null || _animatorStates.Count != 0)
            {
                return;
            }

            Animator[] animators = _transferRoot.GetComponentsInChildren<Animator>(true);
            for (int index = 0; index < animators.Length; index++)
            {
                Animator animator = animators[index];
                if (animator == null)
                {
                    continue;
                }

                _animatorStates.Add(new PreservedAnimatorState
                {
                    Animator = animator,
                    CullingMode = animator.cullingMode
                });
                // Disabled animators are recorded but left unchanged; enabled ones keep animating
                // even when their renderers are culled.
                if (animator.enabled)
                {
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
            }
        }

        /// <summary>
        /// Restores each recorded culling mode, skipping destroyed animators, then empties the list
        /// so the next lease captures again.
        /// </summary>
        private static void RestoreAnimatorStates()
        {
            for (int index = 0; index < _animatorStates.Count; index++)
            {
                PreservedAnimatorState state = _animatorStates[index];
                if (state != null && state.Animator != null)
                {
                    state.Animator.cullingMode = state.CullingMode;
                }
            }
            _animatorStates.Clear();
        }

        /// <summary>
        /// One host per lease. DontDestroyOnLoad keeps the parked preview objects alive across
        /// scene loads until ClearLeaseState destroys the host.
        /// </summary>
        private static void EnsureHost()
        {
            if (_host != null)
            {
                return;
            }

            _host = new GameObject("DravanixPreRaidExactNativeModelHost");
            _host.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.SetActive(true);
        }

        /// <summary>
        /// worldPositionStays true keeps the world pose of the transform, so the camera still sees
        /// the model in the same place after parking.
        /// </summary>
        private static PreservedTransform PreserveUnderHost(Transform transform)
        {
            if (transform == null)
            {
                return null;
            }

            PreservedTransform state = new PreservedTransform
            {
                Transform = transform,
                OriginalParent = transform.parent,
                OriginalSiblingIndex = transform.GetSiblingIndex()
            };
            transform.SetParent(_host.transform, true);
            return state;
        }

        /// <summary>
        /// Puts the transform back with worldPositionStays true, so it keeps its current world
        /// pose.
        /// </summary>
        private static void RestorePreservedTransform(PreservedTransform state)
        {
            // A real null parent is the scene root; a destroyed one compares equal to null but is not.
            if (state == null || state.Transform == null || (state.OriginalParent == null && state.OriginalParent is not null))
            {
                return;
            }

            state.Transform.SetParent(state.OriginalParent, true);
            // A real null parent means the scene root, where no sibling index is restored.
            if (state.OriginalParent is null)
            {
                return;
            }
            // The sibling index is clamped like the model's: the transform goes back to its old
            // position, or to the last slot if the parent now has fewer children.
            int maxSibling = Math.Max(0, state.OriginalParent.childCount - 1);
            state.Transform.SetSiblingIndex(Math.Min(state.OriginalSiblingIndex, maxSibling));
        }

        /// <summary>
        /// True when the child is the preserved root itself or anywhere below it; false when either
        /// is null.
        /// </summary>
        private static bool IsCoveredBy(Transform child, Transform preservedRoot)
        {
            if (child == null || preservedRoot == null)
            {
                return false;
            }
            return child == preservedRoot || child.IsChildOf(preservedRoot);
        }

        /// <summary>
        /// Counts renderers that are not destroyed, are enabled and sit on an active object; a null
        /// array counts as 0.
        /// </summary>
        private static int CountActiveEnabledRenderers(Renderer[] renderers)
        {
            if (renderers == null)
            {
                return 0;
            }
            int count = 0;
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] != null
                    && renderers[index].enabled
                    && renderers[index].gameObject.activeInHierarchy)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Same counting rule as for renderers, applied to animators.
        /// </summary>
        private static int CountActiveEnabledAnimators(Animator[] animators)
        {
            if (animators == null)
            {
                return 0;
            }
            int count = 0;
            for (int index = 0; index < animators.Length; index++)
            {
                if (animators[index] != null
                    && animators[index].enabled
                    && animators[index].gameObject.activeInHierarchy)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The flag allows this at most once per lease. ClearLeaseState resets it, and TryPrepare
        /// also sets it to false when a new lease starts.
        /// </summary>
        private static void LogRenderStateOnce()
        {
            if (_renderStateLogged || !IsPrepared)
            {
                return;
            }
            _renderStateLogged = true;
            Renderer[] renderers = _transferRoot.GetComponentsInChildren<Renderer>(true);
            Animator[] animators = _transferRoot.GetComponentsInChildren<Animator>(true);
        }
    }
}
