/// <summary>
/// Run end reasons, where Unknown (0) is what a default RunEndEvent reports.
/// </summary>
public enum RunEndReason
{
    Unknown,
    Death,
    SectionComplete,
    LevelComplete,
    Aborted
}
