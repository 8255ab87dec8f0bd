/*
 * Shows one ship upgrade as a shop row with an icon, localized title and description, the saved
 * level out of the maximum, the next-level cost, and an optional debug downgrade button. Bind
 * stores the upgrade definition and the owning shop, wires both buttons and draws the row. Refresh
 * redraws the row from the saved level and also runs whenever the language changes while the row
 * is enabled. Clicks only forward the definition to the shop, which does the buying or
 * downgrading.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UpgradeShopItemUI : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private Image icon;

    // Texts are localized through LocalizationManager
    [SerializeField] private TMP_Text titleText;    
    [SerializeField] private TMP_Text descText;
    [SerializeField] private TMP_Text levelText;
    [SerializeField] private TMP_Text costText;

    [SerializeField] private Button buyButton;

    [Header("Debug downgrade UI")]
    [SerializeField] private Button downgradeButton;
    [SerializeField] private TMP_Text downgradeButtonText;

    /// <summary>
    /// Both are null until Bind runs; until then Refresh returns early and clicks are ignored.
    /// </summary>
    private ShipUpgradeDefinitionSO def;
    private UpgradeShopUI shop;

    /// <summary>
    /// Subscribes while enabled and unsubscribes in OnDisable, so a disabled row is not redrawn.
    /// </summary>
    private void OnEnable()
    {
        LocalizationManager.LanguageChanged += Refresh;
    }

    private void OnDisable()
    {
        LocalizationManager.LanguageChanged -= Refresh;
    }

    /// <summary>
    /// Removing listeners first stops repeated Bind calls from stacking click handlers. The icon
    /// falls back to the level 1 sprite when shopIcon is null, and the Image is hidden when neither
    /// sprite exists.
    /// </summary>
    public void Bind(ShipUpgradeDefinitionSO def, UpgradeShopUI shop)
    {
        this.def = def;
        this.shop = shop;

        if (buyButton != null)
        {
            buyButton.onClick.RemoveAllListeners();
            buyButton.onClick.AddListener(OnBuyClicked);
        }

        if (downgradeButton != null)
        {
            downgradeButton.onClick.RemoveAllListeners();
            downgradeButton.onClick.AddListener(OnDowngradeClicked);
        }

        if (icon != null)
        {
            Sprite iconSprite = def.shopIcon;

            if (iconSprite == null)
                iconSprite = def.GetLevelData(1).sprite;

            icon.sprite = iconSprite;
            icon.enabled = iconSprite != null;
        }

        Refresh();
    }

    /// <summary>
    /// Reads the level from the save on every call instead of caching it, so the row reflects
    /// levels changed elsewhere.
    /// </summary>
    public void Refresh()
    {
        if (def == null) return;

        int current = ShipUpgradeSave.LoadLevel(def.id);
        int max = def.maxLevel;

        RefreshTexts(current, max);
        RefreshBuyButton(current, max);
        RefreshDowngradeButton(current);
    }

    /// <summary>
    /// Keys are built from the upgrade id; an id named ShieldRegen gives
    /// UPGRADE_SHIELD_REGEN_TITLE. The fallback for the title is titleRu, or the id name when
    /// titleRu is empty; for the description it is descriptionRu, or an empty string.
    /// </summary>
    private void RefreshTexts(int current, int max)
    {
        string key = GetUpgradeLocalizationKey(def.id);

        if (titleText != null)
        {
            string fallback = string.IsNullOrEmpty(def.titleRu)
                ? def.id.ToString()
                : def.titleRu;

            titleText.text = LocalizationManager.T(
                "UPGRADE_" + key + "_TITLE",
                fallback
            );
        }

        if (descText != null)
        {
            string fallback = string.IsNullOrEmpty(def.descriptionRu)
                ? ""
                : def.descriptionRu;

            descText.text = LocalizationManager.T(
                "UPGRADE_" + key + "_DESC",
                fallback
            );
        }

        if (levelText != null)
        {
            levelText.text = LocalizationManager.Format(
                "SHOP_LEVEL",
                "Lv {0}/{1}",
                current,
                max
            );
        }
    }

    /// <summary>
    /// At or above max, the cost text reads MAX and buying is disabled. Otherwise the price shown
    /// is for the next level, so level 2 of 5 shows the cost for level 3.
    /// </summary>
    private void RefreshBuyButton(int current, int max)
    {
        if (current >= max)
        {
            if (costText != null)
            {
                costText.text = LocalizationManager.T("SHOP_MAX", "MAX");
            }

            if (buyButton != null)
            {
                buyButton.interactable = false;
            }

            return;
        }

        int next = current + 1;
        int cost = def.GetCostForLevel(next);

        if (costText != null)
        {
            costText.text = LocalizationManager.Format(
                "SHOP_BUY_LEVEL_COST",
                "Buy Lv{0}: {1}",
                next,
                cost
            );
        }

        if (buyButton != null)
        {
            buyButton.interactable = true;
        }
    }

    /// <summary>
    /// The button is shown only when the shop enables debug downgrades, and it is clickable only
    /// above level 0; at level 0 its label reads MIN.
    /// </summary>
    private void RefreshDowngradeButton(int current)
    {
        bool canShowDebugDowngrade =
            shop != null &&
            shop.DebugDowngradeEnabled;

        if (downgradeButton != null)
        {
            downgradeButton.gameObject.SetActive(canShowDebugDowngrade);
            downgradeButton.interactable = canShowDebugDowngrade && current > 0;
        }

        if (downgradeButtonText != null)
        {
            if (current > 0)
            {
                downgradeButtonText.text = LocalizationManager.Format(
                    "DEBUG_DOWNGRADE_BUTTON",
                    "- Lv{0}",
                    current
                );
            }
            else
            {
                downgradeButtonText.text = LocalizationManager.T(
                    "DEBUG_MIN",
                    "MIN"
                );
            }
        }
    }

    private string GetUpgradeLocalizationKey(ShipUpgradeId id)
    {
        return ToUpperSnakeCase(id.ToString());
    }

    /// <summary>
    /// Starts a new word at each uppercase letter after the first character and uppercases
    /// everything else. ShieldRegen becomes SHIELD_REGEN, while consecutive capitals split per
    /// letter, so HPBoost becomes H_P_BOOST.
    /// </summary>
    private string ToUpperSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input))
            return "";

        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            if (char.IsUpper(c))
            {
                if (i > 0)
                    sb.Append('_');

                sb.Append(c);
            }
            else
            {
                sb.Append(char.ToUpperInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The shop decides whether the purchase goes through, and this row does not redraw itself
    /// here.
    /// </summary>
    private void OnBuyClicked()
    {
        if (shop == null || def == null) return;
        shop.TryBuy(def);
    }

    private void OnDowngradeClicked()
    {
        if (shop == null || def == null) return;
        shop.TryDowngrade(def);
    }
}
