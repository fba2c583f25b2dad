// Stand-in for the game's ZoneSystem (not the real game code): the world's 64 m zones. Each frame the zones within
// m_activeArea of the reference point (the local player) are loaded, each with its Heightmap, and zones further
// than one more zone away are unloaded. Ground height is read from a loaded zone's built heightmap; the sea is
// flat at m_waterLevel. The world's locations are listed with their position; this fixed world has its spawn
// location "StartTemple" at the origin.
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;

    [System.NonSerialized] readonly Dictionary<Vector2i, GameObject> m_zones = new Dictionary<Vector2i, GameObject>();
    [System.NonSerialized] public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    [System.NonSerialized] int m_blockRayMask;

    void Awake()
    {
        s_instance = this;
        m_blockRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        var terrain = StubEngine.TerrainHeight;
        RegisterLocation("StartTemple", new Vector3(0f, terrain != null ? terrain(0f, 0f) : m_waterLevel, 0f));
    }

    void OnDestroy()
    {
        foreach (GameObject zone in m_zones.Values) if (zone != null) Destroy(zone);
        m_zones.Clear();
        if (s_instance == this) s_instance = null;
    }

    void Update()
    {
        Vector3 refPos = ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        Vector2i centre = GetZone(refPos);
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                var id = new Vector2i(centre.x + dx, centre.y + dy);
                if (!m_zones.ContainsKey(id)) m_zones[id] = CreateZone(id);
            }
        var far = new List<Vector2i>();
        foreach (Vector2i id in m_zones.Keys)
            if (System.Math.Abs(id.x - centre.x) > m_activeArea + 1 || System.Math.Abs(id.y - centre.y) > m_activeArea + 1) far.Add(id);
        foreach (Vector2i id in far) { Destroy(m_zones[id]); m_zones.Remove(id); }
    }

    GameObject CreateZone(Vector2i id)
    {
        var go = new GameObject("Zone " + id.x + "," + id.y);
        go.transform.position = GetZonePos(id);
        go.AddComponent<Heightmap>();
        return go;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zoneID) => m_zones.ContainsKey(zoneID);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        Heightmap hm = IsZoneLoaded(p) ? Heightmap.FindHeightmap(p) : null;
        return hm != null && hm.GetWorldHeight(p, out height);
    }

    // Whether something solid (not the ground) stands at a point.
    public bool IsBlocked(Vector3 p)
    {
        p.y += 2000f;
        return Physics.Raycast(p, Vector3.down, 10000f, m_blockRayMask);
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance location in m_locationInstances.Values)
            if (location.m_location != null && location.m_location.m_prefabName == name)
            {
                pos = location.m_position;
                return true;
            }
        pos = Vector3.zero;
        return false;
    }

    // ---- stand-in only: puts a location of this fixed world in its zone ----
    public void RegisterLocation(string prefabName, Vector3 position)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance
        {
            m_location = new ZoneLocation { m_prefabName = prefabName },
            m_position = position,
            m_placed = true,
        };
    }
}

// Stand-in for the game's ZoneLocation: a kind of location (the prefab it places).
public partial class ZoneLocation
{
    public string m_prefabName;
}

// Stand-in for the game's LocationInstance: one location placed in the world.
public partial struct LocationInstance
{
    public ZoneLocation m_location;
    public Vector3 m_position;
    public bool m_placed;
}
