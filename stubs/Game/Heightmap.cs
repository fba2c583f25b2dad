// Stand-in for the game's Heightmap (not the real game code): the ground of one loaded zone, sampled from the
// terrain function (StubEngine.TerrainHeight) every metre. A new heightmap is queued for its first build and is
// built on its next Update; Regenerate builds now.
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;

    [System.NonSerialized] float[] m_heights;
    [System.NonSerialized] bool m_dirty;

    void Awake()
    {
        m_dirty = true;
        s_heightmaps.Add(this);
    }

    void OnDestroy() => s_heightmaps.Remove(this);

    void Update()
    {
        if (m_dirty) Regenerate();
    }

    public bool HaveQueuedRebuild() => m_dirty;

    public void Regenerate()
    {
        m_dirty = false;
        var terrain = StubEngine.TerrainHeight;
        if (terrain == null) { m_heights = null; return; }
        int n = m_width + 1;
        var heights = new float[n * n];
        Vector3 corner = Corner();
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                heights[z * n + x] = terrain(corner.x + x * m_scale, corner.z + z * m_scale);
        m_heights = heights;
    }

    Vector3 Corner() => transform.position - new Vector3(m_width * m_scale * 0.5f, 0f, m_width * m_scale * 0.5f);

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    // The built ground's height under a point (between the samples, on the plane through them); false when the
    // point is not on this heightmap or it has not been built.
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null || !IsPointInside(worldPos)) return false;
        Vector3 local = (worldPos - Corner()) / m_scale;
        int n = m_width + 1;
        int x0 = Mathf.Clamp(Mathf.FloorToInt(local.x), 0, m_width - 1), z0 = Mathf.Clamp(Mathf.FloorToInt(local.z), 0, m_width - 1);
        float fx = Mathf.Clamp01(local.x - x0), fz = Mathf.Clamp01(local.z - z0);
        float a = Mathf.Lerp(m_heights[z0 * n + x0], m_heights[z0 * n + x0 + 1], fx);
        float b = Mathf.Lerp(m_heights[(z0 + 1) * n + x0], m_heights[(z0 + 1) * n + x0 + 1], fx);
        height = Mathf.Lerp(a, b, fz);
        return true;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (hm != null && hm.IsPointInside(point)) return hm;
        return null;
    }
}
