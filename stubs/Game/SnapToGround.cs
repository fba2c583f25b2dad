// Stand-in for the game's SnapToGround (not the real game code): puts its object on the ground (ZoneSystem's
// ground height at its position, plus m_offset) once it starts.
using UnityEngine;

public partial class SnapToGround : MonoBehaviour
{
    public float m_offset;
    private void Start() => Snap();

    public void Snap()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        if (ZoneSystem.instance.GetGroundHeight(p, out float height)) transform.position = new Vector3(p.x, height + m_offset, p.z);
    }
}
