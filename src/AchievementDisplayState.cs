/// <summary>
/// Four achievement display states, declared from Locked (0) to Claimed (3).
/// </summary>
public enum AchievementDisplayState
{
    Locked,
    InProgress,
    CompletedUnclaimed,
    Claimed
}
