// Stand-in for the game's Menu (not the real game code): the pause menu, open while m_open is set.
using UnityEngine;

public partial class Menu : MonoBehaviour
{
    static Menu m_instance;
    public static Menu instance => m_instance;

    public bool m_open;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_open;
}
