/// <summary>
/// Music selection values, where None is the enum's default zero value.
/// </summary>
public enum GameMusicType
{
    None,
    Menu,
    Level
}
