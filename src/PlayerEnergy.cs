/*
 * Tracks an energy gauge from zero to a maximum. Pickups and kill rewards fill it, and
 * TryConsumeFull empties it all at once. Every change, and Start, raises OnEnergyChanged with the
 * current and maximum values so listeners can redraw.
 */
using UnityEngine;

public class PlayerEnergy : MonoBehaviour
{
    [Header("Energy")]
    [SerializeField] private float maxEnergy = 100f;
    [SerializeField] private float currentEnergy;

    [Header("Gain per kill")]
    [SerializeField] private float gainNormal   = 10f;
    [SerializeField] private float gainWeak     = 8f;
    [SerializeField] private float gainArmored  = 14f;
    [SerializeField] private float gainTurret   = 14f;
    [SerializeField] private float gainHeavy    = 16f;
    [SerializeField] private float gainBoss     = 30f;

    public float MaxEnergy     => maxEnergy;
    public float CurrentEnergy => currentEnergy;
    /// <summary>
    /// A small tolerance means a float sum that lands just under the maximum still counts as full.
    /// </summary>
    public bool  IsFull        => currentEnergy >= maxEnergy - 0.0001f;

    public event System.Action<float, float> OnEnergyChanged;

    private void Start()
    {
        Notify();
    }

    public void ResetEnergy()
    {
        currentEnergy = 0f;
        Notify();
    }

    public void AddEnergy(float amount)
    {
        if (amount <= 0f) return;
        // Zero or negative amounts are ignored and larger ones are clamped; for example, 95 plus
        // 10 with a maximum of 100 gives 100.
        currentEnergy = Mathf.Clamp(currentEnergy + amount, 0f, maxEnergy);
        Notify();
    }

    /// <summary>
    /// If the gauge is full, consume it and return true.
    /// </summary>
    public bool TryConsumeFull()
    {
        if (!IsFull) return false;
        currentEnergy = 0f;
        Notify();
        return true;
    }

    public float GetKillGain(EnemyCategory cat)
    {
        switch (cat)
        {
            case EnemyCategory.Weak:    return gainWeak;
            case EnemyCategory.Armored: return gainArmored;
            case EnemyCategory.Turret:  return gainTurret;
            case EnemyCategory.Heavy:   return gainHeavy;
            case EnemyCategory.Boss:    return gainBoss;
            // Normal, and any category not listed here, falls back to the normal gain.
            default:                    return gainNormal;
        }
    }

    private void Notify()
    {
        OnEnergyChanged?.Invoke(currentEnergy, maxEnergy);
    }
}
