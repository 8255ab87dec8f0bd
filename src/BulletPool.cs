/*
 * Keeps inactive Bullet instances in a FIFO queue under this transform, creating prewarmCount of
 * them in Awake. Get makes a new instance whenever the queue is empty, so the pool grows without a
 * limit.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletPool : MonoBehaviour
{
    [SerializeField] private Bullet bulletPrefab;
    [SerializeField] private int prewarmCount = 20;

    private readonly Queue<Bullet> pool = new Queue<Bullet>();

    private void Awake()
    {
        // Можно прогреть заранее
        for (int i = 0; i < prewarmCount; i++)
        {
            CreateAndStore();
        }
    }

    private Bullet CreateAndStore()
    {
        Bullet b = Instantiate(bulletPrefab, transform);
        b.gameObject.SetActive(false);
        pool.Enqueue(b);
        return b;
    }

    public Bullet Get()
    {
        // Creating one instance and dequeuing it straight away hands out the fresh bullet.
        if (pool.Count == 0)
            CreateAndStore();

        Bullet b = pool.Dequeue();
        b.gameObject.SetActive(true);
        return b;
    }

    public void Release(Bullet b)
    {
        b.gameObject.SetActive(false);
        pool.Enqueue(b);
    }
}
