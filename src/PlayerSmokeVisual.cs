/*
 * Drives two smoke particle systems from the player's health ratio, reading PlayerHealth every
 * frame in Update and mapping the current HP fraction to an emission rate per system. The emission
 * modules are cached once in Awake, and SetLightRate and SetHeavyRate write the rate and start or
 * stop emission only when the on/off state changes. Missing health, a non-positive MaxHP or a dead
 * player all zero both systems.
 */
using UnityEngine;

public class PlayerSmokeVisual : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private PlayerHealth health;

    [Header("Smoke Particle Systems")]
    [SerializeField] private ParticleSystem smokeLight;
    [SerializeField] private ParticleSystem smokeHeavy;

    [Header("HP Thresholds")]
    [Range(0f, 1f)]
    [SerializeField] private float lightSmokeHpPercent = 0.70f;      // 70% и ниже - лёгкий дым
    [Range(0f, 1f)]
    [SerializeField] private float heavySmokeHpPercent = 0.40f;      // 40% и ниже - тяжёлый дым
    [Range(0f, 1f)]
    [SerializeField] private float criticalSmokeHpPercent = 0.20f;   // 20% и ниже - усиленный тяжёлый дым

    [Header("Emission Rates")]
    [SerializeField] private float lightRate = 6f;
    [SerializeField] private float mediumLightRate = 10f;
    [SerializeField] private float heavyRate = 14f;
    [SerializeField] private float criticalHeavyRate = 22f;

    /// <summary>
    /// Cached in Awake and written through on every rate change. They stay default when the
    /// matching system is null, and the setters return early in that case.
    /// </summary>
    private ParticleSystem.EmissionModule lightEmission;
    private ParticleSystem.EmissionModule heavyEmission;

    private void Awake()
    {
        // Resolves health before the first ApplySmoke so the initial frame already shows the right
        // smoke level.
        CacheRefsIfNeeded();

        if (smokeLight != null)
            lightEmission = smokeLight.emission;

        if (smokeHeavy != null)
            heavyEmission = smokeHeavy.emission;

        ApplySmoke();
    }

    private void Update()
    {
        ApplySmoke();
    }

    private void CacheRefsIfNeeded()
    {
        if (health == null)
            health = GetComponent<PlayerHealth>();
    }

    private void ApplySmoke()
    {
        // Guards the division below against a zero or negative MaxHP.
        if (health == null || health.MaxHP <= 0)
        {
            SetLightRate(0f);
            SetHeavyRate(0f);
            return;
        }

        if (health.IsDead)
        {
            SetLightRate(0f);
            SetHeavyRate(0f);
            return;
        }

        // The cast keeps the division in floating point. Example: CurrentHP 3 of MaxHP 10 gives
        // 0.3, which skips the 0.2 band and lands in the 0.4 band, giving light rate 10 and heavy
        // rate 14.
        float hpPercent = (float)health.CurrentHP / health.MaxHP;

        // HP <= 20% - критично, среднй + усиленный тяжёлый
        if (hpPercent <= criticalSmokeHpPercent)
        {
            SetLightRate(mediumLightRate);
            SetHeavyRate(criticalHeavyRate);
            return;
        }

        // HP <= 40% - средний + тяжёлый
        if (hpPercent <= heavySmokeHpPercent)
        {
            SetLightRate(mediumLightRate);
            SetHeavyRate(heavyRate);
            return;
        }

        // HP 40%..70% - лёгкий дым
        if (hpPercent <= lightSmokeHpPercent)
        {
            SetLightRate(lightRate);
            SetHeavyRate(0f);
            return;
        }

        // HP > 70% - корабль рабочий, дыма нет
        SetLightRate(0f);
        SetHeavyRate(0f);
    }

    /// <summary>
    /// ApplySmoke calls this every frame, so Play and Stop run only when the playing state
    /// disagrees with the requested rate. StopEmitting halts new particles but leaves existing ones
    /// to finish their lifetime.
    /// </summary>
    private void SetLightRate(float rate)
    {
        if (smokeLight == null)
            return;

        lightEmission.rateOverTime = rate;

        if (rate > 0f && !smokeLight.isPlaying)
            smokeLight.Play();

        if (rate <= 0f && smokeLight.isPlaying)
            smokeLight.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }

    private void SetHeavyRate(float rate)
    {
        if (smokeHeavy == null)
            return;

        heavyEmission.rateOverTime = rate;

        if (rate > 0f && !smokeHeavy.isPlaying)
            smokeHeavy.Play();

        if (rate <= 0f && smokeHeavy.isPlaying)
            smokeHeavy.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}
