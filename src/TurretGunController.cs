using UnityEngine;

/// <summary>
/// Gun of the stationary turret. While TurretTriggerZone reports the ship inside, it turns the
/// barrel toward where the ship will be when a bullet arrives and fires bursts with pauses between
/// them; it goes quiet when the ship leaves or the turret dies.
/// </summary>
public class TurretGunController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private TurretHealth health;
    [SerializeField] private EnemyBulletPool bulletPool;
    [SerializeField] private Transform firePoint;

    [Tooltip("Part of the turret that turns toward the aim; may be left empty.")]
    [SerializeField] private Transform barrel;

    [Tooltip("Added to the aim angle for the barrel sprite. 0 if the sprite points right, 180 if it points left.")]
    [SerializeField] private float barrelAngleOffset = 0f;

    [Header("Bursts")]
    [SerializeField] private float bulletSpeed = 8f;
    [SerializeField] private int bulletDamage = 1;
    [SerializeField] private int shotsPerBurst = 3;
    [SerializeField] private float timeBetweenShotsInBurst = 0.15f;
    [SerializeField] private float pauseBetweenBursts = 1.4f;

    [Tooltip("Delay between the ship entering the zone and the first burst.")]
    [SerializeField] private float firstBurstDelay = 0.5f;

    private bool playerInZone;
    private Transform player;
    private Rigidbody2D playerBody;

    private int burstShotsRemaining;
    private float nextShotTime;
    private float nextBurstTime;

    private void Awake()
    {
        if (health == null)
            health = GetComponentInParent<TurretHealth>() ?? GetComponentInChildren<TurretHealth>(true);

        if (firePoint == null)
            firePoint = transform;

        if (bulletPool == null)
            bulletPool = FindFirstObjectByType<EnemyBulletPool>();
    }

    /// <summary>
    /// Called on every Enter, Stay and Exit; only the change from outside to inside plays the
    /// activation sound and arms the first burst.
    /// </summary>
    public void SetPlayerInZone(bool inside, Transform playerRoot)
    {
        if (health != null && health.IsDead)
            return;

        bool wasInZone = playerInZone;
        playerInZone = inside;

        if (!inside)
        {
            // A burst in progress is dropped when the ship leaves.
            burstShotsRemaining = 0;
            return;
        }

        if (player != playerRoot)
        {
            player = playerRoot;
            playerBody = playerRoot != null ? playerRoot.GetComponent<Rigidbody2D>() : null;
        }

        if (wasInZone)
            return;

        nextBurstTime = Time.time + firstBurstDelay;

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayTurretActivation();
    }

    private void Update()
    {
        if (health != null && health.IsDead)
            return;

        if (!playerInZone || player == null)
            return;

        Vector2 dir = GetAimDirection();

        if (barrel != null)
            barrel.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + barrelAngleOffset);

        if (bulletPool == null)
        {
            bulletPool = FindFirstObjectByType<EnemyBulletPool>();

            if (bulletPool == null)
                return;
        }

        // The pause counts from the last shot of a burst.
        if (burstShotsRemaining > 0)
        {
            if (Time.time >= nextShotTime)
            {
                Fire(dir);
                burstShotsRemaining--;
                nextShotTime = Time.time + timeBetweenShotsInBurst;

                if (burstShotsRemaining <= 0)
                    nextBurstTime = Time.time + pauseBetweenBursts;
            }

            return;
        }

        if (Time.time >= nextBurstTime)
        {
            burstShotsRemaining = Mathf.Max(1, shotsPerBurst);
            nextShotTime = Time.time;
        }
    }

    /// <summary>
    /// Leads the ship by its velocity times the bullet's flight time to it, e.g. 6 units at speed 8
    /// gives 0.75 s, so a ship flying right at 5 is aimed 3.75 units ahead.
    /// </summary>
    private Vector2 GetAimDirection()
    {
        Vector2 origin = firePoint.position;
        Vector2 target = player.position;

        if (playerBody != null)
        {
            float flightTime = Vector2.Distance(origin, target) / Mathf.Max(0.01f, bulletSpeed);
            target += playerBody.velocity * flightTime;
        }

        Vector2 toTarget = target - origin;
        return toTarget.sqrMagnitude > 0.001f ? toTarget.normalized : Vector2.left;
    }

    private void Fire(Vector2 dir)
    {
        EnemyBullet bullet = bulletPool.Get();
        if (bullet == null)
            return;

        bullet.transform.SetPositionAndRotation(firePoint.position, Quaternion.identity);
        bullet.Init(bulletPool, dir, bulletSpeed, bulletDamage);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyShot();
    }
}
