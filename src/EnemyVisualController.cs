/*
 * Turns health events into visuals. OnHit flashes the sprite and updates the damage overlay from
 * the hp values. OnDeath runs once: it clears the overlay, hides the sprites and plays the death
 * explosion, after which both calls are ignored.
 */
using UnityEngine;

public class EnemyVisualController : MonoBehaviour
{
    [Header("Hit")]
    [SerializeField] private EnemyHitFlash hitFlash;

    [Header("Damage Overlay")]
    [SerializeField] private EnemyDamageVisuals damageVisuals;

    [Header("Death Explosion")]
    [SerializeField] private EnemyExplosionVisuals explosionVisuals;
    [SerializeField] private EnemyExplosionSize deathExplosionSize = EnemyExplosionSize.Small;

    [SerializeField] private bool clearDamageOnDeath = true;

    [Header("Death Settings")]
    [SerializeField] private bool hideRenderersOnDeath = true;

    [SerializeField] private SpriteRenderer[] renderersToHide;

    private bool isDead;

    private void Awake()
    {
        if (hitFlash == null)
            hitFlash = GetComponentInChildren<EnemyHitFlash>(true);

        if (damageVisuals == null)
            damageVisuals = GetComponentInChildren<EnemyDamageVisuals>(true);

        if (explosionVisuals == null)
            explosionVisuals = GetComponentInChildren<EnemyExplosionVisuals>(true);

        // An empty inspector list falls back to every SpriteRenderer under this object, inactive
        // ones included.
        if (renderersToHide == null || renderersToHide.Length == 0)
            renderersToHide = GetComponentsInChildren<SpriteRenderer>(true);
    }

    public void OnHit(float currentHp, float maxHp)
    {
        if (isDead)
            return;

        if (hitFlash != null)
            hitFlash.Flash();

        if (damageVisuals != null)
        {
            // The overlay gets current and maximum hp, so it can scale with how much health is
            // left.
            damageVisuals.ApplyByHp(currentHp, maxHp);
            damageVisuals.PulseHitFeedback();
        }
    }

    public void OnDeath()
    {
        if (isDead)
            return;

        isDead = true;

        // The overlay is cleared before the renderers are hidden and the explosion is played.
        if (clearDamageOnDeath && damageVisuals != null)
            damageVisuals.ClearDamage();

        if (hideRenderersOnDeath)
            HideRenderers();

        if (explosionVisuals != null)
            explosionVisuals.PlayExplosion(deathExplosionSize);
    }

    private void HideRenderers()
    {
        if (renderersToHide == null)
            return;

        for (int i = 0; i < renderersToHide.Length; i++)
        {
            // Entries destroyed in the meantime are skipped.
            if (renderersToHide[i] != null)
                renderersToHide[i].enabled = false;
        }
    }
}
