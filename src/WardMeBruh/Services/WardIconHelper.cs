using UnityEngine;

namespace WardMeBruh.Services
{
    /// <summary>
    /// Helper class to dynamically find and cache the native Ward icon from active wards or prefabs.
    /// </summary>
    public static class WardIconHelper
    {
        private static Sprite _cachedIcon;

        /// <summary>
        /// Retrieves the cached native Ward icon, or searches for it if not yet cached.
        /// </summary>
        public static Sprite GetWardIcon()
        {
            // Once found, the icon is kept for the rest of the session; a null result is not
            // cached, so the search repeats until one is found.
            if (_cachedIcon != null)
            {
                return _cachedIcon;
            }

            // 1. Search active wards in the world
            if (PrivateArea.m_allAreas != null && PrivateArea.m_allAreas.Count > 0)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea pa = PrivateArea.m_allAreas[i];
                    if (pa != null)
                    {
                        Piece piece = pa.GetComponent<Piece>();
                        if (piece != null && piece.m_icon != null)
                        {
                            _cachedIcon = piece.m_icon;
                            return _cachedIcon;
                        }
                    }
                }
            }

            // 2. Search ZNetScene prefabs
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                for (int i = 0; i < ZNetScene.instance.m_prefabs.Count; i++)
                {
                    GameObject prefab = ZNetScene.instance.m_prefabs[i];
                    if (prefab == null)
                    {
                        continue;
                    }

                    if (prefab.GetComponent<PrivateArea>() != null)
                    {
                        Piece piece = prefab.GetComponent<Piece>();
                        if (piece != null && piece.m_icon != null)
                        {
                            _cachedIcon = piece.m_icon;
                            return _cachedIcon;
                        }
                    }
                }
            }

            // Callers must handle null when neither a placed ward nor a prefab supplies an icon.
            return null;
        }
    }
}
