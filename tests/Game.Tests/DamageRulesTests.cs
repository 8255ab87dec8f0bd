/*
 * Fires bullets from x = 0 along separate rows at 1-unit enemy boxes at x = 2, and calls
 * PlayerHealth directly. The tests cover how damage is scaled by category, how a max HP cut is
 * applied once, and how hits inside the invulnerability window are dropped. Rows are 2 units apart
 * in y, so each bullet can reach only the box on its own row. HitProbe takes the place of a health
 * component so that each amount dealt can be read back.
 */
using UnityEngine;
using Xunit;

/// <summary>Damage multipliers (Bullet) and invulnerability (PlayerHealth).</summary>
public class DamageRulesTests : WorldTest
{
    // Damage multipliers

    [Fact]
    public void BulletMultipliesDamageOnlyForItsTargetsCategoryAndNeverDealsLessThanOne()
    {
        // Damage 4 with x2 against turrets, x0.5 against armored and x1.5 against bosses.
        HitProbe turret = Row(0, EnemyCategory.Turret, 4, 0.5f);
        HitProbe armored = Row(1, EnemyCategory.Armored, 4, 0.5f);
        HitProbe boss = Row(2, EnemyCategory.Boss, 4, 0.5f);
        HitProbe normal = Row(3, EnemyCategory.Normal, 4, 0.5f);
        // 4 x 0.1 rounds to 0, which is raised to 1.
        HitProbe scratched = Row(4, EnemyCategory.Armored, 4, 0.1f);

        // One 0.3 s step is enough for every bullet to reach the near face of its box, 1.5 units
        // ahead.
        EngineHost.Advance(0.3f);

        // Worked: 4 x 2 = 8 against the turret, 4 x 0.5 = 2 against armored and 4 x 1.5 = 6
        // against the boss. Normal has no multiplier and takes the plain 4.
        Assert.Equal(8, turret.Taken);
        Assert.Equal(2, armored.Taken);
        Assert.Equal(6, boss.Taken);
        Assert.Equal(4, normal.Taken);
        Assert.Equal(1, scratched.Taken);
        // Init is given no source, so MainGun is what the bullet reports by default.
        Assert.Equal(KillSource.MainGun, turret.Source);
    }

    [Fact]
    public void BulletCutsTurretAndHeavyMaxHpOnceBeforeTheHitAndLeavesOthersWhole()
    {
        TurretHealth turret = Health<TurretHealth>(0f, EnemyCategory.Turret);
        DroneHealth heavy = Health<DroneHealth>(2f, EnemyCategory.Heavy);
        DroneHealth normal = Health<DroneHealth>(4f, EnemyCategory.Normal);

        // One bullet per row, each with damage 1 and a half cut. The Normal row checks that the
        // cut leaves other categories alone.
        FireHalfCut(0f);
        FireHalfCut(2f);
        FireHalfCut(4f);
        EngineHost.Advance(0.3f);
        // 10 HP cut by half to 5, then the hit lands: 4 left.
        Assert.Equal(new[] { 5, 4 }, new[] { turret.MaxHp, turret.CurrentHp });
        Assert.Equal(new[] { 5, 4 }, new[] { heavy.MaxHp, heavy.CurrentHp });
        Assert.Equal(new[] { 10, 9 }, new[] { normal.MaxHp, normal.CurrentHp });

        // A second volley at the same two targets must not cut again. Max HP stays 5 and only the
        // 1 damage lands, taking 4 to 3.
        FireHalfCut(0f);
        FireHalfCut(2f);
        EngineHost.Advance(0.3f);
        Assert.Equal(new[] { 5, 3 }, new[] { turret.MaxHp, turret.CurrentHp });
        Assert.Equal(new[] { 5, 3 }, new[] { heavy.MaxHp, heavy.CurrentHp });
    }

    // Invulnerability

