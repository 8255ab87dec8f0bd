/// <summary>
/// Event payload for a run start: section index, player object and two ability flags.
/// </summary>
public struct RunStartEvent
{
    public int sectionIndex;
    public UnityEngine.GameObject playerObject;
    public bool hasUltimate;
    public bool hasAutoRepair;
}
