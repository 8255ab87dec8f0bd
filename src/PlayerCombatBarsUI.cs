/*
 * Drives two horizontal fill images, health and ultimate charge, from whichever player object it
 * is bound to. It binds through BindPlayer or, when autoFindGameplayPlayer is set, by scoring
 * active PlayerHealth objects at most every 0.25 s of unscaled time. Health comes from
 * PlayerHealth and its OnHealthChanged event. Charge is read by reflection from the component
 * found by the type name "PlayerEnergy". Each Update eases the fills toward their targets through
 * ToVisualFill and shows the ultimate bar only when the build's stats report an ultimate. Losing
 * the bound player clears every reference and empties both bars.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Нативный HP + Ultimate bar для GAMEPLAY-игрока.
/// Не работает с декоративным PreviewShip из меню.
/// Объект PlayerCombatBarsUI должен жить рядом с UI/Canvas или в persistent UI-корне.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerCombatBarsUI : MonoBehaviour
{
    [Header("Gameplay Player")]
    [Tooltip("Корень РЕАЛЬНОГО игрового Player. Не назначай сюда декоративный корабль из меню. Можно оставить пустым и вызвать BindPlayer(playerObject) после Instantiate.")]
    [SerializeField] private GameObject boundPlayerRoot;
    [Tooltip("Заполняется автоматически через BindPlayer.")]
    [SerializeField] private PlayerHealth playerHealth;
    [Tooltip("Заполняется автоматически через BindPlayer.")]
    [SerializeField] private Component playerEnergy;
    [Tooltip("Нужен для проверки, куплена ли ульта: Stats.hasUltimate.")]
    [SerializeField] private ShipBuildAndApply playerBuild;

    [Header("HP Bar")]
    [Tooltip("Image объекта Fill внутри HP-бара.")]
    [SerializeField] private Image hpFill;

    [Header("Ultimate Bar")]
    [Tooltip("Image объекта Fill внутри Ultimate-бара.")]
    [SerializeField] private Image ultimateFill;
    [Tooltip("Отдельный дочерний объект UltimateBar целиком: Background + Fill. Не назначай сюда объект, на котором висит этот скрипт.")]
    [SerializeField] private GameObject ultimateBarRoot;

    [Header("Behaviour")]
    [SerializeField] private bool smoothFill = true;
    [Min(0.1f)]
    [SerializeField] private float smoothSpeed = 8f;
    [Tooltip("Пытаться автоматически найти именно игровой корабль. Надёжнее всё равно вызвать BindPlayer сразу после Instantiate.")]
    [SerializeField] private bool autoFindGameplayPlayer = true;

    [Header("Visual Fill Mapping")]
    [Tooltip("Объединяет последние 20% значения в один более короткий визуальный участок. Нужно для спрайта, у которого правая металлическая часть не должна заполняться.")]
    [SerializeField] private bool compressLastTwentyPercent = true;

    [Range(0.5f, 0.95f)]
    [Tooltip("С какого логического значения начинается объединённый последний участок.")]
    [SerializeField] private float compressedSectionStart = 0.8f;

    [Range(0.5f, 1f)]
    [Tooltip("До какой доли Image должен доходить Fill при реальных 100%. Для текущих спрайтов оставь 0.9.")]
    [SerializeField] private float fullVisualFillAmount = 0.9f;

    /// <summary>
    /// Targets are logical 0..1 values. They are mapped to visual fill only when written to
    /// fillAmount.
    /// </summary>
    private float _targetHp01;
    private float _targetUltimate01;
    private EnergyValueReader _energyReader;
    /// <summary>
    /// Next unscaled time at which Update may run another automatic player search.
    /// </summary>
    private float _nextAutoFindTime;

    /// <summary>
    /// Runs in the editor when the component is added or reset. It picks the first child Image,
    /// inactive ones included, whose name contains both the part text and "Fill".
    /// </summary>
    private void Reset()
    {
        hpFill = FindFillImage("HP");
        ultimateFill = FindFillImage("Ultimate");
    }

    private void OnValidate()
    {
        // Keeps the full-bar visual point above the compression start so the squeezed section has
        // positive length. For example, a start of 0.8 forces fullVisualFillAmount to at least
        // 0.801.
        compressedSectionStart = Mathf.Clamp(compressedSectionStart, 0f, 0.99f);
        fullVisualFillAmount = Mathf.Clamp(
            fullVisualFillAmount,
            compressedSectionStart + 0.001f,
            1f);
    }

    /// <summary>
    /// Fill mode is set before any fillAmount is written, because fillAmount only affects Filled
    /// images. The bars start empty and the ultimate bar hidden until a player supplies values.
    /// </summary>
    private void Awake()
    {
        ConfigureFillImage(hpFill);
        ConfigureFillImage(ultimateFill);
        ApplyFill(hpFill, 0f);
        ApplyFill(ultimateFill, 0f);
        SetUltimateVisible(false);
    }

    private void OnEnable()
    {
        // An assigned root takes priority over the automatic search. RefreshImmediate runs either
        // way, so the bars jump to current values instead of animating up from zero.
        if (boundPlayerRoot != null)
            BindPlayer(boundPlayerRoot);
        else if (autoFindGameplayPlayer)
            TryAutoBindGameplayPlayer();

        RefreshImmediate();
    }

    private void OnDisable()
    {
        UnsubscribeHealth();
    }

    private void Update()
    {
        // Runs first so a destroyed player is dropped before anything reads it this frame.
        HandleDestroyedPlayer();

        // The search also repeats while the bound player no longer scores as a gameplay ship, for
        // example after its mover and gun are disabled.
        if (autoFindGameplayPlayer && Time.unscaledTime >= _nextAutoFindTime && !IsBoundToGameplayPlayer())
        {
            _nextAutoFindTime = Time.unscaledTime + 0.25f;
            TryAutoBindGameplayPlayer();
        }

        _targetHp01 = GetHealth01();
        // With no ultimate installed, the target is 0 and the bar is hidden on the next line.
        _targetUltimate01 = HasUltimateInstalled() ? GetUltimate01() : 0f;
        SetUltimateVisible(HasUltimateInstalled());

        if (!smoothFill)
        {
            ApplyFill(hpFill, _targetHp01);
            ApplyFill(ultimateFill, _targetUltimate01);
            return;
        }

        // Unscaled delta keeps the bars moving while Time.timeScale is 0. With the default speed
        // of 8, the whole 0..1 range takes 1/8 s.
        float step = smoothSpeed * Time.unscaledDeltaTime;
        // Targets are converted to visual values first, because fillAmount already holds mapped
        // values and MoveTowards compares like with like.
        float visualHealth = ToVisualFill(_targetHp01);
        float visualUltimate = ToVisualFill(_targetUltimate01);

        if (hpFill != null)
            hpFill.fillAmount = Mathf.MoveTowards(
                hpFill.fillAmount,
                visualHealth,
                step);

        if (ultimateFill != null)
            ultimateFill.fillAmount = Mathf.MoveTowards(
                ultimateFill.fillAmount,
                visualUltimate,
                step);
    }

    /// <summary>Привязать РЕАЛЬНЫЙ PlayerPrefab_WithSO после его Instantiate.</summary>
    public void BindPlayer(GameObject playerObject)
    {
        // Unsubscribes from the previous PlayerHealth before its reference is overwritten.
        // Otherwise the old player would keep calling HandleHealthChanged.
        UnsubscribeHealth();
        boundPlayerRoot = playerObject;

        if (playerObject == null)
        {
            playerHealth = null;
            playerEnergy = null;
            playerBuild = null;
            _energyReader = null;
            ClearBars();
            SetUltimateVisible(false);
            return;
        }

        playerHealth = playerObject.GetComponent<PlayerHealth>();
        // Looked up by type name string, so no compile-time reference to the energy type is
        // needed. The component is read only through EnergyValueReader.
        playerEnergy = playerObject.GetComponent("PlayerEnergy");
        playerBuild = playerObject.GetComponent<ShipBuildAndApply>();

        SubscribeHealth();
        RebuildEnergyReader();
        RefreshImmediate();
    }

    /// <summary>Расширенная привязка. energy может быть PlayerEnergy, уже найденным по имени в другом assembly.</summary>
    public void BindPlayer(PlayerHealth health, Component energy, ShipBuildAndApply build)
    {
        // Same sequence as the GameObject overload, except that the root is taken from the health
        // component's GameObject.
        UnsubscribeHealth();
        playerHealth = health;
        playerEnergy = energy;
        playerBuild = build;
        boundPlayerRoot = health != null ? health.gameObject : null;
        SubscribeHealth();
        RebuildEnergyReader();
        RefreshImmediate();
    }

    /// <summary>
    /// Sets both fills straight to their targets with no smoothing, and updates the ultimate bar's
    /// visibility.
    /// </summary>
    public void RefreshImmediate()
    {
        _targetHp01 = GetHealth01();
        bool ultimateInstalled = HasUltimateInstalled();
        _targetUltimate01 = ultimateInstalled ? GetUltimate01() : 0f;

        ApplyFill(hpFill, _targetHp01);
        ApplyFill(ultimateFill, _targetUltimate01);
        SetUltimateVisible(ultimateInstalled);
    }

    /// <summary>
    /// Empties both bars but leaves the ultimate bar's visibility unchanged. The unbind paths call
    /// SetUltimateVisible(false) afterwards.
    /// </summary>
    public void ClearBars()
    {
        _targetHp01 = 0f;
        _targetUltimate01 = 0f;
        ApplyFill(hpFill, 0f);
        ApplyFill(ultimateFill, 0f);
    }

    /// <summary>
    /// Only active PlayerHealth objects are considered. The highest score wins, and on a tie the
    /// earlier object in the unsorted result is kept. A best score below 10, meaning neither an
    /// enabled mover nor an enabled gun, binds nothing.
    /// </summary>
    private void TryAutoBindGameplayPlayer()
    {
        var candidates = FindObjectsByType<PlayerHealth>(
            FindObjectsInactive.Exclude,
            FindObjectsSortMode.None);

        PlayerHealth best = null;
        int bestScore = int.MinValue;

        foreach (var candidate in candidates)
        {
            if (candidate == null || !candidate.gameObject.activeInHierarchy)
                continue;

            int score = GetGameplayPlayerScore(candidate);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        if (best != null && bestScore >= 10)
            BindPlayer(best.gameObject);
    }

    private static int GetGameplayPlayerScore(PlayerHealth candidate)
    {
        int score = 0;
        ShipMover2D mover = candidate.GetComponent<ShipMover2D>();
        PlayerGun gun = candidate.GetComponent<PlayerGun>();
        ShipBuildAndApply build = candidate.GetComponent<ShipBuildAndApply>();

        // A live ship with an enabled mover, gun and build scores 22. The same ship when dead
        // scores 2, below the threshold of 10.
        if (mover != null && mover.enabled) score += 10;
        if (gun != null && gun.enabled) score += 10;
        if (build != null && build.enabled) score += 2;

        // На всякий случай не считаем уже мёртвый объект более достойным.
        if (candidate.IsDead) score -= 20;

        return score;
    }

    private bool IsBoundToGameplayPlayer()
    {
        if (playerHealth == null || boundPlayerRoot == null)
            return false;

        // A dead bound player still counts as bound, even though it would score under 10. This
        // keeps the automatic search from rebinding away from it while it is dead.
        if (playerHealth.IsDead)
            return true;

        return GetGameplayPlayerScore(playerHealth) >= 10;
    }

    private void HandleDestroyedPlayer()
    {
        // Unity's == treats destroyed objects as null, so this also catches a player destroyed
        // without being unbound.
        if (boundPlayerRoot != null && playerHealth != null)
            return;

        UnsubscribeHealth();
        boundPlayerRoot = null;
        playerHealth = null;
        playerEnergy = null;
        playerBuild = null;
        _energyReader = null;
        ClearBars();
        SetUltimateVisible(false);
    }

    private bool HasUltimateInstalled()
    {
        // A missing build or missing Stats counts as no ultimate.
        return playerBuild != null && playerBuild.Stats != null && playerBuild.Stats.hasUltimate;
    }

    private void SubscribeHealth()
    {
        if (playerHealth == null)
            return;

        // Отписываемся перед подпиской: случайный повторный OnEnable не создаст дубликатов handler-а.
        playerHealth.OnHealthChanged -= HandleHealthChanged;
        playerHealth.OnHealthChanged += HandleHealthChanged;
    }

    private void UnsubscribeHealth()
    {
        if (playerHealth != null)
            playerHealth.OnHealthChanged -= HandleHealthChanged;
    }

    private void HandleHealthChanged(int current, int maximum)
    {
        // The target comes from the event's own values, with maximum 0 or less giving 0. For
        // example, 3 of 12 gives 0.25. With smoothing on, Update does the animation.
        _targetHp01 = maximum > 0
            ? Mathf.Clamp01(current / (float)maximum)
            : 0f;

        if (!smoothFill)
            ApplyFill(hpFill, _targetHp01);
    }

    private float GetHealth01()
    {
        if (playerHealth == null)
            return 0f;

        return playerHealth.Health01;
    }

    private float GetUltimate01()
    {
        if (playerEnergy == null)
            return 0f;

        // The reader is rebuilt when the energy component's concrete type differs from the one it
        // was built for, because its cached members belong to that type.
        if (_energyReader == null || _energyReader.SourceType != playerEnergy.GetType())
            RebuildEnergyReader();

        if (_energyReader == null)
            return 0f;

        return _energyReader.Read01(playerEnergy);
    }

    private void RebuildEnergyReader()
    {
        _energyReader = playerEnergy != null
            ? new EnergyValueReader(playerEnergy.GetType())
            : null;
    }

    private void SetUltimateVisible(bool visible)
    {
        if (ultimateBarRoot == null)
            return;

        // Deactivating this component's own object would stop its Update and with it all bar
        // refreshes, so that assignment is refused.
        if (ultimateBarRoot == gameObject)
        {
            Debug.LogError(
                "[PlayerCombatBarsUI] Ultimate Bar Root нельзя назначать на объект, где находится PlayerCombatBarsUI. " +
                "Назначь отдельный дочерний объект UltimateBar.",
                this);
            return;
        }

        // This is called every frame, so SetActive runs only when the state actually changes.
        if (ultimateBarRoot.activeSelf != visible)
            ultimateBarRoot.SetActive(visible);
    }

    private static void ConfigureFillImage(Image image)
    {
        if (image == null)
            return;

        image.type = Image.Type.Filled;
        image.fillMethod = Image.FillMethod.Horizontal;
        // A left origin with horizontal fill grows the bar left to right. fillClockwise matters
        // only for radial fill methods.
        image.fillOrigin = (int)Image.OriginHorizontal.Left;
        image.fillClockwise = true;
    }

    private void ApplyFill(Image image, float logicalValue)
    {
        if (image != null)
            image.fillAmount = ToVisualFill(logicalValue);
    }

    /// <summary>
    /// Example with a start of 0.8 and a full-visual amount of 0.9: values up to 0.8 pass through
    /// unchanged, 0.9 gives t = 0.5 and maps to 0.85, and 1.0 maps to 0.9. The squeezed range
    /// follows compressedSectionStart, whatever its value.
    /// </summary>
    private float ToVisualFill(float logicalValue)
    {
        float value = Mathf.Clamp01(logicalValue);
        if (!compressLastTwentyPercent)
            return value;

        const float eps = 0.001f;
        // The clamps from OnValidate are repeated because OnValidate runs only in the editor. This
        // keeps the mapping valid for values set any other way.
        float boundary = Mathf.Clamp(compressedSectionStart, 0f, 0.99f);
        float maxVisual = Mathf.Clamp(fullVisualFillAmount, boundary + eps, 1f);
        if (value <= boundary)
            return value;

        float t = Mathf.InverseLerp(boundary, 1f, value);
        return Mathf.Lerp(boundary, maxVisual, t);
    }

    private Image FindFillImage(string namePart)
    {
        var images = GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            // Both name checks ignore case, and the first match in GetComponentsInChildren order
            // wins.
            if (images[i].name.IndexOf(namePart, System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                images[i].name.IndexOf("Fill", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return images[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Decides once per type which members supply the charge. A normalized member is used if one
    /// exists; otherwise a current member and a maximum member are looked up. Each name array is
    /// tried in order, and for each name a property is tried before a field.
    /// </summary>
    private sealed class EnergyValueReader
    {
        private const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Order is priority: the first name that resolves to a readable numeric member is used.
        /// </summary>
        private static readonly string[] NormalizedNames =
        {
            "Normalized01",
            "Energy01",
            "Charge01",
            "Fill01",
            "Normalized"
        };

        private static readonly string[] CurrentNames =
        {
            "CurrentEnergy",
            "currentEnergy",
            "Current",
            "current",
            "Energy",
            "energy"
        };

        private static readonly string[] MaximumNames =
        {
            "MaxEnergy",
            "maxEnergy",
            "MaximumEnergy",
            "maximumEnergy",
            "Capacity",
            "capacity",
            "Max",
            "max"
        };

        private readonly System.Reflection.MemberInfo _normalizedMember;
        private readonly System.Reflection.MemberInfo _currentMember;
        private readonly System.Reflection.MemberInfo _maximumMember;

        public System.Type SourceType { get; }

        public EnergyValueReader(System.Type sourceType)
        {
            SourceType = sourceType;
            _normalizedMember = FindNumericMember(sourceType, NormalizedNames);

            if (_normalizedMember == null)
            {
                _currentMember = FindNumericMember(sourceType, CurrentNames);
                _maximumMember = FindNumericMember(sourceType, MaximumNames);
            }
        }

        /// <summary>
        /// A normalized value is clamped to 0..1. Otherwise current divided by maximum is used, so
        /// 30 of 120 gives 0.25. A missing member, or a maximum of 0 or less, gives 0.
        /// </summary>
        public float Read01(object source)
        {
            if (source == null)
                return 0f;

            if (_normalizedMember != null)
                return Mathf.Clamp01(ReadNumeric(_normalizedMember, source));

            if (_currentMember == null || _maximumMember == null)
                return 0f;

            float current = ReadNumeric(_currentMember, source);
            float maximum = ReadNumeric(_maximumMember, source);

            return maximum > 0f
                ? Mathf.Clamp01(current / maximum)
                : 0f;
        }

        private static System.Reflection.MemberInfo FindNumericMember(
            System.Type type,
            string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Public and non-public instance members both match, and properties must be
                // readable. Only byte, short, int, long, float and double count, so other numeric
                // types such as uint or decimal are skipped.
                var property = type.GetProperty(names[i], Flags);

                if (property != null &&
                    property.CanRead &&
                    IsNumeric(property.PropertyType))
                {
                    return property;
                }

                var field = type.GetField(names[i], Flags);

                if (field != null && IsNumeric(field.FieldType))
                    return field;
            }

            return null;
        }

        private static float ReadNumeric(
            System.Reflection.MemberInfo member,
            object source)
        {
            object value = member is System.Reflection.PropertyInfo property
                ? property.GetValue(source)
                : member is System.Reflection.FieldInfo field
                    ? field.GetValue(source)
                    : null;

            if (value == null)
                return 0f;

            // A failed conversion yields 0 instead of throwing an exception out of Update.
            try
            {
                return System.Convert.ToSingle(value);
            }
            catch
            {
                return 0f;
            }
        }

        private static bool IsNumeric(System.Type type)
        {
            return type == typeof(byte) ||
                   type == typeof(short) ||
                   type == typeof(int) ||
                   type == typeof(long) ||
                   type == typeof(float) ||
                   type == typeof(double);
        }
    }
}
