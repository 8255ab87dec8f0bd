/*
 * Moves a ShipMover2D that enters the trigger to one of two entry points based on its height: at
 * or above decisionY it goes to upperEntry, otherwise to lowerEntry.
 */
using UnityEngine;

public class SplitGate : MonoBehaviour
{
    [SerializeField] private float decisionY = 0f;
    [SerializeField] private Transform upperEntry;
    [SerializeField] private Transform lowerEntry;

    private void OnTriggerEnter2D(Collider2D other)
    {
        ShipMover2D mover = other.GetComponent<ShipMover2D>();
        if (mover == null) return;

        // If upperEntry is unassigned, a ship above decisionY is sent to lowerEntry instead.
        if (mover.transform.position.y >= decisionY && upperEntry != null)
        {
            mover.transform.position = upperEntry.position;
            return;
        }

        if (lowerEntry != null)
            mover.transform.position = lowerEntry.position;
    }
}
