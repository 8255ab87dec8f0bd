using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Jobs 31-34: meta progression, threat archive, achievements and run contracts.</summary>
public class MetaJobTests : FlowSceneTest
{
    private const string MetaKey = "META_PROGRESSION_SAVE_V1";

    private static MetaProgressionSaveData SavedMeta()
    {
        return JsonUtility.FromJson<MetaProgressionSaveData>(PlayerPrefs.GetString(MetaKey, string.Empty));
    }

    /// <summary>Runs until wave 1 is cleared: the ship's gun destroys both of its drones.</summary>
    private static void ClearFirstWave()
    {
        StartRun();
        Run("wait 5.5");
    }

    // Job 31
    [Fact]
    public void Job31_RunKillsAreSavedAsMetaJsonRestoredOnTheNextStartAndResetClearsThem()
    {
        ClearFirstWave();

        MetaProgressionSaveData saved = SavedMeta();
        Assert.Equal(1, saved.globalStats.totalRuns);
        Assert.Equal(2, saved.globalStats.totalEnemiesKilled);
        Assert.Equal(2, saved.globalStats.mainGunKills);
        Assert.Equal(1, saved.globalStats.totalWavesCleared);
        EnemyArchiveProgressSave drone = Assert.Single(saved.enemyArchive);
        Assert.Equal(("drone", 2, 2), (drone.enemyId, drone.encounterCount, drone.killCount));

        // A run that ends on its completed sector records it, and the achievement follows.
        Run("call GameFlowManager.OnSectorCompleted 0");
        Assert.Equal(1, SavedMeta().globalStats.bestCompletedSection);
        Assert.True(MetaProgressionManager.Instance.GetAchievementProgress("best_completed_section_1").completed);

        Restart();
        Assert.Equal(2, MetaStats.totalEnemiesKilled);
        Assert.Equal(2, MetaProgressionManager.Instance.Stats.GetEnemyKillCount("drone"));

        Run("call MetaProgressionManager.ResetAllProgress");
        Assert.Equal(0, MetaStats.totalEnemiesKilled);
        Assert.Empty(SavedMeta().enemyArchive);
        Assert.Equal(0, SavedMeta().globalStats.totalRuns);
    }

    // Job 32
    [Fact]
    public void Job32_ArchiveAnalyzesTheDronesOfARunAndClosingItClearsTheNewBadges()
    {
        ClearFirstWave();
        Restart();
        Assert.Equal("1", Shown("ArchiveNewBadgeCount"));
        Assert.Equal("1", Shown("ArchiveBadgeCount"));

        Run("click ArchiveButton");
        Run("wait 0.5");
        Assert.Equal("DETECTED: 1 / 8", Shown("ArchiveDetectedCount"));
        Assert.Equal("FULLY ANALYZED: 1 / 8", Shown("ArchiveAnalyzedCount"));
        Assert.Equal("DRONE", Shown("NameText"));
        Assert.Equal("ANALYZED", Shown("StateText"));
        Assert.Equal("Encountered: 2   Destroyed: 2", Shown("CountsText"));
        Assert.Equal("NEW", Shown("NewBadgeText"));
        Assert.Equal("UNKNOWN", Shown("StateText", 2));

        Run("click ArchiveCloseButton");
        Run("wait 0.5");
        Assert.Null(Shown("ArchiveNewBadgeCount"));
        Assert.Null(Shown("ArchiveBadgeCount"));
        Assert.True(SavedMeta().enemyArchive.Single().hasBeenSeenInArchive);

        // The database the archive reads holds the eight default entries, which validate cleanly.
        string log = Logged(() => Run("call ThreatArchiveDatabaseSO.ValidateDatabase"));
        Assert.Equal("[ThreatArchiveDatabase] Validation finished. Entries: 8.", log.Trim());

        // An empty slot in the database gets no card, and the list settles on one card per entry.
        Wire.Set(Data.ThreatArchiveDatabase, "entries", Data.ThreatArchiveDatabase.Entries.Append(null).ToList());
        Run("call ThreatArchiveUI.RefreshAll");
        Run("wait 0.1");
        Assert.Equal(8, Find<ThreatArchiveUI>().GetComponentsInChildren<ThreatArchiveEntryUI>(true).Length);
    }

    // Job 33
    [Fact]
    public void Job33_AnalyzedArchiveCompletesAllThreeTiersAndAClaimPaysItsScrap()
    {
        Assert.Null(Shown("AchievementsBadgeCount"));

        // Every threat analyzed: 8 reaches the full-archive targets 3, 6 and 8 at once.
        Run("call MetaProgressDebug.UnlockAllArchiveEntries");
        Assert.Equal("3", Shown("AchievementsBadgeCount"));
        Assert.Equal(new[] { true, true, true }, new[] { 1, 2, 3 }.Select(tier =>
            MetaProgressionManager.Instance.GetAchievementProgress("full_threat_archive_" + tier).completed));

        Assert.Equal("True", Run("call AchievementManager.ClaimReward full_threat_archive_3"));
        Assert.Equal("Coins: 60", Shown("CoinsText"));
        Assert.Equal("2", Shown("AchievementsBadgeCount"));
        Assert.True(SavedMeta().achievements.Single(a => a.achievementId == "full_threat_archive_3").rewardClaimed);
    }

    // Job 34
    [Fact]
    public void Job34_FirstRunGetsTheScriptedContractItsHudCountsKillsAndItsRewardComesAtRunEnd()
    {
        StartRun();
        Assert.Equal("Destroy 5 enemies", Shown("ContractObjective"));
        Assert.Equal("0 / 5", Shown("ContractProgress"));

        // Waves 1 to 3 bring seven enemies; the gun gets the fifth kill in wave 3.
        ShipRun.WaitUntil(() => RunContractManager.Instance.ActiveContract.completed, 30f, "the fifth kill");
        Assert.Equal("CONTRACT COMPLETED", Shown("ContractCompletedText"));
        Assert.Equal("+25 SCRAP", Shown("ContractRewardText"));

        int coins = Find<CurrencyWallet>().Coins;
        PlayerHealth ship = LevelDirector.Instance.GameplayPlayer.GetComponent<PlayerHealth>();
        using (HubLog<ScrapEarnedEvent> earned = HubLog.ScrapEarned())
        {
            // A hit inside the invulnerability window after an enemy's hit is dropped; then another try.
            for (int i = 0; i < 5 && !ship.IsDead; i++)
                Die();
            ScrapEarnedEvent reward = Assert.Single(earned.Items, e => e.source == ScrapEarnSource.ContractReward);
            Assert.Equal(25, reward.amount);
            Assert.False(reward.countsTowardRunContract);
        }
        Assert.True(Find<CurrencyWallet>().Coins >= coins + 25);
        Assert.Equal("CONTRACT: +25 SCRAP", Shown("ResultContractText"));
        RunContractProgressSave saved = SavedMeta().activeRunContract;
        Assert.Equal(("contract_kill_any_5", true, true, true), (saved.contractId, saved.completed, saved.rewardGranted, saved.runFinished));

        // The death moved the scripted sequence on: the shop prepares the second contract.
        Run("click ResultContinueButton");
        Run("wait 1.5");
        Assert.Equal("contract_main_gun_kills_3", RunContractManager.Instance.ActiveContract.contractId);
    }
}
