/// <summary>
/// Event payload holding only the index of the section that was cleared.
/// </summary>
public struct SectionClearEvent
{
    public int sectionIndex;
}
