using UnityEngine;

namespace Njord.Core
{
    /// <summary>
    /// Marks a ship as the Knarr. It carries no state; NjordKnarr adds it to the built prefab,
    /// and a ship is a Knarr exactly when it has one.
    /// </summary>
    public class NjordKnarrMark : MonoBehaviour
    {
    }
}