    [Fact]
    public void PlayerHealthDropsHitsInsideItsWindowWithoutQueuingThem()
    {
        PlayerHealth health = Make<PlayerHealth>("Ship");
        EngineHost.Step(1);

        // The first hit lands and opens the window. The 2 dealt straight after it is dropped and
        // never applied later.
        health.TakeDamage(1);
        health.TakeDamage(2);
        Assert.Equal(health.MaxHP - 1, health.CurrentHP);

        EngineHost.Advance(0.3f);
        // At 0.3 s the window is still open, so this 1 is dropped too. At 0.6 s none of the
        // dropped hits has been applied.
        health.TakeDamage(1);
        EngineHost.Advance(0.3f);
        Assert.Equal(health.MaxHP - 1, health.CurrentHP);

        // The 0.5 s window is over: the next hit lands in full.
        health.TakeDamage(2);
        Assert.Equal(health.MaxHP - 3, health.CurrentHP);
        // The hit that just landed opened a new window, so this one is dropped at once.
        health.TakeDamage(1);
        Assert.Equal(health.MaxHP - 3, health.CurrentHP);
    }

    /// <summary>A target of that category at y = 2 * row, and a bullet flying at it.</summary>
    private static HitProbe Row(int row, EnemyCategory category, int damage, float armoredMul)
    {
        HitProbe probe = Target(category.ToString(), row * 2f, category).AddComponent<HitProbe>();
        // Positionally, 2, armoredMul and 1.5 are the turret, armored and boss multipliers behind
        // the first test's results.
        Bullet(row * 2f).Init(null, 10f, damage, 2f, armoredMul, 1.5f);
        return probe;
    }

    /// <summary>A 10 HP health component of that category, wired before its Awake.</summary>
    private static T Health<T>(float y, EnemyCategory category) where T : MonoBehaviour
    {
        GameObject target = Target(category.ToString(), y, category);
        // The target is made inactive first because Unity delays Awake for a component added to an
        // inactive object until that object is activated, so maxHP is already 10 when Awake runs.
        target.SetActive(false);
        T health = target.AddComponent<T>();
        Wire.Set(health, "maxHP", 10);
        target.SetActive(true);
        return health;
    }

    private static void FireHalfCut(float y)
    {
        // Damage 1 with a 0.5 reduction, which halves 10 max HP to 5.
        Bullet(y).Init(null, 10f, 1, turretHeavyHpReduction: 0.5f);
    }

    private static GameObject Target(string name, float y, EnemyCategory category)
    {
        GameObject target = TestKit.MakeBox(name, new Vector2(2f, y), new Vector2(1f, 1f), false);
        target.tag = "Enemy";
        // EnemyProfile holds the category that the bullet scales its damage and cut by.
        target.AddComponent<EnemyProfile>().category = category;
        return target;
    }

    private static Bullet Bullet(float y)
    {
        GameObject go = TestKit.MakeBox("Bullet", new Vector2(0f, y), new Vector2(0.2f, 0.2f));
        go.AddComponent<Rigidbody2D>().gravityScale = 0f;
        return go.AddComponent<Bullet>();
    }

    /// <summary>A target that adds up what it was dealt, with the health info Bullet reads.</summary>
    private sealed class HitProbe : MonoBehaviour, IDamageableWithInfo, IEnemyHealthInfo
    {
        /// <summary>
        /// Taken is a running total, so several hits add up.
        /// </summary>
        public int Taken { get; private set; }
        public KillSource Source { get; private set; }
        /// <summary>
        /// The health the bullet reads is worked out from Taken, out of a fixed 100.
        /// </summary>
        public int CurrentHp => 100 - Taken;
        public int MaxHp => 100;

        public void TakeDamage(int amount)
        {
            Taken += amount;
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            Taken += damageInfo.amount;
            Source = damageInfo.source;
        }

        /// <summary>
        /// Left empty so that a max HP cut never changes what the probe reports.
        /// </summary>
        public void ApplyMaxHpReductionOnce(float reduction01)
        {
        }
    }
}
