/*
 * Keeps a TextMeshPro text set to the translation of a key and reapplies it whenever the language
 * changes while enabled. SetKey swaps the key and fallback at runtime and applies them at once.
 */
using TMPro;
using UnityEngine;

[RequireComponent(typeof(TMP_Text))]
public class LocalizedText : MonoBehaviour
{
    [SerializeField] private string key;

    [TextAreaAttribute]
    [SerializeField] private string fallback;

    private TMP_Text targetText;

    private void Awake()
    {
        targetText = GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
        LocalizationManager.LanguageChanged += Apply;
        Apply();
    }

    private void OnDisable()
    {
        LocalizationManager.LanguageChanged -= Apply;
    }

    public void SetKey(string newKey, string newFallback = "")
    {
        key = newKey;
        fallback = newFallback;
        Apply();
    }

    public void Apply()
    {
        // SetKey may be called on an inactive object whose Awake has not run yet, so the reference
        // is looked up here too.
        if (targetText == null)
            targetText = GetComponent<TMP_Text>();

        if (targetText == null)
            return;

        targetText.text = LocalizationManager.T(key, fallback);
    }
}
