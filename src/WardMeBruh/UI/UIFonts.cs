using TMPro;
using UnityEngine;
using Jotunn.Managers;

namespace WardMeBruh.UI
{
    /// <summary>
    /// Provides access to the game's native UI font (Norse Averia Serif / Averia Sans Libre)
    /// so that mod panels and modals look and feel native to Valheim.
    /// </summary>
    public static class UIFonts
    {
        private static TMP_FontAsset _primaryFont;

        /// <summary>
        /// Resolves the font once and caches it. The lookup starts with the font used by the HUD,
        /// then tries asset names, then Jotunn's font, then TMP's default.
        /// </summary>
        public static TMP_FontAsset GetPrimaryFont()
        {
            if (_primaryFont != null) return _primaryFont;

            // 1. Try to get the font used by the game's HUD hover names
            if (Hud.instance != null && Hud.instance.m_hoverName != null && Hud.instance.m_hoverName.font != null)
            {
                _primaryFont = Hud.instance.m_hoverName.font;
            }

            // 2. Fallback: Search all loaded TMP_FontAssets for "Valheim-Averia-Serif-Bold"
            if (_primaryFont == null)
            {
                // FindObjectsOfTypeAll also returns assets that are loaded but unused, so the font
                // can be found before any HUD exists.
                var fontAssets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (var f in fontAssets)
                {
                    if (f != null && f.name.Contains("Valheim-Averia-Serif-Bold"))
                    {
                        _primaryFont = f;
                        break;
                    }
                }
            }

            // 3. Fallback: Search for any Averia font
            if (_primaryFont == null)
            {
                var fontAssets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (var f in fontAssets)
                {
                    if (f != null && f.name.Contains("Averia"))
                    {
                        _primaryFont = f;
                        break;
                    }
                }
            }

            // 4. Fallback to Jotunn's Norse font or default TMP font
            if (_primaryFont == null && GUIManager.Instance != null && GUIManager.Instance.TMP_AveriaSansLibre != null)
            {
                _primaryFont = GUIManager.Instance.TMP_AveriaSansLibre;
            }

            if (_primaryFont == null)
            {
                _primaryFont = TMP_Settings.defaultFontAsset;
            }

            // Configure default font asset to Norse font for robust text rendering of all components
            if (_primaryFont != null)
            {
                // Sets the chosen font as TMP's global default, which affects every TMP text
                // created later in the process, not only this mod's.
                TMP_Settings.defaultFontAsset = _primaryFont;
            }

            return _primaryFont;
        }
    }
}
