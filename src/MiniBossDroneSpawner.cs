/*
 * Spawns a requested number of drone prefabs at the configured points and makes each one active
 * immediately. It cycles through the spawn points. Each drone is activated through its
 * EnemyProximityActivator, or by calling OnActivated on its IActivatableEnemy behaviours when it
 * has no activator. Boss colliders are cached on Awake and cached again at spawn time if the cache
 * is empty, so each new drone can have its collisions with the boss switched off.
 */
using UnityEngine;

public class MiniBossDroneSpawner : MonoBehaviour
{
    [Header("Spawn")]
    [SerializeField] private GameObject dronePrefab;
    [SerializeField] private Transform[] spawnPoints;

    [Header("Collision Safety")]
    [SerializeField] private bool ignoreCollisionsWithBoss = true;

    /// <summary>
    /// Every Collider2D under this object, inactive ones included; used as one side of each ignored
    /// collision pair.
    /// </summary>
    private Collider2D[] bossColliders;

    private void Awake()
    {
        CacheBossColliders();
    }

    public void SpawnDrones(int count)
    {
        if (dronePrefab == null || spawnPoints == null || spawnPoints.Length == 0)
        {
            Debug.LogWarning("[MiniBossDroneSpawner] Missing dronePrefab or spawnPoints.", this);
            return;
        }

        if (bossColliders == null || bossColliders.Length == 0)
        {
            CacheBossColliders();
        }

        // Negative counts become zero. Points are taken round-robin, so 5 drones over 3 points use
        // points 0, 1, 2, 0, 1. A null point is skipped with no replacement, which lowers the
        // number actually spawned.
        int safeCount = Mathf.Max(0, count);

        for (int i = 0; i < safeCount; i++)
        {
            Transform point = spawnPoints[i % spawnPoints.Length];

            if (point == null)
            {
                continue;
            }

            // Instantiated with no parent, at the point's world position and rotation.
            GameObject drone = Instantiate(
                dronePrefab,
                point.position,
                point.rotation
            );

            EnemyProximityActivator activator = drone.GetComponentInChildren<EnemyProximityActivator>(true);

            if (activator != null)
            {
                activator.ForceActivate();
            }
            else
            {
                ActivateWithoutProximityActivator(drone);
            }

            if (ignoreCollisionsWithBoss)
            {
                IgnoreBossCollisions(drone);
            }
        }
    }

    private void CacheBossColliders()
    {
        bossColliders = GetComponentsInChildren<Collider2D>(true);
    }

    private void IgnoreBossCollisions(GameObject drone)
    {
        if (drone == null || bossColliders == null)
        {
            return;
        }

        // Pairs every boss collider with every drone collider, triggers included, so the number of
        // IgnoreCollision calls is the product of the two counts.
        Collider2D[] droneColliders = drone.GetComponentsInChildren<Collider2D>(true);

        for (int i = 0; i < bossColliders.Length; i++)
        {
            Collider2D bossCollider = bossColliders[i];

            if (bossCollider == null)
            {
                continue;
            }

            for (int j = 0; j < droneColliders.Length; j++)
            {
                Collider2D droneCollider = droneColliders[j];

                if (droneCollider == null)
                {
                    continue;
                }

                Physics2D.IgnoreCollision(
                    bossCollider,
                    droneCollider,
                    true
                );
            }
        }
    }

    private static void ActivateWithoutProximityActivator(GameObject drone)
    {
        // Includes inactive children, and every matching behaviour is activated, not only the
        // first.
        MonoBehaviour[] behaviours = drone.GetComponentsInChildren<MonoBehaviour>(true);

        for (int i = 0; i < behaviours.Length; i++)
        {
            if (behaviours[i] is IActivatableEnemy activatable)
            {
                activatable.OnActivated();
            }
        }
    }
}
