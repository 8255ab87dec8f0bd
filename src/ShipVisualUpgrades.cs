/*
 * Drives the ship's modular visuals from upgrade levels and current health. ApplyVisuals maps Gun,
 * Reactor, Engine and Hull levels to visual levels through VerticalSliceBalance unlock tables,
 * then switches slot GameObjects on or off: gun and ultimate slots show one at a time, engine
 * slots accumulate, and armor slots follow a special rule. It also moves the real fire points onto
 * the markers of the chosen gun and ultimate slots. Update separately watches PlayerHealth and
 * swaps damage overlay slots when HP changes, unless a test override is set.
 */
using System;
using UnityEngine;

public class ShipVisualUpgrades : MonoBehaviour
{
    [Serializable]
    public class VisualSlot
    {
        [Tooltip("Корневой объект визуала уровня. Его можно двигать/скейлить/крутить в prefab.")]
        public GameObject root;

        [Header("Optional Markers")]
        [Tooltip("Для пушек: точка, откуда летит обычный снаряд.")]
        public Transform firePointMarker;

        [Tooltip("Для ульты: точка, откуда начинается лазер/луч.")]
        public Transform laserFirePointMarker;
    }

    /// <summary>
    /// When set, Awake disables the root SpriteRenderer so only the slot visuals show.
    /// </summary>
    [SerializeField] private bool hideRootPlayerSpriteRenderer = true;
    [Header("Base")]
    [SerializeField] private SpriteRenderer rootPlayerSpriteRenderer;

    [SerializeField] private GameObject visualRoot;

    [SerializeField] private SpriteRenderer baseShipRenderer;

    [Header("Real Gameplay Points")]
    [SerializeField] private Transform runtimeFirePoint;

    [SerializeField] private Transform runtimeLaserFirePoint;

    [Header("Stock Gun")]
    [SerializeField] private bool useStockGunWhenNoUpgrade = true;

    [SerializeField] private VisualSlot stockGunSlot;

    [Header("Replacement Slots")]
    [SerializeField] private VisualSlot[] gunSlots;

    [SerializeField] private VisualSlot[] ultimateSlots;

    [Header("Cumulative Slots")]
    [SerializeField] private VisualSlot[] engineSlots;

    [SerializeField] private VisualSlot[] armorSlots;

    [Header("Damage Slots")]
    [SerializeField] private VisualSlot[] damageSlots;

    [Header("Visual Unlock Levels")]
    [Tooltip("Gun visual slots unlock at these upgrade levels. Example: 1, 3, 6, 9.")]
    [SerializeField] private int[] gunVisualUnlockLevels = new int[] { 1, 3, 6, 9 };
    [Tooltip("Ultimate visual slots unlock at these upgrade levels. Example: 1, 2, 3, 5, 6.")]
    [SerializeField] private int[] ultimateVisualUnlockLevels = new int[] { 1, 2, 3, 5, 6 };
    [Tooltip("Engine visual slots unlock at these upgrade levels. Example: 1, 2, 4, 5.")]
    [SerializeField] private int[] engineVisualUnlockLevels = new int[] { 1, 2, 4, 5 };
    [Tooltip("Armor visual slots unlock at these upgrade levels. Example: 2, 4, 6, 8.")]
    [SerializeField] private int[] armorVisualUnlockLevels = new int[] { 2, 4, 6, 8 };

    [Header("Damage From HP")]
    [SerializeField] private PlayerHealth health;
    [SerializeField] private bool autoDamageFromHealth = true;
    [Tooltip("HP <= 70%: Damage Stage 1")]
    [Range(0f, 1f)] [SerializeField] private float damageStage1HpPercent = 0.70f;
    [Tooltip("HP <= 40%: Damage Stage 2")]
    [Range(0f, 1f)] [SerializeField] private float damageStage2HpPercent = 0.40f;
    [Tooltip("HP <= 20%: Damage Stage 3")]
    [Range(0f, 1f)] [SerializeField] private float damageStage3HpPercent = 0.20f;

