/*
 * Keeps one persistent component that, every three seconds, repairs damaged building pieces inside
 * enabled wards whose effective ward has auto-repair switched on. A ward qualifies when this
 * client is the server, owns the ward's network object, or has its local player standing inside
 * it. One pass collects the qualifying wards, and a single fetch of all live WearNTear pieces is
 * then shared by every ward. Each ward repairs at most a fixed number of pieces per tick and logs
 * a count whenever any repair succeeds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Configuration;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Services
{
    /// <summary>
    /// Background dispatch service that automatically repairs structures in Wards with Auto-Repair enabled.
    /// Runs caching and mending loops locally on Server/Owner clients to eliminate FPS drop on elderly systems.
    /// </summary>
    public class AreaRepairService : MonoBehaviour
    {
        /// <summary>
        /// Created lazily on first access. Unity's overloaded null check also reports a destroyed
        /// instance as null, so the next access to Instance builds a fresh object.
        /// </summary>
        private static AreaRepairService _instance;
        public static AreaRepairService Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("WardMeBruh_AreaRepairService");
                    // The object survives scene loads, so the loop keeps running across them. The
                    // loop itself starts when Unity calls Start on the added component.
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<AreaRepairService>();
                }
                return _instance;
            }
        }

        private const float CheckIntervalSeconds = 3.0f;
        /// <summary>
        /// Only successful repairs count toward this cap, so pieces whose Repair call returns false
        /// do not use up the budget.
        /// </summary>
        private const int MaxRepairsPerWardPerTick = 10;

        private void Start()
        {
            StartCoroutine(RepairLoopCoroutine());
        }

        private IEnumerator RepairLoopCoroutine()
        {
            var waitInterval = new WaitForSeconds(CheckIntervalSeconds);

            while (true)
            {
                yield return waitInterval;

                // A missing Enabled setting counts as enabled; only an explicit false skips the
                // tick, and the loop then waits for the next interval.
                if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value) continue;
                if (PrivateArea.m_allAreas == null || PrivateArea.m_allAreas.Count == 0) continue;

                // Gather active wards with AutoRepair enabled owned/visible by this local client
                List<PrivateArea> targetWards = null;
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    var ward = PrivateArea.m_allAreas[i];
                    if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) continue;
                    if (!ward.IsEnabled()) continue;

                    var zdo = ward.m_nview.GetZDO();
                    if (zdo == null) continue;

                    var eff = WardQueryService.GetEffectiveWardZdo(zdo);
                    if (eff == null || !WardQueryService.HasFeatureEnabled(eff, WardZdoKeys.RepairEnabled, 0L)) continue;

                    // Only repair in wards the server or ward owner/visible client controls
                    bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
                    bool isOwner = ward.m_nview.IsOwner();
                    bool isNearby = Player.m_localPlayer != null && WardQueryService.IsInsideWard(ward, Player.m_localPlayer.transform.position, 0f);

                    // Any one of the three conditions is enough, so several clients can select the
                    // same ward in one tick.
                    if (isServer || isOwner || isNearby)
                    {
                        if (targetWards == null) targetWards = new List<PrivateArea>();
                        targetWards.Add(ward);
                    }
                }

                if (targetWards == null || targetWards.Count == 0) continue;

                // Cache live WearNTear instances
                var allPieces = WearNTear.GetAllInstances();
                if (allPieces == null || allPieces.Count == 0) continue;

                for (int w = 0; w < targetWards.Count; w++)
                {
                    var ward = targetWards[w];
                    if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid() || !ward.IsEnabled()) continue;

                    var zdo = ward.m_nview.GetZDO();
                    if (zdo == null) continue;

                    var eff = WardQueryService.GetEffectiveWardZdo(zdo);
                    if (eff == null || !WardQueryService.HasFeatureEnabled(eff, WardZdoKeys.RepairEnabled, 0L)) continue;

                    // The radius comes from the ward actually placed, while the on/off switch and
                    // the threshold come from the effective ward.
                    float radius = WardQueryService.GetWardRadius(ward);
                    // Read from the same anchor as the switch: a sub-ward's upkeep is its parent's.
                    float threshold = WardQueryService.GetEffectiveDefenseWardZdo(eff).GetFloat(WardZdoKeys.RepairThreshold, ConfigRegistry.AutoRepairThresholdDefault.Value);
                    // Thresholds above 1 are read as percentages, so a stored 75 becomes 0.75,
                    // while a stored 0.75 is used as is.
                    if (threshold > 1f) threshold /= 100f;

                    Vector3 wardPos = ward.transform.position;
                    int repairedCount = 0;

                    for (int p = 0; p < allPieces.Count; p++)
                    {
                        var wnt = allPieces[p];
                        if (wnt == null || wnt.m_nview == null || !wnt.m_nview.IsValid()) continue;

                        // Only horizontal distance is measured, so pieces above or below the ward
                        // still count. A piece that lies in overlapping wards can be visited by
                        // each of them.
                        float distXZ = Utils.DistanceXZ(wardPos, wnt.transform.position);
                        if (distXZ > radius) continue;

                        float healthPct = wnt.GetHealthPercentage();
                        // The second test matters when the threshold is 1, because a piece at
                        // exactly full health is then skipped. With threshold 0.5, a piece at 0.4
                        // is repaired and a piece at 0.5 is not.
                        if (healthPct < threshold && healthPct < 1.0f)
                        {
                            if (wnt.Repair())
                            {
                                repairedCount++;

                                // Play subtle structural placement spark effect
                                var piece = wnt.GetComponent<Piece>();
                                if (piece != null && piece.m_placeEffect != null)
                                {
                                    // The piece's own placement effect is reused as the visual
                                    // cue, spawned at the piece's position and rotation.
                                    piece.m_placeEffect.Create(wnt.transform.position, wnt.transform.rotation);
                                }

                                if (repairedCount >= MaxRepairsPerWardPerTick) break;
                            }
                        }
                    }

                    if (repairedCount > 0)
                    {
                        // The log names the effective ward, which for an extension is its parent,
                        // not the ward the pieces stand in.
                        string wardName = eff.GetString(WardZdoKeys.CustomName, "Ward");
                        Log.Info($"[AutoRepair] Ward '{wardName}' ({eff.m_uid}) auto-repaired {repairedCount} damaged piece(s)");
                    }
                }
            }
        }

        private void OnDestroy()
        {
            // Stops the repair loop when the object is destroyed.
            StopAllCoroutines();
        }
    }
}
