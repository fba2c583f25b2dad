// Stand-in for the game's InventoryGui (not the real game code): the inventory window, open while m_open is set.
// With a container open (Show) it draws the pack and the container, and a click on a stack moves the whole stack
// to the other side when it fits there ("Store ..." from the pack, "Take ..." from the container, "Take all").
using System.Linq;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public bool m_open;
    public Container m_currentContainer;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_open;

    public void Show(Container container) { m_open = true; m_currentContainer = container; }
    public void Hide() { m_open = false; m_currentContainer = null; }

    void OnGUI()
    {
        Player player = Player.m_localPlayer;
        if (!m_open || player == null) return;
        Inventory pack = player.GetInventory();
        Inventory other = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        System.Action move = null;
        GUILayout.Label($"Pack ({pack.GetWidth()}x{pack.GetHeight()}, {pack.GetTotalWeight():0.#} kg)");
        foreach (ItemDrop.ItemData item in pack.GetAllItems())
            if (other == null) GUILayout.Label(Words(item));
            else if (GUILayout.Button("Store " + Words(item))) move = () => Move(item, pack, other);
        if (other != null)
        {
            GUILayout.Label($"{Localization.instance.Localize(m_currentContainer.m_name)} ({other.GetWidth()}x{other.GetHeight()}, {other.GetTotalWeight():0.#} kg)");
            if (GUILayout.Button("Take all")) move = () => { foreach (ItemDrop.ItemData item in other.GetAllItems().ToList()) Move(item, other, pack); };
            foreach (ItemDrop.ItemData item in other.GetAllItems())
                if (GUILayout.Button("Take " + Words(item))) move = () => Move(item, other, pack);
        }
        // The click takes effect after the window is drawn, as the game's does.
        move?.Invoke();
    }

    static string Words(ItemDrop.ItemData item) => $"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}";

    static void Move(ItemDrop.ItemData item, Inventory from, Inventory to)
    {
        if (!to.CanAddItem(item)) return;
        from.RemoveItem(item);
        to.AddItem(item);
    }
}
