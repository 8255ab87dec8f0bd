/// <summary>
/// Eight level enemy ids whose order differs from EnemyTypeId: Elite is 3 here but 6 there.
/// </summary>
public enum LevelEnemyId
{
    Drone,
    Shooter,
    Armed,
    Elite,
    Escalator,
    MiniBoss,
    Mine,
    Turret
}
