/*
 * Closes open doors automatically after a delay while a ward covers them. QueueDoorClose checks
 * the door and the ward, and cancels any close already pending for that door. It skips doors whose
 * state is 0, works out the delay and starts a CloseDoorCoroutine, which it records in
 * _activeCoroutines under the door. The coroutine waits out the delay, then keeps putting off the
 * close in 1.5-second steps while a living player stands within 3.5 units. It then removes its own
 * entry and sends the close RPC. Each path out of the coroutine removes the entry, so the map
 * holds only closes that are still pending.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Configuration;

namespace WardMeBruh.Services
{
    public class AutoDoorService : MonoBehaviour
    {
        private static AutoDoorService? _instance;
        /// <summary>
        /// The singleton is created on first access, on a GameObject kept across scene loads. If
        /// that object was destroyed, Unity's null check makes _instance compare equal to null, so
        /// a new one is created.
        /// </summary>
        public static AutoDoorService Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("WardMeBruh_AutoDoorService");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<AutoDoorService>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Holds at most one coroutine per door, because QueueDoorClose cancels the old one before
        /// it starts a new one.
        /// </summary>
        private readonly Dictionary<Door, Coroutine> _activeCoroutines = new Dictionary<Door, Coroutine>();
        /// <summary>
        /// A single wait object is reused for every postpone step, so no new one is allocated on
        /// each check.
        /// </summary>
        private readonly WaitForSeconds _postponeWait = new WaitForSeconds(1.5f);

        public void QueueDoorClose(Door door, PrivateArea coveringWard)
        {
            // A missing Enabled entry counts as enabled. Only an explicit false stops the queuing.
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            if (door == null || coveringWard == null || coveringWard.m_nview == null || !coveringWard.m_nview.IsValid())
            {
                return;
            }

            if (door.m_nview == null || !door.m_nview.IsValid())
            {
                return;
            }

            // The cancel comes before the state check, so queuing a door that is already closed
            // still clears an older pending close.
            CancelDoorClose(door);

            // State 0 is treated as closed, so there is nothing to schedule.
            if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
            {
                return;
            }

            // The delay is read from the ward whose upkeep governs this one (a sub-ward's parent),
            // falling back to the configured default; zero or negative values become 5 seconds.
            float delaySeconds = WardQueryService.GetEffectiveDefenseWardZdo(coveringWard.m_nview.GetZDO()).GetFloat(WardZdoKeys.AutoCloseDelay, ConfigRegistry.AutoCloseDelayDefault.Value);
            if (delaySeconds <= 0f)
            {
                delaySeconds = 5.0f;
            }

            string doorName = door.m_nview.GetZDO().GetString(WardZdoKeys.DoorName, "Door");
            WardMeBruh.Log.Debug($"[AutoDoor] Queuing auto-close for Door '{doorName}' ({door.m_nview.GetZDO().m_uid}) in {delaySeconds:F1}s");

            // Example: with a delay of 5 and a player who stays by the door for 6 seconds, the
            // checks run at 5, 6.5 and 8 seconds, and the door closes at 8.
            _activeCoroutines[door] = StartCoroutine(CloseDoorCoroutine(door, delaySeconds));
        }

        public void CancelDoorClose(Door door)
        {
            if (door == null)
            {
                return;
            }

            if (_activeCoroutines.TryGetValue(door, out var coroutine))
            {
                if (coroutine != null)
                {
                    StopCoroutine(coroutine);
                }
                _activeCoroutines.Remove(door);
            }
        }

        private IEnumerator CloseDoorCoroutine(Door door, float delay)
        {
            yield return new WaitForSeconds(delay);

            while (true)
            {
                // The door may have been destroyed or unloaded during the wait; Unity's null check
                // covers destroyed objects, while a destroyed door is still the key of its entry.
                if (door == null || door.m_nview == null || !door.m_nview.IsValid())
                {
                    if ((object)door != null)
                    {
                        _activeCoroutines.Remove(door);
                    }
                    yield break;
                }

                // Someone closed the door during the wait, so the entry is dropped and no RPC is
                // sent.
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                {
                    _activeCoroutines.Remove(door);
                    yield break;
                }

                bool playerNearby = IsPlayerNearDoor(door, 3.5f);
                if (!playerNearby)
                {
                    break;
                }

                yield return _postponeWait;
            }

            // The entry is removed before the RPC, so a new QueueDoorClose made in reply to the
            // door's state change is not cancelled by this one.
            _activeCoroutines.Remove(door);

            string doorName = door.m_nview.GetZDO().GetString(WardZdoKeys.DoorName, "Door");
            WardMeBruh.Log.Debug($"[AutoDoor] Auto-closing open Door '{doorName}' ({door.m_nview.GetZDO().m_uid})");

            door.m_nview.InvokeRPC("UseDoor", false);
        }

        /// <summary>
        /// Compares squared full 3D distances, so no square root is needed: with a radius of 3.5, a
        /// player 3 units away gives 9, which is at most 12.25. The local player is checked first,
        /// then every player in GetAllPlayers. Dead players never count.
        /// </summary>
        private bool IsPlayerNearDoor(Door door, float radius)
        {
            if (door == null)
            {
                return false;
            }

            Vector3 doorPos = door.transform.position;
            float radiusSquared = radius * radius;

            if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
            {
                float distSqrd = (Player.m_localPlayer.transform.position - doorPos).sqrMagnitude;
                if (distSqrd <= radiusSquared)
                {
                    return true;
                }
            }

            var players = Player.GetAllPlayers();
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    Player p = players[i];
                    if (p != null && !p.IsDead())
                    {
                        float distSqrd = (p.transform.position - doorPos).sqrMagnitude;
                        if (distSqrd <= radiusSquared)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void OnDestroy()
        {
            // Pending closes are dropped and never run once the service object is destroyed.
            StopAllCoroutines();
            _activeCoroutines.Clear();
        }
    }
}
