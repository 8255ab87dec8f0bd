using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Jobs 10-16: the player's ship in a run started from the shop.</summary>
public class ShipJobTests : SceneTest
{
    // Job 10
    [Fact]
    public void Job10_AxisSteersTheShipInItsCorridorAndTheCaveZonesAndGateMoveIt()
    {
        Transform ship = ShipRun.Start();
        float startX = ship.position.x;

        Run("axis -1");
        Run("wait 2");
        // Constant forward speed 5; the open corridor ends at the camera's lower edge (-5 + 0.2 + 0.3).
        Assert.InRange(ship.position.x - startX, 9.9f, 10.1f);
        Assert.InRange(ship.position.y, -4.6f, -4.4f);

        ShipRun.SkipWaves(3);
        float cave = ShipRun.Cave().StartWorldPosition.x;
        ShipRun.FlyTo(ship, cave + 10f);
        // The cave's SetLimitsZone narrows the corridor to -4.2..4.2.
        Assert.InRange(ship.position.y, -4.3f, -4.1f);

        // Climb until the hull's lower half is level with the floor rock (top -3.0) at cave x 19..21,
        // then let go: the ship must slide up over it instead of sticking.
        Run("axis 1");
        ShipRun.WaitUntil(() => ship.position.y >= -3.05f, 2f, "the ship climbs");
        Run("axis 0");
        ShipRun.FlyTo(ship, cave + 22f);
        Assert.True(ship.position.y > -2.7f, "the ship slid over the rock, y = " + ship.position.y);

        // Below the gate's decision line the ship is moved to the lower branch entry (37, -2.1).
        Run("axis -1");
        ShipRun.FlyTo(ship, cave + 30f);
        Run("axis 0");
        ShipRun.FlyTo(ship, cave + 36f);
        Assert.InRange(ship.position.y, -2.2f, -2.0f);
        Assert.InRange(ship.position.x, cave + 37f, cave + 38f);
    }

    // Job 11
    [Fact]
    public void Job11_MobileHoldAndUltimateButtonsSteerTheShipAndFireTheLaser()
    {
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Reactor, 1);
        Transform ship = ShipRun.Start();
        float startY = ship.position.y;

        Run("pointer down MoveUpButton");
        Run("wait 0.5");
        Assert.Equal("1", Run("call MobileGameplayInput.VerticalAxis"));
        Assert.True(ship.position.y > startY + 0.8f, "the ship climbs while the button is held");
        Run("pointer exit MoveUpButton");
        Assert.Equal("0", Run("call MobileGameplayInput.VerticalAxis"));

        Run("pointer down MoveDownButton");
        Assert.Equal("-1", Run("call MobileGameplayInput.VerticalAxis"));
        Run("pointer up MoveDownButton");
        Assert.Equal("0", Run("call MobileGameplayInput.VerticalAxis"));

