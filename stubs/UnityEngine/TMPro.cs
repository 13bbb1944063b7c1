// Stand-in for TextMesh Pro (TMPro): TMP_Text, TextMeshProUGUI and their settings. Plain stand-in, no text layout.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; } = 72f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool enableWordWrapping { get; set; } = true;

        public bool enableAutoSizing { get; set; }

        public int maxVisibleCharacters { get; set; } = 99999;

        public TextOverflowModes overflowMode { get; set; }

        /// <summary>A rough width: half the font size per character.</summary>
        public float preferredWidth => (text ?? "").Length * fontSize * 0.5f;

        /// <summary>
        /// Empty body: no mesh is rebuilt, while TextMesh Pro regenerates the text geometry at
        /// once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
