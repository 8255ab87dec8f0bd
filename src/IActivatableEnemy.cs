/// <summary>
/// Contract for enemies that respond to one parameterless OnActivated call.
/// </summary>
public interface IActivatableEnemy
{
    void OnActivated();
}
