/*
 * Sits on a weakspot collider and passes any damage it receives to the parent EliteHealth's
 * weakspot path.
 */
using UnityEngine;

public class EliteWeakspotDamageable : MonoBehaviour, IDamageableWithInfo
{
    [SerializeField] private EliteHealth health;

    private void Awake()
    {
        if (health == null)
            health = GetComponentInParent<EliteHealth>();
    }

    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (health == null) return;

        health.TakeWeakspotHit(damageInfo);
    }
}
