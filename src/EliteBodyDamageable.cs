/*
 * Relays hits on the elite's body to an EliteHealth on this object or a parent. Plain integer
 * damage is wrapped with DamageInfo.Unknown, and hits are dropped while no health is found.
 */
using UnityEngine;

public class EliteBodyDamageable : MonoBehaviour, IDamageableWithInfo
{
    [SerializeField] private EliteHealth health;

    private void Awake()
    {
        if (health == null)
        {
            health = GetComponentInParent<EliteHealth>();
        }
    }

    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (health == null)
        {
            return;
        }

        health.TakeBodyHit(damageInfo);
    }
}
