/*
 * Asset that holds the ship's base numbers in serialized fields, editable per asset in the
 * inspector. The Runtime properties do not read those fields. Each returns the matching constant
 * from VerticalSliceBalance, so they give the same values whatever the asset contains. Two fields,
 * basePierceWeakEnemies and baseTurretHeavyHpReduction, are clamped by Min and Range attributes
 * only in the inspector.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Ship/Base Stats", fileName = "ShipBaseStats")]
public class ShipBaseStatsSO : ScriptableObject
{
    /// <summary>
    /// This field has no Min attribute, so the inspector accepts negative values here.
    /// </summary>
    public int baseRepairHpPerWindow = 0;

    [Min(0)] public int basePierceWeakEnemies = 0;
    [Range(0f, 1f)] public float baseTurretHeavyHpReduction = 0f;

    // Compatibility fields for scene/prefab assets that may reference ShipBaseStatsSO,
    // but are not the active combat runtime. The active PlayerHealth/PlayerEnergy/PlayerGun
    // scripts use their own configured values.
    public int RuntimeMaxHp => VerticalSliceBalance.BaseMaxHp;
    public float RuntimeShotsPerSecond => VerticalSliceBalance.BaseShotsPerSecond;
    public int RuntimeDamagePerShot => VerticalSliceBalance.BaseDamagePerShot;
    public float RuntimeForwardSpeed => VerticalSliceBalance.BaseForwardSpeed;
    public float RuntimeVerticalSpeed => VerticalSliceBalance.BaseVerticalSpeed;
    public float RuntimeVerticalAccel => VerticalSliceBalance.BaseVerticalAccel;
    public float RuntimeUltCooldownSeconds => VerticalSliceBalance.BaseUltCooldownSeconds;
    public float RuntimeUltDurationSeconds => VerticalSliceBalance.BaseUltDurationSeconds;
    public float RuntimeRepairSecondsPerHp => VerticalSliceBalance.BaseRepairSecondsPerHp;
    /// <summary>
    /// Returns the VerticalSliceBalance value, not baseRepairHpPerWindow above.
    /// </summary>
    public int RuntimeRepairHpPerWindow => VerticalSliceBalance.BaseRepairHpPerWindow;
    public float RuntimeDamageVsTurretsMultiplier => VerticalSliceBalance.BaseDamageVsTurretsMultiplier;
    public float RuntimeDamageVsArmoredMultiplier => VerticalSliceBalance.BaseDamageVsArmoredMultiplier;
    public int RuntimePierceWeakEnemies => VerticalSliceBalance.BasePierceWeakEnemies;
    public float RuntimeTurretHeavyHpReduction => VerticalSliceBalance.BaseTurretHeavyHpReduction;
    public float RuntimeBossDamageMultiplier => VerticalSliceBalance.BaseBossDamageMultiplier;

    [Header("Hull — release fallback")]
    [Min(1)] public int baseMaxHp = 5;

    [Header("Gun — release fallback")]
    [Min(0.1f)] public float baseShotsPerSecond = 2f;
    [Min(1)] public int baseDamagePerShot = 1;

    [Header("Movement — release fallback")]
    [Min(0.1f)] public float baseForwardSpeed = 5.0f;
    [Min(0.1f)] public float baseVerticalSpeed = 3.0f;
    [Tooltip("Скорость набора/сброса вертикальной скорости. Чем больше — тем меньше инерции.")]
    [Min(0.1f)] public float baseVerticalAccel = 25f;

    [Header("Reactor / Ultimate — release fallback")]
    [Min(0.1f)] public float baseUltCooldownSeconds = 11f;
    [Min(0.1f)] public float baseUltDurationSeconds = 1f;

    [Header("Auto Repair — release fallback")]
    [Tooltip("Секунд на восстановление 1 HP для старой системы ремонта.")]
    [Min(0.1f)] public float baseRepairSecondsPerHp = 6f;

    [Header("Armor Pierce / Anti-Armor — release fallback")]
    [Range(0f, 3f)] public float baseDamageVsTurretsMultiplier = 1f;
    [Range(0f, 3f)] public float baseDamageVsArmoredMultiplier = 1f;
    [Range(0f, 3f)] public float baseBossDamageMultiplier = 1f;
}
