// Stand-in for the game's ZSyncTransform (not the real game code): keeps an object's pose and its ZDO's in step:
// the owner writes its transform into the ZDO (after each physics step and each frame), any other machine's copy
// takes the ZDO's pose.
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_characterParentSync;

    [System.NonSerialized] ZNetView m_nview;
    [System.NonSerialized] Rigidbody m_body;

    static readonly List<ZSyncTransform> s_all = new List<ZSyncTransform>();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_all.Add(this);
    }

    void OnDestroy() => s_all.Remove(this);

    void LateUpdate() => SyncNow();

    // ---- stand-in only: the actors' physics step syncs every live object ----
    public static void StubSyncAll()
    {
        foreach (ZSyncTransform sync in s_all.ToArray()) if (sync != null && sync.isActiveAndEnabled) sync.SyncNow();
    }

    public void SyncNow()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        Transform t = transform;
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(t.position);
            if (m_syncRotation) zdo.SetRotation(t.rotation);
            return;
        }
        if (m_syncPosition) { t.position = zdo.GetPosition(); if (m_body != null) m_body.position = t.position; }
        if (m_syncRotation) { t.rotation = zdo.GetRotation(); if (m_body != null) m_body.rotation = t.rotation; }
    }
}
