/// <summary>
/// Event payload pairing the section index with the reason the run ended.
/// </summary>
public struct RunEndEvent
{
    public int sectionIndex;
    public RunEndReason reason;
}