        using (HubLog<UltimateUseEvent> used = HubLog.UltimateUsed())
        {
            Run("call PlayerEnergy.AddEnergy 100");
            Run("pointer down UltimateButton");
            Run("wait 0.1");
            Assert.Same(ship.gameObject, Assert.Single(used.Items).playerObject);
            Assert.True(ship.GetComponent<PlayerUltimate>().IsActive);
        }
    }

    // Job 12
    [Fact]
    public void Job12_GunFiresOnceAnEnemyIsInSightAndItsKillsFillEnergy()
    {
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        {
            Transform ship = ShipRun.Start();
            PlayerGun gun = ship.GetComponent<PlayerGun>();
            // The first drones are still beyond the camera's right edge.
            Assert.False(gun.IsShootingNow(10f), "no shot before an enemy is visible");

            ShipRun.WaitUntil(() => kills.Items.Any(k => k.source == KillSource.MainGun), 10f, "a drone is shot down");
            EnemyKillEvent kill = kills.Items.First(k => k.source == KillSource.MainGun);
            Assert.Equal("drone", kill.enemyId);
            Assert.Same(ship.gameObject, kill.instigator);

            int gunKills = kills.Items.Count(k => k.source == KillSource.MainGun);
            float energy = gunKills * ship.GetComponent<PlayerEnergy>().GetKillGain(EnemyCategory.Weak);
            Assert.Contains("EnergyText: " + energy + "/100", Run("screen"));
        }
    }

    // Job 13
    [Fact]
    public void Job13_SpaceWithAFullBarFiresTheLaserThatKillsWhatItCrosses()
    {
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Reactor, 1);
        Transform ship = ShipRun.Start();
        PlayerUltimate ultimate = ship.GetComponent<PlayerUltimate>();

        using (HubLog<UltimateUseEvent> used = HubLog.UltimateUsed())
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        {
            Run("key Space");
            Run("wait 0.1");
            Assert.Empty(used.Items);
            Assert.False(ultimate.IsActive, "an empty bar does not fire");

            Run("call PlayerEnergy.AddEnergy 100");
            ShipRun.Spawn(PrefabEnemies.Shooter, ship.position + new Vector3(8f, 0f, 0f));
            Run("key Space");
            Run("wait 0.3");

            Assert.Single(used.Items);
            Assert.True(ship.Find("UltimateLaser").gameObject.activeSelf);
            Assert.Equal(0f, ship.GetComponent<PlayerEnergy>().CurrentEnergy);
            EnemyKillEvent kill = Assert.Single(kills.Items);
            Assert.Equal("shooter", kill.enemyId);
            Assert.Equal(KillSource.Ultimate, kill.source);

            Run("wait 1");
            Assert.False(ultimate.IsActive, "the laser ends after its duration");
        }
    }

    // Job 14
    [Fact]
    public void Job14_ADroneRamCostsHpOnceShakesTheCameraAndShowsOnTheHud()
    {
        Transform ship = ShipRun.Start();
        PlayerHealth health = ship.GetComponent<PlayerHealth>();
        Assert.Equal("0", Run("call CinemachineBasicMultiChannelPerlin.m_AmplitudeGain"));
        Assert.Contains("HPFill: fill 0.90", Run("screen"));

        // Two drones ram at once: the second lands inside the invulnerability window.
        ShipRun.Spawn(PrefabEnemies.Drone, ship.position + new Vector3(2f, 0.2f, 0f));
        ShipRun.Spawn(PrefabEnemies.Drone, ship.position + new Vector3(2f, -0.2f, 0f));
        ShipRun.WaitUntil(() => health.CurrentHP < health.MaxHP, 2f, "the ship is hit");
        Assert.NotEqual("0", Run("call CinemachineBasicMultiChannelPerlin.m_AmplitudeGain"));

        Run("wait 0.4");
        Assert.Equal(health.MaxHP - 1, health.CurrentHP);
        Assert.DoesNotContain("HPFill: fill 0.90", Run("screen"));

        Run("wait 0.5");
        Assert.Equal("0", Run("call CinemachineBasicMultiChannelPerlin.m_AmplitudeGain"));
        Run("key K");
        Run("wait 0.02");
        Assert.NotEqual("0", Run("call CinemachineBasicMultiChannelPerlin.m_AmplitudeGain"));

        // A second flash that starts in the first one's white phase still ends on the ship's own
        // materials.
        SpriteRenderer[] sprites = ship.Find("VisualRoot").GetComponentsInChildren<SpriteRenderer>(false);
        Material[] own = sprites.Select(s => s.sharedMaterial).ToArray();
        Run("call PlayerHitFeedback.PlayHitFeedback");
        Run("wait 0.03");
        Run("call PlayerHitFeedback.PlayHitFeedback");
        Run("wait 0.5");
        Assert.Equal(own, sprites.Select(s => s.sharedMaterial));
    }

    // Job 15
    [Fact]
    public void Job15_RepairWindowAndIdleAutoRepairHealTheShipAndReportIt()
    {
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.AutoRepair, 1);
        using (HubLog<HealthRepairEvent> repairs = HubLog.HealthRepaired())
        {
            Transform ship = ShipRun.Start();
            PlayerHealth health = ship.GetComponent<PlayerHealth>();
            EncounterDirector encounters = LevelDirector.Instance.GetComponent<EncounterDirector>();
            Run("call PlayerHealth.TakeDamage 5");

            // Waves are skipped as they start, so no enemy comes into sight and the gun stays idle;
            // each skipped wave opens a repair window. Idle repair needs 6 s per HP.
            ShipRun.WaitUntil(() =>
            {
                if (encounters.IsRunning)
                {
                    Run("call LevelDirector.DebugSkipEncounter");
                }
                return repairs.Items.Any(r => r.source == RepairSource.PassiveAutoRepair);
            }, 8f, "an idle repair");

            Assert.Contains(repairs.Items, r => r.source == RepairSource.WindowAutoRepair);
            Assert.All(repairs.Items, r => Assert.Equal(1, r.amount));
            Assert.Equal(1 + repairs.Items.Count, health.CurrentHP);

            // A heal capped below the current HP leaves it as it is.
            int hp = health.CurrentHP;
            health.Heal(1, hp - 1);
            Assert.Equal(hp, health.CurrentHP);
        }
    }

    // Job 16
    [Fact]
    public void Job16_SavedUpgradeLevelsReachTheSpawnedShipAndItsHud()
    {
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Hull, 2);
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Engine, 1);
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Reactor, 1);
        Transform ship = ShipRun.Start();

        PlayerHealth health = ship.GetComponent<PlayerHealth>();
        Assert.Equal(8, health.MaxHP);
        Assert.Equal(8, health.CurrentHP);
        Assert.True(ship.GetComponent<PlayerUltimate>().HasUltimate);
        Assert.True(ship.Find("VisualRoot/Engine_Lv1").gameObject.activeSelf);

        // Engine 1 climbs at 3 x 1.15 = 3.45 (the stock ship at 2.7): about 1.49 in half a second.
        float startY = ship.position.y;
        Run("axis 1");
        Run("wait 0.5");
        Assert.InRange(ship.position.y - startY, 1.4f, 1.6f);

        string screen = Run("screen");
        Assert.Contains("HPFill: fill 0.90", screen);
        Assert.Contains("UltimateFill: fill 0.00", screen);
        Assert.Contains("MaxHP: 8", screen);
        Assert.Contains("VerticalSpeed: 3.45", screen);

        // The energy bar hidden and shown again still follows the ship's energy.
        GameObject energyBar = Object.FindFirstObjectByType<EnergyBarUI>().gameObject;
        energyBar.SetActive(false);
        energyBar.SetActive(true);
        Run("call PlayerEnergy.AddEnergy 40");
        Assert.Contains("EnergyText: 40/100", Run("screen"));
    }
}

