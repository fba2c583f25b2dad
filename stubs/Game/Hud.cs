// Stand-in for the game's Hud (not the real game code): of the HUD, the ship panel with its wind dial. Every frame
// with a local player, UpdateShipHud shows the panel while the player steers a ship and turns the dial to the
// ship's wind angle.
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    static Hud m_instance;
    public static Hud instance => m_instance;

    public GameObject m_shipHudRoot;
    public RectTransform m_shipWindIconRoot;
    public Image m_shipWindIcon;

    void Awake()
    {
        m_instance = this;
        m_shipHudRoot = new GameObject("ShipHud", typeof(RectTransform));
        m_shipHudRoot.transform.SetParent(transform, false);
        var windRoot = new GameObject("WindIconRoot", typeof(RectTransform));
        windRoot.transform.SetParent(m_shipHudRoot.transform, false);
        m_shipWindIconRoot = windRoot.GetComponent<RectTransform>();
        var icon = new GameObject("WindIcon", typeof(RectTransform));
        icon.transform.SetParent(windRoot.transform, false);
        m_shipWindIcon = icon.AddComponent<Image>();
        m_shipHudRoot.SetActive(false);
    }

    void OnDestroy() { if (m_instance == this) m_instance = null; }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateShipHud(player, Time.deltaTime);
    }

    public void UpdateShipHud(Player player, float dt)
    {
        Ship ship = player.GetControlledShip();
        if (ship == null)
        {
            m_shipHudRoot.SetActive(false);
            return;
        }
        m_shipHudRoot.SetActive(true);
        m_shipWindIconRoot.localRotation = Quaternion.Euler(0f, 0f, ship.GetWindAngle());
    }
}
