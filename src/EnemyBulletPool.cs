/*
 * Pre-creates inactive bullets under this transform, hands them out from a queue and tracks
 * handed-out bullets in a set. Release re-queues a bullet only if it was in that set, so releasing
 * the same bullet twice queues it once. Get only activates a bullet; its direction, speed and
 * lifetime come from EnemyBullet.Init.
 */
using UnityEngine;
using System.Collections.Generic;

public class EnemyBulletPool : MonoBehaviour
{
    [SerializeField] private EnemyBullet bulletPrefab;
    [SerializeField] private int prewarmCount = 20;

    private readonly Queue<EnemyBullet> pool = new Queue<EnemyBullet>();
    private readonly HashSet<EnemyBullet> activeBullets = new HashSet<EnemyBullet>();

    public int ActiveCount => activeBullets.Count;

    private void Awake()
    {
        for (int i = 0; i < Mathf.Max(0, prewarmCount); i++)
        {
            EnemyBullet bullet = CreateNewBullet();

            if (bullet != null)
                pool.Enqueue(bullet);
        }
    }

    private EnemyBullet CreateNewBullet()
    {
        if (bulletPrefab == null)
        {
            Debug.LogError("[EnemyBulletPool] Bullet Prefab is not assigned.", this);
            return null;
        }

        EnemyBullet bullet = Instantiate(bulletPrefab, transform);
        bullet.gameObject.SetActive(false);
        return bullet;
    }

    public EnemyBullet Get()
    {
        EnemyBullet bullet = null;

        // Skips queued entries that compare equal to null, such as destroyed bullets, until a
        // usable one is found.
        while (pool.Count > 0 && bullet == null)
        {
            bullet = pool.Dequeue();
        }

        // When the queue runs dry, the pool grows by one instead of failing; it returns null only
        // if no prefab is assigned.
        if (bullet == null)
            bullet = CreateNewBullet();

        if (bullet == null)
            return null;

        activeBullets.Add(bullet);
        bullet.gameObject.SetActive(true);
        return bullet;
    }

    public void Release(EnemyBullet bullet)
    {
        if (bullet == null)
            return;

        bool wasActive = activeBullets.Remove(bullet);

        // A bullet the pool does not track is still deactivated but not queued.
        if (bullet.gameObject.activeSelf)
            bullet.gameObject.SetActive(false);

        if (wasActive)
            pool.Enqueue(bullet);
    }

    public void ReleaseAllActive()
    {
        if (activeBullets.Count == 0)
            return;

        // Копируем список: Release удаляет элемент из HashSet во время обхода.
        List<EnemyBullet> copy = new List<EnemyBullet>(activeBullets);

        for (int i = 0; i < copy.Count; i++)
            Release(copy[i]);

        activeBullets.Clear();
    }
}
