using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The ScriptableObject assets the scene and prefabs reference, loaded from the output's Data/*.json
/// (what the .asset files would hold). The threat archive database fills itself.
/// </summary>
internal static class Data
{
    internal static ShipUpgradeDatabaseSO UpgradeDatabase { get; private set; }
    internal static ShipBaseStatsSO BaseStats { get; private set; }
    internal static MetaRewardBalanceSO RewardBalance { get; private set; }
    internal static RunContractDatabaseSO ContractDatabase { get; private set; }
    internal static AchievementDatabaseSO AchievementDatabase { get; private set; }
    internal static ThreatArchiveDatabaseSO ThreatArchiveDatabase { get; private set; }

    /// <summary>Every loaded asset, for the host's call command.</summary>
    internal static readonly List<ScriptableObject> All = new List<ScriptableObject>();

    /// <summary>Loads fresh assets, as a new start of the game would.</summary>
    internal static void Load()
    {
        All.Clear();
        UpgradeDatabase = Add(ScriptableObject.CreateInstance<ShipUpgradeDatabaseSO>(), "ShipUpgradeDatabase");
        foreach (ShipUpgradeId id in Enum.GetValues(typeof(ShipUpgradeId)))
        {
            UpgradeDatabase.upgrades.Add(FromJson<ShipUpgradeDefinitionSO>("ShipUpgrade_" + id));
        }
        BaseStats = FromJson<ShipBaseStatsSO>("ShipBaseStats");
        RewardBalance = FromJson<MetaRewardBalanceSO>("MetaRewardBalance");
        ContractDatabase = FromJson<RunContractDatabaseSO>("RunContractDatabase");
        AchievementDatabase = FromJson<AchievementDatabaseSO>("AchievementDatabase");
        ThreatArchiveDatabase = Add(ScriptableObject.CreateInstance<ThreatArchiveDatabaseSO>(), "ThreatArchiveDatabase");
        ThreatArchiveDatabase.FillDefaultEntries();
    }

    private static T FromJson<T>(string name) where T : ScriptableObject
    {
        T asset = ScriptableObject.CreateInstance<T>();
        JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name + ".json")), asset);
        return Add(asset, name);
    }

    private static T Add<T>(T asset, string name) where T : ScriptableObject
    {
        asset.name = name;
        All.Add(asset);
        return asset;
    }
}
