/*
 * Deals contactDamage to a player whose root holds PlayerHealth while it stays in this trigger, at
 * most once per hitCooldown.
 */
using UnityEngine;

public class MiniBossContactDamage : MonoBehaviour
{
    [SerializeField] private int contactDamage = 2;
    [SerializeField] private float hitCooldown = 0.6f;

    private float nextHitTime;

    private void OnTriggerStay2D(Collider2D other)
    {
        if (Time.time < nextHitTime)
            return;

        if (!other.transform.root.CompareTag("Player"))
            return;

        PlayerHealth playerHealth = other.transform.root.GetComponent<PlayerHealth>();
        if (playerHealth == null)
            return;

        playerHealth.TakeDamage(contactDamage);
        // For example, entering at 3.0 s deals 2 damage and allows the next hit at 3.6 s.
        nextHitTime = Time.time + hitCooldown;
    }
}
