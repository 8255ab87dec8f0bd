/// <summary>
/// Three explosion sizes, with underlying values from Small (0) to Big (2).
/// </summary>
public enum ExplosionSize
{
    Small,
    Medium,
    Big
}
