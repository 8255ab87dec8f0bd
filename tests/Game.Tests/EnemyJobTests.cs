using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 21-28: each enemy in a running scene. The run starts from the shop's Play button; wave 1 and
/// its repair window are skipped with the level's debug skip, then the enemy comes from the scene's
/// own prefabs, placed ahead of the ship as EncounterDirector places it.
/// </summary>
public class EnemyJobTests : SceneTest
{
    private GameObject ship;
    private PlayerHealth shipHealth;

    /// <summary>
    /// Plays, then skips wave 1 and its repair window with the sector's flow halted, so the open
    /// chunk ahead is empty.
    /// </summary>
    private void StartClearRun()
    {
        Run("click PlayButton");
        Run("wait 1.2");
        Run("call LevelDirector.DebugSkipEncounter");
        Run("wait 0.5");
        // The sector's flow is halted first, so the skipped window hands on to no later wave.
        LevelDirector director = Find<LevelDirector>();
        director.StopCoroutine(Field<Coroutine>(director, "sectorRoutine"));
        Run("call LevelDirector.DebugSkipEncounter");
        ship = Find<ShipMover2D>().gameObject;
        shipHealth = ship.GetComponent<PlayerHealth>();
    }

    /// <summary>The ship keeps flying but its auto-gun stays quiet.</summary>
    private void HoldFire()
    {
        ship.GetComponent<PlayerGun>().enabled = false;
    }

    private static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    /// <summary>
    /// The LevelDirector's catalog prefab for that enemy, instantiated under its enemy parent at an
    /// offset from the ship and given a runtime marker, as EncounterDirector spawns one.
    /// </summary>
    private GameObject Spawn(LevelEnemyId id, float dx, float dy)
    {
        LevelDirector director = Find<LevelDirector>();
        GameObject prefab = Field<EnemyPrefabCatalog>(director, "enemyPrefabs").GetPrefab(id);
        return Place(prefab, dx, dy);
    }

