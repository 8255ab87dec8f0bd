/*
 * Holds the editable list of threat archive entries as a Unity asset and finds entries by enemy
 * id. Ids are compared only after EnemyIdUtility.Normalize has been applied to both sides.
 * OnValidate writes normalized ids and a threat level clamped to 1–3 back into the entries
 * whenever the asset is loaded or edited in the editor. Two context-menu commands work on the same
 * list: one replaces it with eight entries built by the Create* factories through the L and Lines
 * helpers. The other walks the list and only logs null, empty, unknown and duplicate ids, changing
 * nothing.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(
    menuName = "Starborn/Meta/Threat Archive Database",
    fileName = "ThreatArchiveDatabase"
)]
public class ThreatArchiveDatabaseSO : ScriptableObject
{
    /// <summary>
    /// Every reader of this field checks it for null first. Null elements inside the list are
    /// skipped by lookup and by OnValidate, and only ValidateDatabase reports them.
    /// </summary>
    [SerializeField]
    private List<ThreatArchiveEntry> entries = new List<ThreatArchiveEntry>();

    /// <summary>
    /// The list is exposed as a read-only view without copying it, and the field is re-read on each
    /// access. A reference a caller has kept still points at the old list after FillDefaultEntries
    /// assigns a new one. The view is null when the field is null, unlike Count, which reports 0.
    /// </summary>
    public IReadOnlyList<ThreatArchiveEntry> Entries => entries;

    /// <summary>
    /// Counts null elements too, so it can be larger than the number of usable entries.
    /// </summary>
    public int Count
    {
        get
        {
            if (entries == null)
            {
                return 0;
            }
            return entries.Count;
        }
    }

    /// <summary>
    /// Scans the list in order and returns the first entry whose normalized id equals the
    /// normalized query. When two entries share an id, the later one can never be found through
    /// this method. Returns null when the list is null or nothing matches, including for a query
    /// that normalizes to a value no entry has.
    /// </summary>
    public ThreatArchiveEntry GetById(string enemyId)
    {
        // Normalizing the query lets a caller pass an id in any form that Normalize maps onto a
        // stored id.
        enemyId = EnemyIdUtility.Normalize(enemyId);

        if (entries == null)
        {
            return null;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            ThreatArchiveEntry entry = entries[i];

            if (entry == null)
            {
                continue;
            }

            // Stored ids are normalized again on every comparison because an entry may have been
            // set from code or edited without OnValidate running. In that case its id would not
            // yet be in normalized form.
            if (EnemyIdUtility.Normalize(entry.enemyId) == enemyId)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces the whole list rather than appending, so any existing entries are discarded. The
    /// factories never assign portrait or silhouette, so sprites set on the old entries do not
    /// carry over. The entries keep the order of this initializer, and each id, key prefix and
    /// threat level is fixed in its factory.
    /// </summary>
    [ContextMenu("Fill Default 8 Entries")]
    public void FillDefaultEntries()
    {
        entries = new List<ThreatArchiveEntry>
        {
            CreateDrone(),
            CreateShooter(),
            CreateArmed(),
            CreateTurret(),
            CreateMine(),
            CreateEscalator(),
            CreateElite(),
            CreateMiniBoss()
        };
    }

    /// <summary>
    /// A read-only check meant for the editor. It reports each problem through a warning that
    /// carries the asset as context and never edits an entry.
    /// </summary>
    [ContextMenu("Validate Database")]
    public void ValidateDatabase()
    {
        if (entries == null)
        {
            // With no list there is nothing to check, so the summary log is skipped as well.
            Debug.LogWarning(
                "[ThreatArchiveDatabase] Entries list is null.",
                this
            );

            return;
        }

        // The set holds normalized ids, so two entries whose ids differ only in ways Normalize
        // removes count as duplicates.
        HashSet<string> usedIds = new HashSet<string>();

        for (int i = 0; i < entries.Count; i++)
        {
            ThreatArchiveEntry entry = entries[i];

            if (entry == null)
            {
                Debug.LogWarning(
                    "[ThreatArchiveDatabase] Entry " + i + " is null.",
                    this
                );

                continue;
            }

            // Normalizing before the emptiness test means an id that normalizes to an empty string
            // is reported as empty rather than as unknown.
            string id = EnemyIdUtility.Normalize(entry.enemyId);

            if (string.IsNullOrEmpty(id))
            {
                Debug.LogWarning(
                    "[ThreatArchiveDatabase] Entry " + i + " has empty enemyId.",
                    this
                );

                // An empty id skips the unknown and duplicate checks, so several empty entries
                // give exactly one warning each.
                continue;
            }

            // An unknown id is still checked for duplicates below, so one entry can log both
            // warnings.
            if (!EnemyIdUtility.IsKnown(id))
            {
                Debug.LogWarning(
                    "[ThreatArchiveDatabase] Unknown enemyId: " + id,
                    this
                );
            }

            // HashSet.Add returns false when the id is already present. The first occurrence stays
            // silent and each later one warns. For example, the ids drone, shooter, drone give a
            // single warning, raised at index 2.
            if (!usedIds.Add(id))
            {
                Debug.LogWarning(
                    "[ThreatArchiveDatabase] Duplicate enemyId: " + id,
                    this
                );
            }
        }

        // The reported total is the raw list size, which includes null and invalid entries.
        Debug.Log(
            "[ThreatArchiveDatabase] Validation finished. Entries: "
            + entries.Count + ".",
            this
        );
    }

    /// <summary>
    /// A Unity editor callback that changes entries in place, so ids saved through the inspector
    /// are already normalized and GetById matches them directly.
    /// </summary>
    private void OnValidate()
    {
        if (entries == null)
        {
            return;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            ThreatArchiveEntry entry = entries[i];

            if (entry != null)
            {
                entry.enemyId = EnemyIdUtility.Normalize(entry.enemyId);
                // Keeps the level within the 1–3 range that ThreatArchiveEntryUI displays as "n /
                // 3". For example, 0 becomes 1 and 5 becomes 3.
                entry.threatLevel = Mathf.Clamp(entry.threatLevel, 1, 3);
            }
        }
    }

    /// <summary>
    /// Bundles a localization key with its Russian and English texts into one ArchiveLocalizedText.
    /// The short name keeps the factory bodies readable.
    /// </summary>
    private static ArchiveLocalizedText L(
        string key,
        string ru,
        string en
    )
    {
        return new ArchiveLocalizedText(key, ru, en);
    }

    /// <summary>
    /// Copies the params array into a new list in argument order. Each entry therefore owns its own
    /// features and tips list, and the UI shows one bullet per item.
    /// </summary>
    private static List<ArchiveLocalizedText> Lines(
        params ArchiveLocalizedText[] lines
    )
    {
        return new List<ArchiveLocalizedText>(lines);
    }

    /// <summary>
    /// Every factory follows the same pattern. It uses a fresh entry, an enemyId that
    /// ValidateDatabase checks against EnemyIdUtility.IsKnown, and keys of the form
    /// archive.&lt;id&gt;.&lt;field&gt;. It also sets a threat level inside the clamp range, and
    /// the detected text is split into two lines with a newline.
    /// </summary>
    private static ThreatArchiveEntry CreateDrone()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        // If this literal does not match a known id, ValidateDatabase warns, and GetById finds the
        // entry only by this exact normalized value.
        entry.enemyId = "drone";
        entry.displayName = L("archive.drone.name", "ДРОН", "DRONE");
        entry.type = L("archive.drone.type", "Перехватчик", "Interceptor");
        // Level 1 is the lowest that OnValidate keeps. The drone, shooter and mine use it.
        entry.threatLevel = 1;

        // The detected text is the short summary shown before full analysis, and the embedded
        // newline gives it two lines in the detected block.
        entry.detectedText = L(
            "archive.drone.detected",
            "Манёвренный беспилотник ближнего перехвата.\n"
            + "Замедляется перед резким броском к кораблю.",
            "A maneuverable close-range interception drone.\n"
            + "It slows down before making a sharp dash toward the ship."
        );

        // The description, features and tips are shown only once the entry is Analyzed.
        entry.description = L(
            "archive.drone.description",
            "Лёгкий ударный дрон, предназначенный для прямого перехвата целей. "
            + "Сначала сближается в спокойном режиме, затем кратко замедляется, "
            + "фиксирует направление и переходит в быстрый таранный рывок.",
            "A light attack drone designed for direct interception. It approaches "
            + "calmly, briefly slows down, locks its direction and then performs a "
            + "fast ramming dash."
        );

        entry.features = Lines(
            L(
                "archive.drone.feature1",
                "Перед атакой заметно замедляется.",
                "It noticeably slows down before attacking."
            ),
            L(
                "archive.drone.feature2",
                "Во время рывка корректирует высоту вслед за кораблём.",
                "During the dash it adjusts its height toward the ship."
            ),
            L(
                "archive.drone.feature3",
                "После неудачного броска возвращается к обычному полёту.",
                "After a missed dash it returns to normal flight."
            )
        );

        entry.tips = Lines(
            L(
                "archive.drone.tip1",
                "Дрона необязательно уничтожать — от рывка можно увернуться.",
                "The drone does not have to be destroyed — its dash can be dodged."
            ),
            L(
                "archive.drone.tip2",
                "Меняйте высоту сразу после его замедления.",
                "Change height immediately after it slows down."
            ),
            L(
                "archive.drone.tip3",
                "Не начинайте уклонение слишком рано: дрон успевает скорректировать курс.",
                "Do not dodge too early: the drone can still adjust its course."
            )
        );

        return entry;
    }

    /// <summary>
    /// Builds the shooter entry with threat level 1 and three features and tips.
    /// </summary>
    private static ThreatArchiveEntry CreateShooter()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        entry.enemyId = "shooter";
        entry.displayName = L("archive.shooter.name", "СТРЕЛОК", "SHOOTER");
        entry.type = L(
            "archive.shooter.type",
            "Мобильная огневая платформа",
            "Mobile fire platform"
        );
        entry.threatLevel = 1;

        entry.detectedText = L(
            "archive.shooter.detected",
            "Занимает позицию перед кораблём и продолжает двигаться вместе с ним.\n"
            + "После фиксации позиции начинает постоянный обстрел.",
            "Takes position ahead of the ship and continues moving with it.\n"
            + "Once locked in place, it begins sustained fire."
        );

        entry.description = L(
            "archive.shooter.description",
            "Мобильная стрелковая платформа, способная сопровождать цель. "
            + "После появления занимает устойчивую позицию впереди корабля, "
            + "подстраивается под скорость полёта и создаёт длительное огневое давление.",
            "A mobile gun platform capable of escorting its target. It takes a "
            + "stable position ahead of the ship, matches its flight speed and "
            + "maintains continuous fire pressure."
        );

        entry.features = Lines(
            L(
                "archive.shooter.feature1",
                "Сначала занимает боевую позицию.",
                "It first moves into a combat position."
            ),
            L(
                "archive.shooter.feature2",
                "После фиксации сопровождает корабль и не отстаёт.",
                "Once locked, it follows the ship without falling behind."
            ),
            L(
                "archive.shooter.feature3",
                "Продолжает стрелять, пока остаётся в бою.",
                "It keeps firing while it remains in combat."
            )
        );

        entry.tips = Lines(
            L(
                "archive.shooter.tip1",
                "Уничтожайте Стрелка раньше тяжёлых целей — иначе он будет мешать весь бой.",
                "Destroy the Shooter before heavier targets, or it will interfere throughout the fight."
            ),
            L(
                "archive.shooter.tip2",
                "Не оставайтесь долго на одной высоте.",
                "Do not remain at the same height for long."
            ),
            L(
                "archive.shooter.tip3",
                "Между выстрелами возвращайте огонь, но не преследуйте его ценой столкновения.",
                "Return fire between shots, but do not chase it at the cost of a collision."
            )
        );

        return entry;
    }

    /// <summary>
    /// The id and keys keep the "armed" prefix, while the display name shown to the player differs
    /// from it. Lookups depend only on the id.
    /// </summary>
    private static ThreatArchiveEntry CreateArmed()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        entry.enemyId = "armed";
        entry.displayName = L(
            "archive.armed.name",
            "ШТУРМОВИК",
            "ARMORED ASSAULT SHIP"
        );
        entry.type = L(
            "archive.armed.type",
            "Бронированный таранный корабль",
            "Armored ramming craft"
        );
        // Level 2, the middle of the 1–3 scale, shared by the armed, turret and escalator entries.
        entry.threatLevel = 2;

        entry.detectedText = L(
            "archive.armed.detected",
            "Тяжёлая бронированная цель.\n"
            + "Перед атакой отходит назад, затем совершает быстрый таранный бросок.",
            "A heavy armored target.\n"
            + "It pulls back before attacking, then performs a fast ramming dash."
        );

        entry.description = L(
            "archive.armed.description",
            "Бронированный штурмовой корабль, рассчитанный на лобовое сближение. "
            + "Перед атакой выравнивается по высоте, отходит назад для разгона и "
            + "резко пересекает позицию игрока. После попадания или промаха возвращается "
            + "вперёд и готовит новый заход.",
            "An armored assault craft built for head-on engagement. Before attacking "
            + "it aligns vertically, pulls back to accelerate and rapidly crosses the "
            + "player's position. After a hit or miss it returns forward and prepares "
            + "another pass."
        );

        entry.features = Lines(
            L(
                "archive.armed.feature1",
                "Обычные снаряды плохо работают против бронированного корпуса.",
                "Standard projectiles are ineffective against its armored hull."
            ),
            L(
                "archive.armed.feature2",
                "Перед тараном делает хорошо заметный отход назад.",
                "It makes a clearly visible backward movement before ramming."
            ),
            L(
                "archive.armed.feature3",
                "После промаха возвращается на исходную позицию.",
                "After missing, it returns to its starting position."
            )
        );

        entry.tips = Lines(
            L(
                "archive.armed.tip1",
                "Используйте бронебойные снаряды.",
                "Use armor-piercing projectiles."
            ),
            L(
                "archive.armed.tip2",
                "Начинайте вертикальное уклонение, когда Штурмовик отходит назад.",
                "Begin vertical evasion when the assault ship pulls back."
            ),
            L(
                "archive.armed.tip3",
                "Не пытайтесь пересечь его курс в последний момент — рывок корректируется по высоте.",
                "Do not cross its path at the last moment — the dash adjusts vertically."
            )
        );

        return entry;
    }

    /// <summary>
    /// Builds the turret entry with threat level 2.
    /// </summary>
    private static ThreatArchiveEntry CreateTurret()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        entry.enemyId = "turret";
        entry.displayName = L("archive.turret.name", "ТУРЕЛЬ", "TURRET");
        entry.type = L(
            "archive.turret.type",
            "Стационарная огневая точка",
            "Stationary gun emplacement"
        );
        entry.threatLevel = 2;

        entry.detectedText = L(
            "archive.turret.detected",
            "Стационарная пещерная установка.\n"
            + "Наводится на корабль и выпускает короткие очереди.",
            "A stationary cave installation.\n"
            + "It tracks the ship and fires short bursts."
        );

        entry.description = L(
            "archive.turret.description",
            "Автоматическая оборонительная турель, установленная в стенах пещер. "
            + "Поворачивает орудие вслед за целью, учитывает её движение и ведёт "
            + "огонь повторяющимися очередями.",
            "An automated defensive turret installed in cave walls. It tracks the "
            + "target, accounts for its movement and fires repeated bursts."
        );

        entry.features = Lines(
            L(
                "archive.turret.feature1",
                "Не может сменить позицию.",
                "It cannot change position."
            ),
            L(
                "archive.turret.feature2",
                "Наводится непосредственно на корабль.",
                "It aims directly at the ship."
            ),
            L(
                "archive.turret.feature3",
                "Стреляет сериями с короткими паузами между очередями.",
                "It fires in bursts with short pauses between them."
            )
        );

        entry.tips = Lines(
            L(
                "archive.turret.tip1",
                "Уничтожайте турель заранее, до входа в узкую часть пещеры.",
                "Destroy the turret before entering a narrow cave section."
            ),
            L(
                "archive.turret.tip2",
                "Во время очереди постоянно меняйте высоту.",
                "Keep changing height during its burst."
            ),
            L(
                "archive.turret.tip3",
                "Пауза после серии — лучший момент для безопасной атаки.",
                "The pause after a burst is the safest time to attack."
            )
        );

        return entry;
    }

    /// <summary>
    /// Builds the mine entry with threat level 1.
    /// </summary>
    private static ThreatArchiveEntry CreateMine()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        entry.enemyId = "mine";
        entry.displayName = L("archive.mine.name", "МИНА", "MINE");
        entry.type = L(
            "archive.mine.type",
            "Зональная взрывная угроза",
            "Area explosive threat"
        );
        entry.threatLevel = 1;

        entry.detectedText = L(
            "archive.mine.detected",
            "Реагирует на приближение корабля.\n"
            + "После активации начинает часто сигналить и вскоре взрывается.",
            "Reacts to the ship approaching.\n"
            + "After activation it beeps rapidly and soon explodes."
        );

        entry.description = L(
            "archive.mine.description",
            "Пассивная мина ближнего действия. Пока корабль находится далеко, "
            + "подаёт редкие сигналы. При попадании цели в зону активации переходит "
            + "в режим подготовки, ускоряет звуковые импульсы и создаёт взрывную "
            + "волну вокруг себя.",
            "A passive short-range mine. While the ship is far away it emits "
            + "occasional signals. Once the target enters its activation area, it "
            + "begins arming, accelerates its warning pulses and creates an explosion "
            + "around itself."
        );

        entry.features = Lines(
            L(
                "archive.mine.feature1",
                "Не преследует игрока.",
                "It does not pursue the player."
            ),
            L(
                "archive.mine.feature2",
                "Ускорение сигнала предупреждает о близком взрыве.",
                "Faster warning signals indicate an imminent explosion."
            ),
            L(
                "archive.mine.feature3",
                "При уничтожении также может взорваться.",
                "It may also explode when destroyed."
            )
        );

        entry.tips = Lines(
            L(
                "archive.mine.tip1",
                "Мину можно просто облететь.",
                "The mine can simply be avoided."
            ),
            L(
                "archive.mine.tip2",
                "Не стреляйте по ней с близкого расстояния.",
                "Do not shoot it from close range."
            ),
            L(
                "archive.mine.tip3",
                "Если она уже активирована — немедленно покиньте радиус взрыва.",
                "If it has activated, leave the blast radius immediately."
            )
        );

        return entry;
    }

    /// <summary>
    /// Builds the escalator entry with threat level 2.
    /// </summary>
    private static ThreatArchiveEntry CreateEscalator()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        entry.enemyId = "escalator";
        entry.displayName = L(
            "archive.escalator.name",
            "ЭСКАЛАТОР",
            "ESCALATOR"
        );
        entry.type = L(
            "archive.escalator.type",
            "Трансформируемая боевая платформа",
            "Transforming combat platform"
        );
        entry.threatLevel = 2;

        entry.detectedText = L(
            "archive.escalator.detected",
            "Сначала занимает позицию и остаётся в закрытом состоянии.\n"
            + "Через короткое время трансформируется и активирует вооружение.",
            "It first takes position and remains closed.\n"
            + "After a short time it transforms and activates its weapon."
        );

        entry.description = L(
            "archive.escalator.description",
            "Многофункциональная боевая платформа с двумя состояниями. "
            + "После сближения фиксируется перед кораблём и начинает подготовку. "
            + "Если её не уничтожить вовремя, корпус трансформируется, а встроенное "
            + "вооружение переходит в активный режим.",
            "A multifunctional combat platform with two states. After approaching, "
            + "it locks in front of the ship and begins preparation. If not destroyed "
            + "in time, its hull transforms and the built-in weapon becomes active."
        );

        entry.features = Lines(
            L(
                "archive.escalator.feature1",
                "После фиксации некоторое время остаётся закрытым.",
                "After locking in place, it remains closed for a short time."
            ),
            L(
                "archive.escalator.feature2",
                "Трансформация значительно повышает опасность цели.",
                "Transformation greatly increases the target's threat."
            ),
            L(
                "archive.escalator.feature3",
                "После завершения трансформации активирует орудие.",
                "It activates its weapon after transformation."
            )
        );

        entry.tips = Lines(
            L(
                "archive.escalator.tip1",
                "Сосредоточьте огонь на Эскалаторе сразу после его появления.",
                "Focus fire on the Escalator immediately after it appears."
            ),
            L(
                "archive.escalator.tip2",
                "Лучше уничтожить его до начала трансформации.",
                "It is best destroyed before transformation begins."
            ),
            L(
                "archive.escalator.tip3",
                "Если трансформация завершилась — используйте ульту или быстро добейте цель.",
                "If transformation completes, use the ultimate or finish the target quickly."
            )
        );

        return entry;
    }

    /// <summary>
    /// Builds the elite entry at the top level, 3.
    /// </summary>
    private static ThreatArchiveEntry CreateElite()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        entry.enemyId = "elite";
        entry.displayName = L("archive.elite.name", "ЭЛИТ", "ELITE");
        entry.type = L(
            "archive.elite.type",
            "Элитный охотник",
            "Elite hunter"
        );
        // Level 3 is the highest value the clamp allows. Only the elite and miniboss entries use
        // it.
        entry.threatLevel = 3;

        entry.detectedText = L(
            "archive.elite.detected",
            "Защищённый элитный противник.\n"
            + "Периодически раскрывает корпус для атаки и обнажает уязвимый модуль.",
            "A protected elite enemy.\n"
            + "It periodically opens its hull to attack and exposes a vulnerable module."
        );

        entry.description = L(
            "archive.elite.description",
            "Тяжёлая элитная машина с закрытым защитным корпусом. Во время основной "
            + "атаки раскрывает броневые створки, обнажает слабое место и выпускает "
            + "веер снарядов. Через несколько атак может отказаться от обстрела и "
            + "перейти в стремительный таран.",
            "A heavy elite machine with a sealed protective hull. During its main "
            + "attack it opens armored plates, exposes a weak point and fires a "
            + "spread of projectiles. After several attacks it may abandon firing "
            + "and perform a rapid ram."
        );

        entry.features = Lines(
            L(
                "archive.elite.feature1",
                "Слабое место уязвимо только при раскрытом корпусе.",
                "Its weak point is vulnerable only while the hull is open."
            ),
            L(
                "archive.elite.feature2",
                "Во время раскрытия выпускает веер снарядов.",
                "It fires a projectile spread while opening."
            ),
            L(
                "archive.elite.feature3",
                "Перед тараном отходит назад и выравнивается по высоте.",
                "Before ramming it pulls back and aligns vertically."
            )
        );

        entry.tips = Lines(
            L(
                "archive.elite.tip1",
                "Не тратьте основной огонь в закрытый корпус — ждите раскрытия слабого места.",
                "Do not waste primary fire on the closed hull — wait for the weak point."
            ),
            L(
                "archive.elite.tip2",
                "Во время веерной атаки проходите через свободный промежуток между снарядами.",
                "During the spread attack, move through a gap between projectiles."
            ),
            L(
                "archive.elite.tip3",
                "Отход назад без раскрытия корпуса предупреждает о таране.",
                "A backward movement without opening the hull warns of a ram."
            )
        );

        return entry;
    }

    /// <summary>
    /// The only factory with four tips. The UI joins any number of lines, so the extra tip needs no
    /// other change.
    /// </summary>
    private static ThreatArchiveEntry CreateMiniBoss()
    {
        ThreatArchiveEntry entry = new ThreatArchiveEntry();
        // The id is written as one word without a separator. Callers must use this form, or one
        // that Normalize turns into it, for GetById to find it.
        entry.enemyId = "miniboss";
        entry.displayName = L(
            "archive.miniboss.name",
            "КОМАНДНЫЙ КОРАБЛЬ",
            "COMMAND SHIP"
        );
        entry.type = L(
            "archive.miniboss.type",
            "Мини-босс сектора",
            "Sector mini-boss"
        );
        entry.threatLevel = 3;

        entry.detectedText = L(
            "archive.miniboss.detected",
            "Тяжёлый командный корабль с бластерами и направленным лазером.\n"
            + "Имеет две боевые фазы.",
            "A heavy command ship armed with blasters and a directed laser.\n"
            + "It has two combat phases."
        );

        entry.description = L(
            "archive.miniboss.description",
            "Главная боевая машина сектора. Чередует бластерные очереди и мощный "
            + "направленный лазер. После получения достаточного количества повреждений "
            + "переходит во вторую фазу: изменяет состояние корпуса и начинает атаковать "
            + "заметно агрессивнее.",
            "The sector's primary combat machine. It alternates blaster bursts with "
            + "a powerful directed laser. After taking enough damage it enters a "
            + "second phase, changes its hull state and attacks more aggressively."
        );

        entry.features = Lines(
            L(
                "archive.miniboss.feature1",
                "Использует два типа атак: бластеры и лазерный луч.",
                "It uses two attack types: blasters and a laser beam."
            ),
            L(
                "archive.miniboss.feature2",
                "Перед лазерным выстрелом проходит заметная фаза зарядки.",
                "A clearly visible charge phase precedes the laser shot."
            ),
            L(
                "archive.miniboss.feature3",
                "После перехода во вторую фазу атакует чаще.",
                "It attacks more frequently in its second phase."
            )
        );

        entry.tips = Lines(
            L(
                "archive.miniboss.tip1",
                "Следите за анимацией зарядки лазера.",
                "Watch the laser charging animation."
            ),
            L(
                "archive.miniboss.tip2",
                "Покиньте линию огня до завершения зарядки — после выстрела будет поздно.",
                "Leave the line of fire before charging completes — after the shot it is too late."
            ),
            L(
                "archive.miniboss.tip3",
                "Сохраняйте ульту для второй фазы.",
                "Save the ultimate for the second phase."
            ),
            L(
                "archive.miniboss.tip4",
                "Во второй фазе отдавайте приоритет уклонению, а не непрерывной стрельбе.",
                "In the second phase prioritize evasion over continuous firing."
            )
        );

        return entry;
    }
}
