/// <summary>
/// Plain container for the ship's derived numbers, built by ShipUpgradeState.BuildStats and passed
/// by RebuildAndApply to the movement, health, gun, ultimate and repair components.
/// </summary>
public class ShipRuntimeStats
{
    public int maxHp;

    public float shotsPerSecond;
    public int damagePerShot;

    public float forwardSpeed;

    public float verticalSpeed;
    public float verticalAccel;

    public bool hasUltimate;
    public float ultCooldownSeconds;
    public float ultDurationSeconds;

    public float repairSecondsPerHp;
    public int repairHpPerWindow;

    public bool repairNoDelay;

    public float damageVsTurretsMultiplier;
    public float damageVsArmoredMultiplier;
    public int pierceWeakEnemies;
    public float turretHeavyHpReduction;
    public float damageVsBossMultiplier;
}
