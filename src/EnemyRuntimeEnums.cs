/// <summary>
/// Holds three enemy enums: a six-value category, an eight-value audio character, and the reason an
/// enemy is released (killed, passed or chunk cleanup).
/// </summary>
public enum EnemyCategory
{
    Normal,
    Weak,
    Armored,
    Turret,
    Heavy,
    Boss
}

public enum EnemyAudioCharacter
{
    Drone,
    Shooter,
    Armed,
    Escalator,
    Turret,
    Elite,
    MiniBoss,
    Boss
}

public enum EnemyReleaseReason
{
    Killed,
    Passed,
    ChunkCleanup
}
