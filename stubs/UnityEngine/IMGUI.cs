// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout): compiles, draws nothing, returns defaults.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>
        /// func is never called here, so no window contents run, unlike Unity, which calls it to
        /// lay out and handle the window.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => clientRect;

        public static void DragWindow(Rect position)
        {
        }
    }

    public class GUILayout
    {
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options) => false;

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}

namespace DG.Tweening
{
    /// <summary>Stand-in for DOTween: the namespace is imported; no tween is used.</summary>
    public static class DOTween
    {
    }
}
