/// <summary>
/// Event payload giving an amount of health repaired together with its RepairSource.
/// </summary>
public struct HealthRepairEvent
{
    public int amount;
    public RepairSource source;
}
