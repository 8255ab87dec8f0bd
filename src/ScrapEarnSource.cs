/// <summary>
/// Sources of scrap income, where Unknown is the enum's default zero value.
/// </summary>
public enum ScrapEarnSource
{
    Unknown,
    EnemyOrWavePickup,
    SectorClear,
    DeathReward,
    AchievementReward,
    ContractReward,
    Debug
}
