using UnityEngine;

/// <summary>
/// Детектор врагов, который держится на триггере дочернего объекта.
/// </summary>
public class EnemyDetector2D : MonoBehaviour
{
    /// <summary>
    /// Counts Enemy-tagged colliders inside; an enemy with several colliders counts once per
    /// collider.
    /// </summary>
    private int enemiesInside = 0;

    public bool HasEnemy => enemiesInside > 0;

    private void OnTriggerEnter2D(Collider2D other)
    {
        // защита от случая, если триггер оказался на объекте корня (по ошибке)
        if (other.transform.root == transform.root)
            return;

        if (other.CompareTag("Enemy"))
            enemiesInside++;
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (other.transform.root == transform.root)
            return;

        if (other.CompareTag("Enemy"))
            enemiesInside = Mathf.Max(0, enemiesInside - 1);
    }
}
