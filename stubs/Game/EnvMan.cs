// Stand-in for the game's EnvMan (not the real game code): the weather, of which only the wind is kept: a
// direction on the water and an intensity from 0 to 1, steady until set.
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    static EnvMan s_instance;
    public static EnvMan instance => s_instance;

    [System.NonSerialized] Vector3 m_windDir = Vector3.forward;
    [System.NonSerialized] float m_windIntensity = 0.5f;

    void Awake() => s_instance = this;
    void OnDestroy() { if (s_instance == this) s_instance = null; }

    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;

    // ---- stand-in only: the wind a test or the host sets ----
    public void SetWind(Vector3 dir, float intensity)
    {
        dir.y = 0f;
        m_windDir = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
        m_windIntensity = Mathf.Clamp01(intensity);
    }
}
