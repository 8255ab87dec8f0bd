using UnityEngine;

/// <summary>
/// Ставь во вложенный дочерний объект турели.
/// Логика: если игрок вошёл — включить лазер, если вышел — выключить.
/// </summary>
public class TurretTriggerZone : MonoBehaviour
{
    [SerializeField] private TurretGunController turret;
    [SerializeField] private bool debugLogs = false;

    void Awake()
    {
        if (turret == null)
            turret = GetComponentInParent<TurretGunController>();
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        TrySetPlayerInside(other, true, "Enter");
    }

    /// <summary>
    /// Stay re-sends inside=true every physics step, so a missed Enter still marks the player as
    /// inside.
    /// </summary>
    void OnTriggerStay2D(Collider2D other)
    {
        // Важно для случаев, когда триггер "залип" и не отдал Exit.
        TrySetPlayerInside(other, true, "Stay");
    }

    void OnTriggerExit2D(Collider2D other)
    {
        TrySetPlayerInside(other, false, "Exit");
    }

    private void TrySetPlayerInside(Collider2D other, bool inside, string eventName)
    {
        if (other == null)
            return;

        Transform root = other.transform.root;
        // Tag is tested on the root so any child collider of the player counts.
        if (root == null)
            return;

        // Проверяем тег игрока на root.
        if (!root.CompareTag("Player"))
            return;

        // Player root is passed along so the controller gets the player object, not the touching
        // child collider.
        if (turret != null)
            turret.SetPlayerInZone(inside, root);

        if (debugLogs)
            Debug.Log($"[TurretTriggerZone] Player {eventName} zone", this);
    }
}
