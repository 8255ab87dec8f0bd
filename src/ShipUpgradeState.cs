/*
 * Holds the bought level of each upgrade and turns those levels into the ship's runtime stats.
 * BuildStats copies base values, then for Hull, Gun, Engine, Reactor, AutoRepair and ArmorPierce
 * in that order replays every level from 1 up to the current one using VerticalSliceBalance level
 * data, and finally clamps the result into fixed minimum ranges.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ShipUpgradeState
{
    // Храним уровни 0..maxLevel (0 = не куплено)
    private readonly Dictionary<ShipUpgradeId, int> _levels = new Dictionary<ShipUpgradeId, int>();

    public int GetLevel(ShipUpgradeId id)
    {
        return _levels.TryGetValue(id, out int v) ? v : 0;
    }

    /// <summary>
    /// Negative levels are stored as 0; there is no upper cap here, because ApplyUpgradeLevels
    /// clamps to maxLevel when stats are built.
    /// </summary>
    public void SetLevel(ShipUpgradeId id, int level)
    {
        _levels[id] = Mathf.Max(0, level);
    }

    public ShipRuntimeStats BuildStats(ShipBaseStatsSO baseStats, ShipUpgradeDatabaseSO database)
    {
        ShipRuntimeStats s = new ShipRuntimeStats();

        // Without base stats a fixed fallback set is returned and no upgrades are applied.
        if (baseStats == null)
        {
            Debug.LogError("[ShipUpgradeState] ShipBaseStatsSO is missing.");
            ApplyEmergencyDefaults(s);
            return s;
        }

        s.maxHp = baseStats.RuntimeMaxHp;
        s.shotsPerSecond = baseStats.RuntimeShotsPerSecond;
        s.damagePerShot = baseStats.RuntimeDamagePerShot;

        s.forwardSpeed = baseStats.RuntimeForwardSpeed;
        s.verticalSpeed = baseStats.RuntimeVerticalSpeed;
        s.verticalAccel = baseStats.RuntimeVerticalAccel;

        // The ultimate and no-delay repair start off and only turn on through upgrade levels
        // (Reactor level 1, or a level with repairNoDelay set).
        s.hasUltimate = false;
        s.ultCooldownSeconds = baseStats.RuntimeUltCooldownSeconds;
        s.ultDurationSeconds = baseStats.RuntimeUltDurationSeconds;

        s.repairSecondsPerHp = baseStats.RuntimeRepairSecondsPerHp;
        s.repairNoDelay = false;
        s.repairHpPerWindow = baseStats.RuntimeRepairHpPerWindow;

        s.damageVsTurretsMultiplier = baseStats.RuntimeDamageVsTurretsMultiplier;
        s.damageVsArmoredMultiplier = baseStats.RuntimeDamageVsArmoredMultiplier;
        s.pierceWeakEnemies = baseStats.RuntimePierceWeakEnemies;
        s.turretHeavyHpReduction = baseStats.RuntimeTurretHeavyHpReduction;
        s.damageVsBossMultiplier = baseStats.RuntimeBossDamageMultiplier;

        // A missing database leaves the base stats, which still pass through Sanitize.
        if (database != null)
        {
            ApplyUpgradeLevels(database, ShipUpgradeId.Hull, ref s);
            ApplyUpgradeLevels(database, ShipUpgradeId.Gun, ref s);
            ApplyUpgradeLevels(database, ShipUpgradeId.Engine, ref s);
            ApplyUpgradeLevels(database, ShipUpgradeId.Reactor, ref s);
            ApplyUpgradeLevels(database, ShipUpgradeId.AutoRepair, ref s);
            ApplyUpgradeLevels(database, ShipUpgradeId.ArmorPierce, ref s);
        }
        else
        {
            Debug.LogError("[ShipUpgradeState] ShipUpgradeDatabaseSO is missing.");
        }

        Sanitize(ref s);

        return s;
    }

    private void ApplyUpgradeLevels(ShipUpgradeDatabaseSO database, ShipUpgradeId id, ref ShipRuntimeStats s)
    {
        // An upgrade with no definition contributes nothing even if a level is saved; the
        // definition only supplies maxLevel, and the stat values come from VerticalSliceBalance.
        ShipUpgradeDefinitionSO def = database.Get(id);
        if (def == null) return;

        int maxLevel = Mathf.Max(1, def.maxLevel);
        // E.g. saved level 7 with maxLevel 4 applies levels 1 to 4; saved level 0 applies none.
        int currentLevel = Mathf.Clamp(GetLevel(id), 0, maxLevel);

        // Levels stack: Gun at level 2 with fireRateMultiplier 1.2 on each level turns 2 shots/s
        // into 2 × 1.2 × 1.2 = 2.88.
        for (int level = 1; level <= currentLevel; level++)
        {
            ShipUpgradeDefinitionSO.LevelData ld = VerticalSliceBalance.GetUpgradeLevelData(id, level);
            ApplyOneLevel(id, level, ld, ref s);
        }
    }

    private static void ApplyOneLevel(
        ShipUpgradeId id,
        int level,
        ShipUpgradeDefinitionSO.LevelData ld,
        ref ShipRuntimeStats s)
    {
        if (ld.addMaxHp != 0)
            s.maxHp += ld.addMaxHp;

        // The 0.0001 threshold makes a zero (unset) multiplier mean no change instead of zeroing
        // the stat.
        if (ld.fireRateMultiplier > 0.0001f)
            s.shotsPerSecond *= ld.fireRateMultiplier;

        if (ld.verticalSpeedMultiplier > 0.0001f)
            s.verticalSpeed *= ld.verticalSpeedMultiplier;

        if (ld.verticalAccelMultiplier > 0.0001f)
            s.verticalAccel *= ld.verticalAccelMultiplier;

        // Owning Reactor at any level turns the ultimate on, since level 1 is replayed first.
        if (id == ShipUpgradeId.Reactor && level == 1)
            s.hasUltimate = true;

        if (ld.ultCooldownMultiplier > 0.0001f)
            s.ultCooldownSeconds *= ld.ultCooldownMultiplier;

        if (Mathf.Abs(ld.ultDurationAddSeconds) > 0.0001f)
            s.ultDurationSeconds += ld.ultDurationAddSeconds;

        // Repair values replace rather than stack, so the last applied level with a non-zero value
        // wins, e.g. 6 then 5 then 4 seconds per HP ends at 4.
        if (ld.repairHpPerWindow > 0)
            s.repairHpPerWindow = ld.repairHpPerWindow;

        if (ld.repairSecondsPerHp > 0.0001f)
            s.repairSecondsPerHp = ld.repairSecondsPerHp;

        if (ld.repairNoDelay)
            s.repairNoDelay = true;

        if (ld.damageVsTurretsMultiplier > 0.0001f)
            s.damageVsTurretsMultiplier *= ld.damageVsTurretsMultiplier;

        if (ld.damageVsArmoredMultiplier > 0.0001f)
            s.damageVsArmoredMultiplier *= ld.damageVsArmoredMultiplier;

        // Pierce count and turret HP reduction keep the largest value seen across levels instead
        // of summing.
        if (ld.pierceWeakEnemies != 0)
            s.pierceWeakEnemies = Mathf.Max(s.pierceWeakEnemies, ld.pierceWeakEnemies);

        if (ld.turretHeavyHpReduction > 0.0001f)
            s.turretHeavyHpReduction = Mathf.Max(s.turretHeavyHpReduction, ld.turretHeavyHpReduction);

        if (ld.damageVsBossMultiplier > 0.0001f)
            s.damageVsBossMultiplier *= ld.damageVsBossMultiplier;
    }

    /// <summary>
    /// Applies floors so no stat ends at zero or below. turretHeavyHpReduction is clamped to 0..1,
    /// e.g. 1.3 becomes 1, and repairHpPerWindow may stay 0.
    /// </summary>
    private static void Sanitize(ref ShipRuntimeStats s)
    {
        s.maxHp = Mathf.Max(1, s.maxHp);
        s.damagePerShot = Mathf.Max(1, s.damagePerShot);
        s.shotsPerSecond = Mathf.Max(0.1f, s.shotsPerSecond);

        s.forwardSpeed = Mathf.Max(0.1f, s.forwardSpeed);
        s.verticalSpeed = Mathf.Max(0.1f, s.verticalSpeed);
        s.verticalAccel = Mathf.Max(0.1f, s.verticalAccel);

        s.ultCooldownSeconds = Mathf.Max(0.1f, s.ultCooldownSeconds);
        s.ultDurationSeconds = Mathf.Max(0.05f, s.ultDurationSeconds);

        s.repairSecondsPerHp = Mathf.Max(0.2f, s.repairSecondsPerHp);
        s.repairHpPerWindow = Mathf.Max(0, s.repairHpPerWindow);

        s.damageVsTurretsMultiplier = Mathf.Max(0.01f, s.damageVsTurretsMultiplier);
        s.damageVsArmoredMultiplier = Mathf.Max(0.01f, s.damageVsArmoredMultiplier);
        s.pierceWeakEnemies = Mathf.Max(0, s.pierceWeakEnemies);
        s.turretHeavyHpReduction = Mathf.Clamp01(s.turretHeavyHpReduction);
        s.damageVsBossMultiplier = Mathf.Max(0.01f, s.damageVsBossMultiplier);
    }

    /// <summary>
    /// Fallback values for a missing ShipBaseStatsSO; they skip Sanitize and already sit inside its
    /// ranges.
    /// </summary>
    private static void ApplyEmergencyDefaults(ShipRuntimeStats s)
    {
        s.maxHp = 1;
        s.shotsPerSecond = 1f;
        s.damagePerShot = 1;
        s.forwardSpeed = 5f;
        s.verticalSpeed = 3f;
        s.verticalAccel = 25f;

        s.hasUltimate = false;
        s.ultCooldownSeconds = 11f;
        s.ultDurationSeconds = 1f;

        s.repairSecondsPerHp = 6f;
        s.repairHpPerWindow = 0;
        s.repairNoDelay = false;

        s.damageVsTurretsMultiplier = 1f;
        s.damageVsArmoredMultiplier = 1f;
        s.pierceWeakEnemies = 0;
        s.turretHeavyHpReduction = 0f;
        s.damageVsBossMultiplier = 1f;
    }
}
