/*
 * Takes over rendering of the shield dome image effect whenever at least one dome belongs to a
 * generator in WardForcefieldDome.SubWardGenerators, so those domes can use their own colors. The
 * prefix reads the effect's private dome dictionary, material, camera and gradient through
 * reflection. It splits the domes into a main list and per-color sub groups, sets the shared
 * shader parameters once, then blits one pass per group, chaining the passes through temporary
 * render textures. Two static compute buffers and a cache of generated gradient textures persist
 * across frames until the OnDestroy postfix frees them. Whenever a required piece is missing, the
 * prefix returns true and the game's own renderer runs instead.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Components;
using WardMeBruh.Services;
using Jotunn.Managers;

namespace WardMeBruh.Patches
{
    [HarmonyPatch(typeof(ShieldDomeImageEffect))]
    internal static class Patch_ShieldDomeImageEffect
    {
        /// <summary>
        /// Reflection handles to private fields of the effect; every GetValue and SetValue below
        /// goes through ?., so a field that cannot be found yields null and leads to the fallback
        /// rather than an exception.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _effectMaterialField = AccessTools.Field(typeof(ShieldDomeImageEffect), "m_effectMaterial");
        private static readonly System.Reflection.FieldInfo _shieldDomeDataField = AccessTools.Field(typeof(ShieldDomeImageEffect), "m_shieldDomeData");
        private static readonly System.Reflection.FieldInfo _gradientTexField = AccessTools.Field(typeof(ShieldDomeImageEffect), "m_gradientTex");
        private static readonly System.Reflection.FieldInfo _camField = AccessTools.Field(typeof(ShieldDomeImageEffect), "m_cam");

        // Shader Property integer keys
        private static readonly int _DomeBuffer = Shader.PropertyToID("_DomeBuffer");
        /// <summary>
        /// Property IDs are computed once, so the per-frame Set calls on the material avoid a
        /// string lookup.
        /// </summary>
        private static readonly int _DomeCount = Shader.PropertyToID("_DomeCount");
        private static readonly int _TopLeft = Shader.PropertyToID("_TopLeft");
        private static readonly int _TopRight = Shader.PropertyToID("_TopRight");
        private static readonly int _BottomLeft = Shader.PropertyToID("_BottomLeft");
        private static readonly int _BottomRight = Shader.PropertyToID("_BottomRight");
        private static readonly int _Smoothing = Shader.PropertyToID("_Smoothing");
        private static readonly int _DepthFade = Shader.PropertyToID("_DepthFade");
        private static readonly int _EdgeGlow = Shader.PropertyToID("_EdgeGlow");
        private static readonly int _DrawDistance = Shader.PropertyToID("_DrawDistance");
        private static readonly int _ShieldColorGradient = Shader.PropertyToID("_ShieldColorGradient");
        private static readonly int _ShieldTime = Shader.PropertyToID("_ShieldTime");
        private static readonly int _NoiseTexture = Shader.PropertyToID("_NoiseTexture");
        private static readonly int _CurlNoiseTexture = Shader.PropertyToID("_CurlNoiseTexture");
        private static readonly int _NoiseSize = Shader.PropertyToID("_NoiseSize");
        private static readonly int _CurlNoiseSize = Shader.PropertyToID("_CurlNoiseSize");
        private static readonly int _CurlNoiseStrength = Shader.PropertyToID("_CurlNoiseStrength");
        private static readonly int _MaxSteps = Shader.PropertyToID("_MaxSteps");
        private static readonly int _SurfaceDistance = Shader.PropertyToID("_SurfaceDistance");
        private static readonly int _NormalBias = Shader.PropertyToID("_NormalBias");
        private static readonly int _RefractStrength = Shader.PropertyToID("_RefractStrength");

        /// <summary>
        /// Reused across frames and reallocated only when the dome count changes. The main buffer
        /// holds domes that are not sub-wards, while the sub buffer is overwritten for each color
        /// group in turn.
        /// </summary>
        private static ComputeBuffer _mainDomeBuffer;
        private static ComputeBuffer _subDomeBuffer;
        /// <summary>
        /// Keyed by the exact dome color, so each distinct color builds its 256x1 gradient only
        /// once; entries live until OnDestroyPostfix clears them.
        /// </summary>
        private static readonly Dictionary<Color, Texture2D> _gradientTextureCache = new Dictionary<Color, Texture2D>();

        [HarmonyPatch("OnRenderImage")]
        [HarmonyPrefix]
        private static bool OnRenderImagePrefix(ShieldDomeImageEffect __instance, RenderTexture src, RenderTexture dest)
        {
            // Cheap early exit: with no sub-ward generators registered, the game's own renderer
            // handles everything.
            if (WardForcefieldDome.SubWardGenerators.Count == 0)
                return true;

            var shieldDomes = _shieldDomeDataField?.GetValue(__instance) as Dictionary<ShieldGenerator, ShieldDomeImageEffect.ShieldDome>;
            if (shieldDomes == null || shieldDomes.Count == 0)
                return true;

            // First pass: count lengths to avoid heap allocations
            int mainCount = 0;
            int subCount = 0;
            foreach (var kvp in shieldDomes)
            {
                // This counting pass only sizes the main list and decides whether the custom path
                // is needed at all.
                if (WardForcefieldDome.SubWardGenerators.Contains(kvp.Key))
                    subCount++;
                else
                    mainCount++;
            }

            // If no custom sub-wards are in the scene, fallback gracefully to native renderer
            if (subCount == 0)
                return true;

            Material mat = _effectMaterialField?.GetValue(__instance) as Material;
            if (mat == null) return true;

            Camera cam = _camField?.GetValue(__instance) as Camera;
            if (cam == null)
            {
                // If the effect has no camera yet, Camera.main is used and written back, so later
                // frames read it directly from the field.
                cam = Camera.main;
                _camField?.SetValue(__instance, cam);
            }

            if (cam == null) return true;

            // Sub-ward domes are grouped by color because one pass can only bind a single gradient
            // texture; domes sharing a color are drawn together.
            List<ShieldDomeImageEffect.ShieldDome> mainList = new List<ShieldDomeImageEffect.ShieldDome>(mainCount);
            Dictionary<Color, List<ShieldDomeImageEffect.ShieldDome>> subGroups = new Dictionary<Color, List<ShieldDomeImageEffect.ShieldDome>>();

            foreach (var kvp in shieldDomes)
            {
                if (WardForcefieldDome.SubWardGenerators.Contains(kvp.Key))
                {
                    Color c = WardForcefieldDome.GetDomeColor(kvp.Key);
                    if (!subGroups.TryGetValue(c, out var list))
                    {
                        list = new List<ShieldDomeImageEffect.ShieldDome>();
                        subGroups[c] = list;
                    }
                    list.Add(kvp.Value);
                }
                else
                {
                    mainList.Add(kvp.Value);
                }
            }

            // Calculate Frustum corners
            Vector3 topLeft = cam.ViewportPointToRay(new Vector3(0, 1, 0)).direction;
            Vector3 topRight = cam.ViewportPointToRay(new Vector3(1, 1, 0)).direction;
            Vector3 bottomLeft = cam.ViewportPointToRay(new Vector3(0, 0, 0)).direction;
            Vector3 bottomRight = cam.ViewportPointToRay(new Vector3(1, 0, 0)).direction;

            // The four view-frustum corner directions and the effect's own tuning values are
            // shared by every pass, so they are set once before any blit.
            mat.SetVector(_TopLeft, topLeft);
            mat.SetVector(_TopRight, topRight);
            mat.SetVector(_BottomLeft, bottomLeft);
            mat.SetVector(_BottomRight, bottomRight);
            mat.SetFloat(_Smoothing, __instance.m_smoothing);
            mat.SetFloat(_DepthFade, __instance.m_depthFadeDistance);
            mat.SetFloat(_EdgeGlow, __instance.m_edgeGlowDistance);
            mat.SetFloat(_DrawDistance, __instance.m_drawDistance);
            mat.SetFloat(_ShieldTime, Time.time);
            mat.SetTexture(_NoiseTexture, __instance.m_noiseTexture);
            mat.SetTexture(_CurlNoiseTexture, __instance.m_curlNoiseTexture);
            mat.SetFloat(_NoiseSize, __instance.m_noiseSize);
            mat.SetFloat(_CurlNoiseSize, __instance.m_curlSize);
            mat.SetFloat(_CurlNoiseStrength, __instance.m_curlStrength);
            // Worked example: with an lod of 2 this gives 32 + 2 * 32 = 96 steps; without a
            // GraphicsSettingsManager it is 32 + 32 = 64.
            int maxSteps = 32 + (GraphicsSettingsManager.Instance != null ? GraphicsSettingsManager.Instance.ActiveSettings.m_lod * 32 : 32);
            mat.SetInt(_MaxSteps, maxSteps);
            mat.SetFloat(_SurfaceDistance, __instance.m_surfaceDistance);
            mat.SetFloat(_NormalBias, __instance.m_normalBias);
            mat.SetFloat(_RefractStrength, __instance.m_refractStrength);

            // This may be null, in which case the main pass keeps whatever gradient the material
            // already holds.
            Texture2D mainGradient = _gradientTexField?.GetValue(__instance) as Texture2D;

            // Single pass path
            if ((mainList.Count > 0 ? 1 : 0) + subGroups.Count == 1)
            {
                // The group count here is 1; because subCount is above zero, that means no main
                // domes and a single color (0 + 1 = 1), so one blit from src to dest is enough.
                if (mainList.Count > 0)
                {
                    if (mainGradient != null)
                        mat.SetTexture(_ShieldColorGradient, mainGradient);
                    SetBufferData(ref _mainDomeBuffer, mainList.ToArray(), mat);
                }
                else
                {
                    // Sub-ward only
                    foreach (var kvp in subGroups)
                    {
                        // The loop is used only to fetch the single entry of the dictionary; break
                        // stops after it.
                        mat.SetTexture(_ShieldColorGradient, GetOrCreateGradientTexture(kvp.Key));
                        SetBufferData(ref _subDomeBuffer, kvp.Value.ToArray(), mat);
                        break;
                    }
                }

                // Renders src through pass 0 of the material into dest. Returning false skips the
                // original OnRenderImage.
                Graphics.Blit(src, dest, mat, 0);
                return false;
            }

            // Multi-pass path
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, src.format);
            // src is first copied into a temporary, so each pass reads the previous pass's result
            // and never reads and writes the same texture.
            Graphics.Blit(src, rt);

            // 1. Main ward pass
            if (mainList.Count > 0)
            {
                if (mainGradient != null)
                    mat.SetTexture(_ShieldColorGradient, mainGradient);
                SetBufferData(ref _mainDomeBuffer, mainList.ToArray(), mat);
                // Each intermediate pass writes into a fresh temporary and releases the old one,
                // so at most two temporaries are held at any time.
                RenderTexture temp = RenderTexture.GetTemporary(src.width, src.height, 0, src.format);
                Graphics.Blit(rt, temp, mat, 0);
                RenderTexture.ReleaseTemporary(rt);
                rt = temp;
            }

            // 2. Sub-ward passes
            int count = 0;
            foreach (var kvp in subGroups)
            {
                count++;
                // The last group writes straight into dest. For example, with three colors, groups
                // 1 and 2 render into temporaries and group 3 renders into dest.
                bool isLast = (count == subGroups.Count);

                mat.SetTexture(_ShieldColorGradient, GetOrCreateGradientTexture(kvp.Key));
                SetBufferData(ref _subDomeBuffer, kvp.Value.ToArray(), mat);

                if (isLast)
                {
                    Graphics.Blit(rt, dest, mat, 0);
                }
                else
                {
                    RenderTexture temp = RenderTexture.GetTemporary(src.width, src.height, 0, src.format);
                    Graphics.Blit(rt, temp, mat, 0);
                    RenderTexture.ReleaseTemporary(rt);
                    rt = temp;
                }
            }

            // After the loop, rt is the input of the final pass rather than dest, so it is
            // released here.
            RenderTexture.ReleaseTemporary(rt);

            return false;
        }

        /// <summary>
        /// Reallocates only when the element count differs, releasing the old buffer first. Because
        /// every sub group shares one buffer, it is rebuilt whenever consecutive groups differ in
        /// size. 24 is the byte stride given for each ShieldDome element.
        /// </summary>
        private static void SetBufferData(ref ComputeBuffer buffer, ShieldDomeImageEffect.ShieldDome[] data, Material mat)
        {
            if (buffer == null || buffer.count != data.Length)
            {
                if (buffer != null) buffer.Release();
                buffer = new ComputeBuffer(data.Length, 24, ComputeBufferType.Structured);
            }
            buffer.SetData(data);
            mat.SetBuffer(_DomeBuffer, buffer);
            mat.SetInt(_DomeCount, data.Length);
        }

        /// <summary>
        /// Builds a 256x1 ramp from a tint 45% toward white on the left, through the base color at
        /// 40% of the width, to a shade 25% toward black on the right. A cached texture that Unity
        /// has destroyed compares equal to null and is rebuilt.
        /// </summary>
        public static Texture2D GetOrCreateGradientTexture(Color baseColor)
        {
            if (_gradientTextureCache.TryGetValue(baseColor, out Texture2D cached) && cached != null)
                return cached;

            Texture2D tex = new Texture2D(256, 1, TextureFormat.RGB24, false);
            tex.name = "ShieldGradient_" + ColorUtility.ToHtmlStringRGB(baseColor);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color light = Color.Lerp(baseColor, Color.white, 0.45f);
            Color mid = baseColor;
            Color dark = Color.Lerp(baseColor, Color.black, 0.25f);

            for (int i = 0; i < 256; i++)
            {
                // Worked example: i = 51 gives t = 0.2, which is halfway between light and mid; i
                // = 255 gives t = 1, which is fully dark.
                float t = i / 255f;
                Color col;
                if (t < 0.4f)
                {
                    col = Color.Lerp(light, mid, t / 0.4f);
                }
                else
                {
                    col = Color.Lerp(mid, dark, (t - 0.4f) / 0.6f);
                }
                tex.SetPixel(i, 0, col);
            }

            // Uploads the pixels without mipmaps and marks the texture non-readable, which drops
            // its CPU-side copy.
            tex.Apply(false, true);
            _gradientTextureCache[baseColor] = tex;
            return tex;
        }

        [HarmonyPatch("OnDestroy")]
        [HarmonyPostfix]
        private static void OnDestroyPostfix()
        {
            // The buffers and cached textures are static and shared by every effect instance, so
            // destroying any one effect frees them; the next custom render recreates them on
            // demand.
            _mainDomeBuffer?.Release();
            _mainDomeBuffer = null;
            _subDomeBuffer?.Release();
            _subDomeBuffer = null;
            foreach (var tex in _gradientTextureCache.Values)
            {
                if (tex != null) Object.Destroy(tex);
            }
            _gradientTextureCache.Clear();
        }
    }
}
