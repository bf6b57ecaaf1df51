// Stand-in for TextMeshPro (Unity.TextMeshPro, namespace TMPro): text components and font assets hold their values, no rendering.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset? font;
        /// <summary>
        /// The first read creates one empty font asset and keeps it for every later call, unlike
        /// TextMeshPro, which returns the default font asset set in its settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (font == null) { font = ScriptableObject.CreateInstance<TMP_FontAsset>(); font.name = "LiberationSans SDF"; }
                return font;
            }
        }
    }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool isTextTruncated { get; private set; }

        // Plain metrics: glyphs half an em wide, lines 1.2 em high.
        string[] Lines => (richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "").Split('\n');
        public float preferredWidth => Lines.Max(l => l.Length) * fontSize * 0.5f;
        public float preferredHeight
        {
            get
            {
                float width = rectTransform.rect.width, perLine = fontSize * 0.5f;
                bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
                int lines = Lines.Sum(l => wrap && width > 0f ? Mathf.Max(1, Mathf.CeilToInt(l.Length * perLine / width)) : 1);
                return lines * fontSize * 1.2f;
            }
        }

        /// <summary>
        /// This stub ignores both arguments and only recomputes isTextTruncated from the estimated
        /// preferred sizes. TextMeshPro instead regenerates the text mesh and its layout data.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var r = rectTransform.rect;
            bool cuts = overflowMode == TextOverflowModes.Ellipsis || overflowMode == TextOverflowModes.Truncate;
            isTextTruncated = cuts && (preferredHeight > r.height + 0.5f || (!enableWordWrapping && preferredWidth > r.width + 0.5f));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        string value = "";
        bool focused;
        public bool isFocused => focused;
        public string text { get => value; set { if (this.value == value) return; this.value = value; if (textComponent != null) textComponent.text = value; onValueChanged.Invoke(value); } }
        public int caretPosition { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public RectTransform textViewport { get; set; } = null!;
        public TMP_Text textComponent { get; set; } = null!;
        public Graphic placeholder { get; set; } = null!;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        /// <summary>
        /// isFocused turns true at once and is never cleared here, while TextMeshPro's input field
        /// activates on its next update and loses focus when deselected.
        /// </summary>
        public void ActivateInputField() { focused = true; Select(); }
    }
}
