/*
 * Describes one ship upgrade as an asset: display text, shop icon, per-level costs, visual flags
 * and a per-level table of stat changes. GetLevelData reads that table with bounds protection,
 * while GetCostForLevel takes its price from VerticalSliceBalance by id and level.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Ship/Upgrade Definition", fileName = "UpgradeDefinition")]
public class ShipUpgradeDefinitionSO : ScriptableObject
{
    public ShipUpgradeId id;
    [Header("Meta")]
    public string titleRu;
    [TextArea] public string descriptionRu;

    [Header("Shop UI")]
    public Sprite shopIcon;

    [Tooltip("Стоимость каждого уровня (size = maxLevel). Если 0 — будет авто-формула.")]
    public int[] levelCosts;

    [Header("Visible Upgrade (optional)")]
    public bool isVisible = false;
    [Tooltip("Если true — меняем спрайт на каждом уровне. Если false — только на Lv1 (как Reactor).")]
    public bool spriteEveryLevel = true;

    [System.Serializable]
    public struct LevelData
    {
        [Tooltip("Опционально: спрайт для этого уровня (если visible).")]
        public Sprite sprite;

        [Header("Hull")]
        public int addMaxHp;

        [Header("Gun (rate of fire only)")]
        [Tooltip("Множитель скорострельности. 1.2 = +20%")]
        public float fireRateMultiplier;

        [Header("Engine")]
        [Tooltip("Множитель вертикальной скорости. 1.15 = +15%")]
        public float verticalSpeedMultiplier;
        [Tooltip("Множитель verticalAccel (уменьшение инерции). 1.10 = +10% accel")]
        public float verticalAccelMultiplier;

        [Header("Reactor")]
        [Tooltip("Множитель кулдауна (0.8 = -20%).")]
        public float ultCooldownMultiplier;
        [Tooltip("Добавка к длительности ульты (сек).")]
        public float ultDurationAddSeconds;

        [Header("AutoRepair")]
        [Tooltip("Секунд на 1 HP. (6->5->4->3)")]
        public float repairSecondsPerHp;
        [Header("AutoRepair")]
        [Tooltip("Сколько HP гарантированно восстанавливается за одно repair window.")]
        public int repairHpPerWindow;
        [Tooltip("Если true — запуск починки без задержки (опц Lv5).")]
        public bool repairNoDelay;

        [Header("ArmorPierce / Anti-Armor")]
        [Tooltip("Множитель урона по турелям, 1.2 = +20%")]
        public float damageVsTurretsMultiplier;

        [Tooltip("Множитель урона по бронированным, 1.2 = +20%")]
        public float damageVsArmoredMultiplier;

        [Tooltip("Сколько слабых врагов пуля может пробить насквозь.")]
        public int pierceWeakEnemies;

        [Tooltip("Снижение HP турелей/тяжёлых (0.25 = -25%).")]
        public float turretHeavyHpReduction;

        [Tooltip("Множитель урона по боссам, 1.15 = +15%")]
        public float damageVsBossMultiplier;
    }

    [Header("Levels (size must be = maxLevel)")]
    [Min(1)] public int maxLevel = 4;
    public LevelData[] levels;

    // Удобный доступ (с защитой от выхода за границы)
    public LevelData GetLevelData(int level)
    {
        // Levels are 1-based: level 0 or below, or an empty table, gives default (all zeros). A
        // level past the end reuses the last entry, e.g. with 4 entries level 6 gives idx 5,
        // clamped to 3.
        if (level <= 0 || levels == null || levels.Length == 0) return default;
        int idx = Mathf.Clamp(level - 1, 0, levels.Length - 1);
        return levels[idx];
    }

    public int GetCostForLevel(int nextLevel)
    {
        return VerticalSliceBalance.GetUpgradeCost(id, nextLevel);
    }
}
