/*
 * Builds a debug text panel showing coins, player HP, saved upgrade levels and ship stats, rebuilt
 * at a fixed unscaled interval. Stats come from the spawned ship's ShipBuildAndApply when one
 * exists. Otherwise they are computed from the saved levels with the base stats and upgrade
 * database, so the panel still fills without a ship. The player and the builder are looked up
 * again on each refresh, while the wallet and the text are found once in Awake.
 */
using TMPro;
using UnityEngine;

public class ShipHudDebugUI : MonoBehaviour
{
    [Header("Update")]
    [SerializeField] float refreshInterval = 0.2f;

    [Header("Data (for offline calc)")]
    [SerializeField] ShipBaseStatsSO baseStats;
    [SerializeField] ShipUpgradeDatabaseSO upgradeDb;

    [Header("Optional refs (auto-find)")]
    [SerializeField] CurrencyWallet wallet;
    [SerializeField] TMP_Text text;

    float nextRefreshTime;

    void Awake()
    {
        if (text == null) text = GetComponentInChildren<TMP_Text>(true);
        if (wallet == null) wallet = FindFirstObjectByType<CurrencyWallet>(FindObjectsInactive.Include);
        // Zero means the first Update refreshes right away.
        nextRefreshTime = 0f;
    }

    void Update()
    {
        // Unscaled time keeps the panel updating while the game runs with a time scale of zero.
        if (Time.unscaledTime < nextRefreshTime) return;
        nextRefreshTime = Time.unscaledTime + refreshInterval;

        if (text == null) return;

        // Searched on every refresh instead of cached, so a ship spawned or destroyed later is
        // picked up; the scene search runs once per interval.
        PlayerHealth player = FindFirstObjectByType<PlayerHealth>(FindObjectsInactive.Include);
        ShipBuildAndApply apply = FindFirstObjectByType<ShipBuildAndApply>(FindObjectsInactive.Include);

        System.Text.StringBuilder sb = new System.Text.StringBuilder(800);

        // Wallet
        if (wallet != null)
            sb.AppendLine($"COINS: {wallet.Coins}");
        else
            sb.AppendLine("COINS: <no wallet>");

        sb.AppendLine();

        // Player HP (only exists in Play)
        if (player != null)
            sb.AppendLine($"PLAYER HP: {player.CurrentHP}/{player.MaxHP}");
        else
            sb.AppendLine("PLAYER HP: <no player (in shop)>");

        sb.AppendLine();

        // Upgrade levels from prefs
        sb.AppendLine("UPGRADES (saved levels):");
        AppendLevelFromPrefs(sb, "1 Hull", ShipUpgradeId.Hull);
        AppendLevelFromPrefs(sb, "2 Gun", ShipUpgradeId.Gun);
        AppendLevelFromPrefs(sb, "3 Engine", ShipUpgradeId.Engine);
        AppendLevelFromPrefs(sb, "4 Reactor", ShipUpgradeId.Reactor);
        AppendLevelFromPrefs(sb, "5 AutoRepair", ShipUpgradeId.AutoRepair);
        AppendLevelFromPrefs(sb, "6 ArmorPierce", ShipUpgradeId.ArmorPierce);

        sb.AppendLine();

        // Runtime stats
        ShipRuntimeStats stats = null;

        if (apply != null && apply.Stats != null)
        {
            stats = apply.Stats;
            sb.AppendLine("RUNTIME STATS: (from spawned ship)");
        }
        else if (baseStats != null && upgradeDb != null)
        {
            // Offline calc in Shop scene: no player spawned
            ShipUpgradeState tempState = new ShipUpgradeState();
            // Loads the saved level for every ShipUpgradeId value into a fresh state, then builds
            // stats from it with the assigned assets.
            foreach (ShipUpgradeId id in System.Enum.GetValues(typeof(ShipUpgradeId)))
                tempState.SetLevel(id, ShipUpgradeSave.LoadLevel(id));

            stats = tempState.BuildStats(baseStats, upgradeDb);
            sb.AppendLine("RUNTIME STATS: (offline calc, no player)");
        }
        else
        {
            sb.AppendLine("RUNTIME STATS: <missing baseStats or upgradeDb>");
        }

        if (stats != null)
        {
            sb.AppendLine($"MaxHP: {stats.maxHp}");
            sb.AppendLine($"ShotsPerSecond: {stats.shotsPerSecond:0.00}");
            sb.AppendLine($"DamagePerShot: {stats.damagePerShot}");
            sb.AppendLine($"ForwardSpeed: {stats.forwardSpeed:0.00}");
            sb.AppendLine($"VerticalSpeed: {stats.verticalSpeed:0.00}");
            sb.AppendLine($"VerticalAccel: {stats.verticalAccel:0.00}");
            sb.AppendLine();

            sb.AppendLine("ULTIMATE:");
            sb.AppendLine("Installed: " + (stats.hasUltimate ? "YES" : "NO"));
            sb.AppendLine($"Cooldown: {stats.ultCooldownSeconds:0.00}s");
            sb.AppendLine($"Duration: {stats.ultDurationSeconds:0.00}s");
            sb.AppendLine();

            sb.AppendLine("AUTO REPAIR:");
            sb.AppendLine($"1 HP / {stats.repairSecondsPerHp:0.00}s");
            sb.AppendLine("NoDelay: " + (stats.repairNoDelay ? "YES" : "NO"));
            sb.AppendLine();

            sb.AppendLine("ARMOR PIERCE:");
            sb.AppendLine($"vs Turret x{stats.damageVsTurretsMultiplier:0.00}");
            sb.AppendLine($"vs Armored x{stats.damageVsArmoredMultiplier:0.00}");
            sb.AppendLine($"vs Boss x{stats.damageVsBossMultiplier:0.00}");
            sb.AppendLine($"PierceWeak: {stats.pierceWeakEnemies}");
            // The reduction is a fraction, so 0.25 prints as -25%.
            sb.AppendLine($"Turret/Heavy HP -{stats.turretHeavyHpReduction * 100f:0}%");
        }

        text.text = sb.ToString();
    }

    /// <summary>
    /// Prints the level over the maximum, such as 3/5. A missing database or definition, or a
    /// maximum of zero, prints 3/? instead.
    /// </summary>
    void AppendLevelFromPrefs(System.Text.StringBuilder sb, string label, ShipUpgradeId id)
    {
        int level = ShipUpgradeSave.LoadLevel(id);

        // If upgradeDb assigned, show /maxLevel too
        int max = 0;
        if (upgradeDb != null)
        {
            ShipUpgradeDefinitionSO def = upgradeDb.Get(id);
            max = def != null ? def.maxLevel : 0;
        }

        if (max > 0)
            sb.AppendLine($"{label}: {level}/{max}");
        else
            sb.AppendLine($"{label}: {level}/?");
    }
}
