/*
 * Answers ward-coverage questions for the mod: which ward covers a point, which ZDO governs a
 * ward, whether a feature is active there, and how far a sub-ward may extend. Wards are read from
 * the game's loaded PrivateArea list first. The WardRegistryManager registry is the fallback for
 * wards that are not loaded as areas. Parent links stored under WardZdoKeys.ParentWard are
 * followed to resolve sub-wards and extensions to their anchors, and a few lookups write a newly
 * found parent link back to the ZDO and the registry. Static fields hold a one-entry per-frame
 * cache for the two covering-ward lookups and one-second caches for the any-active-feature checks,
 * and all callers share that state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;

namespace WardMeBruh.Services
{
    public static class WardQueryService
    {
        // Per-frame result caches — avoid O(n) scan when multiple callers query the same position
        // in the same frame.
        private static int    _lastWardFrame  = -1;
        /// <summary>
        /// The point and radius of the last GetCoveringWard call. A repeat call in the same frame
        /// with an equal point and an approximately equal radius returns _cachedCoveringWard
        /// without scanning. Only one entry is kept, so alternating queries recompute each time.
        /// </summary>
        private static Vector3 _lastWardPoint;
        private static float  _lastWardRadius;
        private static PrivateArea _cachedCoveringWard;
        /// <summary>
        /// A separate cache for GetCoveringWardZdo, so its registry fallback and parent resolution
        /// are also skipped on a repeat query within a frame.
        /// </summary>
        private static int    _lastZdoFrame   = -1;
        private static Vector3 _lastZdoPoint;
        private static float  _lastZdoRadius;
        private static ZDO    _cachedCoveringZdo;

        /// <summary>
        /// Resolves the ZDO whose settings govern a ward. A sub-ward returns itself unchanged.
        /// Other types follow ParentWard links for at most 10 hops, stopping at an unset link, a
        /// self-link or a missing or invalid parent, so a cycle cannot loop forever. An extension
        /// with no link is also attached to an overlapping main ward, which changes the ZDO and the
        /// registry. Returns null only for a null or invalid input.
        /// </summary>
        public static ZDO GetEffectiveWardZdo(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return null;
            int currentType = zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            if (currentType == (int)WardType.SubWard) return zdo;

            ZDO effective = zdo;
            // Hop cap: a longer chain stops at whatever ZDO was reached on the tenth hop.
            for (int iter = 0; iter < 10; iter++)
            {
                ZDOID parentId = effective.GetZDOID(WardZdoKeys.ParentWard);
                if (parentId == ZDOID.None || parentId == effective.m_uid) break;
                ZDO parentZdo = ZDOMan.instance?.GetZDO(parentId);
                if (parentZdo == null || !parentZdo.IsValid()) break;
                effective = parentZdo;
            }

            // Discovery runs only for an extension whose link is still unset. An extension whose
            // link points to an unloaded parent fails the ParentWard check and is returned as is.
            if (currentType == (int)WardType.Extension && effective.m_uid == zdo.m_uid && effective.GetZDOID(WardZdoKeys.ParentWard) == ZDOID.None)
            {
                Vector3 extPos = effective.GetPosition();
                float extRadius = effective.GetFloat(WardZdoKeys.Radius, WardProgressionService.BaselineRadius);

                if (PrivateArea.m_allAreas != null)
                {
                    // The first match in list order wins, not the nearest. Circles overlap when
                    // the XZ distance is within the sum of the radii: a main ward of radius 30 at
                    // the origin and an extension of radius 15 at x=40 link because 40 <= 45.
                    for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                    {
                        PrivateArea area = PrivateArea.m_allAreas[i];
                        if (area == null || !area.IsEnabled() || area.m_nview == null || !area.m_nview.IsValid()) continue;
                        ZDO pZdo = area.m_nview.GetZDO();
                        // Only other main wards qualify, so extensions and sub-wards are never
                        // chosen as a parent.
                        if (pZdo.m_uid == effective.m_uid || pZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) != (int)WardType.Main) continue;

                        float pRadius = WardQueryService.GetWardRadius(area);
                        if (Utils.DistanceXZ(area.transform.position, extPos) <= pRadius + extRadius)
                        {
                            // The link is written to the ZDO before registering, so the registry
                            // records the new parent. Later calls then skip discovery and take the
                            // normal parent walk.
                            effective.Set(WardZdoKeys.ParentWard, pZdo.m_uid);
                            if (WardRegistryManager.Instance != null)
                                WardRegistryManager.Instance.RegisterOrUpdate(effective);
                            return pZdo;
                        }
                    }
                }
            }

            return effective;
        }

        // Walk up the parent chain to the anchor ward.
        // Unlike GetEffectiveWardZdo, this never triggers the extension spatial discovery logic.
        public static ZDO GetEffectiveDefenseWardZdo(ZDO zdo)
        {
            // Unlike GetEffectiveWardZdo, a sub-ward with a parent link resolves to that parent
            // here, so feature and defense checks read the anchor's settings.
            if (zdo == null || !zdo.IsValid()) return null;
            ZDO effective = zdo;
            for (int iter = 0; iter < 10; iter++)
            {
                ZDOID parentId = effective.GetZDOID(WardZdoKeys.ParentWard);
                if (parentId == ZDOID.None || parentId == effective.m_uid) break;
                ZDO parentZdo = ZDOMan.instance?.GetZDO(parentId);
                if (parentZdo == null || !parentZdo.IsValid()) break;
                effective = parentZdo;
            }
            return effective;
        }

        /// <summary>
        /// Maps a ward to the loaded PrivateArea of its effective ZDO. Returns the input ward when
        /// it has no valid view or ZDO, when it is already its own effective ward, or when the
        /// effective ward is not in the loaded area list.
        /// </summary>
        public static PrivateArea GetEffectiveWard(PrivateArea ward)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return ward;
            ZDO zdo = ward.m_nview.GetZDO();
            if (zdo == null || !zdo.IsValid()) return ward;

            ZDO effectiveZdo = GetEffectiveWardZdo(zdo);
            if (effectiveZdo == null || effectiveZdo.m_uid == zdo.m_uid) return ward;

            if (PrivateArea.m_allAreas != null)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea area = PrivateArea.m_allAreas[i];
                    if (area != null && area.m_nview != null && area.m_nview.IsValid() && area.m_nview.GetZDO().m_uid == effectiveZdo.m_uid)
                        return area;
                }
            }
            return ward;
        }

        // Cached: result is stable for up to 1 second — avoids O(n*m) scan every frame.
        // InvalidateFeatureCaches() forces recompute.
        private static float _lastWaterDrainCheckTime = -1f;
        /// <summary>
        /// The boolean results paired with the timestamps above. A recompute first resets them to
        /// false, so an empty area list is cached as false.
        /// </summary>
        private static bool  _hasAnyActiveWaterDrain;
        private static float _lastGhostBaseCheckTime = -1f;
        private static bool  _hasAnyActiveGhostBase;

        /// <summary>
        /// True when the anchor of any enabled loaded ward has WaterDrain active, checked through
        /// HasFeatureEnabled with no player id, so permissions are not considered. It recomputes at
        /// most once per second of Time.time, and the initial timestamp of -1 guarantees that the
        /// first call scans.
        /// </summary>
        public static bool HasAnyActiveWaterDrain()
        {
            float now = Time.time;
            if (now - _lastWaterDrainCheckTime < 1f) return _hasAnyActiveWaterDrain;
            _lastWaterDrainCheckTime = now;
            _hasAnyActiveWaterDrain = false;
            if (PrivateArea.m_allAreas == null || PrivateArea.m_allAreas.Count == 0) return false;
            for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
            {
                PrivateArea pa = PrivateArea.m_allAreas[i];
                if (pa == null || !pa.IsEnabled() || pa.m_nview == null || !pa.m_nview.IsValid()) continue;
                ZDO paZdo = pa.m_nview.GetZDO();
                // The anchor decides the feature, so an extension or sub-ward counts only if its
                // parent has the feature enabled.
                ZDO anchorZdo = GetEffectiveDefenseWardZdo(paZdo) ?? paZdo;
                if (anchorZdo == null || !HasFeatureEnabled(anchorZdo, WardZdoKeys.WaterDrain)) continue;
                _hasAnyActiveWaterDrain = true;
                break;
            }
            return _hasAnyActiveWaterDrain;
        }

        /// <summary>
        /// Uses the same scan and one-second cache as HasAnyActiveWaterDrain, for the GhostBase
        /// feature.
        /// </summary>
        public static bool HasAnyActiveGhostBase()
        {
            float now = Time.time;
            if (now - _lastGhostBaseCheckTime < 1f) return _hasAnyActiveGhostBase;
            _lastGhostBaseCheckTime = now;
            _hasAnyActiveGhostBase = false;
            if (PrivateArea.m_allAreas == null || PrivateArea.m_allAreas.Count == 0) return false;
            for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
            {
                PrivateArea pa = PrivateArea.m_allAreas[i];
                if (pa == null || !pa.IsEnabled() || pa.m_nview == null || !pa.m_nview.IsValid()) continue;
                ZDO paZdo = pa.m_nview.GetZDO();
                ZDO anchorZdo = GetEffectiveDefenseWardZdo(paZdo) ?? paZdo;
                if (anchorZdo == null || !HasFeatureEnabled(anchorZdo, WardZdoKeys.GhostBase)) continue;
                _hasAnyActiveGhostBase = true;
                break;
            }
            return _hasAnyActiveGhostBase;
        }

        /// <summary>
        /// Resetting the timestamps to -1 puts the next call of each check at least one second past
        /// its last scan, which forces a fresh scan. A toggle change is then seen without waiting
        /// up to a second.
        /// </summary>
        public static void InvalidateFeatureCaches()
        {
            _lastWaterDrainCheckTime = -1f;
            _lastGhostBaseCheckTime  = -1f;
        }

        /// <summary>
        /// Returns the most specific ward covering a point, with radius widening the test. Each hit
        /// area is replaced by its effective ward. A sub-ward then beats any other type, and within
        /// the same group the smaller effective radius wins.
        /// </summary>
        public static PrivateArea GetCoveringWard(Vector3 point, float radius = 0f)
        {
            // When the mod is globally disabled, short-circuit all ward queries so
            // nothing else in the mod can accidentally fire.
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
                return null;

            // The disabled-mod return above runs before this check and leaves the cache untouched.
            if (Time.frameCount == _lastWardFrame &&
                _lastWardPoint == point &&
                Mathf.Approximately(_lastWardRadius, radius))
                return _cachedCoveringWard;

            _lastWardFrame  = Time.frameCount;
            _lastWardPoint  = point;
            _lastWardRadius = radius;

            if (PrivateArea.m_allAreas == null)
            {
                _cachedCoveringWard = null;
                return null;
            }

            List<PrivateArea> areas = PrivateArea.m_allAreas;
            PrivateArea bestWard = null;
            float bestRadius = float.MaxValue;
            bool hasSubWard = false;

            // Example: a point inside a main ward of radius 40 and a sub-ward of radius 10 yields
            // the sub-ward, even if the main ward came first in the list. With two main wards of
            // radius 40 and 25 it yields the one with radius 25.
            for (int i = 0; i < areas.Count; i++)
            {
                PrivateArea area = areas[i];
                if (area == null || !IsInsideWard(area, point, radius)) continue;

                // Selection uses the effective ward's type and radius, not those of the area
                // actually hit. An extension therefore competes with its parent's radius, and
                // several areas can resolve to the same parent.
                PrivateArea effectiveWard = GetEffectiveWard(area);
                if (effectiveWard == null || effectiveWard.m_nview == null || !effectiveWard.m_nview.IsValid()) continue;

                int type = effectiveWard.m_nview.GetZDO().GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                float areaRadius = WardQueryService.GetWardRadius(effectiveWard);

                // The first sub-ward found replaces any main ward already chosen, because
                // hasSubWard is still false and bestRadius is ignored. After that, only smaller
                // sub-wards replace it.
                if (type == (int)WardType.SubWard)
                {
                    if (!hasSubWard || areaRadius < bestRadius)
                    {
                        bestWard = effectiveWard;
                        bestRadius = areaRadius;
                        hasSubWard = true;
                    }
                }
                else if (!hasSubWard)
                {
                    if (bestWard == null || areaRadius < bestRadius)
                    {
                        bestWard = effectiveWard;
                        bestRadius = areaRadius;
                    }
                }
            }

            _cachedCoveringWard = bestWard;
            return _cachedCoveringWard;
        }

        /// <summary>
        /// Returns the enabled sub-ward whose own radius contains pos, preferring the one whose
        /// center is nearest in XZ when several overlap. The result is not cached and not resolved
        /// to a parent.
        /// </summary>
        public static PrivateArea GetActiveSubWardCovering(Vector3 pos)
        {
            if (PrivateArea.m_allAreas == null || PrivateArea.m_allAreas.Count == 0) return null;
            PrivateArea bestSubWard = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
            {
                PrivateArea area = PrivateArea.m_allAreas[i];
                if (area == null || area.m_nview == null || !area.m_nview.IsValid() || !area.IsEnabled()) continue;

                if (area.m_nview.GetZDO().GetInt(WardZdoKeys.WardType, (int)WardType.Main) != (int)WardType.SubWard) continue;
                if (!WardQueryService.IsInsideWard(area, pos)) continue;

                float d = Utils.DistanceXZ(area.transform.position, pos);
                if (d < bestDist)
                {
                    bestDist = d;
                    bestSubWard = area;
                }
            }
            return bestSubWard;
        }

        /// <summary>
        /// Returns the governing ZDO at a point: the effective ZDO of the loaded covering ward, or
        /// else the effective ZDO of a registry ward covering the point, so wards not loaded as
        /// areas still answer. A null result is cached too.
        /// </summary>
        public static ZDO GetCoveringWardZdo(Vector3 point, float radius = 0f)
        {
            if (Time.frameCount == _lastZdoFrame &&
                _lastZdoPoint == point &&
                Mathf.Approximately(_lastZdoRadius, radius))
                return _cachedCoveringZdo;

            _lastZdoFrame  = Time.frameCount;
            _lastZdoPoint  = point;
            _lastZdoRadius = radius;

            PrivateArea area = GetCoveringWard(point, radius);
            if (area != null && area.m_nview != null && area.m_nview.IsValid())
            {
                _cachedCoveringZdo = GetEffectiveWardZdo(area.m_nview.GetZDO());
                return _cachedCoveringZdo;
            }

            // The registry fallback receives only the point, so the radius argument is not applied
            // here.
            KnownWard knownWard = WardRegistryManager.Instance.GetWardCoveringPoint(point, false);
            if (knownWard != null && ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(knownWard.Id);
                if (zdo != null && zdo.IsValid())
                {
                    _cachedCoveringZdo = GetEffectiveWardZdo(zdo);
                    return _cachedCoveringZdo;
                }
            }

            _cachedCoveringZdo = null;
            return null;
        }

        /// <summary>
        /// Tests whether point lies within the XZ circle of the given ward's anchor or of any
        /// enabled extension registered to that anchor. The anchor's radius is read from its ZDO
        /// and clamped to 0..100 rather than taken from GetWardRadius.
        /// </summary>
        public static bool IsCoveredByWardOrExtensions(ZDO parentWardZdo, Vector3 point)
        {
            if (parentWardZdo == null || !parentWardZdo.IsValid())
                return false;

            // An unset radius reads as GetWardRadius's default: 15 with progression, else 30.
            float unsetRadius = (ConfigRegistry.EnableProgressionSystem != null && ConfigRegistry.EnableProgressionSystem.Value) ? WardProgressionService.BaselineRadius : 30f;

            // If this IS a sub-ward, check its own radius only.
            // Treating a sub-ward as the effective parent would make it cover its own entire parent main ward.
            if (parentWardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.SubWard)
            {
                // Sub-ward radius is clamped to 0..100.
                float subRadius = UnityEngine.Mathf.Clamp(parentWardZdo.GetFloat(WardZdoKeys.Radius, unsetRadius), 0f, 100f);
                return Utils.DistanceXZ(parentWardZdo.GetPosition(), point) <= subRadius;
            }

            ZDO effectiveParent = GetEffectiveWardZdo(parentWardZdo);
            if (effectiveParent == null || !effectiveParent.IsValid()) return false;

            // Check parent ward radius
            float parentRadius = Mathf.Clamp(effectiveParent.GetFloat(WardZdoKeys.Radius, unsetRadius), 0f, 100f);
            if (Utils.DistanceXZ(effectiveParent.GetPosition(), point) <= parentRadius) return true;

            // Check attached extensions
            List<KnownExtensionWard> extensions = WardRegistryManager.Instance.GetExtensionsForParent(effectiveParent.m_uid);
            // Extensions come from the registry, so they count even when not loaded. Each
            // extension's registered radius is used as is, without the 0..100 clamp.
            for (int i = 0; i < extensions.Count; i++)
            {
                var ext = extensions[i];
                if (ext.IsEnabled && Utils.DistanceXZ(ext.Position, point) <= ext.Radius)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Cylinder test that ignores height. The radius argument enlarges the ward: with a ward
        /// radius of 20 and radius 2, a point 21.5 away in XZ is inside. The area's enabled state
        /// is not checked.
        /// </summary>
        public static bool IsInsideWard(PrivateArea area, Vector3 point, float radius = 0f)
        {
            if (area == null) return false;

            // PrivateArea vanilla logic uses a cylinder (XZ distance).
            float areaRadius = GetWardRadius(area);
            return Utils.DistanceXZ(area.transform.position, point) <= (areaRadius + radius);
        }

        /// <summary>
        /// Works like IsInsideWard but measures full 3D distance, so a point directly above the
        /// ward and higher than its radius is outside.
        /// </summary>
        public static bool IsInsideWardSphere(PrivateArea area, Vector3 point, float radius = 0f)
        {
            if (area == null) return false;

            // Spherical distance check
            float areaRadius = GetWardRadius(area);
            return Vector3.Distance(area.transform.position, point) <= (areaRadius + radius);
        }

        /// <summary>
        /// Effective radius of a loaded ward: the stored Radius value, or the unset default when it
        /// is absent, clamped between 0 and the progression maximum for that ZDO. Returns 32 when
        /// the mod is disabled or the ward has no valid view or ZDO.
        /// </summary>
        public static float GetWardRadius(PrivateArea area)
        {
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value) return 32f;

            if (area == null || area.m_nview == null || !area.m_nview.IsValid()) return 32f;
            ZDO zdo = area.m_nview.GetZDO();
            if (zdo == null) return 32f;

            float unsetRadius = (ConfigRegistry.EnableProgressionSystem != null && ConfigRegistry.EnableProgressionSystem.Value) ? WardProgressionService.BaselineRadius : 30f;
            float max = WardProgressionService.GetMaxAllowedRadius(zdo, null);
            return Mathf.Clamp(zdo.GetFloat(WardZdoKeys.Radius, unsetRadius), 0f, max);
        }
        /// <summary>
        /// Default for a feature bool not yet written to the ZDO. Only FoodFreeze, RegenBoost and
        /// DeathSkillShield start on.
        /// </summary>
        public static bool GetDefaultFeatureState(int featureKey)
        {
            if (featureKey == WardZdoKeys.FoodFreeze) return true;
            if (featureKey == WardZdoKeys.RegenBoost) return true;
            if (featureKey == WardZdoKeys.DeathSkillShield) return true;
            return false;
        }

        /// <summary>
        /// Maps a ZDO key to the progression feature that gates it. Keys that map to null skip the
        /// unlock check in HasFeatureEnabled.
        /// </summary>
        public static WardFeature? GetFeatureForZdoKey(int featureKey)
        {
            if (featureKey == WardZdoKeys.PushbackForce) return WardFeature.PushbackForce;
            if (featureKey == WardZdoKeys.ShockCreatureDmg) return WardFeature.CreatureShock;
            if (featureKey == WardZdoKeys.ShockPlayerDmg) return WardFeature.PlayerShock;
            if (featureKey == WardZdoKeys.GhostBase) return WardFeature.GhostBase;
            if (featureKey == WardZdoKeys.RaidSuppress) return WardFeature.RaidSuppression;
            if (featureKey == WardZdoKeys.SpawnSuppress) return WardFeature.SpawnSuppression;
            if (featureKey == WardZdoKeys.WeatherRoof) return WardFeature.WeatherRoof;
            if (featureKey == WardZdoKeys.AshShield) return WardFeature.AshShield;
            if (featureKey == WardZdoKeys.LavaShield) return WardFeature.LavaShield;
            if (featureKey == WardZdoKeys.SnowShield) return WardFeature.SnowShield;
            if (featureKey == WardZdoKeys.WaterDrain) return WardFeature.WaterDrain;
            if (featureKey == WardZdoKeys.MaxComfort) return WardFeature.MaxComfort;
            if (featureKey == WardZdoKeys.RegenBoost) return WardFeature.RegenBoost;
            if (featureKey == WardZdoKeys.DeathSkillShield) return WardFeature.DeathSkillShield;
            if (featureKey == WardZdoKeys.FoodFreeze) return WardFeature.FoodFreeze;
            if (featureKey == WardZdoKeys.PortalAccess) return WardFeature.PortalAccess;
            if (featureKey == WardZdoKeys.RepairEnabled) return WardFeature.AreaRepair;
            if (featureKey == WardZdoKeys.AutoFuelEnabled) return WardFeature.AutoFuel;
            if (featureKey == WardZdoKeys.AutoCloseDoors) return WardFeature.AutoCloseDoors;
            if (featureKey == WardZdoKeys.ProtectTames) return WardFeature.ProtectTames;
            if (featureKey == WardZdoKeys.ProtectCrops) return WardFeature.ProtectCrops;
            if (featureKey == WardZdoKeys.ProtectTerrain) return WardFeature.ProtectTerrain;
            if (featureKey == WardZdoKeys.LockVehicles) return WardFeature.VehicleLocking;
            if (featureKey == WardZdoKeys.FastTravel) return WardFeature.FastTravel;
            return null;
        }

// Gets the parent ward ZDO covering a point and checks if a specific toggle is enabled
        public static bool HasFeatureEnabled(Vector3 point, int featureKey, long playerId = 0)
        {
            // Global mod master gate — nothing fires when mod is turned off in config.
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
                return false;

            // Radius is 0, so only the exact point matters. The covering ZDO is already effective,
            // and the overload then walks it to the defense anchor.
            ZDO parentZdo = GetCoveringWardZdo(point);
            if (parentZdo == null) return false;

            return HasFeatureEnabled(parentZdo, featureKey, playerId);
        }

        /// <summary>
        /// Checks, in order: the mod is enabled, the anchor ward's own enabled flag is set (true
        /// when unset), a mapped feature is unlocked, the feature's stored value is on, and, for a
        /// nonzero playerId, that player has access. Any failing gate returns false.
        /// </summary>
        public static bool HasFeatureEnabled(ZDO wardZdo, int featureKey, long playerId = 0)
        {
            if (wardZdo == null) return false;
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
                return false;
            // Because of the defense walk, a sub-ward or extension reports its anchor's toggles,
            // not its own.
            ZDO anchorZdo = GetEffectiveDefenseWardZdo(wardZdo) ?? wardZdo;
            if (anchorZdo == null || !anchorZdo.GetBool(ZDOVars.s_enabled, true))
                return false;

            WardFeature? wardFeature = GetFeatureForZdoKey(featureKey);
            if (wardFeature.HasValue)
            {
                // The unlock check runs whatever playerId is, including 0.
                if (!WardProgressionService.IsFeatureUnlocked(anchorZdo, wardFeature.Value, playerId))
                    return false;
            }

            // Some features are Value-driven instead of pure boolean toggles.
            if (featureKey == WardZdoKeys.PushbackForce || featureKey == WardZdoKeys.ShockCreatureDmg || featureKey == WardZdoKeys.ShockPlayerDmg)
            {
                // These keys store a strength. Any positive value, such as a pushback force of
                // 0.5, counts as enabled, while 0 or an unset key counts as off.
                if (anchorZdo.GetFloat(featureKey, 0f) <= 0f)
                    return false;
            }
            else
            {
                bool enabledByDefault = WardQueryService.GetDefaultFeatureState(featureKey);
                if (!anchorZdo.GetBool(featureKey, enabledByDefault))
                    return false;
            }

            // A playerId of 0 means no specific player and skips the permission check. The
            // any-active scans call this method that way.
            if (playerId != 0)
            {
                if (!WardPermissions.HasFeatureAccess(anchorZdo, featureKey, playerId))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True for tamed creatures and for creatures with at least one whole percent of taming
        /// progress. Example with m_tamingTime 1800: timeLeft 1700 gives (1 - 0.944) * 100, which
        /// truncates to 5 and returns true. timeLeft 1790 gives 0.55, which truncates to 0 and
        /// returns false.
        /// </summary>
        public static bool IsTamedOrTaming(Character character)
        {
            if (character == null) return false;
            if (character.IsTamed()) return true;

            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable != null && character.m_nview != null && character.m_nview.IsValid())
            {
                ZDO zdo = character.m_nview.GetZDO();
                if (zdo != null && tameable.m_tamingTime > 0f)
                {
                    // An unset time left defaults to the full taming time, which reads as no
                    // progress.
                    float timeLeft = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
                    if (timeLeft < tameable.m_tamingTime)
                    {
                        int tamePercent = (int)((1f - Mathf.Clamp01(timeLeft / tameable.m_tamingTime)) * 100f);
                        if (tamePercent > 0)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A null sub-ward gets 100 without any coverage check. Otherwise its ZDO (when valid) and
        /// its position go to the full overload.
        /// </summary>
        public static float GetMaxAllowedSubWardRadius(PrivateArea subWard)
        {
            if (subWard == null) return 100f;

            return GetMaxAllowedSubWardRadius(
                subWard.m_nview != null && subWard.m_nview.IsValid() ? subWard.m_nview.GetZDO() : null,
                subWard.transform.position);
        }

        /// <summary>
        /// Computes how far a sub-ward at subWardPos may reach. The limit is the shortest distance
        /// in any direction to the edge of its parent's coverage, further limited by the distance
        /// to any other sub-ward's edge, then clamped to 1 and absoluteMax. The parent is taken
        /// from the stored link, then the hint, then a loaded containing ward, then the registry,
        /// and a newly found parent is persisted.
        /// </summary>
        public static float GetMaxAllowedSubWardRadius(ZDO subWardZdo, Vector3 subWardPos, ZDO hintParentZdo = null)
        {
            float absoluteMax = 100f;

            // Example: MaxWardRadius 60 gives a cap of 60, and 150 gives 100. A value of 8 leaves
            // the cap at 100, because values of 10 or less are ignored.
            if (ConfigRegistry.MaxWardRadius != null && ConfigRegistry.MaxWardRadius.Value > 10f)
                absoluteMax = Mathf.Min(100f, ConfigRegistry.MaxWardRadius.Value);

            ZDOID parentId = ZDOID.None;
            if (subWardZdo != null)
                parentId = subWardZdo.GetZDOID(WardZdoKeys.ParentWard);

            // The hint is resolved to its effective ward, so the sub-ward attaches to the anchor
            // rather than to an extension.
            if (parentId == ZDOID.None && hintParentZdo != null && hintParentZdo.IsValid())
            {
                ZDO effectiveHint = GetEffectiveWardZdo(hintParentZdo) ?? hintParentZdo;
                parentId = effectiveHint.m_uid;
            }

            // The first loaded non-sub-ward whose radius contains the position wins. The registry
            // search below runs only if no such ward is loaded.
            if (parentId == ZDOID.None && PrivateArea.m_allAreas != null)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea area = PrivateArea.m_allAreas[i];
                    if (area == null || !area.IsEnabled() || area.m_nview == null || !area.m_nview.IsValid()) continue;
                    if (subWardZdo != null && area.m_nview.GetZDO().m_uid == subWardZdo.m_uid) continue;
                    // Another sub-ward is never a parent.
                    if (area.m_nview.GetZDO().GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.SubWard) continue;

                    float areaRadius = WardQueryService.GetWardRadius(area);
                    if (Utils.DistanceXZ(subWardPos, area.transform.position) <= areaRadius)
                    {
                        ZDO areaEffective = GetEffectiveWardZdo(area.m_nview.GetZDO()) ?? area.m_nview.GetZDO();
                        parentId = areaEffective.m_uid;
                        break;
                    }
                }
            }

            if (parentId == ZDOID.None)
            {
                var wards = WardRegistryManager.Instance.GetAllWards();
                for (int i = 0; i < wards.Count; i++)
                {
                    var kw = wards[i];
                    if (!kw.IsEnabled || kw.Type == WardType.SubWard) continue;
                    if (Utils.DistanceXZ(subWardPos, kw.Position) <= kw.Radius)
                    {
                        parentId = kw.Id;
                        break;
                    }
                }
            }

            // Only a sub-ward with no stored link is updated. The link is written, the registry is
            // updated and the registration is sent over the network, so later calls take the
            // stored-link path.
            if (parentId != ZDOID.None && subWardZdo != null && subWardZdo.IsValid() &&
                subWardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.SubWard &&
                subWardZdo.GetZDOID(WardZdoKeys.ParentWard) == ZDOID.None)
            {
                subWardZdo.Set(WardZdoKeys.ParentWard, parentId);
                WardRegistryManager.Instance.RegisterOrUpdate(subWardZdo);
                WardNetworkRouter.SendRegisterWard(subWardZdo.m_uid);
            }

            // Coverage is the union of the circles of the parent and of every ward that resolves
            // to it. addedAnchors stops the registry passes from adding a circle already taken
            // from a loaded area.
            var coverageCircles = new List<WardCoverageCircle>();
            var addedAnchors = new HashSet<ZDOID>();

            if (PrivateArea.m_allAreas != null)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea area = PrivateArea.m_allAreas[i];
                    if (area == null || !area.IsEnabled() || area.m_nview == null || !area.m_nview.IsValid()) continue;

                    ZDO aZdo = area.m_nview.GetZDO();
                    if (subWardZdo != null && aZdo.m_uid == subWardZdo.m_uid) continue;
                    if (aZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.SubWard) continue;

                    ZDO aEffective = GetEffectiveWardZdo(aZdo) ?? aZdo;
                    // Matches the parent itself and any loaded extension whose effective ward is
                    // the parent.
                    if (parentId != ZDOID.None && (aZdo.m_uid == parentId || aEffective.m_uid == parentId))
                    {
                        addedAnchors.Add(aZdo.m_uid);
                        coverageCircles.Add(new WardCoverageCircle(area.transform.position, WardQueryService.GetWardRadius(area)));
                    }
                }
            }

            // Registry data fills in the parent and the extensions that are not loaded as areas.
            if (parentId != ZDOID.None)
            {
                if (!addedAnchors.Contains(parentId))
                {
                    KnownWard kw = WardRegistryManager.Instance.GetKnownWard(parentId);
                    if (kw != null && kw.IsEnabled)
                    {
                        addedAnchors.Add(parentId);
                        coverageCircles.Add(new WardCoverageCircle(kw.Position, kw.Radius));
                    }
                }

                var extensions = WardRegistryManager.Instance.GetExtensionsForParent(parentId);
                for (int i = 0; i < extensions.Count; i++)
                {
                    var ext = extensions[i];
                    if (ext.IsEnabled && !addedAnchors.Contains(ext.Id))
                    {
                        addedAnchors.Add(ext.Id);
                        coverageCircles.Add(new WardCoverageCircle(ext.Position, ext.Radius));
                    }
                }
            }

            // No coverage circles means no parent could be placed, which yields a fixed 15.
            if (coverageCircles.Count == 0) return 15f;

            Vector2 p = new Vector2(subWardPos.x, subWardPos.z);
            bool insideCoverage = false;

            // The 0.1 tolerance keeps a sub-ward sitting exactly on an edge counted as inside. A
            // sub-ward outside all circles is limited to 1.
            for (int i = 0; i < coverageCircles.Count; i++)
            {
                if (Vector2.Distance(p, coverageCircles[i].Center) <= coverageCircles[i].Radius + 0.1f)
                {
                    insideCoverage = true;
                    break;
                }
            }

            if (!insideCoverage)
            {
                return 1.0f;
            }

            float minDist = float.MaxValue;
            var allowedIntervals = new List<CoverageInterval>(coverageCircles.Count);

            // Casts 72 rays at 5-degree steps from the sub-ward center and measures how far
            // continuous coverage extends along each one. The shortest ray becomes the limit.
            for (int step = 0; step < 72; step++)
            {
                float angle = (step * 5f) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

                allowedIntervals.Clear();
                for (int i = 0; i < coverageCircles.Count; i++)
                {
                    var cov = coverageCircles[i];
                    // Solves |p + t*dir - center|^2 = r^2 for t. With a = diff·dir and c =
                    // |diff|^2 - r^2, the roots are -a ± sqrt(a^2 - c). Example: radius 30
                    // centered at the origin, p = (10, 0), dir = (1, 0): a = 10, c = -800, disc =
                    // 900, so t2 = 20, the distance to the edge along that ray.
                    Vector2 diff = p - cov.Center;
                    float a = Vector2.Dot(diff, dir);
                    float c = Vector2.Dot(diff, diff) - cov.Radius * cov.Radius;
                    float disc = a * a - c;

                    if (disc >= 0)
                    {
                        float sqrtD = Mathf.Sqrt(disc);
                        float t1 = -a - sqrtD;
                        float t2 = -a + sqrtD;

                        // Intervals wholly behind the center are dropped, and a start behind it is
                        // clamped to 0, so a circle containing p contributes [0, t2].
                        if (t2 > 0)
                        {
                            allowedIntervals.Add(new CoverageInterval(Mathf.Max(0f, t1), t2));
                        }
                    }
                }

                // Extends curEnd through every interval that starts within 0.05 of it, repeating
                // until a pass makes no change. List order does not matter, and the loop ends
                // because each merge strictly increases curEnd. With [0, 20] and [19, 35] the run
                // reaches 35, but with [0, 20] and [22, 35] it stops at 20.
                float curEnd = 0f;
                bool merged = true;
                while (merged)
                {
                    merged = false;
                    for (int i = 0; i < allowedIntervals.Count; i++)
                    {
                        var interval = allowedIntervals[i];
                        if (interval.Start <= curEnd + 0.05f && interval.End > curEnd)
                        {
                            curEnd = interval.End;
                            merged = true;
                        }
                    }
                }

                if (curEnd < minDist)
                    minDist = curEnd;
            }

            // Every other sub-ward caps the radius at the distance to its edge, but never below 1.
            // A sub-ward 25 away with radius 10 limits this one to 15.
            ZDOID subWardUid = subWardZdo == null ? ZDOID.None : subWardZdo.m_uid;
            var foreignCircles = new HashSet<ZDOID>();
            if (PrivateArea.m_allAreas != null)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea area = PrivateArea.m_allAreas[i];
                    if (area == null || !area.IsEnabled() || area.m_nview == null || !area.m_nview.IsValid()) continue;
                    ZDO aZdo = area.m_nview.GetZDO();
                    // Loaded sub-wards must be enabled to count. foreignCircles records them so
                    // the registry pass does not count them twice.
                    if (subWardUid != ZDOID.None && aZdo.m_uid == subWardUid) continue;
                    if (aZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) != (int)WardType.SubWard) continue;

                    foreignCircles.Add(aZdo.m_uid);
                    float fRadius = WardQueryService.GetWardRadius(area);
                    float fDist = Utils.DistanceXZ(subWardPos, area.transform.position);
                    float tToBoundary = Mathf.Max(1f, fDist - fRadius);
                    if (tToBoundary < minDist)
                        minDist = tToBoundary;
                }
            }

            // Registry sub-wards that are not loaded as areas are included without an enabled
            // check.
            var wardsRegistry = WardRegistryManager.Instance.GetAllWards();
            for (int i = 0; i < wardsRegistry.Count; i++)
            {
                var kw = wardsRegistry[i];
                if (subWardUid != ZDOID.None && kw.Id == subWardUid) continue;
                if (kw.Type != WardType.SubWard) continue;
                if (foreignCircles.Contains(kw.Id)) continue;

                foreignCircles.Add(kw.Id);
                float kwDist = Utils.DistanceXZ(subWardPos, kw.Position);
                float tToBoundary = Mathf.Max(1f, kwDist - kw.Radius);
                if (tToBoundary < minDist)
                    minDist = tToBoundary;
            }

            // The final clamp also bounds the coverage result by the configured cap: a ray minimum
            // of 20 with a cap of 60 returns 20.
            return Mathf.Clamp(minDist, 1.0f, absoluteMax);
        }
    }
}