    [Header("Debug")]
    [SerializeField] private int testDamageStage = 0;

    /// <summary>
    /// Last inputs to ApplyVisuals, kept so that RebuildLastVisuals can reapply them.
    /// </summary>
    private ShipUpgradeState lastState;
    private ShipUpgradeDatabaseSO lastDb;

    /// <summary>
    /// Start at -999 so the first Update that reads health normally sees a change and applies a
    /// damage stage.
    /// </summary>
    private int lastHp = -999;
    private int lastMaxHp = -999;
    /// <summary>
    /// Set by SetDamageStageForTest; while true, Update stops following health and ApplyVisuals
    /// reuses testDamageStage.
    /// </summary>
    private bool manualDamageOverride;

    private void Awake()
    {
        CacheRefsIfNeeded();

        if (hideRootPlayerSpriteRenderer && rootPlayerSpriteRenderer != null)
            rootPlayerSpriteRenderer.enabled = false;
    }

    private void Update()
    {
        // Reacts only when HP or max HP changed since the last check, so SetActive runs on a
        // change and not on every frame.
        if (!autoDamageFromHealth || manualDamageOverride) return;
        if (health == null) CacheRefsIfNeeded();
        if (health == null) return;

        if (health.CurrentHP == lastHp && health.MaxHP == lastMaxHp)
            return;

        lastHp = health.CurrentHP;
        lastMaxHp = health.MaxHP;

        ApplyDamageStage(GetDamageStageFromHealth());
    }

    public void ApplyVisuals(ShipUpgradeState state, ShipUpgradeDatabaseSO db)
    {
        lastState = state;
        lastDb = db;

        CacheRefsIfNeeded();

        // A null state shows everything at level 0. Armor visuals follow the Hull upgrade, and
        // ultimate visuals follow Reactor.
        int gunLevel = state != null ? state.GetLevel(ShipUpgradeId.Gun) : 0;
        int ultLevel = state != null ? state.GetLevel(ShipUpgradeId.Reactor) : 0;
        int engineLevel = state != null ? state.GetLevel(ShipUpgradeId.Engine) : 0;
        int armorLevel = state != null ? state.GetLevel(ShipUpgradeId.Hull) : 0;

        int[] gunUnlockLevels = VerticalSliceBalance.GunVisualUnlockLevels;
        int[] ultimateUnlockLevels = VerticalSliceBalance.UltimateVisualUnlockLevels;
        int[] engineUnlockLevels = VerticalSliceBalance.EngineVisualUnlockLevels;
        int[] armorUnlockLevels = VerticalSliceBalance.ArmorVisualUnlockLevels;

        int gunVisualLevel = GetVisualLevel(gunLevel, gunSlots, gunUnlockLevels);
        int ultimateVisualLevel = GetVisualLevel(ultLevel, ultimateSlots, ultimateUnlockLevels);
        int engineVisualLevel = GetVisualLevel(engineLevel, engineSlots, engineUnlockLevels);
        int armorVisualLevel = GetVisualLevel(armorLevel, armorSlots, armorUnlockLevels);

        // The stock gun shows only while no Gun level is owned and the option is on.
        ApplyStockGun(gunLevel <= 0 && useStockGunWhenNoUpgrade);

        ApplyReplacement(gunSlots, gunVisualLevel);
        ApplyReplacement(ultimateSlots, ultimateVisualLevel);

        ApplyCumulative(engineSlots, engineVisualLevel);
        ApplyArmorSpecial(armorSlots, armorVisualLevel);

        if (manualDamageOverride) ApplyDamageStage(testDamageStage);
        else ApplyDamageStage(GetDamageStageFromHealth());

        // Fire points are moved last, using the same visual levels that picked the active slots.
        CopyFirePointFromGun(gunLevel, gunVisualLevel);
        CopyLaserPointFromUltimate(ultimateVisualLevel);
    }

    public void RebuildLastVisuals()
    {
        // Does nothing until ApplyVisuals has run with a non-null state and database.
        if (lastState != null && lastDb != null)
            ApplyVisuals(lastState, lastDb);
    }