/// <summary>Steps of a run that the ship and level job tests share.</summary>
internal static class ShipRun
{
    /// <summary>Starts a run from the shop's Play button and returns the spawned ship.</summary>
    internal static Transform Start()
    {
        Commands.Run("click PlayButton");
        WaitUntil(() => LevelDirector.Instance != null && LevelDirector.Instance.GameplayPlayer != null, 5f, "the ship spawns");
        // Past the ultimate's start-of-run energy reset (0.35 s).
        Commands.Run("wait 0.5");
        return LevelDirector.Instance.GameplayPlayer;
    }

    /// <summary>Runs the game in small steps until the condition holds, failing after the given time.</summary>
    internal static void WaitUntil(Func<bool> done, float seconds, string what)
    {
        for (float t = 0f; t < seconds && !done(); t += 0.05f)
        {
            Commands.Run("wait 0.05");
        }
        Assert.True(done(), "timed out waiting: " + what);
    }

    internal static void FlyTo(Transform ship, float x)
    {
        WaitUntil(() => ship.position.x >= x, (x - ship.position.x) / 5f + 1f, "the ship reaches x " + x);
    }

    /// <summary>Skips sector waves with the debug command as each starts, until that many are cleared.</summary>
    internal static void SkipWaves(int count)
    {
        LevelDirector director = LevelDirector.Instance;
        EncounterDirector encounters = director.GetComponent<EncounterDirector>();
        for (int wave = director.CompletedWaveCount; wave < count; wave++)
        {
            // Between waves there is a repair window, and after wave 3 the cave flight.
            WaitUntil(() => encounters.IsRunning, 40f, "wave " + (wave + 1) + " starts");
            Commands.Run("call LevelDirector.DebugSkipEncounter");
            int cleared = wave + 1;
            WaitUntil(() => director.CompletedWaveCount >= cleared, 5f, "wave " + cleared + " is cleared");
        }
    }

