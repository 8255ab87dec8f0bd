/*
 * Heals the player one hit point at a time while the gun is idle. It waits secondsPerHp between
 * points and, unless noDelay is set, first waits startDelaySeconds without shooting. ApplyStats
 * replaces both settings from ship stats. Whenever IsShootingNow(0.15f) reports shooting, both
 * timers reset. Nothing heals while the player is dead or either reference is missing.
 */
using UnityEngine;

public class PlayerAutoRepair : MonoBehaviour
{
    [SerializeField] private PlayerHealth health;
    [SerializeField] private PlayerGun gun;
    private float secondsPerHp = 6f;

    [Tooltip("Сколько секунд нужно не стрелять, чтобы начать починку (если noDelay=false).")]
    [SerializeField] private float startDelaySeconds = 1f;

    private bool noDelay;
    private float timer;
    private float idleTimer;

    public float SecondsPerHp => secondsPerHp;
    public bool NoDelay => noDelay;
    private void Awake()
    {
        if (health == null) health = GetComponent<PlayerHealth>();
        if (gun == null) gun = GetComponent<PlayerGun>();
    }

    public void ApplyStats(ShipRuntimeStats s)
    {
        if (s == null) return;

        secondsPerHp = s.repairSecondsPerHp;
        noDelay = s.repairNoDelay;
    }

    private void Update()
    {
        if (health == null || gun == null) return;
        if (health.IsDead) return;

        // стреляли сейчас => сброс задержки и починки
        if (gun.IsShootingNow(0.15f))
        {
            timer = 0f;
            idleTimer = 0f;
            return;
        }

        // не стреляли => копим idle-время
        idleTimer += Time.deltaTime;

        // если задержка включена — ждём startDelaySeconds
        if (!noDelay && idleTimer < startDelaySeconds)
            return;

        // Repair stops one point below maximum, and the same cap is passed to Heal. For example,
        // MaxHP 10 gives a cap of 9, and MaxHP 1 still gives a cap of 1.
        int maxAllowed = Mathf.Max(1, health.MaxHP - 1);
        if (health.CurrentHP >= maxAllowed)
        {
            timer = 0f;
            return;
        }

        timer += Time.deltaTime;

        // The timer is reset to 0 rather than reduced by secondsPerHp, so extra frame time is
        // dropped. At most one point is healed per frame.
        if (timer >= secondsPerHp)
        {
            timer = 0f;
            health.Heal(1, maxAllowed, RepairSource.PassiveAutoRepair);
        }
    }
}