    public int GetVisualMaxLevel(ShipUpgradeId id)
    {
        // The visual tier count per upgrade is its slot count, not the upgrade's maxLevel;
        // upgrades without visuals return 0.
        switch (id)
        {
            case ShipUpgradeId.Gun: return gunSlots != null ? gunSlots.Length : 0;
            case ShipUpgradeId.Reactor: return ultimateSlots != null ? ultimateSlots.Length : 0;
            case ShipUpgradeId.Engine: return engineSlots != null ? engineSlots.Length : 0;
            case ShipUpgradeId.Hull: return armorSlots != null ? armorSlots.Length : 0;
            default: return 0;
        }
    }

    public void SetDamageStageForTest(int stage)
    {
        manualDamageOverride = true;
        // Stages are 1-based slot numbers, so the cap is the slot count; stage 0 hides all damage
        // slots.
        testDamageStage = Mathf.Clamp(stage, 0, damageSlots != null ? damageSlots.Length : 0);
        ApplyDamageStage(testDamageStage);
    }

    public void ClearDamageForTest()
    {
        manualDamageOverride = false;
        testDamageStage = 0;
        // Returns control to health-driven damage and reapplies the stage for the current HP.
        ApplyDamageStage(GetDamageStageFromHealth());
    }

    /// <summary>
    /// Counts how many unlock thresholds the upgrade level has reached, limited by slot count. E.g.
    /// unlock levels 1, 3, 6, 9 and upgrade level 5 give visual 2; with no unlock table, level 5
    /// and 3 slots give 3. With an unsorted table the last reached index wins, not the count.
    /// </summary>
    private int GetVisualLevel(int upgradeLevel, VisualSlot[] slots, int[] unlockLevels)
    {
        if (upgradeLevel <= 0) return 0;
        if (slots == null || slots.Length == 0) return 0;

        int maxSlots = slots.Length;

        if (unlockLevels == null || unlockLevels.Length == 0)
            return Mathf.Clamp(upgradeLevel, 0, maxSlots);

        // Thresholds beyond the slot count, or slots beyond the table, are ignored.
        int slotsToUse = Mathf.Min(maxSlots, unlockLevels.Length);
        int visual = 0;

        for (int i = 0; i < slotsToUse; i++)
        {
            if (upgradeLevel >= unlockLevels[i])
                visual = i + 1;
        }

        return Mathf.Clamp(visual, 0, maxSlots);
    }

    private void ApplyStockGun(bool active)
    {
        if (stockGunSlot != null && stockGunSlot.root != null)
            stockGunSlot.root.SetActive(active);
    }

