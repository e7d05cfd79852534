// Stand-in for TextMesh Pro (TMPro): text components that keep their text and style, and a TMP input
// field behaving like the uGUI one. No font metrics: preferred sizes are estimated (each character
// half the font size wide, each line 1.2 font sizes high). Not the real package.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, CaplineLeft = 8193 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Settings : ScriptableObject
    {
        /// <summary>The font a new text gets when none is set.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public float preferredWidth => GetPreferredValues(_text, Mathf.Infinity, Mathf.Infinity).x;
        public float preferredHeight => GetPreferredValues(_text, rectTransform.rect.width, Mathf.Infinity).y;

        protected virtual void Awake() { if (font == null) font = TMP_Settings.defaultFontAsset; }

        /// <summary>Estimated size of the text (rich-text tags removed), wrapped to the width when wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = 0f, rows = 0f;
            foreach (var line in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
            {
                float lw = line.Length * fontSize * 0.5f;
                w = Mathf.Max(w, lw);
                bool wraps = textWrappingMode != TextWrappingModes.NoWrap && width > 0f && !float.IsInfinity(width) && lw > width;
                rows += wraps ? Mathf.Ceil(lw / width) : 1f;
            }
            return new Vector2(Mathf.Min(w, width), rows * fontSize * 1.2f);
        }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_InputField : StandInInputField
    {
        public TMP_Text textComponent;
        protected override void ShowText(string value) { if (textComponent != null) textComponent.text = value; }
    }
}
