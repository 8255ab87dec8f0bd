/*
 * Spawns explosion effects at the enemy's position in three sizes; the largest is a timed sequence
 * of smaller blasts followed by smoke and debris. PlayExplosion picks the path. Spawned objects
 * are left unparented, uniformly scaled, and only explosions get the configured sorting order.
 */
using System.Collections;
using UnityEngine;

public class EnemyExplosionVisuals : MonoBehaviour
{
    [Header("Explosion Prefabs")]
    [SerializeField] private GameObject smallExplosionPrefab;
    [SerializeField] private GameObject mediumExplosionPrefab;

    [Header("Optional Prefabs")]
    [SerializeField] private GameObject smokePrefab;
    [SerializeField] private GameObject debrisPrefab;

    [Header("Sorting")]
    [SerializeField] private int explosionSortingOrder = 30;

    [Header("Big Explosion Points")]
    [SerializeField] private Transform[] bigExplosionPoints;

    [Header("Big Composite Settings")]
    [SerializeField] private float finalExplosionScale = 1.7f;
    [SerializeField] private float smokeDelay = 0.45f;

    /// <summary>
    /// Sizes without a case here do nothing, and a missing prefab for the chosen size spawns
    /// nothing.
    /// </summary>
    public void PlayExplosion(EnemyExplosionSize size)
    {
        switch (size)
        {
            case EnemyExplosionSize.Small:
                SpawnExplosion(smallExplosionPrefab, transform.position, 1f);
                break;

            case EnemyExplosionSize.Medium:
                SpawnExplosion(mediumExplosionPrefab, transform.position, 1f);
                break;

            case EnemyExplosionSize.BigComposite:
                StartCoroutine(BigCompositeRoutine());
                break;
        }
    }

    /// <summary>
    /// Positions are read once at the start, so the sequence stays where the enemy was even if it
    /// moves. With the defaults, small blasts come at 0 and 0.10 s, a medium at 0.25 s, the final
    /// blast at 0.40 s, and smoke and debris at 0.85 s. Destroying or deactivating this object
    /// stops the coroutine and drops the remaining steps.
    /// </summary>
    private IEnumerator BigCompositeRoutine()
    {
        Vector3 center = transform.position;

        Vector3 point1 = GetExplosionPoint(0, center + new Vector3(-0.35f, 0.25f, 0f));
        Vector3 point2 = GetExplosionPoint(1, center + new Vector3(0.35f, -0.25f, 0f));
        Vector3 point3 = GetExplosionPoint(2, center + new Vector3(0.25f, 0.15f, 0f));

        SpawnExplosion(smallExplosionPrefab, point1, 0.9f);

        yield return new WaitForSeconds(0.10f);

        SpawnExplosion(smallExplosionPrefab, point2, 0.9f);

        yield return new WaitForSeconds(0.10f);

        SpawnExplosion(mediumExplosionPrefab, point3, 1.1f);

        yield return new WaitForSeconds(0.15f);

        SpawnExplosion(mediumExplosionPrefab, center, finalExplosionScale);

        yield return new WaitForSeconds(smokeDelay);

        SpawnOptional(smokePrefab, center, 1.2f);
        SpawnOptional(debrisPrefab, center, 1f);
    }

    /// <summary>
    /// Uses the assigned point when the index exists and its entry is non-null, otherwise the fixed
    /// offset from the center.
    /// </summary>
    private Vector3 GetExplosionPoint(int index, Vector3 fallback)
    {
        if (bigExplosionPoints != null && index < bigExplosionPoints.Length && bigExplosionPoints[index] != null)
        {
            return bigExplosionPoints[index].position;
        }

        return fallback;
    }

    private void SpawnExplosion(GameObject prefab, Vector3 position, float scale)
    {
        if (prefab == null) return;

        GameObject obj = Instantiate(prefab, position, Quaternion.identity);
        // Replaces the prefab's own scale rather than multiplying it.
        obj.transform.localScale = Vector3.one * scale;

        // Only the first SpriteRenderer in the spawned hierarchy gets the order; any others keep
        // their prefab values.
        SpriteRenderer sr = obj.GetComponentInChildren<SpriteRenderer>();

        if (sr != null)
        {
            sr.sortingOrder = explosionSortingOrder;
        }
    }

    private void SpawnOptional(GameObject prefab, Vector3 position, float scale)
    {
        if (prefab == null) return;

        GameObject obj = Instantiate(prefab, position, Quaternion.identity);
        obj.transform.localScale = Vector3.one * scale;
    }
}
