/*
 * Drives enemy parts frame by frame and checks their effect on the ship. A gun turret must fire
 * only while the ship is in its trigger zone, and stop once it is dead. A command ship must raise
 * one phase-two event at half health. A laser turret must cap its hits for each pass. The turret
 * test reads firing only from how many pooled bullets are out, using the two helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class EnemyPartsTests : WorldTest
{
    /// <summary>
    /// Bullets live one second. The pool object stays inactive while its fields are set, so the
    /// pool's Awake runs only on reactivation and sees the prefab and the prewarm count of 4.
    /// </summary>
    private static EnemyBulletPool MakeEnemyBulletPool()
    {
        GameObject prefab = EngineHost.CreatePrefab("EnemyBullet");
        prefab.AddComponent<Rigidbody2D>();
        EnemyBullet bullet = prefab.AddComponent<EnemyBullet>();
        Wire.Set(bullet, "lifeTime", 1f);

        GameObject poolObject = new GameObject("EnemyBulletPool");
        poolObject.SetActive(false);
        EnemyBulletPool pool = poolObject.AddComponent<EnemyBulletPool>();
        Wire.Set(pool, "bulletPrefab", bullet);
        Wire.Set(pool, "prewarmCount", 4);
        poolObject.SetActive(true);
        return pool;
    }

    /// <summary>Most bullets out of the pool at once over the given time.</summary>
    private static int MostActiveOver(EnemyBulletPool pool, float seconds)
    {
        int most = 0;
        // Runs seconds times 60 steps, rounded, and samples after each one: 1.5 s gives 90 samples
        // and 3 s gives 180.
        for (int i = 0; i < Mathf.RoundToInt(seconds * 60f); i++)
        {
            EngineHost.Step(1);
            most = Math.Max(most, pool.ActiveCount);
        }
        return most;
    }

    [Fact]
    public void GunTurretFiresOnlyWhileTheShipIsInItsZoneAndStopsWhenDead()
    {
        EnemyBulletPool pool = MakeEnemyBulletPool();
        GameObject turret = new GameObject("Turret");
        turret.tag = "Enemy";
        TurretHealth health = turret.AddComponent<TurretHealth>();
        // Kept alive after death, so only the gun's own check can silence it.
        Wire.Set(health, "destroyDelay", 100f);
        turret.AddComponent<TurretGunController>();
        GameObject zone = TestKit.MakeBox("Zone", Vector2.zero, new Vector2(10f, 10f));
        zone.transform.SetParent(turret.transform, true);
        zone.AddComponent<TurretTriggerZone>();
        GameObject ship = TestKit.MakeShip(new Vector2(20f, 0f));

        // With the ship at x = 20 the test expects no bullet to leave the pool.
        Assert.Equal(0, MostActiveOver(pool, 1.5f));

        ship.transform.position = new Vector3(-3f, 1f, 0f);
        Assert.True(MostActiveOver(pool, 1.5f) > 0);

        ship.transform.position = new Vector3(20f, 0f, 0f);
        // The 1.1 s pause outlasts the one-second bullet life, so bullets fired before the ship
        // left are gone and the next peak counts only new shots.
        EngineHost.Advance(1.1f);
        Assert.Equal(0, MostActiveOver(pool, 3f));

        ship.transform.position = new Vector3(-3f, 1f, 0f);
        Assert.True(MostActiveOver(pool, 1.5f) > 0);

        health.TakeDamage(health.MaxHp);
        Assert.True(health.IsDead);
        // The same pause after death means a zero peak shows the dead turret fired nothing new.
        EngineHost.Advance(1.1f);
        Assert.Equal(0, MostActiveOver(pool, 3f));
    }

    [Fact]
    public void CommandShipEntersPhaseTwoBelowItsThresholdOnce()
    {
        TestKit.MakeShip(Vector2.zero);
        GameObject boss = new GameObject("CommandShip");
        boss.tag = "Enemy";
        boss.transform.position = new Vector3(7f, 0f, 0f);
        EnemyIdentity identity = boss.AddComponent<EnemyIdentity>();
        Wire.Set(identity, "enemyId", "miniboss");
        MiniBossHealth health = boss.AddComponent<MiniBossHealth>();
        boss.AddComponent<MiniBossController>();

        List<BossPhaseChangedEvent> phases = new List<BossPhaseChangedEvent>();
        Action<BossPhaseChangedEvent> onPhase = e => phases.Add(e);
        // The handler is removed in finally so that a failed assertion does not leave it attached
        // to the hub for later tests.
        GameplayEventHub.BossPhaseChanged += onPhase;
        try
        {
            // Threshold 0.5: above half of the maximum nothing changes.
            int threshold = health.MaxHp / 2;
            // Halving is integer: with MaxHp 10 the threshold is 5. This hit of 4 leaves 6, and
            // the next single point brings health to exactly 5, which must trigger phase 2.
            health.TakeDamage(health.MaxHp - threshold - 1);
            EngineHost.Advance(3f);
            Assert.Empty(phases);

            health.TakeDamage(1);
            EngineHost.Advance(3f);
            BossPhaseChangedEvent phase = Assert.Single(phases);
            Assert.Equal(2, phase.phaseIndex);
            Assert.Equal(identity.RuntimeInstanceId, phase.runtimeInstanceId);

            // In that example three more points leave 2. The ship is still alive, and the phase
            // event must not fire again.
            health.TakeDamage(3);
            EngineHost.Advance(4f);
            Assert.Single(phases);
            Assert.False(health.IsDead);
        }
        finally
        {
            GameplayEventHub.BossPhaseChanged -= onPhase;
        }
    }

    [Fact]
    public void LaserTurretHitsTheShipAtMostMaxHitsPerPass()
    {
        const int shipLayer = 8;
        GameObject beamPrefab = EngineHost.CreatePrefab("Beam");
        beamPrefab.AddComponent<BoxCollider2D>().isTrigger = true;
        TurretBeam beam = beamPrefab.AddComponent<TurretBeam>();

        GameObject turret = TestKit.MakeBox("LaserTurret", Vector2.zero, new Vector2(4f, 12f));
        turret.tag = "Enemy";
        turret.SetActive(false);
        TurretLaser laser = turret.AddComponent<TurretLaser>();
        Wire.Set(laser, "beamPrefab", beam);
        // Layer 8 as a mask is 1 << 8 = 256, which matches only the ship's layer.
        Wire.Set(laser, "playerMask", (LayerMask)(1 << shipLayer));
        Wire.Set(laser, "maxHitsPerPass", 2);
        Wire.Set(laser, "hitCooldown", 0.3f);
        turret.SetActive(true);

        GameObject ship = TestKit.MakeShip(new Vector2(20f, -3f));
        ship.layer = shipLayer;
        PlayerHealth health = ship.AddComponent<PlayerHealth>();
        Wire.Set(health, "maxHP", 20);
        Wire.Set(health, "iFrameSeconds", 0.05f);
        // ResetToFull after maxHP is set to 20 makes the current HP start at 20, the baseline the
        // later checks subtract from.
        health.ResetToFull();

        EngineHost.Advance(1f);
        Assert.Equal(20, health.CurrentHP);

        ship.transform.position = new Vector3(0f, -3f, 0f);
        // Three seconds with a 0.3 s cooldown would allow many hits, but only maxHitsPerPass = 2
        // land, so 20 becomes 18.
        EngineHost.Advance(3f);
        Assert.Equal(18, health.CurrentHP);

        // A new pass through the zone allows as many hits again.
        ship.transform.position = new Vector3(20f, -3f, 0f);
        EngineHost.Advance(0.5f);
        ship.transform.position = new Vector3(0f, -3f, 0f);
        EngineHost.Advance(3f);
        Assert.Equal(16, health.CurrentHP);
    }
}
