/// <summary>
/// Maps enemy identifiers to one canonical lowercase string form. Raw strings go through Normalize,
/// and the EnemyTypeId and LevelEnemyId enums map through FromType and FromLevelEnemyId to the same
/// eight constants, so an enemy kind compares equal whichever source named it. Unmapped enum values
/// become the empty string, which the enemy report methods in GameplayEventHub treat as having no
/// id and drop.
/// </summary>
public static class EnemyIdUtility
{
    public const string Drone = "drone";
    public const string Shooter = "shooter";
    public const string Armed = "armed";
    public const string Turret = "turret";
    public const string Mine = "mine";
    public const string Escalator = "escalator";
    public const string Elite = "elite";
    public const string MiniBoss = "miniboss";

    /// <summary>
    /// Null, empty or whitespace-only input returns the empty string. Any other value is trimmed
    /// and lowercased with invariant culture, so " Drone " becomes "drone".
    /// </summary>
    public static string Normalize(string enemyId)
    {
        return string.IsNullOrWhiteSpace(enemyId) ? string.Empty : enemyId.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Compares the normalized id against the eight constants, so "MINE" counts as known but an
    /// empty or unlisted id does not.
    /// </summary>
    public static bool IsKnown(string enemyId)
    {
        string normalized = Normalize(enemyId);
        return normalized == Drone ||
               normalized == Shooter ||
               normalized == Armed ||
               normalized == Turret ||
               normalized == Mine ||
               normalized == Escalator ||
               normalized == Elite ||
               normalized == MiniBoss;
    }

    public static string FromType(EnemyTypeId type)
    {
        switch (type)
        {
            case EnemyTypeId.Drone:
                return Drone;
            case EnemyTypeId.Shooter:
                return Shooter;
            case EnemyTypeId.Armed:
                return Armed;
            case EnemyTypeId.Turret:
                return Turret;
            case EnemyTypeId.Mine:
                return Mine;
            case EnemyTypeId.Escalator:
                return Escalator;
            case EnemyTypeId.Elite:
                return Elite;
            case EnemyTypeId.MiniBoss:
                return MiniBoss;
            default:
                return string.Empty;
        }
    }

    public static string FromLevelEnemyId(LevelEnemyId type)
    {
        switch (type)
        {
            case LevelEnemyId.Drone:
                return Drone;
            case LevelEnemyId.Shooter:
                return Shooter;
            case LevelEnemyId.Armed:
                return Armed;
            case LevelEnemyId.Turret:
                return Turret;
            case LevelEnemyId.Mine:
                return Mine;
            case LevelEnemyId.Escalator:
                return Escalator;
            case LevelEnemyId.Elite:
                return Elite;
            case LevelEnemyId.MiniBoss:
                return MiniBoss;
            default:
                return string.Empty;
        }
    }
}
