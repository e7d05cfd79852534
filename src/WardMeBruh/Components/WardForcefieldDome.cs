using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.UI;

namespace WardMeBruh.Components
{
    /// <summary>
    /// Custom ward forcefield dome controller.
    /// Manages the animated 3D dome effect and the ground area boundary ring, and intercepts projectiles fired into the ward.
    /// </summary>
    public class WardForcefieldDome : MonoBehaviour, IHitProjectile
    {
        /// <summary>
        /// Cached static registry of active ward domes in the world.
        /// </summary>
        public static readonly System.Collections.Generic.List<WardForcefieldDome> Instances = new System.Collections.Generic.List<WardForcefieldDome>();

        /// <summary>
        /// Set of proxy ShieldGenerators that belong to Soul Ward domes.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<ShieldGenerator> SubWardGenerators = new System.Collections.Generic.HashSet<ShieldGenerator>();

        // Cached static reference to Valheim's native shield dome shader effect
        private static ShieldDomeImageEffect _shieldDomeEffect;
        /// <summary>
        /// Starts at -1 so the first Update3DDome call always searches; afterwards a missing effect
        /// is searched for at most once every 2 seconds, since the lookup can fall back to a
        /// scene-wide search.
        /// </summary>
        private static float _lastDomeEffectSearchTime = -1f;

        // Cache fields
        private float _lastRadius = -1f;
        /// <summary>
        /// Last values sent to SetShieldData; the negative and negative-infinity starts never match
        /// a real ward, so the first active frame always submits.
        /// </summary>
        private float _lastRegisteredRadius = -1f;
        private Vector3 _lastRegisteredPos = Vector3.negativeInfinity;
        private float _lastRegisteredHitTime = -1f;
        /// <summary>
        /// Tint cache key; -1 and Color.clear force the first UpdatePerimeterTint call to apply
        /// colours.
        /// </summary>
        private int _lastTintedSegmentCount = -1;
        private Color _lastAppliedColor = Color.clear;

        // Private ward context reference
        private PrivateArea _area;
        /// <summary>
        /// Proxy generator used only as the key for this ward's entry in the shared dome effect, so
        /// several wards can be submitted and removed independently.
        /// </summary>
        private ShieldGenerator _proxyGenerator;
        private CircleProjector _areaMarker;
        private float _lastHitTime;

        // Registration tracking flag
        private bool _isDomeRegistered;

        /// <summary>
        /// Returns true if the ward area is currently enabled/active.
        /// </summary>
        public bool IsActive => _area != null && _area.IsEnabled() && (ConfigRegistry.Enabled == null || ConfigRegistry.Enabled.Value);

        /// <summary>
        /// Retrieves the current effective coverage radius of the ward.
        /// </summary>
        public float CurrentRadius
        {
            get
            {
                // Once UpdateVisuals has cached a positive radius it is reused, so the value can
                // lag one frame behind a radius change; before the first update it is queried
                // directly.
                if (_lastRadius > 0) return _lastRadius;
                if (_area == null) return 0f;
                return Services.WardQueryService.GetWardRadius(_area);
            }
        }

        /// <summary>
        /// Returns the underlying PrivateArea component of this ward dome.
        /// </summary>
        public PrivateArea Area => _area;

        /// <summary>
        /// Retrieves the active shield dome color (custom color or Ice Blue for a Soul Ward, Amber Gold otherwise).
        /// </summary>
        public Color CurrentDomeColor
        {
            get
            {
                // With no valid network view the ward type can't be read, so the Soul Ward default
                // colour is returned.
                if (_area == null || _area.m_nview == null || !_area.m_nview.IsValid())
                {
                    return WardColorPalette.AetherIce;
                }

                ZDO zdo = _area.m_nview.GetZDO();
                if (zdo == null) return WardColorPalette.AetherIce;

                int wardType = zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                // Only ward type 2 has a configurable colour; every other type, including a
                // missing key that reads as 0, is amber.
                if (wardType != (int)WardType.SubWard) // Not a Soul Ward
                {
                    return WardColorPalette.GoldAmber;
                }

                string colorHex = zdo.GetString(WardZdoKeys.DomeColor, null);
                // A stored value that is empty or can't be parsed as an HTML colour falls back to
                // the ice colour instead of throwing.
                if (!string.IsNullOrEmpty(colorHex) && ColorUtility.TryParseHtmlString(colorHex, out Color customColor))
                {
                    return customColor;
                }

                return WardColorPalette.AetherIce;
            }
        }

        /// <summary>
        /// Determines the dome color for a ward represented by its ShieldGenerator.
        /// </summary>
        public static Color GetDomeColor(ShieldGenerator generator)
        {
            if (generator == null) return WardColorPalette.AetherIce;
            WardForcefieldDome dome = generator.GetComponent<WardForcefieldDome>();
            if (dome != null)
            {
                return dome.CurrentDomeColor;
            }
            return WardColorPalette.AetherIce;
        }

