// Stand-in for the game's Character and Humanoid (not the real game code): health and tamed state kept in the ZDO,
// the ship-volume counter, and a plain body moved by the stand-in itself after each physics step: a character
// stands on the ground or deck below it (carried along when that deck moves), falls, swims at the water level,
// walks where its AI points it, jumps, or sits at an attach point.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_jumpForce = 6f;
    public float m_swimDepth = 1.3f;
    public bool m_tamed;
    public int InNumShipVolumes;

    public ZNetView m_nview;
    public Rigidbody m_body;
    protected Collider m_collider;
    private Rigidbody m_lastGroundBody;
    private Rigidbody m_lastAttachBody;
    private Collider m_lastGroundCollider;
    protected bool m_onGround, m_swimming, m_inWater, m_attached;
    protected Transform m_attachPoint;
    protected Vector3 m_moveDir;
    protected bool m_run;
    private float m_vertVel;

    private static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        // The stand-in moves characters itself, so their body only follows.
        if (m_body != null) { m_body.isKinematic = true; m_body.useGravity = false; }
        m_collider = GetComponent<Collider>();
        if (m_collider == null)
        {
            var capsule = gameObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f; capsule.height = 1.8f; capsule.center = new Vector3(0f, 0.9f, 0f);
            m_collider = capsule;
        }
        if (gameObject.layer == 0) gameObject.layer = LayerMask.NameToLayer(IsPlayer() ? "player" : "character");
        if (GetComponent<ZSyncTransform>() == null) gameObject.AddComponent<ZSyncTransform>();
        s_characters.Add(this);
        StubActors.Hook();
        m_stubLastPos = transform.position;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual bool IsPlayer() => false;
    public virtual string GetHoverName() => m_name;
    public float GetRadius() => m_collider is CapsuleCollider c ? c.radius : 0.5f;
    public float GetHeight() => m_collider is CapsuleCollider c ? c.height : 1.8f;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, m_health));
    }
    public bool IsDead() => GetHealth() <= 0f;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public bool IsOnGround() => m_onGround;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public bool IsSwimming() => m_swimming;
    public bool InWater() => m_inWater;

    // The ship under the character's feet, or the one it sits on at an attach point.
    public Ship GetStandingOnShip()
    {
        if (m_attached) return m_lastAttachBody != null ? m_lastAttachBody.GetComponent<Ship>() : null;
        return m_onGround && m_lastGroundCollider != null ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;
    }

    public void Jump(bool force = false)
    {
        if (!force && (!m_onGround || m_attached)) return;
        m_vertVel = m_jumpForce;
        m_onGround = false;
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;

    public void AttachStart(Transform attachPoint, Rigidbody body)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_lastAttachBody = body;
        m_moveDir = Vector3.zero;
    }

    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
        m_lastAttachBody = null;
    }

    // ---- The stand-in's body step, run after each physics step (StubActors) ----
    const float StepHeight = 1f;
    static int s_groundMask;
    static readonly RaycastHit[] s_hits = new RaycastHit[32];
    Vector3 m_stubLastPos, m_groundPrevPos;
    Quaternion m_groundPrevRot = Quaternion.identity;
    bool m_stubStepped;

    internal static void StubStepAll(float dt)
    {
        foreach (var c in s_characters.ToArray())
            if (c != null && c.isActiveAndEnabled) c.StubStep(dt);
    }

    // Someone else (the host's /goto, a teleport, a mod moving the creature) put the character elsewhere.
    protected virtual void StubMovedElsewhere()
    {
        m_lastGroundBody = null;
        m_vertVel = 0f;
    }

    void StubStep(float dt)
    {
        Transform t = transform;
        Vector3 pos = t.position;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { m_stubLastPos = pos; return; }
        if (m_stubStepped && (pos - m_stubLastPos).sqrMagnitude > 1e-6f) StubMovedElsewhere();
        m_stubStepped = true;

        if (m_attached && m_attachPoint == null) AttachStop();
        if (m_attached)
        {
            t.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
            m_onGround = m_swimming = m_inWater = false;
            StubFinish();
            return;
        }

        // Carried along by the deck (or any body) it stands on.
        if (m_onGround && m_lastGroundBody != null)
        {
            Transform b = m_lastGroundBody.transform;
            Vector3 local = Quaternion.Inverse(m_groundPrevRot) * (pos - m_groundPrevPos);
            pos = b.position + b.rotation * local;
            Vector3 fwd = b.rotation * Quaternion.Inverse(m_groundPrevRot) * t.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude > 0.01f) t.rotation = Quaternion.LookRotation(fwd);
        }

        Vector3 move = m_moveDir; move.y = 0f;
        if (move.sqrMagnitude > 0.0001f)
        {
            pos += move.normalized * Mathf.Min(1f, m_moveDir.magnitude) * (m_run ? m_runSpeed : m_walkSpeed) * dt;
            t.rotation = Quaternion.LookRotation(move.normalized);
        }

        float water = Floating.GetLiquidLevel(pos);
        float swimLevel = water - m_swimDepth;
        bool ground = FindGround(pos, out float groundY, out Collider groundCol);
        if (ground && groundY > pos.y + StepHeight) ground = false;
        if (StubEngine.TerrainHeight != null)
        {
            float th = StubEngine.TerrainHeight(pos.x, pos.z);
            if (!ground || th > groundY) { if (th >= pos.y - 0.3f) { ground = true; groundY = th; groundCol = StubEngine.TerrainCollider; } }
        }
        bool standable = ground && groundY >= swimLevel;
        m_swimming = false;
        if (standable && m_vertVel <= 0f && groundY >= pos.y - 0.3f) Land(ref pos, groundY, groundCol);
        else
        {
            m_vertVel -= 9.81f * dt;
            pos.y += m_vertVel * dt;
            if (standable && pos.y <= groundY) Land(ref pos, groundY, groundCol);
            else
            {
                m_onGround = false;
                m_lastGroundBody = null;
                if (pos.y <= swimLevel) { pos.y = swimLevel; m_vertVel = 0f; m_swimming = true; }
            }
        }
        m_inWater = pos.y < water;
        t.position = pos;
        StubFinish();
    }

    void Land(ref Vector3 pos, float groundY, Collider col)
    {
        pos.y = groundY;
        m_vertVel = 0f;
        m_onGround = true;
        m_lastGroundCollider = col;
        m_lastGroundBody = col != null ? col.attachedRigidbody : null;
    }

    void StubFinish()
    {
        if (m_body != null) { m_body.position = transform.position; m_body.rotation = transform.rotation; }
        m_stubLastPos = transform.position;
        if (m_lastGroundBody != null) { m_groundPrevPos = m_lastGroundBody.transform.position; m_groundPrevRot = m_lastGroundBody.transform.rotation; }
    }

    // The nearest solid surface straight below (from a step's height above the feet), not the character itself.
    bool FindGround(Vector3 pos, out float y, out Collider col)
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        y = 0f; col = null;
        int n = Physics.RaycastNonAlloc(pos + Vector3.up * StepHeight, Vector3.down, s_hits, 1000f, s_groundMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var hit = s_hits[i];
            if (hit.collider == null || hit.distance >= best || hit.collider.GetComponentInParent<Character>() != null) continue;
            best = hit.distance; y = hit.point.y; col = hit.collider;
        }
        return col != null;
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory;

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
        return m_inventory;
    }
}
