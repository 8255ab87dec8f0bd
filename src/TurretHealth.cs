using UnityEngine;

/// <summary>
/// Health of a stationary turret: takes the ship's bullets and the ultimate, reports its kill once
/// and is removed after a delay so the explosion can play.
/// </summary>
public class TurretHealth : MonoBehaviour, IDamageableWithInfo, IEnemyHealthInfo
{
    [Header("Health")]
    [SerializeField] private int maxHP = 4;

    [Header("Meta Progression")]
    [SerializeField] private EnemyIdentity enemyIdentity;

    [Header("Visuals")]
    [SerializeField] private EnemyVisualController visualController;

    [Header("Death")]
    [SerializeField] private float destroyDelay = 0.9f;
    [SerializeField] private bool disableCollidersOnDeath = true;

    [Tooltip("TurretGunController, TurretLaser and other logic to switch off on death. Leave out EnemyVisualController / EnemyExplosionVisuals / EnemyHitFlash.")]
    [SerializeField] private Behaviour[] behavioursToDisableOnDeath;

    private int hp;
    private bool reductionApplied;
    private bool isDead;
    private DamageInfo lastDamageInfo;
    private Collider2D[] collidersToDisable;

    public bool IsDead => isDead;
    public int CurrentHp => hp;
    public int MaxHp => maxHP;

    private void Awake()
    {
        hp = maxHP;
        lastDamageInfo = DamageInfo.Unknown(0);
        collidersToDisable = GetComponentsInChildren<Collider2D>(true);

        if (visualController == null)
            visualController = GetComponentInChildren<EnemyVisualController>(true);

        if (enemyIdentity == null)
            enemyIdentity = GetComponent<EnemyIdentity>();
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

        // Zero or negative damage is ignored, so it can never heal or flash.
        if (damageInfo.amount <= 0)
            return;

        lastDamageInfo = damageInfo;
        hp -= damageInfo.amount;

        if (hp <= 0)
        {
            hp = 0;
            Die();
            return;
        }

        if (visualController != null)
            visualController.OnHit(hp, maxHP);
    }

    /// <summary>
    /// Called by Bullet for turret targets before the hit lands; rounds up and keeps at least 1 HP,
    /// e.g. 4 with 0.3 gives ceil(2.8) = 3.
    /// </summary>
    public void ApplyMaxHpReductionOnce(float reduction01)
    {
        if (reductionApplied)
            return;

        if (reduction01 <= 0f)
            return;

        reductionApplied = true;

        float multiplier = Mathf.Clamp01(1f - reduction01);
        maxHP = Mathf.Max(1, Mathf.CeilToInt(maxHP * multiplier));
        hp = Mathf.Clamp(hp, 1, maxHP);
    }

    private void Die()
    {
        if (isDead)
            return;

        isDead = true;

        if (enemyIdentity != null)
            enemyIdentity.ReportKilled(lastDamageInfo);

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayExplosionMedium();

        EnemyIdleAudio[] idleAudios = GetComponentsInChildren<EnemyIdleAudio>(true);
        for (int i = 0; i < idleAudios.Length; i++)
        {
            if (idleAudios[i] != null)
                idleAudios[i].enabled = false;
        }

        if (visualController != null)
            visualController.OnDeath();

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

        // The object stays for destroyDelay so the explosion can play; its marker is then
        // released as Killed.
        Destroy(gameObject, destroyDelay);
    }
}
