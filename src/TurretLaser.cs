/*
 * Drives a 2D laser turret: while the player is inside this object's trigger, it raycasts along
 * the aim direction and fires a reused beam object when the ray reaches a collider whose root is
 * tagged Player. Update checks its gates in order: dead health, player in zone, renderer
 * visibility, hit cap for this pass, cooldown, then the check throttle. Awake creates the beam
 * once, and each shot positions, rotates and scales it. NotifyBeamHit adds to the hit count, and
 * entering the zone resets that count and both timers.
 */
using UnityEngine;

/// Лазерная турель: триггер-зона + луч-проверка на игрока + урон.
/// Таймеры по Time.time.
public class TurretLaser : MonoBehaviour
{
    public enum AimMode
    {
        Up,
        Down,
        Angle
    }

    [Header("Aim")]
    [SerializeField] private AimMode aimMode = AimMode.Down;

    [Tooltip("Только для Angle. 0=вправо, 90=вверх, -90=вниз, 180=влево")]
    [SerializeField] private float angleDegrees = -90f;

    [Header("References")]
    [SerializeField] private TurretHealth health;
    [SerializeField] private TurretBeam beamPrefab;
    [SerializeField] private Transform fireOrigin;
    [SerializeField] private SpriteRenderer turretRenderer;

    [Header("Beam size/visuals")]
    [SerializeField] private float beamLength = 8f;
    [SerializeField] private float beamThickness = 0.25f;
    [SerializeField] private float beamDuration = 0.12f;

    [Header("Hit logic")]
    [SerializeField] private int damagePerHit = 1;

    [Tooltip("Сколько раз максимум может попасть по игроку за один 'проход' через триггер-зону.")]
    [SerializeField] private int maxHitsPerPass = 1;

    [SerializeField] private float hitCooldown = 2f;

    [Header("Activation trigger + aiming check")]
    [SerializeField] private bool requirePlayerInTrigger = true;
    [SerializeField] private float checkInterval = 0.08f;

    [SerializeField] private LayerMask playerMask;

    [SerializeField] private float raycastExtra = 0.2f;

    private bool playerInZone;
    /// <summary>
    /// Counts NotifyBeamHit calls since the last zone entry or exit. Update stops firing once the
    /// count reaches maxHitsPerPass, so a cap of 0 or less blocks every shot.
    /// </summary>
    private int hitsDoneThisPass;
    private float nextHitTime;
    private float nextCheckTime;

    private TurretBeam beamInstance;

    void Awake()
    {
        if (health == null)
            health = GetComponentInParent<TurretHealth>() ?? GetComponent<TurretHealth>();

        if (fireOrigin == null)
            fireOrigin = transform;

        if (beamPrefab != null)
        {
            // The beam is created with no parent and reused for every shot, which is why OnDestroy
            // destroys it explicitly.
            beamInstance = Instantiate(beamPrefab);
            beamInstance.gameObject.SetActive(false);
        }
    }

    void OnDestroy()
    {
        if (beamInstance != null)
            Destroy(beamInstance.gameObject);
    }

    void Update()
    {
        if (health != null && health.IsDead)
            return;

        // 1) Hard gate: если игрока нет в зоне — ничего не считаем
        if (requirePlayerInTrigger && !playerInZone)
            return;

        // 2) Culling
        if (turretRenderer != null && !turretRenderer.isVisible)
            return;

        // 3) Лимит по проходу
        if (hitsDoneThisPass >= maxHitsPerPass)
            return;

        // 4) Cooldown
        if (Time.time < nextHitTime)
            return;

        // 5) throttle проверки
        if (Time.time < nextCheckTime)
            return;
        // The throttle limits the raycast rate. For example, a checkInterval of 0.08 allows about
        // 12 checks per second.
        nextCheckTime = Time.time + checkInterval;

        // 6) Выстрел при попадании игрока
        if (CanHitPlayerNow())
        {
            FireBeam();
            // The cooldown starts only after a shot fires. A failed check advances only
            // nextCheckTime.
            nextHitTime = Time.time + hitCooldown;
        }
    }

    private bool CanHitPlayerNow()
    {
        Vector2 dir = GetAimDirection();
        // The ray reaches raycastExtra past the beam's length, so a player right at the tip still
        // counts. Only the first collider in playerMask is returned.
        RaycastHit2D hit = Physics2D.Raycast(fireOrigin.position, dir, beamLength + raycastExtra, playerMask);

        if (hit.collider == null)
            return false;

        // Testing the root's tag also accepts hits on the player's child colliders.
        return hit.collider.transform.root.CompareTag("Player");
    }

    private void FireBeam()
    {
        if (beamInstance == null)
            return;

        Vector2 dir = GetAimDirection();

        // The beam's centre sits half its length along dir, so a beam scaled to beamLength along
        // local Y runs from fireOrigin out to beamLength.
        Vector3 pos = fireOrigin.position + (Vector3)(dir * (beamLength * 0.5f));
        beamInstance.transform.position = pos;

        // Atan2 measures the angle from +X, and subtracting 90 turns the beam's local +Y onto dir.
        // For Down, (0,-1) gives -90 - 90 = -180.
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
        beamInstance.transform.rotation = Quaternion.Euler(0f, 0f, angle);

        beamInstance.transform.localScale = new Vector3(beamThickness, beamLength, 1f);
        beamInstance.Activate(this, damagePerHit, beamDuration);
    }

    private Vector2 GetAimDirection()
    {
        switch (aimMode)
        {
            case AimMode.Up: return Vector2.up;
            case AimMode.Down: return Vector2.down;
            default:
                float rad = angleDegrees * Mathf.Deg2Rad;
                // For example, an angle of -90 gives roughly (0,-1), the same direction as Down.
                return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)).normalized;
        }
    }

    // вызывается beam-скриптом
    public void NotifyBeamHit()
    {
        hitsDoneThisPass++;
    }

    // ----- ACTIVATION TRIGGER (реально включает/выключает выстрелы) -----
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.transform.root.CompareTag("Player"))
            return;

        playerInZone = true;

        // Сбрасываем состояние прохода при входе (каждый конкретный вход = свежая "жизнь" лимита)
        hitsDoneThisPass = 0;
        // Setting the timers this way lets the first check and shot pass the cooldown and throttle
        // gates in the next Update.
        nextHitTime = Time.time; // позволяет первый выстрел без ожидания cooldown

        // чтобы первый check сработал сразу
        nextCheckTime = 0f;
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!other.transform.root.CompareTag("Player"))
            return;

        playerInZone = false;
        hitsDoneThisPass = 0;
    }
}
