using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The UI prefab assets the scene's lists instantiate: one shop row, one archive card.
/// </summary>
internal static class UiPrefabs
{
    internal static UpgradeShopItemUI ShopItem { get; private set; }
    internal static ThreatArchiveEntryUI ArchiveEntry { get; private set; }

    internal static void Build()
    {
        ShopItem = BuildShopItem();
        ArchiveEntry = BuildArchiveEntry();
    }

    private static UpgradeShopItemUI BuildShopItem()
    {
        GameObject root = EngineHost.CreatePrefab("UpgradeShopItem");
        Transform t = root.transform;
        Image icon = Ui.Image("Icon", t);
        TMP_Text title = Ui.Text("TitleText", t);
        TMP_Text desc = Ui.Text("DescText", t);
        TMP_Text level = Ui.Text("LevelText", t);
        Button buy = Ui.Button("BuyButton", t);
        TMP_Text cost = Ui.Text("CostText", buy.transform);
        Button downgrade = Ui.Button("DowngradeButton", t, "");

        UpgradeShopItemUI item = root.AddComponent<UpgradeShopItemUI>();
        Wire.Set(item, "icon", icon);
        Wire.Set(item, "titleText", title);
        Wire.Set(item, "descText", desc);
        Wire.Set(item, "levelText", level);
        Wire.Set(item, "costText", cost);
        Wire.Set(item, "buyButton", buy);
        Wire.Set(item, "downgradeButton", downgrade);
        Wire.Set(item, "downgradeButtonText", Ui.Label(downgrade));
        return item;
    }

    private static ThreatArchiveEntryUI BuildArchiveEntry()
    {
        GameObject root = EngineHost.CreatePrefab("ArchiveEntry");
        Transform t = root.transform;
        ThreatArchiveEntryUI entry = root.AddComponent<ThreatArchiveEntryUI>();
        Wire.Set(entry, "portraitImage", Ui.Image("Portrait", t));
        Wire.Set(entry, "nameText", Ui.Text("NameText", t));
        Wire.Set(entry, "typeText", Ui.Text("TypeText", t));
        Wire.Set(entry, "stateText", Ui.Text("StateText", t));
        Wire.Set(entry, "threatText", Ui.Text("ThreatText", t));
        Wire.Set(entry, "countsText", Ui.Text("CountsText", t));

        GameObject unknown = Ui.Obj("UnknownBlock", t);
        Wire.Set(entry, "unknownBlock", unknown);
        Wire.Set(entry, "unknownText", Ui.Text("UnknownText", unknown.transform));

        GameObject detected = Ui.Obj("DetectedBlock", t);
        Wire.Set(entry, "detectedBlock", detected);
        Wire.Set(entry, "detectedText", Ui.Text("DetectedText", detected.transform));
        Wire.Set(entry, "incompleteText", Ui.Text("IncompleteText", detected.transform));

        GameObject analyzed = Ui.Obj("AnalyzedBlock", t);
        Wire.Set(entry, "analyzedBlock", analyzed);
        Wire.Set(entry, "descriptionTitleText", Ui.Text("DescriptionTitleText", analyzed.transform));
        Wire.Set(entry, "descriptionText", Ui.Text("DescriptionText", analyzed.transform));
        Wire.Set(entry, "featuresTitleText", Ui.Text("FeaturesTitleText", analyzed.transform));
        Wire.Set(entry, "featuresText", Ui.Text("FeaturesText", analyzed.transform));
        Wire.Set(entry, "tipsTitleText", Ui.Text("TipsTitleText", analyzed.transform));
        Wire.Set(entry, "tipsText", Ui.Text("TipsText", analyzed.transform));

        GameObject badge = Ui.Obj("NewBadge", t);
        Wire.Set(entry, "newBadgeRoot", badge);
        Wire.Set(entry, "newBadgeText", Ui.Text("NewBadgeText", badge.transform));
        return entry;
    }
}
