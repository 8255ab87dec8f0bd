/*
 * Runs the ship's ultimate laser. When energy is full and the player presses the key or mobile
 * button, it consumes the charge, enables the laser object and its damage area, and turns off the
 * hurtbox. It then turns the laser off when the timed duration set through ApplyStats runs out.
 * Each time the component is enabled, it holds the energy at zero for a short span of frames and
 * seconds. It does this by calling PlayerEnergy members found by name through reflection. Update
 * ties these together: it retries the start reset, reads input, plays the ready sound on the frame
 * energy becomes full, and handles activation and expiry. The flags isActive, wasEnergyFull and
 * energyResetForThisSpawn are shared by all these paths.
 */
using UnityEngine;
using System.Collections;
using System.Reflection;

public class PlayerUltimate : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private PlayerHealth health;
    [SerializeField] private PlayerEnergy energy;
    /// <summary>
    /// Disabled in Activate and re-enabled by both Deactivate and ForceStopLaser, so every path
    /// that ends the laser restores it.
    /// </summary>
    [SerializeField] private Collider2D hurtboxCollider; // хитбокс игрока (отключается на время ульты)

    [Header("Laser Object")]
    [SerializeField] private GameObject laserObject;              // Laser
    [SerializeField] private UltimateLaserView laserView;
    [SerializeField] private LaserDamageArea laserDamage;

    [Header("Laser tuning")]
    [SerializeField] private float laserDps = 30f;                // урон в секунду по TakeDamageSource (эффективный)

    [Header("Input")]
    [SerializeField] private KeyCode ultKey = KeyCode.Space;
    [Tooltip("Оставляет запуск ульты с клавиатуры.")]
    [SerializeField] private bool useKeyboardInput = true;
    [Tooltip("Разрешает запуск с кнопки MobileUltimateButton.")]
    [SerializeField] private bool useMobileInput = true;

    [Header("Start Charge")]
    [SerializeField] private bool resetEnergyToZeroOnGameplayStart = true;
    /// <summary>
    /// When true, the start reset only runs if a LevelGameplayPlayerMarker exists on this object or
    /// one of its parents.
    /// </summary>
    [SerializeField] private bool resetOnlyGameplayPlayer = true;
    [Tooltip("Сколько кадров подряд принудительно держать заряд ульты в нуле после спавна игрока. Нужно, если PlayerEnergy сам выставляет стартовое значение в Start/OnEnable.")]
    [SerializeField] private int resetEnergyForFramesAfterSpawn = 12;
    [Tooltip("Дополнительная защита по времени. Заряд держится в нуле не дольше этого времени после старта игрока.")]
    [SerializeField] private float resetEnergyForSecondsAfterSpawn = 0.35f;

    /// <summary>
    /// Stays false and durationSeconds stays 1 until ApplyStats supplies values.
    /// </summary>
    private bool hasUltimate;
    private float durationSeconds = 1f;

    private bool isActive;
    /// <summary>
    /// Compared against the scaled Time.time, while the start reset below uses unscaled time.
    /// </summary>
    private float activeUntil;
    /// <summary>
    /// The previous frame's IsFull value. Comparing against it makes the ready sound fire only on a
    /// rising edge.
    /// </summary>
    private bool wasEnergyFull;
    /// <summary>
    /// Cleared in OnEnable, so each enable gets exactly one start reset even though Start,
    /// ApplyStats and Update all try to begin it.
    /// </summary>
    private bool energyResetForThisSpawn;
    private Coroutine startResetRoutine;

    public bool HasUltimate => hasUltimate;
    public bool IsActive => isActive;

    private void Awake()
    {
        if (health == null) health = GetComponent<PlayerHealth>();
        if (energy == null) energy = GetComponent<PlayerEnergy>();

        if (laserObject != null)
        {
            if (laserView == null) laserView = laserObject.GetComponent<UltimateLaserView>();
            if (laserDamage == null) laserDamage = laserObject.GetComponent<LaserDamageArea>();
            laserObject.SetActive(false);
        }
    }

    private void OnEnable()
    {
        // Re-arms the per-spawn reset and drops any reset routine left from a previous enable.
        energyResetForThisSpawn = false;
        wasEnergyFull = false;

        if (startResetRoutine != null)
        {
            StopCoroutine(startResetRoutine);
            startResetRoutine = null;
        }
    }

    private void Start()
    {
        // Если PlayerUltimate активен уже в сцене или ApplyStats уже успел прийти,
        // запускаем мягкий сброс заряда без ручной замены штатных скриптов.
        TryBeginStartEnergyReset();
    }

    private void OnDisable()
    {
        if (startResetRoutine != null)
        {
            StopCoroutine(startResetRoutine);
            startResetRoutine = null;
        }

        ForceStopLaser();
    }

    /// <summary>
    /// A null argument is ignored. Losing the ultimate stops any active laser at once. Otherwise
    /// the start reset is attempted, and its flag keeps repeated calls within one spawn from
    /// restarting it.
    /// </summary>
    public void ApplyStats(ShipRuntimeStats s)
    {
        if (s == null) return;

        hasUltimate = s.hasUltimate;
        durationSeconds = s.ultDurationSeconds;

        if (!hasUltimate)
        {
            wasEnergyFull = false;
            ForceStopLaser();
            return;
        }

        TryBeginStartEnergyReset();
    }

    private void TryBeginStartEnergyReset()
    {
        if (!resetEnergyToZeroOnGameplayStart) return;
        if (!hasUltimate) return;
        if (energyResetForThisSpawn) return;
        if (energy == null) return;

        if (resetOnlyGameplayPlayer)
        {
            if (GetComponentInParent<LevelGameplayPlayerMarker>() == null)
                return;
        }

        // The flag is set before the coroutine starts so the per-frame retry in Update does not
        // start a second one.
        energyResetForThisSpawn = true;
        wasEnergyFull = false;
        ForceStopLaser();

        if (startResetRoutine != null)
            StopCoroutine(startResetRoutine);

        startResetRoutine = StartCoroutine(StartEnergyResetRoutine());
    }

    /// <summary>
    /// Keeps zeroing until both the frame count and the time window have passed. Example: 12 frames
    /// and 0.35 s at 60 fps lasts about 21 frames, because time is the longer bound; at 20 fps the
    /// 12 frames take 0.6 s and the frame count decides. Unscaled time lets it end even with
    /// timeScale at 0.
    /// </summary>
    private IEnumerator StartEnergyResetRoutine()
    {
        int frames = Mathf.Max(1, resetEnergyForFramesAfterSpawn);
        float endTime = Time.unscaledTime + Mathf.Max(0.01f, resetEnergyForSecondsAfterSpawn);

        while (frames > 0 || Time.unscaledTime < endTime)
        {
            ForceEnergyToZero();
            frames--;
            yield return null;
        }

        // One more zero after the loop covers a write made during the last waited frame.
        ForceEnergyToZero();
        startResetRoutine = null;
    }

    private void ForceEnergyToZero()
    {
        if (energy == null) return;

        // Cleared so that zeroing does not leave a stale "was full" state for the ready-sound edge
        // check.
        wasEnergyFull = false;

        // 1) Лучший вариант, если PlayerEnergy или внешний HUD-скрипт даёт метод установки заряда.
        TryCallEnergySetZeroMethod();

        // 2) Пытаемся обнулить типичные current/charge/energy поля, но не трогаем max/capacity/rate.
        TrySetEnergyFieldsToZero();

        // 3) Пытаемся очистить возможные флаги FULL, но это вызываем только если энергия реально считает себя full.
        if (energy.IsFull)
            energy.TryConsumeFull();
    }

    /// <summary>
    /// Invokes every listed method present on the energy component, not just the first match. A
    /// method is used only if it takes exactly one float or int, or, for the clear names, no
    /// parameters. Exceptions from an invoke are swallowed so the remaining names are still tried.
    /// Returns true if at least one invoke succeeded.
    /// </summary>
    private bool TryCallEnergySetZeroMethod()
    {
        if (energy == null) return false;

        string[] setMethodNames =
        {
            "SetEnergy", "SetCharge", "SetCurrentEnergy", "SetCurrentCharge",
            "SetNormalized", "SetNormalizedCharge", "SetFill", "SetValue"
        };

        string[] clearMethodNames =
        {
            "ClearEnergy", "ClearCharge"
        };

        System.Type t = energy.GetType();
        bool called = false;

        for (int i = 0; i < setMethodNames.Length; i++)
        {
            // The lookup includes non-public instance methods, so private setters on PlayerEnergy
            // are reached too.
            MethodInfo m = t.GetMethod(setMethodNames[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (m == null) continue;

            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != 1) continue;

            try
            {
                if (ps[0].ParameterType == typeof(float))
                {
                    m.Invoke(energy, new object[] { 0f });
                    called = true;
                }
                else if (ps[0].ParameterType == typeof(int))
                {
                    m.Invoke(energy, new object[] { 0 });
                    called = true;
                }
            }
            catch
            {
                // Если метод отличается по смыслу или бросает ошибку - просто идём дальше.
            }
        }

        for (int i = 0; i < clearMethodNames.Length; i++)
        {
            MethodInfo m = t.GetMethod(clearMethodNames[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (m == null) continue;
            if (m.GetParameters().Length != 0) continue;

            try
            {
                m.Invoke(energy, null);
                called = true;
            }
            catch
            {
            }
        }

        return called;
    }

    /// <summary>
    /// Zeroes numeric fields whose names look like a current level but not like a setting. Example:
    /// "currentEnergy" is zeroed, while "maxEnergy" (max) and "energyPerSecond" (per) are skipped.
    /// Only float, int and double fields are written, and "value" must match exactly.
    /// </summary>
    private void TrySetEnergyFieldsToZero()
    {
        if (energy == null) return;

        System.Type t = energy.GetType();
        FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo f = fields[i];
            string name = f.Name.ToLowerInvariant();

            bool looksLikeCurrent =
                name.Contains("current") ||
                name.Contains("charge") ||
                name.Contains("energy") ||
                name.Contains("fill") ||
                name.Contains("amount") ||
                name == "value";

            bool looksLikeSettings =
                name.Contains("max") ||
                name.Contains("capacity") ||
                name.Contains("rate") ||
                name.Contains("gain") ||
                name.Contains("per") ||
                name.Contains("speed") ||
                name.Contains("multiplier") ||
                name.Contains("required") ||
                name.Contains("threshold");

            // A field is written only when it matches a current-level word and no settings word,
            // so settings always win a tie.
            if (!looksLikeCurrent || looksLikeSettings)
                continue;

            try
            {
                if (f.FieldType == typeof(float))
                    f.SetValue(energy, 0f);
                else if (f.FieldType == typeof(int))
                    f.SetValue(energy, 0);
                else if (f.FieldType == typeof(double))
                    f.SetValue(energy, 0d);
            }
            catch
            {
            }
        }

        // After the fields change, any refresh methods that exist are called so displays built
        // from those fields can update.
        TryCallNoArgIfExists("Refresh");
        TryCallNoArgIfExists("RefreshUI");
        TryCallNoArgIfExists("UpdateUI");
    }

    /// <summary>
    /// Does nothing unless a parameterless instance method with this exact name exists; exceptions
    /// thrown by it are swallowed.
    /// </summary>
    private void TryCallNoArgIfExists(string methodName)
    {
        if (energy == null) return;

        System.Type t = energy.GetType();
        MethodInfo m = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (m == null) return;
        if (m.GetParameters().Length != 0) return;

        try
        {
            m.Invoke(energy, null);
        }
        catch
        {
        }
    }

    private void Update()
    {
        // На случай, если код перезаписал энергию после OnEnable, но до фактического геймплея.
        if (hasUltimate && resetEnergyToZeroOnGameplayStart && !energyResetForThisSpawn)
            TryBeginStartEnergyReset();

        // Input is read before the hasUltimate check, so the mobile press is polled every frame
        // either way.
        bool keyboardPress = useKeyboardInput && Input.GetKeyDown(ultKey);
        bool mobilePress = useMobileInput && MobileGameplayInput.ConsumeUltimatePress();
        bool pressed = keyboardPress || mobilePress;

        if (!hasUltimate) return;

        if (health != null && health.IsDead)
        {
            // Death cuts the laser immediately, skipping the fade-out used by a normal timeout.
            ForceStopLaser();
            return;
        }

        if (energy == null) return;

        bool isFull = energy.IsFull;

        if (!isActive && isFull && !wasEnergyFull)
        {
            // Игроку сигнализируем только об истинном переходе в ready,
            // а не при любой проверке во время зарядки.
            if (GameAudioManager.I != null)
                GameAudioManager.I.PlayPlayerUltReady();
        }

        wasEnergyFull = isFull;

        if (!isActive)
        {
            if (pressed)
                TryActivateUltimate();
        }
        else
        {
            // Expiry is checked only while active, and the check runs on the scaled clock.
            if (Time.time >= activeUntil)
                Deactivate();
        }
    }

    /// <summary>
    /// Public entry point for activation. Every failed check returns false with no side effects,
    /// and full energy is required before Activate consumes it.
    /// </summary>
    public bool TryActivateUltimate()
    {
        if (!hasUltimate) return false;
        if (isActive) return false;
        if (energy == null) return false;

        if (health != null && health.IsDead)
            return false;

        if (!energy.IsFull) return false;

        return Activate();
    }

    private bool Activate()
    {
        // Activation fails if the consume is refused, even when IsFull was true a moment earlier.
        if (!energy.TryConsumeFull())
            return false;

        wasEnergyFull = false;

        isActive = true;
        activeUntil = Time.time + durationSeconds;

        if (GameAudioManager.I != null)
            GameAudioManager.I.PlayPlayerLaserFire();

        if (laserObject != null)
        {
            laserObject.SetActive(true);

            if (laserView != null)
            {
                // Aims from a child named LaserFirePoint when one exists; otherwise it uses this
                // object's own transform.
                var firePoint = transform.Find("LaserFirePoint");
                laserView.SetOrigin(firePoint != null ? firePoint : transform);
            }

            if (laserDamage != null)
            {
                laserDamage.SetDps(laserDps);
                laserDamage.SetInstigator(gameObject);
            }
        }

        if (hurtboxCollider != null)
            hurtboxCollider.enabled = false;

        // Only objects under a gameplay player marker report use to GameplayEventHub.
        if (GetComponentInParent<LevelGameplayPlayerMarker>() != null)
            GameplayEventHub.ReportUltimateUsed(gameObject);

        Debug.Log("[Ultimate] Laser ON");
        return true;
    }

    /// <summary>
    /// The normal timeout path: it fades the laser audio over 0.08 s and logs, whereas
    /// ForceStopLaser cuts audio at 0 and does not log.
    /// </summary>
    private void Deactivate()
    {
        isActive = false;

        if (GameAudioManager.I != null)
            GameAudioManager.I.StopPlayerLaserFire(0.08f);

        if (laserObject != null)
            laserObject.SetActive(false);

        if (hurtboxCollider != null)
            hurtboxCollider.enabled = true;

        Debug.Log("[Ultimate] Laser OFF");
    }

    /// <summary>
    /// Called from OnDisable, ApplyStats, the start reset and on death; it is harmless when the
    /// laser is already off.
    /// </summary>
    private void ForceStopLaser()
    {
        isActive = false;

        if (GameAudioManager.I != null)
            GameAudioManager.I.StopPlayerLaserFire(0f);

        if (laserObject != null)
            laserObject.SetActive(false);

        if (hurtboxCollider != null)
            hurtboxCollider.enabled = true;
    }
}
