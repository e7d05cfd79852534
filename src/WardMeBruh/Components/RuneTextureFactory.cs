/*
 * Builds and caches one 256×256 RGBA texture per rune, drawing the rune as straight strokes.
 * GetRuneTexture takes the strokes from GetRuneSegments and the ink color from
 * WardAttunementStones.GetRuneColor. For every pixel it finds the nearest stroke with
 * DistToSegment and maps that distance onto bands: bright core, solid ink, fading glow, dark
 * shadow, then transparent. Each texture is built on first request and reused from a static
 * dictionary afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Models;

namespace WardMeBruh.Components
{
    /// <summary>
    /// Generates elegant, spell-tablet style floating Old Norse runes.
    /// Clean glowing strokes drawn procedurally in the rune's color.
    /// </summary>
    public static class RuneTextureFactory
    {
        /// <summary>
        /// Entries are only added or replaced, never removed, so a rune's texture is kept for the
        /// rest of the session.
        /// </summary>
        private static readonly Dictionary<WardRune, Texture2D> _cache = new Dictionary<WardRune, Texture2D>();

        public static Texture2D GetRuneTexture(WardRune rune)
        {
            // The != null check uses Unity's overloaded equality, so a cached texture that has
            // been destroyed counts as missing and is rebuilt and replaced below.
            if (_cache.TryGetValue(rune, out Texture2D existing) && existing != null)
            {
                return existing;
            }

            int size = 256;
            // No mipmaps are created. Clamp stops bilinear sampling at a border from blending in
            // pixels from the opposite edge.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = $"RuneTexture_{rune}";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Vector4[] segments = GetRuneSegments(rune);
            Color inkBase = WardAttunementStones.GetRuneColor(rune);
            Color coreGlow = Color.Lerp(inkBase, Color.white, 0.4f); // Bright core
            Color edgeInk = inkBase;
            Color outerGlow = new Color(inkBase.r, inkBase.g, inkBase.b, 0.35f);
            Color shadow = new Color(0.02f, 0.02f, 0.02f, 0.6f); // Semi-transparent black shadow
            // The shadow band blends toward this, so only alpha fades while the color stays dark.
            Color clear = new Color(0.01f, 0.01f, 0.01f, 0f); // Near-black, fully transparent

            // All widths are distances in 0–1 texture space. At 256 pixels they are roughly 3, 14,
            // 24 and 37 pixels from a stroke's centre line. The if-chain below relies on them
            // staying in increasing order.
            float strokeWidth = 0.012f; // Pixel-precise width
            float outerWidth = 0.055f;  // Glow radius
            float shadowWidth = 0.095f; // Dark backing stroke radius
            float extendedWidth = 0.145f;

            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                // Samples at pixel centres, so y = 0 gives v ≈ 0.002 and y = 255 gives v ≈ 0.998.
                // Rows fill the array bottom to top as SetPixels expects, so v grows upward.
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;

                    // Find distance to all segments
                    float minDist = float.MaxValue;
                    // Only the nearest stroke counts, so crossing strokes merge rather than
                    // brighten where they overlap.
                    for (int i = 0; i < segments.Length; i++)
                    {
                        Vector4 seg = segments[i];
                        float dist = DistToSegment(u, v, seg.x, seg.y, seg.z, seg.w);
                        if (dist < minDist)
                        {
                            minDist = dist;
                        }
                    }

                    Color pixelColor;
                    if (minDist < strokeWidth)
                    {
                        // Core bright ink
                        float t = minDist / strokeWidth;
                        // Example: minDist 0.006 gives t = 0.5, halfway between the lightened core
                        // and the plain rune color.
                        pixelColor = Color.Lerp(coreGlow, edgeInk, t);
                    }
                    else if (minDist < outerWidth)
                    {
                        // Solid ink body
                        pixelColor = edgeInk;
                    }
                    else if (minDist < shadowWidth)
                    {
                        // Edge antialiasing and transitional outer glow
                        float t = (minDist - outerWidth) / (shadowWidth - outerWidth);
                        // Example: minDist 0.075 gives t = (0.075 − 0.055) / 0.04 = 0.5, so alpha
                        // is halfway between 1 and 0.35, i.e. 0.675.
                        pixelColor = Color.Lerp(edgeInk, outerGlow, t);
                    }
                    else if (minDist < extendedWidth)
                    {
                        // Subtle shadow falloff into transparency
                        float t = (minDist - shadowWidth) / (extendedWidth - shadowWidth);
                        pixelColor = Color.Lerp(shadow, clear, t);
                    }
                    else
                    {
                        pixelColor = Color.clear;
                    }

                    pixels[y * size + x] = pixelColor;
                }
            }

            tex.SetPixels(pixels);
            // Uploads without mipmaps and discards the CPU-side copy, so the texture can't be read
            // back with GetPixels afterwards.
            tex.Apply(false, true);
            _cache[rune] = tex;
            return tex;
        }

        /// <summary>
        /// The projection factor t is clamped to 0–1, so points beyond either end measure to that
        /// endpoint. Example: point (0.5, 0.5) against segment (0.35, 0.12)–(0.35, 0.88) gives dot
        /// 0.2888, lenSq 0.5776, t = 0.5, nearest point (0.35, 0.5), distance 0.15.
        /// </summary>
        private static float DistToSegment(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float dot = (px - ax) * dx + (py - ay) * dy;
            float lenSq = dx * dx + dy * dy;
            float t = Mathf.Clamp01(dot / lenSq);
            float projX = ax + t * dx;
            float projY = ay + t * dy;
            float diffX = px - projX;
            float diffY = py - projY;
            return Mathf.Sqrt(diffX * diffX + diffY * diffY);
        }

        /// <summary>
        /// Each Vector4 packs one stroke as (ax, ay, bx, by) in 0–1 texture coordinates with v
        /// upward, so 0.12 and 0.88 are the bottom and top of the glyph. A rune without a case here
        /// falls through to the default.
        /// </summary>
        private static Vector4[] GetRuneSegments(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: // ᚠ
                    return new Vector4[]
                    {
                        new Vector4(0.35f, 0.12f, 0.35f, 0.88f),
                        new Vector4(0.35f, 0.65f, 0.72f, 0.88f),
                        new Vector4(0.35f, 0.42f, 0.70f, 0.65f)
                    };
                case WardRune.Uruz: // ᚢ
                    return new Vector4[]
                    {
                        new Vector4(0.30f, 0.12f, 0.30f, 0.88f),
                        new Vector4(0.30f, 0.88f, 0.70f, 0.55f),
                        new Vector4(0.70f, 0.55f, 0.70f, 0.12f)
                    };
                case WardRune.Thurisaz: // ᚦ
                    return new Vector4[]
                    {
                        new Vector4(0.35f, 0.12f, 0.35f, 0.88f),
                        new Vector4(0.35f, 0.68f, 0.72f, 0.50f),
                        new Vector4(0.72f, 0.50f, 0.35f, 0.32f)
                    };
                case WardRune.Isa: // ᛁ
                    return new Vector4[]
                    {
                        new Vector4(0.50f, 0.12f, 0.50f, 0.88f)
                    };
                case WardRune.Sowilo: // ᛊ
                    return new Vector4[]
                    {
                        new Vector4(0.68f, 0.88f, 0.32f, 0.64f),
                        new Vector4(0.32f, 0.64f, 0.68f, 0.36f),
                        new Vector4(0.68f, 0.36f, 0.32f, 0.12f)
                    };
                case WardRune.Laguz: // ᛚ
                    return new Vector4[]
                    {
                        new Vector4(0.35f, 0.12f, 0.35f, 0.88f),
                        new Vector4(0.35f, 0.88f, 0.70f, 0.52f)
                    };
                case WardRune.Dagaz: // ᛞ
                    return new Vector4[]
                    {
                        new Vector4(0.30f, 0.12f, 0.30f, 0.88f),
                        new Vector4(0.70f, 0.12f, 0.70f, 0.88f),
                        new Vector4(0.30f, 0.88f, 0.70f, 0.12f),
                        new Vector4(0.30f, 0.12f, 0.70f, 0.88f)
                    };
                case WardRune.Hagalaz: // ᚺ
                    return new Vector4[]
                    {
                        new Vector4(0.30f, 0.12f, 0.30f, 0.88f),
                        new Vector4(0.70f, 0.12f, 0.70f, 0.88f),
                        new Vector4(0.30f, 0.62f, 0.70f, 0.38f)
                    };
                // Any other value gets one vertical stroke, the same shape as Isa.
                default:
                    return new Vector4[]
                    {
                        new Vector4(0.5f, 0.12f, 0.5f, 0.88f)
                    };
            }
        }
    }
}
