// Stand-in for the game's Chair (not the real game code): a seat, only its attach point.
using UnityEngine;

public partial class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
}
