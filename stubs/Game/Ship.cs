// Stand-in for the game's Ship (not the real game code). Every physics step (FixedUpdate -> CustomFixedUpdate) the
// owner's hull floats at her float line over the water level (buoyancy with damping; ashore the engine keeps her
// hull above the ground), rights herself from a moderate roll (rolled past her beam ends she floats keel up),
// feels a water drag that is light ahead and heavy abeam, turns with her rudder while she has way on, and is
// pushed by the vanilla sail (m_sailForceFactor x sail setting x wind factor) or oars (m_backwardForce for
// Slow/Back); the engine's integration then moves her Rigidbody. After each step StubActors calls her trigger
// methods as characters enter and leave her trigger boxes (every trigger BoxCollider under her but the float
// collider).
using System.Collections.Generic;
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public ZNetView m_nview;
    public Rigidbody m_body;
    public BoxCollider m_floatCollider;
    public ShipControlls m_shipControlls;
    public GameObject m_mastObject;
    public Transform m_sailUnfurledPosition, m_sailFurledPosition, m_sailMidfurledPosition, m_sailBottomTransform;
    public float m_waterLevelOffset;          // her root sits this far above the water when she floats at rest
    public float m_disableLevel = -0.5f;      // deeper than this below her float line she counts as sunk
    public float m_draft = 0.6f;              // keel depth below her float line
    public float m_sailForceFactor = 3f;      // vanilla sail: m/s^2 at full sail in a following wind
    public float m_sailForceOffset = 1f;      // vanilla sail: how high above her root the sail pushes
    public float m_backwardForce = 0.5f;      // oars: m/s^2 for Slow and Back
    public float m_rudderSpeed = 1.5f;        // rudder travel per second
    public float m_stearForce = 0.5f;         // turn rate (rad/s) at full rudder with way on
    public float m_forwardDrag = 0.1f, m_forwardDrag2 = 0.005f, m_sideDrag = 2f;
    public float m_buoyancyDamping = 5f, m_rightingForce = 6f, m_rightingDamping = 3f;
    public Vector3 m_sailForce;
    public List<Player> m_players = new List<Player>();

    private Speed m_speed = Speed.Stop;
    private float m_rudder;
    private float m_rudderInput;
    private bool m_forwardPressed, m_backwardPressed;
    private float m_lastDepth;
    private WaterVolume m_previousCenter;

    private static readonly List<Ship> s_ships = new List<Ship>();
    private static readonly List<Ship> s_currentShips = new List<Ship>();

    public static Ship GetLocalShip() => s_currentShips.Count > 0 ? s_currentShips[s_currentShips.Count - 1] : null;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_body != null) m_body.useGravity = false;   // gravity and buoyancy are her own step's work
        if (m_shipControlls == null) m_shipControlls = GetComponentInChildren<ShipControlls>(true);
        if (GetComponent<ZSyncTransform>() == null) gameObject.AddComponent<ZSyncTransform>();
        s_ships.Add(this);
        StubActors.Hook();
    }

    // Once her hierarchy is complete, her boarding volumes are gathered.
    private void Start()
    {
        m_volumes.Clear();
        foreach (var box in GetComponentsInChildren<BoxCollider>(true))
            if (box.isTrigger && box != m_floatCollider) m_volumes.Add(box);
    }

    private void OnDestroy()
    {
        s_ships.Remove(this);
        s_currentShips.Remove(this);
        foreach (var kv in m_inside)
            if (kv.Key != null) kv.Key.InNumShipVolumes = Mathf.Max(0, kv.Key.InNumShipVolumes - kv.Value.Count);
        m_inside.Clear();
        m_players.Clear();
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public Speed GetSpeedSetting() => m_speed;
    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public bool HasPlayerOnboard() => m_players.Count > 0;

    // The wind's direction relative to her heading: 0 from dead astern, +-180 on the bow, positive from port
    // (blowing toward her starboard side).
    public float GetWindAngle()
    {
        Vector3 local = transform.InverseTransformDirection(StubWindDir());
        return Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
    }

    // How much of the wind her sail can use: all of it from astern, 0.7 abeam, none from 135 degrees on.
    public float GetWindAngleFactor()
    {
        float a = Mathf.Abs(GetWindAngle());
        return a <= 90f ? Mathf.Lerp(1f, 0.7f, a / 90f) : Mathf.Lerp(0.7f, 0f, (a - 90f) / 45f);
    }

    static Vector3 StubWindDir() => EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
    static float StubWindIntensity() => EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 1f;

    // Steering input from the helmsman: x is the rudder, a z press steps the sail up or down.
    public void ApplyControlls(Vector3 dir)
    {
        bool forward = dir.z > 0.5f, backward = dir.z < -0.5f;
        if (forward && !m_forwardPressed) Forward();
        if (backward && !m_backwardPressed) Backward();
        m_forwardPressed = forward;
        m_backwardPressed = backward;
        m_rudderInput = Mathf.Clamp(dir.x, -1f, 1f);
    }

    public void Forward() => m_speed = m_speed == Speed.Back ? Speed.Stop : m_speed == Speed.Stop ? Speed.Slow : m_speed == Speed.Slow ? Speed.Half : Speed.Full;
    public void Backward() => m_speed = m_speed == Speed.Full ? Speed.Half : m_speed == Speed.Half ? Speed.Slow : m_speed == Speed.Slow ? Speed.Stop : Speed.Back;

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || m_body == null) return;
        float dt = fixedDeltaTime;
        Transform t = transform;
        Vector3 pos = t.position;
        float water = Floating.GetWaterLevel(pos, ref m_previousCenter);
        m_lastDepth = water + m_waterLevelOffset - pos.y;
        if (!m_nview.IsOwner()) return;

        m_rudder = Mathf.MoveTowards(m_rudder, m_rudderInput, m_rudderSpeed * dt);
        Vector3 v = m_body.linearVelocity, w = m_body.angularVelocity;

        // Buoyancy: 0 with the keel just touching, 1 (afloat at rest) at the float line.
        float immersion = Mathf.Clamp((m_lastDepth + m_draft) / m_draft, 0f, 3f);
        v.y += (-9.81f + 9.81f * immersion - (immersion > 0f ? m_buoyancyDamping * v.y : 0f)) * dt;

        if (immersion > 0f)
        {
            // Water drag: light along her keel, heavy across it.
            Vector3 local = Quaternion.Inverse(t.rotation) * new Vector3(v.x, 0f, v.z);
            float ahead = (m_forwardDrag + m_forwardDrag2 * Mathf.Abs(local.z)) * dt;
            local.z -= local.z * Mathf.Min(1f, ahead);
            local.x -= local.x * Mathf.Min(1f, m_sideDrag * dt);
            Vector3 flat = t.rotation * local;
            v.x = flat.x; v.z = flat.z;

            // Vanilla sail and oars.
            float sail = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
            m_sailForce = t.forward * (m_sailForceFactor * sail * GetWindAngleFactor() * StubWindIntensity());
            float oars = m_speed == Speed.Slow ? m_backwardForce : m_speed == Speed.Back ? -m_backwardForce : 0f;
            v += (m_sailForce + t.forward * oars) * dt;
            // A sail pushing above her root dips her bow a little.
            w += t.right * (m_sailForce.magnitude * m_sailForceOffset * 0.02f * dt);
        }
        else m_sailForce = Vector3.zero;

        // Righting toward upright, or keel up once past her beam ends; the rudder turns her when she has way on.
        Vector3 up = t.up;
        Vector3 target = up.y >= 0f ? Vector3.up : Vector3.down;
        Vector3 tilt = w - Vector3.up * Vector3.Dot(w, Vector3.up);
        w += (Vector3.Cross(up, target) * m_rightingForce - tilt * m_rightingDamping) * dt;
        if (up.y > 0f && immersion > 0f)
        {
            float way = Vector3.Dot(v, t.forward);
            float yawRate = m_rudder * m_stearForce * Mathf.Clamp(way / 3f, -1f, 1f);
            float yaw = Vector3.Dot(w, Vector3.up);
            w += Vector3.up * ((yawRate - yaw) * Mathf.Min(1f, 3f * dt));
        }
        m_body.linearVelocity = v;
        m_body.angularVelocity = w;
    }

    private void OnTriggerEnter(Collider collider)
    {
        Character character = collider.GetComponent<Character>();
        if (character == null) return;
        character.InNumShipVolumes++;
        if (character is Player player)
        {
            if (!m_players.Contains(player)) m_players.Add(player);
            if (player == Player.m_localPlayer && !s_currentShips.Contains(this)) s_currentShips.Add(this);
        }
    }

    private void OnTriggerExit(Collider collider)
    {
        Character character = collider.GetComponent<Character>();
        if (character == null) return;
        character.InNumShipVolumes = Mathf.Max(0, character.InNumShipVolumes - 1);
        if (character is Player player)
        {
            m_players.Remove(player);
            if (player == Player.m_localPlayer) s_currentShips.Remove(this);
        }
    }

    // ---- Trigger volumes, checked after each physics step (StubActors) ----
    private readonly List<BoxCollider> m_volumes = new List<BoxCollider>();
    private readonly Dictionary<Character, HashSet<BoxCollider>> m_inside = new Dictionary<Character, HashSet<BoxCollider>>();

    internal static void StubCheckTriggersAll()
    {
        foreach (var ship in s_ships.ToArray())
            if (ship != null && ship.isActiveAndEnabled) ship.StubCheckTriggers();
    }

    void StubCheckTriggers()
    {
        foreach (var gone in new List<Character>(m_inside.Keys))
            if (gone == null) m_inside.Remove(gone);
        foreach (var c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || !c.isActiveAndEnabled) continue;
            Collider col = c.GetComponent<Collider>();
            if (col == null) continue;
            Vector3 p = c.transform.position + Vector3.up * 0.5f;
            if (!m_inside.TryGetValue(c, out var inside)) inside = new HashSet<BoxCollider>();
            foreach (var box in m_volumes)
            {
                bool now = box != null && box.enabled && box.gameObject.activeInHierarchy && Contains(box, p);
                if (now == inside.Contains(box)) continue;
                if (now) { inside.Add(box); OnTriggerEnter(col); }
                else { inside.Remove(box); OnTriggerExit(col); }
            }
            if (inside.Count > 0) m_inside[c] = inside; else m_inside.Remove(c);
        }
    }

    static bool Contains(BoxCollider box, Vector3 world)
    {
        Vector3 l = box.transform.InverseTransformPoint(world) - box.center;
        Vector3 h = box.size * 0.5f;
        return Mathf.Abs(l.x) <= h.x && Mathf.Abs(l.y) <= h.y && Mathf.Abs(l.z) <= h.z;
    }
}
