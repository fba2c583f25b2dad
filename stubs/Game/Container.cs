// Stand-in for the game's Container (not the real game code): a chest or ship's hold with a width x height
// inventory made in Awake. Using it checks access and opens it (in use, and the local player's InventoryGui
// shows) until its user walks away, presses Escape, dies or is gone.
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public float m_openRange = 4f;
    public ZNetView m_nview;
    private Inventory m_inventory;
    private Player m_openedBy;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_openedBy != null;

    // Nobody is kept out of a plain container.
    public bool CheckAccess(long playerID) => true;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "You cannot open this");
            return true;
        }
        if (IsInUse() && m_openedBy != player)
        {
            character.Message(MessageHud.MessageType.Center, "In use");
            return true;
        }
        m_openedBy = player;
        if (player == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(this);
        Debug.Log($"[Container] {player.GetPlayerName()} opened {Localization.instance.Localize(m_name)} ({m_inventory.GetWidth()}x{m_inventory.GetHeight()}).");
        return true;
    }

    private void Update()
    {
        if (m_openedBy == null) return;
        if (m_openedBy.IsDead() || Vector3.Distance(m_openedBy.transform.position, transform.position) > m_openRange
            || (m_openedBy == Player.m_localPlayer && Input.GetKeyDown(KeyCode.Escape)))
        {
            if (m_openedBy == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Hide();
            m_openedBy = null;
        }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}
