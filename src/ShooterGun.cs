using UnityEngine;

/// <summary>
/// Fires single aimed shots at a steady rate, only while the shooter is locked in its slot.
/// </summary>
public class ShooterGun : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private EnemyBulletPool bulletPool;
    [SerializeField] private Transform firePoint;
    [SerializeField] private Transform player;

    [Header("Fire")]
    [SerializeField] private float bulletSpeed = 9f;
    [SerializeField] private int bulletDamage = 1;
    [SerializeField] private float fireInterval = 1.1f;
    [SerializeField] private float firstShotDelay = 0.4f;

    [Header("Aiming")]
    [Range(0f, 1f)]
    [SerializeField] private float aimStrength = 0.7f;

    private bool locked;
    private float nextFireTime;

    private void Awake()
    {
        AutoWire();
    }

    private void AutoWire()
    {
        if (bulletPool == null)
            bulletPool = FindFirstObjectByType<EnemyBulletPool>();

        if (firePoint == null)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "FirePoint")
                {
                    firePoint = t;
                    break;
                }
            }
        }

        if (player == null)
        {
            GameObject p = GameObject.FindGameObjectWithTag("Player");
            if (p != null)
                player = p.transform;
        }
    }

    public void SetLocked(bool isLocked)
    {
        // The first shot waits a moment after locking, so the shooter never fires on arrival.
        if (isLocked && !locked)
            nextFireTime = Time.time + firstShotDelay;

        locked = isLocked;
    }

    private void Update()
    {
        if (!locked || Time.time < nextFireTime)
            return;

        if (bulletPool == null)
        {
            AutoWire();

            if (bulletPool == null)
                return;
        }

        nextFireTime = Time.time + fireInterval;
        Fire();
    }

    private void Fire()
    {
        Vector3 origin = firePoint != null ? firePoint.position : transform.position;
        Vector2 dir = GetShotDirection(origin);

        EnemyBullet b = bulletPool.Get();
        if (b == null)
            return;

        b.transform.SetPositionAndRotation(origin, Quaternion.identity);
        b.Init(bulletPool, dir, bulletSpeed, bulletDamage);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayEnemyShot();
    }

    private Vector2 GetShotDirection(Vector3 origin)
    {
        if (player == null)
            AutoWire();

        if (player == null)
            return Vector2.left;

        Vector2 toPlayer = (Vector2)player.position - (Vector2)origin;

        if (toPlayer.sqrMagnitude <= 0.001f)
            return Vector2.left;

        // Blends between straight left and the ship: 0 always fires left, 1 aims fully.
        return Vector2.Lerp(Vector2.left, toPlayer.normalized, aimStrength).normalized;
    }
}
