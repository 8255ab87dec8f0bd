/*
 * When a collider carrying a ShipMover2D enters this trigger, the ship's vertical movement limits
 * are set to this zone's minY and maxY.
 */
using UnityEngine;

public class SetLimitsZone : MonoBehaviour
{
    [SerializeField] private float minY = -2f;
    [SerializeField] private float maxY = 2f;

    private void OnTriggerEnter2D(Collider2D other)
    {
        ShipMover2D mover = other.GetComponent<ShipMover2D>();
        if (mover != null)
        {
            mover.SetVerticalLimits(minY, maxY);
        }
    }
}
