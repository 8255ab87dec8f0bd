/// <summary>
/// Three contract difficulty tiers, with underlying values from Easy (0) to Hard (2).
/// </summary>
public enum ContractDifficulty
{
    Easy,
    Medium,
    Hard
}
