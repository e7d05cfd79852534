/*
 * Takes fuel from ward containers flagged as fuel stores and feeds it to nearby fireplaces,
 * smelters and cooking stations, once every 10 seconds. Each pass first gathers the wards that
 * this peer owns, that are enabled, and whose effective profile has auto-fuel turned on. It then
 * prunes destroyed entries from the object lists kept by the patch classes. For each ward it
 * gathers the fuel containers within its horizontal radius that belong to it. Each consumer that
 * is low on fuel then gets one unit from the first of those containers that holds its fuel item.
 * The loop begins in Start, so it runs only after Instance is first accessed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Patches;

namespace WardMeBruh.Services
{
    public class AutoFuelService : MonoBehaviour
    {
        private static AutoFuelService? _instance;
        public static AutoFuelService Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("WardMeBruh_AutoFuelService");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<AutoFuelService>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Sets the refuel rate. A consumer gains at most one unit per ward per pass, so a
        /// fireplace at 2 of 10 needs 8 passes, about 80 seconds, to be topped up.
        /// </summary>
        private const float CheckIntervalSeconds = 10.0f;

        /// <summary>
        /// Start runs once the component is added by Instance, and starts the one loop that this
        /// object runs.
        /// </summary>
        private void Start()
        {
            StartCoroutine(FuelingLoopCoroutine());
        }

        private IEnumerator FuelingLoopCoroutine()
        {
            var waitInterval = new WaitForSeconds(CheckIntervalSeconds);

            while (true)
            {
                // The wait comes first, so the first pass happens 10 seconds after Start, and a
                // skipped pass still waits a full interval.
                yield return waitInterval;

                // As in the door service, a missing Enabled entry counts as enabled.
                if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
                {
                    continue;
                }

                if (PrivateArea.m_allAreas == null || PrivateArea.m_allAreas.Count == 0)
                {
                    continue;
                }

                // The list is created only when a ward qualifies, so a pass with no such ward
                // allocates nothing.
                List<PrivateArea>? fuelingWards = null;
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea ward = PrivateArea.m_allAreas[i];
                    // IsOwner limits fueling to the peer that owns the ward's network object. A
                    // ward owned by another peer is skipped here.
                    if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid() || !ward.m_nview.IsOwner() || !ward.IsEnabled())
                    {
                        continue;
                    }

                    ZDO? wardZdo = ward.m_nview.GetZDO();
                    if (wardZdo == null)
                    {
                        continue;
                    }

                    // The feature flag is read from the profile ZDO that GetEffectiveWardZdo
                    // returns, not always from the ward's own ZDO.
                    ZDO? profileZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
                    if (profileZdo == null || !WardQueryService.HasFeatureEnabled(profileZdo, WardZdoKeys.AutoFuelEnabled, 0L))
                    {
                        continue;
                    }

                    if (fuelingWards == null)
                    {
                        fuelingWards = new List<PrivateArea>();
                    }
                    fuelingWards.Add(ward);
                }

                if (fuelingWards == null || fuelingWards.Count == 0)
                {
                    continue;
                }

                // These are the patch classes' own lists, not copies, so RemoveAll prunes
                // destroyed objects from the shared lists in place.
                List<Container> containers = Patch_Container.AllContainers;
                List<Fireplace> fireplaces = Patch_Fireplace.AllFireplaces;
                List<Smelter> smelters = Patch_Smelter.AllSmelters;
                List<CookingStation> stations = Patch_CookingStation.AllCookingStations;

                containers.RemoveAll(c => c == null);
                fireplaces.RemoveAll(f => f == null);
                smelters.RemoveAll(s => s == null);
                stations.RemoveAll(cs => cs == null);

                for (int wIdx = 0; wIdx < fuelingWards.Count; wIdx++)
                {
                    PrivateArea ward = fuelingWards[wIdx];
                    // The same filter as the gathering loop is applied again before this ward is
                    // processed.
                    if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid() || !ward.m_nview.IsOwner() || !ward.IsEnabled())
                    {
                        continue;
                    }

                    ZDO? wardZdo = ward.m_nview.GetZDO();
                    if (wardZdo == null)
                    {
                        continue;
                    }

                    ZDO? profileZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
                    if (profileZdo == null || !WardQueryService.HasFeatureEnabled(profileZdo, WardZdoKeys.AutoFuelEnabled, 0L))
                    {
                        continue;
                    }

                    // A sub-ward serves only objects whose covering
                    // active sub-ward is itself, and a main ward serves only objects that no
                    // active sub-ward covers, so no object is fueled by two wards.
                    bool isSubWard = wardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.SubWard;
                    // DistanceXZ ignores height, so a container far above or below the ward still
                    // counts if it is within the radius horizontally.
                    float radius = WardQueryService.GetWardRadius(ward);
                    Vector3 wardPos = ward.transform.position;

                    // A fresh list is built for each ward. Only these containers can supply this
                    // ward's consumers.
                    List<Container> matchingFuelContainers = new List<Container>();
                    for (int cIdx = 0; cIdx < containers.Count; cIdx++)
                    {
                        Container c = containers[cIdx];
                        if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                        {
                            continue;
                        }

                        // Only containers whose ZDO carries the fuel flag are used. A missing flag
                        // counts as false.
                        if (!c.m_nview.GetZDO().GetBool(WardZdoKeys.ContainerIsFuel, false))
                        {
                            continue;
                        }

                        Vector3 cPos = c.transform.position;
                        if (Utils.DistanceXZ(wardPos, cPos) > radius)
                        {
                            continue;
                        }

                        PrivateArea coveringWard = WardQueryService.GetActiveSubWardCovering(cPos);
                        if (isSubWard)
                        {
                            if (coveringWard != ward)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (coveringWard != null)
                            {
                                continue;
                            }
                        }

                        matchingFuelContainers.Add(c);
                    }

                    // Without a fuel container the ward has nothing to give, so all three consumer
                    // scans are skipped.
                    if (matchingFuelContainers.Count == 0)
                    {
                        continue;
                    }

                    for (int fIdx = 0; fIdx < fireplaces.Count; fIdx++)
                    {
                        Fireplace fire = fireplaces[fIdx];
                        if (fire == null || fire.m_nview == null || !fire.m_nview.IsValid())
                        {
                            continue;
                        }

                        Vector3 fPos = fire.transform.position;
                        if (Utils.DistanceXZ(wardPos, fPos) > radius)
                        {
                            continue;
                        }

                        PrivateArea coveringWard = WardQueryService.GetActiveSubWardCovering(fPos);
                        if (isSubWard)
                        {
                            if (coveringWard != ward)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (coveringWard != null)
                            {
                                continue;
                            }
                        }

                        // Fireplaces that cannot be refilled, burn forever or have no fuel item
                        // are left alone. The coverage test runs before this check.
                        if (!fire.m_canRefill || fire.m_infiniteFuel || fire.m_fuelItem == null)
                        {
                            continue;
                        }

                        float currentFuel = fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                        // Topping up stops once another unit would pass the maximum; with a max of
                        // 10, a level of 9.2 is left alone while 9 takes one more.
                        if (currentFuel > fire.m_maxFuel - 1f)
                        {
                            continue;
                        }

                        string fuelName = fire.m_fuelItem.m_itemData.m_shared.m_name;
                        // Containers are tried in list order. The first one that holds the fuel
                        // gives a single unit and the search stops, so each consumer gets one unit
                        // per pass at most.
                        for (int cIdx = 0; cIdx < matchingFuelContainers.Count; cIdx++)
                        {
                            Container c = matchingFuelContainers[cIdx];
                            if (c == null)
                            {
                                continue;
                            }

                            Inventory inv = c.GetInventory();
                            if (inv != null && inv.HaveItem(fuelName, true))
                            {
                                // The item is taken from the container before the add-fuel RPC is
                                // sent, so a failed send would lose that unit. Ownership is claimed
                                // first, since only the owner's change is saved for every peer.
                                c.m_nview.ClaimOwnership();
                                // Exactly one item of the fuel name is removed, to match the
                                // single add-fuel RPC.
                                inv.RemoveItem(fuelName, 1, -1, true);
                                fire.m_nview.InvokeRPC("RPC_AddFuel", System.Array.Empty<object>());

                                string containerName = c.m_nview.GetZDO().GetString(WardZdoKeys.ContainerName, "Chest");
                                WardMeBruh.Log.Debug($"[AutoFuel] Fueled Fireplace ({fire.m_nview.GetZDO().m_uid}) with 1x '{fuelName}' from Container '{containerName}' ({c.m_nview.GetZDO().m_uid}) in Ward {ward.m_nview.GetZDO().m_uid}");
                                break;
                            }
                        }
                    }

                    for (int sIdx = 0; sIdx < smelters.Count; sIdx++)
                    {
                        Smelter smelter = smelters[sIdx];
                        if (smelter == null || smelter.m_nview == null || !smelter.m_nview.IsValid())
                        {
                            continue;
                        }

                        Vector3 sPos = smelter.transform.position;
                        if (Utils.DistanceXZ(wardPos, sPos) > radius)
                        {
                            continue;
                        }

                        PrivateArea coveringWard = WardQueryService.GetActiveSubWardCovering(sPos);
                        if (isSubWard)
                        {
                            if (coveringWard != ward)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (coveringWard != null)
                            {
                                continue;
                            }
                        }

                        // A smelter with no fuel capacity, or no fuel item, takes no fuel.
                        if (smelter.m_maxFuel <= 0 || smelter.m_fuelItem == null)
                        {
                            continue;
                        }

                        // The smelter's level comes from GetFuel rather than a direct ZDO read.
                        // The same threshold of one unit below the maximum applies.
                        float currentFuel = smelter.GetFuel();
                        if (currentFuel > smelter.m_maxFuel - 1f)
                        {
                            continue;
                        }

                        string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
                        for (int cIdx = 0; cIdx < matchingFuelContainers.Count; cIdx++)
                        {
                            Container c = matchingFuelContainers[cIdx];
                            if (c == null)
                            {
                                continue;
                            }

                            Inventory inv = c.GetInventory();
                            if (inv != null && inv.HaveItem(fuelName, true))
                            {
                                // The same order as for fireplaces: claim the container, remove
                                // one item, then send the RPC.
                                c.m_nview.ClaimOwnership();
                                inv.RemoveItem(fuelName, 1, -1, true);
                                smelter.m_nview.InvokeRPC("RPC_AddFuel", System.Array.Empty<object>());

                                string containerName = c.m_nview.GetZDO().GetString(WardZdoKeys.ContainerName, "Chest");
                                WardMeBruh.Log.Debug($"[AutoFuel] Fueled Smelter ({smelter.m_nview.GetZDO().m_uid}) with 1x '{fuelName}' from Container '{containerName}' ({c.m_nview.GetZDO().m_uid}) in Ward {ward.m_nview.GetZDO().m_uid}");
                                break;
                            }
                        }
                    }

                    for (int csIdx = 0; csIdx < stations.Count; csIdx++)
                    {
                        CookingStation cs = stations[csIdx];
                        if (cs == null || cs.m_nview == null || !cs.m_nview.IsValid())
                        {
                            continue;
                        }

                        Vector3 stationPos = cs.transform.position;
                        if (Utils.DistanceXZ(wardPos, stationPos) > radius)
                        {
                            continue;
                        }

                        PrivateArea coveringWard = WardQueryService.GetActiveSubWardCovering(stationPos);
                        if (isSubWard)
                        {
                            if (coveringWard != ward)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (coveringWard != null)
                            {
                                continue;
                            }
                        }

                        // Cooking stations take fuel only when m_useFuel is set, the capacity is
                        // positive and a fuel item is defined.
                        if (!cs.m_useFuel || cs.m_maxFuel <= 0 || cs.m_fuelItem == null)
                        {
                            continue;
                        }

                        // The level is read from the station's ZDO, with 0 when it is missing, and
                        // is tested against the same threshold.
                        float currentFuel = cs.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                        if (currentFuel > cs.m_maxFuel - 1f)
                        {
                            continue;
                        }

                        string fuelName = cs.m_fuelItem.m_itemData.m_shared.m_name;
                        for (int cIdx = 0; cIdx < matchingFuelContainers.Count; cIdx++)
                        {
                            Container c = matchingFuelContainers[cIdx];
                            if (c == null)
                            {
                                continue;
                            }

                            Inventory inv = c.GetInventory();
                            if (inv != null && inv.HaveItem(fuelName, true))
                            {
                                c.m_nview.ClaimOwnership();
                                inv.RemoveItem(fuelName, 1, -1, true);
                                cs.m_nview.InvokeRPC("RPC_AddFuel", System.Array.Empty<object>());

                                string containerName = c.m_nview.GetZDO().GetString(WardZdoKeys.ContainerName, "Chest");
                                WardMeBruh.Log.Debug($"[AutoFuel] Fueled CookingStation/Oven ({cs.m_nview.GetZDO().m_uid}) with 1x '{fuelName}' from Container '{containerName}' ({c.m_nview.GetZDO().m_uid}) in Ward {ward.m_nview.GetZDO().m_uid}");
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void OnDestroy()
        {
            // Stops the fueling loop, so no more passes run after the service object is destroyed.
            StopAllCoroutines();
        }
    }
}
