/*
 * Holds the mod's shared, read-only RGBA colors for panels, borders, cards, table rows, buttons,
 * tabs and text. It also provides a helper that turns any color into a hex string for TextMeshPro
 * rich-text color tags. The fields are static readonly, so each Color is built once when the class
 * is first used, and callers read them directly.
 */
using UnityEngine;

namespace WardMeBruh.UI
{
    public static class WardColorPalette
    {
        public static readonly Color WoodpanelDark = new Color(0.08f, 0.08f, 0.09f, 0.95f);
        public static readonly Color SlateBorder = new Color(0.25f, 0.28f, 0.32f, 1f);
        public static readonly Color ValheimOrange = new Color(1.0f, 0.65f, 0.0f, 1f);
        public static readonly Color ValheimBeige = new Color(0.92f, 0.88f, 0.8f, 1f);
        public static readonly Color IceBlue = new Color(0.22f, 0.74f, 0.97f, 1f);
        public static readonly Color GoldAmber = new Color(0.98f, 0.75f, 0.14f, 1f);
        public static readonly Color RunicGreen = new Color(0.4f, 0.85f, 0.4f, 1f);
        public static readonly Color DangerRed = new Color(0.95f, 0.3f, 0.3f, 1f);
        public static readonly Color TextMuted = new Color(0.6f, 0.62f, 0.65f, 1f);
        public static readonly Color TabActive = new Color(0.35f, 0.45f, 0.6f, 1f);
        public static readonly Color TabInactive = new Color(0.18f, 0.2f, 0.24f, 1f);

        /// <summary>
        /// Background colors use alpha below 1 so the content behind them shows through partly.
        /// </summary>
        public static readonly Color CardBackground = new Color(0.06f, 0.05f, 0.04f, 0.88f);
        public static readonly Color CardBorder = new Color(0.28f, 0.2f, 0.12f, 0.9f);
        public static readonly Color CardHeader = new Color(0.12f, 0.09f, 0.06f, 0.95f);
        
        public static readonly Color RowHover = new Color(0.18f, 0.13f, 0.08f, 0.5f);
        /// <summary>
        /// The even and odd row colors differ in both shade and alpha, which gives alternating
        /// stripes in lists.
        /// </summary>
        public static readonly Color RowEven = new Color(0.08f, 0.07f, 0.05f, 0.35f);
        public static readonly Color RowOdd = new Color(0.14f, 0.11f, 0.08f, 0.65f);

        public static readonly Color ButtonDark = new Color(0.14f, 0.11f, 0.08f, 0.95f);
        public static readonly Color ButtonBorder = new Color(0.38f, 0.28f, 0.16f, 1f);
        
        public static readonly Color AetherIce = new Color(0.28f, 0.65f, 0.96f, 0.85f);
        /// <summary>
        /// The glow color's blue channel is 1.2, above the usual 0 to 1 range. Color keeps that
        /// value as is, but its hex form from ColorHex is clamped to FF.
        /// </summary>
        public static readonly Color AetherIceGlow = new Color(0.35f, 0.75f, 1.2f, 1f);
        public static readonly Color AetherIceTeal = new Color(0.18f, 0.85f, 0.88f, 0.85f);
        public static readonly Color AetherIcePurple = new Color(0.42f, 0.38f, 0.95f, 0.85f);

        public static readonly Color ValheimGreen = new Color(0.06f, 0.72f, 0.51f, 1f);
        public static readonly Color TextNormal = new Color(0.92f, 0.88f, 0.8f, 1f);

        // Helper method to format hex colors for TextMeshPro rich text tags (e.g., "<color=#FFD700FF>Text</color>")
        public static string ColorHex(Color c)
        {
            // ToHtmlStringRGBA returns eight hex digits with no leading '#', so the '#' is added
            // here. Any fully opaque color ends in "FF".
            return "#" + ColorUtility.ToHtmlStringRGBA(c);
        }
    }
}