    private void ApplyReplacement(VisualSlot[] slots, int level)
    {
        if (slots == null) return;

        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] == null || slots[i].root == null) continue;

            // Replacement: only slot level-1 is active, e.g. level 2 shows slot 1 alone; level 0
            // hides all.
            bool active = level > 0 && i == level - 1;
            slots[i].root.SetActive(active);
        }
    }

    private void ApplyCumulative(VisualSlot[] slots, int level)
    {
        if (slots == null) return;

        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] == null || slots[i].root == null) continue;

            // Cumulative: slots 0 to level-1 all stay on, e.g. level 3 shows slots 0, 1 and 2.
            bool active = level > 0 && i < level;
            slots[i].root.SetActive(active);
        }
    }

    private void ApplyArmorSpecial(VisualSlot[] slots, int level)
    {
        if (slots == null) return;

        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] == null || slots[i].root == null) continue;

            bool active;
            // Levels 1-3 stack like cumulative slots; from level 4 on only slot 3 shows, replacing
            // the earlier pieces. The visual level never exceeds the slot count, so the 4+ branch
            // needs at least four slots.
            if (level <= 0) active = false;
            else if (level >= 4) active = i == 3;
            else active = i < level;

            slots[i].root.SetActive(active);
        }
    }

    private int GetDamageStageFromHealth()
    {
        // Disabled auto damage, a missing health component or non-positive max HP all mean no
        // damage.
        if (!autoDamageFromHealth || health == null) return 0;
        if (health.MaxHP <= 0) return 0;

        // Thresholds are tested from the most severe down, so 30 of 100 HP (0.3) passes 0.2,
        // matches 0.4 and gives stage 2.
        float hp = (float)health.CurrentHP / health.MaxHP;

        if (hp <= damageStage3HpPercent) return 3;
        if (hp <= damageStage2HpPercent) return 2;
        if (hp <= damageStage1HpPercent) return 1;
        return 0;
    }

    private void ApplyDamageStage(int stage)
    {
        if (damageSlots == null) return;

        for (int i = 0; i < damageSlots.Length; i++)
        {
            if (damageSlots[i] == null || damageSlots[i].root == null) continue;

            // Stage N shows only damage slot N-1; a stage above the slot count hides them all.
            bool active = stage > 0 && i == stage - 1;
            damageSlots[i].root.SetActive(active);
        }
    }

    private void CopyFirePointFromGun(int rawGunLevel, int gunVisualLevel)
    {
        // The stock-gun marker is used only while no Gun level is owned; otherwise the marker of
        // the active gun slot is copied.
        if (runtimeFirePoint == null) return;

        // Если апгрейда пушки ещё нет — fallback на обычную пушку игрушки.
        if (rawGunLevel <= 0 && useStockGunWhenNoUpgrade && stockGunSlot != null &&
            stockGunSlot.firePointMarker != null)
        {
            runtimeFirePoint.position = stockGunSlot.firePointMarker.position;
            runtimeFirePoint.rotation = stockGunSlot.firePointMarker.rotation;
            return;
        }

        if (gunSlots == null) return;

        // Visual level 0, an index past the slots or a missing marker leaves the fire point where
        // it was.
        int idx = gunVisualLevel - 1;
        if (idx < 0 || idx >= gunSlots.Length) return;

        Transform m = gunSlots[idx] != null ? gunSlots[idx].firePointMarker : null;
        if (m == null) return;

        runtimeFirePoint.position = m.position;
        runtimeFirePoint.rotation = m.rotation;
    }

    private void CopyLaserPointFromUltimate(int ultimateVisualLevel)
    {
        if (runtimeLaserFirePoint == null || ultimateSlots == null) return;

        // Same index rule as the gun; with no ultimate visual the laser point is left unchanged.
        int idx = ultimateVisualLevel - 1;
        if (idx < 0 || idx >= ultimateSlots.Length) return;

        Transform m = ultimateSlots[idx] != null ? ultimateSlots[idx].laserFirePointMarker : null;
        if (m == null) return;

        runtimeLaserFirePoint.position = m.position;
        runtimeLaserFirePoint.rotation = m.rotation;
    }

    /// <summary>
    /// Fills only fields left empty in the inspector, taking them from this object or from named
    /// children. The Ship_Base lookup needs VisualRoot to be found first.
    /// </summary>
    private void CacheRefsIfNeeded()
    {
        if (rootPlayerSpriteRenderer == null)
            rootPlayerSpriteRenderer = GetComponent<SpriteRenderer>();

        if (health == null)
            health = GetComponent<PlayerHealth>();

        if (visualRoot == null)
        {
            Transform t = transform.Find("VisualRoot");
            if (t != null) visualRoot = t.gameObject;
        }

        if (baseShipRenderer == null && visualRoot != null)
        {
            Transform baseShip = visualRoot.transform.Find("Ship_Base");
            if (baseShip != null)
                baseShipRenderer = baseShip.GetComponent<SpriteRenderer>();
        }

        if (runtimeFirePoint == null)
        {
            Transform t = transform.Find("FirePoint");
            if (t != null) runtimeFirePoint = t;
        }

        if (runtimeLaserFirePoint == null)
        {
            Transform t = transform.Find("LaserFirePoint");
            if (t != null) runtimeLaserFirePoint = t;
        }
    }
}
