// Stand-in for the game's Player (not the real game code): the local player and the player list, id and name,
// hover target, messages, and the helm: StartDoodadControl attaches the player to the helm's attach point and
// passes steering input (W/S presses, A/D held, or the host's /sail and steer) to the controller each physics step.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    private IDoodadController m_doodadController;
    private bool m_attachedToShip;
    private float m_spawnedAt = -1f;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        StopDoodadControl();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public override bool IsPlayer() => true;
    public override string GetHoverName() => m_playerName;

    // The local player; one who has no id yet takes the stand-in's profile id and name.
    public static long StubProfileID = 1001L;
    public static string StubProfileName = "Viking";
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (m_playerID == 0L) SetPlayerID(StubProfileID, StubProfileName);
    }
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void OnSpawned(bool spawnValkyrie = false) => m_spawnedAt = Time.time;

    public bool InCutscene() => false;
    public bool IsTeleporting() => false;

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon, false, true);
    }

    // ---- The helm ----
    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
        var controls = shipControl as ShipControlls;
        Ship ship = controls != null ? controls.m_ship : null;
        m_attachedToShip = ship != null;
        if (controls != null && controls.m_attachPoint != null)
            AttachStart(controls.m_attachPoint, ship != null ? ship.m_body : null);
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        if (controller == null) return;
        m_doodadController = null;
        AttachStop();
        m_attachedToShip = false;
        if (controller.IsValid()) controller.OnUseStop(this);
    }

    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;

    public Ship GetControlledShip()
    {
        var controls = m_doodadController as ShipControlls;
        return controls != null && controls.IsValid() ? controls.m_ship : null;
    }

    protected override void StubMovedElsewhere()
    {
        StopDoodadControl();
        base.StubMovedElsewhere();
    }

    // Steering input as the player gives it: W/S press the sail up or down, A/D hold the rudder;
    // the host's StubSteer holds a rudder and StubSail queues presses the same way.
    private float m_stubRudder;
    private readonly Queue<float> m_stubPresses = new Queue<float>();
    private bool m_stubPressGap;

    public void StubSteer(float rudder) => m_stubRudder = Mathf.Clamp(rudder, -1f, 1f);
    public bool StubSail(Ship.Speed target)
    {
        Ship ship = GetControlledShip();
        if (ship == null) return false;
        int from = StubRank(ship.GetSpeedSetting()), to = StubRank(target);
        m_stubPresses.Clear();
        for (int i = from; i != to; i += to > from ? 1 : -1) m_stubPresses.Enqueue(to > from ? 1f : -1f);
        return true;
    }
    static int StubRank(Ship.Speed s) => s == Ship.Speed.Back ? 0 : s == Ship.Speed.Stop ? 1 : s == Ship.Speed.Slow ? 2 : s == Ship.Speed.Half ? 3 : 4;

    private void Update()
    {
        if (m_doodadController == null) return;
        if (!m_doodadController.IsValid() || IsDead() || (this == m_localPlayer && Input.GetKeyDown(KeyCode.Space)))
            StopDoodadControl();
    }

    private void FixedUpdate()
    {
        if (m_doodadController == null || !m_doodadController.IsValid()) return;
        float x = m_stubRudder, z = 0f;
        if (this == m_localPlayer)
        {
            if (Input.GetKey(KeyCode.A)) x = -1f;
            if (Input.GetKey(KeyCode.D)) x = 1f;
            if (Input.GetKey(KeyCode.W)) z = 1f;
            if (Input.GetKey(KeyCode.S)) z = -1f;
        }
        // A queued press is held for one step and released for the next, so each counts once.
        if (z == 0f && m_stubPresses.Count > 0)
        {
            if (m_stubPressGap) m_stubPressGap = false;
            else { z = m_stubPresses.Dequeue(); m_stubPressGap = true; }
        }
        m_doodadController.ApplyControlls(new Vector3(x, 0f, z), transform.forward, false, false, false);
    }
}
