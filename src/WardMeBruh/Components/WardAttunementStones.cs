/*
 * Shows a ward's attuned runes as up to eight decorative stones in a ring, each with a tinted
 * emission, a point light and a floating rune quad textured by RuneTextureFactory. The attunement
 * bit mask is read from the ward's ZDO through WardProgressionService. UpdateStones adds a stone
 * for each newly set bit and removes the stone for each cleared bit. Start, config changes and a
 * half-second poll in Update call it; the poll does so only when the mask or either config switch
 * differs from the last values seen. Prefab and shader lookups are cached statically and shared by
 * every ward.
 */
using System;
using System.IO;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.Components
{
    /// <summary>
    /// Manages the elegant, elevated Old Norse floating runes. 
    /// Features: Antialiased clean-stroke textures, soft harmonious 
    /// colors, smooth bobbing animation, and authentic Trader Rune mound meshes.
    /// </summary>
    public class WardAttunementStones : MonoBehaviour
    {
        private PrivateArea _area;
        /// <summary>
        /// Slot i holds the stone for mask bit i and rune (WardRune)i; null means nothing is shown
        /// for that bit.
        /// </summary>
        private readonly GameObject[] _stoneInstances = new GameObject[8];
        /// <summary>
        /// -1 means no mask has been read yet, so the first poll that reads one compares unequal
        /// and builds the stones.
        /// </summary>
        private int _lastMask = -1;
        private bool _lastProgressionEnabled;
        private bool _lastShowStones;
        private float _checkTimer;

        // Cached prefab / shader
        private static GameObject _cachedTraderRunePrefab;
        private static Shader _cachedRuneShader;

        private void Awake()
        {
            _area = GetComponent<PrivateArea>();

            // Each subscription is guarded against a null entry. OnDestroy removes the same
            // handlers so the config entries don't keep calling into a destroyed component.
            if (ConfigRegistry.ShowPhysicalAttunementStones != null)
            {
                ConfigRegistry.ShowPhysicalAttunementStones.SettingChanged += OnSettingChanged;
            }
            if (ConfigRegistry.EnableProgressionSystem != null)
            {
                ConfigRegistry.EnableProgressionSystem.SettingChanged += OnSettingChanged;
            }
        }

        private void Start()
        {
            // If the net view isn't valid yet, nothing is built here. _lastMask stays -1, so
            // Update builds the stones once the mask can be read.
            if (_area != null && _area.m_nview != null && _area.m_nview.IsValid())
            {
                int mask = WardProgressionService.GetAttunedMask(_area.m_nview.GetZDO());
                _lastMask = mask;
                _lastProgressionEnabled = ConfigRegistry.EnableProgressionSystem?.Value == true;
                _lastShowStones = ConfigRegistry.ShowPhysicalAttunementStones?.Value == true;
                UpdateStones(mask);
            }
        }

        private void OnDestroy()
        {
            if (ConfigRegistry.ShowPhysicalAttunementStones != null)
            {
                ConfigRegistry.ShowPhysicalAttunementStones.SettingChanged -= OnSettingChanged;
            }
            if (ConfigRegistry.EnableProgressionSystem != null)
            {
                ConfigRegistry.EnableProgressionSystem.SettingChanged -= OnSettingChanged;
            }
            ClearStones();
        }

        private void OnSettingChanged(object sender, EventArgs args)
        {
            // Reset first so that, if the view isn't valid now, the next valid poll in Update
            // still sees a change.
            _lastMask = -1;
            if (_area != null && _area.m_nview != null && _area.m_nview.IsValid())
            {
                int mask = WardProgressionService.GetAttunedMask(_area.m_nview.GetZDO());
                _lastMask = mask;
                _lastProgressionEnabled = ConfigRegistry.EnableProgressionSystem?.Value == true;
                _lastShowStones = ConfigRegistry.ShowPhysicalAttunementStones?.Value == true;
                // Turning either switch off clears every stone; turning it back on rebuilds them
                // from the current mask.
                UpdateStones(mask);
            }
        }

        private void Update()
        {
            _checkTimer += Time.deltaTime;
            // Limits the ZDO read and comparison to about twice a second instead of every frame.
            if (_checkTimer < 0.5f)
            {
                return;
            }
            _checkTimer = 0f;

            if (_area == null || _area.m_nview == null || !_area.m_nview.IsValid())
            {
                return;
            }

            bool progressionEnabled = ConfigRegistry.EnableProgressionSystem?.Value == true;
            bool showStones = ConfigRegistry.ShowPhysicalAttunementStones?.Value == true;
            int mask = WardProgressionService.GetAttunedMask(_area.m_nview.GetZDO());

            // With no difference in the three tracked values, existing stones are left untouched.
            if (mask != _lastMask || progressionEnabled != _lastProgressionEnabled || showStones != _lastShowStones)
            {
                _lastMask = mask;
                _lastProgressionEnabled = progressionEnabled;
                _lastShowStones = showStones;
                UpdateStones(mask);
            }
        }

        /// <summary>
        /// Both config switches must be true, otherwise every stone is removed. A stone that
        /// already exists for a set bit is kept as is, so only changed bits cost any work.
        /// </summary>
        public void UpdateStones(int mask)
        {
            if (ConfigRegistry.ShowPhysicalAttunementStones?.Value != true ||
                ConfigRegistry.EnableProgressionSystem?.Value != true)
            {
                ClearStones();
                return;
            }

            // Prepare decorative stone model prefab
            GameObject traderRunePrefab = GetTraderRunePrefab();

            for (int i = 0; i <= 7; i++)
            {
                // Example: mask 5 (binary 101) shows stones 0 and 2 and removes any stone in slots
                // 1 and 3–7.
                bool attuned = (mask & (1 << i)) != 0;

                if (attuned)
                {
                    if (_stoneInstances[i] == null)
                    {
                        // Stones sit every 45° on a circle of radius 0.55, slightly above the
                        // ward's origin. Slot 2 is at 90°, giving local position (0.55, 0.02, 0).
                        float angle = i * 45f;
                        float rad = angle * Mathf.Deg2Rad;
                        Vector3 localPos = new Vector3(Mathf.Sin(rad) * 0.55f, 0.02f, Mathf.Cos(rad) * 0.55f);

                        GameObject stone = null;
                        if (traderRunePrefab != null)
                        {
                            stone = UnityEngine.Object.Instantiate(traderRunePrefab, transform, false);
                            stone.name = $"AttunementStone_{i}";

                            // Strip functional Valheim components safely (leaving only transform & mesh)
                            var components = stone.GetComponentsInChildren<Component>(true);
                            foreach (var c in components)
                            {
                                if (c == null) continue;
                                if (c is Transform || c is MeshFilter || c is MeshRenderer || c is Renderer)
                                {
                                    continue;
                                }
                                UnityEngine.Object.Destroy(c);
                            }

                            stone.transform.localPosition = localPos;
                            // Adding 180° turns the stone's forward axis from pointing outward to
                            // pointing back toward the ward's centre.
                            stone.transform.localRotation = Quaternion.Euler(0f, angle + 180f, 0f);
                            stone.transform.localScale = new Vector3(0.35f, 0.35f, 0.35f);
                        }
                        else
                        {
                            // Fallback decorative primitive cube if prefab cannot be resolved
                            stone = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            stone.name = $"AttunementStone_{i}";
                            stone.transform.SetParent(transform, false);
                            stone.transform.localPosition = localPos;
                            stone.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
                            stone.transform.localScale = new Vector3(0.16f, 0.22f, 0.16f);

                            var col = stone.GetComponent<Collider>();
                            if (col != null) UnityEngine.Object.Destroy(col);

                            var rend = stone.GetComponent<Renderer>();
                            if (rend != null)
                            {
                                var pillarRend = _area != null ? _area.GetComponentInChildren<Renderer>() : null;
                                if (pillarRend != null && pillarRend.sharedMaterial != null)
                                {
                                    // Only the shader comes from the ward's first renderer. The
                                    // fresh material keeps the ward's shared material from being
                                    // changed.
                                    rend.material = new Material(pillarRend.sharedMaterial.shader);
                                }
                            }
                        }

                        // Apply glowing emission / rune color tint to the trader stone
                        Color tint = GetRuneColor((WardRune)i);
                        // Reading Renderer.material gives each renderer its own material instance,
                        // so one stone's tint doesn't spread to others using the same prefab
                        // material. Multiplying by 3.5 pushes emission above 1; for example Fehu's
                        // (1, 0.15, 0.15) becomes (3.5, 0.525, 0.525).
                        foreach (var r in stone.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r != null && r.material != null)
                            {
                                var m = r.material;
                                if (m.HasProperty("_EmissionColor"))
                                {
                                    m.SetColor("_EmissionColor", tint * 3.5f);
                                    m.EnableKeyword("_EMISSION");
                                }
                            }
                        }

                        // Append the floating, glowing, crisp Old Norse Rune above the Trader Stone
                        GameObject runeBillboard = GameObject.CreatePrimitive(PrimitiveType.Quad);
                        runeBillboard.name = $"FloatingRune_{(WardRune)i}";

                        // Remove collider
                        var runeCol = runeBillboard.GetComponent<Collider>();
                        if (runeCol != null) UnityEngine.Object.Destroy(runeCol);

                        // The quad inherits the stone's scale. With the prefab's 0.35 scale, the
                        // 1.8 offset puts the rune 0.63 units above the stone's origin in ward
                        // space, and the quad is about 0.27 units wide.
                        runeBillboard.transform.SetParent(stone.transform, false);
                        runeBillboard.transform.localPosition = new Vector3(0f, 1.8f, 0f); // Floating elegantly above
                        runeBillboard.transform.localScale = new Vector3(0.78f, 0.78f, 0.78f);

                        // Apply unlit rune material
                        var runeRend = runeBillboard.GetComponent<Renderer>();
                        if (runeRend != null)
                        {
                            // Each quad gets its own material, while the texture is shared per
                            // rune through RuneTextureFactory's cache. A white color leaves the
                            // texture's colors and alpha unchanged.
                            Material runeMat = new Material(GetRuneShader());
                            runeMat.mainTexture = RuneTextureFactory.GetRuneTexture((WardRune)i);
                            runeMat.color = Color.white; // Multiply pass-through
                            runeRend.material = runeMat;
                        }

                        // Attach elevation/bobbing script
                        runeBillboard.AddComponent<FloatingRune>();

                        // Add an accompanying point-light to make the area around the stone stand out
                        var light = stone.AddComponent<Light>();
                        light.type = LightType.Point;
                        light.range = 2.0f;
                        light.intensity = 1.6f;
                        light.color = tint;

                        // Stored only after the whole hierarchy is built. While a slot is null,
                        // the next update with that bit set builds it again.
                        _stoneInstances[i] = stone;
                    }
                }
                else
                {
                    if (_stoneInstances[i] != null)
                    {
                        // The stone's own materials (tint copies, rune and cube materials) go with it.
                        foreach (var r in _stoneInstances[i].GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.Destroy(r.sharedMaterial);
                        UnityEngine.Object.Destroy(_stoneInstances[i]);
                        _stoneInstances[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Tries sources in order and caches the first hit: loaded asset bundles, the bundle file
        /// under the streaming assets path, any loaded object named TraderRune, then ObjectDB's
        /// Thunderstone item prefab. If all fail it returns null, and the search runs again on the
        /// next call.
        /// </summary>
        private static GameObject GetTraderRunePrefab()
        {
            if (_cachedTraderRunePrefab != null)
            {
                return _cachedTraderRunePrefab;
            }

            // Scan loaded asset bundles
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle.Contains("Assets/world/Props/TraderRune/TraderRune.prefab") || bundle.Contains("TraderRune"))
                {
                    _cachedTraderRunePrefab = bundle.LoadAsset<GameObject>("Assets/world/Props/TraderRune/TraderRune.prefab") ?? bundle.LoadAsset<GameObject>("TraderRune");
                    if (_cachedTraderRunePrefab != null)
                    {
                        return _cachedTraderRunePrefab;
                    }
                }
            }

            // Attempt to load directly from disk bundle path
            string bundlePath = Path.Combine(Application.streamingAssetsPath, "SoftRef", "Bundles", "c32ede71");
            if (File.Exists(bundlePath))
            {
                try
                {
                    // A bundle loaded here is never unloaded in this code, so it stays in memory
                    // after the prefab is taken.
                    AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                    if (bundle != null)
                    {
                        _cachedTraderRunePrefab = bundle.LoadAsset<GameObject>("Assets/world/Props/TraderRune/TraderRune.prefab") ?? bundle.LoadAsset<GameObject>("TraderRune");
                        if (_cachedTraderRunePrefab != null)
                        {
                            return _cachedTraderRunePrefab;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged only at debug level, and the search moves on to the next
                    // source.
                    WardMeBruh.Log.Debug($"[TraderRune] Bundle load: {ex.Message}");
                }
            }

            // Native fallback: search any loaded GameObjects
            GameObject[] allPrefabs = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < allPrefabs.Length; i++)
            {
                if (allPrefabs[i].name == "TraderRune")
                {
                    _cachedTraderRunePrefab = allPrefabs[i];
                    return _cachedTraderRunePrefab;
                }
            }

            // Final safe fallback to Thunderstone
            if (ObjectDB.instance != null)
            {
                _cachedTraderRunePrefab = ObjectDB.instance.GetItemPrefab("Thunderstone");
            }

            return _cachedTraderRunePrefab;
        }

        private static Shader GetRuneShader()
        {
            if (_cachedRuneShader != null)
            {
                return _cachedRuneShader;
            }

            // Unlit sprites shader behaves as an unlit texture overlay without casting shadows
            Shader spritesShader = Shader.Find("Sprites/Default");
            if (spritesShader != null)
            {
                _cachedRuneShader = spritesShader;
                return _cachedRuneShader;
            }

            // Used only when Sprites/Default is missing; each shader is tried in the listed order.
            Shader alphaBlend = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Standard");
            _cachedRuneShader = alphaBlend;
            return _cachedRuneShader;
        }

        /// <summary>
        /// Removes every stone along with the materials on its renderers and sets all slots to
        /// null, so a later UpdateStones builds fresh stones.
        /// </summary>
        private void ClearStones()
        {
            for (int i = 0; i < _stoneInstances.Length; i++)
            {
                if (_stoneInstances[i] != null)
                {
                    foreach (var r in _stoneInstances[i].GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.Destroy(r.sharedMaterial);
                    UnityEngine.Object.Destroy(_stoneInstances[i]);
                    _stoneInstances[i] = null;
                }
            }
        }

        /// <summary>
        /// Public so RuneTextureFactory draws rune ink in the same color as the stone's emission
        /// and light. Runes without a case get white.
        /// </summary>
        public static Color GetRuneColor(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: return new Color(1.00f, 0.15f, 0.15f);    // Vibrant Crimson
                case WardRune.Uruz: return new Color(1.00f, 0.52f, 0.05f);    // Glowing Amber
                case WardRune.Thurisaz: return new Color(1.00f, 0.85f, 0.10f);// Radiant Gold
                case WardRune.Isa: return new Color(0.20f, 0.95f, 0.25f);     // Emerald Green
                case WardRune.Sowilo: return new Color(0.10f, 0.85f, 1.00f);  // Aqua Cyan
                case WardRune.Laguz: return new Color(0.25f, 0.48f, 1.00f);   // Sapphire Blue
                case WardRune.Dagaz: return new Color(0.68f, 0.25f, 1.00f);   // Violet Purple
                case WardRune.Hagalaz: return new Color(1.00f, 0.22f, 0.75f); // Fuchsia Pink
                default: return Color.white;
            }
        }
    }
}
