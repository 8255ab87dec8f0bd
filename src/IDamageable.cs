/// <summary>
/// Contract for anything that accepts damage as a plain integer amount.
/// </summary>
public interface IDamageable
{
    void TakeDamage(int amount);
}
