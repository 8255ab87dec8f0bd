/*
 * Drives a UI button that cycles the game language and labels itself with a language code or that
 * language's localized name. Awake finds the button and label when they are unassigned and wires
 * the click. OnEnable subscribes to LanguageChanged and refreshes at once, so the label is correct
 * even if the language changed while the button was disabled. OnDisable removes the subscription.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LanguageSwitchButton : MonoBehaviour
{
    [Header("Refs")]
    [SerializeField] private Button button;
    [SerializeField] private TMP_Text labelText;

    [Header("Text")]
    [Tooltip("ON: кнопка показывает язык, на который переключит. Например сейчас RU -> кнопка EN.")]
    [SerializeField] private bool showNextLanguage = true;

    [Tooltip("ON: показывает просто RU/EN. OFF: берёт текст из локализации.")]
    [SerializeField] private bool showLanguageCodeOnly = true;

    private void Awake()
    {
        if (button == null)
            button = GetComponent<Button>();

        if (labelText == null)
            labelText = GetComponentInChildren<TMP_Text>(true);

        if (button != null)
        {
            // Removing before adding keeps OnClicked from being registered twice on the same
            // button.
            button.onClick.RemoveListener(OnClicked);
            button.onClick.AddListener(OnClicked);
        }
    }

    private void OnEnable()
    {
        LocalizationManager.LanguageChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        LocalizationManager.LanguageChanged -= Refresh;
    }

    private void OnClicked()
    {
        if (LocalizationManager.Instance == null)
            return;

        LocalizationManager.Instance.ToggleLanguage();
    }

    private void Refresh()
    {
        if (labelText == null)
            return;

        if (LocalizationManager.Instance == null)
        {
            labelText.text = "EN";
            return;
        }

        string shownLanguage = showNextLanguage
            ? LocalizationManager.Instance.GetNextLanguageCode()
            : LocalizationManager.Instance.CurrentLanguage;

        if (showLanguageCodeOnly)
        {
            labelText.text = shownLanguage.ToUpperInvariant();
            return;
        }

        // For example, with current language ru and showNextLanguage on, the shown code is en, the
        // key is LANGUAGE_EN and the fallback is EN.
        string key = "LANGUAGE_" + shownLanguage.ToUpperInvariant();
        labelText.text = LocalizationManager.T(key, shownLanguage.ToUpperInvariant());
    }
}
