/*
 * Drives the meta-progression managers directly and through GameplayEventHub, and checks the rules
 * they keep. Contracts must come in a scripted order, then in weighted picks that avoid repeats
 * and upgrade-locked entries, and must pay only when a run ends. Achievement tiers unlock in a
 * chain and pay once per claim. The archive counts only encounters and kills reported inside a
 * run. Texts fall back from the chosen language to English, then to the caller's fallback, then to
 * the key. Each test starts on a scene built by the SceneTest constructor, so singletons such as
 * RunContractManager.Instance and the saves are fresh at its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Rules under the meta jobs, driven through the scene's managers and the event hub: contract
/// selection and progress, achievement tiers and rewards, archive states, localization fallback.
/// </summary>
public class MetaRulesTests : SceneTest
{
    /// <summary>
    /// The ids the first five PrepareNextRun calls must return, in order, when the scripted step is
    /// advanced after each call; the selection test compares the first picks against this array
    /// element by element.
    /// </summary>
    private static readonly string[] ScriptedContracts =
    {
        "contract_kill_any_5",
        "contract_main_gun_kills_3",
        "contract_clear_wave_1",
        "contract_collect_scrap",
        "contract_wave_half_hp"
    };

    // ---- contract selection and progress ----

    [Fact]
    public void ScriptedContractsComeFirstInOrderThenWeightedPicksSkipTheLastTwoAndLockedOnes()
    {
        RunContractManager contracts = RunContractManager.Instance;
        List<string> picks = new List<string>();
        // Twenty-five rounds in all: five for the scripted part, then twenty weighted picks,
        // enough to catch a repeat.
        for (int i = 0; i < ScriptedContracts.Length + 20; i++)
        {
            contracts.PrepareNextRun(0, true);
            picks.Add(contracts.ActiveContract.contractId);
            // Advancing here moves the scripted step on, as a death or a cleared section would in
            // play; without it every round would read the same step again.
            VerticalSliceBalance.AdvanceContractSequence();
        }

        // Assert.Equal on sequences compares element by element, so order matters as well as
        // membership.
        Assert.Equal(ScriptedContracts, picks.Take(ScriptedContracts.Length));
        // Starting at index 5 means the first weighted pick is also checked against the last two
        // scripted ones (picks[4] and picks[3]).
        for (int i = ScriptedContracts.Length; i < picks.Count; i++)
        {
            Assert.DoesNotContain(picks[i], new[] { picks[i - 1], picks[i - 2] });
        }
        // The ultimate and repair contracts need the Reactor and AutoRepair upgrades, which the
        // fresh save does not have.
        Assert.DoesNotContain("contract_use_ultimate_1", picks);
        // Both locked ids are checked over all twenty-five picks, so neither may appear even once.
        Assert.DoesNotContain("contract_repair_hp", picks);
        // Saving a Reactor level after the loop makes the ultimate contract available on the next
        // query, which shows that the lock reads the saved upgrade level when asked rather than
        // once at start.
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Reactor, 1);
        Assert.Contains(contracts.GetAvailableContracts(0), c => c.contractId == "contract_use_ultimate_1");
    }

    [Fact]
    public void MainGunContractCountsOnlyMainGunKillsAndPaysOnceWhenTheRunEnds()
    {
        RunContractManager contracts = RunContractManager.Instance;
        CurrencyWallet wallet = Find<CurrencyWallet>();
        // One advance from step 0 puts the sequence at step 1, the second scripted contract.
        VerticalSliceBalance.AdvanceContractSequence();
        contracts.PrepareNextRun(0, true);
        Assert.Equal("contract_main_gun_kills_3", contracts.ActiveContract.contractId);

        // Kills count only after a run has been reported as started.
        GameplayEventHub.ReportRunStarted(0, null, false, false);
        // An ultimate kill is ignored by this contract, so progress stays 0.
        GameplayEventHub.ReportEnemyKilled("drone", 1, KillSource.Ultimate);
        Assert.Equal(0, contracts.GetCurrentProgress());
        // Four main-gun kills (ids 2 to 5) against a target of 3: progress stops at 3 instead of
        // reaching 4.
        for (int id = 2; id <= 5; id++)
        {
            GameplayEventHub.ReportEnemyKilled("drone", id, KillSource.MainGun);
        }
        Assert.Equal(3, contracts.GetCurrentProgress());
        Assert.True(contracts.ActiveContract.completed);
        // Completing the contract pays nothing yet; the wallet still holds 0 until the run ends.
        Assert.Equal(0, wallet.Coins);

        GameplayEventHub.ReportRunEnded(0, RunEndReason.Aborted);
        // A second end report for the same run must not pay again; coins equal exactly one
        // EasyContractReward.
        GameplayEventHub.ReportRunEnded(0, RunEndReason.Aborted);
        Assert.Equal(VerticalSliceBalance.EasyContractReward, wallet.Coins);
        Assert.Equal(VerticalSliceBalance.EasyContractReward, contracts.LastRunResult.rewardAmount);
        // Only a death or a cleared section or level moves the scripted sequence on.
        Assert.Equal(1, VerticalSliceBalance.GetCurrentContractSequenceStep());
    }

    // ---- achievement tiers and rewards ----

    private static AchievementDisplayState[] ScrapTierStates()
    {
        // Display states of tiers 1, 2 and 3 of the scrap achievement, looked up by id and
        // returned in tier order.
        AchievementManager achievements = AchievementManager.Instance;
        return new[] { 1, 2, 3 }
            .Select(tier => achievements.GetDisplayState(achievements.Database.GetById("total_scrap_earned_" + tier)))
            .ToArray();
    }

    [Fact]
    public void HigherTiersStayLockedUntilThePreviousTierIsCompleted()
    {
        AchievementDatabaseSO database = AchievementManager.Instance.Database;
        CurrencyWallet wallet = Find<CurrencyWallet>();
        AchievementDefinition first = database.GetById("total_scrap_earned_1");
        // Tier 1 has no previous tier, so it is never held back by one.
        Assert.Null(database.GetPreviousTier(first));
        Assert.Equal("total_scrap_earned_2", database.GetPreviousTier(database.GetById("total_scrap_earned_3")).achievementId);

        // On a fresh save only tier 1 is in progress; tiers 2 and 3 wait on their predecessors.
        Assert.Equal(new[] { AchievementDisplayState.InProgress, AchievementDisplayState.Locked, AchievementDisplayState.Locked }, ScrapTierStates());

        // Earning exactly tier 1's target completes it and opens tier 2; tier 3 stays locked
        // because tier 2 is not done yet.
        wallet.AddEarned(first.targetValue, ScrapEarnSource.EnemyOrWavePickup);
        Assert.Equal(new[] { AchievementDisplayState.CompletedUnclaimed, AchievementDisplayState.InProgress, AchievementDisplayState.Locked }, ScrapTierStates());

        Assert.True(AchievementManager.Instance.ClaimReward(first.achievementId));
        // Earning tier 3's target on top brings the total to tier 1's target plus tier 3's, enough
        // for both remaining tiers. Tier 3 then shows CompletedUnclaimed while tier 2 is still
        // unclaimed, so unlocking needs the previous tier completed, not claimed.
        wallet.AddEarned(database.GetById("total_scrap_earned_3").targetValue, ScrapEarnSource.EnemyOrWavePickup);
        Assert.Equal(new[] { AchievementDisplayState.Claimed, AchievementDisplayState.CompletedUnclaimed, AchievementDisplayState.CompletedUnclaimed }, ScrapTierStates());
    }

    [Fact]
    public void ClaimPaysTheTierRewardOnceAndRefusesUnknownAndUnfinishedAchievements()
    {
        AchievementManager achievements = AchievementManager.Instance;
        CurrencyWallet wallet = Find<CurrencyWallet>();
        // 100 earned scrap is enough for tier 1 (its claim succeeds below) but not for tier 2.
        wallet.AddEarned(100, ScrapEarnSource.EnemyOrWavePickup);

        // Only events raised inside this block are logged, so the 100 earned above is not among
        // them.
        using (HubLog<ScrapEarnedEvent> earned = HubLog.ScrapEarned())
        {
            // An unknown id and an unfinished tier are refused without paying.
            Assert.False(achievements.ClaimReward("no_such_achievement"));
            Assert.False(achievements.ClaimReward("total_scrap_earned_2"));
            Assert.True(achievements.ClaimReward("total_scrap_earned_1"));
            // A second claim of tier 1, written with a leading space and in upper case, is refused
            // as well, so the single payment below stays single.
            Assert.False(achievements.ClaimReward(" TOTAL_SCRAP_EARNED_1"));

            // Exactly one ScrapEarned event: the one from the successful claim.
            ScrapEarnedEvent reward = Assert.Single(earned.Items);
            // The reward is tagged as an achievement reward and does not count toward the run
            // contract, so claiming cannot advance a scrap contract.
            Assert.Equal((ScrapEarnSource.AchievementReward, VerticalSliceBalance.AchievementTier1Reward, false),
                (reward.source, reward.amount, reward.countsTowardRunContract));
        }
        Assert.Equal(100 + VerticalSliceBalance.AchievementTier1Reward, wallet.Coins);
        // Progress lookup for an unknown id gives null instead of an empty record.
        Assert.Null(MetaProgressionManager.Instance.GetAchievementProgress("no_such_achievement"));
    }

    [Fact]
    public void AchievementsFollowProgressWhenTheProgressionManagerStartsAfterThem()
    {
        // Destroy takes effect at the end of the frame, hence the Step that follows before the
        // managers are rebuilt.
        UnityEngine.Object.Destroy(AchievementManager.Instance.gameObject);
        UnityEngine.Object.Destroy(MetaProgressionManager.Instance.gameObject);
        UnityEngine.Object.Destroy(ThreatArchiveManager.Instance.gameObject);
        EngineHost.Step(1);

        // Its OnEnable finds no progression manager yet; the one made next is found at Start.
        GameObject early = new GameObject("AchievementManager");
        // Adding the component to an inactive object holds back its OnEnable until the database
        // field has been set.
        early.SetActive(false);
        Wire.Set(early.AddComponent<AchievementManager>(), "database", Data.AchievementDatabase);
        // Activation runs OnEnable while no progression manager exists yet.
        early.SetActive(true);
        Make<MetaProgressionManager>();
        // This step lets Start run, where the achievement manager finds the progression manager
        // made just before.
        EngineHost.Step(1);

        MetaProgressionManager.Instance.DebugAddScrapEarned(Data.AchievementDatabase.GetById("total_scrap_earned_1").targetValue);
        // Completion shows up in the progression manager's record, so the late hookup took effect.
        Assert.True(MetaProgressionManager.Instance.GetAchievementProgress("total_scrap_earned_1").completed);
    }

    // ---- archive states ----

    [Fact]
    public void ArchiveStatesFollowTheEncountersAndKillsOfARun()
    {
        ThreatArchiveManager archive = ThreatArchiveManager.Instance;
        // An encounter reported before any run has started is not recorded.
        GameplayEventHub.ReportEnemyEncountered("shooter", 1);
        Assert.Equal(ThreatArchiveState.Unknown, archive.GetState("shooter"));

        GameplayEventHub.ReportRunStarted(0, null, false, false);
        GameplayEventHub.ReportEnemyEncountered("shooter", 1);
        GameplayEventHub.ReportEnemyKilled("drone", 2, KillSource.MainGun);
        // Inside a run an encounter marks the enemy Detected, and a kill marks it Analyzed.
        Assert.Equal(ThreatArchiveState.Detected, archive.GetState("shooter"));
        // A kill without a recorded encounter counts as met.
        Assert.Equal(ThreatArchiveState.Analyzed, archive.GetState("drone"));
        Assert.Equal(ThreatArchiveState.Unknown, archive.GetState("mine"));
        // The detected count of 2 covers both the shooter and the analyzed drone; the analyzed
        // count is 1; both entries are new.
        Assert.Equal((2, 1, 2), (archive.GetDetectedCount(), archive.GetAnalyzedCount(), archive.GetNewCount()));

        // A saved entry with kills but no encounter is still unknown.
        Assert.True(MetaProgressionManager.Instance.RestoreFromJson("{\"enemyArchive\":[{\"enemyId\":\"mine\",\"encounterCount\":0,\"killCount\":3}]}"));
        Assert.Equal(ThreatArchiveState.Unknown, archive.GetState("mine"));
        // Zero detected shows that the restored entry, with kills but no encounter, is not
        // counted.
        Assert.Equal(0, archive.GetDetectedCount());
    }

    // ---- localization fallback ----

    [Fact]
    public void MissingTextsFallBackToEnglishThenToTheCallersFallbackThenToTheKey()
    {
        LocalizationManager.Instance.SetLanguage("ru");

        Assert.Equal("АРХИВ УГРОЗ", LocalizationManager.T("archive.ui.title", "fallback"));
        // The Russian block has no SHOP_TITLE; the English text stands in.
        Assert.Equal("UPGRADES", LocalizationManager.T("SHOP_TITLE", "fallback"));
        // A key missing in both languages returns the caller's fallback, and with no fallback it
        // returns the key itself.
        Assert.Equal("fallback", LocalizationManager.T("no.such.key", "fallback"));
        Assert.Equal("no.such.key", LocalizationManager.T("no.such.key"));
        // Too few arguments for the text's placeholders: the text comes back unformatted.
        Assert.Equal("Lv {0}/{1}", LocalizationManager.Format("SHOP_LEVEL", "", 1));
    }

    [Fact]
    public void UnknownLanguageFallsBackToEnglishAndTheToggleGoesBetweenRuAndEn()
    {
        LocalizationManager localization = LocalizationManager.Instance;
        int changes = 0;
        Action onChanged = () => changes++;
        LocalizationManager.LanguageChanged += onChanged;
        try
        {
            // A region-tagged code is reduced to its language ("ru-RU" to "ru"); an unsupported
            // code such as "de" gives English.
            localization.SetLanguage("ru-RU");
            Assert.Equal("ru", localization.CurrentLanguage);
            localization.SetLanguage("de");
            Assert.Equal("en", localization.CurrentLanguage);
            localization.SetLanguage("english");
            // Two changes for three calls: starting from English, "ru-RU" and "de" each changed
            // the language, and "english" found it already English, so no event was raised.
            Assert.Equal(2, changes);

            localization.ToggleLanguage();
            Assert.Equal("ru", localization.CurrentLanguage);
            localization.ToggleLanguage();
            Assert.Equal("en", localization.CurrentLanguage);
            // The last toggle is saved under the language key in PlayerPrefs.
            Assert.Equal("en", PlayerPrefs.GetString("STARBORN_BREAKER_LANGUAGE", ""));
        }
        finally
        {
            // Unsubscribing in finally keeps this handler off the static event even if an
            // assertion fails.
            LocalizationManager.LanguageChanged -= onChanged;
        }
    }
}
