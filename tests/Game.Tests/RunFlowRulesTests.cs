/*
 * Covers flow rules in the shop and around runs: which rollback values an abandoned run restores,
 * the demo lock after completion and across a relaunch, the upgrade price ladder up to its
 * maximum, and a purchase with one coin too few. The helpers from FlowSceneTest drive the scene,
 * and PlayerPrefs keys are read to check what was saved.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class RunFlowRulesTests : FlowSceneTest
{
    /// <summary>
    /// Row order of the shop: "BuyButton n" and Shown("CostText", n) count from 1 into this array,
    /// so 1 is Hull and 3 is Engine.
    /// </summary>
    private static readonly ShipUpgradeId[] ShopRows =
    {
        ShipUpgradeId.Hull, ShipUpgradeId.Gun, ShipUpgradeId.Engine,
        ShipUpgradeId.Reactor, ShipUpgradeId.AutoRepair, ShipUpgradeId.ArmorPierce
    };

    /// <summary>The demo ended through the game's own path, then back in the shop.</summary>
    private static void CompleteTheDemo()
    {
        // Ends the level through the flow manager's own completion, then leaves the result panel
        // so the shop is back.
        Run("call GameFlowManager.DebugLevelCompleted");
        Run("click ResultContinueButton");
        Run("wait 0.5");
        Assert.True(GameFlowManager.IsDemoCompleted);
    }

    // Run rollback
    [Fact]
    public void Rollback_AbandoningALaterRunKeepsWhatAnEarlierRunAndTheShopChanged()
    {
        Run("call CurrencyWallet.Add 100");
        StartRun();
        Die();
        Run("click ResultContinueButton");
        Run("wait 0.5");
        Run("click BuyButton 1");
        // 100 coins plus 12 from the death is 112; buying Hull level 1 leaves 92.
        Assert.Equal(92, PlayerPrefs.GetInt("COINS", -1));

        StartRun();
        Run("call GameFlowManager.AddScrap 40 pickup");
        Assert.Equal(2, MetaStats.totalRuns);
        PauseAndExit();

        // Abandoning the second run restores its start snapshot (92 coins). The Hull bought
        // between the runs, the first run's count and its 12 scrap stay, and the rollback flag is
        // cleared.
        Assert.Equal("Coins: 92", Shown("CoinsText"));
        Assert.Equal(1, PlayerPrefs.GetInt("SHIP_UPG_Hull", 0));
        Assert.Equal(1, MetaStats.totalRuns);
        Assert.Equal(12, MetaStats.totalScrapEarned);
        Assert.Equal(0, PlayerPrefs.GetInt("RUN_ROLLBACK_ACTIVE", 0));
    }

    // Demo lock
    [Fact]
    public void DemoLock_AfterARelaunchPlayAndStartRunStartNothing()
    {
        CompleteTheDemo();
        Restart();

        Assert.Equal("DEMO COMPLETED", Shown("PlayButtonText"));
        Assert.Equal("PlayButton is not interactable", Run("click PlayButton"));
        // Calling StartRun directly is blocked as well, not only the button.
        Run("call GameFlowManager.StartRun");
        Run("wait 1");
        Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));
        Assert.Equal("DEMO COMPLETED", Shown("PlayButtonText"));
        Assert.True(GameFlowManager.IsDemoCompleted);
    }

    // Demo lock
    [Fact]
    public void DemoLock_APendingAutoStartOpensTheShopInsteadAndIsCleared()
    {
        CompleteTheDemo();
        PlayerPrefs.SetInt("AUTO_START_RUN", 1);
        PlayerPrefs.Save();

        string log = Logged(Restart);

        Assert.Contains("[GameFlow] Shop opened: Demo completed", log);
        Assert.Equal("False", Run("call GameFlowManager.HasActiveGameplay"));
        // The pending auto-start is cleared instead of being left for the next launch.
        Assert.Equal(0, PlayerPrefs.GetInt("AUTO_START_RUN", -1));
        Assert.Equal("DEMO COMPLETED", Shown("PlayButtonText"));
    }

    // Upgrade prices
    [Fact]
    public void UpgradePrices_EachLevelCostsItsBalancePriceAndTheMaximumIsRefused()
    {
        for (int row = 0; row < ShopRows.Length; row++)
        {
            // Before any purchase each row offers level 1 at the balance price for that upgrade.
            Assert.Equal("Buy Lv1: " + VerticalSliceBalance.GetUpgradeCost(ShopRows[row], 1), Shown("CostText", row + 1));
        }

        Run("call CurrencyWallet.Add10000");
        int expectedCoins = 10000;
        for (int level = 1; level <= VerticalSliceBalance.UpgradeMaxLevel; level++)
        {
            Assert.Equal("clicked BuyButton", Run("click BuyButton 3"));
            // Each purchase of level n costs GetUpgradeCost(Engine, n), and the running total is
            // checked after every step.
            expectedCoins -= VerticalSliceBalance.GetUpgradeCost(ShipUpgradeId.Engine, level);
            Assert.Equal(expectedCoins, PlayerPrefs.GetInt("COINS", -1));
            Assert.Equal(level, PlayerPrefs.GetInt("SHIP_UPG_Engine", 0));
        }

        Assert.Equal("MAX", Shown("CostText", 3));
        Assert.Equal("BuyButton is not interactable", Run("click BuyButton 3"));
        // At the maximum both the button and a direct TryBuy are refused, and coins and level stay
        // as they are.
        Assert.False(Find<UpgradeShopUI>().TryBuy(Data.UpgradeDatabase.Get(ShipUpgradeId.Engine)));
        Assert.Equal(expectedCoins, PlayerPrefs.GetInt("COINS", -1));
        Assert.Equal(VerticalSliceBalance.UpgradeMaxLevel, PlayerPrefs.GetInt("SHIP_UPG_Engine", 0));
    }

    // Buying with too few coins
    [Fact]
    public void Buying_WithOneCoinTooFewChangesNothing()
    {
        int price = VerticalSliceBalance.GetUpgradeCost(ShipUpgradeId.Hull, 1);
        Run("call CurrencyWallet.Add " + (price - 1));

        Assert.Equal("clicked BuyButton", Run("click BuyButton 1"));
        Assert.Equal("Coins: " + (price - 1), Shown("CoinsText"));
        Assert.Equal(price - 1, PlayerPrefs.GetInt("COINS", -1));
        // The -1 default comes back, so the failed buy never wrote the Hull key at all.
        Assert.Equal(-1, PlayerPrefs.GetInt("SHIP_UPG_Hull", -1));
        Assert.Equal("Lv 0/7", Shown("LevelText", 1));
        // The preview keeps the stock 6 HP.
        Assert.Equal(6, PreviewShip.GetComponent<PlayerHealth>().MaxHP);

        // One more coin reaches the exact price; the purchase empties the wallet and sets Hull to
        // 1.
        Run("call CurrencyWallet.Add 1");
        Run("click BuyButton 1");
        Assert.Equal("Coins: 0", Shown("CoinsText"));
        Assert.Equal(1, PlayerPrefs.GetInt("SHIP_UPG_Hull", 0));
    }
}
