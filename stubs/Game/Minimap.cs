// Stand-in for the game's Minimap (not the real game code): the map, whose large view is open while m_open is set.
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    static Minimap m_instance;
    public static Minimap instance => m_instance;

    public bool m_open;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsOpen() => m_instance != null && m_instance.m_open;
}