    /// <summary>The cave chunk, which the level director streams in once the third wave's repair ends.</summary>
    internal static LevelChunk Cave()
    {
        Transform chunks = LevelDirector.Instance.transform.Find("Chunks");
        WaitUntil(() => chunks.GetComponentsInChildren<LevelChunk>(true).Any(c => c.IsCaveChunk), 5f, "the cave is streamed in");
        return chunks.GetComponentsInChildren<LevelChunk>(true).Single(c => c.IsCaveChunk);
    }

    internal static GameObject Spawn(GameObject prefab, Vector3 position)
    {
        return Object.Instantiate(prefab, position, Quaternion.identity);
    }
}

/// <summary>Collects one GameplayEventHub event while in use; disposing unsubscribes.</summary>
internal sealed class HubLog<T> : IDisposable
{
    internal readonly List<T> Items = new List<T>();
    private readonly Action<T> handler;
    private readonly Action<Action<T>> unsubscribe;

    internal HubLog(Action<Action<T>> subscribe, Action<Action<T>> unsubscribe)
    {
        handler = Items.Add;
        this.unsubscribe = unsubscribe;
        subscribe(handler);
    }

    public void Dispose()
    {
        unsubscribe(handler);
    }
}

internal static class HubLog
{
    internal static HubLog<EnemyKillEvent> EnemyKilled()
    {
        return new HubLog<EnemyKillEvent>(h => GameplayEventHub.EnemyKilled += h, h => GameplayEventHub.EnemyKilled -= h);
    }

    internal static HubLog<EnemyEncounterEvent> EnemyEncountered()
    {
        return new HubLog<EnemyEncounterEvent>(h => GameplayEventHub.EnemyEncountered += h, h => GameplayEventHub.EnemyEncountered -= h);
    }

    internal static HubLog<UltimateUseEvent> UltimateUsed()
    {
        return new HubLog<UltimateUseEvent>(h => GameplayEventHub.UltimateUsed += h, h => GameplayEventHub.UltimateUsed -= h);
    }

    internal static HubLog<HealthRepairEvent> HealthRepaired()
    {
        return new HubLog<HealthRepairEvent>(h => GameplayEventHub.HealthRepaired += h, h => GameplayEventHub.HealthRepaired -= h);
    }

    internal static HubLog<EncounterStartEvent> EncounterStarted()
    {
        return new HubLog<EncounterStartEvent>(h => GameplayEventHub.EncounterStarted += h, h => GameplayEventHub.EncounterStarted -= h);
    }

    internal static HubLog<WaveClearEvent> WaveCleared()
    {
        return new HubLog<WaveClearEvent>(h => GameplayEventHub.WaveCleared += h, h => GameplayEventHub.WaveCleared -= h);
    }

    internal static HubLog<ScrapEarnedEvent> ScrapEarned()
    {
        return new HubLog<ScrapEarnedEvent>(h => GameplayEventHub.ScrapEarned += h, h => GameplayEventHub.ScrapEarned -= h);
    }
}
