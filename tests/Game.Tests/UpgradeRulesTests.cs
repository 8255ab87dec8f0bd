/*
 * Checks that the ship's build component turns saved upgrade levels into runtime stats and passes
 * its max HP on to the health component on the same object. The test saves four levels, builds a
 * ship the way the scene does and compares each stat with the figure worked out from
 * VerticalSliceBalance. It then saves the reactor back to 0 and builds a second ship, which must
 * lose the ultimate while keeping the hull bonus.
 */
using UnityEngine;
using Xunit;

public class UpgradeRulesTests : WorldTest
{
    /// <summary>The ship as the scene holds it: wired before it wakes, so Awake loads the saved levels and builds.</summary>
    private static ShipBuildAndApply MakeBuiltShip()
    {
        GameObject ship = new GameObject("Ship");
        // Unity holds back Awake for components added to an inactive object, so the build's Awake
        // waits until both fields are set and the object is activated below.
        ship.SetActive(false);
        PlayerHealth health = ship.AddComponent<PlayerHealth>();
        ShipBuildAndApply build = ship.AddComponent<ShipBuildAndApply>();
        Wire.Set(build, "baseStats", Data.BaseStats);
        Wire.Set(build, "upgradeDb", Data.UpgradeDatabase);
        ship.SetActive(true);
        return build;
    }

    [Fact]
    public void ShipBuildAndApplyBuildsStatsFromSavedLevelsAndUnlocksTheUltimateWithTheReactor()
    {
        Data.Load();
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Hull, 3);
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Gun, 2);
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Reactor, 1);
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.AutoRepair, 2);

        ShipBuildAndApply build = MakeBuiltShip();
        ShipRuntimeStats stats = build.Stats;

        // Each gun level multiplies in its own factor, so level 2 gives base × level-1 multiplier
        // × level-2 multiplier.
        float fireRate = VerticalSliceBalance.BaseShotsPerSecond
            * VerticalSliceBalance.GetUpgradeLevelData(ShipUpgradeId.Gun, 1).fireRateMultiplier
            * VerticalSliceBalance.GetUpgradeLevelData(ShipUpgradeId.Gun, 2).fireRateMultiplier;
        Assert.Equal(VerticalSliceBalance.BaseMaxHp + 3, stats.maxHp);
        // Compared to 4 decimal places, since the product is a float.
        Assert.Equal(fireRate, stats.shotsPerSecond, 4);
        Assert.True(stats.hasUltimate);
        // Reactor level 1 only unlocks: its cooldown multiplier of 0 leaves the base cooldown.
        Assert.Equal(VerticalSliceBalance.BaseUltCooldownSeconds, stats.ultCooldownSeconds, 4);
        Assert.Equal(VerticalSliceBalance.GetUpgradeLevelData(ShipUpgradeId.AutoRepair, 2).repairHpPerWindow, stats.repairHpPerWindow);
        // Engine level 0: the stock tuning lowers the vertical speed by 0.9.
        Assert.Equal(VerticalSliceBalance.BaseVerticalSpeed * 0.9f, stats.verticalSpeed, 4);
        Assert.Equal(stats.maxHp, build.GetComponent<PlayerHealth>().MaxHP);
        Assert.Equal(stats.maxHp, build.GetComponent<PlayerHealth>().CurrentHP);

        // Only the reactor level changes; hull 3 stays saved, so the second ship still gets
        // BaseMaxHp + 3.
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Reactor, 0);
        ShipBuildAndApply stock = MakeBuiltShip();
        Assert.False(stock.Stats.hasUltimate);
        Assert.Equal(VerticalSliceBalance.BaseMaxHp + 3, stock.Stats.maxHp);
    }
}
