/// <summary>
/// Four chunk kinds: one straight kind and three cave stages.
/// </summary>
public enum LevelChunkKind
{
    Straight,
    CaveEntrance,
    CaveInterior,
    CaveExit
}
