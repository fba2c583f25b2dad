// Stand-in for the game's StoreGui (not the real game code): the trader's store window, open while m_open is set.
using UnityEngine;

public partial class StoreGui : MonoBehaviour
{
    static StoreGui m_instance;
    public static StoreGui instance => m_instance;

    public bool m_open;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_open;
}
