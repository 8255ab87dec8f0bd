/// <summary>
/// Holds two enemy enums: eight enemy type ids and three explosion sizes.
/// </summary>
public enum EnemyTypeId
{
    Drone,
    Shooter,
    Armed,
    Turret,
    Mine,
    Escalator,
    Elite,
    MiniBoss
}

public enum EnemyExplosionSize
{
    Small,
    Medium,
    BigComposite
}
