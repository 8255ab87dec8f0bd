/// <summary>
/// Three archive states, where Unknown (0) is the enum's default value.
/// </summary>
public enum ThreatArchiveState
{
    Unknown,
    Detected,
    Analyzed
}
