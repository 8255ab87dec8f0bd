/*
 * Gathers the game's balance numbers as constants and per-level tables, and turns upgrade ids and
 * levels into costs and stat modifiers. The cost tables and per-level stat tables hold seven
 * entries each, one per upgrade level. Lookups clamp the level into that range instead of failing.
 * The class also tracks a fixed sequence of scripted contracts through a step counter stored in
 * PlayerPrefs; AdvanceContractSequence increments the counter and GetCurrentScriptedContractId
 * reads it.
 */
using UnityEngine;

public static class VerticalSliceBalance
{
    public const bool Enabled = true;

    /// <summary>
    /// GetUpgradeLevelData clamps levels to this value, which matches the seven entries of each
    /// per-level table.
    /// </summary>
    public const int UpgradeMaxLevel = 7;
    public const int VirtualCompletedSectionCount = 3;

    public const int BaseMaxHp = 6;
    public const float BaseShotsPerSecond = 2f;
    public const int BaseDamagePerShot = 1;
    public const float BaseForwardSpeed = 5f;
    public const float BaseVerticalSpeed = 3f;
    public const float BaseVerticalAccel = 25f;
    public const float BaseUltCooldownSeconds = 11f;
    public const float BaseUltDurationSeconds = 1f;

    public const float BaseRepairSecondsPerHp = 6f;
    public const int BaseRepairHpPerWindow = 0;
    public const float BaseDamageVsTurretsMultiplier = 1f;
    public const float BaseDamageVsArmoredMultiplier = 1f;
    public const int BasePierceWeakEnemies = 0;
    public const float BaseTurretHeavyHpReduction = 0f;
    public const float BaseBossDamageMultiplier = 1f;

    public const int DeathScrapReward = 12;
    public const int SectorClearScrapReward = 30;
    public const int CaveScrapPerKill = 4;
    public const int AchievementTier1Reward = 15;
    public const int AchievementTier2Reward = 30;
    public const int AchievementTier3Reward = 60;
    public const int SpecialAchievementReward = 50;

    public const int EasyContractReward = 25;
    public const int MediumContractReward = 35;
    public const int HardContractReward = 45;
    public const int ScrapContractTarget = 40;
    public const int RepairContractTarget = 1;

    public static readonly int[] GunVisualUnlockLevels = { 1, 2, 3, 4 };
    public static readonly int[] UltimateVisualUnlockLevels = { 1, 2, 3, 4, 5 };
    public static readonly int[] EngineVisualUnlockLevels = { 1, 2, 3, 4 };
    public static readonly int[] ArmorVisualUnlockLevels = { 1, 2, 3, 4 };

    /// <summary>
    /// Cost tables are indexed by the level being bought minus one, so entry 0 is the price of
    /// level 1.
    /// </summary>
    private static readonly int[] HullCosts = { 20, 45, 80, 125, 180, 240, 310 };
    private static readonly int[] GunCosts = { 20, 45, 80, 125, 180, 240, 310 };
    private static readonly int[] EngineCosts = { 20, 40, 75, 115, 165, 225, 295 };
    private static readonly int[] ReactorCosts = { 25, 50, 85, 130, 185, 245, 315 };
    private static readonly int[] AutoRepairCosts = { 25, 50, 85, 130, 185, 245, 315 };
    private static readonly int[] ArmorPierceCosts = { 25, 50, 85, 130, 185, 245, 315 };

    /// <summary>
    /// Entry i applies to upgrade level i + 1, as read by GetUpgradeLevelData.
    /// </summary>
    private static readonly float[] GunFireRateMultipliers = { 1.20f, 1.18f, 1.16f, 1.14f, 1.12f, 1.10f, 1.08f };
    private static readonly float[] EngineSpeedMultipliers = { 1.15f, 1.12f, 1.10f, 1.08f, 1.06f, 1.05f, 1.04f };
    private static readonly float[] EngineAccelMultipliers = { 1.12f, 1.10f, 1.08f, 1.06f, 1.05f, 1.04f, 1.03f };
    private static readonly float[] ReactorCooldownMultipliers = { 0f, 0.85f, 0.90f, 0.90f, 0.90f, 0.92f, 0.92f };
    private static readonly float[] ReactorDurationAdds = { 0f, 0.15f, 0.15f, 0.20f, 0.20f, 0.20f, 0.25f };

    private static readonly int[] RepairHpPerWindow = { 1, 2, 2, 3, 3, 4, 5 };
    private static readonly float[] RepairSecondsPerHp = { 6f, 5.5f, 5f, 4.5f, 4f, 3.5f, 3f };
    private static readonly float[] TurretDamageMultipliers = { 1.25f, 1.15f, 1.12f, 1.10f, 1.08f, 1.06f, 1.05f };
    private static readonly float[] ArmoredDamageMultipliers = { 1.15f, 1.12f, 1.10f, 1.08f, 1.07f, 1.06f, 1.05f };
    private static readonly int[] WeakEnemyPierce = { 0, 1, 1, 2, 2, 3, 3 };
    private static readonly float[] TurretHeavyHpReduction = { 0.10f, 0.15f, 0.20f, 0.25f, 0.30f, 0.35f, 0.40f };
    private static readonly float[] BossDamageMultipliers = { 1.05f, 1.05f, 1.05f, 1.05f, 1.04f, 1.04f, 1.04f };

