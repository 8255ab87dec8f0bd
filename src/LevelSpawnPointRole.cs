/// <summary>
/// Seven spawn point roles, where Any is the enum's default zero value.
/// </summary>
public enum LevelSpawnPointRole
{
    Any,
    Air,
    Ground,
    Mine,
    Turret,
    Boss,
    Reward
}
