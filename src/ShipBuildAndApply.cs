/*
 * Builds the ship's runtime stats from saved upgrade levels and pushes them to the player
 * components on the same object. Awake loads a level for every ShipUpgradeId into a
 * ShipUpgradeState. RebuildAndApply then has the state combine base stats with the upgrade
 * database into a ShipRuntimeStats. It trims vertical speed at Engine level 0 and hands the same
 * stats object to the mover, health, gun, ultimate and repair components, then refreshes visuals.
 * DebugAddLevel changes a level, saves it and rebuilds.
 */
using System;
using UnityEngine;

public class ShipBuildAndApply : MonoBehaviour
{
    [Header("Data")]
    [SerializeField] private ShipBaseStatsSO baseStats;
    [SerializeField] private ShipUpgradeDatabaseSO upgradeDb;
    [SerializeField] private PlayerWindowRepair windowRepair;

    [Header("Stock Engine Tuning")]
    [Tooltip("Небольшое снижение вертикальной скорости только на Engine Lv0. Engine Lv1+ используют обычные рассчитанные значения.")]
    [SerializeField, Range(0.5f, 1f)] private float stockVerticalSpeedMultiplier = 0.9f;

    [Header("Debug")]
    [SerializeField] private bool rebuildOnStart = true;

    private ShipUpgradeState _state;
    private ShipRuntimeStats _stats;

    public ShipRuntimeStats Stats => _stats;
    public ShipUpgradeState State => _state;

    /// <summary>
    /// Returns at least 1, even when the database or the definition is missing.
    /// </summary>
    public int GetMaxLevel(ShipUpgradeId id)
    {
        var def = upgradeDb != null ? upgradeDb.Get(id) : null;
        return def != null ? Mathf.Max(1, def.maxLevel) : 1;
    }

    public int GetLevel(ShipUpgradeId id)
    {
        // Returns 0 before Awake has created the state.
        if (_state == null)
            return 0;

        return _state.GetLevel(id);
    }

    private void Awake()
    {
        _state = new ShipUpgradeState();

        // Loops over every enum value, so every upgrade has a level loaded before the first build.
        foreach (ShipUpgradeId id in Enum.GetValues(typeof(ShipUpgradeId)))
            _state.SetLevel(id, ShipUpgradeSave.LoadLevel(id));

        if (rebuildOnStart)
            RebuildAndApply();
    }

    public void RebuildAndApply()
    {
        if (baseStats == null || upgradeDb == null)
        {
            Debug.LogError("[ShipBuildAndApply] Missing baseStats or upgradeDb", this);
            return;
        }

        // Each rebuild replaces _stats. The engine tuning is applied before distribution so that
        // every component receives the reduced speed.
        _stats = _state.BuildStats(baseStats, upgradeDb);
        ApplyStockEngineTuning();

        var mover = GetComponent<ShipMover2D>();
        if (mover != null) mover.ApplyStats(_stats);

        var health = GetComponent<PlayerHealth>();
        if (health != null) health.ApplyStats(_stats);

        var gun = GetComponent<PlayerGun>();
        if (gun != null) gun.ApplyStats(_stats);

        var ult = GetComponent<PlayerUltimate>();
        if (ult != null) ult.ApplyStats(_stats);

        var autoRepair = GetComponent<PlayerAutoRepair>();
        if (autoRepair != null) autoRepair.ApplyStats(_stats);

        // Looks up the component and adds one if none exists, so window repair stats always have a
        // receiver.
        if (windowRepair == null)
            windowRepair = GetComponent<PlayerWindowRepair>();

        if (windowRepair == null)
            windowRepair = gameObject.AddComponent<PlayerWindowRepair>();

        windowRepair.ApplyStats(_stats);

        var visuals = GetComponent<ShipVisualUpgrades>();
        if (visuals != null) visuals.ApplyVisuals(_state, upgradeDb);

        PlayerExhaustVisual exhaustVisual =
            GetComponent<PlayerExhaustVisual>();

        // Passing true asks the exhaust visual to refresh immediately after the upgrade change.
        if (exhaustVisual != null)
            exhaustVisual.RefreshNow(true);

        Debug.Log(
            "[ShipBuildAndApply] Applied stats: " +
            $"HP={_stats.maxHp}, " +
            $"SPS={_stats.shotsPerSecond:F2}, " +
            $"EngineLv={GetLevel(ShipUpgradeId.Engine)}, " +
            $"VSpeed={_stats.verticalSpeed:F2}, " +
            $"VAcc={_stats.verticalAccel:F2}, " +
            $"Ult={_stats.hasUltimate}, " +
            $"RepairWindowHP={_stats.repairHpPerWindow}",
            this
        );
    }

    private void ApplyStockEngineTuning()
    {
        if (_stats == null || _state == null)
            return;

        // Engine levels 1..4 already use calculated speed values.
        // At Engine Lv0 the physically rebalanced stock ship gets a small
        // vertical-speed reduction without changing Engine level values.
        if (_state.GetLevel(ShipUpgradeId.Engine) != 0)
            return;

        // The multiplier acts on freshly built stats each time, so repeated rebuilds do not
        // compound it. Example: 3.0 × 0.9 gives 2.7.
        _stats.verticalSpeed *= Mathf.Clamp(
            stockVerticalSpeedMultiplier,
            0.5f,
            1f);
    }

    public void DebugAddLevel(ShipUpgradeId id, int delta = 1)
    {
        if (upgradeDb == null || _state == null) return;
        var def = upgradeDb.Get(id);
        if (def == null) return;

        // Clamped to the definition's maxLevel and not floored at 1 as in GetMaxLevel. Example:
        // level 3, delta 2 and maxLevel 4 gives 4. The level is saved before the rebuild, so the
        // change persists.
        int next = Mathf.Clamp(_state.GetLevel(id) + delta, 0, def.maxLevel);
        _state.SetLevel(id, next);
        ShipUpgradeSave.SaveLevel(id, next);
        RebuildAndApply();
    }
}