    /// <summary>
    /// Contracts are offered in this order, one per step of the saved sequence; the step value is
    /// the index into this array.
    /// </summary>
    private static readonly string[] ScriptedContractIds =
    {
        "contract_kill_any_5",
        "contract_main_gun_kills_3",
        "contract_clear_wave_1",
        "contract_collect_scrap",
        "contract_wave_half_hp"
    };

    /// <summary>
    /// PlayerPrefs key holding the current step in ScriptedContractIds.
    /// </summary>
    private const string ContractSequenceStepKey = "VERTICAL_SLICE_CONTRACT_STEP_V3";

    public static int GetUpgradeCost(ShipUpgradeId id, int nextLevel)
    {
        int[] costs;
        switch (id)
        {
            case ShipUpgradeId.Hull: costs = HullCosts; break;
            case ShipUpgradeId.Gun: costs = GunCosts; break;
            case ShipUpgradeId.Engine: costs = EngineCosts; break;
            case ShipUpgradeId.Reactor: costs = ReactorCosts; break;
            case ShipUpgradeId.AutoRepair: costs = AutoRepairCosts; break;
            case ShipUpgradeId.ArmorPierce: costs = ArmorPierceCosts; break;
            // Ids without a table of their own are priced with the reactor costs.
            default: costs = ReactorCosts; break;
        }

        // Out-of-range levels are clamped, not rejected: Engine with nextLevel 3 gives index 2 and
        // cost 75, nextLevel 0 prices as level 1 (20), and nextLevel 9 prices as level 7 (295).
        int index = Mathf.Clamp(nextLevel - 1, 0, costs.Length - 1);
        return costs[index];
    }

    public static ShipUpgradeDefinitionSO.LevelData GetUpgradeLevelData(ShipUpgradeId id, int level)
    {
        // Level is clamped to 1..7 before indexing, so level 0 reads the level 1 entry; e.g. Gun
        // level 3 gives index 2 and fireRateMultiplier 1.16.
        int index = Mathf.Clamp(level, 1, UpgradeMaxLevel) - 1;
        // Fields not set for the chosen id keep LevelData's own defaults.
        var data = new ShipUpgradeDefinitionSO.LevelData();

        switch (id)
        {
            case ShipUpgradeId.Hull:
                // Hull gives a flat one extra max HP at every level, regardless of the index.
                data.addMaxHp = 1;
                break;
            case ShipUpgradeId.Gun:
                data.fireRateMultiplier = GunFireRateMultipliers[index];
                break;
            case ShipUpgradeId.Engine:
                data.verticalSpeedMultiplier = EngineSpeedMultipliers[index];
                data.verticalAccelMultiplier = EngineAccelMultipliers[index];
                break;
            case ShipUpgradeId.Reactor:
                data.ultCooldownMultiplier = ReactorCooldownMultipliers[index];
                data.ultDurationAddSeconds = ReactorDurationAdds[index];
                break;
            case ShipUpgradeId.AutoRepair:
                data.repairSecondsPerHp = RepairSecondsPerHp[index];
                data.repairHpPerWindow = RepairHpPerWindow[index];
                data.repairNoDelay = false;
                break;
            case ShipUpgradeId.ArmorPierce:
                data.damageVsTurretsMultiplier = TurretDamageMultipliers[index];
                data.damageVsArmoredMultiplier = ArmoredDamageMultipliers[index];
                data.pierceWeakEnemies = WeakEnemyPierce[index];
                data.turretHeavyHpReduction = TurretHeavyHpReduction[index];
                data.damageVsBossMultiplier = BossDamageMultipliers[index];
                break;
        }

        return data;
    }

    public static int GetContractReward(ContractDifficulty difficulty)
    {
        switch (difficulty)
        {
            case ContractDifficulty.Medium: return MediumContractReward;
            case ContractDifficulty.Hard: return HardContractReward;
            // Any difficulty other than Medium or Hard, including Easy, pays the easy reward.
            default: return EasyContractReward;
        }
    }

    public static int GetAchievementReward(int tier)
    {
        switch (tier)
        {
            case 1: return AchievementTier1Reward;
            case 2: return AchievementTier2Reward;
            case 3: return AchievementTier3Reward;
            // Tiers outside 1..3 return 0.
            default: return 0;
        }
    }

    public static string GetCurrentScriptedContractId()
    {
        if (ScriptedContractIds == null || ScriptedContractIds.Length == 0)
            return string.Empty;

        // Once the stored step reaches five or more, past the last entry, no contract id is
        // returned; a negative stored step also yields an empty id.
        int step = PlayerPrefs.GetInt(ContractSequenceStepKey, 0);
        if (step < 0 || step >= ScriptedContractIds.Length)
            return string.Empty;

        return ScriptedContractIds[step];
    }

    public static int GetCurrentContractSequenceStep()
    {
        // Negative stored values read as 0, so advancing from a negative stored value lands on 1.
        return Mathf.Max(0, PlayerPrefs.GetInt(ContractSequenceStepKey, 0));
    }

    public static void AdvanceContractSequence()
    {
        // The counter has no upper cap and is saved at once; after the fifth advance it reads 5,
        // and GetCurrentScriptedContractId returns an empty id from then on.
        int next = GetCurrentContractSequenceStep() + 1;
        PlayerPrefs.SetInt(ContractSequenceStepKey, next);
        PlayerPrefs.Save();
    }
}
