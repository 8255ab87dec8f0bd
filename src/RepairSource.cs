/// <summary>
/// Repair sources, where Unknown is the default zero value for an unset field.
/// </summary>
public enum RepairSource
{
    Unknown,
    WindowAutoRepair,
    PassiveAutoRepair,
    Debug
}
