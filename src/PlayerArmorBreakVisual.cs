/*
 * Watches PlayerHealth every frame and treats any drop since the last frame as a hit. On a hit it
 * picks one random armor piece the current Hull level unlocks. At stage 3 the piece may detach,
 * leaving a flying clone while the original is hidden. Otherwise the piece may shake briefly, with
 * only one shake running at a time. Each piece's starting local transform is read once and used to
 * restore it after a shake or a reset.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Бутафорская механика урона брони:
/// по мере потери HP случайные детали Hull/Armor дрожат или отваливаются.
///
/// Логика:
/// - проверка срабатывает на каждое попадание, когда HP попадает в диапазон;
/// - если damage stage = 3, случайная часть может отвалиться;
/// - иначе, если бросок прошёл, случайная часть брони дрожит короткими рывками.
///
/// Не меняет урон, HP, апгрейды или баланс.
/// </summary>
public class PlayerArmorBreakVisual : MonoBehaviour
{
    /// <summary>
    /// Per-piece state: the cached transform is captured once; detachedPermanently is set by
    /// DetachPiece and cleared only by ResetBrokenArmorForTest.
    /// </summary>
    [System.Serializable]
    public class ArmorPiece
    {
        [Tooltip("Объект части брони. Можно указать Armor_Lv1 или отдельный дочерний кусок.")]
        public GameObject root;

        [HideInInspector] public Vector3 originalLocalPosition;
        [HideInInspector] public Quaternion originalLocalRotation;
        [HideInInspector] public Vector3 originalLocalScale;
        [HideInInspector] public bool cached;
        [HideInInspector] public bool detachedPermanently;
        [HideInInspector] public bool isShaking;

        [Tooltip("Минимальный уровень Hull/Armor, при котором этот кусок считается доступным.")]
        public int requiredArmorLevel = 1;

        [Tooltip("Может ли этот кусок отлетать на критическом damage stage.")]
        public bool canDetach = true;
    }

    [Header("Refs")]
    [SerializeField] private PlayerHealth health;
    [SerializeField] private ShipBuildAndApply shipBuild;

    [Header("Armor Pieces")]
    [SerializeField] private ArmorPiece[] pieces;

    [Header("HP Damage Stages")]
    [Range(0f, 1f)]
    [SerializeField] private float stage1HpPercent = 0.70f;

    [Range(0f, 1f)]
    [SerializeField] private float stage2HpPercent = 0.40f;

    [Range(0f, 1f)]
    [SerializeField] private float stage3HpPercent = 0.20f;

    [Header("Per-Hit Shake Chance")]
    [Tooltip("HP <= 70%. Шанс короткой тряски одной части после попадания.")]
    [Range(0f, 1f)]
    [SerializeField] private float stage1ShakeChance = 0.25f;

    [Tooltip("HP <= 40%. Шанс короткой тряски одной части после попадания.")]
    [Range(0f, 1f)]
    [SerializeField] private float stage2ShakeChance = 0.45f;

    [Tooltip("HP <= 20%. Шанс короткой тряски одной части после попадания, если она не отвалилась.")]
    [Range(0f, 1f)]
    [SerializeField] private float stage3ShakeChance = 0.60f;

    [Header("Per-Hit Detach Chance")]
    [Tooltip("HP <= 20%. Шанс, что одна часть брони отвалится после попадания.")]
    [Range(0f, 1f)]
    [SerializeField] private float stage3DetachChance = 0.35f;

    [Header("Short Shake")]
    [SerializeField] private Vector2 shakeDuration = new Vector2(0.12f, 0.28f);
    [SerializeField] private float positionShake = 0.035f;
    [SerializeField] private float rotationShake = 5f;
    [SerializeField] private float shakeSpeed = 35f;

    [Header("Detach Flight")]
    [SerializeField] private Vector2 detachVelocityX = new Vector2(-1.8f, -0.6f);
    [SerializeField] private Vector2 detachVelocityY = new Vector2(-0.8f, 1.0f);
    [SerializeField] private Vector2 detachAngularVelocity = new Vector2(-420f, 420f);
    [SerializeField] private float detachedLifeTime = 2.0f;
    [SerializeField] private bool fadeDetachedClone = true;

    [Header("Runtime Parent")]
    [SerializeField] private Transform detachedPartsWorldParent;

    [Header("Debug")]
    [SerializeField] private bool logEvents = false;

    /// <summary>
    /// The negative sentinel makes the first Update copy the current HP instead of counting it as
    /// damage.
    /// </summary>
    private int lastHp = -999;
    /// <summary>
    /// Shared by all pieces; it is set for the lifetime of a ShakePieceRoutine and blocks any new
    /// shake.
    /// </summary>
    private bool hasActiveShake;

    private void Awake()
    {
        CacheRefsIfNeeded();
        CachePieces();

        if (health != null)
            lastHp = health.CurrentHP;
    }

    private void Update()
    {
        CacheRefsIfNeeded();
        // While the player is dead, lastHp keeps its value from before death.
        if (health == null || health.IsDead)
            return;

        // Only pieces not yet cached are read, so pieces assigned later are picked up on the next
        // frame.
        CachePieces();

        if (lastHp < 0)
            lastHp = health.CurrentHP;

        // Healing only updates lastHp. Several hits in one frame merge into one drop, for example
        // 100 to 85 gives 15.
        if (health.CurrentHP < lastHp)
        {
            int damageAmount = lastHp - health.CurrentHP;
            OnDamageTaken(damageAmount);
        }

        lastHp = health.CurrentHP;
    }

    /// <summary>
    /// Для теста: вернуть все куски брони обратно.
    /// </summary>
    public void ResetBrokenArmorForTest()
    {
        CachePieces();

        if (pieces == null)
            return;

        for (int i = 0; i < pieces.Length; i++)
        {
            ArmorPiece piece = pieces[i];
            if (piece == null || piece.root == null)
                continue;

            // Only detached pieces are shown again; a piece hidden for want of a level stays hidden.
            if (piece.detachedPermanently)
                piece.root.SetActive(true);

            piece.detachedPermanently = false;
            piece.isShaking = false;
            RestoreOriginalTransform(piece);
        }

        hasActiveShake = false;

        // Resyncing here stops the next Update from comparing against a stale value.
        if (health != null)
            lastHp = health.CurrentHP;

        Debug.Log("[PlayerArmorBreakVisual] Armor break state reset");
    }

    private void OnDamageTaken(int damageAmount)
    {
        // Without ShipBuildAndApply, or at Hull level 0, a hit has no visual effect.
        int armorLevel = GetArmorLevel();
        if (armorLevel <= 0)
            return;

        int damageStage = GetDamageStage();
        if (damageStage <= 0)
            return;

        ArmorPiece piece = PickRandomAvailablePiece(armorLevel);
        if (piece == null)
            return;

        // На третьем стадии есть шанс потерять часть после попадания.
        // Если отвалилось — тряска уже не нужна.
        if (damageStage >= 3 && piece.canDetach && Random.value <= stage3DetachChance)
        {
            DetachPiece(piece);
            return;
        }

        float shakeChance = GetShakeChance(damageStage);
        if (Random.value <= shakeChance)
            TryStartShortShake(piece, damageStage);
    }

    private float GetShakeChance(int damageStage)
    {
        if (damageStage >= 3)
            return stage3ShakeChance;

        if (damageStage == 2)
            return stage2ShakeChance;

        return stage1ShakeChance;
    }

    private void TryStartShortShake(ArmorPiece piece, int damageStage)
    {
        if (piece == null || piece.root == null)
            return;

        // Глобальный лимит: только один объект трясётся одновременно.
        if (hasActiveShake)
            return;

        if (piece.isShaking)
            return;

        // Example: at stage 3 with positionShake 0.035, the offset starts at up to about 0.044 and
        // fades out.
        float intensity = damageStage == 1 ? 0.65f : damageStage == 2 ? 1f : 1.25f;

        StartCoroutine(ShakePieceRoutine(piece, intensity));

        if (logEvents)
            Debug.Log("[PlayerArmorBreakVisual] Shake one armor piece: " + piece.root.name);
    }

    private IEnumerator ShakePieceRoutine(ArmorPiece piece, float intensity)
    {
        hasActiveShake = true;
        piece.isShaking = true;

        // The duration is random between the two vector components, 0.12 to 0.28 seconds by
        // default.
        float duration = Random.Range(shakeDuration.x, shakeDuration.y);
        float timer = 0f;
        float seed = Random.Range(0f, 999f);

        // The loop stops early if the piece detaches; the hidden original is then not restored.
        while (timer < duration && piece != null && piece.root != null && !piece.detachedPermanently)
        {
            timer += Time.deltaTime;

            float t = Time.time * shakeSpeed + seed;
            // Fade falls linearly from 1 to 0, so the shake dies down by the end.
            float fade = 1f - Mathf.Clamp01(timer / duration);

            // Perlin noise near 0..1, shifted and doubled, gives about -1..1; the random seed
            // keeps each shake different.
            float x = (Mathf.PerlinNoise(t, 0.2f) - 0.5f) * 2f * positionShake * intensity * fade;
            float y = (Mathf.PerlinNoise(0.2f, t) - 0.5f) * 2f * positionShake * intensity * fade;
            float rot = Mathf.Sin(t * 1.7f) * rotationShake * intensity * fade;

            piece.root.transform.localPosition = piece.originalLocalPosition + new Vector3(x, y, 0f);
            piece.root.transform.localRotation = piece.originalLocalRotation * Quaternion.Euler(0f, 0f, rot);
            piece.root.transform.localScale = piece.originalLocalScale;

            yield return null;
        }

        if (piece != null && !piece.detachedPermanently)
            RestoreOriginalTransform(piece);

        if (piece != null)
            piece.isShaking = false;

        // Clears the shared flag so the next hit can start a shake.
        hasActiveShake = false;
    }

    /// <summary>
    /// Counts the available pieces, then returns the targetIndex-th one, so each is equally likely.
    /// Example: with A unavailable and B, C, D available, index 1 returns C.
    /// </summary>
    private ArmorPiece PickRandomAvailablePiece(int armorLevel)
    {
        if (pieces == null || pieces.Length == 0)
            return null;

        int availableCount = 0;
        for (int i = 0; i < pieces.Length; i++)
        {
            if (IsPieceAvailable(pieces[i], armorLevel))
                availableCount++;
        }

        if (availableCount <= 0)
            return null;

        int targetIndex = Random.Range(0, availableCount);
        int currentIndex = 0;

        for (int i = 0; i < pieces.Length; i++)
        {
            ArmorPiece piece = pieces[i];
            if (!IsPieceAvailable(piece, armorLevel))
                continue;

            if (currentIndex == targetIndex)
                return piece;

            currentIndex++;
        }

        return null;
    }

    private bool IsPieceAvailable(ArmorPiece piece, int armorLevel)
    {
        if (piece == null || piece.root == null)
            return false;

        if (piece.detachedPermanently)
            return false;

        if (armorLevel < piece.requiredArmorLevel)
            return false;

        // A piece inside an inactive parent is skipped, like one hidden by DetachPiece.
        if (!piece.root.activeInHierarchy)
            return false;

        return true;
    }

    private void CacheRefsIfNeeded()
    {
        if (health == null)
            health = GetComponent<PlayerHealth>();

        if (shipBuild == null)
            shipBuild = GetComponent<ShipBuildAndApply>();

        if (detachedPartsWorldParent == null)
        {
            // Looks the holder up by name, so every instance shares one holder, which is created
            // when none is found.
            GameObject holder = GameObject.Find("DetachedArmorPieces_Runtime");
            if (holder == null)
                holder = new GameObject("DetachedArmorPieces_Runtime");

            detachedPartsWorldParent = holder.transform;
        }
    }

    private void CachePieces()
    {
        if (pieces == null)
            return;

        for (int i = 0; i < pieces.Length; i++)
        {
            ArmorPiece piece = pieces[i];
            // The cached flag freezes the originals; later changes to the piece's transform are
            // not re-read.
            if (piece == null || piece.root == null || piece.cached)
                continue;

            piece.originalLocalPosition = piece.root.transform.localPosition;
            piece.originalLocalRotation = piece.root.transform.localRotation;
            piece.originalLocalScale = piece.root.transform.localScale;
            piece.cached = true;
        }
    }

    private int GetArmorLevel()
    {
        if (shipBuild == null || shipBuild.State == null)
            return 0;

        // The armor level is the Hull upgrade level from the ship's state.
        return shipBuild.State.GetLevel(ShipUpgradeId.Hull);
    }

    private int GetDamageStage()
    {
        if (health == null || health.MaxHP <= 0)
            return 0;

        // Example: 30 of 100 HP gives 0.3, stage 2. Testing the lowest threshold first assumes the
        // thresholds descend.
        float hp01 = health.CurrentHP / (float)health.MaxHP;

        if (hp01 <= stage3HpPercent)
            return 3;

        if (hp01 <= stage2HpPercent)
            return 2;

        if (hp01 <= stage1HpPercent)
            return 1;

        return 0;
    }

    private void RestoreOriginalTransform(ArmorPiece piece)
    {
        // A piece never cached has no originals to restore and is left untouched.
        if (piece == null || piece.root == null || !piece.cached)
            return;

        piece.root.transform.localPosition = piece.originalLocalPosition;
        piece.root.transform.localRotation = piece.originalLocalRotation;
        piece.root.transform.localScale = piece.originalLocalScale;
    }

    private void DetachPiece(ArmorPiece piece)
    {
        if (piece == null || piece.root == null || piece.detachedPermanently)
            return;

        // The clone copies the piece's current world pose and children and is placed under the
        // shared holder.
        GameObject clone = Instantiate(
            piece.root,
            piece.root.transform.position,
            piece.root.transform.rotation,
            detachedPartsWorldParent);

        clone.name = piece.root.name + "_DetachedClone";
        clone.SetActive(true);

        DetachedArmorPieceFlight flight = clone.AddComponent<DetachedArmorPieceFlight>();
        // The default ranges give x from -1.8 to -0.6, so the clone drifts left while y varies
        // from -0.8 to 1.0.
        Vector2 velocity = new Vector2(
            Random.Range(detachVelocityX.x, detachVelocityX.y),
            Random.Range(detachVelocityY.x, detachVelocityY.y));
        float angularVelocity = Random.Range(
            detachAngularVelocity.x,
            detachAngularVelocity.y);

        flight.Init(velocity, angularVelocity, detachedLifeTime, fadeDetachedClone);

        piece.detachedPermanently = true;
        // The original is hidden only after cloning, so the clone starts visible; the flag removes
        // it from selection.
        piece.root.SetActive(false);

        if (logEvents)
            Debug.Log("[PlayerArmorBreakVisual] Detached armor piece: " + piece.root.name, piece.root);
    }
}
