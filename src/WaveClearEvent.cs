/// <summary>
/// Event payload with section and wave indices plus the current and max HP.
/// </summary>
public struct WaveClearEvent
{
    public int sectionIndex;
    public int waveIndex;
    public int currentHp;
    public int maxHp;
}
