using UnityEngine;

public class EnergyPickup : MonoBehaviour
{
    [SerializeField] private float energyAmount = 25f;

    private bool collected;

    private void OnTriggerEnter2D(Collider2D other)
    {
        // The pickup's collider may sit on a child of the player, so the lookup walks up the
        // parents; anything without PlayerEnergy is ignored.
        PlayerEnergy pe = other.GetComponentInParent<PlayerEnergy>();
        // Destroy is deferred, so another collider of the player entering in the same step
        // finds it already collected.
        if (pe == null || collected) return;

        collected = true;
        pe.AddEnergy(energyAmount);

        // Removed after one successful grant, so a pickup pays out at most once.
        Destroy(gameObject);
    }
}
