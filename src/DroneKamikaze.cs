/*
 * Kills the drone when a player collider enters this trigger, destroying just this object if no
 * DroneHealth was found.
 */
using UnityEngine;

public class DroneKamikaze : MonoBehaviour
{
    [SerializeField] private DroneHealth droneHealth;

    private void Awake()
    {
        if (droneHealth == null)
            droneHealth = GetComponentInParent<DroneHealth>();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Checking the root's tag lets any child collider of the player count.
        if (other.transform.root.CompareTag("Player"))
        {
            if (droneHealth != null)
                droneHealth.Kill();
            else
                Destroy(gameObject);
        }
    }
}
