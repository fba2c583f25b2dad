// Stand-in for the game's InventoryGui (not the real game code): the inventory window, open while m_open is set.
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public bool m_open;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_open;
}
