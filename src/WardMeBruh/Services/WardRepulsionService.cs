/*
 * Every quarter second, a Unity component that keeps itself alive across scenes pushes back and
 * shocks characters standing inside wards. It acts only on wards whose network view this machine
 * owns. Each pass first collects the owned wards whose effective defense settings give a positive
 * pushback force or shock damage, then reads the character list once. It then tests each character
 * against each collected ward's horizontal radius, skipping players the ward grants access. Debug
 * logging shares one per-character timestamp map, so each character is logged at most once every
 * two seconds across all wards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Components;
using WardMeBruh.Models;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Services
{
    /// <summary>
    /// Background service that handles pushback and shocking of hostile intruders (Creatures & Players).
    /// Iterates over the owned wards first and only then checks characters within each ward's radius.
    /// </summary>
    public class WardRepulsionService : MonoBehaviour
    {
        /// <summary>
        /// Stays null until the first Instance access. Unity's overloaded null check also treats a
        /// destroyed service as null, so the next access builds a fresh GameObject and component.
        /// </summary>
        private static WardRepulsionService _instance;
        public static WardRepulsionService Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("WardMeBruh_WardRepulsionService");
                    // Keeping the host object across scene loads lets the coroutine started in
                    // Start keep running for the whole session.
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<WardRepulsionService>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Pushback and shock are applied on every pass, so a character that stays in range for one
        /// second takes up to four hits from each ward.
        /// </summary>
        private const float CheckIntervalSeconds = 0.25f;
        /// <summary>
        /// Maps a Unity instance ID to the Time.time of that character's last defense log line.
        /// Entries are added but only removed when the component is destroyed.
        /// </summary>
        private readonly Dictionary<int, float> _lastDefenseLogTimes = new Dictionary<int, float>();

        private void Start()
        {
            StartCoroutine(RepulsionLoopCoroutine());
        }

        private IEnumerator RepulsionLoopCoroutine()
        {
            // One WaitForSeconds is built and reused, so each loop iteration allocates nothing for
            // the wait.
            var waitInterval = new WaitForSeconds(CheckIntervalSeconds);

            while (true)
            {
                // The wait comes before the checks, so the first pass runs 0.25 s after Start, and
                // every continue below still waits a full interval.
                yield return waitInterval;

                // A missing config entry counts as enabled; only an explicit false skips the pass.
                if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
                {
                    continue;
                }

                if (PrivateArea.m_allAreas == null || PrivateArea.m_allAreas.Count == 0)
                {
                    continue;
                }

                // 1. Identify all ACTIVE wards that have pushback or shock enabled
                List<PrivateArea> activeDefenseWards = null;
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea ward = PrivateArea.m_allAreas[i];
                    // Only the machine that owns the ward's network view processes that ward.
                    if (ward == null || !ward.IsEnabled() || ward.m_nview == null || !ward.m_nview.IsValid() || !ward.m_nview.IsOwner())
                        continue;

                    ZDO wardZdo = ward.m_nview.GetZDO();
                    if (wardZdo == null)
                        continue;

                    // Defense settings come from the ZDO that GetEffectiveDefenseWardZdo returns,
                    // or from the ward's own ZDO when that returns null. A missing enabled flag
                    // counts as on.
                    ZDO defenseZdo = WardQueryService.GetEffectiveDefenseWardZdo(wardZdo) ?? wardZdo;
                    if (!defenseZdo.GetBool(ZDOVars.s_enabled, true))
                        continue;

                    bool hasPushback = WardQueryService.HasFeatureEnabled(defenseZdo, WardZdoKeys.PushbackForce);
                    bool hasCreatureShock = WardQueryService.HasFeatureEnabled(defenseZdo, WardZdoKeys.ShockCreatureDmg);
                    bool hasPlayerShock = WardQueryService.HasFeatureEnabled(defenseZdo, WardZdoKeys.ShockPlayerDmg);

                    // A stored value is read only when its feature flag is set; otherwise it
                    // counts as 0.
                    float pushbackForce = hasPushback ? defenseZdo.GetFloat(WardZdoKeys.PushbackForce, 0f) : 0f;
                    float shockCreaDmg = hasCreatureShock ? defenseZdo.GetFloat(WardZdoKeys.ShockCreatureDmg, 0f) : 0f;
                    float shockPlayDmg = hasPlayerShock ? defenseZdo.GetFloat(WardZdoKeys.ShockPlayerDmg, 0f) : 0f;

                    // A ward qualifies if any value is above zero, so zero or negative values act
                    // as off.
                    if (pushbackForce <= 0f && shockCreaDmg <= 0f && shockPlayDmg <= 0f)
                        continue;

                    // The list is created only when a ward qualifies, so idle passes allocate
                    // nothing for it.
                    if (activeDefenseWards == null)
                        activeDefenseWards = new List<PrivateArea>();

                    activeDefenseWards.Add(ward);
                }

                if (activeDefenseWards == null || activeDefenseWards.Count == 0)
                {
                    continue;
                }

                // 2. Fetch the current characters once for all wards
                List<Character> allCharacters = Character.GetAllCharacters();
                if (allCharacters == null || allCharacters.Count == 0)
                {
                    continue;
                }

                // 3. Process each eligible ward and find intruders within its radius
                for (int w = 0; w < activeDefenseWards.Count; w++)
                {
                    PrivateArea ward = activeDefenseWards[w];
                    // Each ward's checks and value reads are repeated here to get the figures this
                    // pass acts on.
                    if (ward == null || !ward.IsEnabled() || ward.m_nview == null || !ward.m_nview.IsValid() || !ward.m_nview.IsOwner())
                        continue;

                    ZDO wardZdo = ward.m_nview.GetZDO();
                    if (wardZdo == null)
                        continue;

                    ZDO defenseZdo = WardQueryService.GetEffectiveDefenseWardZdo(wardZdo) ?? wardZdo;
                    if (!defenseZdo.GetBool(ZDOVars.s_enabled, true))
                        continue;

                    bool hasPushback = WardQueryService.HasFeatureEnabled(defenseZdo, WardZdoKeys.PushbackForce);
                    bool hasCreatureShock = WardQueryService.HasFeatureEnabled(defenseZdo, WardZdoKeys.ShockCreatureDmg);
                    bool hasPlayerShock = WardQueryService.HasFeatureEnabled(defenseZdo, WardZdoKeys.ShockPlayerDmg);

                    float pushbackForce = hasPushback ? defenseZdo.GetFloat(WardZdoKeys.PushbackForce, 0f) : 0f;
                    float shockCreaDmg = hasCreatureShock ? defenseZdo.GetFloat(WardZdoKeys.ShockCreatureDmg, 0f) : 0f;
                    float shockPlayDmg = hasPlayerShock ? defenseZdo.GetFloat(WardZdoKeys.ShockPlayerDmg, 0f) : 0f;

                    if (pushbackForce <= 0f && shockCreaDmg <= 0f && shockPlayDmg <= 0f)
                        continue;

                    float wardRadius = WardQueryService.GetWardRadius(ward);
                    Vector3 wardPos = ward.transform.position;

                    for (int i = 0; i < allCharacters.Count; i++)
                    {
                        Character character = allCharacters[i];
                        // Dead characters and those that are tamed or being tamed are never pushed
                        // or shocked.
                        if (character == null || character.IsDead() || WardQueryService.IsTamedOrTaming(character))
                            continue;

                        // Broad phase check
                        if (Utils.DistanceXZ(wardPos, character.transform.position) > wardRadius)
                            continue;

                        // Players who have access to this ward are left alone. A player who has
                        // access to one ward can still be hit by an overlapping ward that denies
                        // it.
                        if (character is Player player)
                        {
                            // Skip if player has access
                            if (WardPermissions.HasWardAccess(ward, player.GetPlayerID()))
                                continue;

                            // The throttle is per character and shared by all wards. Example: a
                            // log at t=10.0 suppresses the passes at 10.25 through 11.75, and the
                            // pass at 12.0 logs again because 2.0 >= 2.0.
                            int charId = character.GetInstanceID();
                            float currentTime = Time.time;
                            if (!_lastDefenseLogTimes.TryGetValue(charId, out float lastLog) || currentTime - lastLog >= 2.0f)
                            {
                                string wardName = wardZdo.GetString(WardZdoKeys.CustomName, "Ward");
                                Log.Debug($"[Ward Defense] Ward '{wardName}' ({wardZdo.m_uid}) repelling intruder '{player.GetPlayerName()}' ({player.GetPlayerID()}) - Pushback: {pushbackForce:F0}, Shock: {shockPlayDmg:F0}");
                                _lastDefenseLogTimes[charId] = currentTime;
                            }

                            // A new HitData is built for each character and each ward, so push
                            // values never carry over between hits.
                            HitData hit = new HitData();
                            // Apply Pushback
                            if (pushbackForce > 0f)
                            {
                                // The Y component is replaced, not added, before normalizing,
                                // which gives a slight lift. For a player 3 m east, (3, 0.2, 0)
                                // normalizes to about (0.998, 0.067, 0). A player at the ward's
                                // centre in XZ is pushed straight up.
                                Vector3 pushDir = player.transform.position - wardPos;
                                pushDir.y = 0.2f;
                                pushDir.Normalize();
                                // Only a character's owner moves it, so one that another machine
                                // owns gets the push in the hit, which its owner applies.
                                if (player.m_nview.IsOwner()) player.ApplyPushback(pushDir, pushbackForce);
                                else { hit.m_pushForce = pushbackForce; hit.m_dir = pushDir; }
                            }

                            // Apply Shock
                            if (shockPlayDmg > 0f || hit.m_pushForce > 0f)
                            {
                                // Damage is sent even when shock is zero if the push must reach a
                                // remote owner, in which case the lightning damage is 0.
                                hit.m_damage.m_lightning = shockPlayDmg;
                                hit.m_point = player.transform.position;
                                player.Damage(hit);
                            }

                            // Trigger local spark visuals on the ward
                            WardForcefieldDome dome = ward.GetComponent<WardForcefieldDome>();
                            if (dome != null)
                            {
                                // The dome spark fires once per intruder on every pass, whether or
                                // not any damage was sent.
                                dome.TriggerHit();
                            }
                        }
                        else
                        {
                            // Creatures follow the same flow as players, using the creature shock
                            // value. No access check applies, and Unity's object name appears in
                            // the log.
                            int charId = character.GetInstanceID();
                            float currentTime = Time.time;
                            if (!_lastDefenseLogTimes.TryGetValue(charId, out float lastLog) || currentTime - lastLog >= 2.0f)
                            {
                                _lastDefenseLogTimes[charId] = currentTime;
                                string wardName = wardZdo.GetString(WardZdoKeys.CustomName, "Ward");
                                Log.Debug($"[Ward Defense] Ward '{wardName}' ({wardZdo.m_uid}) repelling creature '{character.name}' - Pushback: {pushbackForce:F0}, Shock: {shockCreaDmg:F0}");
                            }

                            HitData hit = new HitData();
                            // Apply Pushback
                            if (pushbackForce > 0f)
                            {
                                // The push direction is derived the same way as for players:
                                // horizontal offset from the ward with Y set to 0.2, then
                                // normalized.
                                Vector3 pushDir = character.transform.position - wardPos;
                                pushDir.y = 0.2f;
                                pushDir.Normalize();
                                if (character.m_nview.IsOwner()) character.ApplyPushback(pushDir, pushbackForce);
                                else { hit.m_pushForce = pushbackForce; hit.m_dir = pushDir; }
                            }

                            // Apply Shock
                            if (shockCreaDmg > 0f || hit.m_pushForce > 0f)
                            {
                                hit.m_damage.m_lightning = shockCreaDmg;
                                hit.m_point = character.transform.position;
                                // When the creature is owned elsewhere, this hit carries the push
                                // force and direction for its owner to apply.
                                character.Damage(hit);
                            }

                            // Trigger local spark visuals on the ward
                            WardForcefieldDome dome = ward.GetComponent<WardForcefieldDome>();
                            if (dome != null)
                            {
                                dome.TriggerHit();
                            }
                        }
                    }
                }
            }
        }

        private void OnDestroy()
        {
            // Stops the repulsion loop and drops the log timestamps. A later Instance access then
            // creates a new service whose Start restarts the loop with an empty throttle map.
            StopAllCoroutines();
            _lastDefenseLogTimes.Clear();
        }
    }
}