        private void Awake()
        {
            // Registered before anything else so OnDestroy's removal always has a matching entry
            // even if later setup finds no PrivateArea.
            Instances.Add(this);
            _area = GetComponent<PrivateArea>();
            // Without a PrivateArea the marker is looked up among children, including inactive
            // ones, because the ring is hidden by deactivation.
            _areaMarker = _area != null ? _area.m_areaMarker : GetComponentInChildren<CircleProjector>(true);

            SetupProxyGenerator();
        }

        private void SetupProxyGenerator()
        {
            _proxyGenerator = GetComponent<ShieldGenerator>();
            if (_proxyGenerator == null)
            {
                _proxyGenerator = gameObject.AddComponent<ShieldGenerator>();
                // An added generator is disabled so it runs none of its own behaviour; an existing
                // one is reused as is.
                _proxyGenerator.enabled = false; // Only used as a key for the dome shader data
            }
        }

        private void Start()
        {
            UpdateVisuals();
        }

        private void Update()
        {
            UpdateVisuals();
        }

        private void OnDestroy()
        {
            // Cleanup order: leave the static lists first, then drop the shader entry, then hide
            // the ring so no stale dome or ring outlives this object.
            Instances.Remove(this);
            if (_proxyGenerator != null)
            {
                SubWardGenerators.Remove(_proxyGenerator);
            }
            UnregisterDome();
            if (_areaMarker != null && _areaMarker.gameObject != null)
            {
                _areaMarker.gameObject.SetActive(false);
            }
            _lastTintedSegmentCount = -1;
            _lastAppliedColor = Color.clear;
        }

        private void UpdateVisuals()
        {
            // Every later step dereferences _area, so a dome without a PrivateArea does nothing.
            if (_area == null) return;

            bool globalEnabled = ConfigRegistry.Enabled == null || ConfigRegistry.Enabled.Value;
            bool active = _area.IsEnabled() && globalEnabled;
            float radius = WardQueryService.GetWardRadius(_area);

            // Update dynamic radius
            if (!Mathf.Approximately(_lastRadius, radius))
            {
                _lastRadius = radius;

                // 1. Update ground projector if it exists
                if (_areaMarker != null)
                {
                    _areaMarker.m_radius = radius;
                    // Segment count scales with radius and is clamped to 30..180; for example a
                    // radius of 32 gives 48 segments, and 200 would give 300 but is capped at 180.
                    _areaMarker.m_nrOfSegments = Mathf.Clamp((int)(radius * 1.5f), 30, 180);
                }
            }

            // Toggles
            ZDO zdo = _area.m_nview != null && _area.m_nview.IsValid() ? _area.m_nview.GetZDO() : null;
            // Missing keys or no ZDO default to showing both effects, so only an explicit false
            // hides them.
            bool showDome = active && (zdo == null || zdo.GetBool(WardZdoKeys.ShowShieldDome, true));
            bool showRing = active && (zdo == null || zdo.GetBool(WardZdoKeys.ShowPerimeterRing, true));

            Update3DDome(showDome, radius);
            UpdatePerimeterRing(showRing, radius);
        }

        private void Update3DDome(bool active, float radius)
        {
            // Headless servers have no camera or image effect, so the dome is never submitted
            // there; the ring is still updated.
            if (GUIManager.IsHeadless())
            {
                return;
            }

            // Retrieve global screen space shield image effect
            if (_shieldDomeEffect == null)
            {
                float now = Time.time;
                if (now - _lastDomeEffectSearchTime >= 2.0f)
                {
                    _lastDomeEffectSearchTime = now;
                    if (Camera.main != null)
                    {
                        _shieldDomeEffect = Camera.main.GetComponent<ShieldDomeImageEffect>();
                    }
                    if (_shieldDomeEffect == null)
                    {
                        // Falls back to a scene search when the main camera doesn't carry the
                        // effect.
                        _shieldDomeEffect = FindFirstObjectByType<ShieldDomeImageEffect>();
                    }
                }
            }

            if (_shieldDomeEffect == null || _proxyGenerator == null) return;

            if (active)
            {
                ZDO zdo = _area.m_nview != null && _area.m_nview.IsValid() ? _area.m_nview.GetZDO() : null;
                int wardType = zdo != null ? zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) : 0;

                // The Soul Ward set is kept in step with the current type, so a ward whose type
                // changes is added or removed on the next frame.
                if (wardType == (int)WardType.SubWard) // Soul Ward
                {
                    SubWardGenerators.Add(_proxyGenerator);
                }
                else
                {
                    SubWardGenerators.Remove(_proxyGenerator);
                }

                Vector3 pos = transform.position;

                // Resubmit dome data to shader only when settings or position change
                if (!_isDomeRegistered ||
                    !Mathf.Approximately(_lastRegisteredRadius, radius) ||
                    _lastRegisteredPos != pos ||
                    !Mathf.Approximately(_lastRegisteredHitTime, _lastHitTime))
                {
                    _shieldDomeEffect.SetShieldData(_proxyGenerator, pos, radius, 1.0f, _lastHitTime);
                    _lastRegisteredRadius = radius;
                    _lastRegisteredPos = pos;
                    _lastRegisteredHitTime = _lastHitTime;
                    _isDomeRegistered = true;
                }
            }
            else
            {
                // Only unregisters once per deactivation; repeated inactive frames skip the
                // removal.
                if (_isDomeRegistered)
                {
                    UnregisterDome();
                }
            }
        }

