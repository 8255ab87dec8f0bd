/*
 * Builds a bare world with TestKit boxes, ships and a camera, then advances time through
 * EngineHost to check damage, pickups, mine blasts and enemy visibility. Each test creates only
 * the objects it needs. The timings are chosen so that one Advance or Step ends before the
 * expected event and the next one ends after it. Listeners on the static GameplayEventHub are
 * removed in finally, so none carries over into a later test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class CombatTests : WorldTest
{
    /// <summary>
    /// Gravity is zeroed so the bullet stays on its row and flies level into the target ahead of
    /// it.
    /// </summary>
    private static Bullet MakeBullet(Vector2 position)
    {
        GameObject go = TestKit.MakeBox("Bullet", position, new Vector2(0.2f, 0.2f));
        go.AddComponent<Rigidbody2D>().gravityScale = 0f;
        return go.AddComponent<Bullet>();
    }

    [Fact]
    public void BulletDamagesADroneAndItsKillIsReported()
    {
        GameObject drone = TestKit.MakeBox("Drone", new Vector2(3f, 0f), new Vector2(1f, 1f), false);
        drone.tag = "Enemy";
        EnemyIdentity identity = drone.AddComponent<EnemyIdentity>();
        Wire.Set(identity, "enemyId", "drone");
        DroneHealth health = drone.AddComponent<DroneHealth>();
        PlayerEnergy energy = Make<PlayerEnergy>("Ship");

        List<EnemyKillEvent> kills = new List<EnemyKillEvent>();
        // The handler is kept in a variable so that finally can remove this same delegate; a new
        // lambda there would not match it.
        Action<EnemyKillEvent> onKill = e => kills.Add(e);
        GameplayEventHub.EnemyKilled += onKill;
        try
        {
            // The drone's near face is at x = 2.5, so the first bullet is 2.5 units away and the
            // second 4.5. Only the first bullet's hit falls inside the first step.
            Bullet first = MakeBullet(Vector2.zero);
            Bullet second = MakeBullet(new Vector2(-2f, 0f));
            first.Init(null, 10f, 1, energyOwner: energy);
            second.Init(null, 10f, 1, energyOwner: energy);

            EngineHost.Advance(0.35f);
            // Two hits of 1 take the drone to 0, so it starts at 2 HP. After one hit no kill has
            // been reported, and the spent first bullet is inactive.
            Assert.Equal(1, health.CurrentHp);
            Assert.Empty(kills);
            Assert.False(first.gameObject.activeSelf);

            EngineHost.Advance(0.3f);
            // The second bullet's hit lands in this step and produces the single kill report.
            Assert.Equal(0, health.CurrentHp);
            EnemyKillEvent kill = Assert.Single(kills);
            Assert.Equal("drone", kill.enemyId);
            Assert.Equal(identity.RuntimeInstanceId, kill.runtimeInstanceId);
            Assert.Equal(KillSource.MainGun, kill.source);
            Assert.Same(energy.gameObject, kill.instigator);
            // Energy only for the kill, at the weak-enemy rate of a drone without a profile.
            Assert.Equal(energy.GetKillGain(EnemyCategory.Weak), energy.CurrentEnergy);
        }
        finally
        {
            GameplayEventHub.EnemyKilled -= onKill;
        }
    }

    [Fact]
    public void EnergyPickupTouchedByTheShipFillsItsEnergyOnce()
    {
        GameObject pickup = TestKit.MakeBox("Pickup", Vector2.zero, new Vector2(1f, 1f));
        pickup.AddComponent<EnergyPickup>();
        // The ship starts 3 units left of the pickup and does not move until its velocity is set,
        // so the first 0.2 s gives no energy.
        GameObject ship = TestKit.MakeShip(new Vector2(-3f, 0f));
        PlayerEnergy energy = ship.AddComponent<PlayerEnergy>();

        EngineHost.Advance(0.2f);
        Assert.Equal(0f, energy.CurrentEnergy);

        ship.GetComponent<Rigidbody2D>().velocity = new Vector2(10f, 0f);
        // At 10 units a second for 0.6 s the ship moves 6 units, from x = -3 to about 3, passing
        // the pickup at the origin. Energy ends at 25 and not 50, and Unity's null check shows the
        // pickup was destroyed.
        EngineHost.Advance(0.6f);

        Assert.Equal(25f, energy.CurrentEnergy);
        Assert.True(pickup == null);
    }

    [Fact]
    public void MineExplosionDamagesThePlayerInsideItsRadiusOnly()
    {
        // The far ship comes first, so a mine that ignored its radius would hit it first.
        PlayerHealth far = TestKit.MakeShip(new Vector2(4f, 0f)).AddComponent<PlayerHealth>();
        PlayerHealth near = TestKit.MakeShip(new Vector2(-2f, 0f)).AddComponent<PlayerHealth>();
        GameObject mineObject = TestKit.MakeBox("Mine", Vector2.zero, new Vector2(1f, 1f));
        Mine mine = mineObject.AddComponent<Mine>();

        // The blast comes between 0.4 s and 0.9 s after Activate. The near ship is 2 units from
        // the mine and the far one 4.
        mine.Activate();
        EngineHost.Advance(0.4f);
        Assert.Equal(near.MaxHP, near.CurrentHP);

        EngineHost.Advance(0.5f);
        Assert.True(mine.IsDead);
        Assert.Equal(near.MaxHP - 1, near.CurrentHP);
        Assert.Equal(far.MaxHP, far.CurrentHP);
    }

    [Fact]
    public void VisibilityReporterCountsAnEnemyWhileTheMainCameraSeesIt()
    {
        GameObject cam = new GameObject("Main Camera");
        // MainCamera is the tag that Camera.main looks for.
        cam.tag = "MainCamera";
        cam.transform.position = new Vector3(0f, 0f, -10f);
        cam.AddComponent<Camera>();

        GameObject enemy = new GameObject("Enemy");
        enemy.transform.position = new Vector3(30f, 0f, 0f);
        enemy.AddComponent<SpriteRenderer>().sprite = TestKit.BlankSprite();
        enemy.AddComponent<EnemyVisibilityReporter>();
        // VisibleCount is static and shared, so it is compared with its value before this test
        // rather than with zero.
        int before = EnemyVisibilityTracker.VisibleCount;

        EngineHost.Step(2);
        Assert.Equal(before, EnemyVisibilityTracker.VisibleCount);

        enemy.transform.position = new Vector3(2f, 1f, 0f);
        EngineHost.Step(2);
        Assert.Equal(before + 1, EnemyVisibilityTracker.VisibleCount);
        // Staying on screen for two more frames must not count the enemy a second time.
        EngineHost.Step(2);
        Assert.Equal(before + 1, EnemyVisibilityTracker.VisibleCount);

        enemy.transform.position = new Vector3(-30f, 0f, 0f);
        EngineHost.Step(2);
        Assert.Equal(before, EnemyVisibilityTracker.VisibleCount);
    }
}
