// Stand-in for the Unity engine's rendering types (plain stand-in, no rendering): Canvas, CanvasGroup,
// CanvasRenderer, Camera, Light, Renderer, Animator, Texture, RenderTexture, Material, Sprite.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullCompletely = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        /// <summary>
        /// In this stub the event fires only when SendWillRenderCanvases is called; Unity raises it
        /// itself before canvases render.
        /// </summary>
        internal static void SendWillRenderCanvases() => willRenderCanvases?.Invoke();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public float GetAlpha() => _alpha;

        public void SetAlpha(float alpha) => _alpha = alpha;
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; }

        public float aspect { get; set; } = 16f / 9f;

        public int cullingMask { get; set; } = -1;

        /// <summary>
        /// Empty body: nothing is drawn into targetTexture, while Unity renders the camera's view
        /// when this is called.
        /// </summary>
        public void Render()
        {
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public Color color { get; set; } = Color.white;

        public int cullingMask { get; set; } = -1;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    public class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; }

        public int antiAliasing { get; set; } = 1;

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// Only sets the flag that IsCreated reports and Release clears, while Unity allocates the
        /// texture on the GPU.
        /// </summary>
        public bool Create() => _created = true;

        public bool IsCreated() => _created;

        public void Release() => _created = false;
    }

    public class Material : Object
    {
    }

    public class Sprite : Object
    {
    }
}
