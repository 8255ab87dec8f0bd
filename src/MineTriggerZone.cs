/*
 * Calls Activate on its Mine whenever a collider whose hierarchy root is tagged Player enters or
 * stays in this trigger; the Mine comes from the inspector or the nearest parent.
 */
using UnityEngine;

public class MineTriggerZone : MonoBehaviour
{
    [SerializeField] private Mine mine;

    private void Awake()
    {
        if (mine == null)
            mine = GetComponentInParent<Mine>();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryActivate(other);
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        TryActivate(other);
    }

    private void TryActivate(Collider2D other)
    {
        if (mine == null)
            return;

        if (!other.transform.root.CompareTag("Player"))
            return;

        // This runs on every physics step while the player stays inside.
        mine.Activate();
    }
}
