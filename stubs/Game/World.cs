// Stand-in for the game's world services (global namespace): Game (session start/end, player spawn),
// the camera, spawners, raid events, roof cover, water, global keys, biomes and weather. Plain
// bodies, not the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The running world: its profile, the food clock and spawning the local player.</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_foodRate = 1f;
    public static PlayerProfile s_profile;
    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;

    /// <summary>The profile the next world is played with (the character chosen at the main menu).</summary>
    public static void SetProfile(PlayerProfile profile)
    {
        s_profile = profile;
        if (!SaveSystem.s_profiles.Contains(profile)) SaveSystem.s_profiles.Add(profile);
    }

    private void Awake()
    {
        instance = this;
        m_playerProfile = s_profile;
    }

    private void Start() => Debug.Log("Game started in world '" + (ZNet.instance != null ? ZNet.instance.GetWorldName() : "") + "'");

    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Creates the local player from the player prefab (the scene's "Player" when none is set).</summary>
    public Player SpawnPlayer(Vector3 spawnPoint, bool spawnValkyrie = false)
    {
        var prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance?.GetPrefab("Player");
        var player = Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        if (m_playerProfile != null) player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        player.OnSpawned(spawnValkyrie);
        return player;
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    private void Awake() { instance = this; m_camera = GetComponent<Camera>(); }
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>A zone's creature spawning: each spawn entry, when its interval has passed, picks a point within
/// its radius of this object and spawns there if the point is good.</summary>
public partial class SpawnSystem : MonoBehaviour
{
    public partial class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public float m_spawnInterval = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMax = 30f;
        public float m_lastSpawnTime = -1000f;
    }
    public List<SpawnData> m_spawners = new List<SpawnData>();
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        foreach (var spawn in m_spawners)
        {
            if (!spawn.m_enabled || spawn.m_prefab == null || Time.time - spawn.m_lastSpawnTime < spawn.m_spawnInterval) continue;
            spawn.m_lastSpawnTime = Time.time;
            var c = Random.insideUnitCircle * spawn.m_spawnRadiusMax;
            var point = transform.position + new Vector3(c.x, 0f, c.y);
            if (IsSpawnPointGood(spawn, ref point)) Spawn(spawn, point, false);
        }
    }

    /// <summary>A point is good when no player is closer than the spawn distance.</summary>
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        var p = spawnPoint;
        return !Player.GetAllPlayers().Any(pl => Vector3.Distance(pl.transform.position, p) < spawn.m_spawnDistance);
    }

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) =>
        Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
}

/// <summary>A spawner such as a nest: every interval it spawns one of its prefabs near itself.</summary>
public partial class SpawnArea : MonoBehaviour
{
    public partial class SpawnData { public GameObject m_prefab; public float m_weight = 1f; }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnRadius = 2f;
    public float m_spawnIntervalSec = 30f;
    public float m_spawnTimer;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        SpawnOne();
    }

    public bool SpawnOne()
    {
        var choices = m_prefabs.Where(p => p.m_prefab != null).ToList();
        if (choices.Count == 0) return false;
        var prefab = choices[Random.Range(0, choices.Count)].m_prefab;
        if (!FindSpawnPoint(prefab, out var point)) return false;
        Instantiate(prefab, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        return true;
    }

    public bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        var c = Random.insideUnitCircle * m_spawnRadius;
        point = transform.position + new Vector3(c.x, 0f, c.y);
        return true;
    }
}

/// <summary>Spawns its creature when it has none alive, again after the respawn time.</summary>
public partial class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public float m_nextSpawnTime;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || Time.time < m_nextSpawnTime) return;
        if (ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)) != null) return;
        m_nextSpawnTime = Time.time + m_respawnTimeMinuts * 60f;
        Spawn();
    }

    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        var view = Instantiate(m_creaturePrefab, transform.position, transform.rotation).GetComponent<ZNetView>();
        if (view != null && view.IsValid()) m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
        return view;
    }
}

public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_nearBaseOnly = true;
    public Vector3 m_pos;
    public float m_time;
    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

/// <summary>Raids: on the server, now and then one enabled event starts at a valid point near a player
/// (for base-only events, a player at a base).</summary>
public partial class RandEventSystem : MonoBehaviour
{
    public partial class PlayerEventData { public Vector3 position; public int baseValue; }
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 25f;
    public float m_eventTimer;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        m_eventTimer += Time.deltaTime;
        if (m_eventTimer < m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (Random.Range(0f, 100f) <= m_eventChance) StartRandomEvent();
    }

    public void StartRandomEvent()
    {
        var players = GetPlayerEventData();
        foreach (var ev in m_events.Where(e => e.m_enabled).OrderBy(_ => Random.value))
        {
            var points = GetValidEventPoints(ev, players);
            if (points.Count == 0) continue;
            SetRandomEvent(ev, points[Random.Range(0, points.Count)]);
            return;
        }
    }

    /// <summary>Each player's position and base value (the player-built pieces within 40 m).</summary>
    public List<PlayerEventData> GetPlayerEventData() => Player.GetAllPlayers().Select(p => new PlayerEventData
    {
        position = p.transform.position,
        baseValue = Piece.s_allPieces.Count(pc => pc && pc.IsPlacedByPlayer() && Vector3.Distance(pc.transform.position, p.transform.position) < 40f),
    }).ToList();

    public bool CheckBase(RandomEvent ev, PlayerEventData player) => !ev.m_nearBaseOnly || player.baseValue >= 3;

    public List<Vector3> GetValidEventPoints(RandomEvent ev, List<PlayerEventData> players) =>
        players.Where(p => CheckBase(ev, p)).Select(p => p.position).ToList();

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev?.Clone();
        if (m_randomEvent == null) return;
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
    }
}

public partial class Cover
{
    /// <summary>Under a roof: a built piece stands above the point (within 2 m sideways, up to 10 m up).</summary>
    public static bool IsUnderRoof(Vector3 startPos) => Piece.s_allPieces.Any(p => p && p.gameObject.activeInHierarchy
        && p.transform.position.y > startPos.y + 0.5f && p.transform.position.y - startPos.y < 10f && Utils.DistanceXZ(p.transform.position, startPos) < 2f);
}

/// <summary>A body of water whose surface is at its own height.</summary>
public partial class WaterVolume : MonoBehaviour
{
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y;
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}

/// <summary>A square of terrain (m_width wide, centred on the object) with its biome, lava or not.</summary>
public partial class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;
    public bool m_isLava;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h
        && Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);
    public static Biome FindBiome(Vector3 point) { var h = FindHeightmap(point); return h ? h.m_biome : Biome.None; }
    public static bool IsLava(Vector3 point) { var h = FindHeightmap(point); return h && h.m_isLava; }
}

public partial class EnvSetup { public string m_name = ""; public bool m_isWet; public bool m_isFreezing; }

/// <summary>The current weather.</summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsWet() => instance != null && instance.m_currentEnv.m_isWet;
    public static bool IsFreezing() => instance != null && instance.m_currentEnv.m_isFreezing;
}