    private GameObject Place(GameObject prefab, float dx, float dy)
    {
        LevelDirector director = Find<LevelDirector>();
        Vector3 position = ship.transform.position + new Vector3(dx, dy, 0f);
        GameObject enemy = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity, Field<Transform>(director, "enemyParent"));
        enemy.AddComponent<EnemyRuntimeMarker>().Initialize(Find<EncounterDirector>());
        return enemy;
    }

    /// <summary>Runs the game frame by frame for that long, calling back after every frame.</summary>
    private static void Watch(float seconds, Action afterFrame)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
        {
            EngineHost.Step(1);
            afterFrame();
        }
    }

    /// <summary>An enemy bullet as it left the pool.</summary>
    private struct Shot
    {
        public float Time;
        public Vector2 Velocity;
    }

    /// <summary>Every enemy bullet that leaves the pool while the game runs that long.</summary>
    private static List<Shot> Shots(float seconds)
    {
        List<Shot> shots = new List<Shot>();
        HashSet<EnemyBullet> flying = new HashSet<EnemyBullet>();
        Watch(seconds, () =>
        {
            EnemyBullet[] now = UnityEngine.Object.FindObjectsOfType<EnemyBullet>(false);
            foreach (EnemyBullet bullet in now.Where(b => !flying.Contains(b)))
                shots.Add(new Shot { Time = Time.time, Velocity = bullet.GetComponent<Rigidbody2D>().velocity });
            flying = new HashSet<EnemyBullet>(now);
        });
        return shots;
    }

    private static bool Seen(string name)
    {
        return GameObject.Find(name) != null;
    }

    // Job 21
    [Fact]
    public void Job21_SpawnerDroneCruisesSlowsChargesAndDiesRammingTheShip()
    {
        StartClearRun();
        HoldFire();
        List<float> speeds = new List<float>();
        bool explosion = false;
        Rigidbody2D first = null;
        long firstId = 0;
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        {
            // The scene's free-flight spawner, left switched off, spawns its first drone 2 s after it is enabled.
            Find<DroneSpawner>().enabled = true;
            Watch(4.5f, () =>
            {
                DroneController drone = UnityEngine.Object.FindObjectOfType<DroneController>();
                if (firstId == 0 && drone != null)
                {
                    first = drone.GetComponent<Rigidbody2D>();
                    firstId = drone.GetComponent<EnemyIdentity>().RuntimeInstanceId;
                }
                float speed = first != null && kills.Items.Count == 0 ? (float)Math.Round(first.velocity.x, 2) : 0f;
                if (speed < 0f && !speeds.Contains(speed))
                    speeds.Add(speed);
                explosion |= Seen("Explosion_Small(Clone)");
            });

            // Cruise at 1, slow down to 0.35, charge at 4 units a second, in that order; then the
            // touch kills it, reported without the gun's credit, in an explosion.
            Assert.Equal(new[] { -1f, -0.35f, -4f }, speeds);
            EnemyKillEvent kill = Assert.Single(kills.Items);
            Assert.Equal(("drone", firstId), (kill.enemyId, kill.runtimeInstanceId));
            Assert.NotEqual(KillSource.MainGun, kill.source);
            Assert.True(explosion);
        }
    }

    // Job 22
    [Fact]
    public void Job22_ShooterHoldsItsSlotAtTheCameraEdgeAndFiresAimedShots()
    {
        StartClearRun();
        HoldFire();
        GameObject shooter = Spawn(LevelEnemyId.Shooter, 12f, 1f);
        shooter.GetComponent<ShooterController>().ConfigureFormationSlot(0, 1);
        List<Shot> shots = Shots(3.5f);

        Camera view = Camera.main;
        float slotX = view.transform.position.x + view.orthographicSize * view.aspect - 2.6f;
        Assert.InRange(shooter.transform.position.x - slotX, -0.5f, 0.5f);
        Assert.Equal(5f, shooter.GetComponent<Rigidbody2D>().velocity.x, 0);
        // One shot every 1.1 s once locked, each from above the ship: left and down toward it.
        Assert.True(shots.Count >= 2, shots.Count + " shots");
        Assert.Equal(1.1f, shots[1].Time - shots[0].Time, 1);
        Assert.All(shots, s => Assert.True(s.Velocity.x < 0f && s.Velocity.y < 0f, "shot " + s.Velocity));
    }

    // Job 23
    [Fact]
    public void Job23_ArmedWindsUpRamsRetreatsAndLosesItsArmorAtHalfHp()
    {
        StartClearRun();
        GameObject armed = Spawn(LevelEnemyId.Armed, 12f, 1f);
        ArmedHealth health = armed.GetComponent<ArmedHealth>();
        Rigidbody2D body = armed.GetComponent<Rigidbody2D>();
        List<float> moves = new List<float>();
        int hpAfterRam = -1;
        int hpAtArmorBreak = -1;
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        {
            Watch(6f, () =>
            {
                // Approach at 3.5, back off at 0.8 while winding up, ram at 13, retreat at 14.
                float speed = armed != null ? (float)Math.Round(body.velocity.x, 1) : 0f;
                if (new[] { -3.5f, 0.8f, -13f, 14f }.Contains(speed) && !moves.Contains(speed))
                    moves.Add(speed);
                if (hpAfterRam < 0 && speed == 14f)
                    hpAfterRam = shipHealth.CurrentHP;
                if (hpAtArmorBreak < 0 && Seen("BrokenArmorPiece"))
                    hpAtArmorBreak = health.CurrentHp;
            });

            Assert.Equal(new[] { -3.5f, 0.8f, -13f, 14f }, moves);
            Assert.Equal(shipHealth.MaxHP - 1, hpAfterRam);
            // The gun wears it down: the armor flies off at half HP, then it dies.
            Assert.Equal(health.MaxHp / 2, hpAtArmorBreak);
            EnemyKillEvent kill = Assert.Single(kills.Items);
            Assert.Equal(("armed", KillSource.MainGun), (kill.enemyId, kill.source));
        }

        // Armor set to start hidden stays hidden after the animator, which wakes later, shows it.
        GameObject prefab = Field<EnemyPrefabCatalog>(Find<LevelDirector>(), "enemyPrefabs").GetPrefab(LevelEnemyId.Armed);
        Wire.Set(prefab.GetComponent<ArmedHealth>(), "armorStartsVisible", false);
        GameObject bare = Spawn(LevelEnemyId.Armed, 30f, 3f);
        Run("wait 0.05");
        Assert.False(bare.GetComponentsInChildren<SpriteRenderer>(true).Single(r => r.name == "Armor").enabled);
    }

    // Job 24
    [Fact]
    public void Job24_GunTurretFiresBurstsOfThreeAndTheLaserTurretHitsOncePerPass()
    {
        StartClearRun();
        GameObject turret = Spawn(LevelEnemyId.Turret, 12f, 3.5f);
        List<Shot> shots = Shots(3.5f);

        // Two bursts of three, 0.15 s apart, with a 1.4 s pause after the last shot of a burst,
        // all aimed down at the ship; the barrel turns the same way.
        Assert.Equal(6, shots.Count);
        Assert.Equal(0.3f, shots[2].Time - shots[0].Time, 1);
        Assert.Equal(1.4f, shots[3].Time - shots[2].Time, 1);
        Assert.All(shots, s => Assert.True(s.Velocity.y < 0f, "shot " + s.Velocity));
        Vector3 aim = turret.transform.Find("Barrel").rotation * Vector3.right;
        Assert.True(aim.y < 0f, "barrel " + aim);

        // The cave's laser turret, taken from the cave chunk the level streams in.
        GameObject cave = Field<GameObject[]>(Find<LevelDirector>(), "caveChunkPrefabs")[0];
        int hp = shipHealth.CurrentHP;
        Place(cave.transform.Find("FixedEnemies/Turret_Laser").gameObject, 14f, 4.45f);
        bool beam = false;
        Watch(3.5f, () => beam |= UnityEngine.Object.FindObjectOfType<TurretBeam>() != null);
        Assert.True(beam);
        Assert.Equal(hp - 1, shipHealth.CurrentHP);
    }

    // Job 25
    [Fact]
    public void Job25_ShotMineBlowsUpAwayFromTheShipAndAPassedMineArmsAndHitsIt()
    {
        StartClearRun();
        // Far beyond the camera a mine and its zone sleep, as the activator's other enemies do.
        GameObject asleep = Spawn(LevelEnemyId.Mine, 40f, 0f);
        Run("wait 0.05");
        Assert.False(asleep.GetComponent<Mine>().enabled || asleep.GetComponentInChildren<MineTriggerZone>().enabled);
        UnityEngine.Object.Destroy(asleep);

        // One mine in the gun's line of fire, one above it that only the ship's pass can set off.
        GameObject shot = Spawn(LevelEnemyId.Mine, 12f, 0f);
        GameObject passed = Spawn(LevelEnemyId.Mine, 16f, 1.5f);
        int blasts = 0;
        bool blasting = false;
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        {
            Watch(4.5f, () =>
            {
                bool now = Seen("MineExplosion(Clone)");
                if (now && !blasting)
                    blasts++;
                blasting = now;
            });

            Assert.True(shot == null && passed == null);
            Assert.Equal(2, blasts);
            // Only the shot mine counts as a kill; only the passed one's blast reaches the ship.
            EnemyKillEvent kill = Assert.Single(kills.Items);
            Assert.Equal(("mine", KillSource.MainGun), (kill.enemyId, kill.source));
            Assert.Equal(shipHealth.MaxHP - 1, shipHealth.CurrentHP);
        }
    }

    // Job 26
    [Fact]
    public void Job26_EscalatorLocksAheadTransformsAndOnlyThenFiresAimedBursts()
    {
        StartClearRun();
        HoldFire();
        GameObject escalator = Spawn(LevelEnemyId.Escalator, 12f, 1f);
        List<long> transformed = new List<long>();
        float transformedAt = 0f;
        Action<EscalatorTransformedEvent> onTransformed = e =>
        {
            transformed.Add(e.runtimeInstanceId);
            transformedAt = Time.time;
        };
        List<Shot> shots;
        GameplayEventHub.EscalatorTransformed += onTransformed;
        try
        {
            shots = Shots(6f);
        }
        finally
        {
            GameplayEventHub.EscalatorTransformed -= onTransformed;
        }

        // Locked 8 units ahead, keeping pace with the ship.
        Assert.InRange(escalator.transform.position.x - ship.transform.position.x, 7.6f, 8.4f);
        Assert.Equal(5f, escalator.GetComponent<Rigidbody2D>().velocity.x, 1);
        Assert.Equal(escalator.GetComponent<EnemyIdentity>().RuntimeInstanceId, Assert.Single(transformed));
        // No shot before the transformation; then bursts with shots 0.12 s apart, aimed down at the ship.
        Assert.True(shots.Count >= 2, shots.Count + " shots");
        Assert.True(shots[0].Time > transformedAt, "first shot at " + shots[0].Time + ", transformed at " + transformedAt);
        Assert.InRange(shots[1].Time - shots[0].Time, 0.1f, 0.15f);
        Assert.All(shots, s => Assert.True(s.Velocity.y < 0f, "shot " + s.Velocity));
    }

    // Job 27
    [Fact]
    public void Job27_EliteOpensForFourShotSpreadsRamsOnItsFourthAttackAndShieldsItsHull()
    {
        // A full hull (saved Hull level 7) lasts the four attacks.
        ShipUpgradeSave.SaveLevel(ShipUpgradeId.Hull, 7);
        StartClearRun();
        HoldFire();
        GameObject elite = Spawn(LevelEnemyId.Elite, 12f, 0f);
        EliteHealth health = elite.GetComponent<EliteHealth>();
        Rigidbody2D body = elite.GetComponent<Rigidbody2D>();
        Collider2D weakspot = elite.transform.Find("Weakspot").GetComponent<Collider2D>();

        // Closed, the hull takes a fifth of each hit: five hits of 1 cost 1 HP.
        for (int i = 0; i < 5; i++)
            elite.GetComponentInChildren<EliteBodyDamageable>().TakeDamage(1);
        Assert.Equal(health.MaxHp - 1, health.CurrentHp);

        List<string> attacks = new List<string>();
        List<Vector2> firstSpread = new List<Vector2>();
        int hpAfterWeakspotHit = -1;
        bool open = false;
        bool ramming = false;
        HashSet<EnemyBullet> flying = new HashSet<EnemyBullet>();
        Watch(20f, () =>
        {
            if (weakspot.enabled && !open)
                attacks.Add("open");
            open = weakspot.enabled;
            bool charge = Mathf.Approximately(body.velocity.x, -13f);
            if (charge && !ramming)
                attacks.Add("ram");
            ramming = charge;

            EnemyBullet[] now = UnityEngine.Object.FindObjectsOfType<EnemyBullet>(false);
            if (attacks.Count == 1)
                firstSpread.AddRange(now.Where(b => !flying.Contains(b)).Select(b => b.GetComponent<Rigidbody2D>().velocity));
            flying = new HashSet<EnemyBullet>(now);

            // Open, the ship's gun fires until its first hit, which meets the weakspot and counts
            // four times.
            if (open && hpAfterWeakspotHit < 0)
                ship.GetComponent<PlayerGun>().enabled = true;
            if (hpAfterWeakspotHit < 0 && health.CurrentHp < health.MaxHp - 1)
            {
                hpAfterWeakspotHit = health.CurrentHp;
                HoldFire();
            }

            // Wave enemies of the next chunks are cleared so only the elite attacks.
            if (EngineHost.FrameCount % 30 == 0)
                Run("call LevelDirector.DebugKillActiveEnemies");
        });

        Assert.Equal(health.MaxHp - 5, hpAfterWeakspotHit);
        Assert.Equal(new[] { "open", "open", "open", "ram" }, attacks.Take(4));
        // Four shots fanned out: four different directions.
        Assert.Equal(4, firstSpread.Count);
        Assert.Equal(4, firstSpread.Select(v => Math.Round(Mathf.Atan2(v.y, v.x), 2)).Distinct().Count());
    }

    // Job 28
    [Fact]
    public void Job28_CommandShipFiresBlastersThenItsBeamSpawnsDronesInPhaseTwoAndDies()
    {
        StartClearRun();
        HoldFire();
        GameObject boss = Spawn(LevelEnemyId.MiniBoss, 12f, 0f);
        using (HubLog<EnemyKillEvent> kills = HubLog.EnemyKilled())
        using (HubLog<BossPhaseChangedEvent> phases = new HubLog<BossPhaseChangedEvent>(h => GameplayEventHub.BossPhaseChanged += h, h => GameplayEventHub.BossPhaseChanged -= h))
        {
            // First attack: a burst of five blaster shots 0.14 s apart.
            List<Shot> shots = Shots(3f);
            Assert.Equal(5, shots.Count);
            Assert.Equal(0.56f, shots[4].Time - shots[0].Time, 1);

            // Second attack: the charged beam, which costs the ship 2 HP.
            int hp = shipHealth.CurrentHP;
            bool beam = false;
            Watch(3.5f, () => beam |= boss.GetComponentInChildren<BossBeam>(true).gameObject.activeSelf);
            Assert.True(beam);
            Assert.Equal(hp - 2, shipHealth.CurrentHP);

            // Half its HP gone: phase 2, which opens with a pair of drones.
            int half = boss.GetComponent<MiniBossHealth>().MaxHp / 2;
            Run("call MiniBossHealth.TakeDamage " + half);
            int drones = 0;
            Watch(1.5f, () => drones = drones > 0 ? drones : UnityEngine.Object.FindObjectsOfType<DroneController>(false).Length);
            Assert.Equal(2, Assert.Single(phases.Items).phaseIndex);
            Assert.Equal(2, drones);

            Run("call MiniBossHealth.TakeDamage " + half);
            Run("wait 2");
            Assert.Single(kills.Items, k => k.enemyId == "miniboss");
            Assert.True(boss == null);
        }
    }
}
