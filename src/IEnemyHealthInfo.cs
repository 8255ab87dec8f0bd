/// <summary>
/// Exposes current and max HP, plus ApplyMaxHpReductionOnce taking a float argument.
/// </summary>
public interface IEnemyHealthInfo
{
    int CurrentHp { get; }
    int MaxHp { get; }
    void ApplyMaxHpReductionOnce(float reduction01);
}
