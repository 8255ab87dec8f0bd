/*
 * Tracks hit points for an enemy and runs its death once. Damage that brings hp to zero and an
 * explicit kill both end in Die. Die reports the last DamageInfo to EnemyIdentity, plays the
 * explosion sound, silences idle audio and triggers the death visuals. It then freezes the body,
 * turns off colliders and listed behaviours, and destroys the object after destroyDelay. CurrentHp
 * and MaxHp expose the values through IEnemyHealthInfo.
 */
using UnityEngine;

public class DroneHealth : MonoBehaviour, IDamageableWithInfo, IEnemyHealthInfo
{
    [Header("Health")]
    [SerializeField] private int maxHP = 2;
    private int hp;
    private bool reductionApplied = false;

    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("Death")]
    [SerializeField] private float destroyDelay = 0.8f;
    [SerializeField] private bool stopRigidbodyOnDeath = true;
    [SerializeField] private bool disableCollidersOnDeath = true;

    [Header("Visuals")]
    [SerializeField] private EnemyVisualController visualController;

    [Tooltip("Сюда можно добавить DroneController, DroneKamikaze и другие AI-скрипты, которые надо выключить после смерти. НЕ добавляй сюда EnemyVisualController / EnemyExplosionVisuals.")]
    [SerializeField] private Behaviour[] behavioursToDisableOnDeath;

    private bool isDead;
    private DamageInfo lastDamageInfo;

    private Rigidbody2D rb;
    private Collider2D[] collidersToDisable;

    public int CurrentHp => hp;
    public int MaxHp => maxHP;

    private void Awake()
    {
        hp = maxHP;
        // Placeholder until the first damage or kill replaces it.
        lastDamageInfo = DamageInfo.Unknown(0);

        rb = GetComponent<Rigidbody2D>();
        // Collected once here, including inactive children; colliders added later are not disabled
        // on death.
        collidersToDisable = GetComponentsInChildren<Collider2D>(true);

        if (visualController == null)
            visualController = GetComponentInChildren<EnemyVisualController>();

        if (enemyIdentity == null)
            enemyIdentity = GetComponent<EnemyIdentity>();
        // Falls back from this object to its parents.
        if (enemyIdentity == null)
            enemyIdentity = GetComponentInParent<EnemyIdentity>();
    }

    public void TakeDamage(int amount)
    {
        TakeDamage(DamageInfo.Unknown(amount));
    }

    public void TakeDamage(DamageInfo damageInfo)
    {
        if (isDead)
            return;

        // Zero or negative amounts are ignored entirely and do not replace lastDamageInfo.
        if (damageInfo.amount <= 0)
            return;

        lastDamageInfo = damageInfo;
        hp -= damageInfo.amount;

        // Overkill is clamped, so hp never reads below zero. Only surviving hits reach OnHit; a
        // fatal hit goes straight to the death path.
        if (hp <= 0)
        {
            hp = 0;
            Die();
        }
        else if (visualController != null)
        {
            visualController.OnHit(hp, maxHP);
        }
    }

    public void ApplyMaxHpReductionOnce(float reduction01)
    {
        if (reductionApplied) return;
        // A non-positive reduction returns before the flag is set, so a later real reduction can
        // still apply.
        if (reduction01 <= 0f) return;

        reductionApplied = true;

        float multiplier = Mathf.Clamp01(1f - reduction01);

        // CeilToInt rounds in the enemy's favour and the floor is 1. With maxHP 2, a reduction of
        // 0.3 gives ceil(1.4) = 2, a reduction of 0.5 gives 1, and anything at or above 1 also
        // gives 1.
        int newMax = Mathf.Max(1, Mathf.CeilToInt(maxHP * multiplier));
        maxHP = newMax;
        // Current hp is pulled down to the new maximum; for example, 2 of 2 becomes 1 of 1.
        hp = Mathf.Clamp(hp, 1, maxHP);
    }

    public void Kill()
    {
        // Passes the remaining hp as the amount, so the reported damage equals what was left.
        Kill(DamageInfo.Unknown(hp));
    }

    public void Kill(DamageInfo damageInfo)
    {
        if (isDead)
            return;

        lastDamageInfo = damageInfo;
        hp = 0;
        Die();
    }

    private void Die()
    {
        if (isDead)
            return;

        isDead = true;

        if (enemyIdentity != null)
            enemyIdentity.ReportKilled(lastDamageInfo);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayExplosionSmall();

        EnemyIdleAudio[] idleAudios = GetComponentsInChildren<EnemyIdleAudio>(true);
        for (int i = 0; i < idleAudios.Length; i++)
        {
            if (idleAudios[i] != null)
                idleAudios[i].enabled = false;
        }


        if (visualController != null)
            visualController.OnDeath();

        if (stopRigidbodyOnDeath && rb != null)
        {
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        if (disableCollidersOnDeath && collidersToDisable != null)
        {
            for (int i = 0; i < collidersToDisable.Length; i++)
            {
                if (collidersToDisable[i] != null)
                    collidersToDisable[i].enabled = false;
            }
        }

        if (behavioursToDisableOnDeath != null)
        {
            for (int i = 0; i < behavioursToDisableOnDeath.Length; i++)
            {
                if (behavioursToDisableOnDeath[i] != null)
                    behavioursToDisableOnDeath[i].enabled = false;
            }
        }

        // The object stays in the scene for destroyDelay seconds, with everything above switched
        // off, before it is removed.
        Destroy(gameObject, destroyDelay);
    }
}
