/*
 * Deals continuous damage to enemy-tagged colliders inside its trigger. The per-second rate is
 * turned into whole damage points by carrying each target's leftover fraction between physics
 * steps. Each hit is marked as an ultimate kill source and carries an instigator object, which is
 * looked up in the parents when none is set.
 */
using System.Collections.Generic;
using UnityEngine;

public class LaserDamageArea : MonoBehaviour
{
    [SerializeField] private float damagePerSecond = 30f;

    [Header("Damage Source")]
    [Tooltip("Обычно назначать не нужно: компонент найдёт PlayerUltimate в родителях.")]
    [SerializeField] private GameObject damageInstigator;

    /// <summary>
    /// Holds the leftover fractional damage for each target. It is cleared on enable and disable,
    /// so each activation starts from zero.
    /// </summary>
    private readonly Dictionary<IDamageable, float> accumulators = new Dictionary<IDamageable, float>();

    private void Awake()
    {
        ResolveInstigator();
    }

    public void SetDps(float dps)
    {
        damagePerSecond = Mathf.Max(0f, dps);
    }

    public void SetInstigator(GameObject instigator)
    {
        damageInstigator = instigator;
    }

    private void OnEnable()
    {
        accumulators.Clear();
        ResolveInstigator();
    }

    private void OnDisable()
    {
        accumulators.Clear();
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        if (!other.CompareTag("Enemy")) return;
        IDamageable damageable = other.GetComponent<IDamageable>() ?? other.GetComponentInParent<IDamageable>();
        if (damageable == null) return;

        float add = damagePerSecond * Time.deltaTime;
        float acc = accumulators.TryGetValue(damageable, out float a) ? a : 0f;

        acc += add;
        // For example, 30 dps with 0.02 s steps adds 0.6 per step: the first step keeps 0.6 and
        // deals nothing, and the second reaches 1.2, deals 1 and keeps 0.2.
        int dealt = Mathf.FloorToInt(acc);
        if (dealt > 0)
        {
            DamageInfo info = new DamageInfo(dealt, KillSource.Ultimate, damageInstigator);
            // Targets that accept DamageInfo also receive the kill source and instigator; other
            // targets receive only the amount.
            if (damageable is IDamageableWithInfo infoTarget) infoTarget.TakeDamage(info);
            else damageable.TakeDamage(dealt);
            acc -= dealt;
        }

        accumulators[damageable] = acc;
    }

    private void ResolveInstigator()
    {
        if (damageInstigator != null) return;

        // Passing true lets an inactive PlayerUltimate in the parents still be found.
        PlayerUltimate ultimate = GetComponentInParent<PlayerUltimate>(true);
        if (ultimate != null)
        {
            damageInstigator = ultimate.gameObject;
            return;
        }

        if (transform.root != null && transform.root.CompareTag("Player"))
            damageInstigator = transform.root.gameObject;
    }
}
