/*
 * Animates a child visual transform on top of the ship's physics body each LateUpdate and leaves
 * the body itself alone. The pose is rebuilt every frame from base local position, rotation and
 * scale captured in Awake. Added to that are a smoothed pitch from vertical velocity and input, a
 * vertical lag opposite the velocity, a slow sine drift, and engine vibration. A spring-damped
 * recoil is also added, started whenever PlayerHealth.CurrentHP drops between frames. A pivot
 * correction shifts the position so the added rotation appears to turn around a chosen point.
 * Missing references are looked up again each frame; on death the base pose is restored and the
 * component disables itself.
 */
using UnityEngine;

public class ShipVisualMotion : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private Transform visualRoot;
    [SerializeField] private ShipMover2D mover;
    [SerializeField] private PlayerHealth health;
    [SerializeField] private Rigidbody2D rb;

    [Header("Pivot / Center of Mass")]
    [Tooltip("Локальная точка центра массы относительно VisualRoot. Если корабль крутится вокруг носа — двигай X в сторону центра корпуса.")]
    [SerializeField] private Vector2 pivotLocalOffset = Vector2.zero;

    [Header("Heavy Pitch")]
    [Tooltip("Максимальный наклон тяжёлого корабля. Для тяжёлого шаттла лучше 2-5 градусов.")]
    [SerializeField] private float maxPitchDegrees = 4.0f;
    [Tooltip("Насколько наклон зависит от текущей вертикальной скорости.")]
    [SerializeField] private float velocityPitchWeight = 1.0f;
    [Tooltip("Насколько наклон заранее реагирует на input. Маленькое значение, чтобы не было игрушечно.")]
    [SerializeField] private float inputPitchWeight = 0.25f;
    [Tooltip("Если вверх наклоняет не туда — включи.")]
    [SerializeField] private bool invertPitch;
    [Tooltip("Время сглаживания наклона. Больше = тяжелее и инертнее.")]
    [SerializeField] private float pitchSmoothTime = 0.28f;

    [Header("Heavy Drift / Engine Vibration")]
    [Tooltip("Очень слабое вертикальное плавание. Для тяжёлого корабля держать почти 0.")]
    [SerializeField] private float slowDriftY = 0.006f;
    [SerializeField] private float slowDriftSpeed = 0.8f;

    [Tooltip("Микровибрация двигателя по позиции. Очень маленькая.")]
    [SerializeField] private float engineVibrationPosition = 0.0025f;
    [Tooltip("Микровибрация двигателя по углу. Очень маленькая.")]
    [SerializeField] private float engineVibrationRotation = 0.06f;
    [SerializeField] private float engineVibrationSpeed = 34f;

    [Header("Vertical Movement Lag")]
    [Tooltip("Чуть-чуть визуального отставания корпуса при резком движении вверх/вниз.")]
    [SerializeField] private float verticalLagAmount = 0.025f;
    [SerializeField] private float verticalLagSmoothTime = 0.18f;

    [Header("Hit Recoil")]
    [SerializeField] private float hitRecoilPosition = 0.035f;
    [SerializeField] private float hitRecoilRotation = 1.8f;
    [Tooltip("Как быстро корабль возвращается после удара.")]
    [SerializeField] private float hitReturnSpeed = 16f;
    [Tooltip("Как быстро гаснет скорость отдачи.")]
    [SerializeField] private float hitDamping = 12f;

    [Header("Death")]
    [SerializeField] private bool stopMotionOnDeath = true;

    /// <summary>
    /// Every frame writes absolute values built from these bases, so offsets never accumulate
    /// across frames.
    /// </summary>
    private Vector3 baseLocalPosition;
    private Quaternion baseLocalRotation;
    private Vector3 baseLocalScale;

    private float currentPitch;
    private float pitchVelocity;

    private float currentVerticalLag;
    private float verticalLagVelocity;

    private Vector2 recoilOffset;
    private Vector2 recoilVelocity;
    private float recoilRotation;
    private float recoilRotationVelocity;

    /// <summary>
    /// Random phase per instance, so several ships drift and vibrate out of step.
    /// </summary>
    private float seed;
    /// <summary>
    /// A negative value means no HP has been read yet, and the first read then starts no recoil.
    /// </summary>
    private int lastHp = -999;

    private void Awake()
    {
        CacheRefsIfNeeded();

        if (visualRoot != null)
        {
            baseLocalPosition = visualRoot.localPosition;
            baseLocalRotation = visualRoot.localRotation;
            baseLocalScale = visualRoot.localScale;
        }

        if (health != null)
        {
            lastHp = health.CurrentHP;
        }

        seed = Random.Range(0f, 1000f);
    }

    private void LateUpdate()
    {
        CacheRefsIfNeeded();
        if (visualRoot == null) return;

        if (health != null)
        {
            if (lastHp < 0)
            {
                lastHp = health.CurrentHP;
            }
            else if (health.CurrentHP < lastHp)
            {
                // Only a decrease reacts, with one recoil of power 1 per frame however large the
                // damage; healing or no change does nothing.
                AddHitRecoil(1f);
            }

            lastHp = health.CurrentHP;

            if (stopMotionOnDeath && health.IsDead)
            {
                visualRoot.localPosition = baseLocalPosition;
                visualRoot.localRotation = baseLocalRotation;
                visualRoot.localScale = baseLocalScale;
                // Disabling stops LateUpdate, so the restored base pose stays in place.
                enabled = false;
                return;
            }
        }

        float dt = Time.deltaTime;

        float rawInput = GetVerticalInput();
        float normalizedVelY = GetVerticalVelocityNormalized();

        // Важно: наклон завязан в основном на вертикальной скорости, а не только на input.
        float pitchTarget = normalizedVelY * velocityPitchWeight + rawInput * inputPitchWeight;
        pitchTarget = Mathf.Clamp(pitchTarget, -1f, 1f) * maxPitchDegrees;

        if (invertPitch)
        {
            pitchTarget *= -1f;
        }

        currentPitch = Mathf.SmoothDampAngle(currentPitch, pitchTarget, ref pitchVelocity, pitchSmoothTime);

        // Moving up gives a negative lag, so the body trails below; at full upward speed that is
        // -0.025.
        float verticalLagTarget = -normalizedVelY * verticalLagAmount;
        currentVerticalLag = Mathf.SmoothDamp(currentVerticalLag, verticalLagTarget, ref verticalLagVelocity, verticalLagSmoothTime);

        UpdateRecoil(dt);

        float t = Time.time;

        Vector3 slowDrift = new Vector3(0f, Mathf.Sin(t * slowDriftSpeed + seed) * slowDriftY, 0f);
        Vector3 engineOffset = GetEngineVibrationPosition(t);
        float engineRot = GetEngineVibrationRotation(t);

        // Pitch, vibration and recoil angles add in degrees about Z and are applied after the base
        // rotation.
        float finalRotZ = currentPitch + engineRot + recoilRotation;

        Quaternion targetRotation = baseLocalRotation * Quaternion.Euler(0f, 0f, finalRotZ);

        Vector3 posOffset =
            slowDrift +
            engineOffset +
            new Vector3(0f, currentVerticalLag, 0f) +
            new Vector3(recoilOffset.x, recoilOffset.y, 0f);

        // Корректировка, чтобы вращение было условно вокруг центра масс, а не вокруг нуля VisualRoot.
        Vector3 pivotCorrection = GetPivotCorrection(finalRotZ);

        visualRoot.localPosition = baseLocalPosition + posOffset + pivotCorrection;
        visualRoot.localRotation = targetRotation;
        // Scale is rewritten from the base each frame and never animated.
        visualRoot.localScale = baseLocalScale;
    }

    /// <summary>
    /// Adds to the recoil velocity rather than setting it, so hits close together stack. power is
    /// kept within 0.2 to 2. With hitRecoilPosition 0.035 and power 1, x falls in about -0.756 to
    /// -0.315, always backward, and y in about ±0.22.
    /// </summary>
    public void AddHitRecoil(float power = 1f)
    {
        power = Mathf.Clamp(power, 0.2f, 2f);

        recoilVelocity += new Vector2(
            Random.Range(-hitRecoilPosition * 1.2f, -hitRecoilPosition * 0.5f),
            Random.Range(-hitRecoilPosition * 0.35f, hitRecoilPosition * 0.35f)
        ) * power * 18f;

        recoilRotationVelocity += Random.Range(-hitRecoilRotation, hitRecoilRotation) * power * 18f;
    }

    /// <summary>
    /// Moves the offset by its velocity, then pulls the velocity toward minus the offset times
    /// hitReturnSpeed. Lerp clamps its factor to 1, so a dt times hitDamping above 1 snaps straight
    /// to that target. Offsets are then capped at 2.5 times hitRecoilPosition (0.0875 by default)
    /// and twice hitRecoilRotation (±3.6 degrees).
    /// </summary>
    private void UpdateRecoil(float dt)
    {
        recoilOffset += recoilVelocity * dt;
        recoilRotation += recoilRotationVelocity * dt;

        recoilVelocity = Vector2.Lerp(recoilVelocity, -recoilOffset * hitReturnSpeed, dt * hitDamping);
        recoilRotationVelocity = Mathf.Lerp(recoilRotationVelocity, -recoilRotation * hitReturnSpeed, dt * hitDamping);

        recoilOffset = Vector2.ClampMagnitude(recoilOffset, hitRecoilPosition * 2.5f);
        recoilRotation = Mathf.Clamp(recoilRotation, -hitRecoilRotation * 2f, hitRecoilRotation * 2f);
    }

    private Vector3 GetPivotCorrection(float rotationZ)
    {
        // Если VisualRoot вращается вокруг своего origin, а pivotLocalOffset указывает,
        // где должен быть центр массы — добавляем компенсацию.
        if (pivotLocalOffset == Vector2.zero)
        {
            return Vector3.zero;
        }

        Quaternion rot = Quaternion.Euler(0f, 0f, rotationZ);
        Vector3 pivot = new Vector3(pivotLocalOffset.x, pivotLocalOffset.y, 0f);

        // Keeps the pivot point in place under the added Z rotation with an unrotated base. With
        // pivot (1,0) and 90 degrees, rot*pivot is (0,1), so the correction is (1,-1), and the
        // rotated pivot plus the correction lands back on (1,0).
        return pivot - (rot * pivot);
    }

    private float GetVerticalInput()
    {
        if (mover != null)
        {
            return Mathf.Clamp(mover.VerticalInput, -1f, 1f);
        }

        // Without a mover, it reads the legacy Input Manager's vertical axis directly.
        return Mathf.Clamp(Input.GetAxisRaw("Vertical"), -1f, 1f);
    }

    private float GetVerticalVelocityNormalized()
    {
        if (rb == null)
        {
            // Without a body, input stands in for velocity so pitch and lag still respond.
            return GetVerticalInput();
        }

        // Для тяжёлого корабля ориентируемся на реальную velocity, а не только на скорость нажатия W.
        float maxVerticalReference = 5f;

        if (mover != null)
        {
            // GetPrivateApproxVerticalSpeed returns 5, so the divisor is 5 and a y velocity of 2.5
            // normalizes to 0.5; the 0.1 floor keeps the divisor above zero.
            maxVerticalReference = Mathf.Max(0.1f, Mathf.Abs(GetPrivateApproxVerticalSpeed()));
        }

        return Mathf.Clamp(rb.velocity.y / maxVerticalReference, -1f, 1f);
    }

    private float GetPrivateApproxVerticalSpeed()
    {
        return 5f;
    }

    private Vector3 GetEngineVibrationPosition(float time)
    {
        if (engineVibrationPosition <= 0f)
        {
            return Vector3.zero;
        }

        float t = time * engineVibrationSpeed + seed;

        // PerlinNoise is shifted from around 0..1 to about ±1 and scaled by the amplitude. The
        // fixed second coordinates give x and y different sequences.
        float x = (Mathf.PerlinNoise(t, 0.17f) - 0.5f) * 2f * engineVibrationPosition;
        float y = (Mathf.PerlinNoise(0.31f, t) - 0.5f) * 2f * engineVibrationPosition;

        return new Vector3(x, y, 0f);
    }

    private float GetEngineVibrationRotation(float time)
    {
        if (engineVibrationRotation <= 0f)
        {
            return 0f;
        }

        float t = time * engineVibrationSpeed + seed;

        return Mathf.Sin(t * 1.19f) * engineVibrationRotation;
    }

    private void CacheRefsIfNeeded()
    {
        if (visualRoot == null)
        {
            // transform.Find matches a direct child named "VisualRoot".
            Transform found = transform.Find("VisualRoot");
            if (found != null)
            {
                visualRoot = found;
            }
        }

        if (mover == null)
        {
            mover = GetComponent<ShipMover2D>();
        }

        if (health == null)
        {
            health = GetComponent<PlayerHealth>();
        }

        if (rb == null)
        {
            rb = GetComponent<Rigidbody2D>();
        }
    }
}
