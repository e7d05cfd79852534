// Stand-in for TextMesh Pro (TMPro): text components that keep their text and style. Not the real package.
namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public partial class TMP_InputField : UnityEngine.UI.Selectable { }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, CaplineLeft = 8193 }
}
