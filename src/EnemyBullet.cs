/*
 * A pooled enemy projectile. Init sets its direction, speed, damage and despawn deadline, pushes
 * the velocity into the Rigidbody2D and turns the sprite to face its travel. Update retires it
 * once the deadline passes. A trigger contact with anything under a Player-tagged root deals
 * damage. A contact with a non-trigger collider on an obstacle layer spawns an impact effect and
 * sound. ReturnToPool zeroes velocity and either releases the bullet to its owning pool or just
 * deactivates it.
 */
using UnityEngine;

public class EnemyBullet : MonoBehaviour
{
    [SerializeField] private float lifeTime = 4f;

    [Header("Visual Direction")]
    [Tooltip("Поворачивать снаряд в сторону его движения.")]
    [SerializeField] private bool rotateToMoveDirection = true;

    [Tooltip("Дополнительный угол спрайта. Оставь 0, если исходный спрайт направлен вправо. Поставь 180, если исходный спрайт направлен влево.")]
    [SerializeField] private float spriteAngleOffset = 0f;

    [Header("Obstacles / Walls")]
    [Tooltip("Слои стен/земли/пещер, об которые вражеская пуля должна разбиваться.")]
    [SerializeField] private LayerMask obstacleLayers;

    [Tooltip("Игнорировать trigger-коллайдеры зон, чтобы пуля не исчезала на invisible triggers.")]
    [SerializeField] private bool ignoreObstacleTriggers = true;

    [Header("Wall Impact")]
    [SerializeField] private GameObject impactFxPrefab;
    [SerializeField] private float impactForwardOffset = 0.05f;
    [SerializeField] private bool playWallImpactSound = true;

    private float speed;
    private int damage;
    private float despawnTime;
    private Vector2 moveDirection = Vector2.left;

    private Rigidbody2D rb;
    private EnemyBulletPool ownerPool;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();

        if (rb != null)
        {
            // With zero gravity the bullet flies straight, and frozen rotation keeps physics from
            // turning it; only ApplyVisualRotation sets its angle.
            rb.gravityScale = 0f;
            rb.freezeRotation = true;
        }
    }

    /// <summary>
    /// Overload that fires straight left.
    /// </summary>
    public void Init(EnemyBulletPool pool, float bulletSpeed, int bulletDamage)
    {
        Init(pool, Vector2.left, bulletSpeed, bulletDamage);
    }

    public void Init(EnemyBulletPool pool, Vector2 direction, float bulletSpeed, int bulletDamage)
    {
        ownerPool = pool;
        speed = bulletSpeed;
        damage = bulletDamage;
        // Near-zero vectors fall back to left; otherwise the direction is normalized, so (0, 3)
        // becomes (0, 1) and speed alone sets the velocity.
        moveDirection = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector2.left;
        // The deadline is reset on every Init, so a reused bullet gets its full lifeTime again.
        despawnTime = Time.time + lifeTime;

        ApplyVisualRotation();

        if (rb != null)
        {
            rb.velocity = moveDirection * speed;
        }
    }

    private void ApplyVisualRotation()
    {
        if (!rotateToMoveDirection)
            return;

        // Example: moving straight up gives 90 degrees plus the sprite offset; moving left gives
        // 180.
        float angle = Mathf.Atan2(moveDirection.y, moveDirection.x) * Mathf.Rad2Deg + spriteAngleOffset;

        if (rb != null)
        {
            // Sets the rigidbody's rotation when there is one so the physics body and the
            // transform agree.
            rb.rotation = angle;
        }
        else
        {
            transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }
    }

    private void Update()
    {
        if (Time.time >= despawnTime)
        {
            ReturnToPool();
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other == null)
            return;

        // Checks the root's tag, so a hit on any child collider of the player counts. This check
        // runs before the obstacle test, so player colliders on obstacle layers still take damage.
        if (other.transform.root.CompareTag("Player"))
        {
            PlayerHealth health = other.transform.root.GetComponent<PlayerHealth>();

            if (health != null)
            {
                health.TakeDamage(damage);
            }

            // Despawns even if the root has no PlayerHealth.
            ReturnToPool();
            return;
        }

        if (IsObstacle(other))
        {
            SpawnWallImpactFx(other);

            if (playWallImpactSound && GameAudioManager.I != null)
                GameAudioManager.I.PlayEnemyBulletWallImpact(transform.position);

            ReturnToPool();
        }
    }

    private bool IsObstacle(Collider2D other)
    {
        if (other == null)
            return false;

        if (ignoreObstacleTriggers && other.isTrigger)
            return false;

        // Example: layer 8 becomes bit mask 256, which is then tested against the configured
        // obstacle layers.
        int otherLayerMask = 1 << other.gameObject.layer;
        return (obstacleLayers.value & otherLayerMask) != 0;
    }

    private void SpawnWallImpactFx(Collider2D other)
    {
        if (impactFxPrefab == null)
            return;

        Vector3 spawnPosition = GetImpactPosition(other);
        Instantiate(impactFxPrefab, spawnPosition, Quaternion.identity);
    }

    private Vector3 GetImpactPosition(Collider2D other)
    {
        Vector3 fallbackPosition = transform.position + (Vector3)(moveDirection * impactForwardOffset);

        if (other == null)
            return fallbackPosition;

        Vector2 closestPoint = other.ClosestPoint(transform.position);
        // Places the effect on the surface point closest to the bullet's centre, nudged along the
        // travel direction, and keeps the bullet's z.
        return new Vector3(closestPoint.x, closestPoint.y, transform.position.z) + (Vector3)(moveDirection * impactForwardOffset);
    }

    public void DespawnImmediate()
    {
        ReturnToPool();
    }

    private void ReturnToPool()
    {
        if (rb != null)
            rb.velocity = Vector2.zero;

        if (ownerPool != null)
        {
            ownerPool.Release(this);
        }
        else
        {
            // Without a pool, the bullet is only deactivated, not destroyed.
            gameObject.SetActive(false);
        }
    }
}
