// Stand-in for the game's BaseAI, MonsterAI and AnimalAI (not the real game code): the owner runs UpdateAI every
// frame; a MonsterAI with a follow target walks after it with MoveTo (running when far behind, jumping up onto a
// ledge just ahead), an AnimalAI idles. MoveTo only points the Character; the Character moves itself.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    protected virtual bool UpdateAI(float dt) => true;

    // Heads for point; true once within dist of it (on the flat).
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        float rise = d.y;
        d.y = 0f;
        if (d.magnitude <= dist) { StopMoving(); return true; }
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(run);
        if (rise > 0.6f && d.magnitude < 3f && m_character.IsOnGround()) m_character.Jump();
        return false;
    }

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }
}

public partial class MonsterAI : BaseAI
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    protected override bool UpdateAI(float dt)
    {
        if (m_follow == null) { StopMoving(); return true; }
        float distance = Vector3.Distance(m_follow.transform.position, transform.position);
        MoveTo(dt, m_follow.transform.position, 3f, distance > 10f);
        return true;
    }
}

public partial class AnimalAI : BaseAI
{
    protected override bool UpdateAI(float dt)
    {
        StopMoving();
        return true;
    }
}
