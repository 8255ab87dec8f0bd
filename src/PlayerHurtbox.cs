/*
 * Applies contact damage to the parent PlayerHealth when a collider tagged Enemy or Hazard enters,
 * if it has a DamageOnTouch on itself or a parent.
 */
using UnityEngine;

public class PlayerHurtbox : MonoBehaviour
{
    [SerializeField] private PlayerHealth playerHealth;

    void Awake()
    {
        if (playerHealth == null)
            playerHealth = GetComponentInParent<PlayerHealth>();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (playerHealth == null) return;

        DamageOnTouch dmg = other.GetComponent<DamageOnTouch>();
        if (dmg == null)
            dmg = other.GetComponentInParent<DamageOnTouch>();
        if (dmg == null)
            return;

        // The tag is checked on the collider's own object.
        if (other.CompareTag("Enemy") || other.CompareTag("Hazard"))
            playerHealth.TakeDamage(dmg.Damage);
    }
}
