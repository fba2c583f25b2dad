// Stand-in for the game's Floating and WaterVolume (not the real game code): the water surface, which in this
// world is the flat sea at ZoneSystem.m_waterLevel (30 before the zone system exists); no water volumes.
using UnityEngine;

public partial class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut = null;
        return GetLiquidLevel(p);
    }
}

public partial class WaterVolume : MonoBehaviour
{
}
