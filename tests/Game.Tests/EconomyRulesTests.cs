/*
 * Checks in a bare world that the wallet refuses overspending and zero spends, notifies listeners
 * and saves its coins. It also checks that meta progression saves its stats as JSON, rejects
 * malformed JSON and restores a snapshot, which a new manager then loads after EngineHost.Reset.
 */
using UnityEngine;
using Xunit;

public class EconomyRulesTests : WorldTest
{
    [Fact]
    public void WalletSavesCoinsAndRefusesToSpendMoreThanItHolds()
    {
        CurrencyWallet wallet = Make<CurrencyWallet>();
        int notified = -1;
        wallet.OnCoinsChanged += c => notified = c;

        wallet.Add(30);
        // 31 is more than the 30 held and 0 is also refused; only the 10 goes through, leaving 20.
        Assert.False(wallet.Spend(31));
        Assert.False(wallet.Spend(0));
        Assert.True(wallet.Spend(10));

        Assert.Equal(20, wallet.Coins);
        Assert.Equal(20, notified);
        EngineHost.Reset();
        Assert.Equal(20, PlayerPrefs.GetInt("COINS", -1));
    }

    [Fact]
    public void MetaProgressionSavesItsJsonAndRestoresItOnTheNextStart()
    {
        MetaProgressionManager meta = Make<MetaProgressionManager>();
        GameplayEventHub.ReportRunStarted(0, null, false, false);
        GameplayEventHub.ReportEnemyKilled("drone", 1, KillSource.MainGun);
        string snapshot = meta.GetSaveJson(false);
        GameplayEventHub.ReportEnemyKilled("drone", 2, KillSource.MainGun);
        Assert.Equal(2, meta.Stats.GetEnemyKillCount("drone"));

        Assert.False(meta.RestoreFromJson("{not json"));
        Assert.True(meta.RestoreFromJson(snapshot));
        Assert.Equal(1, meta.Stats.GetEnemyKillCount("drone"));

        // After the reset, the new manager loads the restored count of 1, not the 2 that was live
        // before.
        EngineHost.Reset();
        MetaProgressionManager reloaded = Make<MetaProgressionManager>();
        Assert.Equal(1, reloaded.Stats.GetEnemyKillCount("drone"));
    }
}
