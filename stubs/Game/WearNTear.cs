// Stand-in for the game's WearNTear and HitData (not the real game code): a building piece's or hull's health,
// kept in its ZDO ("health", full = m_health). Damage takes it from the owner's copy; at 0 the piece is
// destroyed (Destroy -> ZNetScene.Destroy). RPC_Repair brings it back to full, RPC_HealthChanged is the
// health others announce.
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public ZNetView m_nview;
    private float m_lastAnnouncedHealth = -1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Repair", RPC_Repair);
        m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth() - Mathf.Max(0f, hit.GetTotalDamage());
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f) Destroy(hit, false);
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    private void RPC_Repair(long sender)
    {
        if (m_nview.IsOwner()) Repair();
    }

    private void RPC_HealthChanged(long sender, float health) => m_lastAnnouncedHealth = health;

    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Debug.Log($"[WearNTear] {name} destroyed.");
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}
