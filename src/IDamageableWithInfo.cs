/// <summary>
/// Extends IDamageable, so each implementer must accept both an int and a DamageInfo.
/// </summary>
public interface IDamageableWithInfo : IDamageable
{
    void TakeDamage(DamageInfo damageInfo);
}
