/*
 * Renders one threat archive entry into a card according to its state: Unknown, Detected or
 * Analyzed. Bind is the only entry point. It stores the entry, hides the card for a null entry,
 * clamps the progress counters at zero and then runs the Set* steps, each of which skips any
 * reference left unassigned in the inspector. Unknown replaces the name, type, threat level and
 * counts with placeholders. Detected shows the header and detected text, and only Analyzed fills
 * in the description, features and tips. Fixed interface strings go through Loc to
 * ThreatArchiveLocalization.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ThreatArchiveEntryUI : MonoBehaviour
{
    [Header("Portrait")]
    [SerializeField] private Image portraitImage;

    /// <summary>
    /// Image multiplies this color into the sprite, so the near-black value turns a real portrait
    /// into a dark shape when no silhouette exists.
    /// </summary>
    [Header("Unknown Visual")]
    [SerializeField] private Color unknownPortraitColor = new Color(
        0.08f,
        0.09f,
        0.11f,
        1f
    );

    [Header("Header")]
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text typeText;
    [SerializeField] private TMP_Text stateText;
    [SerializeField] private TMP_Text threatText;
    [SerializeField] private TMP_Text countsText;

    [Header("State Blocks")]
    [SerializeField] private GameObject unknownBlock;
    [SerializeField] private TMP_Text unknownText;

    [SerializeField] private GameObject detectedBlock;
    [SerializeField] private TMP_Text detectedText;
    [SerializeField] private TMP_Text incompleteText;

    [SerializeField] private GameObject analyzedBlock;
    [SerializeField] private TMP_Text descriptionTitleText;
    [SerializeField] private TMP_Text descriptionText;
    [SerializeField] private TMP_Text featuresTitleText;
    [SerializeField] private TMP_Text featuresText;
    [SerializeField] private TMP_Text tipsTitleText;
    [SerializeField] private TMP_Text tipsText;

    [Header("Badges")]
    [SerializeField] private GameObject newBadgeRoot;
    [SerializeField] private TMP_Text newBadgeText;

    /// <summary>
    /// Holds the last entry passed to Bind, including null, so EnemyId matches what the card shows.
    /// </summary>
    private ThreatArchiveEntry boundEntry;

    /// <summary>
    /// Returns the id exactly as stored, without normalizing it again, and an empty string while
    /// the card is unbound.
    /// </summary>
    public string EnemyId
    {
        get
        {
            if (boundEntry == null)
            {
                return string.Empty;
            }

            return boundEntry.enemyId;
        }
    }

    public void Bind(
        ThreatArchiveEntry entry,
        ThreatArchiveState state,
        EnemyArchiveProgressSave progress,
        bool isNew
    )
    {
        // The entry is assigned before the null check so that a card cleared with null also
        // reports an empty EnemyId.
        boundEntry = entry;

        if (entry == null)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);

        // Without a progress record, both counts show 0. Negative saved values are raised to 0, so
        // the text never shows a negative count.
        int encounterCount = 0;
        int killCount = 0;

        if (progress != null)
        {
            encounterCount = Mathf.Max(0, progress.encounterCount);
            killCount = Mathf.Max(0, progress.killCount);
        }

        SetStateBlocks(state);
        SetPortrait(entry, state);
        SetHeader(entry, state);
        SetCounts(state, encounterCount, killCount);
        SetNewBadge(isNew);
        SetBody(entry, state);
    }

    /// <summary>
    /// Each of the three states turns on exactly one block. A value outside the three turns all of
    /// them off.
    /// </summary>
    private void SetStateBlocks(ThreatArchiveState state)
    {
        if (unknownBlock != null)
        {
            unknownBlock.SetActive(
                state == ThreatArchiveState.Unknown
            );
        }

        if (detectedBlock != null)
        {
            detectedBlock.SetActive(
                state == ThreatArchiveState.Detected
            );
        }

        if (analyzedBlock != null)
        {
            analyzedBlock.SetActive(
                state == ThreatArchiveState.Analyzed
            );
        }
    }

    private void SetPortrait(
        ThreatArchiveEntry entry,
        ThreatArchiveState state
    )
    {
        if (portraitImage == null)
        {
            return;
        }

        // In the Unknown state a silhouette is drawn untinted. Without one, the real portrait is
        // used but darkened by unknownPortraitColor. If neither sprite exists, the image is
        // switched off below.
        if (state == ThreatArchiveState.Unknown)
        {
            portraitImage.sprite =
                entry.silhouette != null
                    ? entry.silhouette
                    : entry.portrait;

            portraitImage.color =
                entry.silhouette != null
                    ? Color.white
                    : unknownPortraitColor;
        }
        else
        {
            portraitImage.sprite = entry.portrait;
            portraitImage.color = Color.white;
        }

        // Turning the image off when it has no sprite stops Image from drawing a plain white
        // rectangle in place of a missing portrait.
        portraitImage.enabled = portraitImage.sprite != null;
        portraitImage.preserveAspect = true;
    }

    private void SetHeader(
        ThreatArchiveEntry entry,
        ThreatArchiveState state
    )
    {
        if (nameText != null)
        {
            nameText.text =
                state == ThreatArchiveState.Unknown
                    ? Loc(
                        "archive.ui.unknown_name",
                        "СИГНАЛ НЕ ОПОЗНАН",
                        "UNIDENTIFIED SIGNAL"
                    )
                    : entry.displayName.Resolve();
        }

        if (typeText != null)
        {
            typeText.text =
                state == ThreatArchiveState.Unknown
                    ? Loc(
                        "archive.ui.unknown_type",
                        "ДАННЫЕ ОТСУТСТВУЮТ",
                        "NO DATA"
                    )
                    : entry.type.Resolve();
        }

        if (stateText != null)
        {
            switch (state)
            {
                case ThreatArchiveState.Detected:
                    stateText.text = Loc(
                        "archive.ui.state_detected",
                        "ОБНАРУЖЕН",
                        "DETECTED"
                    );
                    break;

                case ThreatArchiveState.Analyzed:
                    stateText.text = Loc(
                        "archive.ui.state_analyzed",
                        "ИЗУЧЕН",
                        "ANALYZED"
                    );
                    break;

                // This branch covers Unknown and any value outside the three named states.
                default:
                    stateText.text = Loc(
                        "archive.ui.state_unknown",
                        "НЕИЗВЕСТЕН",
                        "UNKNOWN"
                    );
                    break;
            }
        }

        if (threatText != null)
        {
            if (state == ThreatArchiveState.Unknown)
            {
                threatText.text = Loc(
                    "archive.ui.threat_unknown",
                    "УГРОЗА: ? / 3",
                    "THREAT: ? / 3"
                );
            }
            else
            {
                string label = Loc(
                    "archive.ui.threat_label",
                    "УГРОЗА",
                    "THREAT"
                );

                // The maximum is written as a fixed 3 to match the database clamp. For example,
                // level 2 shows as "THREAT: 2 / 3" with the English label.
                threatText.text = label + ": "
                    + entry.threatLevel + " / 3";
            }
        }
    }

    private void SetCounts(
        ThreatArchiveState state,
        int encounterCount,
        int killCount
    )
    {
        if (countsText == null)
        {
            return;
        }

        // Unknown hides the counts completely instead of showing zeros.
        if (state == ThreatArchiveState.Unknown)
        {
            countsText.gameObject.SetActive(false);
            return;
        }

        countsText.gameObject.SetActive(true);

        string encounteredLabel = Loc(
            "archive.ui.encountered",
            "Встречено",
            "Encountered"
        );

        string destroyedLabel = Loc(
            "archive.ui.destroyed",
            "Уничтожено",
            "Destroyed"
        );

        // Detected shows encounters but a dash in place of kills. For example, 4 encounters and 1
        // kill in the Detected state give "Encountered: 4   Destroyed: —".
        string destroyedValue =
            state == ThreatArchiveState.Analyzed
                ? killCount.ToString()
                : "—";

        countsText.text =
            encounteredLabel + ": " + encounterCount
            + "   " + destroyedLabel + ": "
            + destroyedValue;
    }

    private void SetNewBadge(bool isNew)
    {
        if (newBadgeRoot != null)
        {
            newBadgeRoot.SetActive(isNew);
        }

        if (newBadgeText != null)
        {
            // The label is rewritten on every bind even while the badge is hidden, so it follows
            // the current language.
            newBadgeText.text = Loc(
                "archive.ui.new",
                "NEW",
                "NEW"
            );
        }
    }

    private void SetBody(
        ThreatArchiveEntry entry,
        ThreatArchiveState state
    )
    {
        // The unknown and detected texts are written in every state, and SetStateBlocks decides
        // which of them is visible.
        if (unknownText != null)
        {
            unknownText.text = Loc(
                "archive.ui.unknown_body",
                "ДАННЫЕ ЗАШИФРОВАНЫ\n"
                + "Обнаружьте цель во время вылета",
                "DATA ENCRYPTED\n"
                + "Encounter the target during a run"
            );
        }

        if (detectedText != null)
        {
            detectedText.text = entry.detectedText.Resolve();
        }

        if (incompleteText != null)
        {
            incompleteText.text = Loc(
                "archive.ui.incomplete",
                "ДАННЫЕ НЕПОЛНЫЕ\n"
                + "Уничтожьте цель для полного анализа",
                "DATA INCOMPLETE\n"
                + "Destroy the target for full analysis"
            );
        }

        // Analyzed fields are written only in this state. A card rebound to a lower state keeps
        // the previous entry's analyzed text inside its hidden block.
        if (state != ThreatArchiveState.Analyzed)
        {
            return;
        }

        if (descriptionTitleText != null)
        {
            descriptionTitleText.text = Loc(
                "archive.ui.description",
                "ОПИСАНИЕ",
                "DESCRIPTION"
            );
        }

        if (descriptionText != null)
        {
            descriptionText.text = entry.description.Resolve();
        }

        if (featuresTitleText != null)
        {
            featuresTitleText.text = Loc(
                "archive.ui.features",
                "ОСОБЕННОСТИ",
                "BEHAVIOR"
            );
        }

        if (featuresText != null)
        {
            featuresText.text = JoinLines(entry.features);
        }

        if (tipsTitleText != null)
        {
            tipsTitleText.text = Loc(
                "archive.ui.tips",
                "ТАКТИКА",
                "TACTICS"
            );
        }

        if (tipsText != null)
        {
            tipsText.text = JoinLines(entry.tips);
        }
    }

    /// <summary>
    /// Turns a list of localized lines into bullet lines, skipping null items and items that
    /// resolve to blank text. For example, the items "a", null, "  " and "b" become "• a\n• b". A
    /// null, empty or all-blank list gives a single dash.
    /// </summary>
    private static string JoinLines(
        System.Collections.Generic.List<ArchiveLocalizedText> lines
    )
    {
        if (lines == null || lines.Count == 0)
        {
            return "—";
        }

        System.Text.StringBuilder builder = new System.Text.StringBuilder();

        for (int i = 0; i < lines.Count; i++)
        {
            ArchiveLocalizedText line = lines[i];

            if (line == null)
            {
                continue;
            }

            string text = line.Resolve();

            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // A newline is added only between kept items, so the text has no leading or trailing
            // newline.
            if (builder.Length > 0)
            {
                builder.Append('\n');
            }

            builder.Append("• ");
            builder.Append(text);
        }

        // Reached when every item was null or blank, so the field shows the same dash as an empty
        // list.
        if (builder.Length <= 0)
        {
            return "—";
        }

        return builder.ToString();
    }

    /// <summary>
    /// Passes the key together with the Russian and English texts, so the code always supplies a
    /// fallback in both languages.
    /// </summary>
    private static string Loc(
        string key,
        string ru,
        string en
    )
    {
        return ThreatArchiveLocalization.Resolve(key, ru, en);
    }
}
