/*
 * Drives the shop scene through text commands and reads back the labels it shows. The tests check
 * that the wallet shows, saves and reports earned scrap. They also check that buying or
 * debug-downgrading a Hull upgrade updates the saved level, the labels and the preview ship's max
 * HP. Run sends a command and returns a message about it, and Shown reads a named text, with an
 * optional index. Restart keeps saved data, so saved coins can be read back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class EconomyJobTests : FlowSceneTest
{
    // Job 29
    [Fact]
    public void Job29_WalletShowsSavesAndReportsEarnedScrapAndItsMenusAddAndReset()
    {
        List<ScrapEarnedEvent> earned = new List<ScrapEarnedEvent>();
        Action<ScrapEarnedEvent> onEarned = e => earned.Add(e);
        GameplayEventHub.ScrapEarned += onEarned;
        try
        {
            // The debug grant adds coins without any ScrapEarned event. Only AddEarned reports
            // one, with its amount and source.
            Run("call CurrencyWallet.Add10000");
            Assert.Equal("Coins: 10000", Shown("CoinsText"));
            Assert.Empty(earned);

            Run("call CurrencyWallet.AddEarned 25 SectorClear");
            ScrapEarnedEvent e = Assert.Single(earned);
            Assert.Equal(25, e.amount);
            Assert.Equal(ScrapEarnSource.SectorClear, e.source);
            Assert.Equal("Coins: 10025", Shown("CoinsText"));
        }
        finally
        {
            GameplayEventHub.ScrapEarned -= onEarned;
        }

        Restart();
        // After the restart, 10025 is read back from the save.
        Assert.Equal("Coins: 10025", Shown("CoinsText"));
        Run("call CurrencyWallet.ResetWallet");
        Assert.Equal("Coins: 0", Shown("CoinsText"));
        // A default of -1 tells a missing key apart from a saved 0.
        Assert.Equal(0, PlayerPrefs.GetInt("COINS", -1));
    }

    // Job 30
    [Fact]
    public void Job30_BuyingSavesTheLevelAndRebuildsShipsAndDebugDowngradeTakesItBack()
    {
        Run("call CurrencyWallet.Add 100");
        Assert.Equal("clicked BuyButton", Run("click BuyButton 1"));

        // Hull level 1 costs 20, so 100 becomes 80, and level 2 is priced at 45.
        Assert.Equal("Coins: 80", Shown("CoinsText"));
        Assert.Equal(1, PlayerPrefs.GetInt("SHIP_UPG_Hull", 0));
        Assert.Equal("Lv 1/7", Shown("LevelText", 1));
        Assert.Equal("Buy Lv2: 45", Shown("CostText", 1));
        Assert.Equal(7, PreviewShip.GetComponent<PlayerHealth>().MaxHP);

        // The downgrade button stays inactive until the debug toggle is clicked.
        Assert.Equal("DowngradeButton is not active", Run("click DowngradeButton 1"));
        Run("click DebugDowngradeToggle");
        Assert.Equal("clicked DowngradeButton", Run("click DowngradeButton 1"));

        Assert.Equal(0, PlayerPrefs.GetInt("SHIP_UPG_Hull", -1));
        Assert.Equal("Lv 0/7", Shown("LevelText", 1));
        Assert.Equal(6, PreviewShip.GetComponent<PlayerHealth>().MaxHP);
        // Downgrading gives no coins back.
        Assert.Equal("Coins: 80", Shown("CoinsText"));

        // Closing the shop without Play brings back the gameplay HUD it hid.
        Assert.Null(Shown("EnergyText"));
        Run("call GameFlowManager.CloseShopAndResume");
        Assert.Null(Shown("CoinsText"));
        Assert.NotNull(Shown("EnergyText"));
    }
}
