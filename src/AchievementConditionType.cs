/// <summary>
/// Lists the ten kinds of condition an achievement's progress can be measured against.
/// </summary>
public enum AchievementConditionType
{
    TotalEnemyKills,
    TotalScrapEarned,
    TotalWavesCleared,
    MainGunKills,
    UltimateUses,
    CaveThreatKills,
    HealthRepaired,
    BestCompletedSection,
    LevelCompleted,
    FullThreatArchive
}