        private void UnregisterDome()
        {
            if (_proxyGenerator != null)
            {
                SubWardGenerators.Remove(_proxyGenerator);
            }
            if (_shieldDomeEffect != null && _proxyGenerator != null)
            {
                _shieldDomeEffect.RemoveShield(_proxyGenerator);
            }
            _isDomeRegistered = false;
            // Reset to sentinels so re-enabling the ward forces a fresh submission.
            _lastRegisteredRadius = -1f;
            _lastRegisteredPos = Vector3.negativeInfinity;
            _lastRegisteredHitTime = -1f;
        }

        private void UpdatePerimeterRing(bool active, float radius)
        {
            if (_areaMarker == null) return;

            if (active)
            {
                // Cancel invoked hide only when activating the marker
                _area.CancelInvoke("HideMarker");

                // Cancels a pending hide so an enabled ward's ring stays visible.
                if (!_areaMarker.gameObject.activeSelf)
                {
                    _areaMarker.gameObject.SetActive(true);
                }

                UpdatePerimeterTint();
            }
            else
            {
                if (_areaMarker.gameObject.activeSelf)
                {
                    _areaMarker.gameObject.SetActive(false);
                }
            }
        }

        private void UpdatePerimeterTint()
        {
            if (_areaMarker == null) return;

            var renderers = _areaMarker.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;

            ZDO zdo = _area.m_nview != null && _area.m_nview.IsValid() ? _area.m_nview.GetZDO() : null;
            int wardType = zdo != null ? zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) : 0;

            // Non-Soul wards use fixed amber colours with a bright emission regardless of any
            // stored custom colour.
            Color activeColor = wardType == (int)WardType.SubWard ? CurrentDomeColor : WardColorPalette.GoldAmber;
            Color emissionColor = wardType == (int)WardType.SubWard
                ? activeColor * 1.5f
                : new Color(1.2f, 0.85f, 0.2f, 1.0f);

            // Avoid accessing material.color on every frame to prevent garbage collection and memory leaks
            if (_lastTintedSegmentCount == renderers.Length && _lastAppliedColor == activeColor)
            {
                return;
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer rend = renderers[i];
                if (rend == null) continue;

                Material mat = rend.material;
                if (mat != null)
                {
                    mat.color = activeColor;
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.SetColor("_EmissionColor", emissionColor);
                    }
                }
            }

            // Tint the Light children of the marker
            var lights = _areaMarker.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null)
                {
                    lights[i].color = activeColor;
                }
            }

            _lastTintedSegmentCount = renderers.Length;
            _lastAppliedColor = activeColor;
        }

        public void ForceUpdateVisuals()
        {
            // Clearing the tint cache forces colours to be reapplied even when count and colour
            // look unchanged.
            _lastAppliedColor = Color.clear;
            _lastTintedSegmentCount = -1;
            UpdateVisuals();
        }

        /// <summary>
        /// Triggers the ripples impact animation in the custom dome shader.
        /// </summary>
        public void TriggerHit()
        {
            // Hit time is recorded even when not registered, so the next submission still carries
            // it.
            _lastHitTime = Time.time;

            if (_isDomeRegistered && _shieldDomeEffect != null && _proxyGenerator != null)
            {
                Vector3 pos = transform.position;
                // Uses the cached radius, which is -1 before the first UpdateVisuals; registration
                // implies it has already been set.
                _shieldDomeEffect.SetShieldData(_proxyGenerator, pos, _lastRadius, 1.0f, _lastHitTime);
                _lastRegisteredRadius = _lastRadius;
                _lastRegisteredPos = pos;
                _lastRegisteredHitTime = _lastHitTime;
            }
        }

        /// <summary>
        /// Implements IHitProjectile to block and handle projectiles entering the ward area.
        /// </summary>
        public bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile, Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
        {
            bool globalEnabled = ConfigRegistry.Enabled == null || ConfigRegistry.Enabled.Value;
            // Returning true leaves the projectile to the game's normal hit handling; only false
            // means the ward consumed it.
            if (!globalEnabled) return true;
            if (_area == null || !_area.IsEnabled()) return true;

            // Players with ward access pass through freely
            Player attacker = owner as Player;
            // Non-player owners, such as creatures, are never granted access and are always
            // blocked.
            if (attacker != null && Models.WardPermissions.HasWardAccess(_area, attacker.GetPlayerID()))
            {
                return true;
            }

            // Unauthorized attack on the ward: trigger ripple animation
            TriggerHit();

            // Destroy the projectile so it doesn't hit wards/walls
            if (projectile != null && projectile.gameObject != null)
            {
                // Destroyed here so the projectile can't go on to hit pieces inside the ward; through
                // ZNetScene, as the game destroys projectiles, so its network object goes too.
                ZNetScene.instance.Destroy(projectile.gameObject);
            }

            return false; // Blocks default Valheim hits
        }
    }
}
