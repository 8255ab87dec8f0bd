/*
 * Spawns drone prefabs a set distance ahead of the player-tagged object at a random height. It
 * runs either on a repeating timer or once per entry of a list of player X thresholds. Start finds
 * the player and schedules the first timed spawn; Update checks the mode and calls SpawnOne, which
 * reads the player's current position.
 */
using UnityEngine;

public class DroneSpawner : MonoBehaviour
{
    public enum SpawnMode { Timer, PlayerXTriggers }

    [Header("Mode")]
    [SerializeField] private SpawnMode mode = SpawnMode.Timer;

    [Header("Prefab")]
    [SerializeField] private GameObject dronePrefab;

    [Header("Spawn area")]
    [SerializeField] private float spawnAheadDistance = 14f;
    [SerializeField] private float minY = -3.5f;
    [SerializeField] private float maxY = 3.5f;

    [Header("Timer mode")]
    [SerializeField] private float spawnInterval = 2f;
    private float nextSpawnTime;

    [Header("Player X triggers mode")]
    [SerializeField] private float[] spawnAtPlayerX;
    private int triggerIndex;

    private Transform player;

    private void Start()
    {
        var p = GameObject.FindGameObjectWithTag("Player");
        if (p != null) player = p.transform;
        nextSpawnTime = Time.time + spawnInterval;
    }

    private void Update()
    {
        // Without a player or a prefab, neither the timer nor the trigger index advances.
        if (player == null || dronePrefab == null) return;

        if (mode == SpawnMode.Timer)
        {
            if (Time.time < nextSpawnTime) return;
            SpawnOne();
            // The next spawn is counted from now, not from the missed deadline, so a late frame
            // pushes later spawns back instead of bunching them up.
            nextSpawnTime = Time.time + spawnInterval;
        }
        else // PlayerXTriggers
        {
            if (spawnAtPlayerX == null || spawnAtPlayerX.Length == 0) return;
            if (triggerIndex >= spawnAtPlayerX.Length) return;

            // Only the current threshold is checked, so at most one trigger fires per frame and
            // entries fire in array order. Once the index passes the end, this mode spawns nothing
            // more.
            if (player.position.x >= spawnAtPlayerX[triggerIndex])
            {
                SpawnOne();
                triggerIndex++;
            }
        }
    }

    private void SpawnOne()
    {
        float sx = player.position.x + spawnAheadDistance;
        float sy = Random.Range(minY, maxY);
        Instantiate(dronePrefab, new Vector3(sx, sy, 0f), Quaternion.identity);
    }
}
