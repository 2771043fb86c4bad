// Stand-in for TextMeshPro (TMPro): text components that hold their text and settings and draw
// nothing, with only what BoomOnline calls.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, MidlineRight }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset? defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset? font { get; set; }
        public Material? fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
