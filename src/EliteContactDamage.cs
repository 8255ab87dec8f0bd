/*
 * Turns contacts of this collider into ram-damage attempts on the EliteController found on this
 * object or a parent, passing the root transform of whatever was touched. Trigger stay repeats the
 * attempt every physics step, so the controller's state check and hit cooldown decide whether
 * damage lands.
 */
using UnityEngine;

public class EliteContactDamage : MonoBehaviour
{
    [SerializeField] private EliteController controller;

    private void Awake()
    {
        if (controller == null)
        {
            controller = GetComponentInParent<EliteController>();
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryDamage(other.transform.root);
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        TryDamage(other.transform.root);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        TryDamage(collision.transform.root);
    }

    private void TryDamage(Transform otherRoot)
    {
        if (controller == null)
        {
            return;
        }

        controller.TryDealRamDamageFromContact(otherRoot);
    }
}
