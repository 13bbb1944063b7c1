// Stand-in for the Unity engine's UnityEngine.UI (uGUI): Graphic, Image, RawImage, Text, Selectable, Button,
// Toggle, LayoutElement, LayoutRebuilder. Plain stand-in, no rendering or layout; Text and Toggle are only named
// by aliases.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material { get; set; }

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        /// <summary>
        /// Always -1 here, while Unity reports the depth the CanvasRenderer was drawn at.
        /// </summary>
        public int depth => -1;

        public virtual void SetAllDirty()
        {
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple
        }

        public enum FillMethod
        {
            Radial360 = 4
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }

        public bool fillCenter { get; set; } = true;

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public bool fillClockwise { get; set; } = true;

        public float fillAmount { get; set; } = 1f;

        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public Transition transition { get; set; } = Transition.ColorTint;

        /// <summary>
        /// Checks only this flag and activity, while Unity also takes in the interactable setting
        /// of parent CanvasGroups.
        /// </summary>
        public virtual bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => _onClick;
            set => _onClick = value;
        }

        /// <summary>A click on an interactable, active button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // eventData is ignored here, while Unity's Button reacts only to the left mouse
            // button.
            if (IsInteractable())
            {
                _onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }
}
