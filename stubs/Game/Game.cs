// Stand-in for the game's Game (not the real game code): the running world: its start location, its world level
// and how that scales a piece's health, and the local player's spawn.
using UnityEngine;

public partial class Game : MonoBehaviour
{
    static Game m_instance;
    public static Game instance => m_instance;

    public static int m_worldLevel = 0;
    public float m_worldLevelPieceHPMultiplier = 1f;
    public string m_StartLocation = "StartTemple";
    public GameObject m_playerPrefab;

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    // Spawns the local player from m_playerPrefab at a point (stand-in: called by the host when the world is up).
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        player.OnSpawned(false);
        return player;
    }
}
