/*
 * Shows one exhaust stage, chosen from the ship's Engine upgrade level, and switches that stage
 * between its idle and boosted flame groups. RefreshNow reads the level from the ShipBuildAndApply
 * state and the boost flag. ApplyExhaustVisual then toggles every configured stage and starts the
 * sprite flipbooks under the visible group. Awake, OnEnable and the public force calls re-apply
 * and restart the flipbooks. Update re-applies only when the stage index or boost flag differs
 * from the two cached fields.
 */
using UnityEngine;

public class PlayerExhaustVisual : MonoBehaviour
{
    [System.Serializable]
    public class ExhaustLevel
    {
        [Tooltip("Уровень улучшения Engine, начиная с которого используется этот визуал. Для стокового выхлопа поставь 0.")]
        [Min(0)]
        public int unlockAtEngineLevel;

        [Tooltip("Корневой объект этого уровня выхлопа, например Exhaust_Lv1.")]
        public GameObject root;

        [Tooltip("Группа обычной анимации пламени.")]
        public GameObject idleRoot;

        [Tooltip("Группа усиленной анимации при движении вверх/вниз.")]
        public GameObject boostRoot;
    }

    [Header("Refs")]
    [SerializeField] private ShipBuildAndApply shipBuild;
    [SerializeField] private ShipMover2D mover;

    [Header("Exhaust Visual Stages")]
    [Tooltip("Каждая запись сама хранит уровень Engine, на котором включается. Первая запись обязательно должна начинаться с Engine Lv0.")]
    [SerializeField] private ExhaustLevel[] levels = new ExhaustLevel[5];

    [Header("Gameplay Behaviour")]
    [SerializeField] private bool boostWhenMovingVertical = true;

    [Header("Menu Preview Mode")]
    [SerializeField] private bool menuPreviewMode = false;
    [SerializeField] private bool menuPreviewAlwaysIdle = true;
    [SerializeField] private bool menuPreviewUseUnscaledTime = true;

    [Header("Debug")]
    [SerializeField] private bool logChanges = false;

    /// <summary>
    /// Starts below any index GetVisualIndex can return, which is -1 or more, so the first unforced
    /// refresh always sees a change.
    /// </summary>
    private int lastVisualIndex = int.MinValue;
    private bool lastBoost;

    private void Awake()
    {
        CacheRefsIfNeeded();
        RefreshNow(true);
    }

    private void OnEnable()
    {
        CacheRefsIfNeeded();
        RefreshNow(true);
    }

    private void Update()
    {
        RefreshNow(false);
    }

    public void SetMenuPreviewMode(bool enabled, bool refreshImmediately = true)
    {
        menuPreviewMode = enabled;

        if (refreshImmediately)
            RefreshNow(true);
    }

    public void ForceRefresh()
    {
        RefreshNow(true);
    }

    public void RefreshNow()
    {
        RefreshNow(false);
    }

    public void RefreshNow(bool force)
    {
        CacheRefsIfNeeded();

        // With no build or state the level stays 0, which selects an entry that unlocks at Engine
        // 0.
        int engineLevel = 0;

        if (shipBuild != null && shipBuild.State != null)
            engineLevel = shipBuild.State.GetLevel(ShipUpgradeId.Engine);

        int visualIndex = GetVisualIndex(engineLevel);
        bool boost = GetBoostState();

        // Unforced calls skip the apply when nothing changed, so the per-frame Update does not
        // toggle objects or call Play every frame.
        if (!force && visualIndex == lastVisualIndex && boost == lastBoost)
            return;

        lastVisualIndex = visualIndex;
        lastBoost = boost;

        // force doubles as the restart flag, so only forced refreshes rewind the flipbooks.
        ApplyExhaustVisual(visualIndex, boost, force);

        if (logChanges)
        {
            Debug.Log(
                $"[PlayerExhaustVisual] EngineLv={engineLevel}, " +
                $"VisualIndex={visualIndex}, Boost={boost}, Menu={menuPreviewMode}",
                this
            );
        }
    }

    private void CacheRefsIfNeeded()
    {
        if (shipBuild == null)
            shipBuild = GetComponent<ShipBuildAndApply>();

        if (mover == null)
            mover = GetComponent<ShipMover2D>();
    }

