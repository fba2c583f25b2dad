// Stand-in for the game's ZDOMan (not the real game code): the table of this world's ZDOs by id, created with this
// session's id as owner, looked up by prefab (a few at a time) or by sector, destroyed; each frame the server takes
// over ownerless ZDOs (or ones whose owner has left) near its player, as the game does.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;

    const int IterativeStep = 256;   // ZDOs looked at per GetAllZDOsWithPrefabIterative call

    readonly long m_sessionID;
    uint m_nextUid = 1u;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDO> m_ordered = new List<ZDO>();
    bool m_orderDirty;

    public ZDOMan(long sessionID)
    {
        s_instance = this;
        m_sessionID = sessionID;
    }

    public static long GetSessionID() => s_instance != null ? s_instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(zdo.m_uid, zdo);
        m_orderDirty = true;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // Only the owner destroys a ZDO; its instance in the scene goes with it.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        m_orderDirty = true;
        zdo.Invalidate();
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    // Walks the world's ZDOs a step at a time; index carries the walk between calls. True when the walk is done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = Ordered();
        int end = Math.Min(all.Count, index + IterativeStep);
        for (; index < end; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }

    // The ZDOs in the sectors within dist.m_area of sector; those further out up to the distant area go to
    // distantSectorObjects when they are distant objects (into sectorObjects when that list is null).
    public void FindSectorObjects(Vector2i sector, SimulationDistance dist, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in Ordered())
        {
            Vector2i s = zdo.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d == 0 && !dist.m_includeCenter) continue;
            if (d <= dist.m_area) sectorObjects.Add(zdo);
            else if (d <= dist.m_area + dist.m_distantArea && zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }

    // Called by ZNet every frame.
    public void Update(float dt)
    {
        ZNet net = ZNet.instance;
        if (net == null || !net.IsServer() || net.IsDedicated()) return;
        Vector3 refPos = net.GetReferencePosition();
        foreach (ZDO zdo in Ordered())
        {
            long owner = zdo.GetOwner();
            if (owner == m_sessionID) continue;
            ZNetPeer peer = owner != 0L ? net.GetPeer(owner) : null;
            if (peer != null && ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos())) continue;
            if (ZNetScene.InActiveArea(zdo.GetPosition(), refPos)) zdo.SetOwner(m_sessionID);
        }
    }

    public void ShutDown()
    {
        if (s_instance == this) s_instance = null;
    }

    List<ZDO> Ordered()
    {
        if (m_orderDirty)
        {
            m_ordered.Clear();
            m_ordered.AddRange(m_objectsByID.Values);
            m_ordered.Sort((a, b) => a.m_uid.UserID != b.m_uid.UserID ? a.m_uid.UserID.CompareTo(b.m_uid.UserID) : a.m_uid.ID.CompareTo(b.m_uid.ID));
            m_orderDirty = false;
        }
        return m_ordered;
    }
}

// Stand-in for the game's SimulationDistance: how many sectors around a centre a search covers.
public partial struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeCenter;

    public SimulationDistance(int area, int distantArea, bool includeCenter)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeCenter = includeCenter;
    }
}
