/// <summary>
/// Event payload giving a section index, an encounter index and the encounter count in that
/// section.
/// </summary>
public struct EncounterStartEvent
{
    public int sectionIndex;
    public int encounterIndex;
    public int encountersInSection;
}
