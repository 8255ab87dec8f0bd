/*
 * Plays the sector in the running scene and checks it through hub event logs and live objects. It
 * covers wave starts and clears against the progress fraction, chunk streaming, and the cave's
 * camera and parallax switch. It also checks that enemies sleep until near the camera and are
 * released as kills or cleanups, and that scrap reaches the saved wallet. Each HubLog sits in a
 * using block, so it is disposed when that part of the test ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Jobs 17-20: the sector, its chunks, its enemies and the scrap it pays.</summary>
public class LevelJobTests : SceneTest
{
    // Job 17
    [Fact]
    public void Job17_SectorRunsItsTwelveWavesThroughTheEncounterDirectorUpToTheCommandShip()
    {
        using (HubLog<EncounterStartEvent> started = HubLog.EncounterStarted())
        using (HubLog<WaveClearEvent> cleared = HubLog.WaveCleared())
        {
            ShipRun.Start();
            // High in the cave the ship passes above its mines.
            Run("axis 1");
            LevelDirector director = LevelDirector.Instance;

            // After one skipped wave, progress must be 1/13 ≈ 0.0769, which the narrow window
            // below allows.
            ShipRun.SkipWaves(1);
            // One of 13 progress slots: 12 waves and the cave.
            Assert.InRange(director.CurrentSectorProgress01, 0.076f, 0.078f);

            ShipRun.SkipWaves(11);
            // The twelve starts must carry indices 0 to 11. Clears stop at index 10 because the
            // last wave is still running.
            ShipRun.WaitUntil(() => started.Items.Count == 12, 10f, "the last wave starts");
            Assert.Equal(Enumerable.Range(0, 12), started.Items.Select(e => e.encounterIndex));
            Assert.All(started.Items, e => Assert.Equal(12, e.encountersInSection));
            Assert.Equal(Enumerable.Range(0, 11), cleared.Items.Select(e => e.waveIndex));
            Assert.All(cleared.Items, e => Assert.Equal(6, e.maxHp));

            ShipRun.WaitUntil(() => Object.FindFirstObjectByType<MiniBossController>() != null, 5f, "the command ship spawns");
            // 12/13 ≈ 0.923, and the 0.001 margin allows for float rounding.
            Assert.True(director.CurrentSectorProgress01 >= 12f / 13f - 0.001f);
        }

        // An encounter that an empty one's completion starts can still be skipped, and ends once.
        EnemyPrefabCatalog catalog = new EnemyPrefabCatalog();
        Wire.Set(catalog, "dronePrefab", PrefabEnemies.Drone);
        EncounterDirector encounters = Make<EncounterDirector>();
        encounters.Initialize(catalog, null, null, false);
        ChunkEncounterPlan next = new ChunkEncounterPlan(LevelChunkKind.Straight, 1, 1f, false);
        next.AddWave(new EncounterWave("Next", 5f, 0f));
        next.waves[0].AddSpawn(new EnemySpawnEntry(LevelEnemyId.Drone, 1, 0f, 0f, Vector2.zero, Vector2.zero, 0f, false, LevelSpawnPointRole.Any));
        int completions = 0;
        // The empty plan completes at once and its callback starts the one-drone plan, so the skip
        // acts on the chained encounter.
        encounters.RunEncounter(new ChunkEncounterPlan(LevelChunkKind.Straight, 0, 1f, false), null, 0, 0,
            () => encounters.RunEncounter(next, null, 0, 1, () => completions++));
        encounters.SkipActiveEncounter();
        Run("wait 6");
        // After the 6 s wait the chained encounter has ended exactly once and no enemy is left.
        Assert.Equal((1, 0), (completions, encounters.ActiveEnemyCount));
    }

    // Job 18
    [Fact]
    public void Job18_ChunksStreamAndTheCaveAfterThreeWavesSwitchesCameraAndParallax()
    {
        Transform ship = ShipRun.Start();
        Transform chunks = LevelDirector.Instance.transform.Find("Chunks");
        Assert.Equal(new[] { 1, 2, 3 }, ChunkNumbers(chunks));

        Run("axis 1");
        ShipRun.SkipWaves(3);
        LevelChunk cave = ShipRun.Cave();
        CaveChunkEncounter encounter = cave.CaveEncounter;
        // Three mines and the two turrets.
        Assert.Equal(5, encounter.TotalRegistered);

        CameraFollowProxy2D proxy = Object.FindFirstObjectByType<CameraFollowProxy2D>();
        ShipRun.FlyTo(ship, cave.StartWorldPosition.x + 4f);
        Assert.True(cave.StartEntered);
        // Inside the cave, chunk 1 is no longer under Chunks and the camera follows the ship's
        // height.
        Assert.DoesNotContain(1, ChunkNumbers(chunks));
        Assert.Equal(CameraFollowProxy2D.YMode.FollowPlayerY, proxy.Mode);

        ShipRun.FlyTo(ship, cave.EndWorldPosition.x + 2f);
        Assert.True(cave.EndReached);
        Assert.Equal(CameraFollowProxy2D.YMode.LockToFixedY, proxy.Mode);
        // Every fixed enemy was released (killed, passed or cleared at the end), some as passed.
        Assert.Equal(5, encounter.KilledEnemyCount + encounter.PassedEnemyCount + encounter.CleanedEnemyCount);
        Assert.True(encounter.PassedEnemyCount > 0);

        // The camera stays at the height the ship left the cave at, and the background follows it.
        float cameraY = Camera.main.transform.position.y;
        Assert.True(cameraY > 4f, "camera y " + cameraY);
        foreach (ParallaxLayer2D layer in Object.FindObjectsByType<ParallaxLayer2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            // Each active layer's tile1 must be within 0.05 of the camera height.
            Assert.InRange(layer.tile1.position.y, cameraY - 0.05f, cameraY + 0.05f);
        }

        // Unity's overloaded null check turns true once the cave object is destroyed.
        ShipRun.WaitUntil(() => cave == null, 5f, "the cave is unloaded behind the ship");

        // With no chunk prefab to stream, a restarted sector goes on without chunks.
        Wire.Set(LevelDirector.Instance, "straightChunkPrefabs", new GameObject[0]);
        Run("call LevelDirector.DebugRestartCurrentSector");
        Run("wait 0.1");
        Assert.Empty(ChunkNumbers(chunks));
    }

    // Job 19
    [Fact]
    public void Job19_WaveEnemiesSpawnAsleepWakeNearTheCameraAndAreReleasedAsKilledOrCleanedUp()
    {
        using (HubLog<EnemyEncounterEvent> encountered = HubLog.EnemyEncountered())
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        {
            Run("click PlayButton");
            // Instance is checked for null first, so polling before the director exists does not
            // throw.
            ShipRun.WaitUntil(() => LevelDirector.Instance != null && LevelDirector.Instance.GetComponent<EncounterDirector>().ActiveEnemyCount > 0, 5f, "the first drone spawns");
            EncounterDirector encounters = LevelDirector.Instance.GetComponent<EncounterDirector>();
            EnemyRuntimeMarker first = Object.FindFirstObjectByType<EnemyRuntimeMarker>();
            // Spawned beyond the camera, the drone's controller is still disabled and no encounter
            // event has been raised yet.
            Assert.False(first.GetComponent<DroneController>().enabled, "asleep beyond the camera");
            Assert.Empty(encountered.Items);

            ShipRun.WaitUntil(() => encountered.Items.Count > 0, 5f, "a drone comes into range");
            Assert.Equal("drone", encountered.Items[0].enemyId);
            Assert.True(encountered.Items[0].enemyObject.GetComponent<DroneController>().enabled);

            ShipRun.WaitUntil(() => encounters.KilledEnemiesThisEncounter == 1, 10f, "a drone is released as killed");
            Assert.Equal("drone", kills.Items[0].enemyId);
            Assert.Equal(1, encounters.ActiveEnemyCount);
            int killCount = kills.Items.Count;

            // The debug clear releases the other drone as a chunk cleanup, which is no kill.
            Run("call LevelDirector.DebugKillActiveEnemies");
            Run("wait 0.05");
            // A cleaned count of 1, no active enemy and no marker left show that the second drone
            // went through cleanup and its object is gone.
            Assert.Equal(1, encounters.CleanedEnemiesThisEncounter);
            Assert.Equal(0, encounters.ActiveEnemyCount);
            Assert.Null(Object.FindFirstObjectByType<EnemyRuntimeMarker>());
            Assert.Equal(killCount, kills.Items.Count);
        }
    }

    // Job 20
    [Fact]
    public void Job20_RewardCirclesAndTheSectorClearPayRunScrapIntoTheWallet()
    {
        using (HubLog<ScrapEarnedEvent> earned = HubLog.ScrapEarned())
        {
            ShipRun.Start();
            LevelDirector director = LevelDirector.Instance;
            Transform rewards = director.transform.Find("Rewards");

            // Wave 1's two drones are shot down; the repair window lays out 8 scrap in circles.
            ShipRun.WaitUntil(() => rewards.childCount > 0, 15f, "reward circles appear");
            Assert.Equal(8, rewards.childCount);
            ShipRun.WaitUntil(() => director.CurrentRunScrap > 0, 3f, "the ship collects a circle");
            Run("wait 1");

            int pickups = director.CurrentRunScrap;
            // The pickup events must add up exactly to the run scrap, and the same total is
            // already stored under COINS.
            Assert.Equal(pickups, earned.Items.Where(e => e.source == ScrapEarnSource.EnemyOrWavePickup).Sum(e => e.amount));
            Assert.Equal(pickups, PlayerPrefs.GetInt("COINS", 0));

            Run("call LevelDirector.DebugCompleteCurrentSector");
            // The sector clear adds 30. Run scrap, the single SectorClear event and the saved
            // coins all reflect it on top of the pickups.
            Assert.Equal(pickups + 30, director.CurrentRunScrap);
            Assert.Equal(30, earned.Items.Single(e => e.source == ScrapEarnSource.SectorClear).amount);
            Assert.Equal(pickups + 30, PlayerPrefs.GetInt("COINS", 0));
        }
    }

    /// <summary>
    /// Follows child order. For Sector_1_Chunk_4_Cave_A the split puts 4 at index 3, and a child
    /// named otherwise makes int.Parse throw.
    /// </summary>
    private static int[] ChunkNumbers(Transform chunks)
    {
        // Names read Sector_1_Chunk_<n>_<kind>_<prefab>.
        return Enumerable.Range(0, chunks.childCount).Select(i => int.Parse(chunks.GetChild(i).name.Split('_')[3])).ToArray();
    }
}