    /// <summary>
    /// Picks the entry with the highest unlock level that is not above engineLevel, and the later
    /// index wins a tie. Example: unlocks 0, 2, 2, 4 at Engine 3 give index 2. Null entries are
    /// skipped and negative unlocks count as 0.
    /// </summary>
    private int GetVisualIndex(int engineLevel)
    {
        if (levels == null || levels.Length == 0)
            return -1;

        int bestIndex = -1;
        int bestRequired = int.MinValue;

        for (int i = 0; i < levels.Length; i++)
        {
            ExhaustLevel level = levels[i];

            if (level == null)
                continue;

            int required = Mathf.Max(0, level.unlockAtEngineLevel);

            if (engineLevel < required)
                continue;

            if (required > bestRequired || (required == bestRequired && i > bestIndex))
            {
                bestIndex = i;
                bestRequired = required;
            }
        }

        // Reached when no entry qualifies, for example when all entries are null or all unlock
        // above the current level.
        if (bestIndex < 0)
            bestIndex = FindFirstConfiguredLevel();

        return bestIndex;
    }

    /// <summary>
    /// The fallback stage is the first non-null entry with any of its three objects assigned. If
    /// there is none, it is index 0 when the array has entries, else -1.
    /// </summary>
    private int FindFirstConfiguredLevel()
    {
        if (levels == null)
            return -1;

        for (int i = 0; i < levels.Length; i++)
        {
            ExhaustLevel level = levels[i];

            if (level == null)
                continue;

            if (level.root != null || level.idleRoot != null || level.boostRoot != null)
                return i;
        }

        return levels.Length > 0 ? 0 : -1;
    }

    /// <summary>
    /// Menu preview with always-idle overrides the gameplay setting. Without a mover, the raw
    /// vertical input axis decides, with 0.01 as the dead zone.
    /// </summary>
    private bool GetBoostState()
    {
        if (menuPreviewMode && menuPreviewAlwaysIdle)
            return false;

        if (!boostWhenMovingVertical)
            return false;

        if (mover == null)
            return Mathf.Abs(Input.GetAxisRaw("Vertical")) > 0.01f;

        return mover.IsVerticalBoosting;
    }

    /// <summary>
    /// An activeIndex of -1 switches every stage off and plays no flipbooks. The idle and boost
    /// groups of the active stage are never on together.
    /// </summary>
    private void ApplyExhaustVisual(int activeIndex, bool boost, bool restartFlipbooks)
    {
        if (levels == null)
            return;

        GameObject activeFlipbookRoot = null;

        for (int i = 0; i < levels.Length; i++)
        {
            ExhaustLevel level = levels[i];

            if (level == null)
                continue;

            bool active = i == activeIndex;

            if (level.root != null)
                level.root.SetActive(active);

            if (level.idleRoot != null)
                level.idleRoot.SetActive(active && !boost);

            if (level.boostRoot != null)
                level.boostRoot.SetActive(active && boost);

            // Takes the group that was just enabled. It is null when that group is unassigned, and
            // then no flipbook is started.
            if (active)
                activeFlipbookRoot = boost ? level.boostRoot : level.idleRoot;
        }

        PlayFlipbooksOnActiveRoot(activeFlipbookRoot, restartFlipbooks);
    }

    private void PlayFlipbooksOnActiveRoot(GameObject activeRoot, bool restart)
    {
        // A group that is still inactive in the hierarchy, for example because this object is off,
        // gets no flipbook calls.
        if (activeRoot == null || !activeRoot.activeInHierarchy)
            return;

        // Inactive children are included and then switched on, so flipbooks that are disabled in
        // the prefab still run.
        SpriteFlipbookLoop[] flipbooks = activeRoot.GetComponentsInChildren<SpriteFlipbookLoop>(true);

        for (int i = 0; i < flipbooks.Length; i++)
        {
            SpriteFlipbookLoop flipbook = flipbooks[i];

            if (flipbook == null)
                continue;

            flipbook.gameObject.SetActive(true);
            flipbook.enabled = true;

            // Outside the menu preview the flipbooks go back to scaled time, so they stop with the
            // game.
            flipbook.SetUseUnscaledTime(menuPreviewMode && menuPreviewUseUnscaledTime);

            if (restart)
                flipbook.Restart();
            else
                flipbook.Play();
        }
    }
}
